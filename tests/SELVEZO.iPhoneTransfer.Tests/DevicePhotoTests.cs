/*
 * Tests for the photo sources and their helpers. They cover the iCloud Photos source, which needs
 * consent before it downloads placeholders; the hybrid source, which merges USB and iCloud scans;
 * the AFC library scan with its reusable index; deduplication across sources; iCloud folder
 * discovery; storage path keys; WPD metadata; the fall back from AFC to WPD; and signature
 * probing. Device access comes from FakeUsb, FakePlaceholders and the nested FakeAfc, which keeps
 * files in memory and counts info calls.
 */
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Device;

namespace SELVEZO.iPhoneTransfer.Tests;

public class DevicePhotoTests
{
    private static readonly DateTimeOffset T0 = new(2024, 3, 4, 5, 6, 7, TimeSpan.Zero);

    /// <summary>
    /// StableId joins the name and the source kind, so one name seen from two sources gives two
    /// items. The asset id is optional and feeds the deduplicator.
    /// </summary>
    private static MediaItem Item(string name, MediaKind kind, int seconds = 0, MediaSourceKind source = MediaSourceKind.UsbLocal, string? asset = null, long size = 10)
        => new(name + "|" + source, name, kind, size, T0.AddSeconds(seconds), SourceObjectId: "src:" + name, SourceKind: source, SourceAssetId: asset);

    [Fact]
    public async Task ICloudPlaceholderIsDownloadedOnlyAfterConsent()
    {
        // Every path counts as a placeholder here, so the single photo enumerates as cloud-only.
        var placeholders = new FakePlaceholders(_ => true);
        var (icloud, photos) = TestMedia.ICloud(placeholders);
        File.WriteAllText(Path.Combine(photos, "IMG_1.JPG"), "jpeg");
        var item = Assert.Single(await icloud.EnumerateAsync(null, default));
        Assert.Equal((MediaSourceKind.ICloudPlaceholder, CloudAvailability.Placeholder), (item.SourceKind, item.CloudAvailability));
        Assert.Equal(1, icloud.CountCloudPlaceholders([item]));

        using var copy = new MemoryStream();
        // Before consent the copy fails with an IOException that names iCloud, and nothing is
        // hydrated. After AllowHydrationForSession, the same call hydrates once and returns the
        // bytes.
        var refused = await Assert.ThrowsAsync<IOException>(() => icloud.CopyToAsync(item, copy, null, default));
        Assert.Contains("iCloud", refused.Message);
        Assert.Empty(placeholders.Hydrated);
        icloud.AllowHydrationForSession();
        await icloud.CopyToAsync(item, copy, null, default);
        Assert.Equal("jpeg", System.Text.Encoding.UTF8.GetString(copy.ToArray()));
        Assert.Single(placeholders.Hydrated);
    }

    [Fact]
    public async Task HybridMergesBatchesPairsAcrossSourcesAndReportsCompleteOnce()
    {
        var (icloud, photos) = TestMedia.ICloud();
        var movie = Path.Combine(photos, "IMG_0009.MOV");
        File.WriteAllText(movie, "mov");
        // The MOV is dated one second after the USB HEIC and shares its base name IMG_0009. The
        // hybrid pairs it to that HEIC as the Live Photo companion, so the MOV is not listed on
        // its own.
        File.SetLastWriteTime(movie, T0.AddSeconds(1).LocalDateTime);
        var usb = new FakeUsb([Item("IMG_0009.HEIC", MediaKind.Photo), Item("IMG_0010.JPG", MediaKind.Photo, 60)]);
        using var hybrid = new HybridIPhoneMediaSource(usb, usb, icloud);
        var batches = new List<MediaScanBatch>();
        var final = await hybrid.GetMediaProgressiveAsync("dev", false, new InlineProgress<MediaScanBatch>(batches.Add), default);

        // Newest first: IMG_0010 at T0+60 s, then the paired IMG_0009.
        Assert.Equal(["IMG_0010.JPG", "IMG_0009.HEIC"], final.Select(x => x.OriginalName));
        Assert.Equal((MediaKind.LivePhoto, "IMG_0009.MOV"), (final[1].Kind, final[1].CompanionName));
        // Exactly one batch is marked complete, and its item list is the same instance the scan
        // returns. A partial USB status appears while the results stream in.
        Assert.Equal([true], batches.Where(b => b.IsComplete).Select(b => b.IsComplete));
        Assert.Same(batches[^1].Items, final);
        Assert.Contains(batches, b => b.Status == "USB • partial");
        // The diagnostic starts with the USB source's own text and adds the iCloud part after a
        // bar.
        Assert.StartsWith("usb diag | ✓ iCloud Photos", hybrid.GetLastDiagnostic("dev"));

        // Once the USB side fails, the whole hybrid scan throws instead of returning the iCloud
        // items alone.
        usb.Fail = true;
        await Assert.ThrowsAsync<IOException>(() => hybrid.GetMediaProgressiveAsync("dev", false, null, default));
    }

