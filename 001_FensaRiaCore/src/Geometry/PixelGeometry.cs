namespace FensaRia.Core.Geometry;

/// <param name="X">Horizontal position.</param>
/// <param name="Y">Vertical position.</param>
public readonly record struct PixelPoint(int X, int Y);

/// <param name="Width">Horizontal extent.</param>
/// <param name="Height">Vertical extent.</param>
public readonly record struct PixelSize(int Width, int Height);
