using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Newtonsoft.Json;
using Serilog;

namespace CaldaTra.Server
{
    /// <summary>
    /// Holds a named system-wide mutex while the server runs. A second server started beside a
    /// running one logs an error and stops itself.
    /// </summary>
    public sealed class SingleInstanceService : IHostedService
    {
        private const string MutexName = "CaldaTra.Server.SingleInstance";
        private readonly ManualResetEventSlim _stopping = new();

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // A mutex belongs to the thread that takes it, so one thread holds it while the server
            // runs and releases it on stop.
            var acquired = new TaskCompletionSource<bool>();
            var holder = new Thread(() =>
            {
                using var mutex = new Mutex(false, MutexName);
                bool owned;
                try
                {
                    owned = mutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // The previous owner ended without releasing it; the mutex is ours now.
                    owned = true;
                }
                acquired.SetResult(owned);
                if (!owned) return;
                _stopping.Wait();
                mutex.ReleaseMutex();
            }) { IsBackground = true, Name = "SingleInstanceGuard" };
            holder.Start();

            if (!acquired.Task.Result)
            {
                // Stopping the host here would cancel Kestrel's start and end in an unhandled exception.
                Log.Error("Another CaldaTra server is already running; this instance stops.");
                Log.CloseAndFlush();
                Environment.Exit(1);
            }
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _stopping.Set();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Writes server.json under LocalApplicationData/CaldaTra once the server listens, so a desktop
    /// client can find the running server; deletes it again on stop.
    /// </summary>
    public sealed class PdfkitRegistrationService(IServer server, IHostApplicationLifetime lifetime) : IHostedService
    {
        public static string RegistrationFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaldaTra", "server.json");

        private bool _registered;

        public Task StartAsync(CancellationToken cancellationToken)
        {
            lifetime.ApplicationStarted.Register(() =>
            {
                // A server that is already stopping (a second instance) must not replace the
                // running server's registration.
                if (lifetime.ApplicationStopping.IsCancellationRequested) return;
                var registration = new
                {
                    url = server.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault(),
                    processId = Environment.ProcessId,
                    version = typeof(PdfkitRegistrationService).Assembly.GetName().Version?.ToString(),
                    logFile = LoggingService.LogFileBasePath
                };
                Directory.CreateDirectory(Path.GetDirectoryName(RegistrationFilePath)!);
                File.WriteAllText(RegistrationFilePath, JsonConvert.SerializeObject(registration, Formatting.Indented));
                _registered = true;
                Log.Information("Registered server at {Url} in {RegistrationFile}", registration.url, RegistrationFilePath);
            });
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (_registered)
            {
                File.Delete(RegistrationFilePath);
                Log.Information("Removed server registration {RegistrationFile}", RegistrationFilePath);
            }
            return Task.CompletedTask;
        }
    }
}
