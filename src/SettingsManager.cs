using System.IO;
using System.Text.Json;

namespace ScreenshotApp;

public class AppSettings
{
    /// <summary>"tr", "en" or "de"; any other code, "auto" by default, follows the system language.</summary>
    public string Language { get; set; } = "auto";
    public bool RecordAudio { get; set; }
    public string RecordingFolder { get; set; } =
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
}

/// <summary>Keeps the settings as JSON under the user's AppData\ScreenshotApp.</summary>
public static class SettingsManager
{
    /// <summary>Settable so the tests can keep away from the real user's file.</summary>
    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScreenshotApp", "settings.json");

    public static AppSettings Current { get; private set; } = new();

    public static void Load()
    {
        // A missing file gives the defaults; the first Save writes it.
        Current = File.Exists(FilePath)
            ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new()
            : new();
    }

    public static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Current));
    }
}
