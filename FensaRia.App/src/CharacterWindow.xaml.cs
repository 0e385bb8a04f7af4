using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FensaRia.App.Character;
using FensaRia.Core.Characters;
using FensaRia.Core.Chat;
using FensaRia.Core.Geometry;
using FensaRia.Core.Settings;
using FensaRia.Windows;

namespace FensaRia.App;

/// <summary>The animated character window. While nothing else is going on it may follow a
/// resting cursor or roam around its monitor. When something on the screen is to be shown it
/// walks over and points at it; a click opens its chat bubble.</summary>
public partial class CharacterWindow : Window
{
    /// <summary>How fast the character moves across the screen by itself, in device-independent pixels a second.</summary>
    private const double WalkSpeed = 230;

    /// <summary>The running speed, for following the cursor and for long roaming trips.</summary>
    private const double RunSpeed = 620;

    private readonly ICharacterAnimator _animator;
    private readonly ChatSession _session;
    private readonly SettingsService _settings;
    private readonly ScaleTransform _flip = new(1, 1);
    private readonly ScaleTransform _size = new(1, 1);
    private readonly DispatcherTimer _napTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    private DateTime _lastInteraction = DateTime.UtcNow;
    private readonly DispatcherTimer _mouseTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private readonly DispatcherTimer _listenTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    private ChatBubbleWindow? _bubble;
    private nint _hwnd;
    private Facing _facing = Facing.Right;
    private CharacterState _restState = CharacterState.Idle;
    private PixelPoint? _home;
    private bool _walking;
    private int _walkVersion;
    private DateTime _cursorStillSince = DateTime.UtcNow;
    private DateTime _lastFollow = DateTime.MinValue;
    private PixelPoint _lastCursor;
    private DateTime _nextRoam = DateTime.UtcNow + TimeSpan.FromSeconds(12);
    private bool _listening;

    public CharacterWindow(CharacterPack pack, ChatSession session, SettingsService settings)
    {
        InitializeComponent();
        _session = session;
        _settings = settings;

        var (view, animator) = pack.CreateAnimated();
        Host.Children.Add(view);
        Host.Width = pack.Manifest.Width;
        Host.Height = pack.Manifest.Height;
        Host.LayoutTransform = _size;
        ApplySize(settings.Current.SizeFactor);
        settings.Changed += s => Dispatcher.InvokeAsync(() => ApplySize(s.SizeFactor));
        Host.RenderTransformOrigin = new(0.5, 0.5);
        Host.RenderTransform = _flip;
        _animator = animator;

        // While the assistant is idle the pose falls back to walking if a walk is running,
        // otherwise to the remembered rest state.
        _session.ActivityChanged += a =>
        {
            Touch();
            _animator.SetState(a switch
            {
                AssistantActivity.Thinking => CharacterState.Thinking,
                AssistantActivity.Responding => CharacterState.Talking,
                _ => _walking ? CharacterState.Walking : _restState,
            });
        };

        SourceInitialized += (_, _) =>
        {
            _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            WindowInterop.MakeToolWindow(_hwnd, hideFromTaskSwitcher: true);
            WindowInterop.ExcludeFromCapture(_hwnd);
        };

        Loaded += (_, _) =>
        {
            PlaceInitially();
            _animator.SetState(CharacterState.Idle);
            _napTimer.Start();
        };

        // During a walk the bubble is repositioned once in WalkToAsync when it ends, not on every
        // step.
        LocationChanged += (_, _) => { if (!_walking) _bubble?.Reposition(); };
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseEnter += (_, _) => Touch();
        _napTimer.Tick += (_, _) => CheckNap();
        _mouseTimer.Tick += (_, _) => OnMouseTick();
        _listenTimer.Tick += (_, _) => StopListening();

        // Any assistant activity ends the listening pose at once.
        _session.ActivityChanged += a => { if (a != AssistantActivity.Idle) StopListening(); };

        // Eye tracking, following and roaming need a pack that can orient itself, so the timer
        // runs only for those.
        if (_animator is IOrientableCharacter) _mouseTimer.Start();
    }

