/*
 * Checks language selection, settings persistence and the ffmpeg arguments against the static Loc,
 * SettingsManager and a real ScreenRecorder. Each test gets a fresh instance whose constructor
 * points the settings file into its own temporary folder and loads from it, so every test starts
 * from the defaults. Dispose removes the folder.
 */
using System.Globalization;
using ScreenshotApp;
using Xunit;

// Loc and SettingsManager are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenshotApp.Tests;

public class AppTests : IDisposable
{
    /// <summary>
    /// The folder is unique per instance, and xUnit builds one instance per test.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ScreenshotAppTests-" + Guid.NewGuid().ToString("N"));

    public AppTests()
    {
        // Never the real user's settings file.
        SettingsManager.FilePath = Path.Combine(_dir, "settings.json");
        // The file does not exist yet, so this replaces whatever Current an earlier test left with
        // the defaults.
        SettingsManager.Load();
    }

    public void Dispose()
    {
        // The folder only exists once a test saved settings or built recording arguments.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void ChosenLanguageIsShownSavedAndRestoredAtTheNextStart()
    {
        Loc.SetLanguage("de");
        Assert.Equal("Schließen", Loc.T("st_close"));
        Assert.Equal("Video gespeichert:\nC:\\a.mp4", Loc.T("app_video_saved_msg", "C:\\a.mp4"));
        // An unknown key comes back as the key itself.
        Assert.Equal("no_such_key", Loc.T("no_such_key"));

        // A later start reads the saved code, whatever the language was before.
        SettingsManager.Current.Language = "tr";
        // Initialize goes by Current.Language, not by the file.
        Loc.Initialize();
        Assert.Equal("Kapat", Loc.T("st_close"));
        // The file still holds "de", written by SetLanguage above, so a reload restores German.
        SettingsManager.Load();
        Loc.Initialize();
        Assert.Equal(AppLanguage.German, Loc.Current);
    }

    [Fact]
    public void AnyOtherCodeFollowsTheSystemLanguage()
    {
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            // A regional culture such as de-AT still resolves to German.
            CultureInfo.CurrentUICulture = new CultureInfo("de-AT");
            Loc.SetLanguage("auto");
            Assert.Equal(AppLanguage.German, Loc.Current);
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            // fr-FR is none of the three languages, so the automatic choice falls back to English.
            Loc.SetLanguage("xx");
            Assert.Equal(AppLanguage.English, Loc.Current);
            SettingsManager.Load();
            // The unknown code is stored as given rather than replaced by auto.
            Assert.Equal("xx", SettingsManager.Current.Language);
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Fact]
    public void SettingsSurviveASaveAndAFreshReadAndNoFileGivesTheDefaults()
    {
        Assert.Equal("auto", SettingsManager.Current.Language);
        Assert.False(SettingsManager.Current.RecordAudio);
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), SettingsManager.Current.RecordingFolder);

        SettingsManager.Current.RecordAudio = true;
        SettingsManager.Current.RecordingFolder = Path.Combine(_dir, "videos");
        SettingsManager.Save();
        SettingsManager.Load();
        Assert.True(SettingsManager.Current.RecordAudio);
        Assert.Equal(Path.Combine(_dir, "videos"), SettingsManager.Current.RecordingFolder);
    }

    // What ffmpeg -list_devices prints on standard error: a camera first, then a microphone.
    private const string DeviceList =
        "[dshow @ 0] \"Integrated Camera\" (video)\n[dshow @ 0]   Alternative name \"@device_pnp_x\"\n" +
        "[dshow @ 0] \"Microphone (Realtek Audio)\" (audio)\n[dshow @ 0]   Alternative name \"@device_cm_y\"\n";

    [Fact]
    public void RecordingArgumentsCaptureTheRegionIntoTheFolderWithSoundOnlyWhenOnAndPresent()
    {
        var folder = Path.Combine(_dir, "videos");
        SettingsManager.Current.RecordingFolder = folder;
        var recorder = new ScreenRecorder();

        // Audio off: the device list is not even asked for.
        var args = recorder.BuildArguments(-1920, 8, 801, 599, () => throw new InvalidOperationException());
        Assert.True(Directory.Exists(folder));
        Assert.Equal(folder, Path.GetDirectoryName(recorder.OutputPath));
        Assert.Matches(@"^recording_\d{8}_\d{6}\.mp4$", Path.GetFileName(recorder.OutputPath));
        Assert.Contains("-f gdigrab -framerate 30 -offset_x -1920 -offset_y 8 -video_size 800x598 -i desktop", args);
        Assert.DoesNotContain("dshow", args);
        Assert.EndsWith($"-pix_fmt yuv420p -y \"{recorder.OutputPath}\"", args);

        SettingsManager.Current.RecordAudio = true;
        // The regex skips the camera and the alternative-name lines and takes the first name
        // marked (audio).
        args = recorder.BuildArguments(0, 0, 1920, 1080, () => DeviceList);
        Assert.Contains("-video_size 1920x1080 -i desktop -f dshow -i audio=\"Microphone (Realtek Audio)\" -c:a aac", args);

        // Audio on but no device: the video is recorded without sound.
        args = recorder.BuildArguments(0, 0, 1920, 1080, () => "[dshow @ 0] \"Integrated Camera\" (video)\n");
        Assert.DoesNotContain("dshow", args);
    }
}
