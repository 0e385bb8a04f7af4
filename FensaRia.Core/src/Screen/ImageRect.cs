namespace FensaRia.Core.Screen;

/// <summary>Screenshot image coordinates. The origin is the top-left corner of the image.</summary>
public readonly record struct ImageRect(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Edges are X + Width and Y + Height, so a rect at X 10 with Width 5 has Right 15; ToPhysical
    /// converts these edges, not the widths.
    /// </summary>
    public int Right => X + Width;
    public int Bottom => Y + Height;
}
