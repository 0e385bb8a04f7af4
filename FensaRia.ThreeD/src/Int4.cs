using System.Numerics;

namespace FensaRia.ThreeD;

/// <summary>Integer vector, used for bone indices.</summary>
public readonly record struct Int4(int X, int Y, int Z, int W)
{
    /// <summary>
    /// Any index other than 0, 1 or 2 returns W, so out-of-range indices never throw.
    /// </summary>
    public int this[int i] => i switch { 0 => X, 1 => Y, 2 => Z, _ => W };
}
