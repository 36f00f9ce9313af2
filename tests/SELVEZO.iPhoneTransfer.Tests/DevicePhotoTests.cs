using SELVEZO.iPhoneTransfer.Conversion;
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Device;
using SELVEZO.iPhoneTransfer.Persistence;
using SELVEZO.iPhoneTransfer.Transfer;

namespace SELVEZO.iPhoneTransfer.Tests;

public class DevicePhotoTests
{
    private static readonly DateTimeOffset T0 = new(2024, 3, 4, 5, 6, 7, TimeSpan.Zero);

    private static MediaItem Item(string name, MediaKind kind, int seconds = 0, MediaSourceKind source = MediaSourceKind.UsbLocal, string? asset = null, long size = 10)
        => new(name + "|" + source, name, kind, size, T0.AddSeconds(seconds), SourceObjectId: "src:" + name, SourceKind: source, SourceAssetId: asset);

    [Fact]
    public async Task ICloudPhotosAreImportedThroughTheHybridSourceAndArriveConverted()
    {
        var (icloud, photos) = TestMedia.ICloud();
        TestMedia.Jpeg(photos, "IMG_0100.JPG");
        TestMedia.Video(Directory.CreateDirectory(Path.Combine(photos, "2024")).FullName, "IMG_0101.MOV");
        File.WriteAllText(Path.Combine(photos, "IMG_0100.AAE"), "edits");
        var afc = new AfcIPhoneMediaSource(new AfcIndexCache(TestEnvironment.NewFolder()));
        using var hybrid = new HybridIPhoneMediaSource(afc, afc, icloud);
        var items = await icloud.EnumerateAsync(null, default);
        Assert.True(icloud.IsAvailable);
        Assert.All(items, x => Assert.Equal(MediaSourceKind.ICloudLocal, x.SourceKind));

        var output = TestEnvironment.NewFolder("out");
        var device = "afc:" + Guid.NewGuid().ToString("N");
        using var service = new TransferService(new TransferWorker(hybrid, new FfmpegConversionService(new FfmpegLocator()), new SqliteImportHistoryRepository()));
        var jobs = new List<TransferJob>();
        foreach (var item in items)
            jobs.Add(await service.EnqueueAsync(new TransferRequest(device, item, output, item.Kind == MediaKind.Video ? ConversionProfile.Mp4Compatible : ConversionProfile.Png, ConflictPolicy.Ask)));
        await TestMedia.Until(() => jobs.All(j => j.State is TransferState.Completed or TransferState.Failed));

        Assert.All(jobs, j => Assert.Equal(TransferState.Completed, j.State));
        Assert.Equal("png", TestMedia.Codecs(Path.Combine(output, "IMG_0100.png")));
        Assert.Equal("h264,aac", TestMedia.Codecs(Path.Combine(output, "IMG_0101.mp4")));
        Assert.Equal(2, (await new SqliteImportHistoryRepository().GetForDeviceAsync(device)).Count);
    }

    [Fact]
    public async Task ICloudPlaceholderIsDownloadedOnlyAfterConsent()
    {
        var placeholders = new FakePlaceholders(_ => true);
        var (icloud, photos) = TestMedia.ICloud(placeholders);
        File.WriteAllText(Path.Combine(photos, "IMG_1.JPG"), "jpeg");
        var item = Assert.Single(await icloud.EnumerateAsync(null, default));
        Assert.Equal((MediaSourceKind.ICloudPlaceholder, CloudAvailability.Placeholder), (item.SourceKind, item.CloudAvailability));
        Assert.Equal(1, icloud.CountCloudPlaceholders([item]));

        using var copy = new MemoryStream();
        var refused = await Assert.ThrowsAsync<IOException>(() => icloud.CopyToAsync(item, copy, null, default));
        Assert.Contains("iCloud", refused.Message);
        Assert.Empty(placeholders.Hydrated);
        icloud.AllowHydrationForSession();
        await icloud.CopyToAsync(item, copy, null, default);
        Assert.Equal("jpeg", System.Text.Encoding.UTF8.GetString(copy.ToArray()));
        Assert.Single(placeholders.Hydrated);
        icloud.ResetHydrationConsent();
        Assert.False(icloud.HydrationAllowedForSession);
    }

