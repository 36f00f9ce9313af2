namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Result kinds that the UI maps to messages; Failed covers anything not listed.
/// </summary>
public enum DocumentsOutcome
{
    Ok,
    /// <summary>The remote path is already present.</summary>
    AlreadyExists,
    NotFound,
    AppNotAvailable,
    DeviceNotFound,
    DeviceLocked,
    Failed,
}