    /// <summary>Scales the character and its window; an already sized window keeps its feet where they are.</summary>
    private void ApplySize(double factor)
    {
        // The repeat check also requires a set Width, so the first call with factor 1 still sizes
        // the window from Host.
        if (Math.Abs(_size.ScaleX - factor) < 0.001 && !double.IsNaN(Width)) return;
        var width = Host.Width * factor;
        var height = Host.Height * factor;
        // Keeping the feet in place: the window is shifted by half the width change and the full
        // height change, so shrinking from 200 to 100 wide moves Left by 50. This is skipped
        // before loading and during a walk, where the walk sets the position.
        if (IsLoaded && !_walking && !double.IsNaN(Width))
        {
            Left += (Width - width) / 2;
            Top += Height - height;
        }
        _size.ScaleX = _size.ScaleY = factor;
        Width = width;
        Height = height;
        _bubble?.Reposition();
    }

    /// <summary>Keeps the eyes on the cursor (or on the bubble while the user types), and lets an
    /// otherwise unoccupied character follow a resting cursor or roam about.</summary>
    private void OnMouseTick()
    {
        if (_animator is not IOrientableCharacter character || !IsVisible || _hwnd == 0) return;

        var now = DateTime.UtcNow;
        var cursor = WindowInterop.GetCursorPosition();
        var bounds = Bounds;
        var eyes = new PixelPoint(bounds.Center.X, bounds.Top + bounds.Height / 4);
        if (_listening && _bubble is { IsVisible: true } bubble)
        {
            var bubbleBounds = WindowInterop.GetBounds(
                new System.Windows.Interop.WindowInteropHelper(bubble).Handle);
            character.LookToward(new System.Numerics.Vector2(
                bubbleBounds.Center.X - eyes.X, bubbleBounds.Center.Y - eyes.Y));
        }
        else
        {
            character.LookToward(new System.Numerics.Vector2(cursor.X - eyes.X, cursor.Y - eyes.Y));
        }

        // The character stands up whenever it is occupied, and roaming is pushed back so it does
        // not wander off while busy.
        var upright = IsBubbleOpen || _session.IsBusy || Guide?.IsGuiding == true ||
                      _restState != CharacterState.Idle;
        character.SetUpright(upright);
        if (upright) _nextRoam = now + RoamPause();

        // A moving cursor restarts the still-time and only counts as interaction when it comes
        // within one character height; following and roaming are decided only on ticks where the
        // cursor has rested.
        if (cursor != _lastCursor)
        {
            _lastCursor = cursor;
            _cursorStillSince = now;
            if (Distance(cursor, bounds.Center) < bounds.Height) Touch();
            return;
        }

        var monitors = MonitorService.GetMonitors();
        var monitor = ScreenLayout.FindMonitor(new PixelRect(cursor.X, cursor.Y, 1, 1), monitors);
        var free = !_walking && !_session.IsBusy && !IsBubbleOpen && Guide?.IsGuiding != true &&
                   _animator.State == CharacterState.Idle;

        // Following needs the cursor to have rested 2.5 seconds, at least 30 seconds since the
        // last follow, and the cursor more than 380 device-independent pixels away on its monitor.
        if (_settings.Current.FollowMouse && free &&
            now - _cursorStillSince > TimeSpan.FromSeconds(2.5) &&
            now - _lastFollow > TimeSpan.FromSeconds(30) &&
            Distance(cursor, bounds.Center) > monitor.ToPixels(380))
        {
            _lastFollow = now;
            var size = new PixelSize(monitor.ToPixels(Width), monitor.ToPixels(Height));
            var destination = GuideLayout.CharacterBeside(
                new PixelRect(cursor.X - 24, cursor.Y - 24, 48, 48), size, monitor.WorkArea, monitor.ToPixels(40));
            // Following does not save the position, unlike roaming, so a follow trip is not
            // remembered as the character's place.
            _ = WalkToAsync(destination, monitor, () => character.PointToward(null), RunSpeed);
            _nextRoam = now + RoamPause();
            return;
        }

        if (_settings.Current.Roam && free && now >= _nextRoam)
        {
            _nextRoam = now + RoamPause();
            Roam(character, ScreenLayout.FindMonitor(bounds, monitors));
        }
    }

