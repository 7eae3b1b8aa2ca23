/*
 * Turns a JSON annotation object into the BaseAnnotation subclass that its "subtype" value
 * selects. ReadJson loads the whole object, asks Create for an empty instance of the right class,
 * then has the serializer fill that instance from the same JSON. Because CanWrite is false,
 * Newtonsoft never calls this converter when writing and serializes annotations the default way.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CaldaTra
{
    /// <summary>
    /// Reads a BaseAnnotation as the class its subtype names, so the hub and the document service
    /// get FileAttachmentAnnotation, PopupAnnotation or MarkupAnnotation.
    /// </summary>
    public class AnnotationConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(BaseAnnotation);

        public override bool CanWrite => false;

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var json = JObject.Load(reader);
            // The key is matched ignoring case. When "subtype" is absent, the value falls back to
            // default(AnnotationSubtype), which is Text, so Create builds a MarkupAnnotation.
            var subtype = json.GetValue("subtype", StringComparison.OrdinalIgnoreCase)?.ToObject<AnnotationSubtype>(serializer) ?? default;
            var annotation = Create(subtype);
            // Populate copies the JSON's properties onto the instance already built, so
            // subclass-only members such as FilePath or ParentUid are filled.
            serializer.Populate(json.CreateReader(), annotation);
            return annotation;
        }

        /// <summary>
        /// Link and Widget get the plain base class. Every subtype not named here, such as Text,
        /// Highlight or Ink, becomes a MarkupAnnotation.
        /// </summary>
        public static BaseAnnotation Create(AnnotationSubtype subtype) => subtype switch
        {
            AnnotationSubtype.FileAttachment => new FileAttachmentAnnotation(),
            AnnotationSubtype.Popup => new PopupAnnotation(),
            AnnotationSubtype.Link or AnnotationSubtype.Widget => new BaseAnnotation(),
            _ => new MarkupAnnotation()
        };

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
