/*
 * End-to-end tests of MainViewModel. It is wired to a hybrid source made of an empty FakeUsb and
 * the Windows iCloud Photos source. Transfers go through a TransferService that runs
 * TransferWorker with the shared FFmpeg converter and SQLite history, and settings are kept in a
 * JSON file. Each test writes media into the iCloud photos folder, builds a view model through
 * ViewModel, then scans, imports, copies and pastes, or saves settings, and waits for jobs through
 * Finish. ScriptedSource replaces the device source where a test needs scripted scan batches or
 * errors.
 */
using SELVEZO.iPhoneTransfer.App.ViewModels;
using SELVEZO.iPhoneTransfer.Conversion;
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Device;
using SELVEZO.iPhoneTransfer.Persistence;
using SELVEZO.iPhoneTransfer.Transfer;

namespace SELVEZO.iPhoneTransfer.Tests;

/// <summary>The main window's view model, joined as App.xaml.cs joins it.</summary>
public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// Only paths containing CLOUD count as placeholders, so CLOUD.JPG needs consent and LOCAL.JPG
    /// does not.
    /// </summary>
    private readonly FakePlaceholders _placeholders = new(path => path.Contains("CLOUD"));
    private readonly WindowsICloudPhotosMediaSource _icloud;
    private readonly string _photos;
    private readonly HybridIPhoneMediaSource _source;
    private readonly TransferService _transfer;
    /// <summary>
    /// One converter serves every view model, and ViewModel rebinds its settings delegates each
    /// time.
    /// </summary>
    private readonly FfmpegConversionService _converter = new(new FfmpegLocator());
    /// <summary>
    /// Each test instance gets its own settings file, so saved settings reach only view models
    /// built in the same test.
    /// </summary>
    private readonly string _settingsFile = Path.Combine(TestEnvironment.NewFolder(), "settings.json");
    private readonly string _out = TestEnvironment.NewFolder("out");

    public MainViewModelTests()
    {
        (_icloud, _photos) = TestMedia.ICloud(_placeholders);
        var usb = new FakeUsb([]);
        _source = new HybridIPhoneMediaSource(usb, usb, _icloud);
        // Transfers read from _source even when a test gives the view model another source.
        _transfer = new TransferService(new TransferWorker(_source, _converter, new SqliteImportHistoryRepository()));
    }

    public void Dispose() => _transfer.Dispose();

    /// <summary>Made without a SynchronizationContext, so its updates apply at once on the reporting thread.</summary>
    private async Task<MainViewModel> ViewModel(IDeviceMediaSource? source = null)
    {
        SynchronizationContext.SetSynchronizationContext(null);
        var vm = new MainViewModel(source ?? _source, new SqliteImportHistoryRepository(), new JsonSettingsStore(_settingsFile), _transfer, new TransferClipboard());
        // Settings load before the delegates are bound. The delegates read vm.Settings on every
        // call, so a setting changed later in a test applies to the next conversion.
        await vm.LoadSettingsAsync();
        _converter.KeepLocation = () => vm.Settings.PreserveGpsMetadata;
        _converter.JpegQuality = () => vm.Settings.JpegQuality;
        _converter.PreferHardwareEncoding = () => vm.Settings.PreferHardwareEncoding;
        // Each call makes a new device id, which keeps history recorded under other ids out of
        // this view model's skip checks.
        vm.SelectedDevice = new ConnectedDevice("afc:" + Guid.NewGuid().ToString("N"), "Test iPhone", "USB", TrustState.Trusted);
        await vm.SetDestinationAsync(_out);
        return vm;
    }

    private static async Task Finish(IReadOnlyList<TransferJob> jobs)
    {
        // Waits for every job to end and then requires Completed, so a failed or cancelled job
        // fails the assertion instead of timing out.
        await TestMedia.Until(() => jobs.All(j => j.State is TransferState.Completed or TransferState.Failed or TransferState.Cancelled));
        Assert.All(jobs, j => Assert.Equal(TransferState.Completed, j.State));
    }

    [Fact]
    public async Task ImportingICloudItemsWritesConvertedFilesAndHistory()
    {
        // IMG_0200 has both a JPG and a MOV; IMG_0201 has only a MOV.
        TestMedia.Jpeg(_photos, "IMG_0200.JPG");
        TestMedia.Video(_photos, "IMG_0200.MOV");
        TestMedia.Video(_photos, "IMG_0201.MOV");
        var vm = await ViewModel();
        var finished = new TaskCompletionSource<string>();
        vm.ImportFinished += (_, folder) => finished.TrySetResult(folder);
        await vm.ScanAsync(false);
        var items = vm.Media.ToList();
        var photo = items.Single(i => i.OriginalName == "IMG_0200.JPG");
        // The JPG and the MOV with the same base name become one LivePhoto item.
        Assert.Equal((MediaKind.LivePhoto, "IMG_0200.MOV"), (photo.Kind, photo.CompanionName));

        // Two items give two jobs. The Live Photo's MOV is also converted, to IMG_0200.mp4, and
        // the photo's write time follows its capture time.
        var jobs = await vm.ImportAsync(items, CloudHydrationDecision.DownloadAndContinue);
        Assert.Equal(_out, await finished.Task.WaitAsync(TimeSpan.FromSeconds(60)));
        await Finish(jobs);
        Assert.Equal("mjpeg", TestMedia.Codecs(Path.Combine(_out, "IMG_0200.jpg")));
        Assert.Equal("h264,aac", TestMedia.Codecs(Path.Combine(_out, "IMG_0200.mp4")));
        Assert.Equal("h264,aac", TestMedia.Codecs(Path.Combine(_out, "IMG_0201.mp4")));
        Assert.Equal(photo.CaptureTime.LocalDateTime, File.GetLastWriteTime(Path.Combine(_out, "IMG_0200.jpg")));
        // History holds one entry for each imported item, two here.
        Assert.Equal(2, (await new SqliteImportHistoryRepository().GetForDeviceAsync(vm.SelectedDevice!.DeviceId)).Count);
        Assert.Equal(2, vm.Jobs.Count);

        // The photo again at the quality chosen in settings.
        vm.Settings.JpegQuality = 60;
        // Left on, this would skip the photo as already imported.
        vm.Settings.SkipPreviouslyImported = false;
        await vm.SetDestinationAsync(Path.Combine(_out, "q60"));
        await Finish(await vm.ImportAsync([photo], CloudHydrationDecision.DownloadAndContinue));
        // The lower quality set here gives a smaller file than the first import.
        Assert.True(new FileInfo(Path.Combine(_out, "q60", "IMG_0200.jpg")).Length < new FileInfo(Path.Combine(_out, "IMG_0200.jpg")).Length);
    }

    [Fact]
    public async Task ImportSkipsWhatWasImportedOrStaysOnICloudAndCancelStops()
    {
        File.WriteAllText(Path.Combine(_photos, "LOCAL.JPG"), "local");
        File.WriteAllText(Path.Combine(_photos, "CLOUD.JPG"), "cloud");
        var vm = await ViewModel();
        // Original mode copies bytes unchanged, so text files serve as media.
        vm.Settings.ExportMode = "original";
        var items = await _icloud.EnumerateAsync(null, default);
        // One of the two items is a placeholder.
        Assert.Equal(1, vm.CountCloudPlaceholders(items));

        // Cancel creates no jobs at all.
        Assert.Empty(await vm.ImportAsync(items, CloudHydrationDecision.Cancel));
        var local = await vm.ImportAsync(items, CloudHydrationDecision.SkipCloud);
        Assert.Equal(["LOCAL.JPG"], local.Select(j => j.Request.Item.OriginalName));
        // SkipCloud imports only the local items and does not grant hydration for the session.
        Assert.False(_icloud.HydrationAllowedForSession);
        await Finish(local);

        // LOCAL.JPG is now in history, so only CLOUD.JPG is queued, and consent lets its
        // placeholder download.
        var rest = await vm.ImportAsync(items, CloudHydrationDecision.DownloadAndContinue);
        Assert.Equal(["CLOUD.JPG"], rest.Select(j => j.Request.Item.OriginalName));
        await Finish(rest);
        Assert.Equal("cloud", File.ReadAllText(Path.Combine(_out, "CLOUD.JPG")));

        // Both items are in history, so nothing is queued. After the history is cleared, both
        // queue again and complete under Skip, even though the files exist.
        Assert.Empty(await vm.ImportAsync(items, CloudHydrationDecision.DownloadAndContinue));
        await vm.ClearHistoryAsync();
        vm.Settings.ConflictPolicy = ConflictPolicy.Skip;
        var again = await vm.ImportAsync(items, CloudHydrationDecision.DownloadAndContinue);
        Assert.Equal(2, again.Count);
        await Finish(again);
    }

    [Fact]
    public async Task EachKindGetsItsProfileUnlessOriginalIsChosen()
    {
        var vm = await ViewModel();
        // PhotoProfile covers LivePhoto items too; audio and other kinds get fixed profiles.
        vm.Settings.PhotoProfile = ConversionProfile.Png;
        vm.Settings.VideoProfile = ConversionProfile.Mp4Smaller;
        vm.Settings.ConflictPolicy = ConflictPolicy.Replace;
        MediaItem[] items = [Item("a.heic", MediaKind.LivePhoto), Item("b.mov", MediaKind.Video), Item("c.mp3", MediaKind.Audio), Item("d.bin", MediaKind.Other)];
        // Pausing first means every job is created but stays Paused, and nothing runs.
        vm.Pause();
        var jobs = await vm.ImportAsync(items, CloudHydrationDecision.DownloadAndContinue);
        Assert.Equal([ConversionProfile.Png, ConversionProfile.Mp4Smaller, ConversionProfile.Mp3Compatible, ConversionProfile.KeepOriginal], jobs.Select(j => j.Request.Profile));
        Assert.All(jobs, j => Assert.Equal((ConflictPolicy.Replace, TransferState.Paused), (j.Request.ConflictPolicy, j.State)));
        // Original export mode overrides every profile with KeepOriginal.
        vm.Settings.ExportMode = "original";
        Assert.All(await vm.ImportAsync(items, CloudHydrationDecision.DownloadAndContinue), j => Assert.Equal(ConversionProfile.KeepOriginal, j.Request.Profile));
    }

    private static MediaItem Item(string name, MediaKind kind) => new(name, name, kind, 1, DateTimeOffset.Now, SourceObjectId: "x:" + name);

    [Fact]
    public async Task CopiedItemsArePastedIntoAnotherFolder()
    {
        File.WriteAllText(Path.Combine(_photos, "IMG_0300.JPG"), "jpeg bytes");
        var vm = await ViewModel();
        vm.Settings.ExportMode = "original";
        // Nothing has been copied yet, so paste queues no jobs.
        Assert.Empty(await vm.PasteAsync(_out, CloudHydrationDecision.DownloadAndContinue));
        vm.Copy(await _icloud.EnumerateAsync(null, default));
        var other = TestEnvironment.NewFolder("paste");
        // Paste writes to the folder it is given, not to the view model's destination, which stays
        // empty.
        await Finish(await vm.PasteAsync(other, CloudHydrationDecision.DownloadAndContinue));
        Assert.Equal("jpeg bytes", File.ReadAllText(Path.Combine(other, "IMG_0300.JPG")));
        Assert.Empty(Directory.GetFiles(_out));
    }

    [Fact]
    public async Task ScanAppliesBatchesSortsAndShowsAccessProblems()
    {
        // ScriptedSource replaces the hybrid source here, and Observe snapshots Media after each
        // batch.
        var scan = new ScriptedSource();
        var vm = await ViewModel(scan);
        scan.Observe = () => vm.Media.Select(x => x.OriginalName).ToArray();
        vm.SortMode = "name";
        await vm.ScanAsync(deepRefresh: true);
        Assert.Equal([true], scan.DeepRefreshes);
        // With name sort, the first batch c,b shows as b,c; the second adds a, giving a,b,c; the
        // third replaces the list with a,d.
        Assert.Equal([["b", "c"], ["a", "b", "c"], ["a", "d"]], scan.Seen);
        Assert.Equal(["a", "d"], vm.Media.Select(x => x.OriginalName));
        // Diagnostic comes from the source's GetLastDiagnostic after the scan.
        Assert.Equal("usb diag", vm.Diagnostic);
        vm.SortMode = "size";
        // Changing SortMode re-sorts the shown items: d (size 5) comes before a (size 1).
        Assert.Equal(["d", "a"], vm.Media.Select(x => x.OriginalName));

        // An IPhoneAccessException from the scan sets Status to its message. Selecting a device
        // whose trust state is Locked gives a DeviceMessage containing the same locked text.
        scan.Error = new IPhoneAccessException(TrustState.Locked, "iPhone đang khóa.");
        await vm.ScanAsync(false);
        Assert.Equal("iPhone đang khóa.", vm.Status);
        vm.SelectedDevice = new ConnectedDevice("afc:x", "Phone", "USB", TrustState.Locked);
        Assert.Contains("đang khóa", vm.DeviceMessage);
    }

    [Fact]
    public async Task SettingsAreSavedAndLoadedAndChooseTheDestination()
    {
        var vm = await ViewModel();
        vm.Settings.JpegQuality = 70;
        // Setting the destination also saves the settings, including quality 70.
        await vm.SetDestinationAsync(Path.Combine(_out, "chosen"));
        var again = new MainViewModel(_source, new SqliteImportHistoryRepository(), new JsonSettingsStore(_settingsFile), _transfer, new TransferClipboard());
        await again.LoadSettingsAsync();
        Assert.Equal((70, Path.Combine(_out, "chosen")), (again.Settings.JpegQuality, again.Destination));
        // With the setting off, a chosen folder is used for this run only.
        again.Settings.RememberLastDestination = false;
        // With RememberLastDestination off, the folder is used now but LastDestination keeps the
        // earlier one. Because the off setting was saved, the next view model starts at
        // DefaultDestination.
        await again.SetDestinationAsync(Path.Combine(_out, "once"));
        Assert.Equal(Path.Combine(_out, "once"), again.Destination);
        var next = new MainViewModel(_source, new SqliteImportHistoryRepository(), new JsonSettingsStore(_settingsFile), _transfer, new TransferClipboard());
        await next.LoadSettingsAsync();
        Assert.Equal((next.Settings.DefaultDestination, Path.Combine(_out, "chosen")), (next.Destination, next.Settings.LastDestination));
    }

    /// <summary>Reports a partial batch, a replacing complete batch and a later partial one, each seen through Media.</summary>
    private sealed class ScriptedSource : IProgressiveDeviceMediaSource, IDeviceMediaDiagnostics
    {
        /// <summary>
        /// When set, the progressive scan throws this before reporting any batch.
        /// </summary>
        public Exception? Error { get; set; }
        /// <summary>
        /// Records the deepRefresh flag of each scan.
        /// </summary>
        public List<bool> DeepRefreshes { get; } = new();
        public List<string[]> Seen { get; } = new();
        public Func<string[]> Observe { get; set; } = () => [];

        /// <summary>
        /// The plain device, scan and copy members throw, so only the progressive scan and the
        /// diagnostic are usable.
        /// </summary>
        public Task<IReadOnlyList<ConnectedDevice>> GetConnectedDevicesAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<MediaItem>> GetMediaAsync(string deviceId, CancellationToken ct) => throw new NotSupportedException();
        public Task CopyToAsync(string d, MediaItem i, Stream s, IProgress<long>? p = null, CancellationToken c = default) => throw new NotSupportedException();
        public string? GetLastDiagnostic(string deviceId) => "usb diag";

        public Task<IReadOnlyList<MediaItem>> GetMediaProgressiveAsync(string deviceId, bool deepRefresh, IProgress<MediaScanBatch>? progress, CancellationToken ct)
        {
            if (Error is not null) throw Error;
            DeepRefreshes.Add(deepRefresh);
            // Every item is a Photo dated now, and size defaults to 1, so under size sort only d
            // stands apart.
            MediaItem N(string name, long size = 1) => new(name, name, MediaKind.Photo, size, DateTimeOffset.Now);
            foreach (var batch in new MediaScanBatch[]
            {
                new([N("c"), N("b")], 1, 2, false, false, "scanning"),
                new([N("a")], 1, 3, false, false, "scanning"),
                new([N("a"), N("d", 5)], 1, 2, false, true, "done"),
            })
            {
                // Observe runs right after each Report. With no SynchronizationContext the batch
                // is already applied, so Seen shows Media as each batch left it.
                progress!.Report(batch);
                Seen.Add(Observe());
            }
            // The returned list is a new list with the same contents as the last batch.
            return Task.FromResult<IReadOnlyList<MediaItem>>([N("a"), N("d", 5)]);
        }
    }
}
