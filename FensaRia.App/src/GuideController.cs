using System.Windows.Threading;
using FensaRia.Core.Chat;
using FensaRia.Core.Geometry;
using FensaRia.Core.Guide;
using FensaRia.Core.Screen;
using FensaRia.Core.Settings;
using FensaRia.Core.Text;
using FensaRia.Windows;
using Drawing = System.Drawing;

namespace FensaRia.App;

/// <summary>
/// Looks at the screen for a question, shows the model's guide steps (ring, caption, the
/// character beside the target), watches the user act on them and asks for the next step; with
/// DoItMode Ask or Agent it performs "do" steps itself.
/// </summary>
public sealed class GuideController
{
    /// <summary>Time for a window to react to a click or key before it is looked at again.</summary>
    private static readonly TimeSpan SettleTime = TimeSpan.FromMilliseconds(700);

    /// <summary>Pause after each performed action, so the next one meets the window it opened.</summary>
    private static readonly TimeSpan ActionPause = TimeSpan.FromMilliseconds(300);

    private readonly ChatSession _session;
    private readonly SettingsService _settings;
    private readonly CharacterWindow _character;
    private readonly OverlayWindow _overlay = new();
    private readonly GuideTracker _tracker = new();
    private readonly DispatcherTimer _watch = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private CancellationTokenSource _cts = new();
    private ScreenContext? _lastLook;
    private nint _lookWindow;
    private TextDir _language = ProgressPrompt.LanguageOf(null);
    private (GuideStep Step, ResolvedTarget? Target)? _pending;
    private nint _watched;
    private string _watchedTitle = "";
    private PixelRect _watchedBounds;
    private bool _buttonDown;
    private int _steps;

    public GuideController(ChatSession session, SettingsService settings, CharacterWindow character)
    {
        _session = session;
        _settings = settings;
        _character = character;
        _watch.Tick += (_, _) => OnWatchTick();
        session.StepProposed += OnStep;
    }

    public bool IsGuiding => _tracker.IsActive;

    /// <summary>In Ask mode, a "do" step is waiting for the user's go-ahead.</summary>
    public bool CanDoItForMe => _pending is not null;

    /// <summary>The target being pointed at, which the chat bubble must not cover.</summary>
    public PixelRect? AvoidArea { get; private set; }

    public event Action? StateChanged;

    public void StopGuiding()
    {
        CancelPending();
        _tracker.Stop();
        _pending = null;
        _watch.Stop();
        _overlay.HideTarget();
        AvoidArea = null;
        _character.GoHome();
        StateChanged?.Invoke();
    }

    /// <summary>The user wrote: the automatic-turn cap restarts, and a follow-up still on its way is dropped.</summary>
    public void OnUserTyped()
    {
        CancelPending();
        _tracker.OnUserMessage();
    }

    /// <summary>Captures the foreground window's monitor, with its controls, for a question; null when cancelled.</summary>
    public Task<ScreenContext?> LookAsync(string question, CancellationToken ct)
    {
        _language = ProgressPrompt.LanguageOf(question);
        return CaptureAsync(ct);
    }

    /// <summary>Performs the waiting "do" step with the bubble out of the way, then asks for the next one.</summary>
    public async Task DoItForMeAsync(ChatBubbleWindow bubble)
    {
        if (_pending is not { } pending) return;
        _pending = null;
        StateChanged?.Invoke();
        await PerformAsync(pending.Step, pending.Target, bubble);
    }

    private async Task<ScreenContext?> CaptureAsync(CancellationToken ct)
    {
        var windows = DesktopWindows.List();
        var handle = DesktopWindows.Foreground();
        // When the chat that asked is in front, the user's window is the first one behind it.
        var foreground = windows.FirstOrDefault(w => w.Handle == handle) ?? windows.FirstOrDefault(w => w.Occludes);
        var cursor = WindowInterop.GetCursorPosition();
        var monitor = ScreenLayout.FindMonitor(foreground?.Bounds ?? new PixelRect(cursor.X, cursor.Y, 1, 1),
            MonitorService.GetMonitors());
        var excluded = _settings.Current.ExcludedApps;
        _overlay.ShowCapturing(monitor);
        try
        {
            var look = await Task.Run(() => Capture(monitor, windows, foreground, excluded), ct);
            ct.ThrowIfCancellationRequested();
            _lastLook = look;
            _lookWindow = foreground?.Handle ?? 0;
            return look;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            _overlay.HideCapturing();
        }
    }