    /// <summary>
    /// A pause between 14 and 36 seconds.
    /// </summary>
    private static TimeSpan RoamPause() =>
        TimeSpan.FromSeconds(14 + Random.Shared.NextDouble() * 22);

    /// <summary>Jumps, or walks (or runs, if it is far) to another spot on the work area.</summary>
    private void Roam(IOrientableCharacter character, MonitorInfo monitor)
    {
        var own = Bounds;
        var area = monitor.WorkArea;
        var roll = Random.Shared.Next(100);
        // About one roll in five tries a jump; if the pack has no jump, the same roll goes on to a
        // short walk.
        if (roll < 20 && character.PlayOnce("Jump"))
        {
            DevTrace.Write("roam: jump");
            return;
        }

        // room is how far the left edge can move while the whole character stays on the work area;
        // with no room the character stays put.
        var room = area.Width - own.Width;
        if (room <= 0) return;
        // Rolls from 60 upwards may cross the whole work area; others stay within 320
        // device-independent pixels.
        var far = roll >= 60;
        var reach = far ? room : Math.Min(room, monitor.ToPixels(320));
        var x = Math.Clamp(own.X + Random.Shared.Next(-reach, reach + 1), area.X, area.X + room);
        // A move of under 60 device-independent pixels is replaced by half the reach towards the
        // larger side, so a roam is always noticeable when there is room.
        if (Math.Abs(x - own.X) < monitor.ToPixels(60))
        {
            x = own.X < area.X + room / 2
                ? Math.Min(area.X + room, own.X + reach / 2)
                : Math.Max(area.X, own.X - reach / 2);
        }
        var bottom = area.Y + area.Height - own.Height;
        // A far trip lands on the work area bottom one time in three; otherwise the height is
        // kept, clamped inside the work area.
        var y = far && Random.Shared.Next(3) == 0 ? bottom : Math.Clamp(own.Y, area.Y, bottom);
        var run = Math.Abs(x - own.X) > monitor.ToPixels(420);
        DevTrace.Write($"roam: {(run ? "run" : "walk")} from {own.X},{own.Y} to {x},{y}");
        _ = WalkToAsync(new PixelPoint(x, y), monitor, SavePosition, run ? RunSpeed : WalkSpeed);
    }

    /// <summary>Puts the character into its listening pose while the user types; it ends a moment after the typing stops.</summary>
    public void NotifyTyping()
    {
        Touch();
        if (_animator is not IOrientableCharacter character) return;
        // The listening pose is set only on entry; each call restarts the 2.5 second timer, so the
        // pose ends 2.5 seconds after the last keystroke.
        if (!_listening) character.SetListening(_listening = true);
        _listenTimer.Stop();
        _listenTimer.Start();
    }

    private void StopListening()
    {
        _listenTimer.Stop();
        if (_listening && _animator is IOrientableCharacter character) character.SetListening(_listening = false);
    }

    public nint Handle => _hwnd;
    public PixelRect Bounds => WindowInterop.GetBounds(_hwnd);
    public bool IsBubbleOpen => _bubble?.IsVisible == true;

    public GuideController? Guide { get; set; }

    private void PlaceInitially()
    {
        var monitors = MonitorService.GetMonitors();
        var bounds = Bounds;
        var size = bounds.Size;
        PixelPoint position;
        // A saved position is used only when enough of it is still on some monitor, and it is
        // snapped to an edge again; otherwise the default position is used.
        if (_settings.Current is { CharacterX: { } sx, CharacterY: { } sy } &&
            ScreenLayout.IsSufficientlyVisible(
                new PixelRect(sx, sy, size.Width, size.Height), monitors))
        {
            position = EdgeSnapper.Snap(new PixelRect(sx, sy, size.Width, size.Height), monitors);
        }
        else
        {
            position = ScreenLayout.DefaultCharacterPosition(size, monitors);
        }
        WindowInterop.MoveTo(_hwnd, position);
    }

