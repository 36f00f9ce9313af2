/*
 * Immutable record of a remote file, its local copy and its download status.
 */
namespace SELVEZO.iPhoneTransfer.Device;

public sealed record LocalLibraryCandidate(
    string RemotePath,
    string LocalPath,
    bool IsSqlite,
    bool Downloaded,
    string Diagnostic);
