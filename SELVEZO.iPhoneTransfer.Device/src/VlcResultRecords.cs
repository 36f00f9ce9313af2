using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Outcome of an actual upload: builds on <see cref="DocumentsOutcome"/> by separating what
/// was copied, what was already on the phone, what was copied under a new name, what
/// failed, and whether the user cancelled.
/// </summary>
public sealed record VlcUploadResult(
    int Copied,
    int AlreadyOnPhone,
    int Renamed,
    IReadOnlyList<string> CopiedLocalPaths,
    IReadOnlyList<string> AlreadyLocalPaths,
    IReadOnlyList<string> FailedLocalPaths,
    bool Cancelled,
    DocumentsOutcome? StoppedBy,
    string Folder,
    string Detail);

/// <summary>One song that VLC iOS is able to play.</summary>
public sealed record VlcSong(string Folder, string Name, long SizeBytes, string RemotePath);

/// <summary>Result of listing VLC iOS's playable library. <paramref name="Outcome"/> describes whether the listing succeeded.</summary>
public sealed record VlcListResult(
    DocumentsOutcome Outcome,
    IReadOnlyList<VlcSong> Songs,
    string Detail);
