namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Finds out whether a cloud file is only a placeholder and pulls it down.
/// </summary>
public interface ICloudPlaceholderService
{
    /// <summary>
    /// Only inspects the file's state; it does not download anything.
    /// </summary>
    CloudPlaceholderState Inspect(string path);

    /// <summary>
    /// Ensures the file is locally present.
    /// </summary>
    Task HydrateAsync(string path, CancellationToken ct);
}
