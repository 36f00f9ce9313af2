namespace SELVEZO.iPhoneTransfer.Conversion;

/// <summary>
/// Finds ffmpeg: the bundled tools\ffmpeg folder beside the program first, then PATH.
/// </summary>
public sealed class FfmpegLocator
{
    /// <summary>
    /// Null when ffmpeg is in neither place.
    /// </summary>
    public string? Locate()
    {
        var name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var bundled = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg");
        // Release archives of ffmpeg keep the program in a bin subfolder, so both layouts count.
        var folders = new[] { bundled, Path.Combine(bundled, "bin") }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        foreach (var folder in folders)
        {
            try
            {
                var candidate = Path.Combine(folder, name);
                if (File.Exists(candidate)) return candidate;
            }
            catch { /* a malformed PATH entry is skipped */ }
        }
        return null;
    }
}
