/*
 * Immutable records carry the paths to the libimobiledevice tools, connected iPhone details, a
 * locally cached copy of the device music database with its WAL and SHM files, and music tracks
 * with their display text.
 */
using Microsoft.Win32;
using System.Text.Json;

namespace SELVEZO.iPhoneTransfer.Device;

public sealed record LibimobiledeviceTools(bool Available, string? IdeviceIdPath, string? IdeviceInfoPath, string? IdevicePairPath, string? AfcClientPath, string Diagnostic);
public sealed record IPhoneDeviceInfo(string Udid, string Name, string ProductType, string ProductVersion, bool PairingValidated, string PairingDiagnostic);

public sealed record MusicDatabaseSnapshot(
    string CacheDirectory,
    string DatabasePath,
    string? WalPath,
    string? ShmPath,
    string RemoteDatabasePath,
    DateTimeOffset CapturedAt);

public sealed record DeviceMusicTrack(
    string Id,
    string Title,
    string Artist,
    string Album,
    string AlbumArtist,
    string Genre,
    TimeSpan Duration,
    long SizeBytes,
    string Format,
    int? TrackNumber,
    int? Year,
    string DevicePath,
    bool PhysicalSourceConfirmed = false)
{
    /// <summary>
    /// Zero or negative durations give an empty string; from one hour the hour field is shown, so
    /// 75 minutes formats as 1:15:00 and 210 seconds as 3:30.
    /// </summary>
    public string DurationText => Duration > TimeSpan.Zero ? Duration.ToString(Duration.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss") : "";
    /// <summary>
    /// Sizes below 1 GiB show in MB, so 5,242,880 bytes gives 5 MB.
    /// </summary>
    public string SizeText => SizeBytes <= 0 ? "" : SizeBytes < 1_073_741_824 ? $"{SizeBytes / 1_048_576d:0.##} MB" : $"{SizeBytes / 1_073_741_824d:0.##} GB";
    public bool HasReadableSource => PhysicalSourceConfirmed && !string.IsNullOrWhiteSpace(DevicePath);
    public bool FileMissingOnDevice => !PhysicalSourceConfirmed && string.IsNullOrWhiteSpace(DevicePath);
    /// <summary>
    /// A path without confirmation, or confirmation without a path, gets the third text.
    /// </summary>
    public string SourceStateText => HasReadableSource ? "Có thể phát" : FileMissingOnDevice ? "Không còn file" : "Chưa thấy file";
}
