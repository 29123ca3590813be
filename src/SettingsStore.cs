using System.Text.Json;
namespace ServerForgeUltimate;
public static class SettingsStore
{
    /// <summary>
    /// A folder named after this namespace under the local application data folder (on Linux
    /// $XDG_DATA_HOME, else ~/.local/share), read anew on each call.
    /// </summary>
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), typeof(SettingsStore).Namespace!);
    /// <summary>
    /// Reads settings.json from the data directory; a missing file gives the defaults.
    /// </summary>
    public static ForgeSettings Load()
    {
        var path = Path.Combine(DataDirectory, "settings.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<ForgeSettings>(File.ReadAllText(path)) ?? new() : new();
    }
}
