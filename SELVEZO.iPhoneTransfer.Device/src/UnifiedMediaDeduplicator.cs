/*
 * Keeps only photo, video, live photo and screenshot items and merges duplicates in two passes,
 * first by asset id and then by metadata. Each pass keeps the copy with the lowest
 * SourcePreference, and the result is ordered newest first.
 */
namespace SELVEZO.iPhoneTransfer.Device;

using SELVEZO.iPhoneTransfer.Core;

public static class UnifiedMediaDeduplicator
{
    public static IReadOnlyList<MediaItem> Merge(IEnumerable<MediaItem> input)
    {
        var media = input.Where(x => x.Kind is MediaKind.Photo or MediaKind.Video or MediaKind.LivePhoto or MediaKind.Screenshot).ToList();
        // First pass keeps one item per asset id, preferring the copy on the phone; items without an
        // id join the second pass as they are.
        return media
            .Where(x => !string.IsNullOrWhiteSpace(x.SourceAssetId))
            .GroupBy(x => x.SourceAssetId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(SourcePreference).First())
            .Concat(media.Where(x => string.IsNullOrWhiteSpace(x.SourceAssetId)))
            .ToList()
            .GroupBy(MetadataKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(SourcePreference).First())
            .OrderByDescending(x => x.CaptureTime)
            .ToArray();
    }

    /// <summary>
    /// Lower wins, so a USB copy (0) beats an iCloud placeholder (2). Unlisted kinds rank 9.
    /// </summary>
    public static int SourcePreference(MediaItem item) => item.SourceKind switch
    {
        MediaSourceKind.UsbLocal => 0,
        MediaSourceKind.ICloudLocal => 1,
        MediaSourceKind.ICloudPlaceholder => 2,
        _ => 9
    };

    private static string MetadataKey(MediaItem item)
    {
        // Whole UTC seconds: captures at 10:00:00.2 and 10:00:00.9 give the same key if kind, name
        // and size also match.
        var seconds = item.CaptureTime.ToUniversalTime().Ticks / TimeSpan.TicksPerSecond;
        return $"{item.Kind}|{Path.GetFileName(item.OriginalName).Trim().ToUpperInvariant()}|{seconds}|{item.FileSize}";
    }
}
