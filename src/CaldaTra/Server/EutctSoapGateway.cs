/*
 * Calls a SOAP service whose endpoint, namespace and allowed methods come from config.json's Eutct
 * section. InvokeAsync first checks the caller's arguments against the method's configured
 * argument list. It then builds a SOAP 1.1 envelope with one child element per argument and posts
 * it with a SOAPAction header. Finally it either throws on a soap:Fault or converts the first
 * element inside the Body with ToValue. Configuration is read again on every call, so an edit to
 * config.json applies to the next call.
 */
using System.Text;
using System.Xml.Linq;

namespace CaldaTra.Server
{
    public interface IEutctSoapGateway
    {
        Task<object?> InvokeAsync(string methodName, Dictionary<string, object?>? args, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Forwards a call to the EU customs reference-data SOAP service (EUTCT) named in config.json's
    /// "Eutct" section, and returns its response element as nested dictionaries, lists and strings.
    /// </summary>
    public class EutctSoapGateway : IEutctSoapGateway
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly HttpClient _httpClient = new();

        public async Task<object?> InvokeAsync(string methodName, Dictionary<string, object?>? args, CancellationToken cancellationToken)
        {
            var config = ConfigurationService.GetConfiguration().Eutct;
            // Methods maps a method name to its argument names in the order they are written into
            // the request. A name that is not listed there is refused before any request is made.
            if (!config.Methods.TryGetValue(methodName, out var argumentNames))
            {
                throw new NotSupportedException($"EUTCT method '{methodName}' is not supported.");
            }
            // A null argument set counts as empty, so a method configured with no arguments can be
            // called with null.
            args ??= new Dictionary<string, object?>();
            var missing = argumentNames.Where(name => !args.ContainsKey(name)).ToList();
            if (missing.Count > 0)
            {
                throw new ArgumentException($"Missing argument(s) for {methodName}: {string.Join(", ", missing)}");
            }
            // Together with the missing check, this means the keys must equal the configured names
            // exactly, no more and no fewer.
            var unknown = args.Keys.Except(argumentNames).ToList();
            if (unknown.Count > 0)
            {
                throw new ArgumentException($"Unknown argument(s) for {methodName}: {string.Join(", ", unknown)}");
            }

            XNamespace ns = config.Namespace;
            var envelope = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body",
                    new XElement(ns + methodName, argumentNames.Select(name => new XElement(ns + name, args[name]?.ToString()))))));
            using var request = new HttpRequestMessage(HttpMethod.Post, config.Endpoint)
            {
                Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml")
            };
            // The value is quoted and built from the namespace without its trailing slash. For
            // example, namespace "urn:example/" and method "GetList" give "urn:example/GetList" in
            // quotes.
            request.Headers.Add("SOAPAction", $"\"{config.Namespace.TrimEnd('/')}/{methodName}\"");
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // The HTTP status is not consulted; the body is parsed as XML whatever the status, so
            // a fault sent with an error status is still read below.
            var body = XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));

            var fault = body.Descendants(Soap + "Fault").FirstOrDefault();
            if (fault != null)
            {
                // faultstring is looked up with no namespace. When it is absent, the fault's whole
                // text is used.
                throw new InvalidOperationException($"EUTCT fault: {fault.Element("faultstring")?.Value ?? fault.Value}");
            }
            var result = body.Descendants(Soap + "Body").Elements().FirstOrDefault();
            return result == null ? null : ToValue(result);
        }

        // An element with children becomes a dictionary by child name; a name that repeats becomes a
        // list; a leaf becomes its text.
        private static object ToValue(XElement element)
        {
            // A leaf gives its text, and an empty leaf gives "". Attributes, and text that sits
            // beside child elements, are dropped. For example, a root with children a=1, b=2 and
            // b=3 becomes {a:"1", b:["2","3"]}.
            if (!element.HasElements) return element.Value;
            return element.Elements()
                .GroupBy(child => child.Name.LocalName)
                .ToDictionary(group => group.Key, group => group.Count() > 1 ? group.Select(ToValue).ToList() : ToValue(group.First()));
        }
    }
}
