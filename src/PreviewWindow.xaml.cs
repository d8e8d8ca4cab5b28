/*
 * Shows a captured bitmap in a window where the user can draw pen strokes, rectangles and arrows
 * on a canvas, then copy or save the result. The canvas mouse handlers share the in-progress shape
 * fields. MouseDown creates a shape and adds it to both the canvas and the undo list, MouseMove
 * reshapes it, and MouseUp drops the references. On copy or save, GetAnnotatedBitmap paints the
 * canvas over the bitmap at the bitmap's pixel size. Saving with no annotations writes the
 * original bitmap directly instead. Both actions show a toast and then close the window after a
 * short delay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Drawing.Imaging;
using Microsoft.Win32;
using Path = System.Windows.Shapes.Path;

namespace ScreenshotApp;

public partial class PreviewWindow : Window
{
    // ── Annotation state ──
    private enum AnnotationTool { None, Pen, Rectangle, Arrow }
    /// <summary>
    /// With None, Canvas_MouseDown ignores presses, and ToolBtn_Click turns off hit testing on the
    /// canvas.
    /// </summary>
    private AnnotationTool _tool = AnnotationTool.None;
    private Color _color = Colors.Red;
    private double _thickness = 2.5;
    /// <summary>
    /// A single shared brush marks the selected tool and thickness buttons; color buttons are
    /// marked with a white border instead.
    /// </summary>
    private static readonly SolidColorBrush ActiveBg = new(Color.FromRgb(69, 71, 90));

    // Drawing in-progress
    private bool _isDrawing;
    /// <summary>
    /// The press position in canvas coordinates; each mouse move recomputes rectangles and arrows
    /// from it.
    /// </summary>
    private Point _startPoint;
    /// <summary>
    /// During a drag, only the shape matching the tool at press time is set; MouseUp nulls all
    /// three.
    /// </summary>
    private Polyline?  _penLine;
    private Rectangle? _rectShape;
    private Path?      _arrowPath;
    /// <summary>
    /// Shapes are listed in creation order and Undo pops the last one. Shapes are added on press,
    /// so a click without movement still leaves an entry that costs one undo.
    /// </summary>
    private readonly List<UIElement> _undoItems = new();

    // Active buttons (for visual toggle)
    private Button? _activeToolBtn, _activeColorBtn, _activeThickBtn;

    /// <summary>
    /// Source pixels for export; its width and height fix the size of every copied or saved image.
    /// </summary>
    private readonly System.Drawing.Bitmap _bmp;

    public PreviewWindow(System.Drawing.Bitmap bmp)
    {
        _bmp = bmp;
        InitializeComponent();

        PreviewImage.Source = ScreenCapture.ToBitmapSource(bmp);
        SizeLabel.Text = $"{bmp.Width} × {bmp.Height} px";
        TitleText.Text = Loc.T("pv_title");

        BtnPen.ToolTip   = Loc.T("pv_tool_pen");
        BtnRect.ToolTip  = Loc.T("pv_tool_rect");
        BtnArrow.ToolTip = Loc.T("pv_tool_arrow");
        ColRed.ToolTip    = Loc.T("pv_col_red");
        ColOrange.ToolTip = Loc.T("pv_col_orange");
        ColYellow.ToolTip = Loc.T("pv_col_yellow");
        ColGreen.ToolTip  = Loc.T("pv_col_green");
        ColBlue.ToolTip   = Loc.T("pv_col_blue");
        ColBlack.ToolTip  = Loc.T("pv_col_black");
        ColWhite.ToolTip  = Loc.T("pv_col_white");
        ThickThin.ToolTip = Loc.T("pv_thin");
        ThickBold.ToolTip = Loc.T("pv_bold");
        BtnUndo.ToolTip   = Loc.T("pv_undo");
        BtnClear.ToolTip  = Loc.T("pv_clear");
        BtnCopy.Content   = Loc.T("pv_copy");
        BtnSave.Content   = Loc.T("pv_save");
        BtnClose.Content  = Loc.T("pv_close");

        // Set PreviewGrid size to match bitmap so VisualBrush ViewboxUnits=Absolute works correctly
        PreviewGrid.Width  = bmp.Width;
        PreviewGrid.Height = bmp.Height;

        // Window sizing to fit content
        var work = SystemParameters.WorkArea;
        // The window fits the bitmap in device-independent units plus chrome, clamped to 85% of
        // the work area. Example: 1920 px at scale 1.5 gives 1280 + 40 = 1320; with a 1920-wide
        // work area the cap is 1632, so the width stays 1320.
        Width  = Math.Clamp(bmp.Width  / GetDpiX() + 40,  420, work.Width  * 0.85);
        Height = Math.Clamp(bmp.Height / GetDpiY() + 150 + 60, 320, work.Height * 0.85);

        // Set defaults
        SetActiveColorBtn(ColRed);
        SetActiveThickBtn(ThickThin);
    }

    // ── Title bar drag ──
    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is down, so the check avoids calling it for
        // other buttons.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // The shortcuts require Control alone, so Ctrl+Shift+C and similar combinations are
        // ignored.
        if (e.Key == Key.Escape) Close();
        else if (e.Key == Key.C && e.KeyboardDevice.Modifiers == ModifierKeys.Control) CopyImage();
        else if (e.Key == Key.S && e.KeyboardDevice.Modifiers == ModifierKeys.Control) SaveImage();
        else if (e.Key == Key.Z && e.KeyboardDevice.Modifiers == ModifierKeys.Control) Undo();
    }

    // ── Tool buttons ──
    private void ToolBtn_Click(object sender, RoutedEventArgs e)
    {
        var btn = (Button)sender;
        // Clicking the active tool again deselects it and turns off canvas hit testing, so clicks
        // pass through to the preview.
        if (_activeToolBtn == btn)
        {
            // Deselect — switch to no tool
            _tool = AnnotationTool.None;
            SetActiveToolBtn(null);
            AnnotationCanvas.IsHitTestVisible = false;
            AnnotationCanvas.Cursor = Cursors.Arrow;
            return;
        }
        _tool = (string)btn.Tag switch
        {
            "Pen"   => AnnotationTool.Pen,
            "Rect"  => AnnotationTool.Rectangle,
            "Arrow" => AnnotationTool.Arrow,
            _       => AnnotationTool.None
        };
        SetActiveToolBtn(btn);
        AnnotationCanvas.IsHitTestVisible = true;
        AnnotationCanvas.Cursor = Cursors.Cross;
    }

    private void ColorBtn_Click(object sender, RoutedEventArgs e)
    {
        var btn = (Button)sender;
        // Each shape copies _color into its own brush when it is created, so a color change only
        // affects later shapes. Unknown tags fall back to red.
        _color = (string)btn.Tag switch
        {
            "Red"    => Colors.Red,
            "Orange" => Color.FromRgb(255, 109, 0),
            "Yellow" => Color.FromRgb(255, 214, 0),
            "Green"  => Color.FromRgb(67, 160, 71),
            "Blue"   => Color.FromRgb(30, 136, 229),
            "Black"  => Colors.Black,
            "White"  => Colors.White,
            _        => Colors.Red
        };
        SetActiveColorBtn(btn);
    }

    private void ThickBtn_Click(object sender, RoutedEventArgs e)
    {
        var btn = (Button)sender;
        // Any tag other than "Bold" gives the thin 2.5 stroke.
        _thickness = (string)btn.Tag == "Bold" ? 5.0 : 2.5;
        SetActiveThickBtn(btn);
    }

    private void UndoBtn_Click(object sender, RoutedEventArgs e) => Undo();

    private void ClearBtn_Click(object sender, RoutedEventArgs e)
    {
        // Clearing empties both the canvas and the undo list, so it cannot be undone.
        AnnotationCanvas.Children.Clear();
        _undoItems.Clear();
    }

    // ── Annotation drawing ──
    private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only left presses with a tool selected start a shape.
        if (e.LeftButton != MouseButtonState.Pressed || _tool == AnnotationTool.None) return;
        _isDrawing = true;
        _startPoint = e.GetPosition(AnnotationCanvas);
        // Capture keeps MouseMove and MouseUp arriving when the pointer leaves the canvas; without
        // it, releasing outside would leave _isDrawing stuck at true.
        AnnotationCanvas.CaptureMouse();

        switch (_tool)
        {
            case AnnotationTool.Pen:
                _penLine = new Polyline
                {
                    Stroke = new SolidColorBrush(_color),
                    StrokeThickness = _thickness,
                    StrokeLineJoin  = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap   = PenLineCap.Round
                };
                // The polyline starts with the press point, and each move appends one more point.
                _penLine.Points.Add(_startPoint);
                AnnotationCanvas.Children.Add(_penLine);
                _undoItems.Add(_penLine);
                break;

            case AnnotationTool.Rectangle:
                _rectShape = new Rectangle
                {
                    Stroke = new SolidColorBrush(_color),
                    StrokeThickness = _thickness,
                    Fill = Brushes.Transparent,
                    Width = 0, Height = 0
                };
                // The rectangle starts with zero size at the press point and grows in
                // Canvas_MouseMove.
                Canvas.SetLeft(_rectShape, _startPoint.X);
                Canvas.SetTop (_rectShape, _startPoint.Y);
                AnnotationCanvas.Children.Add(_rectShape);
                _undoItems.Add(_rectShape);
                break;

            case AnnotationTool.Arrow:
                // The path has no Data until the first move builds the arrow geometry.
                _arrowPath = new Path
                {
                    Stroke = new SolidColorBrush(_color),
                    StrokeThickness = _thickness,
                    StrokeLineJoin  = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap   = PenLineCap.Round
                };
                AnnotationCanvas.Children.Add(_arrowPath);
                _undoItems.Add(_arrowPath);
                break;
        }
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDrawing) return;
        Point pos = e.GetPosition(AnnotationCanvas);

        switch (_tool)
        {
            case AnnotationTool.Pen:
                _penLine?.Points.Add(pos);
                break;

            case AnnotationTool.Rectangle:
                if (_rectShape != null)
                {
                    // Width and height cannot be negative, so the top-left corner is normalized.
                    // Example: start (100,50) and pointer (40,80) give left 40, top 50, width 60,
                    // height 30.
                    double x = Math.Min(pos.X, _startPoint.X);
                    double y = Math.Min(pos.Y, _startPoint.Y);
                    _rectShape.Width  = Math.Abs(pos.X - _startPoint.X);
                    _rectShape.Height = Math.Abs(pos.Y - _startPoint.Y);
                    Canvas.SetLeft(_rectShape, x);
                    Canvas.SetTop (_rectShape, y);
                }
                break;

            case AnnotationTool.Arrow:
                if (_arrowPath != null)
                    _arrowPath.Data = BuildArrowGeometry(_startPoint, pos);
                break;
        }
    }

    private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // This runs for any tool, and resetting fields that are already null does no harm.
        _isDrawing = false;
        AnnotationCanvas.ReleaseMouseCapture();
        _penLine   = null;
        _rectShape = null;
        _arrowPath = null;
    }

    /// <summary>
    /// Returns one PathGeometry with the shaft as one open figure, plus two head strokes from the
    /// tip when the arrow is long enough.
    /// </summary>
    private static Geometry BuildArrowGeometry(Point start, Point end)
    {
        var group = new PathGeometry();

        // Main line
        var lineFigure = new PathFigure { StartPoint = start };
        lineFigure.Segments.Add(new LineSegment(end, true));
        group.Figures.Add(lineFigure);

        // Arrowhead
        double dx = end.X - start.X, dy = end.Y - start.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // Below 4 units, only the shaft is drawn; this also avoids dividing by a zero length.
        if (len < 4) return group;

        dx /= len; dy /= len;
        // The head is at most 18 long and shrinks to 35% of short arrows. Example: length 30 gives
        // headLen 10.5 and spread 4.725.
        double headLen = Math.Min(18, len * 0.35);
        double spread  = headLen * 0.45;

        // Each head point steps back headLen along the direction and moves ±spread along the
        // perpendicular (dy, -dx). Example: start (0,0), end (100,0) gives p1 (82,-8.1) and p2
        // (82,8.1).
        Point p1 = new(end.X - dx * headLen + dy * spread, end.Y - dy * headLen - dx * spread);
        Point p2 = new(end.X - dx * headLen - dy * spread, end.Y - dy * headLen + dx * spread);

        var f1 = new PathFigure { StartPoint = end };
        f1.Segments.Add(new LineSegment(p1, true));
        group.Figures.Add(f1);

        var f2 = new PathFigure { StartPoint = end };
        f2.Segments.Add(new LineSegment(p2, true));
        group.Figures.Add(f2);

        return group;
    }

    private void Undo()
    {
        if (_undoItems.Count == 0) return;
        // Removes the most recently created shape from both the list and the canvas.
        var last = _undoItems[^1];
        _undoItems.RemoveAt(_undoItems.Count - 1);
        AnnotationCanvas.Children.Remove(last);
    }

    private void CopyBtn_Click(object sender, RoutedEventArgs e) => CopyImage();
    private void SaveBtn_Click(object sender, RoutedEventArgs e) => SaveImage();
    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    // ── Action methods ──
    private async void CopyImage()
    {
        // The window closes after 1200 ms, before the toast's own 2200 ms timer ends; ShowToast's
        // IsLoaded check covers that later wake-up.
        Clipboard.SetImage(GetAnnotatedBitmap());
        ShowToast(Loc.T("pv_toast_copied"));
        await System.Threading.Tasks.Task.Delay(1200);
        Close();
    }

    private async void SaveImage()
    {
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Title      = Loc.T("pv_save_title"),
            FileName   = $"screenshot_{DateTime.Now:yyyyMMdd_HHmmss}",
            Filter     = Loc.T("pv_save_filter"),
            DefaultExt = ".png"
        };
        if (sfd.ShowDialog() != true) return;

        try
        {
            // With nothing drawn, the bitmap is saved through System.Drawing at its original
            // pixels. FilterIndex is 1-based: 2 maps to JPEG, 3 to BMP, and anything else to PNG.
            // The order of the entries in the localized filter must match, as it must in
            // SaveBitmapSource.
            if (AnnotationCanvas.Children.Count == 0)
            {
                var format = sfd.FilterIndex switch
                {
                    2 => ImageFormat.Jpeg,
                    3 => ImageFormat.Bmp,
                    _ => ImageFormat.Png
                };
                _bmp.Save(sfd.FileName, format);
            }
            else
            {
                SaveBitmapSource(GetAnnotatedBitmap(), sfd.FileName, sfd.FilterIndex);
            }
        }
        catch (Exception ex)
        {
            // A locked or read-only target must not crash the app from this async void; the
            // window stays open so the user can pick another path.
            MessageBox.Show(this, ex.Message, Loc.T("error_title"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        ShowToast(Loc.T("pv_toast_saved"));
        await System.Threading.Tasks.Task.Delay(1200);
        Close();
    }

    private BitmapSource GetAnnotatedBitmap()
    {
        // With no annotations, a plain conversion is enough and no rendering happens.
        if (AnnotationCanvas.Children.Count == 0)
            return ScreenCapture.ToBitmapSource(_bmp);

        // At 96 DPI, one unit equals one pixel, so the output has exactly the bitmap's pixel
        // dimensions.
        var rtb = new RenderTargetBitmap(
            _bmp.Width, _bmp.Height, 96, 96, PixelFormats.Pbgra32);

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawImage(ScreenCapture.ToBitmapSource(_bmp),
                new Rect(0, 0, _bmp.Width, _bmp.Height));
            // The canvas region from the origin, sized to the bitmap, is painted unscaled over the
            // image; anything drawn outside that region is cropped.
            var brush = new VisualBrush(AnnotationCanvas)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, _bmp.Width, _bmp.Height),
                Stretch = Stretch.None
            };
            dc.DrawRectangle(brush, null,
                new Rect(0, 0, _bmp.Width, _bmp.Height));
        }
        rtb.Render(dv);
        return rtb;
    }

    private static void SaveBitmapSource(BitmapSource src, string filePath, int filterIndex)
    {
        // JPEG uses quality 95; unknown indexes fall back to PNG.
        BitmapEncoder encoder = filterIndex switch
        {
            2 => new JpegBitmapEncoder { QualityLevel = 95 },
            3 => new BmpBitmapEncoder(),
            _ => new PngBitmapEncoder()
        };
        encoder.Frames.Add(BitmapFrame.Create(src));
        // FileMode.Create overwrites an existing file; IO exceptions propagate to SaveImage's
        // catch.
        using var fs = new FileStream(filePath, FileMode.Create);
        encoder.Save(fs);
    }

    // ── Toast ──
    private async void ShowToast(string msg)
    {
        ToastText.Text       = msg;
        Toast.Visibility     = Visibility.Visible;
        await System.Threading.Tasks.Task.Delay(2200);
        // Skips hiding the toast once the window has closed during the delay.
        if (IsLoaded) Toast.Visibility = Visibility.Collapsed;
    }

    // ── Button visual toggles ──
    private void SetActiveToolBtn(Button? btn)
    {
        // Passing null clears the tool selection with no button highlighted.
        if (_activeToolBtn != null) _activeToolBtn.Background = Brushes.Transparent;
        _activeToolBtn = btn;
        if (_activeToolBtn != null) _activeToolBtn.Background = ActiveBg;
    }

    private void SetActiveColorBtn(Button btn)
    {
        if (_activeColorBtn != null) _activeColorBtn.BorderBrush = Brushes.Transparent;
        _activeColorBtn = btn;
        btn.BorderBrush = Brushes.White;
    }

    private void SetActiveThickBtn(Button btn)
    {
        if (_activeThickBtn != null) _activeThickBtn.Background = Brushes.Transparent;
        _activeThickBtn = btn;
        _activeThickBtn.Background = ActiveBg;
    }

    private double GetDpiX()
    {
        // While the window is still being constructed it has no presentation source yet, so the
        // system DPI is used then, which still scales the bitmap on a monitor above 100%.
        var src = PresentationSource.FromVisual(this);
        // M11 is the horizontal device scale factor: 1.0 at 96 DPI and 1.5 at 144 DPI.
        return src?.CompositionTarget.TransformToDevice.M11 ?? VisualTreeHelper.GetDpi(this).DpiScaleX;
    }

    private double GetDpiY()
    {
        var src = PresentationSource.FromVisual(this);
        // M22 is the vertical counterpart of the scale used in GetDpiX.
        return src?.CompositionTarget.TransformToDevice.M22 ?? VisualTreeHelper.GetDpi(this).DpiScaleY;
    }
}
