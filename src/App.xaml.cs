/*
 * Runs the program from the notification area. Startup loads the settings before the language,
 * builds the tray menu and registers PrintScreen as a global hotkey on a hidden window. The hotkey
 * and the capture item both grab the whole virtual screen and hand it to an overlay. The overlay
 * answers with either a cropped bitmap, shown in a preview, or a region, recorded to video through
 * ffmpeg. The startup item writes or removes a value under the user's Run key, and the menu texts
 * are rewritten whenever the language changes.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace ScreenshotApp;

public partial class App : Application
{
    /// <summary>
    /// These are Win32 hotkey message and flag values; MOD_NOREPEAT keeps a held key from firing
    /// the hotkey again and again.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    private const int HotkeyId = 1;
    private const uint MOD_NOREPEAT = 0x4000;
    private const uint VK_SNAPSHOT = 0x2C;
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "ScreenshotApp";

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private HwndSource? _hotkeyWindow;
    private Forms.NotifyIcon? _tray;
    private readonly Forms.ToolStripMenuItem _menuCapture = new();
    private readonly Forms.ToolStripMenuItem _menuStartup = new();
    private readonly Forms.ToolStripMenuItem _menuAbout = new();
    private readonly Forms.ToolStripMenuItem _menuExit = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Loc.Initialize reads the language from the loaded settings, so Load must come first.
        SettingsManager.Load();
        Loc.Initialize();

        _menuCapture.Click += (_, _) => CaptureScreen();
        _menuStartup.Click += MenuStartup_Click;
        _menuAbout.Click += MenuAbout_Click;
        _menuExit.Click += (_, _) => Shutdown();
        // The state is read from the registry, so the check mark matches an entry made by an
        // earlier run.
        _menuStartup.Checked = IsInStartup();
        var menu = new Forms.ContextMenuStrip();
        menu.Items.AddRange([_menuCapture, _menuStartup, _menuAbout, new Forms.ToolStripSeparator(), _menuExit]);
        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        // This must come after the tray icon exists, since ApplyLocalizedTexts dereferences _tray.
        ApplyLocalizedTexts();
        Loc.LanguageChanged += ApplyLocalizedTexts;

        // A hidden window receives WM_HOTKEY for PrintScreen.
        _hotkeyWindow = new HwndSource(0, 0, 0, 0, 0, "ScreenshotAppHotkey", IntPtr.Zero);
        _hotkeyWindow.AddHook(HotkeyHook);
        RegisterHotKey(_hotkeyWindow.Handle, HotkeyId, MOD_NOREPEAT, VK_SNAPSHOT);

        _tray.ShowBalloonTip(3000, Loc.T("app_tray_ready_title"), Loc.T("app_tray_ready_msg"), Forms.ToolTipIcon.Info);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_hotkeyWindow != null)
        {
            UnregisterHotKey(_hotkeyWindow.Handle, HotkeyId);
            _hotkeyWindow.Dispose();
        }
        // Hidden first, or the icon stays in the tray until the mouse passes over it.
        if (_tray != null)
        {
            _tray.Visible = false;
            _tray.Dispose();
        }
        base.OnExit(e);
    }

    private void ApplyLocalizedTexts()
    {
        _tray!.Text = Loc.T("app_tray_tooltip");
        _menuCapture.Text = Loc.T("app_menu_capture");
        _menuStartup.Text = Loc.T("app_menu_startup");
        _menuAbout.Text = Loc.T("app_about_title");
        _menuExit.Text = Loc.T("app_menu_exit");
    }

    private IntPtr HotkeyHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only this program's hotkey id is handled; other messages pass on with handled left
        // false.
        if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            CaptureScreen();
            handled = true;
        }
        return IntPtr.Zero;
    }

    private void CaptureScreen()
    {
        var full = ScreenCapture.CaptureFullScreen();
        var overlay = new OverlayWindow(full);
        overlay.ScreenshotCaptured += (_, cropped) => new PreviewWindow(cropped).Show();
        overlay.VideoCaptureRequested += Overlay_VideoCaptureRequested;
        // The overlay crops before it closes, so the full capture is no longer needed then.
        overlay.Closed += (_, _) => full.Dispose();
        overlay.Show();
    }

    private async void Overlay_VideoCaptureRequested(object? sender, Rect region)
    {
        try
        {
            // Downloads ffmpeg on first use; a failure shows the message and nothing is recorded.
            await ScreenRecorder.EnsureFfmpegAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Loc.T("ffmpeg_download_error", ex.Message), Loc.T("error_title"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var recorder = new ScreenRecorder();
        // Casting truncates, so a region at x 10.6 with width 200.9 starts at 10 and is 200 wide;
        // ScreenRecorder later rounds odd sizes down to even.
        recorder.Start((int)region.X, (int)region.Y, (int)region.Width, (int)region.Height);
        var window = new RecordingWindow(recorder);
        // RecordingWindow stops the recorder before Closed is raised, so the file is finished here.
        window.Closed += (_, _) => _tray!.ShowBalloonTip(3000, Loc.T("app_video_saved_title"),
            Loc.T("app_video_saved_msg", recorder.OutputPath), Forms.ToolTipIcon.Info);
        window.Show();
    }

    private static bool IsInStartup()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(RunValueName) != null;
    }

    private void MenuStartup_Click(object? sender, EventArgs e)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
        {
            // Checked still shows the old state here: checked means remove the entry, unchecked
            // means add one with the quoted path of the running executable. DeleteValue with false
            // ignores a missing value.
            if (_menuStartup.Checked)
                key.DeleteValue(RunValueName, false);
            else
                key.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
        }
        // The state is re-read rather than toggled, so the check mark and the notice show what the
        // registry really holds.
        _menuStartup.Checked = IsInStartup();
        _tray!.ShowBalloonTip(3000, Loc.T("app_menu_startup"),
            Loc.T(_menuStartup.Checked ? "app_startup_on" : "app_startup_off"), Forms.ToolTipIcon.Info);
    }

    private void MenuAbout_Click(object? sender, EventArgs e) =>
        MessageBox.Show(Loc.T("app_about_body", Assembly.GetExecutingAssembly().GetName().Version!.ToString(3)),
            Loc.T("app_about_title"), MessageBoxButton.OK, MessageBoxImage.Information);
}