    [Fact]
    public async Task HybridMergesBatchesPairsAcrossSourcesAndReportsCompleteOnce()
    {
        var (icloud, photos) = TestMedia.ICloud();
        var movie = Path.Combine(photos, "IMG_0009.MOV");
        File.WriteAllText(movie, "mov");
        File.SetLastWriteTime(movie, T0.AddSeconds(1).LocalDateTime);
        var usb = new FakeUsb([Item("IMG_0009.HEIC", MediaKind.Photo), Item("IMG_0010.JPG", MediaKind.Photo, 60)]);
        using var hybrid = new HybridIPhoneMediaSource(usb, usb, icloud);
        var batches = new List<MediaScanBatch>();
        var final = await hybrid.GetMediaProgressiveAsync("dev", false, new InlineProgress<MediaScanBatch>(batches.Add), default);

        Assert.Equal(["IMG_0010.JPG", "IMG_0009.HEIC"], final.Select(x => x.OriginalName));
        Assert.Equal((MediaKind.LivePhoto, "IMG_0009.MOV"), (final[1].Kind, final[1].CompanionName));
        Assert.Equal([true], batches.Where(b => b.IsComplete).Select(b => b.IsComplete));
        Assert.Same(batches[^1].Items, final);
        Assert.Contains(batches, b => b.Status == "USB • partial");
        Assert.StartsWith("usb diag | ✓ iCloud Photos", hybrid.GetLastDiagnostic("dev"));

        usb.Fail = true;
        await Assert.ThrowsAsync<IOException>(() => hybrid.GetMediaProgressiveAsync("dev", false, null, default));
    }

    [Fact]
    public void AfcScanPairsLivePhotosSkipsSidecarsAndReusesTheIndex()
    {
        var fs = new FakeAfc();
        fs.Add("/DCIM/100APPLE/IMG_0001.HEIC", 100, T0);
        fs.Add("/DCIM/100APPLE/IMG_0001.MOV", 200, T0);
        fs.Add("/DCIM/100APPLE/IMG_0002.JPG", 300, T0.AddMinutes(1));
        fs.Add("/DCIM/100APPLE/IMG_0002.THM", 5, T0);
        fs.Add("/DCIM/100APPLE/IMG_0002.AAE", 5, T0);
        fs.Add("/DCIM/101APPLE/IMG_0003.MOV", 400, T0.AddMinutes(2));
        fs.Add("/DCIM/101APPLE/EMPTY.JPG", 0, T0);
        fs.Add("/DCIM/ROOT.JPG", 9, T0);
        var batches = new List<MediaScanBatch>();

        var first = AfcIPhoneMediaSource.ScanLibrary(fs, "udid", new Dictionary<string, AfcIndexEntry>(), new InlineProgress<MediaScanBatch>(batches.Add), default);
        Assert.Equal(["IMG_0003.MOV", "IMG_0002.JPG", "IMG_0001.HEIC"], first.Items.Select(x => x.OriginalName));
        Assert.Equal((MediaKind.LivePhoto, "afc:/DCIM/100APPLE/IMG_0001.MOV"), (first.Items[2].Kind, first.Items[2].CompanionSourceObjectId));
        Assert.Equal(5, first.InfoCalls);
        Assert.Equal(T0, first.Items[2].CaptureTime);
        Assert.True(batches[^1].IsComplete);
        Assert.Same(first.Items, batches[^1].Items);

        fs.Stats = 0;
        var again = AfcIPhoneMediaSource.ScanLibrary(fs, "udid", first.Index, null, default);
        Assert.Equal(1, again.InfoCalls);
        Assert.Equal(first.Items, again.Items);
    }

