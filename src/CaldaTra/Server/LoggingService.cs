/*
 * Sets up the process-wide Serilog logger: a daily-rolling JSON file plus an optional console, and
 * later a rebuilt logger that also forwards warnings and errors to SignalR clients.
 * GetLogDirectory and GetLogLevel each take their value from an environment variable first, then
 * from the configuration service, then from a fixed default. ConfigureLogging records
 * LogFileBasePath and routes System.Diagnostics.Trace into Serilog. AddSignalRLogSink replaces
 * Log.Logger with a fresh configuration that adds the hub sink. The file also holds message
 * classes exchanged with the client as JSON, mapped with Newtonsoft attributes.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Filters;
using Serilog.Formatting.Json;
using SerilogTraceListener;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Linq;

namespace CaldaTra.Server
{
    public static class LoggingService
    {
        private static string GetLogDirectory()
        {
            // 1. Check environment variable (highest priority)
            string? envDir = Environment.GetEnvironmentVariable("WELVITOR_LOG_DIR");
            // An empty variable counts as unset. A set value is used as it is, without expanding
            // %VAR% references, unlike the configuration value below.
            if (!string.IsNullOrEmpty(envDir))
            {
                // Each source creates its folder when it is missing, so callers always get back an
                // existing directory, and every call may touch the disk.
                if (!Directory.Exists(envDir)) Directory.CreateDirectory(envDir);
                return envDir;
            }

            // 2. Check config.json
            var config = ConfigurationService.GetConfiguration();
            if (!string.IsNullOrEmpty(config.LogDirectory))
            {
                var expandedDir = Environment.ExpandEnvironmentVariables(config.LogDirectory);
                if (!Directory.Exists(expandedDir)) Directory.CreateDirectory(expandedDir);
                return expandedDir;
            }

            // 3. Default: %APPDATA%\Nitro\PDF Pro\CV\xfa_logs
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var logDir = Path.Combine(appData, "Welvitor", "PDF Pro", "CV", "xfa_logs");
            if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
            return logDir;
        }

        private static LogEventLevel GetLogLevel()
        {
            // 1. Check environment variable (highest priority)
            string? envLevel = Environment.GetEnvironmentVariable("WELVITOR_LOG_LEVEL");
            if (!string.IsNullOrEmpty(envLevel))
            {
                return ParseLogLevel(envLevel);
            }

            // 2. Check config.json
            var config = ConfigurationService.GetConfiguration();
            if (!string.IsNullOrEmpty(config.LogLevel))
            {
                return ParseLogLevel(config.LogLevel);
            }

            // 3. Default
            return LogEventLevel.Information;
        }

        private static LogEventLevel ParseLogLevel(string? level)
        {
            // Matching is case-insensitive against a short fixed set; any other text, such as
            // WARN, VERBOSE or FATAL, falls back to Information, and so does null.
            return level?.ToUpperInvariant() switch
            {
                "TRACE" => LogEventLevel.Verbose,
                "DEBUG" => LogEventLevel.Debug,
                "INFO" => LogEventLevel.Information,
                "WARNING" => LogEventLevel.Warning,
                "ERROR" => LogEventLevel.Error,
                _ => LogEventLevel.Information
            };
        }

        /// <summary>
        /// Set only by ConfigureLogging and null until it runs. It holds the configured file name,
        /// while the daily rolling sink writes to dated variants of that name.
        /// </summary>
        public static string? LogFileBasePath { get; private set; }

        private static bool ShouldShowServerConsole()
        {
            // A console sink is added when the configuration asks for one, and also whenever a
            // debugger is attached, even if the setting is off.
            return ConfigurationService.GetConfiguration().ShowServerConsole
                   || System.Diagnostics.Debugger.IsAttached;
        }

        public static void ConfigureLogging()
        {
            var logLevel = GetLogLevel();

            // Get log directory
            var logDir = GetLogDirectory();

            var logFile = Path.Combine(logDir, "caldatra-server.json");

            // Store log file base path for client discovery
            LogFileBasePath = logFile;

            // Files roll daily and also when one reaches 1073741824 bytes (1 GiB), keeping the
            // newest 7. Setting shared to true lets more than one process append to the same file.
            var config = new LoggerConfiguration()
                .MinimumLevel.Is(logLevel)
                .Enrich.FromLogContext()
                .WriteTo.File(
                    new JsonFormatter(),
                    logFile,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7,
                    fileSizeLimitBytes: 1073741824L,
                    rollOnFileSizeLimit: true,
                    shared: true);

            if (ShouldShowServerConsole())
            {
                // The console sink accepts every level, so what it shows is limited only by the
                // logger's own minimum level.
                config = config.WriteTo.Console(
                    LogEventLevel.Verbose,
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
            }

            Log.Logger = config.CreateLogger();

            // This check stops a repeated ConfigureLogging call from adding a second listener,
            // which would log every Trace message twice.
            if (!Trace.Listeners.OfType<SerilogTraceListener.SerilogTraceListener>().Any())
            {
                Trace.Listeners.Add(new SerilogTraceListener.SerilogTraceListener());
            }

            Log.Information($"Logging initialized. Level: {logLevel}, Log directory: {logDir}");
        }

        public static void AddSignalRLogSink(IHubContext<XfaHub> hubContext)
        {
            // A null context leaves the logger built by ConfigureLogging in place.
            if (hubContext == null)
            {
                Log.Warning("Cannot add SignalR log sink: hubContext is null");
                return;
            }

            // Level and directory are read again here, so environment or configuration changes
            // made since ConfigureLogging take effect. The file and console sinks are declared
            // again because assigning Log.Logger replaces the whole earlier logger.
            var logLevel = GetLogLevel();
            var logDir = GetLogDirectory();
            var logFile = Path.Combine(logDir, "caldatra-server.json");

            // Only events at exactly Warning or Error reach the SignalR sink; Fatal and the levels
            // below Warning go only to the file and the console.
            var loggerConfig = new LoggerConfiguration()
                .MinimumLevel.Is(logLevel)
                .Enrich.FromLogContext()
                .WriteTo.File(
                    new JsonFormatter(),
                    logFile,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7,
                    fileSizeLimitBytes: 1073741824L,
                    rollOnFileSizeLimit: true,
                    shared: true)
                // Only send Warning and Error logs to SignalR (to reduce noise)
                .WriteTo.Logger(lc => lc
                    .Filter.ByIncludingOnly(evt => evt.Level == LogEventLevel.Warning || evt.Level == LogEventLevel.Error)
                    .WriteTo.Sink(new SignalRLogSink(hubContext)));

            if (ShouldShowServerConsole())
            {
                loggerConfig = loggerConfig.WriteTo.Console(
                    LogEventLevel.Verbose,
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
            }

            Log.Logger = loggerConfig.CreateLogger();

            Log.Information("SignalR log sink added successfully - server logs (Warning and Error only) will be broadcast to clients");
        }
    }

    // Message from client updating annotation properties
    public class UpdateAnnotationMessage
    {
        /// <summary>
        /// Newtonsoft maps these camelCase JSON keys onto the PascalCase properties in both
        /// directions.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("pageIndex")]
        public int PageIndex { get; set; }
        [Newtonsoft.Json.JsonProperty("annotation")]
        public BaseAnnotation? Annotation { get; set; }
    }

    // Message from client adding a pre-assembled markup tree
    public class AddMarkupMessage
    {
        [Newtonsoft.Json.JsonProperty("pageIndex")]
        public int PageIndex { get; set; }
        [Newtonsoft.Json.JsonProperty("markup")]
        public BaseAnnotation? Markup { get; set; }
        [Newtonsoft.Json.JsonProperty("popup")]
        public BaseAnnotation? Popup { get; set; }
        [Newtonsoft.Json.JsonProperty("appearanceSource")]
        public AppearanceSource AppearanceSource { get; set; }
    }

    public class MessageBoxResultMessage
    {
        [Newtonsoft.Json.JsonProperty("result")]
        public string? Result { get; set; }
    }

    public class DocumentInfoMessage
    {
        [Newtonsoft.Json.JsonProperty("title")]
        public string? Title { get; set; }
        [Newtonsoft.Json.JsonProperty("totalPages")]
        public int TotalPages { get; set; }
        [Newtonsoft.Json.JsonProperty("totalFields")]
        public int TotalFields { get; set; }
        [Newtonsoft.Json.JsonProperty("stateId")]
        public int StateId { get; set; }
        /// <summary>
        /// The JsonProperty attribute fixes the JSON key as docType, independent of how the
        /// property itself is cased.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("docType")]
        public string? docType { get; set; }
    }

}
