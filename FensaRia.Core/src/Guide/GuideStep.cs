using System.Text.Json;
using FensaRia.Core.Geometry;
using FensaRia.Core.Screen;

namespace FensaRia.Core.Guide;

/// <summary>One step of a guide, as the model wrote it. <see cref="Target"/> stays in screenshot
/// pixels; mapping it to the real screen waits until the app is about to act.</summary>
public sealed record GuideStep(
	string Say,
	StepAction Action,
	StepTarget? Target,
	string? Caption,
	string? NextHint,
	// When Do is set, the app runs this action itself the moment the step starts - instead of showing
	// Caption and waiting for the user to click. "Then" holds more of the same, chained after it.
	DoAction? Do = null)
{
	public IReadOnlyList<FollowUpAction> Then { get; init; } = [];
}

/// <summary>One action the app performs as part of a chain - see
/// <see cref="GuideStep.Do"/> and <see cref="GuideStep.Then"/>.</summary>
public sealed record FollowUpAction(DoAction Do, StepTarget? Target, string? Caption);

public sealed record ParseResult(GuideStep? Step, string? Error)
{
	public bool Ok => Step != null;
}

public static class GuideStepParser
{
	public const int MaxCaptionLength = 60;
	public const int MaxHintLength = 200;

	/// <summary>Most steps one chain may add after the entry step. A model that answers with an
	/// essay - lots of follow-ups, long texts, long waits - can't lock the app for minutes;
	/// whatever doesn't fit simply isn't performed, and the user gets the plain instruction.</summary>
	public const int MaxFollowUps = 12;

	public static ParseResult Parse(string json, string say)
	{
		try
		{
			using var doc = JsonDocument.Parse(json);
			return Parse(doc.RootElement, say);
		}
		catch (JsonException e)
		{
			// A malformed document becomes an error result, never an exception for the caller.
			return new ParseResult(null, $"invalid JSON: {e.Message}");
		}
	}

	public static ParseResult Parse(JsonElement input, string say)
	{
		if (input.ValueKind != JsonValueKind.Object)
			return new ParseResult(null, "input must be an object");

		var action = GetString(input, "action")?.Trim().ToLowerInvariant() switch
		{
			"point" => StepAction.Point,
			"wait" => StepAction.Wait,
			"done" => StepAction.Done,
			"do" => StepAction.Do,
			_ => (StepAction?)null
		};
		if (action is null) return new ParseResult(null, $"unknown action '{GetString(input, "action")}'");

		var error = ReadTarget(input, out var target);
		if (error != null) return new ParseResult(null, error);
		// Only 'point' requires a target; 'wait' and 'done' may have none, and 'do' checks its own
		// need per operation in ReadDo.
		if (action is StepAction.Point && target is null)
			return new ParseResult(null, "action 'point' needs element_id or box");

		DoAction? doAction = null;
		var then = new List<FollowUpAction>();
		if (action is StepAction.Do)
		{
			var doError = ReadDo(input, target, out doAction);
			if (doError != null) return new ParseResult(null, doError);

			// "then" holds the rest of what the app performs on its own (say=false). Anything
			// unreadable merely ends the chain earlier - the steps before it still run.
			if (input.TryGetProperty("then", out var thenList) && thenList.ValueKind == JsonValueKind.Array)
				foreach (var item in thenList.EnumerateArray())
				{
					// Checked before anything is read, so at most MaxFollowUps items are ever
					// added and later items are not even parsed.
					if (then.Count >= MaxFollowUps) break; // keeps a bad answer from locking the app for long
					if (item.ValueKind != JsonValueKind.Object) break;
					// A follow-up with a bad target or operation ends the chain here instead of
					// failing the whole step; the items already added still run.
					if (ReadTarget(item, out var fuTarget) != null) break;
					if (ReadDo(item, fuTarget, out var fuDo) != null) break;
					then.Add(new FollowUpAction(fuDo!, fuTarget, Truncate(GetString(item, "caption"), MaxCaptionLength)));
				}
		}

		return new ParseResult(new GuideStep(
				say.Trim(), action.Value, target,
				Truncate(GetString(input, "caption"), MaxCaptionLength),
				Truncate(GetString(input, "next_hint"), MaxHintLength),
				doAction)
			{ Then = then },
			null);
	}

