/*
 * Enumerates five connection states, from Ready through NotTrusted, for reporting.
 */
namespace SELVEZO.iPhoneTransfer.App.Services;

public enum IPhoneConnectionState
{
    Ready,
    ToolsMissing,
    NoUsbDriver,
    NotFound,
    NotTrusted
}