    [Fact]
    public void ClassifierAndLivePhotoGrouping()
    {
        Assert.Equal(MediaKind.Photo, MediaClassifier.Classify("a.HeIc"));
        Assert.Equal(MediaKind.Video, MediaClassifier.Classify("a.m4v"));
        Assert.Equal(MediaKind.Audio, MediaClassifier.Classify("a.caf"));
        Assert.Equal(MediaKind.Thumbnail, MediaClassifier.Classify("a.THM"));
        Assert.Equal(MediaKind.Other, MediaClassifier.Classify("a.aae"));
        Assert.Equal(MediaKind.Video, MediaClassifier.Classify(new WpdObjectMetadata("o", "obj1", 1, T0, MimeType: "video/quicktime")));
        Assert.Equal(MediaKind.Photo, MediaClassifier.Classify(new WpdObjectMetadata("o", "obj1", 1, T0, ContentType: new Guid("ef2107d5-a52a-4243-a26b-62d4176d7603"))));
        Assert.Equal(MediaKind.Photo, MediaClassifier.Classify(new WpdObjectMetadata("o", "a.jpg", 1, T0, MimeType: "video/mp4")));
        Assert.True(MediaClassifier.IsAppleSidecar(new WpdObjectMetadata("o", "IMG_1.AAE", 1, T0)));

        var live = Item("IMG_5.HEIC", MediaKind.LivePhoto, 100) with { CompanionName = "IMG_5.MOV" };
        var grouped = MediaClassifier.GroupLivePhotos(
        [
            Item("img_1.heic", MediaKind.Photo), Item("IMG_1.MOV", MediaKind.Video, 3, MediaSourceKind.ICloudLocal),
            Item("IMG_2.JPG", MediaKind.Photo), Item("IMG_2.MOV", MediaKind.Video, 4),
            live, Item("IMG_6.MOV", MediaKind.Video, 50),
        ]);
        Assert.Equal(["IMG_5.HEIC", "IMG_6.MOV", "IMG_2.MOV", "img_1.heic", "IMG_2.JPG"], grouped.Select(x => x.OriginalName));
        Assert.Equal(("src:IMG_1.MOV", MediaKind.LivePhoto), (grouped[3].CompanionSourceObjectId, grouped[3].Kind));
        Assert.Same(live, grouped[0]);
    }

    [Fact]
    public void DeduplicatorPrefersThePhoneThenLocalICloudCopies()
    {
        var merged = UnifiedMediaDeduplicator.Merge(
        [
            Item("A.HEIC", MediaKind.Photo, 0, MediaSourceKind.ICloudLocal, "asset-1"),
            Item("A-other-name.HEIC", MediaKind.Photo, 0, MediaSourceKind.UsbLocal, "ASSET-1"),
            Item("B.JPG", MediaKind.Photo, 5, MediaSourceKind.ICloudPlaceholder),
            Item("b.jpg", MediaKind.Photo, 5, MediaSourceKind.ICloudLocal),
            Item("B.JPG", MediaKind.Photo, 5, MediaSourceKind.ICloudLocal, size: 11),
            Item("song.mp3", MediaKind.Audio, 9),
        ]);
        Assert.Equal(["b.jpg|ICloudLocal", "B.JPG|ICloudLocal", "A-other-name.HEIC|UsbLocal"], merged.Select(x => x.StableId));
        Assert.Equal([0, 1, 2, 9], new[] { MediaSourceKind.UsbLocal, MediaSourceKind.ICloudLocal, MediaSourceKind.ICloudPlaceholder, (MediaSourceKind)7 }
            .Select(k => UnifiedMediaDeduplicator.SourcePreference(Item("x", MediaKind.Photo, source: k))));
    }

