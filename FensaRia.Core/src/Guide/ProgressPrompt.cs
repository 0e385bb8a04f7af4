using FensaRia.Core.Text;

namespace FensaRia.Core.Guide;

/// <summary>Message the app sends to the model when the user did the step instead of replying.</summary>
public static class ProgressPrompt
{
	/// <param name="nextHint">What the model said the next step would be - the expectation to check against.</param>
	public static string For(ProgressSignal signal, string? nextHint, TextDir userLanguage) =>
		userLanguage == TextDir.RightToLeft
			? Hebrew(signal, nextHint)
			: English(signal, nextHint);

	private static string Hebrew(ProgressSignal signal, string? nextHint)
	{
		var what = signal switch
		{
			ProgressSignal.ClickedTarget => "המשתמש לחץ על הפקד המסומן.",
			ProgressSignal.ForegroundChanged => "חלון אחר עלה לחזית.",
			ProgressSignal.WindowTitleChanged => "החלון עבר לדף אחר.",
			ProgressSignal.WindowMoved => "החלון זז.",
			_ => "התוכנה ביצעה את הפעולה של הצעד בשביל המשתמש."
		};
		// With no hint the sentence is left out entirely rather than sent with empty quotes.
		var expectation = string.IsNullOrWhiteSpace(nextHint) ? "" : $" ציפית ל: \"{nextHint}\".";

		return
			$"[Automatic check, not typed by the user] {what}{expectation}"
			+ "\nהסתכל על צילום המסך החדש. אם הצעד הקודם הצליח, אשר בקצרה והמשך לצעד הבא. אם לא, או שהמשתמש נמצא"
			+ "\nבמקום אחר, עזור לו לחזור למסלול. אם כל המשימה הושלמה, אמור זאת והשתמש בפעולה \"done\"."
			+ "\nהמשך לענות בעברית בלבד, גם בטקסט וגם בכיתוב.";
	}

	// English version of the same message - the structure and the instructions are
	// identical to the Hebrew one, only the words change with the user's letters.
	private static string English(ProgressSignal signal, string? nextHint)
	{
		var what = signal switch
		{
			ProgressSignal.ClickedTarget => "The user clicked the highlighted control.",
			ProgressSignal.ForegroundChanged => "A different window came to the front.",
			ProgressSignal.WindowTitleChanged => "The window changed to another page.",
			ProgressSignal.WindowMoved => "The window moved.",
			_ => "The app performed the step's action for the user."
		};
		var expectation = string.IsNullOrWhiteSpace(nextHint) ? "" : $" You expected: \"{nextHint}\".";

		return
			$"[Automatic check, not typed by the user] {what}{expectation}"
			+ "\nLook at the new screenshot. If the previous step worked, briefly confirm and show the next step. If it didn't,"
			+ "\nor the user is somewhere else, help them get back on track. If the whole task is finished, say so and use"
			+ "\naction \"done\". Keep replying in English, caption included.";
	}

	/// <summary>What the user is writing in - Hebrew = the app's language.</summary>
	public static TextDir LanguageOf(string? lastUserText) =>
		TextDirection.DetectOr(lastUserText, TextDir.RightToLeft);
}
