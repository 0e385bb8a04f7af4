using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using FensaRia.Core.Geometry;
using FensaRia.Core.Settings;
using FensaRia.Core.Chat;
using FensaRia.Core.Screen;
using FensaRia.Windows;
using Animation = System.Windows.Media.Animation;

namespace FensaRia.App;

/// <summary>Yoco's chat, anchored next to Yoco.</summary>
public partial class ChatBubbleWindow : Window
{
    private const double GapDips = 4;

    private readonly CharacterWindow _character;
    private readonly ChatSession _session;
    private readonly SettingsService _settings;

    private IntPtr _hwnd;
    private bool _placed;
    private bool _pinned;
    private int? _bottom;
    private CancellationTokenSource? _replyCts;
    private bool _capturing;

    public ChatBubbleWindow(CharacterWindow character, ChatSession session, SettingsService settings)
    {
        InitializeComponent();
        _character = character;
        _session = session;
        _settings = settings;

        // The view filters out hidden messages without removing them from the session, so a
        // message whose IsHidden is set on add never shows here.
        var visible = new System.Windows.Data.ListCollectionView(session.Messages);
        visible.Filter = o => o is ChatMessage m && !m.IsHidden;
        Messages.ItemsSource = visible;

        EyeToggle.IsChecked = settings.Current.LookAtScreen;
        UpdateEyeTooltip();

        // Guide may be null; without one the chat still works, but the eye toggle and guide
        // buttons have nothing to act on.
        if (character.Guide is { } guide)
            guide.StateChanged += () =>
            {
                Reposition();
                UpdateGuideButtons();
            };
        settings.Changed += s =>
        {
            // Only assign when it differs, since setting IsChecked raises OnEyeChanged, which
            // writes the setting back again.
            if (EyeToggle.IsChecked != s.LookAtScreen)
                EyeToggle.IsChecked = s.LookAtScreen;
            UpdateGuideButtons();
        };

        session.Messages.CollectionChanged += OnMessagesChanged;
        session.ActivityChanged += _ => UpdateSendEnabled();
        session.StatusChanged += ShowStatus;
        ShowStatus(session.Status);

        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            // The handle exists only from SourceInitialized on; Reposition returns early until
            // then.
            WindowInterop.MakeToolWindow(_hwnd, false);
            WindowInterop.ExcludeFromCapture(_hwnd);
        };
        SizeChanged += (_, _) => Reposition();
        MouseEnter += (_, _) => UpdateFade();
        MouseLeave += (_, _) => UpdateFade();
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                // A hidden chat forgets its place, so the next show is placed fresh beside the
                // character instead of where the user dragged it.
                _placed = _pinned = false;
                _bottom = null;
            }
        };
        // After a DPI change the window is re-measured first; repositioning at Loaded priority
        // waits for that new size.
        DpiChanged += (_, _) => Dispatcher.InvokeAsync(Reposition, System.Windows.Threading.DispatcherPriority.Loaded);
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Hide();
                e.Handled = true;
            }
        };
    }

    /// <summary>Shows the chat next to Yoco — always on the monitor Yoco is standing on.</summary>
    public void ShowNextToCharacter()
    {
        if (!IsLoaded)
        {
            // The first show pays the load 2-3 frames late. Keep it invisible until it's
            // measured and placed, so the user never sees the window flash up or sweep across.
            Opacity = 0;
            Show();
            Dispatcher.InvokeAsync(() =>
            {
                Reposition();
                Opacity = 1;
                FocusInput();
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            return;
        }
        Show();
        // Clears a running fade animation, which would otherwise keep overriding the Opacity set
        // on the next line.
        BeginAnimation(OpacityProperty, null);
        Opacity = _fade = 1;
        Reposition();
        FocusInput();
    }

    private void FocusInput()
    {
        Activate();
        Input.Focus();
        Keyboard.Focus(Input);
    }

    public void Reposition()
    {
        // Nothing to place against until both windows have native handles and this one is visible.
        if (_hwnd == IntPtr.Zero || !IsVisible || _character.Handle == IntPtr.Zero)
            return;

        var character = _character.Bounds;
        var monitor = ScreenLayout.FindMonitor(character, MonitorService.GetMonitors());
        var bounds = WindowInterop.GetBounds(_hwnd);
        var avoid = _character.Guide?.AvoidArea;
        PixelPoint position;
        if (_pinned)
        {
            // With no remembered bottom, the current bottom edge is used, so a taller window grows
            // upward from it.
            var bottom = _bottom ?? bounds.Y + bounds.Height;
            var pinned = new PixelRect(bounds.X, bottom - bounds.Height, bounds.Width, bounds.Height);
            // The monitor is looked up from the pinned rectangle, not the character, so a chat
            // dragged to another screen stays there.
            position = ScreenLayout.ClampInto(
                pinned, ScreenLayout.FindMonitor(pinned, MonitorService.GetMonitors()).WorkArea);
        }
        else if (_placed && (_session.IsBusy || _character.Guide?.IsGuiding == true))
        {
            // While Yoco is busy (or guiding) its bounds change; once placed, the chat stays put
            // and only yields when it would cover or hide Yoco.
            position = BubblePlacer.Stay(bounds, _bottom, character, monitor.WorkArea,
                monitor.ToPixels(GapDips), avoid);
        }
        else
        {
            // Free placement is used on first show and whenever the session is idle and no guiding
            // runs.
            position = BubblePlacer.Place(character, bounds.Size, monitor.WorkArea, monitor.ToPixels(GapDips), avoid).Position;
        }
        WindowInterop.MoveTo(_hwnd, position);
        _placed = true;
        // Remembering the bottom edge keeps later height changes anchored to it: a 200px-high
        // window at Y=500 stores 700.
        _bottom = position.Y + bounds.Height;
    }

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed)
            return;
        try
        {
            // DragMove throws when the button is already released; the drag is then dropped
            // without pinning.
            DragMove();
        }
        catch (InvalidOperationException)
        {
            return;
        }

        // Remember exactly where the user left it so answers and height changes grow upward.
        var place = WindowInterop.GetBounds(_hwnd);
        _pinned = true;
        _bottom = place.Y + place.Height;
        Reposition();
    }

    // ----- Activity fade --------------------------------------------------------

    private double _fade = 1;

    /// <summary>
    /// While the activity card shows, the window fades slightly; hovering or focusing the
    /// input brings it back to full.
    /// </summary>
    private void UpdateFade()
    {
        // Fade only when the status card shows and the user is neither hovering nor typing.
        var passive = StatusRow.Visibility == Visibility.Visible && !IsMouseOver && !Input.IsKeyboardFocused;
        var target = passive ? 0.82 : 1.0;
        // Skips restarting an animation toward the target it already has.
        if (Math.Abs(_fade - target) < 0.01) return;
        _fade = target;
        BeginAnimation(OpacityProperty,
            new Animation.DoubleAnimation(target, new Duration(TimeSpan.FromMilliseconds(220))));
    }

    /// <summary>Renders the bubble to a PNG. <paramref name="working"/> fakes the busy
    /// look (translucency + the activity card) without running the search.</summary>
    internal void SaveSnapshot(string file, bool working)
    {
        if (Content is not FrameworkElement content) return;
        // The busy look sets the status row and text directly and leaves them set after the
        // snapshot.
        if (working)
        {
            StatusRow.Visibility = Visibility.Visible;
            StatusText.Text = "פותח את הדפדפן…";
        }
        UpdateLayout();
        var w = content.ActualWidth;
        var h = content.ActualHeight;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        // Pixel size is the DIP size times the DPI scale, e.g. 360 DIPs at 150% gives 540 pixels.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)(w * dpi.DpiScaleX), (int)(h * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);

        // A dark backdrop behind the bubble stands in for whatever is on screen behind it.
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(32, 44, 66)), null, new Rect(0, 0, w, h));
            // Mock windows behind, so the translucent shape can be judged against them.
            dc.DrawRectangle(System.Windows.Media.Brushes.SeaGreen, null,
                new Rect(w * 0.55, h * 0.1, w * 0.4, h * 0.3));
            dc.DrawRectangle(System.Windows.Media.Brushes.IndianRed, null,
                new Rect(w * 0.05, h * 0.6, w * 0.35, h * 0.3));
            // Faint text lines, in the same place either way, to judge the veil's readability.
            for (double y = 14; y < h; y += 18)
                dc.DrawRectangle(System.Windows.Media.Brushes.WhiteSmoke, null,
                    new Rect(16, y, w * 0.45 + w * 0.4 * (y * 7 % 10) / 10, 5));
        }
        bmp.Render(dv);
        if (working)
        {
            var over = new System.Windows.Media.DrawingVisual();
            using (var dc = over.RenderOpen())
            {
                // 0.82 matches the opacity UpdateFade targets while the status card shows.
                dc.PushOpacity(0.82);
                dc.DrawRectangle(new System.Windows.Media.VisualBrush(content)
                    { Stretch = System.Windows.Media.Stretch.None }, null, new Rect(0, 0, w, h));
            }
            bmp.Render(over);
        }
        else
        {
            bmp.Render(content);
        }
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var stream = File.Create(file);
        encoder.Save(stream);
    }

    /// <summary>Drops a question into the box and sends it — for when another assistant forwards one.</summary>
    public void Ask(string text)
    {
        Input.Text = text;
        Submit();
    }

    private async void Submit()
    {
        var text = Input.Text;
        // A question is dropped, not queued, while a look or a reply is running.
        if (string.IsNullOrWhiteSpace(text) || _session.IsBusy || _capturing)
            return;
        Input.Clear();
        _character.Guide?.OnUserTyped();
        _character.Touch();

        // _replyCts is the handle the Send button uses to cancel; it is cleared in finally before
        // the source is disposed.
        using var cts = new CancellationTokenSource();
        _replyCts = cts;
        _capturing = true;
        UpdateSendEnabled();
        try
        {
            // With the eye on, the question travels with a look at the screen — the same turn, the
            // same Send button. Cancel() reaches this capture exactly as it reaches the send.
            ScreenContext? screen = null;
            if (EyeToggle.IsChecked == true && _character.Guide is { } guide)
                screen = await guide.LookAsync(text, cts.Token);
            // Cleared before sending so the button state reflects the reply rather than the
            // capture from here on.
            _capturing = false;
            await _session.SendAsync(text, screen, cts.Token, false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _capturing = false;
            _replyCts = null;
            UpdateSendEnabled();
        }
    }

    private void ShowStatus(string? status)
    {
        StatusRow.Visibility = status is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateFade();
        if (status is null) return;
        // Strips any trailing dots or ellipsis before adding exactly one "…", so "Loading..."
        // shows as "Loading…".
        StatusText.Text = status.TrimEnd('.', '…') + "…";
        // Status text with no strong letters is laid out right to left.
        StatusRow.FlowDirection = TextToFlowDirectionConverter.For(status, FlowDirection.RightToLeft);
    }

    private void UpdateGuideButtons()
    {
        var guide = _character.Guide;
        StopGuideButton.Visibility = guide?.IsGuiding == true ? Visibility.Visible : Visibility.Collapsed;
        // The Do-it button stays hidden while a reply is running, even when the guide allows it.
        DoItButton.Visibility = guide?.CanDoItForMe == true && !_session.IsBusy
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnStopGuideClick(object sender, RoutedEventArgs e) =>
        _character.Guide?.StopGuiding();

    private async void OnDoItClick(object sender, RoutedEventArgs e)
    {
        if (_character.Guide is { } guide)
            await guide.DoItForMeAsync(this);
    }

    private void OnMicClick(object sender, RoutedEventArgs e)
    {
        FocusInput();
        // Starting voice typing at Input priority lets the focus change settle first, so dictation
        // lands in the box.
        Dispatcher.InvokeAsync(VoiceTyping.Start, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnEyeChanged(object sender, RoutedEventArgs e)
    {
        var on = EyeToggle.IsChecked == true;
        // Writing the setting raises settings.Changed, whose handler leaves the toggle alone since
        // the values already match.
        _settings.Update(s => s with { LookAtScreen = on });
        UpdateEyeTooltip();
    }

    private void UpdateEyeTooltip()
    {
        EyeToggle.ToolTip = EyeToggle.IsChecked == true
            ? "אסתכל על המסך בכל שאלה (לחצו לכיבוי) · I look at your screen with each question"
            : "לא אסתכל על המסך (לחצו להפעלה) · I won't look at your screen";
    }

    private void OnSendClick(object sender, RoutedEventArgs e)
    {
        // While a reply or a look at the screen is under way, the button stops it; the guide's own
        // automatic turns have no handle here, so they stop with the guiding.
        if (_session.IsBusy || _capturing)
        {
            if (_replyCts is { } cts) cts.Cancel();
            else _character.Guide?.StopGuiding();
            return;
        }
        Submit();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e) => App.Current.OpenSettings();

    private void OnNewChatClick(object sender, RoutedEventArgs e)
    {
        // Guiding stops and focus moves only when Clear reports it cleared something.
        if (_session.Clear())
        {
            _character.Guide?.StopGuiding();
            FocusInput();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Hide();

    private void OnInputPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            var caret = Input.CaretIndex;
            // AcceptsReturn is off, so Shift+Enter inserts the line break by hand at the caret.
            Input.Text = Input.Text.Insert(caret, Environment.NewLine);
            Input.CaretIndex = caret + Environment.NewLine.Length;
        }
        else
        {
            Submit();
        }
        e.Handled = true;
    }

    private void OnInputTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        Placeholder.Visibility = Input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (Input.Text.Length > 0)
            _character.NotifyTyping();
        Input.FlowDirection = TextToFlowDirectionConverter.For(Input.Text,
            FlowDirection.RightToLeft);
        UpdateSendEnabled();
    }

    private void UpdateSendEnabled()
    {
        var busy = _session.IsBusy || _capturing;
        // While a reply is coming, make it clear that pressing gives up on it.
        SendButton.Content = busy ? "\uE71A" : "\uE724";
        SendButton.ToolTip = busy ? "עצירה · Stop" : "שליחה (Enter) · Send";
        // Whitespace-only input keeps Send disabled, matching the check in Submit.
        SendButton.IsEnabled = busy || Input.Text.Trim().Length > 0;
        NewChatButton.IsEnabled = !busy;
        UpdateGuideButtons();
    }

    private void OnMessagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is null)
            return;
        // Text changes to streamed messages scroll too; handlers stay attached while the message
        // lives.
        foreach (ChatMessage message in e.NewItems)
            message.PropertyChanged += OnMessageTextChanged;
        ScrollToEndSoon();
    }

    private void OnMessageTextChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        ScrollToEndSoon();

    private void ScrollToEndSoon()
    {
        // ContextIdle waits until layout has measured the new text, so ScrollToEnd reaches the
        // true end.
        Dispatcher.InvokeAsync(Scroller.ScrollToEnd, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing only hides the window unless the app is quitting, so the same instance and
        // session are kept.
        if (App.IsQuitting)
            return;
        e.Cancel = true;
        Hide();
    }
}
