/*
 * Lists the three audio preparation choices; no behaviour is attached to them here.
 */
namespace SELVEZO.iPhoneTransfer.Conversion;

public enum AudioPreparationProfile
{
    KeepOriginal,
    AlacLossless,
    Aac256
}
