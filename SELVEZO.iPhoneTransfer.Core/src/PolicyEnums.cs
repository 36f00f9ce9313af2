namespace SELVEZO.iPhoneTransfer.Core;

/// <summary>
/// Chính sách xử lý trùng tên.
/// </summary>
public enum ConflictPolicy
{
    /// <summary>Bỏ qua – không chép file trùng.</summary>
    Skip,
    /// <summary>Thay thế file cũ.</summary>
    Replace,
    /// <summary>Giữ cả hai.</summary>
    KeepBoth,
    /// <summary>Hỏi từng lần.</summary>
    Ask,
    Cancel,
}

/// <summary>
/// Hồ sơ quy đổi.
/// </summary>
public enum ConversionProfile
{
    /// <summary>
    /// Jpeg and Png apply to photos, the Mp4 profiles to video and Mp3Compatible to audio.
    /// </summary>
    KeepOriginal,
    Jpeg,
    Png,
    /// <summary>MP4 tương thích tối đa.</summary>
    Mp4Compatible,
    /// <summary>MP4 dung lượng nhỏ hơn.</summary>
    Mp4Smaller,
    Mp3Compatible,
    Mp4LiveMotion,
}
