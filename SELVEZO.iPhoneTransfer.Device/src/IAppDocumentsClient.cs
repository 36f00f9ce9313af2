namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Reads and changes an app's Files-visible Documents folder on the device.
/// Every method returns a DocumentsCommandResult whose Outcome the UI maps to
/// a friendly message.
/// </summary>
public interface IAppDocumentsClient
{
    /// <summary>
    /// All methods take the device UDID and the app's bundle identifier; remote paths are relative
    /// to that app's Documents folder. Failures are reported through Outcome.
    /// </summary>
    Task<DocumentsCommandResult> ListAsync(string udid, string bundleId, string remoteDir, CancellationToken ct);

    Task<DocumentsCommandResult> MakeDirectoryAsync(string udid, string bundleId, string remoteDir, CancellationToken ct);

    /// <summary>
    /// localFile is a PC path; remotePath is the destination on the device.
    /// </summary>
    Task<DocumentsCommandResult> PutAsync(string udid, string bundleId, string localFile, string remotePath, CancellationToken ct);

    Task<DocumentsCommandResult> RenameAsync(string udid, string bundleId, string fromPath, string toPath, CancellationToken ct);

    Task<DocumentsCommandResult> RemoveAsync(string udid, string bundleId, string remotePath, CancellationToken ct);
}
