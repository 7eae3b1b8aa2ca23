/*
 * Checks the server's code-list API end to end against a separate code-list service started for
 * each test. The constructor starts that service on its own Kestrel port and points the server's
 * "Eutct" endpoint setting at it. Each test then posts JSON to the shared server under
 * "/api/eutct/" and checks the status, the JSON answer or a crash report on disk. The tests
 * expect, for example, "Country" in French to answer the codes BE and DE in that order, with
 * "Allemagne" as the description of DE.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace CaldaTra.Tests;

[Collection("server")]
public sealed class EutctTests : IDisposable
{
    private readonly ServerFixture _server;
    private readonly WebApplicationFactory<EutctService.Program> _service = new();
    private readonly Settings _settings;

    public EutctTests(ServerFixture server)
    {
        _server = server;
        // Port 0 lets the system pick a free port, so this service never collides with the shared
        // server or another run; the real address is read back once the server has started.
        _service.UseKestrel(0);
        _service.StartServer();
        var address = _service.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The endpoint ends in "/eutct" under the service's own address, and the setting stays in
        // force until Dispose.
        _settings = new Settings(config => config["Eutct"]!["Endpoint"] = address + "/eutct");
    }

    public void Dispose()
    {
        // The setting is disposed before the service it points at is stopped.
        _settings.Dispose();
        _service.Dispose();
    }

    /// <summary>
    /// Each call builds a new client on the shared server; the method name becomes the last part of
    /// the route and the anonymous object becomes the JSON body.
    /// </summary>
    private Task<HttpResponseMessage> Post(string method, object args) => _server.Http().PostAsJsonAsync("/api/eutct/" + method, args);

    [Fact]
    public async Task GetCodeListAnswersTheListsCodes()
    {
        var response = await Post("GetCodeList", new { codeListName = "Country", language = "fr" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var codes = JObject.Parse(await response.Content.ReadAsStringAsync())["code"]!;
        Assert.Equal(["BE", "DE"], codes.Select(c => (string?)c["value"]));
        Assert.Equal("Allemagne", (string?)codes[1]!["description"]);
    }

    [Fact]
    public async Task GetCodeDescriptionAnswersOne()
    {
        var response = await Post("GetCodeDescription", new { codeListName = "Currency", code = "USD", language = "en" });
        Assert.Equal("US dollar", (string?)JObject.Parse(await response.Content.ReadAsStringAsync())["description"]);
    }

    [Fact]
    public async Task UnknownMethodsAndWrongArgumentsAreBadRequests()
    {
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("GetEverything", new { })).StatusCode);
        // A call missing "language" and a call with an extra "page" argument are both expected to
        // be rejected, so the argument set must match exactly.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("GetCodeList", new { codeListName = "Country" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("GetCodeList", new { codeListName = "Country", language = "en", page = "2" })).StatusCode);
    }

    [Fact]
    public async Task AFaultAnswers500AndLeavesACrashReport()
    {
        var reports = Path.Combine(Path.GetTempPath(), "bugsplat");
        // Reports already in the folder are recorded first, so the later check can find the one
        // report this call adds even when earlier runs left files behind.
        var before = Directory.Exists(reports) ? Directory.GetFiles(reports).ToHashSet() : [];
        var response = await Post("GetCodeDescription", new { codeListName = "Country", code = "XX", language = "en" });
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // Single requires exactly one new report; two new files or none fail the test.
        var report = Directory.GetFiles(reports).Single(file => !before.Contains(file));
        Assert.Contains("Unknown code 'XX'", File.ReadAllText(report));
    }
}