    [Fact]
    public void AfcScanPairsLivePhotosSkipsSidecarsAndReusesTheIndex()
    {
        var fs = new FakeAfc();
        // The layout hits each rule: a HEIC+MOV pair, a JPG with THM and AAE sidecars, a lone MOV
        // in a second folder, a zero-size file, and a file directly under DCIM.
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
        // Three items remain, newest first. The sidecars, EMPTY.JPG and ROOT.JPG are left out, and
        // the HEIC becomes a LivePhoto whose companion id is the MOV path prefixed with afc:.
        Assert.Equal(["IMG_0003.MOV", "IMG_0002.JPG", "IMG_0001.HEIC"], first.Items.Select(x => x.OriginalName));
        Assert.Equal((MediaKind.LivePhoto, "afc:/DCIM/100APPLE/IMG_0001.MOV"), (first.Items[2].Kind, first.Items[2].CompanionSourceObjectId));
        // A scan with an empty index makes five info calls.
        Assert.Equal(5, first.InfoCalls);
        Assert.Equal(T0, first.Items[2].CaptureTime);
        Assert.True(batches[^1].IsComplete);
        Assert.Same(first.Items, batches[^1].Items);

        fs.Stats = 0;
        // Reusing the first scan's index cuts info calls to one and gives equal items; no progress
        // sink is passed this time.
        var again = AfcIPhoneMediaSource.ScanLibrary(fs, "udid", first.Index, null, default);
        Assert.Equal(1, again.InfoCalls);
        Assert.Equal(first.Items, again.Items);
    }

    [Fact]
    public void DeduplicatorPrefersThePhoneThenLocalICloudCopies()
    {
        // A.HEIC and A-other-name.HEIC share an asset id apart from case, so the USB copy wins.
        // The B.JPG placeholder matches local b.jpg on name, time and size, so the local copy
        // wins. The B.JPG of size 11 differs in size and stays. The audio item does not appear in
        // the result.
        var merged = UnifiedMediaDeduplicator.Merge(
        [
            Item("A.HEIC", MediaKind.Photo, 0, MediaSourceKind.ICloudLocal, "asset-1"),
            Item("A-other-name.HEIC", MediaKind.Photo, 0, MediaSourceKind.UsbLocal, "ASSET-1"),
            Item("B.JPG", MediaKind.Photo, 5, MediaSourceKind.ICloudPlaceholder),
            Item("b.jpg", MediaKind.Photo, 5, MediaSourceKind.ICloudLocal),
            Item("B.JPG", MediaKind.Photo, 5, MediaSourceKind.ICloudLocal, size: 11),
            Item("song.mp3", MediaKind.Audio, 9),
        ]);
        // The two items at time 5 come before the item at time 0.
        Assert.Equal(["b.jpg|ICloudLocal", "B.JPG|ICloudLocal", "A-other-name.HEIC|UsbLocal"], merged.Select(x => x.StableId));
        // A lower preference wins: USB 0, local iCloud 1, placeholder 2, and 9 for a kind outside
        // the enum.
        Assert.Equal([0, 1, 2, 9], new[] { MediaSourceKind.UsbLocal, MediaSourceKind.ICloudLocal, MediaSourceKind.ICloudPlaceholder, (MediaSourceKind)7 }
            .Select(k => UnifiedMediaDeduplicator.SourcePreference(Item("x", MediaKind.Photo, source: k))));
    }

