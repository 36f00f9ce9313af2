using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Uses Apple's native USB/MobileDevice services first, then falls back to the
/// legacy Windows Portable Devices provider for devices or drivers that AFC
/// does not expose. Streams still come from the actual USB device.
/// </summary>
public sealed class UsbIPhoneMediaSource : IProgressiveDeviceMediaSource, IDeviceMediaSource, IDeviceMediaDiagnostics, IDisposable
{
    private readonly IProgressiveDeviceMediaSource _afc;
    private readonly IDeviceMediaDiagnostics _afcDiagnostics;
    private readonly IProgressiveDeviceMediaSource _wpd;
    private readonly IDeviceMediaDiagnostics _wpdDiagnostics;
    private readonly Dictionary<string, string> _diagnostics = new(StringComparer.OrdinalIgnoreCase);
    private string? _lastWpdDeviceId;

    public UsbIPhoneMediaSource(AfcIPhoneMediaSource afc, WpdIPhoneMediaSource wpd)
        : this(afc, afc, wpd, wpd)
    {
    }

    internal UsbIPhoneMediaSource(IProgressiveDeviceMediaSource afc,
        IDeviceMediaDiagnostics afcDiagnostics,
        IProgressiveDeviceMediaSource wpd,
        IDeviceMediaDiagnostics wpdDiagnostics)
    {
        _afc = afc;
        _afcDiagnostics = afcDiagnostics;
        _wpd = wpd;
        _wpdDiagnostics = wpdDiagnostics;
    }

    public async Task<IReadOnlyList<ConnectedDevice>> GetConnectedDevicesAsync(CancellationToken ct)
    {
        IReadOnlyList<ConnectedDevice> afc = [];
        try { afc = await _afc.GetConnectedDevicesAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            // A quick AFC listing failure can fall back to WPD without
            // aborting the UI.
        }
        IReadOnlyList<ConnectedDevice> wpd = [];
        try { wpd = await _wpd.GetConnectedDevicesAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            // Report the paired USB device even when WPD is unavailable and
            // AFC still needs to read the camera files.
        }
        // Remembered so an AFC device can later fall back to, and copy through, the WPD device; only
        // while one phone is connected, since the WPD device of another phone must not be read.
        _lastWpdDeviceId = afc.Count <= 1 && wpd.Count == 1 ? wpd[0].DeviceId : null;
        // AFC results win whenever AFC sees any device; WPD devices appear only when AFC lists
        // none.
        return afc.Count > 0 ? afc : wpd;
    }

    public Task<IReadOnlyList<MediaItem>> GetMediaAsync(string deviceId, CancellationToken ct)
        => GetMediaProgressiveAsync(deviceId, false, null, ct);

    public async Task<IReadOnlyList<MediaItem>> GetMediaProgressiveAsync(string deviceId,
        bool deepRefresh,
        IProgress<MediaScanBatch>? progress,
        CancellationToken ct)
    {
        // Device ids not issued by AFC go straight to WPD with no fallback.
        if (!AfcIPhoneMediaSource.IsAfcDevice(deviceId))
            return await _wpd.GetMediaProgressiveAsync(deviceId, deepRefresh, progress, ct);
        _diagnostics.Remove(deviceId);
        try
        {
            var media = await _afc.GetMediaProgressiveAsync(deviceId, deepRefresh, progress, ct);
            _diagnostics[deviceId] = _afcDiagnostics.GetLastDiagnostic(deviceId);
            return media;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not IPhoneAccessException && _lastWpdDeviceId is not null)
        {
            var media = await _wpd.GetMediaProgressiveAsync(_lastWpdDeviceId, deepRefresh, progress, ct);
            // Stores the AFC error alongside the WPD diagnostic so the reported state shows why
            // the fallback ran.
            _diagnostics[deviceId] = $"AFC lỗi ({ex.Message}) • dùng Windows Portable Devices: {_wpdDiagnostics.GetLastDiagnostic(_lastWpdDeviceId)}";
            return media;
        }
    }

    /// <summary>
    /// Routes by item origin, not device: items scanned through the WPD fallback under an AFC id
    /// are copied via the remembered WPD device.
    /// </summary>
    public Task CopyToAsync(string deviceId, MediaItem item, Stream destination,
        IProgress<long>? bytesProgress, CancellationToken ct)
        => AfcIPhoneMediaSource.IsAfcItem(item)
            ? _afc.CopyToAsync(deviceId, item, destination, bytesProgress, ct)
            : _wpd.CopyToAsync(AfcIPhoneMediaSource.IsAfcDevice(deviceId) ? _lastWpdDeviceId ?? deviceId : deviceId,
                item, destination, bytesProgress, ct);

    /// <summary>
    /// A stored result from the last scan takes priority over asking the underlying source.
    /// </summary>
    public string GetLastDiagnostic(string deviceId) => _diagnostics.TryGetValue(deviceId, out var value)
        ? value : AfcIPhoneMediaSource.IsAfcDevice(deviceId)
        ? _afcDiagnostics.GetLastDiagnostic(deviceId) : _wpdDiagnostics.GetLastDiagnostic(deviceId);

    public void Dispose()
    {
        (_afc as IDisposable)?.Dispose();
        (_wpd as IDisposable)?.Dispose();
    }
}
