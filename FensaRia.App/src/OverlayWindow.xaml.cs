using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using FensaRia.Core.Geometry;
using FensaRia.Windows;

namespace FensaRia.App;

/// <summary>
/// The transparent, always-on-top canvas that draws Puppy's pointer. Click-through and hidden
/// from recordings, so when the learner clicks the target the click goes to the app below and
/// capture keeps watching it.
/// </summary>
/// <remarks>
/// One window covers exactly one monitor (the one holding the target), and everything inside it
/// is positioned in DIPs relative to that monitor's own origin and scale: a per-monitor-DPI
/// process reports real pixel bounds, so covering a non-primary monitor in pixels would clip it
/// and misplace its rings. Only the bounds functions take raw pixels; hit rectangles are converted
/// to DIPs inside this window.
/// </remarks>
public partial class OverlayWindow : Window
{
    private const double RingPaddingDips = 6;
    private const double CaptionGapDips = 10;
    /// <summary>How far the ring is kept inside the monitor's edges.</summary>
    private const double RingEdgeDips = 3;

    private nint _hwnd;
    private MonitorInfo? _monitor;
    private Storyboard? _pulse;

    public OverlayWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            // These styles need the native handle, which only exists once SourceInitialized fires.
            WindowInterop.MakeToolWindow(_hwnd, true);
            WindowInterop.MakeClickThrough(_hwnd);
            WindowInterop.ExcludeFromCapture(_hwnd);
        };
        DpiChanged += (_, _) =>
        {
            // Moving between monitors can change the DPI; re-apply the covered monitor's pixel bounds.
            if (_monitor is not null) WindowInterop.SetBounds(_hwnd, _monitor.Bounds);
        };
    }

    /// <summary>Covers the whole monitor, in the DIP space at that monitor's scale.</summary>
    private void CoverMonitor(MonitorInfo monitor)
    {
        // Show comes first so the SourceInitialized handler has set _hwnd before SetBounds uses
        // it.
        if (!IsVisible) Show();
        _monitor = monitor;
        WindowInterop.SetBounds(_hwnd, monitor.Bounds);
        // Width and Height are in DIPs: a 3840-pixel-wide monitor at scale 1.5 gives 2560.
        Width = monitor.Bounds.Width / monitor.Scale;
        Height = monitor.Bounds.Height / monitor.Scale;
    }

    /// <summary>
    /// Only valid after CoverMonitor has set _monitor; both helpers throw if called before.
    /// </summary>
    private double ToDipX(int px) => (px - _monitor!.Bounds.X) / _monitor.Scale;
    private double ToDipY(int px) => (px - _monitor!.Bounds.Y) / _monitor.Scale;

    /// <summary>Whole-screen red frame while a turn is being resolved.</summary>
    public void ShowCapturing(MonitorInfo monitor)
    {
        CoverMonitor(monitor);
        // Switching to capture mode clears any previous ring and caption, so only the frame and
        // label show.
        HideTargetVisuals();
        CaptureFrame.Width = Width;
        CaptureFrame.Height = Height;
        CaptureFrame.Visibility = Visibility.Visible;
        CaptureLabel.Visibility = Visibility.Visible;
        // Measure first: the label is sized to its content, and its width only exists after measuring.
        CaptureLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(CaptureLabel, (Width - CaptureLabel.DesiredSize.Width) / 2);
        Canvas.SetTop(CaptureLabel, 0);
    }

    public void HideCapturing()
    {
        CaptureFrame.Visibility = Visibility.Collapsed;
        CaptureLabel.Visibility = Visibility.Collapsed;
        // The window stays up while the ring is showing; it is hidden only when neither visual
        // needs it.
        if (Ring.Visibility != Visibility.Visible) Hide();
    }

    /// <summary>Pulsing ring (and caption) around the located element.</summary>
    public void ShowTarget(PixelRect target, MonitorInfo monitor, string? caption)
    {
        CoverMonitor(monitor);
        CaptureFrame.Visibility = Visibility.Collapsed;
        CaptureLabel.Visibility = Visibility.Collapsed;

        double pad = RingPaddingDips;
        // Example at scale 1.5 on a monitor at X=1920: a target at X=2070 is at (2070-1920)/1.5 =
        // 100 DIPs, so the ring's left edge is 94.
        double left = Math.Max(RingEdgeDips, ToDipX(target.X) - pad);
        double top = Math.Max(RingEdgeDips, ToDipY(target.Y) - pad);
        double right = Math.Min(Width - RingEdgeDips, ToDipX(target.Right) + pad);
        double bottom = Math.Min(Height - RingEdgeDips, ToDipY(target.Bottom) + pad);

        Canvas.SetLeft(Ring, left);
        Canvas.SetTop(Ring, top);
        // Clamping to the monitor edges can shrink the ring to nothing when the target sits
        // off-screen; 8 DIPs keeps it visible.
        Ring.Width = Math.Max(8, right - left);
        Ring.Height = Math.Max(8, bottom - top);
        Ring.Visibility = Visibility.Visible;
        StartPulse();

        if (string.IsNullOrWhiteSpace(caption))
        {
            Caption.Visibility = Visibility.Collapsed;
            return;
        }

        CaptionText.Text = caption;
        // Caption text can follow the model's one-word language labels, not just the UI culture.
        CaptionText.FlowDirection = TextToFlowDirectionConverter.For(caption, FlowDirection.RightToLeft);
        Caption.Visibility = Visibility.Visible;
        // Caption has MaxWidth 360 and wraps, so its desired size only exists after measuring
        // against unbounded space.
        Caption.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Anchor and caption size are converted back to pixels so the caption is placed against
        // the monitor's pixel bounds, then mapped to DIPs relative to this monitor's origin.
        var anchorRect = PixelRect.FromLTRB(
            target.Left - monitor.ToPixels(pad),
            target.Top - monitor.ToPixels(pad),
            target.Right + monitor.ToPixels(pad),
            target.Bottom + monitor.ToPixels(pad));
        var captionPixel = new PixelSize(
            monitor.ToPixels(Caption.DesiredSize.Width),
            monitor.ToPixels(Caption.DesiredSize.Height));
        var captionTopLeftPixel = GuideLayout.CaptionNear(anchorRect, captionPixel, monitor.Bounds,
            monitor.ToPixels(CaptionGapDips));
        Canvas.SetLeft(Caption, ToDipX(captionTopLeftPixel.X));
        Canvas.SetTop(Caption, ToDipY(captionTopLeftPixel.Y));
    }

    public void HideTarget()
    {
        HideTargetVisuals();
        // Keep the window up if the capture frame still needs it.
        if (CaptureFrame.Visibility != Visibility.Visible) Hide();
    }

    private void HideTargetVisuals()
    {
        _pulse?.Stop(this);
        Ring.Visibility = Visibility.Collapsed;
        Caption.Visibility = Visibility.Collapsed;
    }

    private void StartPulse()
    {
        // Stops any running pulse before a new storyboard replaces it; otherwise the old one keeps
        // animating the same targets.
        _pulse?.Stop(this);
        // AutoReverse plays each 650 ms leg back, so one full pulse takes 1.3 s.
        _pulse = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };
        foreach (var property in new[] { "ScaleX", "ScaleY" })
        {
            var anim = new DoubleAnimation(1.0, 1.08, TimeSpan.FromMilliseconds(650))
            {
                EasingFunction = new SineEase()
            };
            // Targets the ScaleTransform by name; RenderTransformOrigin 0.5,0.5 makes the ring
            // grow about its centre, up to 8%.
            Storyboard.SetTargetName(anim, "RingScale");
            Storyboard.SetTargetProperty(anim, new PropertyPath(property));
            _pulse.Children.Add(anim);
        }
        var fade = new DoubleAnimation(1.0, 0.55,
            TimeSpan.FromMilliseconds(650));
        Storyboard.SetTargetName(fade, "Ring");
        Storyboard.SetTargetProperty(fade, new PropertyPath(OpacityProperty));
        _pulse.Children.Add(fade);
        // Controllable begin is what lets Stop(this) later end the pulse.
        _pulse.Begin(this, isControllable: true);
    }
}
