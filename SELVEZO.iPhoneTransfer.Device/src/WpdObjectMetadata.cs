namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// What Windows Portable Devices will tell us about an object: its file name,
/// time stamp, size, MIME type and, for video/audio, dimensions and duration.
/// These let us pick a sensible filename even when the raw identifier is opaque.
/// </summary>
public sealed record WpdObjectMetadata(
    string ObjectId,
    string Name,
    long Size,
    DateTimeOffset Timestamp,
    Guid? ContentType = null,
    Guid? Format = null,
    string? MimeType = null,
    int? Width = null,
    int? Height = null,
    TimeSpan? Duration = null,
    string? PersistentUniqueId = null,
    string? ParentId = null,
    string? StorageId = null)
{
    /// <summary>
    /// Lower-cased so comparisons against ".heic" or ".mov" match whatever case the device reports;
    /// a name with no dot gives an empty string.
    /// </summary>
    public string Extension => Path.GetExtension(Name).ToLowerInvariant();
}
