using FensaRia.Core.Geometry;

namespace FensaRia.Core.Guide;

/// <summary>
/// Decides whether app activity means progress on the guide, or got the user lost.
/// The cap is what stops a wrong model answer from looping.
/// </summary>
public sealed class GuideTracker
{
	public const int MaxAutoSteps = 25;

	public GuideStatus Status { get; private set; } = GuideStatus.Idle;
	public GuideStep? CurrentStep { get; private set; }
	public PixelRect? Target { get; private set; }

	/// <summary>How many automatic turns ran since the user last wrote.</summary>
	public int AutoSteps { get; private set; }

	public bool IsActive => Status != GuideStatus.Idle;

	// Number of consecutive ask-type steps (wait/point) ending on the same screen
	// with the same target. Resets when a different kind of step is reached or cleared.
	public int SameAsk { get; private set; }

	/// <summary>True when the model asks the same way for the second time in a row.
	/// After that a page change no longer starts another automatic turn - the user gets the model's
	/// own words and the hint panel instead of a spiral of identical questions.</summary>
	public bool IsStuck => SameAsk >= 2;

	// Previous ask state on the same screen (kept across resets).
	private StepAction _lastAsk;
	private PixelRect? _lastAskTarget;

	/// <summary>True when the last step already says it is asking the user something (a '?' like the
	/// single yes/no question) - the app stays quiet then, so the user is not asked twice.</summary>
	public bool AsksUser =>
		CurrentStep is { Action: StepAction.Wait } && (CurrentStep.Say.Contains('?') || CurrentStep.Say.Contains('？'));

	public void OnStep(GuideStep step, PixelRect? target)
	{
		// An asking step (point, wait) arriving on top of the same ask with the same
		// target marks a stuck model; anything else resets the run.
		if (step.Action is StepAction.Point or StepAction.Wait)
		{
			// The run only grows when kind and target both match the previous ask; the first ask,
			// or any change, restarts it at 1.
			SameAsk = SameAsk > 0 && _lastAsk == step.Action && _lastAskTarget == target ? SameAsk + 1 : 1;
			_lastAsk = step.Action;
			_lastAskTarget = target;
		}
		else
		{
			// Do and Done steps break the run, so a later identical ask starts again at 1.
			SameAsk = 0;
		}

		CurrentStep = step;
		Target = target;
		Status = step.Action switch
		{
			StepAction.Done => GuideStatus.Idle,
			StepAction.Wait => GuideStatus.Waiting,
			_ when target is null => GuideStatus.Waiting,
			_ => GuideStatus.Pointing
		};
		// A Done step clears the current step and counters as well as the status.
		if (Status == GuideStatus.Idle) Reset();
	}

	public void OnUserMessage()
	{
		// A message from the user restarts both the turn cap and the stuck count.
		AutoSteps = 0;
		SameAsk = 0;
	}

	/// <summary>True when <paramref name="signal"/> is progress on the guide and the step was counted.</summary>
	public bool ShouldContinue(ProgressSignal signal)
	{
		// Once the model is stuck or is waiting on its own question, a page change starts no new turn.
		if (!IsActive || AutoSteps >= MaxAutoSteps
			|| (signal == ProgressSignal.WindowTitleChanged && (IsStuck || AsksUser)))
			return false;

		// Every signal counts while Pointing; only window-level signals and the app's own action count while Waiting, so a
		// stray click can't advance a step that has no target.
		bool progress =
			// While a target is shown, any activity means the user acted.
			Status == GuideStatus.Pointing
			// While waiting there is no target to click - only the window moving on, or the app
			// having performed the step (a key needs no target), counts.
			|| (Status == GuideStatus.Waiting && signal is ProgressSignal.ForegroundChanged
				or ProgressSignal.WindowTitleChanged or ProgressSignal.WindowMoved or ProgressSignal.ActionPerformed);

		// Counted only on progress, so AutoSteps reaching MaxAutoSteps stops further automatic
		// turns until the user writes.
		if (progress) AutoSteps++;
		return progress;
	}

	public void Stop() => Reset();

	private void Reset()
	{
		Status = GuideStatus.Idle;
		CurrentStep = null;
		Target = null;
		// Reset leaves _lastAsk and _lastAskTarget as they were, but with SameAsk at 0 the next
		// ask still starts at 1.
		AutoSteps = 0;
		SameAsk = 0;
	}
}
