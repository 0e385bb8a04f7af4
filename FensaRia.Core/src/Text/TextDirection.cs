namespace FensaRia.Core.Text;

/// <summary>
/// Direction of a chat message, decided by its first strong character — the
/// rule messengers call "auto RTL". Language names carry no information
/// (English with Hebrew names is RTL), so the letters decide.
/// </summary>
public static class TextDirection
{
    /// <returns><see langword="null"/> when the text has no letters at all,
    /// in which case the caller keeps its own default.</returns>
    public static TextDir? Detect(string? text)
    {
        // Null and empty give null, the same as text with no letters, so the caller's default
        // applies.
        if (string.IsNullOrEmpty(text)) return null;

        // Only the first letter decides, so "Hi שלום" reads left-to-right while "שלום Hi" reads
        // right-to-left; digits, spaces and punctuation are skipped.
        foreach (char c in text)
        {
            // The RTL test runs before IsLetter because Hebrew and Arabic letters also pass
            // IsLetter and would otherwise count as left-to-right.
            if (IsStrongRtl(c)) return TextDir.RightToLeft;
            if (char.IsLetter(c)) return TextDir.LeftToRight;
        }

        return null;
    }

    public static TextDir DetectOr(string? text, TextDir fallback) =>
        Detect(text) ?? fallback;

    /// <summary>Hebrew block or presentation forms — used to pick a font
    /// that actually has the glyphs (English fonts draw Hebrew as boxes).</summary>
    public static bool ContainsHebrew(string? text) =>
        !string.IsNullOrEmpty(text) && text.Any(c =>
            c is >= '\u0590' and <= '\u05FF' or >= '\uFB1D' and <= '\uFB4F');

    /// <summary>
    /// A right-to-left mark is not a letter but still counts, so a message can be forced
    /// right-to-left with it.
    /// </summary>
    private static bool IsStrongRtl(char c) => c is
        >= '\u0590' and <= '\u08FF' or // Hebrew, Arabic, Syriac, presentation area
        '\u200F' or                    // right-to-left mark
        >= '\uFB1D' and <= '\uFDFF' or
        >= '\uFE70' and <= '\uFEFE';  // U+FEFF, the byte-order mark, is no letter
}
