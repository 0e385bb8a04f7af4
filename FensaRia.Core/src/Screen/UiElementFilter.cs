using System.Text;
using FensaRia.Core.Geometry;

namespace FensaRia.Core.Screen;

/// <summary>
/// Reduces raw accessibility data to the small, ACTIONABLE-ONLY set shown to the model.
///
/// On a busy app the raw tree is hundreds of nodes but only a few dozen are something the
/// user can see and act on.
/// </summary>
public static class UiElementFilter
{
    /// <summary>
    /// Cap on returned elements. Past it, interactive elements are kept before contextual ones,
    /// then the shallowest in the tree.
    /// </summary>
    public const int DefaultMaxElements = 250;

    /// <summary>Longer names are cut and marked with an ellipsis.</summary>
    private const int MaxNameLength = 80;

    /// <summary>Types the user can click, type into or otherwise operate.</summary>
    private static readonly HashSet<string> Interactive = new(StringComparer.OrdinalIgnoreCase)
    {
        "Button", "SplitButton", "MenuItem", "ListItem", "TabItem", "Hyperlink", "Edit", "ComboBox",
        "CheckBox", "RadioButton", "TreeItem", "Slider", "Spinner", "DataItem", "MenuBar", "Menu",
        "ToolBar", "Tab", "Document", "ScrollBar", "Thumb", "Calendar", "AppBar",
    };

    /// <summary>
    /// Context types are kept only when they carry a name, and never when they fill most of the
    /// visible region.
    /// </summary>
    private static readonly HashSet<string> Contextual = new(StringComparer.OrdinalIgnoreCase)
    {
        "Text", "Group", "Pane", "Window", "Header", "HeaderItem", "Image", "List", "Tree", "Table",
        "TitleBar", "StatusBar", "Custom",
    };

    /// <summary>
    /// Ids are given after the final sort, so "e1" is the top-left element and any change to the
    /// list renumbers the rest.
    /// </summary>
    public static IReadOnlyList<UiElement> Select(
        IEnumerable<RawUiElement> raw, PixelRect visibleRegion, int maxElements = DefaultMaxElements)
    {
        var seen = new HashSet<(string Type, string Name, PixelRect Bounds)>();
        var kept = new List<(RawUiElement Raw, string Name, bool Actionable)>();

        foreach (var element in raw)
        {
            if (element.IsOffscreen)
                continue;

            var bounds = element.Bounds;
            if (bounds.Width < 4 || bounds.Height < 4)
                continue;              // sub-icon slivers are the bulk of the noise in every tree

            var intersection = bounds.Intersect(visibleRegion);
            // Integer division: a 100x10 element (area 1000) needs at least 250 visible pixels.
            if (intersection.Area < bounds.Area / 4)
                continue;              // mostly clipped: the model is told only what is on screen

            var name = Clean(element.Name);
            var interactive = Interactive.Contains(element.ControlType);

            if (!interactive && !Contextual.Contains(element.ControlType))
                continue;

            // A container with no name says nothing the numbered actions do not: drop it.
            if (!interactive && name.Length == 0)
                continue;

            // An unlabelled control still gets an id, falling back to its automation id.
            if (interactive && name.Length == 0 && string.IsNullOrWhiteSpace(element.AutomationId))
                continue;

            // An interactive element reaching here has a non-blank automation id, so the name is
            // never empty after this.
            if (name.Length == 0)
                name = Clean(element.AutomationId);

            // A non-interactive element that covers most of the visible region is the app
            // container: it is clicked through its children, so listing it only crowds out the
            // rows the model needs.
            if (!interactive && bounds.Area >= visibleRegion.Area * 9 / 10)
                continue;

            // The key uses the cleaned name, so reports differing only in whitespace collapse. The
            // first one seen wins.
            if (!seen.Add((element.ControlType, name, bounds)))
                continue;                                   // the same element reported more than once

            kept.Add((element, name, interactive));
        }

        // Over budget: interactive elements first, then the shallowest in the tree.
        if (kept.Count > maxElements)
            kept = kept.OrderByDescending(c => c.Actionable).ThenBy(c => c.Raw.Depth).Take(maxElements).ToList();

        // Y / 8 puts tops within the same 8-pixel band on one row, so Y 96 and 103 are ordered
        // left to right.
        return kept.OrderBy(c => c.Raw.Bounds.Y / 8).ThenBy(c => c.Raw.Bounds.X)
                   .Select((c, i) => new UiElement(
                       Id: $"e{i + 1}",
                       ControlType: c.Raw.ControlType,
                       Name: c.Name,
                       Bounds: c.Raw.Bounds,
                       IsEnabled: c.Raw.IsEnabled,
                       Source: c.Raw.Source))
                   .ToList();
    }

    /// <summary>Collapses runs of whitespace and control characters into single spaces and caps the length.</summary>
    internal static string Clean(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "";

        var sb = new StringBuilder(Math.Min(s.Length, MaxNameLength));
        var space = false;
        foreach (var c in s)
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                // Whitespace before the first kept character is dropped, and trailing whitespace
                // is never written.
                space = sb.Length > 0;
                continue;
            }
            // The ellipsis follows the 80th character, so a capped name is 81 characters long.
            if (sb.Length >= MaxNameLength) { sb.Append('…'); break; }
            if (space) { sb.Append(' '); space = false; }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Compact one-line-per-element form. Coordinates are image pixels, the same space the model points in.</summary>
    public static string Format(IReadOnlyList<UiElement> elements, ImageFrame frame)
    {
        var sb = new StringBuilder();
        foreach (var e in elements)
        {
            var r = frame.ToImage(e.Bounds);
            // Inner double quotes become single quotes so the quoted name cannot end early.
            sb.Append(e.Id).Append(' ').Append(e.ControlType).Append(" \"").Append(e.Name.Replace("\"", "'")).Append('"');
            if (e.Source != "window") sb.Append(" [").Append(e.Source).Append(']');
            sb.Append(" (").Append(r.X).Append(',').Append(r.Y).Append(',').Append(r.Width).Append(',').Append(r.Height).Append(')');
            if (!e.IsEnabled) sb.Append(" disabled");
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
