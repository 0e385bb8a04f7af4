namespace FensaRia.Core.Screen;

/// <summary>
/// Decides which windows FensaRia treats as sensitive. There are two rules:
///
/// 1. PASSWORD MANAGERS: a known list of process names.
/// 2. BANKING, LOGIN AND PRIVATE-BROWSING WINDOWS, BY TITLE: the title is
///    cheap evidence of what is on the screen. This is deliberately simple:
///    a case-insensitive substring match, so Hebrew and Arabic work too.
///
/// Both lists are fixed and short on purpose.
/// </summary>
public static class PrivacyRules
{
    /// <summary>
    /// Process names without the extension (KeePass↔KeePassXC is not a vendor
    /// rename but a different codebase).
    /// </summary>
    static readonly string[] PasswordManagerProcesses =
    [
        "keepass", "keepassxc", "1password", "bitwarden", "lastpass",
        "dashlane", "enpass", "roboform", "nordpass", "keeper",
        "keepersecurity", "protonpass", "passwordsafe", "credentialuibroker"
    ];

    /// <summary>Private-browsing windows, incognito, InPrivate (English and Hebrew).</summary>
    static readonly string[] PrivateTitleMarkers =
    [
        "InPrivate", "Incognito", "Private Browsing", "Private browsing",
        "גלישה בסתר", "גלישה פרטית"
    ];

    /// <summary>
    /// Markers match anywhere in the title, so any title containing "bank" or "Password" counts,
    /// whatever the site.
    /// </summary>
    static readonly string[] BankingTitleMarkers =
    [
        "bank", "banking", "בנק", "לאומי", "הפועלים", "דיסקונט", "מזרחי",
        "טפחות", "הבינלאומי", "PayPal", "credit card", "כרטיס אשראי", "ישראכרט",
        "max.co.il", "cal-online", "Password", "סיסמה", "סיסמא"
    ];

    /// <summary>Why the window is sensitive, or null if it is not known to be.</summary>
    public static string? SensitiveReason(
        string? processName,
        string? windowTitle,
        IReadOnlyCollection<string>? userExcludedProcesses = null)
    {
        var process = Normalize(processName);
        if (process.Length > 0)
        {
            // User exclusions are checked first, so their reason wins over "password manager";
            // both sides are normalized, so case and ".exe" do not matter.
            if (userExcludedProcesses is not null &&
                userExcludedProcesses.Any(p => Normalize(p) == process))
                return "excluded by you";
            if (PasswordManagerProcesses.Contains(process))
                return "password manager";
        }

        // Title rules run even when the process name is missing; private browsing is checked
        // first, so a private banking window reports "private browsing".
        if (!string.IsNullOrEmpty(windowTitle))
        {
            if (PrivateTitleMarkers.Any(m => windowTitle.Contains(m, StringComparison.OrdinalIgnoreCase)))
                return "private browsing";
            if (BankingTitleMarkers.Any(m => windowTitle.Contains(m, StringComparison.OrdinalIgnoreCase)))
                return "banking or password page";
        }

        // Null only means no rule matched.
        return null;
    }

    /// <summary>
    /// Splits the user's entries into process names (file name, no folder,
    /// case-insensitive): separated by a new line, comma, or semicolon;
    /// entries that differ only in case or a ".exe" suffix are collapsed, and
    /// a cap per list keeps the setting harmless.
    /// </summary>
    public static IReadOnlyList<string> ParseAppList(string? text)
    {
        // Entries with other characters, such as slashes or colons in a full path, or longer than
        // 64 characters, are dropped rather than shortened; the first spelling of a duplicate is
        // kept, and the cap of 50 counts after duplicates are removed.
        return (text ?? "")
            .Split(['\n', '\r', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s.Length > 0 && s.Length <= 64 && s.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_'))
            .DistinctBy(Normalize, StringComparer.Ordinal)
            .Take(50)
            .ToList();
    }

    internal static string Normalize(string? processName)
    {
        var p = (processName ?? "").Trim().ToLowerInvariant();
        // Lowercasing comes first, so "App.EXE" also becomes "app"; null gives an empty string.
        return p.EndsWith(".exe", StringComparison.Ordinal) ? p[..^4] : p;
    }
}