    [Fact]
    public void RootLocatorFindsICloudPhotosAndLeavesICloudDriveOut()
    {
        var root = TestEnvironment.NewFolder();
        var pictures = Path.Combine(root, "Pictures");
        var user = Path.Combine(root, "user");
        foreach (var dir in new[] { "Pictures/iCloud Photos/Photos", "Pictures/iCloud Photos/Downloads", "user/iCloudDrive/iCloud Photos/Photos", "custom" })
            Directory.CreateDirectory(Path.Combine(root, dir));
        (string, string)[] syncRoots = [("Apple.CloudPhotos!S-1", Path.Combine(user, "iCloudDrive", "iCloud Photos")), ("Apple.iCloudDrive!S-1", Path.Combine(user, "iCloudDrive"))];

        var found = new ICloudPhotosRootLocator(null, pictures, user, () => syncRoots).FindRoots();
        Assert.Equal(["iCloud Photos/Photos", "iCloud Photos/Downloads", "iCloud Photos"], found.Select(x => Path.GetRelativePath(pictures, x).Replace('\\', '/')));
        Assert.Equal([Path.Combine(root, "custom")], new ICloudPhotosRootLocator([Path.Combine(root, "missing"), Path.Combine(root, "custom")], pictures, user, () => []).FindRoots());
        Assert.Equal(3, new ICloudPhotosRootLocator([Path.Combine(root, "missing")], pictures, user, () => []).FindRoots().Count);
        Assert.False(ICloudPhotosRootLocator.IsICloudPhotosSyncRoot("x!Photos", "/data/sync"));
    }

    [Fact]
    public async Task InventoryCacheAndPlainFileState()
    {
        var cache = new MediaInventoryCache(Path.Combine(TestEnvironment.NewFolder(), "not yet made"));
        await cache.ClearAsync("dev");
        Assert.Empty(await cache.LoadAsync("dev", default));
        MediaItem[] items = [Item("IMG_1.HEIC", MediaKind.LivePhoto) with { Duration = TimeSpan.FromSeconds(3), CompanionName = "IMG_1.MOV" }];
        await cache.SaveAsync("dev", items, default);
        Assert.Equal(items, await cache.LoadAsync("dev", default));
        Assert.Empty(await cache.LoadAsync("other", default));
        await cache.ClearAsync("dev");
        Assert.Empty(await cache.LoadAsync("dev", default));
        Assert.True(MediaInventoryValidity.IsUsable(items[0]));
        Assert.False(MediaInventoryValidity.IsUsable(items[0] with { SourceObjectId = " " }));
        Assert.False(MediaInventoryValidity.IsUsable(items[0] with { Kind = MediaKind.Thumbnail }));

        var file = Path.Combine(TestEnvironment.NewFolder(), "a.jpg");
        File.WriteAllText(file, "x");
        Assert.Equal(new CloudPlaceholderState(false, false, false, true, false, "local"), new WindowsCloudPlaceholderService().Inspect(file));
    }