    [Fact]
    public void RootLocatorFindsICloudPhotosAndLeavesICloudDriveOut()
    {
        var root = TestEnvironment.NewFolder();
        var pictures = Path.Combine(root, "Pictures");
        var user = Path.Combine(root, "user");
        // Two folders sit under Pictures/iCloud Photos, one under a synced iCloudDrive, and one is
        // a custom folder.
        foreach (var dir in new[] { "Pictures/iCloud Photos/Photos", "Pictures/iCloud Photos/Downloads", "user/iCloudDrive/iCloud Photos/Photos", "custom" })
            Directory.CreateDirectory(Path.Combine(root, dir));
        (string, string)[] syncRoots = [("Apple.CloudPhotos!S-1", Path.Combine(user, "iCloudDrive", "iCloud Photos")), ("Apple.iCloudDrive!S-1", Path.Combine(user, "iCloudDrive"))];

        // With no custom roots, the three folders under Pictures come back in this order. Nothing
        // under user/iCloudDrive appears, although a sync root points there.
        var found = new ICloudPhotosRootLocator(null, pictures, user, () => syncRoots).FindRoots();
        Assert.Equal(["iCloud Photos/Photos", "iCloud Photos/Downloads", "iCloud Photos"], found.Select(x => Path.GetRelativePath(pictures, x).Replace('\\', '/')));
        // Custom roots that do not exist are skipped, and an existing one replaces the defaults.
        // When none of them exists, the three defaults come back.
        Assert.Equal([Path.Combine(root, "custom")], new ICloudPhotosRootLocator([Path.Combine(root, "missing"), Path.Combine(root, "custom")], pictures, user, () => []).FindRoots());
        Assert.Equal(3, new ICloudPhotosRootLocator([Path.Combine(root, "missing")], pictures, user, () => []).FindRoots().Count);
        Assert.False(ICloudPhotosRootLocator.IsICloudPhotosSyncRoot("x!Photos", "/data/sync"));
    }

