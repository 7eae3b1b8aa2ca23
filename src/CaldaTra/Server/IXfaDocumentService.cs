/*
 * Declares the choices for how embedded font data is delivered and the contract for the
 * per-connection document service. Every document operation takes the connection id as its first
 * argument, and the service uses that id to keep one document per client. Almost every operation
 * returns void, so no result comes back to the caller through the return value. HasOpenDocs and
 * LiveConnectionIds let callers check which documents and connections are live.
 */
using System.Diagnostics;
using Newtonsoft.Json;

namespace CaldaTra.Server {
    /// <summary>
    /// Controls how embedded font data is transmitted.
    /// </summary>
    public enum EmbeddedFontDelivery {
        /// <summary>
        /// Zero, so an uninitialised EmbeddedFontDelivery value means SignalR delivery.
        /// </summary>
        SignalR = 0,
        Static = 1,
        Both = 2
    }

    public interface IDocumentService {
        /// <summary>
        /// The hub calls this when a client connects, passing a new XfaDocument for that id before
        /// the client can ask to open anything.
        /// </summary>
        public void NewDocument(string connectionId, INativeXfaAPI document);
        void CloseDocument(string connectionId);
        /// <summary>
        /// The hub always passes a data URI that begins with "data:application/pdf;base64,",
        /// whatever form the client sent.
        /// </summary>
        void OpenDocument(string connectionId, string dataUri, Stopwatch? perfTimer = null);
        /// <summary>
        /// The hub uses this path for documents read from a server file path, which skips the data
        /// URI step.
        /// </summary>
        void OpenDocumentFromBytes(string connectionId, byte[] documentData, Stopwatch? perfTimer = null);
        void SaveAsDocument(string connectionId, bool flatten, bool forPrint = false);
        void UpdateDocument(string connectionId, Messages.UpdateMessage updateMessage);
        void NotifyFieldEdit(string connectionId, string name, string change, string previousValue, int startSelection, int endSelection);
        void GetDocumentPages(string connectionId, int firstPage, int numPages);
        void ResetDocument(string connectionId);
        void RedoDocument(string connectionId);
        void UndoDocument(string connectionId);
        /// <summary>
        /// Called from the hub's OnDisconnectedAsync.
        /// </summary>
        void Disconnect(string connectionId);
        void SaveDocument(string connectionId);
        void PrintDocument(string connectionId);
        void SaveOnExitDocument(string connectionId);
        void EmailDocument(string connectionId);
        void MessageBoxResult(string connectionId, string result);
        void FilePickerResult(string connectionId, ICollection<string> paths);
        bool HasOpenDocs();
        void DeleteAnnotation(string connectionId, int page, string id);
        void FlattenAnnotation(string connectionId, bool flattenAll, int? pageIndex, string id);
        void UpdateAnnotation(string connectionId, int page, BaseAnnotation annotation);
        void AddMarkup(string connectionId, int page, BaseAnnotation markup, BaseAnnotation popup, AppearanceSource appearanceSource);
        void RenderMarkupAppearance(string connectionId, AppearanceSource appearanceSource);
        void OpenFileAttachmentAnnotation(string connectionId, int pageIndex, string id, FileLaunchType launchType, bool serialize);
        void GetEmbeddedFontAsync(string connectionId, Messages.GetEmbeddedFontMessage message);
        void Search(string connectionId, Messages.SearchMessage message);
        void CancelSearch(string connectionId);
        void ExtractImage(string connectionId, string name, ImageFormat format, bool serialize);
        IReadOnlySet<string> LiveConnectionIds { get; }
    }


}