    [Fact]
    public void StorageDiscoveryOrdersAndNormalizesRoots()
    {
        Assert.Equal(@"internal storage\dcim", DeviceStorageDiscovery.NormalizePathKey(@"/Internal Storage//DCIM\"));
        Assert.Equal("<root>", DeviceStorageDiscovery.NormalizePathKey(@"\/"));
        Assert.Equal("DCIM", DeviceStorageDiscovery.LeafName("a/DCIM/"));
        Assert.True(DeviceStorageDiscovery.IsDcimPath(@"\Internal Storage\dcim"));
        Assert.Equal([@"\Internal Storage", @"\Internal Storage\DCIM", @"\Other"],
            DeviceStorageDiscovery.OrderScanRoots([@"\Other", @"\Internal Storage", "/internal storage/"], [@"\Internal Storage\DCIM"]));
    }

    [Fact]
    public void WpdMetadataIsReadFromTheDeviceFileInfo()
    {
        var root = TestEnvironment.NewFolder("mtp");
        var dcim = Directory.CreateDirectory(Path.Combine(root, "Apple iPhone", "Internal Storage", "DCIM", "100APPLE")).FullName;
        File.WriteAllText(Path.Combine(dcim, "IMG_0001.JPG"), "12345");
        Environment.SetEnvironmentVariable("MEDIADEVICES_ROOT", root);
        using var device = Assert.Single(MediaDevices.MediaDevice.GetDevices());
        device.Connect();
        var path = Assert.Single(device.GetFiles(@"\Internal Storage\DCIM\100APPLE"));
        var meta = WpdObjectMetadataExtractor.FromFileInfo(path, "o1", device.GetFileInfo(path));
        Assert.Equal(("IMG_0001.JPG", 5L, path), (meta.Name, meta.Size, meta.PersistentUniqueId));
        Assert.Equal(File.GetCreationTime(Path.Combine(dcim, "IMG_0001.JPG")), meta.Timestamp.LocalDateTime);

        var odd = WpdObjectMetadataExtractor.FromFileInfo("o2", "fallback", new { Name = "o2", OriginalFileName = "IMG_2.HEIC", Length = 0L, Size = 7L, DateCreated = new DateTime(1601, 1, 1), LastWriteTime = T0, Duration = 90_000 });
        Assert.Equal(("IMG_2.HEIC", 7L, T0, TimeSpan.FromSeconds(90)), (odd.Name, odd.Size, odd.Timestamp, odd.Duration));
        Assert.Equal(("fallback", 0L), (WpdObjectMetadataExtractor.FromFileInfo("o3", "fallback", null).Name, WpdObjectMetadataExtractor.FromFileInfo("o3", "fallback", null).Size));
    }

    [Fact]
    public void SignatureProbeReadsMagicBytes()
    {
        Assert.Equal(MediaKind.Photo, LocalMediaSignatureProbe.Probe(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }));
        Assert.Equal(MediaKind.Photo, LocalMediaSignatureProbe.Probe(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }));
        Assert.Equal(MediaKind.Photo, LocalMediaSignatureProbe.Probe(Ftyp("heic")));
        Assert.Equal(MediaKind.Video, LocalMediaSignatureProbe.Probe(Ftyp("qt  ")));
        Assert.Equal(MediaKind.Other, LocalMediaSignatureProbe.Probe(Ftyp("abcd")));
        Assert.Equal(MediaKind.Other, LocalMediaSignatureProbe.Probe(new byte[] { 0xFF, 0xD8 }));
        var file = Path.Combine(TestEnvironment.NewFolder(), "IMG.jpg");
        TestMedia.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=16x16", "-frames:v", "1", "-f", "mov", file);
        Assert.Equal(MediaKind.Video, LocalMediaSignatureProbe.Probe(file));
        Assert.Equal(MediaKind.Other, LocalMediaSignatureProbe.Probe(file + ".missing"));
    }

    private static byte[] Ftyp(string brand) => [0, 0, 0, 24, .. "ftyp"u8, .. System.Text.Encoding.ASCII.GetBytes(brand)];

    private sealed class FakeAfc : IAfcFileSystem
    {
        private readonly Dictionary<string, AfcFileInfo> _files = new();
        public int Stats { get; set; }

        public void Add(string path, long size, DateTimeOffset created) => _files[path] = new AfcFileInfo(false, size, created, null);

        public IReadOnlyList<string> ReadDirectory(string path, CancellationToken ct)
            => _files.Keys.Where(k => k.StartsWith(path + "/")).Select(k => k[(path.Length + 1)..].Split('/')[0]).Distinct().ToArray();

        public AfcFileInfo? GetFileInfo(string path, CancellationToken ct)
        {
            Stats++;
            return _files.GetValueOrDefault(path);
        }
    }

    private sealed class FakeUsb(MediaItem[] items) : IProgressiveDeviceMediaSource, IDeviceMediaDiagnostics
    {
        public bool Fail { get; set; }
        public Task<IReadOnlyList<ConnectedDevice>> GetConnectedDevicesAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<MediaItem>> GetMediaAsync(string deviceId, CancellationToken ct) => throw new NotSupportedException();
        public Task CopyToAsync(string deviceId, MediaItem item, Stream destination, IProgress<long>? bytesProgress = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public string? GetLastDiagnostic(string deviceId) => "usb diag";

        public Task<IReadOnlyList<MediaItem>> GetMediaProgressiveAsync(string deviceId, bool deepRefresh, IProgress<MediaScanBatch>? progress, CancellationToken ct)
        {
            if (Fail) throw new IOException("cable pulled");
            progress?.Report(new MediaScanBatch(items[..1], 1, 1, false, false, "partial"));
            progress?.Report(new MediaScanBatch(items, 1, items.Length, false, true, "done"));
            return Task.FromResult<IReadOnlyList<MediaItem>>(items);
        }
    }
}
