/*
 * Immutable record of one device audio file: path, name, size and format.
 */
namespace SELVEZO.iPhoneTransfer.Device;

public sealed record PhysicalMusicObject(
    string DevicePath,
    string Name,
    long SizeBytes,
    string Format);
