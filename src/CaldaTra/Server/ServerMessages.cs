// Messages that XfaDocumentService sends to the viewer.

namespace CaldaTra.Server
{
    public class ContentMessage
    {
        /// <summary>
        /// The pages are the engine's ContentPage objects, so each carries its size and its added
        /// shapes.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("pages")]
        public List<ContentPage> Pages { get; set; } = [];
    }

    public class DifferenceMessage
    {
        /// <summary>
        /// Only the per-page shape changes travel here, each as an added and a removed list.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("pages")]
        public List<ChangeCollections.DifferencePage> Pages { get; set; } = [];
        /// <summary>
        /// HasUndo, HasRedo and StateID hold the same facts that IHistory gives through CanUndo,
        /// CanRedo and GetStateId.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("hasUndo")]
        public bool HasUndo { get; set; }
        [Newtonsoft.Json.JsonProperty("hasRedo")]
        public bool HasRedo { get; set; }
        /// <summary>
        /// The JSON name is "stateId", even though the C# property is StateID.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("stateId")]
        public int StateID { get; set; }
        [Newtonsoft.Json.JsonProperty("totalPages")]
        public int TotalPages { get; set; }
    }

    public class FetchMessage
    {
        [Newtonsoft.Json.JsonProperty("event")]
        public string? Event { get; set; }
        [Newtonsoft.Json.JsonProperty("data")]
        public string? Data { get; set; }
    }

    public class MessageBoxMessage
    {
        [Newtonsoft.Json.JsonProperty("type")]
        public MessageBoxType Type { get; set; }
        [Newtonsoft.Json.JsonProperty("title")]
        public string? Title { get; set; }
        [Newtonsoft.Json.JsonProperty("description")]
        public string? Description { get; set; }
        /// <summary>
        /// These are the same strings that MessageBoxEventArgs holds as ButtonLabels, under a
        /// different name.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("buttons")]
        public List<string> Buttons { get; set; } = [];
    }

    public class SignatureListMessage
    {
        /// <summary>
        /// Each entry is the engine's SignatureInfo, carrying a name and whether it is signed.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("signatures")]
        public List<SignatureInfo> Signatures { get; set; } = [];
    }

    public class NavigationMessage
    {
        [Newtonsoft.Json.JsonProperty("navigationParameters")]
        public NavigationParameters NavigationParameters { get; set; } = new();
    }

    public class EmbeddedFontSummary
    {
        /// <summary>
        /// Same four fields as CaldaTra.Native.EmbeddedFontInfo, written with lower camel case JSON
        /// names.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("baseName")]
        public string BaseName { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("bold")]
        public bool Bold { get; set; }
        [Newtonsoft.Json.JsonProperty("italic")]
        public bool Italic { get; set; }
    }

    public class FontAlias
    {
        /// <summary>
        /// Source and Target are the same pair that FontSubstitutionRegistry.Register takes; the
        /// target is the family the source is drawn with.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("source")]
        public string Source { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("target")]
        public string Target { get; set; } = "";
    }
}
