// Wire messages between the viewer and the XfaHub.

namespace CaldaTra.Messages
{
    /// <summary>
    /// The names follow CaldaTra.Native.UpdateEventType, but that enum starts with Unknown, so
    /// every value here is one lower by number. For example, Exit is 0 here and 1 there, so
    /// converting by number rather than by name would shift each event by one.
    /// </summary>
    public enum EventType { Exit, ExecEvent, ExecInitialize, ExecCalculate, ExecValidate, DataChanged, TablePageChanged, TableColumnsChanged }
    /// <summary>
    /// Inside this namespace the bare name Action means this enum, not the System.Action delegate,
    /// as ActionCompletedMessage relies on.
    /// </summary>
    public enum Action { Close, Undo, Redo, Reset }
    /// <summary>
    /// The only member, MENU_ITEM_FILE_CLOSE, is 0 here, while CaldaTra.Native.MenuItem has
    /// MENU_ITEM_FILE_CLOSE as 1 and MENU_ITEM_FILE_PRINT as 0. Converting by number would turn
    /// close into print.
    /// </summary>
    public enum MenuItem { MENU_ITEM_FILE_CLOSE }
    /// <summary>
    /// Numbers match CaldaTra.Native.FilePickerType (0 for open, 1 for save), but the names differ
    /// (OpenFile against Open), so a conversion by name finds no match.
    /// </summary>
    public enum FilePickerType { OpenFile, SaveFile }
    public enum Status { InProgress, Finished, Cancelled }

    // Client opens a document, from base64 data or a server-side file path
    public class SendOpenMessage
    {
        [Newtonsoft.Json.JsonProperty("filePath")]
        public string? FilePath { get; set; }
        [Newtonsoft.Json.JsonProperty("data")]
        public string? Data { get; set; }
    }

    /// <summary>
    /// Newtonsoft leaves an omitted property at its C# default, so a message without "flatten" or
    /// "forPrint" reads as false for both.
    /// </summary>
    public class SaveAsMessage
    {
        [Newtonsoft.Json.JsonProperty("flatten")]
        public bool Flatten { get; set; }
        [Newtonsoft.Json.JsonProperty("forPrint")]
        public bool ForPrint { get; set; }
    }

    // Client reports a field change or event
    public class UpdateMessage
    {
        /// <summary>
        /// Name, Value and EventType have the same shape as CaldaTra.Native.UpdateParamaters; see
        /// EventType for how the numbers differ.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("name")]
        public string? Name { get; set; }
        [Newtonsoft.Json.JsonProperty("value")]
        public string? Value { get; set; }
        [Newtonsoft.Json.JsonProperty("eventType")]
        public EventType EventType { get; set; }
        [Newtonsoft.Json.JsonProperty("isPending")]
        public bool IsPending { get; set; }
    }

    /// <summary>
    /// Same pair of values as INativeXfaAPI.RequestPages(firstPage, numPages) and
    /// DocumentPagesRequestedEventArgs.
    /// </summary>
    public class GetPagesMessage
    {
        [Newtonsoft.Json.JsonProperty("firstPage")]
        public int FirstPage { get; set; }
        [Newtonsoft.Json.JsonProperty("numPages")]
        public int NumPages { get; set; }
    }

    public class SearchMessage
    {
        /// <summary>
        /// Starts as an empty string, so a message that omits "query" still gives a non-null query.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("query")]
        public string Query { get; set; } = "";
        /// <summary>
        /// WholeWords and CaseSensitive have the same meaning as the parameters of the same name on
        /// INativeXfaAPI.FindOnPage.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("wholeWords")]
        public bool WholeWords { get; set; }
        [Newtonsoft.Json.JsonProperty("caseSensitive")]
        public bool CaseSensitive { get; set; }
        [Newtonsoft.Json.JsonProperty("includeComments")]
        public bool IncludeComments { get; set; }
    }

    /// <summary>
    /// The page index and uid pair matches INativeXfaAPI.DeleteAnnotation(page, uid).
    /// </summary>
    public class DeleteAnnotationMessage
    {
        [Newtonsoft.Json.JsonProperty("pageIndex")]
        public int PageIndex { get; set; }
        [Newtonsoft.Json.JsonProperty("uid")]
        public string Uid { get; set; } = "";
    }

    /// <summary>
    /// The four values line up with the parameters of
    /// INativeXfaAPI.OpenFileAttachmentAnnotation(page, uid, launchType, serialize).
    /// </summary>
    public class OpenFileAttachmentAnnotationMessage
    {
        [Newtonsoft.Json.JsonProperty("pageIndex")]
        public int PageIndex { get; set; }
        [Newtonsoft.Json.JsonProperty("uid")]
        public string Uid { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("launchType")]
        public FileLaunchType LaunchType { get; set; }
        [Newtonsoft.Json.JsonProperty("serialize")]
        public bool Serialize { get; set; }
    }

