/*
 * Immutable description of a connected device; manufacturer and model may be absent.
 */
namespace SELVEZO.iPhoneTransfer.Core;

public sealed record ConnectedDevice(
    string DeviceId,
    string DisplayName,
    string ConnectionType,
    TrustState TrustState,
    string? Manufacturer = null,
    string? Model = null);
