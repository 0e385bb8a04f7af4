/*
 * Represents a failed assistant reply as an exception that carries an error kind along with the
 * text shown to the user. MessageFor turns a kind and a language into that chat line, and any kind
 * without its own entry gets a generic "try again" line.
 */
namespace FensaRia.Core.AI;

/// <summary>
/// Unknown, and any value not named in MessageFor, falls through to the generic line.
/// </summary>
public enum AssistantErrorKind { MissingKey, InvalidKey, NoCredits, RateLimited, Overloaded, NotFound, Network, Refused, MaxTokens, Unknown }

/// <summary>A failed reply; the message is the line the user sees.</summary>
public sealed class AssistantException(AssistantErrorKind kind, string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// Lets callers branch on the failure without parsing the message, which is user-facing and may
    /// be in Hebrew.
    /// </summary>
    public AssistantErrorKind Kind { get; } = kind;

    /// <summary>A short line for the chat, in Hebrew or English.</summary>
    public static string MessageFor(AssistantErrorKind kind, bool hebrew) => (kind, hebrew) switch
    {
        (AssistantErrorKind.MissingKey, true) => "חסר מפתח API. הוסיפו אותו בהגדרות.",
        (AssistantErrorKind.MissingKey, false) => "No API key yet. Add one in Settings.",
        (AssistantErrorKind.InvalidKey, true) => "מפתח ה-API לא התקבל. בדקו אותו בהגדרות.",
        (AssistantErrorKind.InvalidKey, false) => "The API key was not accepted. Check it in Settings.",
        (AssistantErrorKind.NoCredits, true) => "נגמרה היתרה בחשבון Claude.",
        (AssistantErrorKind.NoCredits, false) => "The Claude account is out of credit.",
        (AssistantErrorKind.RateLimited, true) => "יותר מדי בקשות. נסו שוב בעוד רגע.",
        (AssistantErrorKind.RateLimited, false) => "Too many requests. Try again in a moment.",
        (AssistantErrorKind.Overloaded, true) => "Claude עמוס כרגע. נסו שוב בעוד רגע.",
        (AssistantErrorKind.Overloaded, false) => "Claude is busy right now. Try again in a moment.",
        (AssistantErrorKind.NotFound, true) => "המודל שנבחר לא נמצא. בחרו מודל אחר בהגדרות.",
        (AssistantErrorKind.NotFound, false) => "The chosen model was not found. Pick another in Settings.",
        (AssistantErrorKind.Network, true) => "אין חיבור ל-Claude. בדקו את האינטרנט.",
        (AssistantErrorKind.Network, false) => "Can't reach Claude. Check the internet connection.",
        (AssistantErrorKind.Refused, true) => "על זה אני לא יכול לעזור.",
        (AssistantErrorKind.Refused, false) => "I can't help with that one.",
        (AssistantErrorKind.MaxTokens, true) => "התשובה נקטעה כי הייתה ארוכה מדי.",
        (AssistantErrorKind.MaxTokens, false) => "The reply was cut off for being too long.",
        (_, true) => "משהו השתבש. נסו שוב.",
        (_, false) => "Something went wrong. Try again.",
    };
}
