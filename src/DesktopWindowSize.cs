/*
 * Picks an initial window size from the primary display's width by interpolating a fixed table,
 * shrinks it to fit the work area, and converts pixels to device-independent units. Also reports a
 * window's monitor size and how far a maximized window overhangs its work area. The Win32 calls
 * fill MonitorInfo, whose Size field must be set first.
 */
using System.Windows;
using System.Runtime.InteropServices;

namespace TalriRel.Windows;

/// <summary>
/// Width and Height are in device-independent units at 96 per inch; the pixel fields give the same
/// size in physical pixels.
/// </summary>
internal readonly record struct DesktopSize(double Width, double Height, int PixelWidth, int PixelHeight);

internal static class DesktopWindowSize
{
    /// <summary>
    /// Maps display width to window pixel size, sorted by display width; Resolve interpolates
    /// between neighbouring rows.
    /// </summary>
    private static readonly (int DisplayWidth, int Width, int Height)[] Reference =
    [
        (800, 360, 325), (1200, 540, 475), (1920, 860, 746), (2560, 1146, 994), (3840, 1719, 1491)
    ];

    public static DesktopSize Resolve(int displayWidth, int displayHeight,
        int workWidth, int workHeight, double dpi)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(displayWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(displayHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(workWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(workHeight);
        if (!double.IsFinite(dpi) || dpi <= 0) dpi = 96;
        // Upper stops at the first row past the smallest that is at least as wide as the display,
        // or at the last row. The clamp holds displays narrower than 800 or wider than 3840 to the
        // end rows.
        var upper = 1;
        while (upper < Reference.Length - 1 && displayWidth > Reference[upper].DisplayWidth) upper++;
        var high = Reference[upper];
        var low = Reference[upper - 1];
        var ratio = Math.Clamp((double)(displayWidth - low.DisplayWidth) /
            (high.DisplayWidth - low.DisplayWidth), 0, 1);
        // E.g. a width of 1600 picks the 1200 and 1920 rows with ratio 0.556, giving 717.8 by
        // 625.6, which rounds to 718 by 626 if it fits.
        var width = low.Width + (high.Width - low.Width) * ratio;
        var height = low.Height + (high.Height - low.Height) * ratio;
        // Scales down, never up, to fit the work area less a 24-pixel margin. At 144 dpi, 718
        // pixels then become 478.7 units.
        var fit = Math.Min(1, Math.Min(Math.Max(1, workWidth - 24) / width, Math.Max(1, workHeight - 24) / height));
        var pixelWidth = Math.Max(1, (int)Math.Round(width * fit));
        var pixelHeight = Math.Max(1, (int)Math.Round(height * fit));
        return new(pixelWidth * 96 / dpi, pixelHeight * 96 / dpi, pixelWidth, pixelHeight);
    }

    public static (DesktopSize Size, int DisplayWidth, int DisplayHeight) Primary()
    {
        var info = new MonitorInfo { Size = (uint)Marshal.SizeOf<MonitorInfo>() };
        // Point (0,0) lies on the primary monitor, and flag 1 returns the primary monitor in any
        // case.
        var monitor = MonitorFromPoint(new(), 1);
        var dpi = GetDpiForSystem();
        if (monitor != 0 && GetMonitorInfo(monitor, ref info))
        {
            var displayWidth = info.Bounds.Right - info.Bounds.Left;
            var displayHeight = info.Bounds.Bottom - info.Bounds.Top;
            return (Resolve(displayWidth, displayHeight,
                info.Work.Right - info.Work.Left, info.Work.Bottom - info.Work.Top, dpi),
                displayWidth, displayHeight);
        }
        // Fallback takes the screen size from system metrics and WPF's work area; the work area is
        // in units and is scaled to pixels by dpi/96.
        var fallbackWidth = Math.Max(1, GetSystemMetrics(0));
        var fallbackHeight = Math.Max(1, GetSystemMetrics(1));
        var area = SystemParameters.WorkArea;
        return (Resolve(fallbackWidth, fallbackHeight,
            Math.Max(1, (int)(area.Width * dpi / 96)), Math.Max(1, (int)(area.Height * dpi / 96)), dpi),
            fallbackWidth, fallbackHeight);
    }

    internal static (int Width, int Height) MonitorPixels(IntPtr window)
    {
        var info = new MonitorInfo { Size = (uint)Marshal.SizeOf<MonitorInfo>() };
        // Flag 2 picks the nearest monitor; if the lookup fails, the result is (0,0).
        var monitor = MonitorFromWindow(window, 2);
        return monitor != 0 && GetMonitorInfo(monitor, ref info)
            ? (info.Bounds.Right - info.Bounds.Left, info.Bounds.Bottom - info.Bounds.Top)
            : default;
    }

    public static Thickness MaximizedInsets(IntPtr window, DpiScale dpi)
    {
        var monitorInfo = new MonitorInfo { Size = (uint)Marshal.SizeOf<MonitorInfo>() };
        var monitor = MonitorFromWindow(window, 2);
        var origin = new PointNative();
        if (monitor == 0 || !GetMonitorInfo(monitor, ref monitorInfo) ||
            !GetClientRect(window, out var client) || !ClientToScreen(window, ref origin))
            return default;
        // Each side is how far the client area extends past the work area, in pixels divided by
        // the DPI scale. E.g. a client origin 8 pixels left of the work area at scale 1.5 gives a
        // left inset of 5.33. Any failed call yields zero insets.
        return new(Math.Max(0, monitorInfo.Work.Left - origin.X) / dpi.DpiScaleX,
            Math.Max(0, monitorInfo.Work.Top - origin.Y) / dpi.DpiScaleY,
            Math.Max(0, origin.X + client.Right - monitorInfo.Work.Right) / dpi.DpiScaleX,
            Math.Max(0, origin.Y + client.Bottom - monitorInfo.Work.Bottom) / dpi.DpiScaleY);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PointNative { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RectNative { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public uint Size;
        public RectNative Bounds;
        public RectNative Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(PointNative point, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint window, out RectNative bounds);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint window, ref PointNative point);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
