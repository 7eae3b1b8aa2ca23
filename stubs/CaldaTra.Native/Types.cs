// Stand-in for the data types of the native XFA engine's .NET API (a renderer and form engine that
// is not rebuilt here): the members that the CaldaTra server reads and writes, and no others.
namespace CaldaTra.Native;

public class OpenOptions
{
    public bool WarnIfDocIsNotXFA { get; set; } = true;
}

public enum FileLaunchType { Open, Save }
public enum ImageFormat { Png, Jpeg }
public enum MenuItem { MENU_ITEM_FILE_PRINT, MENU_ITEM_FILE_CLOSE }
public enum FilePickerType { Open, Save }
public enum UpdateEventType { Unknown, Exit, ExecEvent, ExecInitialize, ExecCalculate, ExecValidate, DataChanged, TablePageChanged, TableColumnsChanged }
public enum SubmissionFormat { Xml, Xdp, Pdf, Xfd, Html, Fdf, Xfdf, Urlencoded }
public enum SubmissionTargetType { Url, Email }
public enum SubmissionHttpMethod { Get, Post }
public enum MessageBoxType { Error, Warning, Question, Status }
public enum BlendMode { Normal, Multiply, Screen, Overlay }
public enum FillRule { NonZero, EvenOdd }
public enum AnnotationSubtype { Text, FreeText, Line, Square, Circle, Highlight, Underline, StrikeOut, Stamp, Ink, FileAttachment, Popup, Link, Widget }

public class Transformation
{
    public float ScaleX { get; set; } = 1;
    public float ScaleY { get; set; } = 1;
    public float TranslateX { get; set; }
    public float TranslateY { get; set; }
}

public class Dimensions
{
    public double Width { get; set; }
    public double Height { get; set; }
}

public record Brush(string Color);
public record Pen(string Color, double Width);

public abstract class BaseShape
{
    public string Type => GetType().Name;
    public string? UID { get; set; }
    public string? WidgetID { get; set; }
    public int ZIndex { get; set; }
    public Transformation Transformation { get; set; } = new();
    public Dimensions Dimensions { get; set; } = new();
}

public class TextShape : BaseShape
{
    public string? Text { get; set; }
    public string? FontFamily { get; set; }
    public float FontSize { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public float BaselineY { get; set; }
    public float CharacterSpacing { get; set; }
    public float WordSpacing { get; set; }
    public float MarginTop { get; set; }
    public float MarginBottom { get; set; }
    public float MarginLeft { get; set; }
    public float MarginRight { get; set; }
    public Brush? Brush { get; set; }
    public Pen? Pen { get; set; }
    public FillRule FillRule { get; set; }
    public BlendMode BlendMode { get; set; }
    public string? EmbeddedFontId { get; set; }
}

public class ImageShape : BaseShape
{
    public string? Name { get; set; }
}

public class ShapeCollection
{
    public IList<BaseShape> Added { get; set; } = new List<BaseShape>();
}

public class ContentPage
{
    public int PageIndex { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public ShapeCollection Shapes { get; set; } = new();
}

public class DocumentContent
{
    public List<ContentPage> Pages { get; set; } = [];
}

public static class ChangeCollections
{
    public class ShapeChanges
    {
        public IList<BaseShape> Added { get; set; } = new List<BaseShape>();
        public IList<BaseShape> Removed { get; set; } = new List<BaseShape>();
    }

    public class DifferencePage
    {
        public int PageIndex { get; set; }
        public ShapeChanges Shapes { get; set; } = new();
    }

