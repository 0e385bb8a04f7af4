using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using FensaRia.Core.Geometry;

namespace FensaRia.Windows;

/// <summary>Screenshots of a part of the desktop. Windows excluded from capture (this program's own) do not appear.</summary>
public static class ScreenCapture
{
    /// <summary>Captures <paramref name="region"/>, paints <paramref name="blackout"/> (screen pixels) black,
    /// scales the picture to <paramref name="size"/> and encodes it as PNG.</summary>
    public static byte[] CapturePng(PixelRect region, Region blackout, PixelSize size)
    {
        using var screen = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(screen))
        {
            g.CopyFromScreen(region.X, region.Y, 0, 0, new Size(region.Width, region.Height));
            g.TranslateTransform(-region.X, -region.Y);
            g.FillRegion(Brushes.Black, blackout);
        }
        using var image = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(image))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(screen, 0, 0, size.Width, size.Height);
        }
        using var png = new MemoryStream();
        image.Save(png, ImageFormat.Png);
        return png.ToArray();
    }
}
