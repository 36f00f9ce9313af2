/*
 * Declares an enum with five named states.
 */
namespace SELVEZO.iPhoneTransfer.Device;

public enum VlcCheckState
{
    /// <summary>
    /// Value 0, so default(VlcCheckState) reads as Ready.
    /// </summary>
    Ready,
    AppMissing,
    DeviceNotFound,
    DeviceLocked,
    Failed
}
