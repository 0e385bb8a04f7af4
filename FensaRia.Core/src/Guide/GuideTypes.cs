using FensaRia.Core.Screen;

namespace FensaRia.Core.Guide;

/// <summary>How far the app goes when asked to do something: nothing, ask first, or act at once.</summary>
public enum DoItMode { Off, Ask, Agent }

public enum StepAction { Point, Wait, Done, Do }

/// <summary>What a step points at: an element from the map, a box in screenshot pixels, or both.</summary>
public sealed record StepTarget(string? ElementId, ImageRect? Box);

public enum GuideStatus { Idle, Waiting, Pointing }

/// <summary>What happened on screen while a step was shown; ActionPerformed is the app having done the step.</summary>
public enum ProgressSignal { ClickedTarget, ForegroundChanged, WindowTitleChanged, WindowMoved, ActionPerformed }

public enum ResolveFailure { NoTarget, UnknownElement, OffScreen, Implausible }

public enum TargetSource { UiAutomation, Vision, VisionSnappedToElement }

public enum DoOperation { Click, RightClick, Type, Key }

/// <param name="LiveName">The name UI Automation reads at the target at the moment of acting.</param>
/// <param name="TargetName">The resolved element's name.</param>
public sealed record ActionContext(string? LiveName, string? TargetName);

/// <summary>A key with its modifiers, such as "Ctrl+Shift+C", "Win+I" or "Enter".</summary>
public sealed class KeyChord
{
    private static readonly Dictionary<string, string> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Enter"] = "Enter", ["Return"] = "Enter", ["Tab"] = "Tab", ["Esc"] = "Esc", ["Escape"] = "Esc",
        ["Space"] = "Space", ["Backspace"] = "Backspace", ["Delete"] = "Delete", ["Del"] = "Delete",
        ["Insert"] = "Insert", ["Ins"] = "Insert", ["Home"] = "Home", ["End"] = "End",
        ["PageUp"] = "PageUp", ["PgUp"] = "PageUp", ["PageDown"] = "PageDown", ["PgDn"] = "PageDown",
        ["Up"] = "Up", ["Down"] = "Down", ["Left"] = "Left", ["Right"] = "Right",
    };

    public bool Ctrl { get; private init; }
    public bool Alt { get; private init; }
    public bool Shift { get; private init; }
    public bool Win { get; private init; }

    /// <summary>The key itself: a named key, an upper-case letter, a digit or F1 to F24.</summary>
    public string Key { get; private init; } = "";

    /// <summary>Modifiers, then exactly one key; null for empty, unknown or modifier-only text.</summary>
    public static KeyChord? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        bool ctrl = false, alt = false, shift = false, win = false;
        string? key = null;
        foreach (var part in text.Split('+', StringSplitOptions.TrimEntries))
        {
            if (key is not null) return null;
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": ctrl = true; break;
                case "alt": alt = true; break;
                case "shift": shift = true; break;
                case "win" or "windows": win = true; break;
                default: key = KeyName(part); if (key is null) return null; break;
            }
        }
        return key is null ? null : new KeyChord { Ctrl = ctrl, Alt = alt, Shift = shift, Win = win, Key = key };
    }

    private static string? KeyName(string part)
    {
        if (part.Length == 1 && char.IsAsciiLetterOrDigit(part[0])) return part.ToUpperInvariant();
        if (Named.TryGetValue(part, out var named)) return named;
        if (part.Length is 2 or 3 && part[0] is 'F' or 'f' && int.TryParse(part[1..], out var n) && n is >= 1 and <= 24)
            return "F" + n;
        return null;
    }
}
