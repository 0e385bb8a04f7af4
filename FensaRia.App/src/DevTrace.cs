namespace FensaRia.App;

/// <summary>
/// Writes small lifecycle markers to a diagnostic file when one is named — nothing
/// is written otherwise.
/// </summary>
public static class DevTrace
{
    /// <summary>
    /// Null disables tracing; set it to a writable path to turn it on.
    /// </summary>
    public static string? File { get; set; }

    public static void Write(string line)
    {
        if (File is null)
            return;
        try
        {
            // Each call opens and appends to the file, so lines from one run accumulate across
            // runs.
            System.IO.File.AppendAllText(File, $"[{DateTime.Now:HH:mm:ss.fff}] {line}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
