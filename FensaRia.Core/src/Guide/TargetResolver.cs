using System;
using System.Collections.Generic;
using System.Linq;
using FensaRia.Core.Geometry;
using FensaRia.Core.Screen;

namespace FensaRia.Core.Guide;

/// <summary>
/// Turns a <see cref="StepTarget"/> — one of several model-made shapes — into a concrete target the
/// overlay can point at, and says plainly why it could not when there isn't one.
///
/// <para>Resolution order: an <c>elementId</c> wins, because the
/// automation tree knows exactly where that element is; the raw <c>box</c> is projected
/// through the frame's letterbox (see <see cref="ImageFrame.ToPhysical"/>) and,
/// where it can be, resolved against the on-screen element it overlaps most. A box that
/// matches nothing at all is still a valid target — the model can point at a menu that
/// hasn't opened yet, or at reality that has drifted since capture — and it is never just
/// clamped onto whatever window happens to be in the way.</para>
/// </summary>
public static class TargetResolver
{
    /// <summary>
    /// "Overlaps the same element most" starts here, and nothing resolves
    /// below it.
    /// </summary>
    public const double SnapIoU = 0.5;

    /// <summary>
    /// An elementId is tried first; a box is used only when the id is absent or no longer found on
    /// screen, so a missing id with no box fails as UnknownElement.
    /// </summary>
    public static ResolveResult Resolve(StepTarget target, ScreenContext screen, IReadOnlyList<MonitorInfo> monitors)
    {
        // A null target yields NoTarget rather than throwing.
        if (target is null)
            return new ResolveResult(null, ResolveFailure.NoTarget);

        if (target.ElementId is { } elementId)
        {
            UiElement? element = screen.FindElement(elementId);
            if (element is not null)
                return Validate(element.Bounds, TargetSource.UiAutomation, element, monitors);
            if (!target.Box.HasValue)
                return new ResolveResult(null, ResolveFailure.UnknownElement);
        }

        // Reaching here means there is no usable element; a target with neither an id nor a box
        // yields NoTarget.
        if (target.Box is null)
            return new ResolveResult(null, ResolveFailure.NoTarget);
        PixelRect box = screen.Frame.ToPhysical(target.Box.Value);
        UiElement? snapped = BestOverlap(box, screen.Elements);
        // A box that overlaps no element well enough is kept as a Vision target instead of being
        // clamped onto a nearby window.
        if (snapped is null)
            return Validate(box, TargetSource.Vision, null, monitors);
        return Validate(snapped.Bounds, TargetSource.VisionSnappedToElement, snapped, monitors);
    }

    private static ResolveResult Validate(PixelRect rect, TargetSource source, UiElement? element, IReadOnlyList<MonitorInfo> monitors)
    {
        // Every failure from here on reports a reason, so the caller never gets a result with
        // neither a target nor a failure.
        if (rect.IsEmpty || monitors.Count == 0)
            return new ResolveResult(null, ResolveFailure.OffScreen);

        PixelPoint center = rect.Center;
        // The monitor is the one holding the rectangle's centre; where monitors share an edge, the
        // first in the list wins.
        MonitorInfo? monitor = monitors.FirstOrDefault(m => m.Bounds.Contains(center));
        if (monitor is null)
            return new ResolveResult(null, ResolveFailure.OffScreen);

        PixelRect visible = rect.Intersect(monitor.Bounds);
        // At least half the rectangle must be on that monitor. For example, a 100x40 box with
        // 1,500 visible pixels fails, because that is under 2,000.
        if (visible.Area < rect.Area / 2)
            return new ResolveResult(null, ResolveFailure.OffScreen);

        // The 4-unit minimum is scaled per monitor, so the rule means the same physical size at
        // any DPI.
        int minSide = monitor.ToPixels(4);
        if (visible.Width < minSide || visible.Height < minSide)
            return new ResolveResult(null, ResolveFailure.Implausible);

        // A model box covering over 60% of a monitor points at nothing specific. Automation bounds
        // are exempt because a real element can be that large.
        if (source != TargetSource.UiAutomation && visible.Area > monitor.Bounds.Area * 6 / 10)
            return new ResolveResult(null, ResolveFailure.Implausible);

        return new ResolveResult(new ResolvedTarget(visible, source, monitor, element), null);
    }

    private static UiElement? BestOverlap(PixelRect box, IReadOnlyList<UiElement> elements)
    {
        UiElement? best = null;
        // The running best starts at SnapIoU, so nothing under 0.5 can win. Because the test is
        // >=, a later element with an equal score replaces an earlier one.
        double bestIoU = SnapIoU;
        foreach (UiElement element in elements)
        {
            double iou = IoU(box, element.Bounds);
            if (iou >= bestIoU)
            {
                best = element;
                bestIoU = iou;
            }
        }
        return best;
    }

    internal static double IoU(PixelRect a, PixelRect b)
    {
        long intersection = a.Intersect(b).Area;
        long union = a.Area + b.Area - intersection;
        // Two empty rectangles give a union of 0, which is scored as 0 instead of dividing by
        // zero.
        return union > 0 ? (double)intersection / union : 0;
    }
}
