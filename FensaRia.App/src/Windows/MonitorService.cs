/*
 * Lists the monitors through user32 and shcore P/Invoke calls and returns each as a MonitorInfo
 * holding physical bounds, work area and effective DPI. EnumDisplayMonitors calls the lambda once
 * per monitor before GetMonitors returns, and every call adds to the same local list. The primary
 * monitor goes to index 0 and the rest keep their enumeration order.
 */
using System.Runtime.InteropServices;
using FensaRia.Core.Geometry;

namespace FensaRia.Windows;

/// <summary>The monitors as Windows reports them to a per-monitor DPI aware process.</summary>
public static class MonitorService
{
    /// <summary>
    /// Bit in MONITORINFO.Flags that marks the primary monitor.
    /// </summary>
    private const uint MONITORINFOF_PRIMARY = 1;
    /// <summary>
    /// Selects the effective DPI, which includes the user's scaling setting, when passed to
    /// GetDpiForMonitor.
    /// </summary>
    private const int MDT_EFFECTIVE_DPI = 0;

    /// <summary>Bounds, work area and effective DPI of every monitor, the primary first.</summary>
    public static IReadOnlyList<MonitorInfo> GetMonitors()
    {
        var monitors = new List<MonitorInfo>();
        // Returning true from the callback continues the enumeration. A monitor whose info can't
        // be read still returns true, so it is skipped without ending the loop.
        EnumDisplayMonitors(0, 0, (handle, _, _, _) =>
        {
            // GetMonitorInfo requires Size to hold the struct's size before the call.
            var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(handle, ref info)) return true;
            // 96 (100%) when the effective DPI can't be read.
            uint dpi = GetDpiForMonitor(handle, MDT_EFFECTIVE_DPI, out var x, out _) == 0 ? x : 96;
            var monitor = new MonitorInfo(Rect(info.Monitor), Rect(info.Work), (int)dpi);
            // Inserting the primary at the front is what guarantees the "primary first" order,
            // whatever position Windows enumerates it in.
            if ((info.Flags & MONITORINFOF_PRIMARY) != 0) monitors.Insert(0, monitor);
            else monitors.Add(monitor);
            return true;
        }, 0);
        return monitors;
    }

    private static PixelRect Rect(WindowInterop.RECT r) => PixelRect.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);

    /// <summary>
    /// Sequential layout keeps the field order the native MONITORINFO expects: size, monitor rect,
    /// work rect, flags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int Size;
        public WindowInterop.RECT Monitor;
        public WindowInterop.RECT Work;
        public uint Flags;
    }

    /// <summary>
    /// Matches the native callback shape: monitor handle, device context, clip rect and user data,
    /// all pointer-sized.
    /// </summary>
    private delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
}
