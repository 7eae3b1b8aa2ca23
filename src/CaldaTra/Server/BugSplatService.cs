/*
 * Reports exceptions to BugSplat through one shared static client that Initialize creates, so
 * PostAsync does nothing until Initialize has run with reporting enabled. Each post attaches a
 * temp copy of the newest log file. Any failure while attaching or posting is logged as a warning
 * instead of thrown, so callers that are themselves exception handlers do not fail a second time.
 */
using Microsoft.Win32;
using Serilog;

namespace CaldaTra.Server
{
    /// <summary>
    /// Wrapper around BugSplat.DotNetStandard that crash-reports the .NET server
    /// to BugSplat. Gated by the registry value
    /// HKLM\SOFTWARE\Welvitor\PDF Pro\CV\Settings\kBugsplatEnableCrashReporting —
    /// "/b 0" disables it. Default behavior (missing value) is ENABLED.
    /// </summary>
    public static class BugSplatService
    {
        private const string Database = "your-bugsplat-database";
        private const string Application = "caldatra-server";
        private const string RegistryKeyPath = @"SOFTWARE\Welvitor\PDF Pro\CV\Settings";
        private const string RegistryValueName = "kBugsplatEnableCrashReporting";

        private static BugSplatDotNetStandard.BugSplat? _client;

        public static void Initialize()
        {
            if (!IsCrashReportingEnabled())
            {
                Log.Information("BugSplat crash reporting disabled via registry");
                return;
            }
            var version = typeof(BugSplatService).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
            // Setting _client is what switches PostAsync on; a second call to Initialize replaces
            // the client.
            _client = new BugSplatDotNetStandard.BugSplat(Database, Application, version);
            Log.Information("BugSplat initialized (version={Version})", version);
        }

        public static async Task PostAsync(Exception ex, string? description = null)
        {
            if (_client == null) return;
            try
            {
                var opts = new BugSplatDotNetStandard.ExceptionPostOptions();
                if (description != null) opts.Description = description;
                var attachment = GetCurrentLogFile();
                if (attachment != null)
                {
                    opts.Attachments.Add(attachment);
                }
                await _client.Post(ex, opts);
            }
            catch (Exception postEx)
            {
                Log.Warning(postEx, "BugSplat post failed");
            }
        }

        private static bool IsCrashReportingEnabled()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
                // The as-cast turns a value stored as a non-string registry type, such as a
                // number, into null, which counts as enabled.
                var value = key?.GetValue(RegistryValueName) as string;
                // null/missing = enabled (default), "/b 0" = disabled, anything else = enabled
                if (value == null) return true;
                // Surrounding spaces are ignored but the comparison is ordinal, so " /b 0 "
                // disables reporting while "/B 0" leaves it on.
                return value.Trim() != "/b 0";
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to read BugSplat registry key — defaulting to enabled");
                return true;
            }
        }

        // Pick the most-recently-modified log file that matches the configured
        // base name. Copied to a temp file so the live log file isn't locked.
        private static FileInfo? GetCurrentLogFile()
        {
            var logPath = LoggingService.LogFileBasePath;
            if (logPath == null) return null;
            var logDir = Path.GetDirectoryName(logPath);
            // GetDirectoryName yields null for a root path, and Directory.Exists(null) is false,
            // so that case also gives no attachment.
            if (!Directory.Exists(logDir)) return null;
            var baseName = Path.GetFileNameWithoutExtension(logPath);
            var ext = Path.GetExtension(logPath);
            // For a base path ending in server.log the pattern is server*.log, which also matches
            // rolled files such as server_001.log.
            var latest = Directory.GetFiles(logDir, baseName + "*" + ext)
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault();
            if (latest == null) return null;
            var tempFile = Path.Combine(Path.GetTempPath(), latest.Name);
            // Overwriting lets repeated posts reuse the same temp name. A copy error propagates to
            // PostAsync, whose catch logs it and skips the post.
            File.Copy(latest.FullName, tempFile, true);
            return new FileInfo(tempFile);
        }
    }
}
