/*
 * Immutable record of one exported media item, from its source identity to its destination and
 * format.
 */
namespace SELVEZO.iPhoneTransfer.Core;

public sealed record ImportRecord(
    string DeviceId,
    string MediaStableId,
    string OriginalName,
    long FileSize,
    DateTimeOffset CaptureTime,
    string DestinationPath,
    string ExportFormat,
    DateTimeOffset ExportedAt,
    string? OptionalHash = null);
