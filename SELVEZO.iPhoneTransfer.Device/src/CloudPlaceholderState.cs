namespace SELVEZO.iPhoneTransfer.Device;

// Trạng thái Cloud Files của một file iCloud Photos, dùng trước khi cho phép tải hàng loạt.
public sealed record CloudPlaceholderState(
    bool IsPlaceholder,
    bool IsPartial,
    bool IsPartiallyOnDisk,
    bool IsInSync,
    bool NeedsHydration,
    string Diagnostic);
