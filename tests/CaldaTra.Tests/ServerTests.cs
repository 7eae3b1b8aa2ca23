/*
 * Checks server behaviour outside document handling. ServerTests uses the shared in-process server
 * for the hub, the root page, the origin check, the JSON log file, the forwarding of warnings to
 * clients and the discovery registration file. SingleInstanceTests starts real server processes
 * through ServerProcess, each with its own data and log folders. They check that a second server
 * exits while the first keeps its registration, and that SIGTERM removes it. ServerProcess treats
 * the registration file's appearance as the sign that a server has started.
 */
using System.Diagnostics;
using System.Net;
using CaldaTra.Server;
using Newtonsoft.Json.Linq;
using Serilog;

namespace CaldaTra.Tests;

[Collection("server")]
public class ServerTests(ServerFixture server)
{
    [Fact]
    public async Task HubAcceptsAConnectionAndAnswersClose()
    {
        await using var client = await server.ConnectAsync();
        await client.Send("SendClose");
        client.Next("ReceiveClosed");
    }

    [Fact]
    public async Task RootServesThePage()
    {
        var response = await server.Http().GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("<html", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task OnlyPagesOfThisMachineMayUseTheHub()
    {
        HttpRequestMessage Negotiate(string origin) => new(HttpMethod.Post, "/xfa/negotiate?negotiateVersion=1") { Headers = { { "Origin", origin } } };
        // A localhost page origin is expected to be echoed back in the CORS header.
        var local = await server.Http().SendAsync(Negotiate("http://localhost:3000"));
        Assert.Equal("http://localhost:3000", local.Headers.GetValues("Access-Control-Allow-Origin").Single());
        var foreign = await server.Http().SendAsync(Negotiate("https://example.com"));
        // A foreign origin is expected to get no CORS header.
        Assert.False(foreign.Headers.Contains("Access-Control-Allow-Origin"));

        using var socket = new System.Net.WebSockets.ClientWebSocket();
        socket.Options.SetRequestHeader("Origin", "https://example.com");
        // The WebSocket route is checked too, since a socket sends no CORS request and the server
        // is expected to refuse the upgrade itself.
        await Assert.ThrowsAsync<System.Net.WebSockets.WebSocketException>(() => socket.ConnectAsync(new Uri(server.BaseAddress.Replace("http", "ws") + "/xfa"), default));
    }

    [Fact]
    public void WritesItsJsonLogFile()
    {
        var logFile = LoggingService.LogFileBasePath!;
        // Any JSON file in the log folder whose name starts with the base name counts, so extra
        // text the logger adds to the file name still matches.
        var written = Directory.GetFiles(Path.GetDirectoryName(logFile)!, Path.GetFileNameWithoutExtension(logFile) + "*.json");
        Assert.Contains(written, file => new FileInfo(file).Length > 0);
    }

    [Fact]
    public async Task AWarningReachesConnectedClients()
    {
        await using var client = await server.ConnectAsync();
        // The template is expected to be rendered before sending, so the client sees "12 MB" and
        // not the placeholder.
        Log.Warning("Disk is nearly full: {Free} MB", 12);
        var log = client.Next("ReceiveLog");
        Assert.Equal("Warning", (string?)log["level"]);
        Assert.Equal("Disk is nearly full: 12 MB", (string?)log["message"]);
    }

    [Fact]
    public void RegistersItselfForClientDiscovery()
    {
        var registration = JObject.Parse(File.ReadAllText(PdfkitRegistrationService.RegistrationFilePath));
        Assert.Equal(server.BaseAddress, (string?)registration["url"]);
        // The server runs inside the test process, so its registered process ID is the test's own.
        Assert.Equal(Environment.ProcessId, (int)registration["processId"]!);
    }
}

public class SingleInstanceTests
{
    [Fact]
    public void ASecondServerStopsItselfAndTheFirstUnregistersOnAStop()
    {
        var dataHome = Directory.CreateTempSubdirectory().FullName;
        var registration = Path.Combine(dataHome, "CaldaTra", "server.json");
        using var first = new ServerProcess(dataHome, 5871);
        Assert.True(File.Exists(registration));

        // The second process is not waited for, since it is expected to exit instead of
        // registering.
        using var second = new ServerProcess(dataHome, 5872, waitForStart: false);
        Assert.True(second.Process.WaitForExit(20000));
        Assert.Equal(1, second.Process.ExitCode);
        Assert.Contains("Another CaldaTra server is already running", second.Log());
        // The second server must leave the first one's registration in place.
        Assert.True(File.Exists(registration));

        first.Stop();
        Assert.False(File.Exists(registration));
    }
}

/// <summary>The server started as its own program, with its own local application-data folder.</summary>
public sealed class ServerProcess : IDisposable
{
    private readonly string _logDirectory = Directory.CreateTempSubdirectory().FullName;
    public Process Process { get; }
    public HttpClient Http { get; }

    public ServerProcess(string dataHome, int port, bool waitForStart = true)
    {
        // The built server assembly is run with dotnet, on the given port.
        var start = new ProcessStartInfo("dotnet", [typeof(Program).Assembly.Location, "--port", port.ToString()]);
        // XDG_DATA_HOME and WELVITOR_LOG_DIR point data and logs at temporary folders, so each
        // process is kept apart from the others and from the shared server.
        start.Environment["XDG_DATA_HOME"] = dataHome;
        start.Environment["WELVITOR_LOG_DIR"] = _logDirectory;
        Process = Process.Start(start)!;
        Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}") };
        var registration = Path.Combine(dataHome, "CaldaTra", "server.json");
        // Waits up to 200 × 100 ms, twenty seconds, for the registration file; it returns without
        // error if the file never appears.
        for (int i = 0; waitForStart && i < 200 && !File.Exists(registration); i++) Thread.Sleep(100);
    }

    /// <summary>
    /// Joins the text of every file in the process's log folder.
    /// </summary>
    public string Log() => string.Concat(Directory.GetFiles(_logDirectory).Select(File.ReadAllText));

    /// <summary>Stops the server as the system does, with SIGTERM.</summary>
    public void Stop()
    {
        // SIGTERM is sent with the kill command and the test waits for that command before waiting
        // up to twenty seconds for the server to exit.
        Process.Start("kill", $"-TERM {Process.Id}").WaitForExit();
        Assert.True(Process.WaitForExit(20000));
    }

    public void Dispose()
    {
        // A process already stopped by Stop or ended on its own is not killed again.
        if (!Process.HasExited) Process.Kill();
        Process.Dispose();
    }
}
