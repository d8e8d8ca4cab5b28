/*
 * Shows a full-size overlay over the captured screenshot and lets the user drag out a rectangle on
 * it. Once a selection exists, it offers a toolbar to crop a photo, record that area or the whole
 * screen, toggle audio, open settings, or cancel. Mouse positions are in device-independent units;
 * _dpiX and _dpiY, read when the window loads, scale them into the bitmap's physical pixels. Each
 * outcome closes the window first and then raises exactly one of ScreenshotCaptured,
 * VideoCaptureRequested or Cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ScreenshotApp;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Screenshot in physical pixels, taken before the overlay opened; crops are cut from it, not
    /// from the live screen.
    /// </summary>
    private readonly System.Drawing.Bitmap _full;
    private Point _start;
    private bool _dragging;
    private Rect _lastRect;
    /// <summary>
    /// Device-pixels-per-DIP scale factors. They stay at 1.0 if no presentation source is found
    /// when the window loads.
    /// </summary>
    private double _dpiX = 1.0;
    private double _dpiY = 1.0;

    public event EventHandler<System.Drawing.Bitmap>? ScreenshotCaptured;
    public event EventHandler? Cancelled;
    public event EventHandler<Rect>? VideoCaptureRequested;

    /// <summary>
    /// Sizes the window to the whole virtual desktop, in DIPs, so the overlay spans every monitor.
    /// </summary>
    public OverlayWindow(System.Drawing.Bitmap fullScreenshot)
    {
        _full = fullScreenshot;
        InitializeComponent();

        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var src = PresentationSource.FromVisual(this);
        if (src != null)
        {
            // M11 and M22 of the device transform are the horizontal and vertical DPI scale; at
            // 150% both are 1.5.
            _dpiX = src.CompositionTarget.TransformToDevice.M11;
            _dpiY = src.CompositionTarget.TransformToDevice.M22;
        }

        ScreenImg.Source = ScreenCapture.ToBitmapSource(_full);
        // Shrinks the image to DIP size so one bitmap pixel lands on one device pixel, for example
        // a 3840-pixel bitmap at 1.5 becomes 2560 DIPs.
        ScreenImg.Width = _full.Width / _dpiX;
        ScreenImg.Height = _full.Height / _dpiY;

        CoverAll();
        ApplyLocalizedTexts();
        // Hint's ActualWidth and ActualHeight are only known after layout, so centring is deferred
        // to Render priority. The hint ends up horizontally centred, 48 DIPs above the bottom
        // edge.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Canvas.SetLeft(Hint, (ActualWidth - Hint.ActualWidth) / 2);
            Canvas.SetTop(Hint, ActualHeight - Hint.ActualHeight - 48);
        }), System.Windows.Threading.DispatcherPriority.Render);

        Activate();
        Focus();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Cancel();
    }

    private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        _start = e.GetPosition(Root);
        _dragging = true;
        // Capturing the mouse keeps MouseMove and MouseUp arriving even if the pointer leaves Root
        // mid-drag.
        Root.CaptureMouse();
        Hint.Visibility = Visibility.Collapsed;
        Toolbar.Visibility = Visibility.Collapsed;
        SelBox.Visibility = Visibility.Visible;
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var cur = e.GetPosition(Root);
        var rect = MakeRect(_start, cur);
        UpdateOverlay(rect);
        UpdateDimBadge(rect, cur);
    }

    private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        Root.ReleaseMouseCapture();
        var end = e.GetPosition(Root);
        _lastRect = MakeRect(_start, end);

        // A selection under 4 DIPs in either dimension, usually a plain click, is treated as
        // cancelling the whole overlay.
        if (_lastRect.Width < 4 || _lastRect.Height < 4)
        {
            Cancel();
            return;
        }

        ShowToolbar(_lastRect);
    }

    private void ShowToolbar(Rect rect)
    {
        UpdateAudioButtonText();
        // Forces a layout pass so the toolbar's ActualWidth and ActualHeight reflect its current,
        // possibly re-localized, content before they are used below.
        Toolbar.UpdateLayout();

        double left = rect.Left + (rect.Width - Toolbar.ActualWidth) / 2;
        double top = rect.Bottom + 10;
        const double bottomMargin = 60;

        if (left < 10) left = 10;
        if (left + Toolbar.ActualWidth > ActualWidth - 10)
            left = ActualWidth - Toolbar.ActualWidth - 10;

        // Prefers the space below the selection. If that would cross into the bottom 60 DIPs, it
        // places the toolbar above the selection. If there is no room above either, it places it
        // inside the selection near its bottom and clamps it to the screen. For example, with
        // height 1080, toolbar 50 and rect.Bottom 1000, top = 1010 fails because 1060 > 1020, so
        // top becomes rect.Top - 60.
        if (top + Toolbar.ActualHeight > ActualHeight - bottomMargin)
        {
            top = rect.Top - Toolbar.ActualHeight - 10;
            if (top < 10)
            {
                top = rect.Bottom - Toolbar.ActualHeight - 10;
                if (top + Toolbar.ActualHeight > ActualHeight - bottomMargin)
                    top = ActualHeight - Toolbar.ActualHeight - bottomMargin;
                if (top < 10)
                    top = 10;
            }
        }

        Canvas.SetLeft(Toolbar, left);
        Canvas.SetTop(Toolbar, top);
        Toolbar.Visibility = Visibility.Visible;
    }

    private void BtnCaptureImage_Click(object sender, RoutedEventArgs e) => Capture(_lastRect);

    private void BtnCaptureVideo_Click(object sender, RoutedEventArgs e)
    {
        // The rectangle is converted before Close so the DPI factors and virtual-screen origin are
        // applied while the overlay still exists; subscribers receive the window already closed.
        var physical = ToPhysicalScreenRect(_lastRect);
        Close();
        VideoCaptureRequested?.Invoke(this, physical);
    }

    private void BtnCaptureFullScreenVideo_Click(object sender, RoutedEventArgs e)
    {
        Close();
        VideoCaptureRequested?.Invoke(this, ScreenCapture.GetVirtualScreenBounds());
    }

    /// <summary>
    /// Overlay'den gelen cihaz bağımsız <see cref="Rect"/> değerini, sanal ekranın
    /// başlangıç noktası eklenmiş fiziksel piksel koordinatına çevirir.
    /// </summary>
    private Rect ToPhysicalScreenRect(Rect dip)
    {
        // Adds the virtual-screen origin so the rectangle is in desktop coordinates. For example,
        // if bounds.X is -1920 and the scale is 1.25, dip.X 100 gives -1920 + 125 = -1795.
        var bounds = ScreenCapture.GetVirtualScreenBounds();
        return new Rect(
            bounds.X + Math.Round(dip.X * _dpiX),
            bounds.Y + Math.Round(dip.Y * _dpiY),
            Math.Round(dip.Width * _dpiX),
            Math.Round(dip.Height * _dpiY));
    }

    private void BtnToggleAudio_Click(object sender, RoutedEventArgs e)
    {
        // Flips and saves the audio preference immediately, so it persists even if the user then
        // cancels the overlay.
        SettingsManager.Current.RecordAudio = !SettingsManager.Current.RecordAudio;
        SettingsManager.Save();
        UpdateAudioButtonText();
    }

    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until settings close. Texts are reapplied afterwards because the
        // language may have changed and this window does not listen to LanguageChanged.
        new SettingsWindow { Owner = this }.ShowDialog();
        ApplyLocalizedTexts();
    }
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Cancel();

    private void ApplyLocalizedTexts()
    {
        HintText.Text = Loc.T("ov_hint");
        HintEscText.Text = Loc.T("ov_hint_esc");
        BtnCaptureImage.Content = Loc.T("ov_btn_photo");
        BtnCaptureVideo.Content = Loc.T("ov_btn_video");
        BtnCaptureFullScreenVideo.Content = Loc.T("ov_btn_fullvid");
        BtnSettings.Content = Loc.T("ov_btn_settings");
        BtnCancel.Content = Loc.T("ov_btn_cancel");
        UpdateAudioButtonText();
    }

    private void UpdateAudioButtonText() =>
        BtnToggleAudio.Content = SettingsManager.Current.RecordAudio ? Loc.T("ov_audio_off") : Loc.T("ov_audio_on");

    /// <summary>
    /// Dims everything outside the selection with four rectangles. The top and bottom strips span
    /// the full width, while the left and right strips only cover the selection's vertical band, so
    /// no corner is shaded twice. Math.Max keeps sizes non-negative at the edges.
    /// </summary>
    private void UpdateOverlay(Rect sel)
    {
        double w = ActualWidth, h = ActualHeight;
        Set(DkTop, 0, 0, w, sel.Top);
        Set(DkBottom, 0, sel.Bottom, w, Math.Max(0, h - sel.Bottom));
        Set(DkLeft, 0, sel.Top, sel.Left, sel.Height);
        Set(DkRight, sel.Right, sel.Top, Math.Max(0, w - sel.Right), sel.Height);

        Canvas.SetLeft(SelBox, sel.Left);
        Canvas.SetTop(SelBox, sel.Top);
        SelBox.Width = sel.Width;
        SelBox.Height = sel.Height;
    }

    private void UpdateDimBadge(Rect sel, Point mouse)
    {
        // Shows DIP dimensions truncated to whole numbers, not physical pixel counts.
        DimText.Text = $"{(int)sel.Width} × {(int)sel.Height}";
        DimBadge.Visibility = Visibility.Visible;
        // Places the badge 14 DIPs below and right of the cursor. It flips left when about 110
        // DIPs would overflow the width, flips up when near the bottom 60 DIPs, and is clamped to
        // the top edge.
        double bx = mouse.X + 14, by = mouse.Y + 14;
        if (bx + 110 > ActualWidth) bx = mouse.X - 120;
        if (by + 30 > ActualHeight - 60) by = mouse.Y - 38;
        if (by < 0) by = 0;
        Canvas.SetLeft(DimBadge, bx);
        Canvas.SetTop(DimBadge, by);
    }

    private void CoverAll()
    {
        // Before layout ActualWidth is still 0, so the virtual-screen size stands in and the whole
        // screen starts dimmed by DkTop alone.
        double w = ActualWidth > 0 ? ActualWidth : SystemParameters.VirtualScreenWidth;
        double h = ActualHeight > 0 ? ActualHeight : SystemParameters.VirtualScreenHeight;
        Set(DkTop, 0, 0, w, h);
        Set(DkBottom, 0, 0, 0, 0);
        Set(DkLeft, 0, 0, 0, 0);
        Set(DkRight, 0, 0, 0, 0);
    }

    private static void Set(System.Windows.Shapes.Rectangle r, double x, double y, double w, double h)
    {
        Canvas.SetLeft(r, x); Canvas.SetTop(r, y); r.Width = w; r.Height = h;
    }

    private void Capture(Rect wpfRect)
    {
        // The cast truncates toward zero, unlike the rounding in ToPhysicalScreenRect. No screen
        // origin is added because the crop is taken relative to _full's own top-left corner.
        var gdiRect = new System.Drawing.Rectangle(
            (int)(wpfRect.X * _dpiX),
            (int)(wpfRect.Y * _dpiY),
            (int)(wpfRect.Width * _dpiX),
            (int)(wpfRect.Height * _dpiY));

        var cropped = ScreenCapture.Crop(_full, gdiRect);
        Close();
        ScreenshotCaptured?.Invoke(this, cropped);
    }

    public void Cancel()
    {
        Close();
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Normalizes a drag in any direction to a positive-size rectangle; (200,150) to (50,300) gives
    /// X 50, Y 150, width 150, height 150.
    /// </summary>
    private static Rect MakeRect(Point a, Point b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
              Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
}
