using System.Runtime.InteropServices;
using System.Windows.Automation;
using FensaRia.Core.Geometry;
using FensaRia.Core.Screen;

namespace FensaRia.Windows;

/// <summary>Reads controls through UI Automation. Called off the UI thread: the programs it asks can be slow to answer.</summary>
public static class UiAutomation
{
    private static readonly AutomationProperty[] Properties =
    [
        AutomationElement.ControlTypeProperty, AutomationElement.NameProperty, AutomationElement.AutomationIdProperty,
        AutomationElement.BoundingRectangleProperty, AutomationElement.IsOffscreenProperty, AutomationElement.IsEnabledProperty,
    ];

    /// <summary>The controls of <paramref name="window"/> (none for 0), then the taskbar's, in screen pixels.</summary>
    public static List<RawUiElement> Read(nint window)
    {
        var found = new List<RawUiElement>();
        if (window != 0) Add(() => AutomationElement.FromHandle(window), "window", found);
        Add(() => AutomationElement.RootElement.FindFirst(TreeScope.Children,
            new PropertyCondition(AutomationElement.ClassNameProperty, "Shell_TrayWnd")), "taskbar", found);
        return found;
    }

    /// <summary>The name of the control at a screen point now, or null when none answers.</summary>
    public static string? NameAt(PixelPoint point)
    {
        try
        {
            return AutomationElement.FromPoint(new System.Windows.Point(point.X, point.Y)).Current.Name;
        }
        catch (Exception e) when (e is ElementNotAvailableException or COMException)
        {
            return null;
        }
    }

    /// <summary>Fetches the whole control tree under one element in a single request.</summary>
    private static void Add(Func<AutomationElement?> find, string source, List<RawUiElement> found)
    {
        var request = new CacheRequest { TreeScope = TreeScope.Subtree, AutomationElementMode = AutomationElementMode.None };
        foreach (var property in Properties) request.Add(property);
        try
        {
            if (find() is { } root) Walk(root.GetUpdatedCache(request), 0, source, found);
        }
        // The window may close, or its program stop answering, while it is read: it then adds nothing.
        catch (Exception e) when (e is ElementNotAvailableException or COMException)
        {
        }
    }

    private static void Walk(AutomationElement element, int depth, string source, List<RawUiElement> found)
    {
        var info = element.Cached;
        var r = info.BoundingRectangle;
        if (!r.IsEmpty)
            found.Add(new RawUiElement(info.ControlType?.ProgrammaticName.Replace("ControlType.", "") ?? "Custom",
                info.Name, info.AutomationId,
                new PixelRect((int)Math.Round(r.X), (int)Math.Round(r.Y), (int)Math.Round(r.Width), (int)Math.Round(r.Height)),
                info.IsOffscreen, info.IsEnabled, depth, source));
        foreach (AutomationElement child in element.CachedChildren)
            Walk(child, depth + 1, source, found);
    }
}
