namespace FensaRia.Core.Settings;

/// <summary>
/// Concrete rendering settings behind the user-facing quality setting.
/// </summary>
public sealed record GraphicsProfile(
    int VertexBudget,
    int TextureWidth,
    bool Shine,
    bool FillLight,
    bool BackFaces)
{
    /// <summary>
    /// Vertex budget of the light and balanced presets.
    /// </summary>
    public const int BalancedVertices = 7500;

    /// <summary>
    /// Any quality other than Light, Balanced or High resolves to Balanced under software rendering
    /// and to High otherwise; the recursion ends after one step because both targets are explicit
    /// cases.
    /// </summary>
    public static GraphicsProfile For(GraphicsQuality quality, bool softwareRendering) =>
        quality switch
        {
            GraphicsQuality.Light => new(BalancedVertices, 512, false, false, false),
            GraphicsQuality.Balanced => new(BalancedVertices, 2048, true, false, false),
            GraphicsQuality.High => new(0, 2048, true, true, true),
            _ => For(softwareRendering ? GraphicsQuality.Balanced : GraphicsQuality.High, softwareRendering)
        };
}
