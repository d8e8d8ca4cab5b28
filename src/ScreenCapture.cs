using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ScreenshotApp;

/// <summary>Screen grabs in physical pixels and their conversion for WPF.</summary>
public static class ScreenCapture
{
    private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>All monitors, with the virtual-screen origin, which is negative when a monitor lies left of or above the primary.</summary>
    public static Rect GetVirtualScreenBounds() => new(
        GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
        GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));

    public static System.Drawing.Bitmap CaptureFullScreen()
    {
        var bounds = GetVirtualScreenBounds();
        var bmp = new System.Drawing.Bitmap((int)bounds.Width, (int)bounds.Height, PixelFormat.Format32bppArgb);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.CopyFromScreen((int)bounds.X, (int)bounds.Y, 0, 0, bmp.Size);
        return bmp;
    }

    /// <summary>A frozen copy at 96 DPI, so one WPF unit is one bitmap pixel.</summary>
    public static BitmapSource ToBitmapSource(System.Drawing.Bitmap bmp)
    {
        var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var source = BitmapSource.Create(bmp.Width, bmp.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null,
                data.Scan0, data.Stride * bmp.Height, data.Stride);
            source.Freeze();
            return source;
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    public static System.Drawing.Bitmap Crop(System.Drawing.Bitmap source, System.Drawing.Rectangle region)
    {
        // A drag that ends outside the window gives a region past the bitmap's edge, which Clone rejects.
        region.Intersect(new System.Drawing.Rectangle(0, 0, source.Width, source.Height));
        return source.Clone(region, source.PixelFormat);
    }
}
