namespace SELVEZO.iPhoneTransfer.Device;

public interface IIPhoneMusicLibraryService
{
    /// <exception cref="OperationCanceledException">
    /// Thrown when <paramref name="ct"/> is canceled.
    /// </exception>
    Task<DeviceMusicLibrarySnapshot> ReadAsync(CancellationToken ct, IProgress<string>? progress = null);

    /// <exception cref="OperationCanceledException">See <see cref="ReadAsync(CancellationToken, IProgress{string})"/>.</exception>
    Task<DeviceMusicLibrarySnapshot> RefreshAsync(CancellationToken ct, IProgress<string>? progress = null);
}
