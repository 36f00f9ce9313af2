/*
 * Builds the per-user data paths under the local application data folder, creates the folders on
 * demand, and clears old files out of the temp folder.
 */
namespace SELVEZO.iPhoneTransfer.Persistence;

/// <summary>
/// Per-user application data under %LOCALAPPDATA%\SELVEZO\iPhoneTransfer.
/// </summary>
public static class StoragePaths
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SELVEZO", "iPhoneTransfer");

    public static string SettingsFile => Path.Combine(Root, "settings.json");

    public static string HistoryDb => Path.Combine(Root, "history.db");

    public static string Logs => Path.Combine(Root, "logs");

    public static string Temp => Path.Combine(Root, "temp");

    public static void Ensure()
    {
        // CreateDirectory does nothing for a folder that already exists, so Ensure can be called
        // before every file access.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Temp);
    }

    public static void PurgeStaleTemp(TimeSpan olderThan)
    {
        if (!Directory.Exists(Temp))
        {
            return;
        }

        // With olderThan of one hour, a file last written more than an hour ago is deleted; newer
        // files stay.
        var cutoff = DateTime.UtcNow - olderThan;
        // Only files directly in Temp are checked; subfolders are left alone.
        foreach (var file in Directory.EnumerateFiles(Temp))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
            catch
            {
                // Best effort; a file still in use is left for the next purge.
            }
        }
    }
}