	/// <summary>Reads an element_id and/or a pixel box from an object.</summary>
	private static string? ReadTarget(JsonElement input, out StepTarget? target)
	{
		target = null;
		var elementId = GetString(input, "element_id")?.Trim();
		// A blank or whitespace-only element_id counts as absent rather than malformed.
		if (string.IsNullOrEmpty(elementId)) elementId = null;
		else if (!IsElementId(elementId)) return $"malformed element_id '{elementId}'";

		ImageRect? box = null;
		if (input.TryGetProperty("box", out var boxEl) && boxEl.ValueKind == JsonValueKind.Object)
		{
			if (!TryInt(boxEl, "x", out var x) || !TryInt(boxEl, "y", out var y)
				|| !TryInt(boxEl, "w", out var w) || !TryInt(boxEl, "h", out var h))
				return "box needs integer x, y, w, h";
			// Zero width or height is refused, and a negative origin is too; the box is in
			// screenshot pixels, so no upper bound is checked here.
			if (x < 0 || y < 0 || w <= 0 || h <= 0) return "box must have x,y ≥ 0 and w,h > 0";
			box = new ImageRect(x, y, w, h);
		}

		// An element_id, a box, or both may be given; with neither the step has no target at all
		// rather than an empty one.
		target = elementId is null && box is null ? null : new StepTarget(elementId, box);
		return null;
	}

	/// <summary>Reads an operation (click / type / key) - for the step itself and for each "then" item.</summary>
	private static string? ReadDo(JsonElement input, StepTarget? target, out DoAction? doAction)
	{
		doAction = null;
		var operation = GetString(input, "operation")?.Trim().ToLowerInvariant();
		switch (operation)
		{
			case "click":
				if (target is null) return "click needs element_id or box";
				doAction = new DoAction(DoOperation.Click);
				break;
			// Three spellings are accepted for the same operation.
			case "right_click" or "rightclick" or "right-click":
				if (target is null) return "right_click needs element_id or box";
				doAction = new DoAction(DoOperation.RightClick);
				break;
			case "type":
				if (target is null) return "type needs the field's element_id or box";
				var text = GetString(input, "text");
				if (string.IsNullOrEmpty(text)) return "type needs text";
				if (text.Length > 500) return "text is too long";
				// Tab, newline and carriage return are allowed so multi-line text can be typed;
				// any other control character rejects the whole step.
				if (text.Any(c => char.IsControl(c) && c != '\t' && c != '\n' && c != '\r'))
					return "text has control characters";
				doAction = new DoAction(DoOperation.Type, Text: text);
				break;
			// The key operation needs no target; the keys go to whatever has focus.
			case "key":
				var chord = KeyChord.TryParse(GetString(input, "keys"));
				if (chord is null) return "unknown keys";
				doAction = new DoAction(DoOperation.Key, Keys: chord);
				break;
			default:
				return $"unknown operation '{operation}'";
		}
		return null;
	}

	/// <summary>e0, e12 ... - e, then 1-5 digits.</summary>
	private static bool IsElementId(string id) =>
		id.Length is >= 2 and <= 6 && id[0] == 'e' && id.Skip(1).All(char.IsAsciiDigit);

	private static string? GetString(JsonElement obj, string name) =>
		obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

	private static bool TryInt(JsonElement obj, string name, out int value)
	{
		value = 0;
		if (!obj.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number) return false;
		// Rejects magnitudes over 100000 before the cast, so (int)Math.Round never sees a value
		// outside int range; fractions are rounded, so 12.6 becomes 13.
		if (!p.TryGetDouble(out var d) || double.IsNaN(d) || Math.Abs(d) > 100_000) return false;
		value = (int)Math.Round(d);
		return true;
	}

	private static string? Truncate(string? s, int max)
	{
		s = s?.Trim();
		if (string.IsNullOrEmpty(s)) return null;
		// Keeps the result at exactly max characters: max - 1 characters plus the ellipsis, e.g. a
		// 75-character caption becomes 59 characters and "…" (60).
		return s.Length > max ? s[..(max - 1)] + "…" : s;
	}
}
