using FensaRia.Core.Geometry;

namespace FensaRia.Core.Screen;

/// <summary>
/// Mapping between the physical monitor and the downscaled screenshot image.
/// The model only reads the image (never physical coordinates), and the overlay
/// draws in physical coordinates: everything goes through this record.
/// </summary>
public sealed record ImageFrame(PixelRect Region, int ImageWidth, int ImageHeight)
{
    public const int DefaultMaxLongEdge = 1568;

    /// <summary>
    /// Pixel-count ceiling that keeps the vision cost of a single frame bounded.
    /// </summary>
    public const long DefaultMaxPixels = 1_150_000;

    /// <summary>
    /// Image pixels per physical pixel, for example 1280 / 3840 ≈ 0.333; a zero-width region gives
    /// 1 instead of dividing by zero.
    /// </summary>
    public double Scale => Region.Width == 0 ? 1 : (double)ImageWidth / Region.Width;

    public static ImageFrame ForRegion(
        PixelRect region,
        int maxLongEdge = DefaultMaxLongEdge,
        long maxPixels = DefaultMaxPixels)
    {
        var s = FitWithin(region.Size, maxLongEdge, maxPixels);
        return new ImageFrame(region, s.Width, s.Height);
    }

    /// <summary>
    /// Scale is at most 1 and conserves the aspect ratio and both limits
    /// (floors keep the products of the dimensions within the maximum area)
    /// for any <c>source</c>, including degenerate ones.
    /// </summary>
    public static PixelSize FitWithin(PixelSize source, int maxLongEdge, long maxPixels)
    {
        // Empty or negative sources give 0x0, the only way to get a zero dimension out of this
        // method.
        if (source.Width <= 0 || source.Height <= 0)
            return new PixelSize(0, 0);

        var scale = 1.0d;
        var longEdge = Math.Max(source.Width, source.Height);
        if (longEdge > maxLongEdge)
            scale = Math.Min(scale, (double)maxLongEdge / longEdge);

        var pixels = (long)source.Width * source.Height;
        // Example: 2560x1440 first scales by 0.6125 to 1568x882 = 1,382,976 px, still over
        // 1,150,000, so the scale drops to √(1,150,000 / 3,686,400) ≈ 0.5585, giving 1429x804.
        if (pixels * scale * scale > maxPixels)
            scale = Math.Min(scale, Math.Sqrt((double)maxPixels / pixels));

        // Floors never push the area over the limit; the minimum of 1 keeps very thin sources
        // visible, e.g. 10000x1 becomes 1568x1.
        return new PixelSize(
            Math.Max(1, (int)Math.Floor(source.Width * scale)),
            Math.Max(1, (int)Math.Floor(source.Height * scale)));
    }

    /// <summary>Physical coordinates of the monitor to the screenshot image.</summary>
    public ImageRect ToImage(PixelRect physical)
    {
        var scale = Scale;
        // Each edge is rounded separately, so neighbouring rects keep a shared edge; Math.Round
        // sends halves to the even value, so 50.5 becomes 50.
        var left = (int)Math.Round((physical.X - Region.X) * scale);
        var top = (int)Math.Round((physical.Y - Region.Y) * scale);
        var right = (int)Math.Round((physical.Right - Region.X) * scale);
        var bottom = (int)Math.Round((physical.Bottom - Region.Y) * scale);
        // At least one pixel each way, so a tiny element never vanishes from the map.
        return new ImageRect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>Screenshot coordinates of the image back to physical.</summary>
    public PixelRect ToPhysical(ImageRect image)
    {
        // Not an exact inverse of ToImage: each edge can move by up to about half of 1 / Scale
        // physical pixels.
        var scale = Scale;
        var left = Region.X + (int)Math.Round(image.X / scale);
        var top = Region.Y + (int)Math.Round(image.Y / scale);
        var right = Region.X + (int)Math.Round(image.Right / scale);
        var bottom = Region.Y + (int)Math.Round(image.Bottom / scale);
        return PixelRect.FromLTRB(left, top, right, bottom);
    }
}
