/*
 * Given a library snapshot and one of its tracks, asynchronously yields a string, reporting
 * numeric progress.
 */
namespace SELVEZO.iPhoneTransfer.Device;

public interface IMusicPlaybackCache
{
    Task<string> PrepareAsync(DeviceMusicLibrarySnapshot snapshot, DeviceMusicTrack track, IProgress<double>? progress, CancellationToken ct);
}
