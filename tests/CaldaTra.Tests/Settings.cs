using Newtonsoft.Json.Linq;

namespace CaldaTra.Tests;

/// <summary>Edits the config.json that the server reads from its folder, and puts it back on Dispose.</summary>
public sealed class Settings : IDisposable
{
    private static readonly string Path = System.IO.Path.Combine(AppContext.BaseDirectory, "config.json");
    private readonly string _original = File.ReadAllText(Path);

    public Settings(Action<JObject> edit)
    {
        var config = JObject.Parse(_original);
        edit(config);
        File.WriteAllText(Path, config.ToString());
    }

    public void Dispose() => File.WriteAllText(Path, _original);
}
