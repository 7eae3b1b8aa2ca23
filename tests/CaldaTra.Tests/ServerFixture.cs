/*
 * Provides the shared test server and a hub client. ServerFixture starts the app once on Kestrel
 * for every class in the "server" collection, and the assembly attribute runs all tests one at a
 * time. That matters because tests change settings and touch shared folders. RemoteAwareFactory
 * adds middleware in front of the app so a request with its header appears to come from another
 * machine. HubClient subscribes to a fixed list of hub methods before the connection starts and
 * queues each payload per method, so tests take messages in order and wait for them.
 */
using System.Collections.Concurrent;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaldaTra.Tests;

/// <summary>The server as Program joins it, on Kestrel at a free port of this machine.</summary>
public sealed class ServerFixture : IDisposable
{
    public RemoteAwareFactory Factory { get; } = new();
    public string BaseAddress { get; }

    public ServerFixture()
    {
        // Port 0 makes the system pick a free port; the address actually bound is read back after
        // the start.
        Factory.UseKestrel(0);
        Factory.StartServer();
        BaseAddress = Factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    /// <summary>
    /// Each call returns a new client with the fixture's base address.
    /// </summary>
    public HttpClient Http() => new() { BaseAddress = new Uri(BaseAddress) };

    public async Task<HubClient> ConnectAsync(bool remote = false)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(BaseAddress + "/xfa", options => { if (remote) options.Headers[RemoteAwareFactory.RemoteHeader] = "1"; })
            .AddNewtonsoftJsonProtocol()
            .Build();
        var client = new HubClient(connection);
        // HubClient registers its handlers in its constructor, before this start, so no message
        // sent right after connecting is missed.
        await client.Connection.StartAsync();
        return client;
    }

    public void Dispose() => Factory.Dispose();
}

/// <summary>
/// Every connection to the server runs on this machine; a request with the RemoteHeader is made to
/// look as if it came from another machine (a documentation address, never called).
/// </summary>
public sealed class RemoteAwareFactory : WebApplicationFactory<Program>
{
    public const string RemoteHeader = "X-Test-Remote";

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureServices(services => services.AddTransient<IStartupFilter, RemoteStartupFilter>());

    private sealed class RemoteStartupFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            // The middleware is added before next(app), so the address is changed before any of
            // the app's own middleware sees the request.
            app.Use(async (context, nextMiddleware) =>
            {
                if (context.Request.Headers.ContainsKey(RemoteHeader)) context.Connection.RemoteIpAddress = IPAddress.Parse("192.0.2.10");
                await nextMiddleware();
            });
            next(app);
        };
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;

/// <summary>A viewer: records what the hub sends it, by method name.</summary>
public sealed class HubClient : IAsyncDisposable
{
    private static readonly string[] Methods =
    [
        "ReceiveInfo", "ReceiveEmbeddedFontIds", "ReceiveFailedToOpen", "ReceiveMessageBoxShow", "ReceiveClosed",
        "ReceivePagesRequested", "ReceiveUpdated", "ReceiveSearchStatus", "ReceiveFetched", "ReceivePrintDocument",
        "ReceiveEmbeddedFont", "ReceiveLaunchFile", "ReceiveLog", "ReceiveUserInput", "ReceiveActionCompleted",
        "ReceiveNavigation", "ReceiveSubmission", "ReceiveOpenFilePicker", "ReceiveExecuteMenuItem",
        "ReceiveSignaturesListed", "ReceiveRenderedMarkupAppearance", "ReceiveRequestMarkupRendering"
    ];

    /// <summary>
    /// These methods carry no argument; they are registered with no parameter types and queue a
    /// JSON null.
    /// </summary>
    private static readonly HashSet<string> WithoutArguments = ["ReceiveFailedToOpen", "ReceiveClosed", "ReceiveRequestMarkupRendering"];

    /// <summary>
    /// One queue per method name, created on first use by a handler or a reader, whichever comes
    /// first.
    /// </summary>
    private readonly ConcurrentDictionary<string, BlockingCollection<JToken>> _received = new();
    public HubConnection Connection { get; }

    public HubClient(HubConnection connection)
    {
        Connection = connection;
        foreach (var method in Methods)
        {
            Connection.On(method, WithoutArguments.Contains(method) ? [] : [typeof(JToken)], args =>
            {
                Queue(method).Add(args.Length > 0 ? (JToken)args[0]! : JValue.CreateNull());
                return Task.CompletedTask;
            });
        }
    }

    /// <summary>
    /// GetOrAdd keeps a single queue per method even when a handler and a test reach it at the same
    /// moment.
    /// </summary>
    private BlockingCollection<JToken> Queue(string method) => _received.GetOrAdd(method, _ => new BlockingCollection<JToken>());

    /// <summary>The next message on that method, waiting up to ten seconds.</summary>
    public JToken Next(string method) =>
        Queue(method).TryTake(out var message, TimeSpan.FromSeconds(10)) ? message : throw new TimeoutException($"No {method} arrived.");

    /// <summary>
    /// Any message that does arrive within the time is taken from the queue and lost to later
    /// reads.
    /// </summary>
    public bool NoneWithin(string method, int milliseconds) => !Queue(method).TryTake(out _, milliseconds);

    /// <summary>
    /// A null argument sends the call with no arguments at all, so a literal null cannot be sent.
    /// </summary>
    public Task Send(string method, object? argument = null) =>
        argument is null ? Connection.InvokeAsync(method) : Connection.InvokeAsync(method, argument);

    public async ValueTask DisposeAsync() => await Connection.DisposeAsync();
}
