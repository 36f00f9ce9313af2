/*
 * Combines a USB device source and an iCloud Photos source behind one set of media, diagnostics
 * and hydration interfaces. A scan starts the iCloud enumeration, then awaits the USB scan on the
 * same call. Both feed callbacks that update per-source lists under one lock and pass batches on
 * to the caller marked incomplete. When both finish, the results are merged, Live Photos are
 * grouped, and a combined diagnostic is cached per device id. Copies go to one backend, chosen by
 * the item's source kind or object-id prefix.
 */
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>Lớp tích hợp cấp cao, không bắt người gọi phải hiểu từng backend.</summary>
public sealed class HybridIPhoneMediaSource : IProgressiveDeviceMediaSource, IDeviceMediaDiagnostics, ICloudHydrationController, IDisposable
{
    private readonly IProgressiveDeviceMediaSource _usb;
    private readonly IDeviceMediaDiagnostics _usbDiagnostics;
    private readonly ICloudPhotosMediaSource _icloud;
    /// <summary>
    /// Keyed by device id, case-insensitive, and written only when a progressive scan finishes;
    /// until then GetLastDiagnostic falls back to the USB backend.
    /// </summary>
    private readonly Dictionary<string, string> _diagnostics = new(StringComparer.OrdinalIgnoreCase);

    public HybridIPhoneMediaSource(WpdIPhoneMediaSource usb, ICloudPhotosMediaSource icloud)
        : this(usb, usb, icloud) { }

    public HybridIPhoneMediaSource(UsbIPhoneMediaSource usb, ICloudPhotosMediaSource icloud)
        : this(usb, usb, icloud) { }

    /// <summary>
    /// Lets the scanning role and the diagnostics role of the USB side be different objects; the
    /// public constructors pass the same instance for both.
    /// </summary>
    internal HybridIPhoneMediaSource(IProgressiveDeviceMediaSource usb, IDeviceMediaDiagnostics usbDiagnostics, ICloudPhotosMediaSource icloud)
    {
        _usb = usb;
        _usbDiagnostics = usbDiagnostics;
        _icloud = icloud;
    }

    public bool HydrationAllowedForSession => _icloud.HydrationAllowedForSession;

    public int CountCloudPlaceholders(IEnumerable<MediaItem> items)
        => _icloud.CountCloudPlaceholders(items);

    public void AllowHydrationForSession() => _icloud.AllowHydrationForSession();

    public void ResetHydrationConsent() => _icloud.ResetHydrationConsent();

    public Task<IReadOnlyList<ConnectedDevice>> GetConnectedDevicesAsync(CancellationToken ct)
        => _usb.GetConnectedDevicesAsync(ct);

    /// <summary>
    /// A shallow scan with no progress reporting, but it still runs and merges both sources.
    /// </summary>
    public Task<IReadOnlyList<MediaItem>> GetMediaAsync(string deviceId, CancellationToken ct)
        => GetMediaProgressiveAsync(deviceId, deepRefresh: false, progress: null, ct);

