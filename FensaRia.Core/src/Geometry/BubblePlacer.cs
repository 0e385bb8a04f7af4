/*
 * Places an instruction bubble on one side of an anchor rectangle inside a work area, and keeps an
 * existing bubble where it is unless that spot has become blocked. Place tries the four sides in a
 * fixed preference order. A side counts only if the unclamped candidate fits the work area along
 * its own axis. The result is then clamped into the work area. Stay keeps the current rectangle,
 * optionally pinned by its bottom edge. If that rectangle overlaps the anchor or the avoid
 * rectangle, it hands over to Place.
 */
using System.Linq;

namespace FensaRia.Core.Geometry;

/// <summary>
/// Where the instruction bubble lives: beside the target it describes, inside the given
/// work area, and clear of the target wherever there is room for that.
/// </summary>
/// <param name="Side">Which side of the anchor the bubble hangs off — the pointer draws from it back to the bubble.</param>
public readonly record struct BubblePlacement(PixelPoint Position, BubbleSide Side);

public static class BubblePlacer
{
    public static BubblePlacement Place(PixelRect anchor, PixelSize bubble, PixelRect workArea, int gapPx, PixelRect? avoid = null)
    {
        // The horizontal side facing the work area's centre goes first: an anchor centred at or
        // right of centre tries Left before Right. For example, with a work area 1920 wide and an
        // anchor centre X of 1500, Left is tried first.
        BubbleSide[] order = anchor.Center.X >= workArea.Center.X
            ? [BubbleSide.Left, BubbleSide.Right, BubbleSide.Above, BubbleSide.Below]
            : [BubbleSide.Right, BubbleSide.Left, BubbleSide.Above, BubbleSide.Below];

        // Holds the first side that fits but covers avoid. It is used only if no side both fits
        // and stays clear.
        BubblePlacement? firstFit = null;
        foreach (BubbleSide side in order)
        {
            PixelPoint candidate = Candidate(side, anchor, bubble, gapPx);
            // The fit test runs on the unclamped candidate, so the later clamp can only shift the
            // bubble along the axis Fits does not constrain.
            if (!Fits(candidate, bubble, workArea, side))
                continue;

            var placement = new BubblePlacement(
                ScreenLayout.ClampInto(new PixelRect(candidate.X, candidate.Y, bubble.Width, bubble.Height), workArea),
                side);
            if (!avoid.HasValue || !Covers(placement, bubble, avoid.Value))
                return placement;

            firstFit ??= placement;
        }

        if (firstFit is { } fit)
            return fit;

        // No side fits, so the preferred side is used anyway, and the clamp may push the bubble
        // over the anchor.
        PixelPoint fallback = Candidate(order[0], anchor, bubble, gapPx);
        return new BubblePlacement(
            ScreenLayout.ClampInto(new PixelRect(fallback.X, fallback.Y, bubble.Width, bubble.Height), workArea),
            order[0]);
    }

    public static PixelPoint Stay(PixelRect current, int? keepBottom, PixelRect anchor, PixelRect workArea, int gapPx, PixelRect? avoid = null)
    {
        PixelSize size = current.Size;
        // Pinning the bottom lets a resized bubble grow upward: with a bottom of 800 and a height
        // of 120, y becomes 680.
        int y = keepBottom is int bottom ? bottom - size.Height : current.Y;
        PixelPoint clamped = ScreenLayout.ClampInto(new PixelRect(current.X, y, size.Width, size.Height), workArea);
        var rect = new PixelRect(clamped.X, clamped.Y, size.Width, size.Height);

        // The clamped rectangle, not the stored one, is tested. Any overlap with the anchor or
        // avoid discards the current position entirely.
        bool clear = rect.Intersect(anchor).IsEmpty
            && (!avoid.HasValue || rect.Intersect(avoid.Value).IsEmpty);
        if (!clear)
            return Place(anchor, size, workArea, gapPx, avoid).Position;
        return clamped;
    }

    private static bool Covers(BubblePlacement placement, PixelSize size, PixelRect target)
    {
        var rect = new PixelRect(placement.Position.X, placement.Position.Y, size.Width, size.Height);
        return !rect.Intersect(target).IsEmpty;
    }

    /// <summary>
    /// Left and Right align the bubble's bottom with the anchor's bottom, while Above and Below
    /// centre it horizontally. Any side not listed falls to Below.
    /// </summary>
    private static PixelPoint Candidate(BubbleSide side, PixelRect anchor, PixelSize bubble, int gap) => side switch
    {
        BubbleSide.Left => new PixelPoint(anchor.Left - gap - bubble.Width, anchor.Bottom - bubble.Height),
        BubbleSide.Right => new PixelPoint(anchor.Right + gap, anchor.Bottom - bubble.Height),
        BubbleSide.Above => new PixelPoint(anchor.Center.X - bubble.Width / 2, anchor.Top - gap - bubble.Height),
        _ => new PixelPoint(anchor.Center.X - bubble.Width / 2, anchor.Bottom + gap),
    };

    private static bool Fits(PixelPoint position, PixelSize bubble, PixelRect workArea, BubbleSide side)
    {
        // Left and Right must fit horizontally before clamping. Vertically the bubble only needs
        // to be no taller than the work area, since the clamp fixes Y.
        if (side is BubbleSide.Left or BubbleSide.Right)
            return position.X >= workArea.Left
                && position.X + bubble.Width <= workArea.Right
                && bubble.Height <= workArea.Height;

        return position.Y >= workArea.Top
            && position.Y + bubble.Height <= workArea.Bottom
            && bubble.Width <= workArea.Width;
    }
}