    private static ScreenContext Capture(MonitorInfo monitor, IReadOnlyList<DesktopWindow> windows,
        DesktopWindow? foreground, IReadOnlyList<string> excluded)
    {
        using var blackout = new Drawing.Region();
        blackout.MakeEmpty();
        var redacted = new List<string>();
        for (var i = 0; i < windows.Count; i++)
        {
            var window = windows[i];
            if (window.Bounds.Intersect(monitor.Bounds).IsEmpty
                || PrivacyRules.SensitiveReason(window.Process, window.Title, excluded) is null)
                continue;
            // Only what shows of it: the parts that windows in front of it cover stay as they are.
            using var part = new Drawing.Region(ToRectangle(window.Bounds));
            foreach (var above in windows.Take(i))
                if (above.Occludes) part.Exclude(ToRectangle(above.Bounds));
            blackout.Union(part);
            redacted.Add(window.Process ?? window.Title);
        }
        var hideForeground = foreground is not null
            && PrivacyRules.SensitiveReason(foreground.Process, foreground.Title, excluded) is not null;

        var frame = ImageFrame.ForRegion(monitor.Bounds);
        var png = ScreenCapture.CapturePng(monitor.Bounds, blackout,
            new PixelSize(frame.ImageWidth, frame.ImageHeight));
        // A sensitive foreground window is not read at all, and no control under a blacked-out part is named.
        var raw = UiAutomation.Read(hideForeground ? 0 : foreground?.Handle ?? 0)
            .Where(e => !blackout.IsVisible(ToRectangle(e.Bounds)));
        return new ScreenContext(frame, png, UiElementFilter.Select(raw, monitor.Bounds), monitor,
            hideForeground ? null : foreground?.Title, foreground?.Process, redacted, DateTimeOffset.Now);
    }

    private static Drawing.Rectangle ToRectangle(PixelRect r) => new(r.X, r.Y, r.Width, r.Height);

    private ResolvedTarget? Resolve(StepTarget? target) =>
        target is not null && _lastLook is { } look
            ? TargetResolver.Resolve(target, look, MonitorService.GetMonitors()).Target
            : null;

    private void OnStep(GuideStep step)
    {
        var target = Resolve(step.Target);
        _steps++;
        _tracker.OnStep(step, target?.Bounds);
        if (target is not null && step.Action is StepAction.Point or StepAction.Do)
        {
            _overlay.ShowTarget(target.Bounds, target.Monitor, step.Caption);
            _character.WalkBeside(target.Bounds, target.Monitor);
            AvoidArea = target.Bounds;
        }
        else
        {
            // A target that cannot be found is not shown: the user has the step's own words.
            _overlay.HideTarget();
            AvoidArea = null;
            if (step.Action == StepAction.Done) _character.Celebrate(thenGoHome: true);
        }

        // A "do" step is performed only where its target was found (a key needs none).
        var performable = step is { Action: StepAction.Do, Do: not null } && (target is not null || step.Target is null);
        var mode = _settings.Current.DoItMode;
        _pending = performable && mode == DoItMode.Ask ? (step, target) : null;
        if (_tracker.IsActive) StartWatching();
        else _watch.Stop();
        StateChanged?.Invoke();
        if (performable && mode == DoItMode.Agent) _ = PerformAsync(step, target, null);
    }