    public async Task<IReadOnlyList<MediaItem>> GetMediaProgressiveAsync(string deviceId, bool deepRefresh, IProgress<MediaScanBatch>? progress, CancellationToken ct)
    {
        // USB và iCloud Photos chạy song song, tiến độ của mỗi nguồn được giữ riêng.
        var usbItems = new List<MediaItem>();
        var cloudItems = new List<MediaItem>();
        // One lock for both callbacks, so reports from the two concurrently running sources reach
        // the caller's progress one at a time.
        var coordinationGate = new object();

        var usbProgress = new InlineProgress<MediaScanBatch>(batch =>
        {
            lock (coordinationGate)
            {
                // A complete batch replaces that source's list outright; partial batches are
                // merged into it by StableId.
                if (batch.IsComplete)
                {
                    usbItems.Clear();
                    usbItems.AddRange(batch.Items);
                }
                else Upsert(usbItems, batch.Items);
                // IsComplete is forced to false so the caller sees completion only from the merged
                // report at the end.
                progress?.Report(batch with { Status = "USB • " + batch.Status, IsComplete = false });
            }
        });

        var cloudProgress = new InlineProgress<MediaScanBatch>(batch =>
        {
            lock (coordinationGate)
            {
                if (batch.IsComplete)
                {
                    cloudItems.Clear();
                    cloudItems.AddRange(batch.Items);
                }
                else Upsert(cloudItems, batch.Items);
                progress?.Report(batch with { IsComplete = false });
            }
        });

        // A linked source lets the USB failure path cancel iCloud alone while still following the
        // caller's token.
        using var cloudCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Started before the USB await, so the two scans overlap.
        var cloudTask = _icloud.EnumerateAsync(cloudProgress, cloudCts.Token);
        IReadOnlyList<MediaItem> usbFinal;
        try
        {
            usbFinal = await _usb.GetMediaProgressiveAsync(deviceId, deepRefresh, usbProgress, ct);
        }
        catch
        {
            // If USB fails, the iCloud task is cancelled and awaited so it does not run on
            // unobserved; its own error is swallowed and the USB error is rethrown.
            cloudCts.Cancel();
            try { await cloudTask; } catch { }
            throw;
        }

        string? cloudError = null;
        IReadOnlyList<MediaItem> cloudFinal;
        // Cancellation is rethrown only when the caller's own token fired; any other iCloud
        // failure leaves a USB-only result plus an error note.
        try { cloudFinal = await cloudTask; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Lỗi riêng iCloud không làm mất USB đã quét xong; người dùng vẫn có dữ liệu máy.
            cloudFinal = Array.Empty<MediaItem>();
            cloudError = $"iCloud Photos: không quét được ({ex.Message}) • chỉ hiển thị kết quả USB";
        }

        var final = UnifiedMediaDeduplicator.Merge(usbFinal.Concat(cloudFinal));
        // Ghép Live Photo ảnh + movie sau khi gộp hai nguồn.
        final = MediaClassifier.GroupLivePhotos(final);
        var usbDiagnostic = _usbDiagnostics.GetLastDiagnostic(deviceId);
        // Joined as "USB text | iCloud text", with the iCloud part replaced by the error note when
        // iCloud failed.
        var diagnostic = usbDiagnostic + " | " + (cloudError is null ? _icloud.LastDiagnostic : cloudError);
        _diagnostics[deviceId] = diagnostic;
        progress?.Report(new MediaScanBatch(
            final,
            0,
            final.Count,
            false,
            true,
            $"{final.Count(x => x.Kind is MediaKind.Photo or MediaKind.LivePhoto):N0} ảnh • {final.Count(x => x.Kind == MediaKind.Video):N0} video • iCloud {final.Count(x => x.SourceKind is MediaSourceKind.ICloudLocal or MediaSourceKind.ICloudPlaceholder):N0} • hoàn tất"));
        return final;
    }

    public Task CopyToAsync(string deviceId, MediaItem item, Stream destination, IProgress<long>? bytesProgress, CancellationToken ct)
    {
        // An item counts as iCloud by its source kind, or by a case-insensitive object-id prefix
        // match; a null SourceObjectId with a non-iCloud kind goes to USB.
        var isCloud = item.SourceKind is MediaSourceKind.ICloudLocal or MediaSourceKind.ICloudPlaceholder
            || (item.SourceObjectId?.StartsWith(WindowsICloudPhotosMediaSource.ObjectPrefix, StringComparison.OrdinalIgnoreCase) ?? false);
        return isCloud ? _icloud.CopyToAsync(item, destination, bytesProgress, ct) : _usb.CopyToAsync(deviceId, item, destination, bytesProgress, ct);
    }

    public string GetLastDiagnostic(string deviceId) => _diagnostics.TryGetValue(deviceId, out var value)
        ? value
        : _usbDiagnostics.GetLastDiagnostic(deviceId);

    /// <summary>
    /// Only the USB backend is disposed, and only if it implements IDisposable; the iCloud source
    /// is not disposed here.
    /// </summary>
    public void Dispose() => (_usb as IDisposable)?.Dispose();

    private static void Upsert(List<MediaItem> target, IReadOnlyList<MediaItem> incoming)
    {
        // Later items replace earlier ones with the same StableId: A,B plus incoming B',C gives
        // A,B',C.
        var index = target.ToDictionary(x => x.StableId, StringComparer.OrdinalIgnoreCase);
        foreach (var item in incoming) index[item.StableId] = item;
        target.Clear();
        target.AddRange(index.Values);
    }

    // Không dùng Progress<T>; callback được gọi ngay trên luồng báo tiến độ.
    private sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
    {
        /// <summary>
        /// Runs the handler synchronously on the reporting thread, whereas Progress&lt;T&gt; posts
        /// to a captured context; the lock in the handlers is what serializes them.
        /// </summary>
        public void Report(T value) => handler(value);
    }
}
