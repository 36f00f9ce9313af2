/*
 * Records that describe one read of the device music library: a playlist holds track ids, a
 * capability report turns its status flags into a one-line summary, and a snapshot ties device
 * info, tracks, playlists and the capability report to a read time and a local database path. The
 * snapshot's BuildDiagnostics renders all of this, including the capability summary, as a
 * plain-text report.
 */
using System.Security.Cryptography;
using MediaDevices;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Refers to tracks by id rather than holding track objects.
/// </summary>
public sealed record DeviceMusicPlaylist(
    string Id,
    string Name,
    IReadOnlyList<string> TrackIds);

/// <summary>
/// Capability report for reading the device music library.
/// </summary>
public sealed record MusicReaderCapabilityReport(
    AppleWindowsStackState AppleStackState,
    bool FallbackToolsAvailable,
    bool DeviceDetected,
    bool PairingValidated,
    bool PhysicalStoreReadable,
    bool LibraryMetadataReadable,
    bool DatabaseHealthy,
    bool TrackSchemaSupported,
    bool PlaylistSchemaSupported,
    string? ErrorCode,
    IReadOnlyList<string> Tables,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Uses five of the flags. A false pairing or playlist flag shows "?" rather than "✗".
    /// </summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>
            {
                DeviceDetected ? "iPhone ✓" : "iPhone ✗",
                PairingValidated ? "Tin cậy ✓" : "Tin cậy ?",
                PhysicalStoreReadable ? "Thư mục nhạc ✓" : "Thư mục nhạc ✗",
                LibraryMetadataReadable ? "Thư viện ✓" : "Thư viện ✗",
                PlaylistSchemaSupported ? "Playlist ✓" : "Playlist ?"
            };
            return string.Join(" • ", parts);
        }
    }
}

/// <summary>
/// Immutable snapshot of the device music library.
/// </summary>
public sealed record DeviceMusicLibrarySnapshot(
    IPhoneDeviceInfo Device,
    IReadOnlyList<DeviceMusicTrack> Tracks,
    IReadOnlyList<DeviceMusicPlaylist> Playlists,
    MusicReaderCapabilityReport Capability,
    string LocalDatabasePath,
    DateTimeOffset ReadAt)
{
    /// <summary>
    /// The playable count includes only tracks with HasReadableSource, so it can be lower than the
    /// assembled count. A null error code prints as "none".
    /// </summary>
    public string BuildDiagnostics()
    {
        var lines = new List<string>
        {
            "SELVEZO Transfer for iPhone — Fast Reader + Player Diagnostics (READ ONLY)",
            $"Time: {ReadAt:O}",
            "Device: " + Device.Name,
            "Model: " + Device.ProductType,
            "iOS: " + Device.ProductVersion,
            "UDID: " + Device.Udid,
            $"Pairing validated: {Device.PairingValidated}",
            $"Tracks assembled: {Tracks.Count}",
            $"Playable physical sources: {Tracks.Count(x => x.HasReadableSource)}",
            $"Playlists: {Playlists.Count}",
            "Local DB copy: " + LocalDatabasePath,
            "Capability: " + Capability.Summary,
            "Error code: " + (Capability.ErrorCode ?? "none"),
            "Tables: " + string.Join(", ", Capability.Tables)
        };
        // Each note becomes its own line after the fixed ones, and an empty note list adds
        // nothing.
        lines.AddRange(Capability.Notes.Select(x => "Note: " + x));
        return string.Join(Environment.NewLine, lines);
    }
}