    [Fact]
    public void StorageDiscoveryOrdersAndNormalizesRoots()
    {
        // Keys are lower-cased, every separator becomes a backslash, doubled separators collapse
        // and a trailing one is dropped. A path made only of separators becomes <root>.
        Assert.Equal(@"internal storage\dcim", DeviceStorageDiscovery.NormalizePathKey(@"/Internal Storage//DCIM\"));
        Assert.Equal("<root>", DeviceStorageDiscovery.NormalizePathKey(@"\/"));
        Assert.Equal("DCIM", DeviceStorageDiscovery.LeafName("a/DCIM/"));
        Assert.True(DeviceStorageDiscovery.IsDcimPath(@"\Internal Storage\dcim"));
        // \Internal Storage and /internal storage/ share a key, so only the first spelling stays.
        // The DCIM root follows its parent, and \Other, though listed first, ends last.
        Assert.Equal([@"\Internal Storage", @"\Internal Storage\DCIM", @"\Other"],
            DeviceStorageDiscovery.OrderScanRoots([@"\Other", @"\Internal Storage", "/internal storage/"], [@"\Internal Storage\DCIM"]));
    }

    [Fact]
    public void WpdMetadataIsReadFromTheDeviceFileInfo()
    {
        // The info object is an anonymous type, so the extractor reads it by property name.
        // OriginalFileName wins over Name, Size is used when Length is 0, a DateCreated of
        // MinValue gives way to LastWriteTime, and a Duration of 90000 becomes 90 seconds.
        var odd = WpdObjectMetadataExtractor.FromFileInfo("o2", "fallback", new { Name = "o2", OriginalFileName = "IMG_2.HEIC", Length = 0L, Size = 7L, DateCreated = DateTime.MinValue, LastWriteTime = T0, Duration = 90_000 });
        Assert.Equal(("IMG_2.HEIC", 7L, T0, TimeSpan.FromSeconds(90)), (odd.Name, odd.Size, odd.Timestamp, odd.Duration));
        // With no info object, the fallback name and size 0 are used.
        Assert.Equal(("fallback", 0L), (WpdObjectMetadataExtractor.FromFileInfo("o3", "fallback", null).Name, WpdObjectMetadataExtractor.FromFileInfo("o3", "fallback", null).Size));
    }

    [Fact]
    public async Task AfcFailureFallsBackToWpdOnlyWhenOnePhoneIsConnected()
    {
        static ConnectedDevice Phone(string id) => new(id, "iPhone", "USB", TrustState.Trusted);
        // AFC always fails here. With two WPD phones the fall back has no single target, so the
        // scan for afc:B throws.
        var afc = new FakeUsb([]) { Fail = true, Devices = [Phone("afc:A"), Phone("afc:B")] };
        var wpd = new FakeUsb([]) { Devices = [Phone("wpd:1"), Phone("wpd:2")] };
        var usb = new UsbIPhoneMediaSource(afc, afc, wpd, wpd);
        await usb.GetConnectedDevicesAsync(default);
        await Assert.ThrowsAsync<IOException>(() => usb.GetMediaAsync("afc:B", default));
        (afc.Devices, wpd.Devices) = ([Phone("afc:B")], [Phone("wpd:2")]);
        // GetConnectedDevicesAsync runs again so the source sees the new lists. With one WPD phone
        // the scan falls back, and the diagnostic starts with the AFC error text.
        await usb.GetConnectedDevicesAsync(default);
        await usb.GetMediaAsync("afc:B", default);
        Assert.StartsWith("AFC lỗi (cable pulled)", usb.GetLastDiagnostic("afc:B"));
    }

    [Fact]
    public void SignatureProbeReadsMagicBytes()
    {
        // Header bytes decide: a JPEG start, the PNG signature, an ftyp box with a photo brand, or
        // the QuickTime brand. An unknown brand, or only two bytes, gives Other.
        Assert.Equal(MediaKind.Photo, LocalMediaSignatureProbe.Probe(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }));
        Assert.Equal(MediaKind.Photo, LocalMediaSignatureProbe.Probe(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }));
        Assert.Equal(MediaKind.Photo, LocalMediaSignatureProbe.Probe(Ftyp("heic")));
        Assert.Equal(MediaKind.Video, LocalMediaSignatureProbe.Probe(Ftyp("qt  ")));
        Assert.Equal(MediaKind.Other, LocalMediaSignatureProbe.Probe(Ftyp("abcd")));
        Assert.Equal(MediaKind.Other, LocalMediaSignatureProbe.Probe(new byte[] { 0xFF, 0xD8 }));
        var file = Path.Combine(TestEnvironment.NewFolder(), "IMG.jpg");
        // ffmpeg writes a MOV container under a .jpg name, so the probe reports Video from the
        // content. A missing file gives Other instead of throwing.
        TestMedia.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=16x16", "-frames:v", "1", "-f", "mov", file);
        Assert.Equal(MediaKind.Video, LocalMediaSignatureProbe.Probe(file));
        Assert.Equal(MediaKind.Other, LocalMediaSignatureProbe.Probe(file + ".missing"));
    }

    /// <summary>
    /// Builds the start of an ISO base media box: a big-endian size of 24, the type ftyp and a
    /// four-character brand.
    /// </summary>
    private static byte[] Ftyp(string brand) => [0, 0, 0, 24, .. "ftyp"u8, .. System.Text.Encoding.ASCII.GetBytes(brand)];

    /// <summary>
    /// Keeps files in a dictionary keyed by full path; folders exist only as prefixes of those
    /// keys.
    /// </summary>
    private sealed class FakeAfc : IAfcFileSystem
    {
        private readonly Dictionary<string, AfcFileInfo> _files = new();
        public int Stats { get; set; }

        public void Add(string path, long size, DateTimeOffset created) => _files[path] = new AfcFileInfo(false, size, created, null);

        /// <summary>
        /// Lists the first segment after path + '/', with repeats removed, so a folder appears once
        /// however many files it holds.
        /// </summary>
        public IReadOnlyList<string> ReadDirectory(string path, CancellationToken ct)
            => _files.Keys.Where(k => k.StartsWith(path + "/")).Select(k => k[(path.Length + 1)..].Split('/')[0]).Distinct().ToArray();

        /// <summary>
        /// Counts every call in Stats and returns null for any path that was not added, folders
        /// included.
        /// </summary>
        public AfcFileInfo? GetFileInfo(string path, CancellationToken ct)
        {
            Stats++;
            return _files.GetValueOrDefault(path);
        }
    }
}
