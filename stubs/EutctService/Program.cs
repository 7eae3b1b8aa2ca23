// Stand-in for the EU customs reference-data SOAP service (EUTCT), which cannot be had here: a small
// SOAP 1.1 service that answers GetCodeList and GetCodeDescription from the code lists in codelists.csv
// (list name, code, language, description). An unknown list, code or method answers a SOAP Fault.
using System.Xml.Linq;

namespace EutctService;

public class Program
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:5080");
        var app = builder.Build();
        var codes = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "codelists.csv")).Skip(1)
            .Select(line => line.Split(',', 4))
            .Select(fields => (List: fields[0], Code: fields[1], Language: fields[2], Description: fields[3]))
            .ToList();

        app.MapPost("/eutct", async (HttpRequest request) =>
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            var call = XDocument.Parse(body).Descendants(Soap + "Body").Elements().First();
            XNamespace ns = call.Name.Namespace;
            string Argument(string name) => call.Element(ns + name)?.Value ?? "";

            var list = codes.Where(c => c.List == Argument("codeListName") && c.Language == Argument("language")).ToList();
            if (list.Count == 0) return Fault($"Unknown code list '{Argument("codeListName")}' in language '{Argument("language")}'");
            switch (call.Name.LocalName)
            {
                case "GetCodeList":
                    return Envelope(new XElement(ns + "GetCodeListResponse", list.Select(c =>
                        new XElement(ns + "code", new XElement(ns + "value", c.Code), new XElement(ns + "description", c.Description)))));
                case "GetCodeDescription":
                    var code = list.FirstOrDefault(c => c.Code == Argument("code"));
                    return code.Code is null
                        ? Fault($"Unknown code '{Argument("code")}' in code list '{Argument("codeListName")}'")
                        : Envelope(new XElement(ns + "GetCodeDescriptionResponse", new XElement(ns + "description", code.Description)));
                default:
                    return Fault($"Unknown method '{call.Name.LocalName}'");
            }
        });

        app.Run();
    }

    private static IResult Envelope(XElement content, int statusCode = 200) => Results.Content(
        new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", content))).ToString(),
        "text/xml", statusCode: statusCode);

    private static IResult Fault(string text) =>
        Envelope(new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", text)), 500);
}
