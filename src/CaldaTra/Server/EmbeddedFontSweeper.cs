using Microsoft.Extensions.Hosting;

namespace CaldaTra.Server;

/// <summary>
/// Background sweeper that periodically removes orphaned doc-{connectionId}
/// directories (those whose connection is no longer alive). Runs as a
/// BackgroundService hosted by ASP.NET Core. Cleanup
/// pairs with EmbeddedFontStaticFileManager.SweepOrphans.
/// </summary>
public sealed class EmbeddedFontSweeper : BackgroundService
{
    private readonly EmbeddedFontStaticFileManager _mgr;
    private readonly IDocumentService _documentService;

    public EmbeddedFontSweeper(EmbeddedFontStaticFileManager mgr, IDocumentService documentService)
    {
        _mgr = mgr;
        _documentService = documentService;
    }

    /// <summary>
    /// The first sweep runs only after the first five-minute delay, not at startup.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Serilog.Log.Information("EmbeddedFontSweeper background service started");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Cancelling the token while waiting throws OperationCanceledException, which ends
                // the loop through the break below rather than being logged as a failure.
                await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);

                // Snapshot the live connection IDs
                var liveIds = _documentService.LiveConnectionIds;

                // Remove directories whose suffix is not in liveIds
                _mgr.SweepOrphans(liveIds);

                Serilog.Log.Debug("EmbeddedFontSweeper cleaned up orphaned font directories");
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Other failures are logged and the loop goes on, so one bad pass does not stop
                // later sweeps.
                Serilog.Log.Warning(ex, "EmbeddedFontSweeper encountered an error during sweep");
            }
        }

        Serilog.Log.Information("EmbeddedFontSweeper background service stopped");
    }
}
