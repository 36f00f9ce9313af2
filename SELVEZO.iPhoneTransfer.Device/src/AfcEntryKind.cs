/*
 * Four values for an entry's kind: unknown, file, directory or other.
 */
namespace SELVEZO.iPhoneTransfer.Device;

public enum AfcEntryKind
{
    Unknown,
    File,
    Directory,
    Other,
}
