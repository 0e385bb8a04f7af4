namespace FensaRia.Core.Settings;

/// <summary>The user-facing rendering quality; Fluid, the default, resolves in <see cref="GraphicsProfile"/>.</summary>
public enum GraphicsQuality { Light, Balanced, High, Fluid }
