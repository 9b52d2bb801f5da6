namespace WorkSkin.Windows;

internal static class Log
{
    private static readonly object Sync = new();

    /// <summary>
    /// Appends a timestamped line to the log under DataRoot, then queues an error report. Logging
    /// never throws into the caller.
    /// </summary>
    public static void Error(string message, Exception? error = null)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(AppPaths.DataRoot);
                File.AppendAllText(Path.Combine(AppPaths.DataRoot, "workSkin.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} ERROR {message}{(error is null ? "" : Environment.NewLine + error)}{Environment.NewLine}");
            }
        }
        catch
        {
        }
        ClientErrorReporter.ReportException(message, error);
    }
}
