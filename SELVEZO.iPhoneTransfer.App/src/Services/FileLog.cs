/*
 * Appends timestamped lines, plus any exception text, to a per-day log file in the logs folder;
 * one lock serialises writers, and a failed write is silently dropped.
 */
using SELVEZO.iPhoneTransfer.Persistence;

namespace SELVEZO.iPhoneTransfer.App.Services;

public static class FileLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// The date is read on every access, so entries written after midnight go to a new file.
    /// </summary>
    public static string CurrentLogPath
    { get { StoragePaths.Ensure(); return Path.Combine(StoragePaths.Logs, $"SELVEZO_iPhoneTransfer_{DateTime.Now:yyyyMMdd}.log"); } }

    public static void Write(string message, Exception? ex = null)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(CurrentLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}{(ex is null ? "" : ex + Environment.NewLine)}", System.Text.Encoding.UTF8);
        }
        catch { }
    }
}
