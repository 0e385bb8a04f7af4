namespace FensaRia.Core.Geometry;

/// <summary>One monitor: its bounds and work area in physical pixels, and its effective DPI.</summary>
public sealed class MonitorInfo
{
    public MonitorInfo(PixelRect bounds, PixelRect workArea, int dpi)
    {
        Bounds = bounds;
        WorkArea = workArea;
        Dpi = dpi;
    }

    public PixelRect Bounds { get; }
    public PixelRect WorkArea { get; }

    /// <summary>96 is 100%.</summary>
    public int Dpi { get; }

    public double Scale => Dpi / 96.0;

    public int ToPixels(double dips) => (int)Math.Round(dips * Scale);
}

/// <summary>Which side of the anchor a bubble hangs off.</summary>
public enum BubbleSide { Left, Right, Above, Below }

/// <summary>Which way the character looks.</summary>
public enum Facing { Left, Right }

/// <summary>Monitor arithmetic shared by the windows: keeping rectangles on screen and finding their monitor.</summary>
public static class ScreenLayout
{
    /// <summary>Share of a saved window that must still lie on a work area for it to be used again.</summary>
    private const double VisibleShare = 0.5;

    /// <summary>Slides the rect inside the area; one larger than the area aligns to its left or top edge.</summary>
    public static PixelPoint ClampInto(PixelRect rect, PixelRect area) => new(
        Math.Max(area.Left, Math.Min(rect.X, area.Right - rect.Width)),
        Math.Max(area.Top, Math.Min(rect.Y, area.Bottom - rect.Height)));

    /// <summary>The monitor the rect overlaps most; when it overlaps none, the nearest.</summary>
    public static MonitorInfo FindMonitor(PixelRect rect, IReadOnlyList<MonitorInfo> monitors)
    {
        MonitorInfo best = monitors[0];
        long bestArea = -1;
        long bestDistance = long.MaxValue;
        foreach (MonitorInfo monitor in monitors)
        {
            long area = rect.Intersect(monitor.Bounds).Area;
            if (area > bestArea || (area == 0 && bestArea == 0 && SquaredDistance(rect.Center, monitor.Bounds) < bestDistance))
            {
                best = monitor;
                bestArea = area;
                bestDistance = SquaredDistance(rect.Center, monitor.Bounds);
            }
        }
        return best;
    }

    /// <summary>True when enough of the rect lies on one monitor's work area to be reached and dragged.</summary>
    public static bool IsSufficientlyVisible(PixelRect rect, IReadOnlyList<MonitorInfo> monitors) =>
        !rect.IsEmpty && monitors.Any(m => rect.Intersect(m.WorkArea).Area >= rect.Area * VisibleShare);

    /// <summary>The bottom right of the primary work area (the first monitor), a small margin in.</summary>
    public static PixelPoint DefaultCharacterPosition(PixelSize size, IReadOnlyList<MonitorInfo> monitors)
    {
        MonitorInfo primary = monitors[0];
        PixelRect area = primary.WorkArea;
        int margin = primary.ToPixels(24);
        return ClampInto(
            new PixelRect(area.Right - margin - size.Width, area.Bottom - size.Height, size.Width, size.Height), area);
    }

    /// <summary>Squared distance from a point to the nearest point of a rect.</summary>
    private static long SquaredDistance(PixelPoint p, PixelRect r)
    {
        long dx = Math.Max(Math.Max(r.Left - p.X, 0), p.X - (r.Right - 1));
        long dy = Math.Max(Math.Max(r.Top - p.Y, 0), p.Y - (r.Bottom - 1));
        return dx * dx + dy * dy;
    }
}

/// <summary>The character's walks: which way it faces, how long a trip takes and where it is on the way.</summary>
public static class WalkPlanner
{
    /// <summary>The walking pace, in device-independent pixels a second.</summary>
    public const double PaceDips = 230;

    public static Facing FacingTowards(PixelRect own, PixelRect target) =>
        target.Center.X < own.Center.X ? Facing.Left : Facing.Right;

    /// <summary>A straight vertical move keeps the current facing.</summary>
    public static Facing FacingFor(PixelPoint from, PixelPoint to, Facing current) =>
        to.X == from.X ? current : to.X < from.X ? Facing.Left : Facing.Right;

    public static TimeSpan Duration(PixelPoint from, PixelPoint to, double scale)
    {
        double dx = to.X - from.X, dy = to.Y - from.Y;
        return TimeSpan.FromSeconds(Math.Sqrt(dx * dx + dy * dy) / (PaceDips * scale));
    }

    /// <summary>The point that far along the way; a fraction of 1 or more lands exactly on <paramref name="to"/>.</summary>
    public static PixelPoint PositionAt(PixelPoint from, PixelPoint to, double fraction)
    {
        if (fraction >= 1) return to;
        fraction = Math.Max(0, fraction);
        return new PixelPoint(
            from.X + (int)Math.Round((to.X - from.X) * fraction),
            from.Y + (int)Math.Round((to.Y - from.Y) * fraction));
    }
}
