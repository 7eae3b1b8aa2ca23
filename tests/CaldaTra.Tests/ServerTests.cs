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
    public void WritesItsJsonLogFile()
    {
        var logFile = LoggingService.LogFileBasePath!;
        var written = Directory.GetFiles(Path.GetDirectoryName(logFile)!, Path.GetFileNameWithoutExtension(logFile) + "*.json");
        Assert.Contains(written, file => new FileInfo(file).Length > 0);
    }

    [Fact]
    public async Task AWarningReachesConnectedClients()
    {
        await using var client = await server.ConnectAsync();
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
        using var first = StartServer(dataHome, 5871, out _);
        for (int i = 0; i < 100 && !File.Exists(registration); i++) Thread.Sleep(100);
        Assert.True(File.Exists(registration));

        using var second = StartServer(dataHome, 5872, out var secondLogs);
        Assert.True(second.WaitForExit(20000));
        Assert.Contains("Another CaldaTra server is already running", File.ReadAllText(Directory.GetFiles(secondLogs).Single()));
        Assert.True(File.Exists(registration));

        Process.Start("kill", $"-TERM {first.Id}").WaitForExit();
        Assert.True(first.WaitForExit(20000));
        Assert.False(File.Exists(registration));
    }

    private static Process StartServer(string dataHome, int port, out string logDirectory)
    {
        logDirectory = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo("dotnet", [typeof(Program).Assembly.Location, "--port", port.ToString()]);
        start.Environment["XDG_DATA_HOME"] = dataHome;
        start.Environment["WELVITOR_LOG_DIR"] = logDirectory;
        return Process.Start(start)!;
    }
}