    public class DocumentDifference
    {
        public List<DifferencePage> Pages { get; set; } = [];
    }
}

public interface IHistory
{
    bool CanUndo();
    bool CanRedo();
    void Undo();
    void Redo();
    void Clear();
    int GetStateId();
}

public class DocumentPagesRequestedEventArgs(int firstPage, int numPages) : EventArgs
{
    public int FirstPage { get; } = firstPage;
    public int NumPages { get; } = numPages;
}

public class DocumentUpdatedEventArgs(bool contentChanged) : EventArgs
{
    public bool ContentChanged { get; } = contentChanged;
}

public class MessageBoxEventArgs : EventArgs
{
    public MessageBoxType Type { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public List<string> ButtonLabels { get; set; } = [];
}

public class PrintParameters
{
    public bool DisplayPrintDialog { get; set; }
    public int StartPage { get; set; }
    public int EndPage { get; set; }
    public bool DisplayCancelDialog { get; set; }
    public bool ShrinkPage { get; set; }
    public bool PrintAsImage { get; set; }
    public bool PrintInReverseOrder { get; set; }
    public bool PrintAnnotations { get; set; }
}

public class SignatureInfo
{
    public string? Name { get; set; }
    public bool IsSigned { get; set; }
}

public class SignaturesListArgs : EventArgs
{
    public List<SignatureInfo> Signatures { get; set; } = [];
}

public class SubmitResult
{
    public SubmissionTargetType TargetType { get; set; }
    public string? Target { get; set; }
    public SubmissionFormat Format { get; set; }
    public SubmissionHttpMethod HttpMethod { get; set; }
    public byte[] Data { get; set; } = [];
}

public class SubmissionEventArgs : EventArgs
{
    public SubmitResult SubmitResult { get; set; } = new();
}

public class NavigationParameters
{
    public int PageNumber { get; set; }
}

public class DocumentNavigationEventArgs : EventArgs
{
    public NavigationParameters NavigationParameters { get; set; } = new();
}

public class SendFileEventArgs : EventArgs
{
    public string? filename { get; set; }
    public bool allowAuthorization { get; set; }
    public FileLaunchType launchType { get; set; }
    public string? base64Data { get; set; }
    public bool warnIfNotPdf { get; set; }
}

public class FilePickerRequestedEventArgs : EventArgs
{
    public FilePickerType Type { get; set; }
    public string? Filter { get; set; }
    public bool AllowMultipleFiles { get; set; }
    public bool AllowAllFilesFilter { get; set; }
}

public class ExecuteMenuItemEventArgs : EventArgs
{
    public MenuItem MenuItem { get; set; }
}

public class ExecDialogDescription
{
    public string? Name { get; set; }
}

public class ExecDialogEventArgs : EventArgs
{
    public ExecDialogDescription? Description { get; set; }
}

public class RuntimeHighlightChangedEventArgs : EventArgs
{
    public bool Enabled { get; set; }
    public string? Color { get; set; }
}

public class UpdateParamaters
{
    public string? Name { get; set; }
    public string? Value { get; set; }
    public UpdateEventType EventType { get; set; }
}

public class EmbeddedFontInfo
{
    public string Id { get; set; } = "";
    public string BaseName { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
}

public class Rect
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

public class TextSearchHit
{
    public int PageIndex { get; set; }
    public string? PageLabel { get; set; }
    public string? PreviewBefore { get; set; }
    public string? PreviewMatch { get; set; }
    public string? PreviewAfter { get; set; }
    public Rect? Target { get; set; }
}

public class BaseAnnotation
{
    public string Uid { get; set; } = "";
    public AnnotationSubtype Subtype { get; set; }
    public string? Contents { get; set; }
    public Rect? Rect { get; set; }
}

public class MarkupAnnotation : BaseAnnotation
{
    public string? Author { get; set; }
    public string? PopupUid { get; set; }
    public List<BaseShape>? Appearance { get; set; }
}

public class PopupAnnotation : BaseAnnotation
{
    public string? ParentUid { get; set; }
    public bool Open { get; set; }
}

public class FileAttachmentAnnotation : MarkupAnnotation
{
    public string? FilePath { get; set; }
    public string? FileName { get; set; }
    public string? Base64Data { get; set; }
}

public class AppearanceSource
{
    public string Id { get; set; } = "";
    public string? SourcePdf { get; set; }
    public string? Data { get; set; }
    public bool IsBinary { get; set; }
    public bool IsDynamic { get; set; }
    public int PageIndex { get; set; }
}

public class DocumentAppearanceSource
{
    public CaldaTra.INativeXfaAPI? Document { get; set; }
    public int PageIndex { get; set; }
    public string? SourcePdf { get; set; }
}
