/*
 * Three detection results: not found, partly present, or fully available.
 */
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Device;

public enum AppleWindowsStackState
{
    NotFound,
    Partial,
    Available,
}