    /// <summary>Performs a "do" step: with a bubble (Ask) just its action, hiding the bubble meanwhile;
    /// without one (Agent) its whole chain, each caption shown as the chat's status. Then looks again.</summary>
    private async Task PerformAsync(GuideStep step, ResolvedTarget? target, ChatBubbleWindow? bubble)
    {
        var ct = _cts.Token;
        _watch.Stop();
        string? copied = null;
        try
        {
            try
            {
                if (bubble is not null)
                {
                    bubble.Hide();
                    await Task.Delay(200, ct);
                }
                _session.Status = step.Caption;
                copied = await ActAsync(step.Do!, target, ct);
                foreach (var next in bubble is null ? step.Then : [])
                {
                    // No look in between: the chain is resolved against the look that proposed it.
                    var at = Resolve(next.Target);
                    if (next.Target is not null && at is null) break;
                    AvoidArea = at?.Bounds;
                    StateChanged?.Invoke();
                    _session.Status = next.Caption;
                    copied = await ActAsync(next.Do, at, ct) ?? copied;
                }
            }
            finally
            {
                _session.Status = null;
                // Shown without taking activation, so a menu the action opened stays open.
                if (bubble is not null)
                {
                    bubble.ShowActivated = false;
                    bubble.Show();
                    bubble.ShowActivated = true;
                    bubble.Reposition();
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        await ContinueAsync(ProgressSignal.ActionPerformed, copied);
    }

    /// <summary>Performs one action at its target (keys go wherever the focus is) and returns what it copied, if anything.</summary>
    private async Task<string?> ActAsync(DoAction action, ResolvedTarget? target, CancellationToken ct)
    {
        var at = target?.Bounds.Center;
        var context = new ActionContext(
            at is { } p ? await Task.Run(() => UiAutomation.NameAt(p), ct) : null,
            target?.Element?.Name);
        switch (action.Operation)
        {
            case DoOperation.Key:
                // Keys are meant for the user's window, not for the chat that just sent the question.
                if (DesktopWindows.IsOwn(DesktopWindows.Foreground())) DesktopWindows.Activate(_lookWindow);
                InputSender.Press(action.Keys!);
                break;
            case var operation when at is { } centre:
                InputSender.Click(centre, operation == DoOperation.RightClick);
                if (operation == DoOperation.Type)
                {
                    await Task.Delay(150, ct);
                    InputSender.Type(action.Text!);
                }
                break;
        }
        await Task.Delay(ActionPause, ct);
        return ClipboardActions.IsCopy(action, context) ? ClipboardText.TryGet() : null;
    }

    private void StartWatching()
    {
        var foreground = DesktopWindows.Foreground();
        Remember(DesktopWindows.IsOwn(foreground) ? _lookWindow : foreground);
        _buttonDown = InputSender.IsLeftButtonDown();
        _watch.Start();
    }

    private void Remember(nint window)
    {
        _watched = window;
        _watchedTitle = DesktopWindows.Title(window);
        _watchedBounds = WindowInterop.GetBounds(window);
    }

    /// <summary>Looks for the user acting on the step: a click in the target, another window in
    /// front, a new title (page), or the window moving. This program's own windows don't count.</summary>
    private void OnWatchTick()
    {
        var down = InputSender.IsLeftButtonDown();
        ProgressSignal? signal = down && !_buttonDown && _tracker.Target is { } target
            && target.Contains(WindowInterop.GetCursorPosition())
            ? ProgressSignal.ClickedTarget
            : null;
        _buttonDown = down;
        var foreground = DesktopWindows.Foreground();
        if (foreground != 0 && !DesktopWindows.IsOwn(foreground))
        {
            signal ??= foreground != _watched ? ProgressSignal.ForegroundChanged
                : DesktopWindows.Title(foreground) != _watchedTitle ? ProgressSignal.WindowTitleChanged
                : WindowInterop.GetBounds(foreground) != _watchedBounds ? ProgressSignal.WindowMoved
                : null;
            Remember(foreground);
        }
        if (signal is { } s) _ = ContinueAsync(s);
    }

    /// <summary>When the tracker counts the signal as progress, looks again and sends the progress
    /// prompt as a hidden message with that look (and any copied text), once the chat is free.</summary>
    private async Task ContinueAsync(ProgressSignal signal, string? copied = null)
    {
        var hint = _tracker.CurrentStep?.NextHint;
        var steps = _steps;
        if (_tracker.ShouldContinue(signal))
        {
            // The step is done, so its Do-it button goes.
            _pending = null;
            StateChanged?.Invoke();
            var ct = _cts.Token;
            _watch.Stop();
            try
            {
                await Task.Delay(SettleTime, ct);
                while (_session.IsBusy) await Task.Delay(100, ct);
                if (await CaptureAsync(ct) is { } look)
                    await _session.SendAsync(ProgressPrompt.For(signal, hint, _language)
                        + (copied is null ? "" : "\n\nCopied to the clipboard:\n" + copied), look, ct, true);
            }
            catch (OperationCanceledException)
            {
            }
        }
        // A step that arrived meanwhile has set the watcher itself (a step being performed stops it).
        if (_tracker.IsActive && steps == _steps) StartWatching();
    }

    private void CancelPending()
    {
        _cts.Cancel();
        _cts = new CancellationTokenSource();
    }
}
