namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Minimal file-system view over AFC: directory listing and file info.
/// </summary>
internal interface IAfcFileSystem
{
    /// <summary>
    /// Paths are device-side AFC paths, not Windows paths.
    /// </summary>
    IReadOnlyList<string> ReadDirectory(string path, CancellationToken ct);
    AfcFileInfo? GetFileInfo(string path, CancellationToken ct);
}
