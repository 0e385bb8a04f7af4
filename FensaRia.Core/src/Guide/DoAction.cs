namespace FensaRia.Core.Guide;

/// <summary>
/// A concrete operation the desktop agent performs on the user's behalf.
/// </summary>
/// <param name="Operation">What to do.</param>
/// <param name="Text">For typing operations, the text.</param>
/// <param name="Keys">For <see cref="DoOperation.Key"/>, the chord (<c>"Enter"</c>, <c>"Ctrl+S"</c>).</param>
public sealed record DoAction(DoOperation Operation, string? Text = null, KeyChord? Keys = null);

/// <summary>Recognises actions that copy or cut to the clipboard.</summary>
public static class ClipboardActions
{
    public static bool IsCopy(DoAction action, ActionContext context)
    {
        if (action.Operation == DoOperation.Key)
        {
            KeyChord? keys = action.Keys;
            // Shift is not checked, so Ctrl+Shift+C also counts. Key names are compared
            // case-sensitively.
            return keys is not null
                && keys.Ctrl
                && !keys.Alt
                && !keys.Win
                && (keys.Key == "C" || keys.Key == "X" || keys.Key == "Insert");
        }
        if (action.Operation != DoOperation.Click)
            return false;
        // Either label matching is enough. A null or blank label is skipped.
        foreach (var value in new[] { context.LiveName, context.TargetName })
        {
            var name = value?.Trim();
            if (string.IsNullOrEmpty(name))
                continue;
            // "Copy" matches as a prefix ("Copy link"), but "Cut" must be the whole label, so
            // "Cutout" does not count.
            if (name.StartsWith("Copy", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Cut", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("העתק", StringComparison.Ordinal)
                || name.StartsWith("העתקת", StringComparison.Ordinal)
                || name.StartsWith("גזור", StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
