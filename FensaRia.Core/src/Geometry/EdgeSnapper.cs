using System;
using System.Collections.Generic;

namespace FensaRia.Core.Geometry;

/// <summary>
/// Magnetic edges: a window released within a few DIPs of a work-area edge lands flush
/// against it rather than a hair proud.
/// </summary>
public static class EdgeSnapper
{
    /// <summary>The default magnetic range: how close "close" is when you let go.</summary>
    public const double DefaultThresholdDips = 24;

    public static PixelPoint Snap(PixelRect window, PixelRect workArea, int thresholdPx)
    {
        int x = window.X;
        int y = window.Y;

        // Left is checked before right, so a window within range of both edges snaps left. Top
        // likewise wins over bottom.
        if (Math.Abs(window.Left - workArea.Left) <= thresholdPx)
            x = workArea.Left;
        else if (Math.Abs(workArea.Right - window.Right) <= thresholdPx)
            x = workArea.Right - window.Width;

        if (Math.Abs(window.Top - workArea.Top) <= thresholdPx)
            y = workArea.Top;
        else if (Math.Abs(workArea.Bottom - window.Bottom) <= thresholdPx)
            y = workArea.Bottom - window.Height;

        // The clamp stops a window wider than the work area, snapped right, from landing past the
        // left edge.
        return ScreenLayout.ClampInto(window.WithPosition(x, y), workArea);
    }

    public static PixelPoint Snap(PixelRect window, IReadOnlyList<MonitorInfo> monitors, double thresholdDips = DefaultThresholdDips)
    {
        MonitorInfo monitor = ScreenLayout.FindMonitor(window, monitors);
        // The threshold is in DIPs and is converted to pixels on the window's own monitor.
        return Snap(window, monitor.WorkArea, monitor.ToPixels(thresholdDips));
    }
}
