using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable CS1591
namespace SELVEZO.iPhoneTransfer.Core;

/// <summary>
/// Hộp thoại hỏi người dùng khi file trùng tên, trả về <see cref="ConflictAnswer"/>.
/// </summary>
public interface IConflictPrompt
{
    /// <summary>
    /// Called only under the Ask policy; the answer decides the conflict for that file.
    /// </summary>
    Task<ConflictAnswer> AskAsync(ConflictQuestion question, CancellationToken ct);
}

/// <summary>Hợp đồng kết nối thiết bị Apple.</summary>
public interface IDeviceMediaSource
{
    Task<IReadOnlyList<ConnectedDevice>> GetConnectedDevicesAsync(CancellationToken ct);
    Task<IReadOnlyList<MediaItem>> GetMediaAsync(string deviceId, CancellationToken ct);
    /// <summary>
    /// Writes into the caller's stream; the caller owns and disposes it. Progress reports bytes.
    /// </summary>
    Task CopyToAsync(string deviceId, MediaItem item, Stream destination, IProgress<long>? bytesProgress = null, CancellationToken cancellationToken = default);
}

/// <summary>Mở rộng tùy chọn: quét tăng dần và quét sâu.</summary>
public interface IProgressiveDeviceMediaSource : IDeviceMediaSource
{
    /// <summary>
    /// Batches arrive through progress while scanning; deepRefresh requests a full rescan instead
    /// of a quick pass.
    /// </summary>
    Task<IReadOnlyList<MediaItem>> GetMediaProgressiveAsync(string deviceId, bool deepRefresh, IProgress<MediaScanBatch>? progress, CancellationToken ct);
}

/// <summary>Chẩn đoán lần truy cập thiết bị gần nhất.</summary>
public interface IDeviceMediaDiagnostics
{
    /// <summary>
    /// Null when the device has no recorded diagnostic.
    /// </summary>
    string? GetLastDiagnostic(string deviceId);
}

/// <summary>Quy đổi media.</summary>
public interface IConversionService
{
    /// <summary>
    /// Check before converting; false means no converter is available.
    /// </summary>
    bool IsAvailable { get; }
    /// <summary>
    /// jpegQuality applies only to the Jpeg profile; progress is a fraction.
    /// </summary>
    Task ConvertAsync(string sourcePath, string destinationPath, ConversionProfile profile, int jpegQuality, bool preferHardware, IProgress<double>? progress, CancellationToken ct);

    /// <summary>
    /// Uses the converter's current JPEG quality and hardware encoding settings.
    /// </summary>
    Task ConvertAsync(ConversionRequest request, CancellationToken ct);
}

/// <summary>Lịch sử tải.</summary>
public interface IImportHistoryRepository
{
    /// <summary>
    /// Must run before the other methods so storage exists.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ImportRecord>> GetForDeviceAsync(string deviceId, CancellationToken ct = default);
    Task<IReadOnlyList<ImportRecord>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(ImportRecord record, CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
}

/// <summary>Quản lý sự đồng ý tải dữ liệu iCloud trong phiên.</summary>
public interface ICloudHydrationController
{
    /// <summary>
    /// Consent lasts for the session until ResetHydrationConsent is called.
    /// </summary>
    bool HydrationAllowedForSession { get; }
    /// <summary>
    /// Counts items still on iCloud so the user can be asked before hydrating them.
    /// </summary>
    int CountCloudPlaceholders(IEnumerable<MediaItem> items);
    void AllowHydrationForSession();
    void ResetHydrationConsent();
}

/// <summary>Lưu và nạp cài đặt.</summary>
public interface ISettingsStore
{
    Task<AppSettings> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(AppSettings settings, CancellationToken ct = default);
}
#pragma warning restore CS1591
