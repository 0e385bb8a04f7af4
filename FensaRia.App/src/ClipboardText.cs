using System.Runtime.InteropServices;
using System.Windows;

namespace FensaRia.App;

/// <summary>
/// Reads the clipboard without throwing: the shared clipboard can be held by other
/// processes, and a transient hold by any of them makes GetText throw for a moment.
/// </summary>
public static class ClipboardText
{
    /// <summary>
    /// Returns null both when the clipboard holds no text and when every attempt failed; 15
    /// attempts at 40 ms wait up to about 0.6 s, blocking the calling thread.
    /// </summary>
    public static string? TryGet(int attempts = 15)
    {
        for (var i = 0; i < attempts; i++)
        {
            try
            {
                return Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (Exception ex) when (ex is ExternalException or COMException)
            {
                Thread.Sleep(40);
            }
        }
        return null;
    }
}
