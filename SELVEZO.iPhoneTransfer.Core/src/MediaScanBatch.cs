/*
 * Immutable result of one media scan pass, with counts and status.
 */
namespace SELVEZO.iPhoneTransfer.Core;

public sealed record MediaScanBatch(
    IReadOnlyList<MediaItem> Items,
    int ScannedDirectories,
    int RecognizedCount,
    bool IsFromCache,
    bool IsComplete,
    string Status);