    /// <summary>A plain click toggles the chat bubble; a drag moves the character, which then
    /// snaps to the nearest edge and remembers its place.</summary>
    private void OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        Touch();
        var cursorBefore = WindowInterop.GetCursorPosition();
        // DragMove throws when the left button is no longer down; the click is then ignored.
        try { DragMove(); }
        catch (InvalidOperationException) { return; }

        var cursorAfter = WindowInterop.GetCursorPosition();
        // Movement within the system drag threshold on both axes counts as a click rather than a
        // drag.
        if (Math.Abs(cursorAfter.X - cursorBefore.X) <= WindowInterop.DragThreshold().Width &&
            Math.Abs(cursorAfter.Y - cursorBefore.Y) <= WindowInterop.DragThreshold().Height)
        {
            ToggleBubble();
            return;
        }

        // Bumping the version cancels any walk in progress so it cannot pull the window away from
        // where it was dropped, and clearing _home keeps GoHome from walking back to the place
        // before the drag. No walk holds the version then, so the drag settles the cancelled one.
        _walkVersion++;
        _home = null;
        if (_walking)
        {
            _walking = false;
            (_animator as IOrientableCharacter)?.SetRunning(false);
            if (!_session.IsBusy) _animator.SetState(_restState);
        }
        WindowInterop.MoveTo(_hwnd,
            EdgeSnapper.Snap(Bounds, MonitorService.GetMonitors()));
        SavePosition();
        _bubble?.Reposition();
    }

    /// <summary>Walks to a position beside a symbol and points at it.</summary>
    public void WalkBeside(PixelRect target, MonitorInfo monitor)
    {
        Touch();
        var own = Bounds;
        var margin = monitor.ToPixels(16);
        _restState = CharacterState.Pointing;

        // A symbol already on our monitor and more or less in reach gets the character turned
        // towards it and one hand raised, no walking
        var onSameMonitor = ScreenLayout.FindMonitor(own,
            MonitorService.GetMonitors()).Bounds == monitor.Bounds;
        // A target on the same monitor, not overlapping the character and within 380
        // device-independent pixels, gets pointed at without walking, unless a walk is still under
        // way: a new walk then takes over, so the old one cannot point at its own target at the end.
        if (!_walking && onSameMonitor &&
            !GuideLayout.Overlaps(own, target, margin) &&
            Distance(own.Center, target.Center) < monitor.ToPixels(380))
        {
            Face(WalkPlanner.FacingTowards(own, target));
            PointAt(target);
            if (!_session.IsBusy) _animator.SetState(CharacterState.Pointing);
            return;
        }

        // The first walk of a guiding session records where to return; later targets keep that
        // original home. An empty bounds leaves no home.
        _home ??= own.Width > 0 ? new PixelPoint(own.X, own.Y) : null;
        var size = new PixelSize(monitor.ToPixels(Width), monitor.ToPixels(Height));
        var destination = GuideLayout.CharacterBeside(target, size, monitor.WorkArea, margin);
        _ = WalkToAsync(destination, monitor, () =>
        {
            Face(WalkPlanner.FacingTowards(Bounds, target));
            PointAt(target);
        });
    }

    /// <summary>Walks home and settles into the idle pose. Without a home to return to it only settles.</summary>
    public void GoHome()
    {
        _restState = CharacterState.Idle;
        PointAt(null);
        // Without a home the character only settles, and leaves the pose alone while busy or
        // walking.
        if (_home is not { } destination) { if (!_session.IsBusy && !_walking) _animator.SetState(CharacterState.Idle); return; }
        _home = null;
        var monitor = ScreenLayout.FindMonitor(
            new PixelRect(destination.X, destination.Y, Bounds.Width, Bounds.Height),
            MonitorService.GetMonitors());
        _ = WalkToAsync(destination, monitor, () =>
        {
            if (_animator is IOrientableCharacter character) character.PointToward(null);
            else Face(Facing.Right);
        });
    }

    private async Task WalkToAsync(PixelPoint destination, MonitorInfo monitor,
        Action? then = null, double? speedDips = null)
    {
        // Each walk takes a fresh version; a newer walk or a drag bumps _walkVersion, which ends
        // this loop at its next step and keeps this finally block from clearing _walking, running
        // 'then' or resetting the pose that the newer walk (or the drag) owns.
        var version = ++_walkVersion;
        var from = Bounds;
        var monitors = MonitorService.GetMonitors();
        var sameMonitor = ScreenLayout.FindMonitor(from, monitors).Bounds == monitor.Bounds;
        _walking = true;
        try
        {
            // A trip to another monitor fades out, jumps, and fades in; it returns inside the try
            // so the finally block still runs.
            if (!sameMonitor)
            {
                // DPI changes between monitors; move once while invisible instead of walking at
                // the wrong scale
                await FadeAsync(0, 140);
                WindowInterop.MoveTo(_hwnd, destination);
                await FadeAsync(1, 160);
                return;
            }

            var start = new PixelPoint(from.X, from.Y);
            var duration = WalkPlanner.Duration(start, destination, monitor.Scale);
            if (speedDips is { } speed)
            {
                // A trip at a given speed takes its time from the distance and that speed
                // instead of the fixed walking time
                var pixels = Distance(start, destination);
                // For example, 620 pixels at RunSpeed on a monitor with Scale 1 takes 1 second;
                // the scale is floored at 0.5 and the time kept between 0.3 and 9 seconds so very
                // short or very long trips stay visible but bounded.
                duration = TimeSpan.FromSeconds(Math.Clamp(
                    pixels / (speed * Math.Max(0.5, monitor.Scale)), 0.3, 9));
            }
            (_animator as IOrientableCharacter)?.SetRunning(speedDips is { } s && s >= RunSpeed);
            Face(WalkPlanner.FacingFor(start, destination, _facing));
            if (!_session.IsBusy) _animator.SetState(CharacterState.Walking);

            var started = DateTime.UtcNow;
            while (version == _walkVersion)
            {
                // A zero duration jumps straight to the destination instead of dividing by zero.
                var fraction = duration == TimeSpan.Zero
                    ? 1
                    : (DateTime.UtcNow - started) / duration;
                WindowInterop.MoveTo(_hwnd,
                    WalkPlanner.PositionAt(start, destination, fraction));
                // The position is applied before this check so the last step lands exactly on the
                // destination.
                if (fraction >= 1) break;
                // A trip at a given speed gives up the moment there is something better to do
                if (speedDips is not null && (IsBubbleOpen || _session.IsBusy || Guide?.IsGuiding == true)) break;
                await Task.Delay(15);
            }
        }
        finally
        {
            // Only the walk that still holds the latest version settles the character; a
            // superseded walk leaves _walking, the running gait and the callback to whoever
            // replaced it.
            if (version == _walkVersion)
            {
                _walking = false;
                (_animator as IOrientableCharacter)?.SetRunning(false);
                then?.Invoke();
                if (!_session.IsBusy)
                {
                    _animator.SetState(_restState);
                }
                _bubble?.Reposition();
            }
        }
    }

    private Task FadeAsync(double to, int ms)
    {
        var tcs = new TaskCompletionSource();
        var animation = new System.Windows.Media.Animation.DoubleAnimation(to, TimeSpan.FromMilliseconds(ms));
        animation.Completed += (_, _) => tcs.TrySetResult();
        BeginAnimation(OpacityProperty, animation);
        return tcs.Task;
    }

    private void Face(Facing facing)
    {
        _facing = facing;
        if (_animator is IOrientableCharacter character) character.Face(facing);
        else _flip.ScaleX = facing == Facing.Right ? 1 : -1;
    }

    /// <summary>Turns the head, shoulders and pointing hand towards something on the screen; passing
    /// null straightens the character back out. Only packs that can look around do either.</summary>
    private void PointAt(PixelRect? target)
    {
        if (_animator is not IOrientableCharacter character) return;
        if (target is not { } rect)
        {
            character.PointToward(null);
            return;
        }
        var bounds = Bounds;
        var head = new PixelPoint(bounds.Center.X, bounds.Top + bounds.Height / 3);
        // In device pixels, the same space the cursor is read in
        character.PointToward(new System.Numerics.Vector2(
            rect.Center.X - head.X, rect.Center.Y - head.Y));
    }

    private static double Distance(PixelPoint a, PixelPoint b) =>
        Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    /// <summary>Plays the celebrating pose for a moment, then settles and optionally walks home.</summary>
    public void Celebrate(bool thenGoHome = false)
    {
        _restState = CharacterState.Idle;
        PointAt(null);
        _animator.SetState(CharacterState.Celebrating);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The idle pose is restored only if nothing else has changed the state during the 1.6
            // seconds.
            if (_animator.State == CharacterState.Celebrating) _animator.SetState(CharacterState.Idle);
            if (thenGoHome) GoHome();
        };
        timer.Start();
    }

    /// <summary>Mouth movement while the reply is being read out; stops when it is called with false.</summary>
    public void SetSpeaking(bool speaking)
    {
        // While the assistant is busy or a walk runs, their own poses take precedence over
        // speaking.
        if (_session.IsBusy || _walking) return;
        _animator.SetState(speaking ? CharacterState.Talking : _restState);
    }

    public void Touch()
    {
        _lastInteraction = DateTime.UtcNow;
        if (_animator.State == CharacterState.Sleeping)
        {
            _animator.SetState(_restState);
        }
    }

    private void CheckNap()
    {
        var nap = _settings.Current.NapAfterMinutes;
        // A nap setting of zero or less turns napping off; napping happens only from the idle
        // pose.
        if (nap <= 0 || _walking || _session.IsBusy || IsBubbleOpen || Guide?.IsGuiding == true) return;
        if (DateTime.UtcNow - _lastInteraction >= TimeSpan.FromMinutes(nap) &&
            _animator.State == CharacterState.Idle)
        {
            _animator.SetState(CharacterState.Sleeping);
        }
    }

    public void ToggleBubble()
    {
        if (IsBubbleOpen) _bubble!.Hide();
        else OpenBubble();
    }

    /// <summary>Saves a picture of the chat bubble to a file.</summary>
    internal void SaveBubbleSnapshot(string file, bool working) => _bubble?.SaveSnapshot(file, working);

    public void OpenBubble()
    {
        Touch();
        if (!IsVisible) Show();
        _bubble ??= new ChatBubbleWindow(this, _session, _settings);
        _bubble.ShowNextToCharacter();
        if (_animator is IOrientableCharacter orientable && !_session.IsBusy && !_walking) orientable.PlayOnce("Wave");
    }

    /// <summary>Opens the chat bubble and asks a question in it.</summary>
    public void Ask(string text)
    {
        OpenBubble();
        _bubble!.Ask(text);
    }

    public void ToggleVisibility()
    {
        if (IsVisible) { Guide?.StopGuiding(); _bubble?.Hide(); Hide(); }
        else { Show(); Touch(); }
    }

    public void SavePosition()
    {
        if (_hwnd == 0) return;
        // While guiding away from home, the home position is saved rather than the temporary spot
        // beside a target.
        var bounds = _home is { } h
            ? new PixelRect(h.X, h.Y, Bounds.Width, Bounds.Height)
            : Bounds;
        if (bounds.IsEmpty) return;
        if (bounds.X <= -30000) return; // minimised-window sentinel; do not persist
        _settings.Update(s => s with { CharacterX = bounds.X, CharacterY = bounds.Y });
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing (Alt+F4) only hides the character, as the tray does, unless the app is quitting;
        // the tray brings it back.
        if (App.IsQuitting)
            return;
        e.Cancel = true;
        ToggleVisibility();
    }
}
