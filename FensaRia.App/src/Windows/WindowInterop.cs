using System.Runtime.InteropServices;
using FensaRia.Core.Geometry;

namespace FensaRia.Windows;

/// <summary>
/// The user32 calls the app's own windows need: styles that keep them out of the taskbar,
/// clicks and screen capture, and their bounds in physical pixels.
/// </summary>
public static class WindowInterop
{
    internal const int GWL_EXSTYLE = -20;
    internal const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_APPWINDOW = 0x40000;
    private const int WS_EX_LAYERED = 0x80000;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    private const uint SWP_NOSIZE = 0x1, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
    private const int SM_CXDRAG = 68, SM_CYDRAG = 69;

    /// <summary>Keeps the window off the taskbar; a tool window is also left out of Alt+Tab.</summary>
    public static void MakeToolWindow(nint hwnd, bool hideFromTaskSwitcher)
    {
        int style = GetWindowLong(hwnd, GWL_EXSTYLE) & ~WS_EX_APPWINDOW;
        if (hideFromTaskSwitcher) style |= WS_EX_TOOLWINDOW;
        SetWindowLong(hwnd, GWL_EXSTYLE, style);
    }

    /// <summary>Lets every click pass through to the window below.</summary>
    public static void MakeClickThrough(nint hwnd) =>
        SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED);

    /// <summary>Leaves the window out of screenshots, so the app never sees itself.</summary>
    public static void ExcludeFromCapture(nint hwnd) => SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);

    public static PixelRect GetBounds(nint hwnd) =>
        GetWindowRect(hwnd, out var r) ? PixelRect.FromLTRB(r.Left, r.Top, r.Right, r.Bottom) : default;

    public static void SetBounds(nint hwnd, PixelRect bounds) =>
        SetWindowPos(hwnd, 0, bounds.X, bounds.Y, bounds.Width, bounds.Height, SWP_NOZORDER | SWP_NOACTIVATE);

    public static void MoveTo(nint hwnd, PixelPoint position) =>
        SetWindowPos(hwnd, 0, position.X, position.Y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);

    public static PixelPoint GetCursorPosition() =>
        GetCursorPos(out var p) ? new PixelPoint(p.X, p.Y) : default;

    /// <summary>How far the mouse may move with the button down before it counts as a drag.</summary>
    public static PixelSize DragThreshold() => new(GetSystemMetrics(SM_CXDRAG), GetSystemMetrics(SM_CYDRAG));

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DestroyIcon(IntPtr hIcon);

    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    internal static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
