// Stand-in for the native XFA engine's API interface: the members the CaldaTra server calls.
using CaldaTra.Native;

namespace CaldaTra;

public interface INativeXfaAPI
{
    event EventHandler DocumentOpened;
    event EventHandler DocumentFailedToOpen;
    event EventHandler DocumentClosed;
    event EventHandler<DocumentPagesRequestedEventArgs> DocumentPagesRequested;
    event EventHandler<DocumentUpdatedEventArgs> DocumentStateChanged;
    event EventHandler<MessageBoxEventArgs> MessageBoxRequested;
    event EventHandler<PrintParameters> PrintRequested;
    event EventHandler<SignaturesListArgs> SignaturesListed;
    event EventHandler<SubmissionEventArgs> DocumentSubmitted;
    event EventHandler<DocumentNavigationEventArgs> NavigationRequested;
    event EventHandler<SendFileEventArgs> SendFileRequested;
    event EventHandler<FilePickerRequestedEventArgs> FilePickerRequested;
    event EventHandler<ExecuteMenuItemEventArgs> ExecuteMenuItemRequested;
    event EventHandler<ExecDialogEventArgs> ExecDialogRequested;
    event EventHandler<RuntimeHighlightChangedEventArgs> RuntimeHighlightChanged;

    void Open(byte[] data, string password = "", OpenOptions? options = null);
    void Close();
    int GetNumPages();
    string GetFileName();
    int GetNumFields();
    string GetDocumentType();
    DocumentContent GetContent();
    ChangeCollections.DocumentDifference LastChange();
    IHistory GetHistory();
    void RequestPages(int firstPage, int numPages);
    IList<TextSearchHit> FindOnPage(int page, string query, bool wholeWords, bool caseSensitive);
    byte[] Fetch();
    byte[] GetFlattenedDocumentForPrintData(bool printAnnotations = true);
    byte[] GetPrintCopyData();
    List<EmbeddedFontInfo> GetEmbeddedFonts();
    byte[]? GetEmbeddedFontBytes(string id);
    void ExtractImage(string name, ImageFormat format, bool serialize);
    void ShowMessage(string description, string title);
    void OnMessageBoxResultReceived(string result);
    void OnFilePickerResultReceived(List<string> paths);
    void UpdateWidgets(UpdateParamaters parameters);
    string OnFieldEdit(string name, ref string change, string previousValue, ref int start, ref int end);
    void Reset();
    void UpdateAnnotation(int page, BaseAnnotation annotation);
    void AddMarkup(int page, MarkupAnnotation markup, PopupAnnotation? popup, DocumentAppearanceSource? appearanceSource);
    void DeleteAnnotation(int page, string uid);
    void FlattenAnnotation(int page, string uid);
    void FlattenAllAnnotations();
    void OpenFileAttachmentAnnotation(int page, string uid, FileLaunchType launchType, bool serialize);
}
