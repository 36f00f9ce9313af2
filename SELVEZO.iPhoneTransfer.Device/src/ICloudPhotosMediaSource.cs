using SELVEZO.iPhoneTransfer.Core;
using System.IO;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// An iPhone Photos library as seen by iCloud for Windows: a tree of ordinary
/// Windows files under a root folder.
/// </summary>
public interface ICloudPhotosMediaSource : ICloudHydrationController
{
    bool IsAvailable { get; }
    string RootPath { get; }

    /// <summary>
    /// Why the library could not be found, when <see cref="IsAvailable"/> is
    /// false.
    /// </summary>
    string LastDiagnostic { get; }

    /// <summary>
    /// Progress reports batches as the scan runs; the returned list holds every item found.
    /// </summary>
    Task<IReadOnlyList<MediaItem>> EnumerateAsync(IProgress<MediaScanBatch>? progress, CancellationToken ct);

    /// <summary>
    /// The caller owns and disposes the destination stream; bytesProgress reports byte counts as
    /// the copy runs.
    /// </summary>
    Task CopyToAsync(MediaItem item, Stream destination, IProgress<long>? bytesProgress, CancellationToken ct);
}
