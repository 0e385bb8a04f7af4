using FensaRia.Core.Geometry;
using FensaRia.Core.Screen;

namespace FensaRia.Core.Guide;

/// <summary>
/// Where the overlay should point: a rectangle of physical pixels that is guaranteed to lie
/// somewhere on a real monitor, with the element behind it (when there is one) kept so
/// nothing downstream has to go looking for it again.
/// </summary>
public sealed record ResolvedTarget(
    PixelRect Bounds,
    TargetSource Source,
    MonitorInfo Monitor,
    UiElement? Element);
