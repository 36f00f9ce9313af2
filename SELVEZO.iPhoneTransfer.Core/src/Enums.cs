namespace SELVEZO.iPhoneTransfer.Core;

/// <summary>Phân loại nội dung media.</summary>
public enum MediaKind
{
    /// <summary>
    /// Sorting ranks kinds by name, not by numeric value, so appending members keeps existing
    /// ranks.
    /// </summary>
    Photo,
    Video,
    LivePhoto,
    Other,
    Audio,
    Thumbnail,
    Screenshot,
}

/// <summary>Nguồn vật lý media.</summary>
public enum MediaSourceKind
{
    UsbLocal,
    ICloudLocal,
    /// <summary>
    /// Metadata only; content must be fetched from iCloud before copying.
    /// </summary>
    ICloudPlaceholder,
}

/// <summary>Trạng thái iCloud của một media item.</summary>
public enum CloudAvailability
{
    /// <summary>Không liên quan iCloud (file đã có sẵn trên USB).</summary>
    None,
    /// <summary>Đã tải về máy Windows.</summary>
    Local,
    /// <summary>Mới thấy metadata, nội dung vẫn nằm trên iCloud.</summary>
    Placeholder,
    /// <summary>Đang lấy gốc từ iCloud.</summary>
    Hydrating,
    /// <summary>Lỗi tải hoặc lỗi đồng bộ iCloud.</summary>
    Failed,
}

/// <summary>Trạng thái của một tác vụ chuyển file.</summary>
public enum TransferState
{
    /// <summary>
    /// Completed, Failed and Cancelled are end states; Paused may resume.
    /// </summary>
    Queued,
    Preparing,
    Copying,
    Converting,
    Verifying,
    Completed,
    Failed,
    Cancelled,
    Paused,
}

/// <summary>Trạng thái tin cậy trên Windows.</summary>
public enum TrustState
{
    Unknown,
    Trusted,
    Locked,
    NotTrusted,
    Unavailable,
}

/// <summary>Lựa chọn khi có dữ liệu iCloud chưa tải hết.</summary>
public enum CloudHydrationDecision
{
    /// <summary>
    /// Values mirror the choices offered when cloud placeholders exist.
    /// </summary>
    DownloadAndContinue,
    SkipCloud,
    Cancel,
}
