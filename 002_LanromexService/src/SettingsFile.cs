namespace Lanromex.Service;

/// <summary>The gateway's settings file, settings.json beside the program.</summary>
internal static class SettingsFile
{
    public static string Path { get; } = System.IO.Path.Combine(AppContext.BaseDirectory, "settings.json");

    public static LanromexSettings Load() => Load(Path);

    /// <exception cref="LanromexSettingsException">The file cannot be read, or is no settings file.</exception>
    public static LanromexSettings Load(string path)
    {
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new LanromexSettingsException($"{path} cannot be read: {error.Message}", error);
        }

        return LanromexSettings.Parse(text);
    }
}
