/*
 * Holds the main window's state and carries out its commands through injected services: listing
 * devices, scanning, sorting, queuing imports, copy and paste, settings and history. Scans feed a
 * ProgressiveMediaInventory that updates items by StableId, and the sorted Media list is rebuilt
 * from it. An import filters the items, queues one job per item and records that job set with its
 * folder. Each job update from the transfer service adds jobs not yet in Jobs and checks whether a
 * recorded import has fully ended, which raises ImportFinished. Property and collection changes go
 * through Ui, which runs them on the captured context.
 */
using System.Collections.ObjectModel;
using SELVEZO.iPhoneTransfer.App.Services;
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Core.Services;
using SELVEZO.iPhoneTransfer.Device;
using SELVEZO.iPhoneTransfer.Transfer;

namespace SELVEZO.iPhoneTransfer.App.ViewModels;

/// <summary>
/// The main window's state and jobs: devices, scan, sort, import, queue, clipboard, settings and
/// history. It holds no WPF type; updates from other threads go through the SynchronizationContext
/// captured when it is made.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly IDeviceMediaSource _source;
    private readonly IImportHistoryRepository _history;
    private readonly ISettingsStore _settingsStore;
    private readonly ITransferService _transfer;
    private readonly TransferClipboard _clipboard;
    /// <summary>
    /// Captured at construction, so Ui posts to the context of the thread that created this object;
    /// when it is null, Ui runs actions inline under _gate.
    /// </summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private readonly object _gate = new();
    /// <summary>
    /// Each queued import's jobs with their destination folder, kept until all of those jobs end;
    /// guarded by its own lock.
    /// </summary>
    private readonly List<(TransferJob[] Jobs, string Folder)> _imports = new();
    /// <summary>
    /// All scanned items; replaced by a new scan or by a complete batch. Media holds the sorted
    /// view of it.
    /// </summary>
    private ProgressiveMediaInventory _all = new();
    private ConnectedDevice? _selectedDevice;
    private string _sortMode = "newest";
    private string _status = "Cắm iPhone rồi bấm Làm mới.";
    private string _diagnostic = "";
    private string? _chosenDestination;
    private bool _isScanning;

    public MainViewModel(IDeviceMediaSource source, IImportHistoryRepository history, ISettingsStore settingsStore, ITransferService transfer, TransferClipboard clipboard)
    {
        _source = source;
        _history = history;
        _settingsStore = settingsStore;
        _transfer = transfer;
        _clipboard = clipboard;
        // A job seen for the first time is added to Jobs; every update checks the pending imports
        // again, because it may be the last job of one to end.
        _transfer.JobUpdated += (_, job) => Ui(() =>
        {
            if (!Jobs.Contains(job)) Jobs.Add(job);
            CheckImports();
        });
    }

    /// <summary>Raised with the destination folder once every job of one import has ended.</summary>
    public event EventHandler<string>? ImportFinished;

    public AppSettings Settings { get; } = new();
    public ObservableCollection<ConnectedDevice> Devices { get; } = new();
    public ObservableCollection<MediaItem> Media { get; } = new();
    public ObservableCollection<TransferJob> Jobs { get; } = new();

    public ConnectedDevice? SelectedDevice
    {
        get => _selectedDevice;
        // DeviceMessage depends on the selection, so its change is raised too.
        set { if (Set(ref _selectedDevice, value)) Raise(nameof(DeviceMessage)); }
    }

    /// <summary>What the user must do on the phone before it can be read; empty when trusted or unknown.</summary>
    public string DeviceMessage => SelectedDevice is { TrustState: not (TrustState.Trusted or TrustState.Unknown) } d
        ? AfcIPhoneMediaSource.AccessMessage(d.TrustState, d.DisplayName, d.Model)
        : "";

    /// <summary>A MediaOrdering mode: newest, kind, format, photos, videos, name or size.</summary>
    public string SortMode
    {
        get => _sortMode;
        // A new mode re-sorts the current items at once.
        set { if (Set(ref _sortMode, value)) RefreshMedia(); }
    }

    public string Status { get => _status; set => Set(ref _status, value); }
    public string Diagnostic { get => _diagnostic; set => Set(ref _diagnostic, value); }
    public bool IsScanning { get => _isScanning; private set => Set(ref _isScanning, value); }

    /// <summary>The folder chosen in this run, else the remembered or the default one.</summary>
    public string Destination => _chosenDestination ?? (Settings.RememberLastDestination ? Settings.LastDestination : Settings.DefaultDestination);

    public async Task LoadSettingsAsync()
    {
        // Settings is get-only, so loaded values are copied into the object the controls already
        // use; Destination depends on them and is raised.
        Settings.CopyFrom(await _settingsStore.LoadAsync());
        Raise(nameof(Settings));
        Raise(nameof(Destination));
    }

    public Task SaveSettingsAsync()
    {
        // Destination can change with RememberLastDestination or DefaultDestination, so it is
        // raised on every save; the store is given Settings.Clone().
        Raise(nameof(Destination));
        return _settingsStore.SaveAsync(Settings.Clone());
    }

    public Task SetDestinationAsync(string folder)
    {
        // The chosen folder wins for this run; it is stored as LastDestination only when
        // remembering is on.
        _chosenDestination = folder;
        if (Settings.RememberLastDestination) Settings.LastDestination = folder;
        return SaveSettingsAsync();
    }

    public async Task RefreshDevicesAsync(CancellationToken ct = default)
    {
        // The earlier selection is kept by DeviceId if that device is still listed; otherwise the
        // first device is selected, or null when there are none.
        var previous = SelectedDevice?.DeviceId;
        try
        {
            var devices = await _source.GetConnectedDevicesAsync(ct);
            Ui(() =>
            {
                Devices.Clear();
                foreach (var d in devices) Devices.Add(d);
                SelectedDevice = devices.FirstOrDefault(d => d.DeviceId == previous) ?? devices.FirstOrDefault();
                Status = devices.Count == 0 ? "Không thấy iPhone. Cắm cáp, mở khóa iPhone rồi bấm Làm mới." : $"Đã thấy {devices.Count} thiết bị.";
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through to the caller; other errors are logged and shown as the
            // status.
            FileLog.Write("Device list failed", ex);
            Ui(() => Status = "Không đọc được danh sách thiết bị: " + ex.Message);
        }
    }

    /// <summary>
    /// A quick scan reuses what is known about the device; a deep refresh reads everything again.
    /// </summary>
    public async Task ScanAsync(bool deepRefresh, CancellationToken ct = default)
    {
        // With no device, only the status changes. IsScanning is set before the first await, so a
        // second click while a scan runs returns without effect.
        if (SelectedDevice is not { } device) { Status = "Chưa chọn iPhone."; return; }
        if (IsScanning) return;
        IsScanning = true;
        Status = deepRefresh ? "Đang quét lại toàn bộ iPhone…" : "Đang quét iPhone…";
        try
        {
            // A progressive source reports batches, and each is applied on the UI context as it
            // arrives; either way the final list replaces everything at the end.
            var items = _source is IProgressiveDeviceMediaSource progressive
                ? await progressive.GetMediaProgressiveAsync(device.DeviceId, deepRefresh, new Relay<MediaScanBatch>(b => Ui(() => Apply(b))), ct)
                : await _source.GetMediaAsync(device.DeviceId, ct);
            Ui(() =>
            {
                // The inventory is rebuilt from the final list, so items missing from it disappear
                // even if an earlier batch showed them.
                _all = new();
                foreach (var item in items) _all.Upsert(item);
                RefreshMedia();
                Status = $"Đã tìm thấy {items.Count:N0} mục.";
            });
        }
        catch (IPhoneAccessException ex)
        {
            // Access problems show their own message and are not written to the log.
            Ui(() => Status = ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            FileLog.Write("Scan failed", ex);
            Ui(() => Status = "Không quét được iPhone: " + ex.Message);
        }
        finally
        {
            // Runs in finally, so diagnostics from a source that offers them also show after
            // failures, and IsScanning is always cleared on the UI context.
            var diagnostic = (_source as IDeviceMediaDiagnostics)?.GetLastDiagnostic(device.DeviceId);
            Ui(() => { Diagnostic = diagnostic ?? ""; IsScanning = false; });
        }
    }

    /// <summary>A complete batch replaces the list; others add or update items by StableId.</summary>
    private void Apply(MediaScanBatch batch)
    {
        if (batch.IsComplete) _all = new();
        foreach (var item in batch.Items) _all.Upsert(item);
        RefreshMedia();
        Status = batch.Status;
    }

    private void RefreshMedia()
    {
        // Media is rebuilt whole on each change: cleared, then refilled from the sorted snapshot.
        Media.Clear();
        foreach (var item in MediaOrdering.Sort(_all.Snapshot(), SortMode)) Media.Add(item);
    }

    /// <summary>How many of the items must still be downloaded from iCloud; asked before importing.</summary>
    public int CountCloudPlaceholders(IEnumerable<MediaItem> items)
        => (_source as ICloudHydrationController)?.CountCloudPlaceholders(items) ?? 0;

    /// <summary>
    /// Without a selected device, nothing is queued and an empty list is returned.
    /// </summary>
    public Task<IReadOnlyList<TransferJob>> ImportAsync(IEnumerable<MediaItem> items, CloudHydrationDecision decision)
        => SelectedDevice is { } device
            ? ImportAsync(device.DeviceId, items, Destination, decision)
            : Task.FromResult<IReadOnlyList<TransferJob>>([]);

    public void Copy(IEnumerable<MediaItem> items)
    {
        if (SelectedDevice is not { } device) return;
        // The clipboard keeps the device id with the items, so a paste reads from that device even
        // if the selection has changed since.
        _clipboard.Copy(device.DeviceId, items);
        Status = $"Đã sao chép {_clipboard.Items.Count:N0} mục. Dán (Ctrl+V) để xuất vào thư mục khác.";
    }

    public IReadOnlyList<MediaItem> CopiedItems => _clipboard.Items;

    /// <summary>Imports the copied items, from the device they were copied on, into folder.</summary>
    public Task<IReadOnlyList<TransferJob>> PasteAsync(string folder, CloudHydrationDecision decision)
        => _clipboard.DeviceId is { } device && _clipboard.Items.Count > 0
            ? ImportAsync(device, _clipboard.Items, folder, decision)
            : Task.FromResult<IReadOnlyList<TransferJob>>([]);

    private async Task<IReadOnlyList<TransferJob>> ImportAsync(string deviceId, IEnumerable<MediaItem> items, string folder, CloudHydrationDecision decision)
    {
        // Cancel queues nothing and leaves the status as it is.
        if (decision == CloudHydrationDecision.Cancel) return [];
        var selected = items.ToList();
        // SkipCloud drops items that are placeholders by either field; otherwise a source that
        // supports it is allowed to download from iCloud for this session.
        if (decision == CloudHydrationDecision.SkipCloud)
            selected.RemoveAll(x => x.SourceKind == MediaSourceKind.ICloudPlaceholder || x.CloudAvailability == CloudAvailability.Placeholder);
        else (_source as ICloudHydrationController)?.AllowHydrationForSession();
        if (Settings.SkipPreviouslyImported)
        {
            // Earlier imports are matched by MediaStableId for this device only.
            var done = (await _history.GetForDeviceAsync(deviceId)).Select(r => r.MediaStableId).ToHashSet();
            selected.RemoveAll(x => done.Contains(x.StableId));
        }
        // Called once per import, before any job is queued.
        _transfer.ResetConflictAnswers();
        var jobs = new List<TransferJob>();
        foreach (var item in selected)
            jobs.Add(await _transfer.EnqueueAsync(new TransferRequest(deviceId, item, folder, ProfileFor(item), Settings.ConflictPolicy)));
        Ui(() =>
        {
            Status = jobs.Count == 0 ? "Không có mục mới để xuất." : $"Đã thêm {jobs.Count:N0} mục vào hàng đợi.";
            // An empty import is never recorded, so ImportFinished never fires for it.
            if (jobs.Count == 0) return;
            // Recorded only after every job is queued, and CheckImports runs at once, because
            // quick jobs may already have ended before the set was recorded.
            lock (_imports) _imports.Add((jobs.ToArray(), folder));
            CheckImports();
        });
        return jobs;
    }

    /// <summary>"original" keeps every file as it is; otherwise each kind gets its profile.</summary>
    private ConversionProfile ProfileFor(MediaItem item) => Settings.ExportMode == "original" ? ConversionProfile.KeepOriginal : item.Kind switch
    {
        MediaKind.Video => Settings.VideoProfile,
        MediaKind.Audio => Settings.AudioProfile,
        MediaKind.Photo or MediaKind.LivePhoto or MediaKind.Screenshot => Settings.PhotoProfile,
        _ => ConversionProfile.KeepOriginal,
    };

    private void CheckImports()
    {
        List<string> finished;
        lock (_imports)
        {
            // An import has ended when each of its jobs is Completed, Failed or Cancelled, so
            // failures also count as ended.
            var ended = _imports.Where(i => i.Jobs.All(j => j.State is TransferState.Completed or TransferState.Failed or TransferState.Cancelled)).ToList();
            _imports.RemoveAll(ended.Contains);
            finished = ended.Select(i => i.Folder).ToList();
        }
        // The events are raised after the lock is released, so handlers such as opening a folder
        // do not run while holding it.
        foreach (var folder in finished) ImportFinished?.Invoke(this, folder);
    }

    public void Pause() => _transfer.Pause();
    public void Resume() => _transfer.Resume();
    public void Cancel(TransferJob job) => _transfer.Cancel(job.Id);
    public void CancelAll() => _transfer.CancelAll();

    public async Task ClearHistoryAsync()
    {
        await _history.ClearAsync();
        Ui(() => Status = "Đã xóa lịch sử xuất. Các mục sẽ được xuất lại như mới.");
    }

    private void Ui(Action action)
    {
        // With no context, actions run inline, serialised by _gate; on the captured context they
        // run at once; from any other thread they are posted to run later.
        if (_ui is null) { lock (_gate) action(); }
        else if (SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => action(), null);
    }

    /// <summary>
    /// Passes each report straight to the callback on the reporting thread, unlike
    /// Progress&lt;T&gt;, which posts through the context it captured; the callback then uses Ui
    /// itself.
    /// </summary>
    private sealed class Relay<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
