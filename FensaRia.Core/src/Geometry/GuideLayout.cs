/*
 * Positions guide elements around a target rectangle. CharacterBeside grows the target by a
 * clearance into a keep-out zone. It tries spots right, left, below and above that zone, clamps
 * each into the work area, and accepts the first that still avoids the zone. Otherwise it falls
 * back to the work-area corner farthest from the target. Overlaps tests an existing rectangle
 * against the same zone. CaptionNear centres a caption under the target, flipping it above when it
 * would pass the monitor's bottom.
 */
using System.Linq;

namespace FensaRia.Core.Geometry;

/// <summary>
/// Where the character stands on the screen while it guides — spatially near the
/// target (right beside it, clear of it), but not soaking up attention while it does so. Not
/// on top of the thing being pointed at, and not in the middle of the monitor either.
/// </summary>
public static class GuideLayout
{
    public static PixelPoint CharacterBeside(PixelRect target, PixelSize character, PixelRect workArea, int clearancePx)
    {
        // Target (100,100,50×50) with clearance 10 gives the zone 90..160 on both axes.
        PixelRect zone = PixelRect.FromLTRB(
            target.Left - clearancePx,
            target.Top - clearancePx,
            target.Right + clearancePx,
            target.Bottom + clearancePx);
        int besideY = target.Center.Y - character.Height / 2;
        int besideX = target.Center.X - character.Width / 2;

        PixelPoint[] candidates =
        [
            new PixelPoint(zone.Right, besideY),
            new PixelPoint(zone.Left - character.Width, besideY),
            new PixelPoint(besideX, zone.Bottom),
            new PixelPoint(besideX, zone.Top - character.Height),
        ];
        foreach (PixelPoint candidate in candidates)
        {
            PixelPoint clamped = ScreenLayout.ClampInto(
                new PixelRect(candidate.X, candidate.Y, character.Width, character.Height), workArea);
            var rect = new PixelRect(clamped.X, clamped.Y, character.Width, character.Height);
            // Clamping near a work-area edge can drag a candidate back into the zone, so the
            // clamped rectangle is what gets tested.
            if (rect.Intersect(zone).IsEmpty)
                return clamped;
        }

        PixelPoint[] corners =
        [
            new PixelPoint(workArea.Left, workArea.Top),
            new PixelPoint(workArea.Right - character.Width, workArea.Top),
            new PixelPoint(workArea.Left, workArea.Bottom - character.Height),
            new PixelPoint(workArea.Right - character.Width, workArea.Bottom - character.Height),
        ];
        PixelPoint targetCenter = target.Center;
        // The distance is squared in long to avoid int overflow. Ties keep the earliest corner in
        // the list.
        return corners.MaxBy(p =>
        {
            long dx = p.X + character.Width / 2 - targetCenter.X;
            long dy = p.Y + character.Height / 2 - targetCenter.Y;
            return dx * dx + dy * dy;
        });
    }

    public static bool Overlaps(PixelRect character, PixelRect target, int clearancePx)
    {
        // This uses the same zone as CharacterBeside, so a position returned from its candidate
        // loop yields false.
        return !character.Intersect(PixelRect.FromLTRB(
            target.Left - clearancePx,
            target.Top - clearancePx,
            target.Right + clearancePx,
            target.Bottom + clearancePx)).IsEmpty;
    }

    public static PixelPoint CaptionNear(PixelRect target, PixelSize caption, PixelRect monitor, int gapPx)
    {
        int x = target.Center.X - caption.Width / 2;
        int y = target.Bottom + gapPx;
        // Only the bottom edge triggers the flip. If the caption overflows above as well, the
        // clamp decides where it lands.
        if (y + caption.Height > monitor.Bottom)
            y = target.Top - gapPx - caption.Height;
        return ScreenLayout.ClampInto(new PixelRect(x, y, caption.Width, caption.Height), monitor);
    }
}
