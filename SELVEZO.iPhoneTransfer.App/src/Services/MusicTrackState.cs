/*
 * Enumerates four track states: Pending, Preparing, Ready and Failed.
 */
namespace SELVEZO.iPhoneTransfer.App.Services;

public enum MusicTrackState
{
    Pending,
    Preparing,
    Ready,
    Failed
}
