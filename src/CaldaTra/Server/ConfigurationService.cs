using Newtonsoft.Json;

namespace CaldaTra.Server
{
    public class EmbeddedFontsConfiguration
    {
        public EmbeddedFontDelivery Delivery { get; set; } = EmbeddedFontDelivery.SignalR;
    }

    public class EutctConfiguration
    {
        public string Endpoint { get; set; } = "";
        public string Namespace { get; set; } = "";
        public Dictionary<string, List<string>> Methods { get; set; } = new();
    }

    public class ServerConfiguration
    {
        public int? Port { get; set; }
        public string FontsDirectory { get; set; } = "fonts";
        public string? LogDirectory { get; set; }
        public string? LogLevel { get; set; }
        public bool ShowServerConsole { get; set; }
        public bool DisableFilePathAccessSecurityCheck { get; set; }
        public EmbeddedFontsConfiguration EmbeddedFonts { get; set; } = new();
        public EutctConfiguration Eutct { get; set; } = new();
    }

    /// <summary>
    /// Reads config.json from the program's folder on every call, so later changes to the file take
    /// effect; a missing file or value keeps its default.
    /// </summary>
    public static class ConfigurationService
    {
        public static ServerConfiguration GetConfiguration()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "config.json");
            var config = File.Exists(path)
                ? JsonConvert.DeserializeObject<ServerConfiguration>(File.ReadAllText(path)) ?? new ServerConfiguration()
                : new ServerConfiguration();
            config.EmbeddedFonts ??= new EmbeddedFontsConfiguration();
            config.Eutct ??= new EutctConfiguration();
            // A relative fonts directory is taken from the program's folder.
            config.FontsDirectory = Path.Combine(AppContext.BaseDirectory, config.FontsDirectory ?? "fonts");
            return config;
        }
    }

    public static class ServerPortResolver
    {
        public const int DefaultPort = 5000;

        /// <summary>"--port N" on the command line, else config.json's Port, else DefaultPort.</summary>
        public static int Resolve(string[] args)
        {
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--port" && int.TryParse(args[i + 1], out int port))
                {
                    return port;
                }
            }
            return ConfigurationService.GetConfiguration().Port ?? DefaultPort;
        }
    }
}
