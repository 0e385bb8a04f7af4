using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using FensaRia.Core.Geometry;

namespace FensaRia.Windows;

/// <summary>A top-level window of another program as it stands on the desktop.</summary>
/// <param name="Occludes">Whether it hides what lies beneath it: a titled window that takes clicks.</param>
public sealed record DesktopWindow(nint Handle, string Title, string? Process, PixelRect Bounds, bool Occludes);

/// <summary>The other programs' windows: which one is in front, their titles and processes.</summary>
public static class DesktopWindows
{
    private const int DWMWA_CLOAKED = 14;

    public static nint Foreground() => GetForegroundWindow();

    /// <summary>True for this program's own windows (the character, its chat and its overlay).</summary>
    public static bool IsOwn(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var pid);
        return pid == Environment.ProcessId;
    }

    public static string Title(nint hwnd)
    {
        var text = new StringBuilder(GetWindowTextLength(hwnd) + 1);
        GetWindowText(hwnd, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>Visible, not minimised and not cloaked windows of other programs, front to back.</summary>
    public static IReadOnlyList<DesktopWindow> List()
    {
        var handles = new List<nint>();
        EnumWindows((hwnd, _) => { handles.Add(hwnd); return true; }, 0);
        return handles
            .Where(h => IsWindowVisible(h) && !IsIconic(h) && !IsCloaked(h) && !IsOwn(h))
            .Select(h =>
            {
                var title = Title(h);
                return new DesktopWindow(h, title, ProcessName(h), WindowInterop.GetBounds(h),
                    title.Length > 0 && (WindowInterop.GetWindowLong(h, WindowInterop.GWL_EXSTYLE) & WindowInterop.WS_EX_TRANSPARENT) == 0);
            })
            .ToList();
    }

    public static void Activate(nint hwnd) => SetForegroundWindow(hwnd);

    private static string? ProcessName(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var pid);
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        // The process may have ended since its window was listed.
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Cloaked windows (on another virtual desktop, or a suspended app) are not drawn.</summary>
    private static bool IsCloaked(nint hwnd) =>
        DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out var cloaked, sizeof(int)) == 0 && cloaked != 0;

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out int processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);
}