    public class FlattenAnnotationMessage
    {
        [Newtonsoft.Json.JsonProperty("flattenAll")]
        public bool FlattenAll { get; set; }
        /// <summary>
        /// Nullable, so an omitted "pageIndex" reads as null rather than page 0.
        /// INativeXfaAPI.FlattenAnnotation takes a plain int, so a value is needed before a single
        /// annotation is flattened; FlattenAllAnnotations takes none.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("pageIndex")]
        public int? PageIndex { get; set; }
        [Newtonsoft.Json.JsonProperty("uid")]
        public string Uid { get; set; } = "";
    }

    // Field edit, both ways: the client's keystroke and the engine's answer
    public class UserInputMessage
    {
        /// <summary>
        /// The fields follow INativeXfaAPI.OnFieldEdit(name, ref change, previousValue, ref start,
        /// ref end). Change, start and end are ref parameters there, so the engine can hand back
        /// edited values that fit Change, StartSelection and EndSelection here.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("change")]
        public string Change { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("value")]
        public string Value { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("startSelection")]
        public int StartSelection { get; set; }
        [Newtonsoft.Json.JsonProperty("endSelection")]
        public int EndSelection { get; set; }
        [Newtonsoft.Json.JsonProperty("changeModified")]
        public bool ChangeModified { get; set; }
    }

    public class FilePickerResultMessage
    {
        /// <summary>
        /// Same list type that INativeXfaAPI.OnFilePickerResultReceived takes. It is empty, not
        /// null, when "paths" is omitted.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("paths")]
        public List<string> Paths { get; set; } = [];
    }

    public class RenderMarkupAppearanceMessage
    {
        /// <summary>
        /// The type is CaldaTra.Native.AppearanceSource, so its own members (Id, SourcePdf, Data,
        /// IsBinary, IsDynamic, PageIndex) travel under their C# names inside this object.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("appearanceSource")]
        public AppearanceSource AppearanceSource { get; set; } = new();
    }

    public class GetEmbeddedFontMessage
    {
        /// <summary>
        /// The id is the one INativeXfaAPI.GetEmbeddedFontBytes(id) takes. That call is declared to
        /// return null bytes, which EmbeddedFontMessage can carry as an empty Base64Woff together
        /// with an Error.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("fontId")]
        public string FontId { get; set; } = "";
    }

