using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace ScreenshotApp;

/// <summary>Records a screen region to MP4 with ffmpeg; holds no WPF types, so the tests compile it.</summary>
public class ScreenRecorder
{
    private const string FfmpegZipUrl =
        "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip";

    public static string FfmpegPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenshotApp", "ffmpeg.exe");

    private Process? _ffmpeg;

    public string OutputPath { get; private set; } = "";

    /// <summary>Downloads a Windows ffmpeg build once and keeps only its ffmpeg.exe.</summary>
    public static async Task EnsureFfmpegAsync()
    {
        if (File.Exists(FfmpegPath)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(FfmpegPath)!);
        var zipPath = FfmpegPath + ".zip";
        using (var http = new HttpClient())
        using (var response = await http.GetAsync(FfmpegZipUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(zipPath);
            await response.Content.CopyToAsync(file);
        }
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            zip.Entries.First(e => e.Name.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
                .ExtractToFile(FfmpegPath, true);
        }
        finally
        {
            File.Delete(zipPath);
        }
    }

    /// <summary>Region in physical pixels, virtual-screen origin included, as gdigrab takes it.</summary>
    public void Start(int x, int y, int width, int height)
    {
        _ffmpeg = Process.Start(new ProcessStartInfo(FfmpegPath, BuildArguments(x, y, width, height, ListDevices))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true
        });
    }

    /// <summary>"q" makes ffmpeg finish the file; waiting keeps the saved notice until it is playable.</summary>
    public void Stop()
    {
        if (_ffmpeg == null) return;
        _ffmpeg.StandardInput.Write('q');
        _ffmpeg.StandardInput.Flush();
        _ffmpeg.WaitForExit();
        _ffmpeg.Dispose();
        _ffmpeg = null;
    }

    /// <summary>Sets OutputPath in the recording folder and gives ffmpeg's arguments for that file.</summary>
    public string BuildArguments(int x, int y, int width, int height, Func<string> listDevices)
    {
        var folder = SettingsManager.Current.RecordingFolder;
        Directory.CreateDirectory(folder);
        OutputPath = Path.Combine(folder, $"recording_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");

        // H.264 in yuv420p needs an even width and height; rounding down keeps the frame inside the region.
        var args = $"-hide_banner -f gdigrab -framerate 30 -offset_x {x} -offset_y {y} " +
                   $"-video_size {width & ~1}x{height & ~1} -i desktop ";
        if (SettingsManager.Current.RecordAudio)
        {
            // The first audio device ffmpeg lists; with none the video is recorded without sound.
            var device = Regex.Match(listDevices(), "\"([^\"]+)\" \\(audio\\)");
            if (device.Success)
                args += $"-f dshow -i audio=\"{device.Groups[1].Value}\" -c:a aac ";
        }
        return args + $"-c:v libx264 -preset ultrafast -pix_fmt yuv420p -y \"{OutputPath}\"";
    }

    private static string ListDevices()
    {
        // ffmpeg prints the list on standard error and then fails on the dummy input.
        using var list = Process.Start(new ProcessStartInfo(FfmpegPath,
            "-hide_banner -list_devices true -f dshow -i dummy")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        })!;
        var output = list.StandardError.ReadToEnd();
        list.WaitForExit();
        return output;
    }
}
