/*
 * Asynchronously builds an IPhoneDeviceInfo from the given LibimobiledeviceTools, with
 * cancellation.
 */
namespace SELVEZO.iPhoneTransfer.Device;

public interface IIPhoneDeviceProbe
{
    Task<IPhoneDeviceInfo> ProbeAsync(LibimobiledeviceTools tools, CancellationToken ct);
}