    public class ExtractImageMessage
    {
        /// <summary>
        /// The three values line up with INativeXfaAPI.ExtractImage(name, format, serialize).
        /// </summary>
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("format")]
        public ImageFormat Format { get; set; }
        [Newtonsoft.Json.JsonProperty("serialize")]
        public bool Serialize { get; set; }
    }

    /// <summary>
    /// Reports which of Close, Undo, Redo or Reset finished.
    /// </summary>
    public class ActionCompletedMessage
    {
        [Newtonsoft.Json.JsonProperty("action")]
        public Action Action { get; set; }
    }

    /// <summary>
    /// Same two values as CaldaTra.Native.RuntimeHighlightChangedEventArgs.
    /// </summary>
    public class RuntimeHighlightMessage
    {
        [Newtonsoft.Json.JsonProperty("enabled")]
        public bool Enabled { get; set; }
        [Newtonsoft.Json.JsonProperty("color")]
        public string? Color { get; set; }
    }

    /// <summary>
    /// Carries the same ExecDialogDescription object that ExecDialogEventArgs holds, so it can be
    /// null.
    /// </summary>
    public class ExecDialogMessage
    {
        [Newtonsoft.Json.JsonProperty("description")]
        public ExecDialogDescription? Description { get; set; }
    }

    /// <summary>
    /// MenuItem here resolves to this namespace's one-member enum, not to CaldaTra.Native.MenuItem;
    /// see the note on that enum.
    /// </summary>
    public class ExecuteMenuItemMessage
    {
        [Newtonsoft.Json.JsonProperty("menuItem")]
        public MenuItem MenuItem { get; set; }
    }

    /// <summary>
    /// The last three values mirror CaldaTra.Native.FilePickerRequestedEventArgs. Its Type property
    /// is sent here under the name "filePickerType".
    /// </summary>
    public class OpenFilePickerMessage
    {
        [Newtonsoft.Json.JsonProperty("filter")]
        public string? Filter { get; set; }
        [Newtonsoft.Json.JsonProperty("allowMultipleFiles")]
        public bool AllowMultipleFiles { get; set; }
        [Newtonsoft.Json.JsonProperty("allowAllFilesFilter")]
        public bool AllowAllFilesFilter { get; set; }
        [Newtonsoft.Json.JsonProperty("filePickerType")]
        public FilePickerType FilePickerType { get; set; }
    }

    public class EmbeddedFontIdsMessage
    {
        /// <summary>
        /// EmbeddedFontSummary has the same four fields as CaldaTra.Native.EmbeddedFontInfo.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("fonts")]
        public List<CaldaTra.Server.EmbeddedFontSummary> Fonts { get; set; } = [];
        [Newtonsoft.Json.JsonProperty("documentId")]
        public string? DocumentId { get; set; }
        /// <summary>
        /// Each alias is a source and target family pair, the same pair
        /// FontSubstitutionRegistry.Register takes.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("aliases")]
        public List<CaldaTra.Server.FontAlias> Aliases { get; set; } = [];
    }

    public class EmbeddedFontMessage
    {
        [Newtonsoft.Json.JsonProperty("fontId")]
        public string? FontId { get; set; }
        [Newtonsoft.Json.JsonProperty("base64Woff")]
        public string? Base64Woff { get; set; }
        [Newtonsoft.Json.JsonProperty("error")]
        public string? Error { get; set; }
    }

    /// <summary>
    /// The first eight flags and pages repeat CaldaTra.Native.PrintParameters one for one. Data is
    /// the only addition.
    /// </summary>
    public class PrintDocumentMessage
    {
        [Newtonsoft.Json.JsonProperty("displayPrintDialog")]
        public bool DisplayPrintDialog { get; set; }
        [Newtonsoft.Json.JsonProperty("startPage")]
        public int StartPage { get; set; }
        [Newtonsoft.Json.JsonProperty("endPage")]
        public int EndPage { get; set; }
        [Newtonsoft.Json.JsonProperty("displayCancelDialog")]
        public bool DisplayCancelDialog { get; set; }
        [Newtonsoft.Json.JsonProperty("shrinkPage")]
        public bool ShrinkPage { get; set; }
        [Newtonsoft.Json.JsonProperty("printAsImage")]
        public bool PrintAsImage { get; set; }
        [Newtonsoft.Json.JsonProperty("printInReverseOrder")]
        public bool PrintInReverseOrder { get; set; }
        [Newtonsoft.Json.JsonProperty("printAnnotations")]
        public bool PrintAnnotations { get; set; }
        [Newtonsoft.Json.JsonProperty("data")]
        public string? Data { get; set; }
    }

    /// <summary>
    /// The fields mirror CaldaTra.Native.SendFileEventArgs, whose properties are lower camel case
    /// in C#; the JSON names here are the same words.
    /// </summary>
    public class LaunchFileMessage
    {
        [Newtonsoft.Json.JsonProperty("filename")]
        public string? Filename { get; set; }
        [Newtonsoft.Json.JsonProperty("allowAuthorization")]
        public bool AllowAuthorization { get; set; }
        [Newtonsoft.Json.JsonProperty("launchType")]
        public FileLaunchType LaunchType { get; set; }
        [Newtonsoft.Json.JsonProperty("base64Data")]
        public string? Base64Data { get; set; }
        [Newtonsoft.Json.JsonProperty("warnIfNotPdf")]
        public bool WarnIfNotPdf { get; set; }
    }

    public class SubmissionMessage
    {
        [Newtonsoft.Json.JsonProperty("targetType")]
        public SubmissionTargetType TargetType { get; set; }
        [Newtonsoft.Json.JsonProperty("target")]
        public string? Target { get; set; }
        [Newtonsoft.Json.JsonProperty("format")]
        public SubmissionFormat Format { get; set; }
        [Newtonsoft.Json.JsonProperty("httpMethod")]
        public SubmissionHttpMethod HttpMethod { get; set; }
        /// <summary>
        /// SubmitResult.Data is a byte array in the engine's types, but here it is a string, so the
        /// bytes are turned into text before they are sent.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("data")]
        public string? Data { get; set; }
    }

    public class SearchStatusMessage
    {
        [Newtonsoft.Json.JsonProperty("status")]
        public Status Status { get; set; }
        [Newtonsoft.Json.JsonProperty("pagesCompleted")]
        public int PagesCompleted { get; set; }
        [Newtonsoft.Json.JsonProperty("totalPages")]
        public int TotalPages { get; set; }
        /// <summary>
        /// Empty, not null, when there are no hits yet.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("hits")]
        public List<Hits> Hits { get; set; } = [];
    }

    /// <summary>
    /// Same six members as CaldaTra.Native.TextSearchHit, with Target still the engine's Rect.
    /// </summary>
    public class Hits
    {
        [Newtonsoft.Json.JsonProperty("pageIndex")]
        public int PageIndex { get; set; }
        [Newtonsoft.Json.JsonProperty("pageLabel")]
        public string? PageLabel { get; set; }
        [Newtonsoft.Json.JsonProperty("previewBefore")]
        public string? PreviewBefore { get; set; }
        [Newtonsoft.Json.JsonProperty("previewMatch")]
        public string? PreviewMatch { get; set; }
        [Newtonsoft.Json.JsonProperty("previewAfter")]
        public string? PreviewAfter { get; set; }
        [Newtonsoft.Json.JsonProperty("target")]
        public Rect? Target { get; set; }
    }

    public class LogMessage
    {
        /// <summary>
        /// SignalRLogSink fills this with LogEventLevel.ToString(), for example "Information" or
        /// "Error", and Message with the rendered template.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("level")]
        public string? Level { get; set; }
        [Newtonsoft.Json.JsonProperty("message")]
        public string? Message { get; set; }
        [Newtonsoft.Json.JsonProperty("timestamp")]
        public DateTimeOffset Timestamp { get; set; }
    }
}
