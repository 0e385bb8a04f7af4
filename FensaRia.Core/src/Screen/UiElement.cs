using FensaRia.Core.Geometry;

namespace FensaRia.Core.Screen;

/// <summary>An actionable element from Windows UI Automation, in physical SCREEN pixels.</summary>
public sealed record UiElement(
    string Id,
    string ControlType,
    string Name,
    PixelRect Bounds,
    bool IsEnabled,
    string Source);

/// <summary>A UIA element as read from the OS, before filtering and de-duplication.</summary>
public sealed record RawUiElement(
    string ControlType,
    string Name,
    string AutomationId,
    PixelRect Bounds,
    bool IsOffscreen,
    bool IsEnabled,
    int Depth,
    string Source);
