// Stand-in for the native XFA engine: AcroForm fields, history and annotations (see XfaDocument.cs).
namespace CaldaTra.Native;

public partial class XfaDocument
{
    private void LoadForm() { }
    private void RaiseSignaturesListed() { }
    private void AddFormShapes(int page, IList<BaseShape> shapes) { }
    public int GetNumFields() => 0;
    public ChangeCollections.DocumentDifference LastChange() => new();
    public IHistory GetHistory() => throw new NotImplementedException();
    public void OnFilePickerResultReceived(List<string> paths) { }
    public void UpdateWidgets(UpdateParamaters parameters) { }
    public string OnFieldEdit(string name, ref string change, string previousValue, ref int start, ref int end) => previousValue;
    public void Reset() { }
    public void UpdateAnnotation(int page, BaseAnnotation annotation) { }
    public void AddMarkup(int page, MarkupAnnotation markup, PopupAnnotation? popup, DocumentAppearanceSource? appearanceSource) { }
    public void DeleteAnnotation(int page, string uid) { }
    public void FlattenAnnotation(int page, string uid) { }
    public void FlattenAllAnnotations() { }
    public void OpenFileAttachmentAnnotation(int page, string uid, FileLaunchType launchType, bool serialize) { }
}
