/*
 * Immutable records for a VLC check result, upload items and upload progress.
 */
namespace SELVEZO.iPhoneTransfer.Device;

public sealed record VlcCheckResult(VlcCheckState State, string Detail);
public sealed record VlcUploadItem(string LocalPath, string RemoteName);
public sealed record VlcUploadProgress(int Index, int Total, string Name);
