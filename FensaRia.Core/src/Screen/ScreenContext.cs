using FensaRia.Core.Geometry;

namespace FensaRia.Core.Screen;

/// <summary>
/// One screen exchange's worth of observation: the screenshot, UIA map and monitor geometry.
/// </summary>
public sealed record ScreenContext(
    ImageFrame Frame,
    byte[] Png,
    IReadOnlyList<UiElement> Elements,
    MonitorInfo Monitor,
    string? ForegroundTitle,
    string? ForegroundProcess,
    IReadOnlyList<string> RedactedWindows,
    DateTimeOffset CapturedAt)
{
    /// <summary>
    /// First element with this exact id (ordinal comparison), or null.
    /// </summary>
    public UiElement? FindElement(string id) =>
        Elements.FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// Text the model sees alongside the image: the map, in image coordinates.
    /// The labels let answers name concrete elements instead of vague ones
    /// ("the search box").
    /// </summary>
    public string Describe()
    {
        var text = new System.Text.StringBuilder();
        // Scaling takes 96 as 100%, so 144 gives 150%.
        text.Append(
            $"Screenshot: {Frame.ImageWidth}x{Frame.ImageHeight} px (one monitor, scaling {Monitor.Dpi * 100 / 96}%).\n");
        text.Append(
            $"Foreground window: \"{ForegroundTitle ?? "unknown"}\" (process: {ForegroundProcess ?? "unknown"}).\n");
        // Only the count of blacked-out windows is written, never their titles.
        if (RedactedWindows.Count > 0)
            text.Append(
                $"Blacked out for privacy (do not ask about them): {RedactedWindows.Count} window(s).\n");
        text.Append("UI elements (id, type, name, (x,y,w,h) in screenshot pixels):\n");
        text.Append(Elements.Count == 0
            ? "(none found: use the image)\n"
            : UiElementFilter.Format(Elements, Frame));
        return text.ToString();
    }
}
