/*
 * Lists connected iPhones over AFC, indexes their Camera Roll, and copies single files off the
 * device. Device ids and object ids both carry the "afc:" prefix, which is stripped to get the
 * device UDID or the on-device path. One AfcSession is opened lazily per UDID and shared by
 * scanning and copying. If a scan or copy fails for a reason other than cancellation or access,
 * its session is dropped and the operation is retried once on a fresh one. File sizes and
 * timestamps are cached per device, so later scans only stat files they have not seen before.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Device.Native;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Reads the Camera Roll (DCIM) of a connected, trusted iPhone over AFC.
/// </summary>
public sealed class AfcIPhoneMediaSource : IProgressiveDeviceMediaSource, IDeviceMediaDiagnostics, IDisposable
{
    public const string DevicePrefix = "afc:";
    public const string ObjectPrefix = "afc:";
    public const string PairingSetupHint = "pairing-setup-failed";
    private const int BatchSize = 64;
    /// <summary>
    /// Open sessions keyed by UDID, case-insensitively; guarded by _sync like the two dictionaries
    /// below.
    /// </summary>
    private readonly Dictionary<string, AfcSession> _sessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Display names found during device listing, passed to AfcSession.Open so access messages can
    /// name the phone.
    /// </summary>
    private readonly Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the prefixed device id, the same form GetLastDiagnostic receives.
    /// </summary>
    private readonly Dictionary<string, string> _diagnostics = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private readonly AfcIndexCache _index;

    public AfcIPhoneMediaSource() : this(new AfcIndexCache()) { }

    internal AfcIPhoneMediaSource(AfcIndexCache index) => _index = index;

    public static bool IsAfcDevice(string? deviceId) => deviceId?.StartsWith(DevicePrefix, StringComparison.OrdinalIgnoreCase) == true;

    public static bool IsAfcItem(MediaItem item) => item.SourceObjectId?.StartsWith(ObjectPrefix, StringComparison.OrdinalIgnoreCase) == true;

    public static string AccessMessage(TrustState state, string? name, string? hint = null)
        => hint == PairingSetupHint ? AfcSession.PairingSetupMessage(name) : AfcSession.MessageFor(state, name);

    /// <summary>
    /// Ids without the prefix pass through unchanged, so "afc:ABC" and "ABC" both yield "ABC".
    /// </summary>
    private static string Udid(string deviceId) => IsAfcDevice(deviceId) ? deviceId[DevicePrefix.Length..] : deviceId;

    public Task<IReadOnlyList<ConnectedDevice>> GetConnectedDevicesAsync(CancellationToken ct)
        => Task.Run<IReadOnlyList<ConnectedDevice>>(() =>
        {
            // With the native library missing, no devices are reported instead of an error being
            // thrown.
            if (!LibimobiledeviceNative.IsAvailable) return Array.Empty<ConnectedDevice>();
            var result = new List<ConnectedDevice>();
            foreach (var udid in AfcSession.ListDevices())
            {
                ct.ThrowIfCancellationRequested();
                var probe = AfcSession.Probe(udid);
                var name = string.IsNullOrWhiteSpace(probe.Name) ? "iPhone" : probe.Name;
                lock (_sync)
                {
                    _names[udid] = name;
                    _diagnostics[DevicePrefix + udid] = "AFC " + probe.Trust + " • " + probe.Diagnostic;
                }
                // The hint is set when the probe diagnostic ends in "pairing-setup"; AccessMessage
                // later uses it to pick the pairing message over the trust-state one.
                result.Add(new ConnectedDevice(DevicePrefix + udid, name, "USB", probe.Trust, "Apple",
                    probe.Diagnostic.EndsWith("pairing-setup", StringComparison.Ordinal) ? PairingSetupHint : null));
            }
            return result;
        }, ct);

    public Task<IReadOnlyList<MediaItem>> GetMediaAsync(string deviceId, CancellationToken ct)
        => GetMediaProgressiveAsync(deviceId, false, null, ct);

    public Task<IReadOnlyList<MediaItem>> GetMediaProgressiveAsync(
        string deviceId, bool deepRefresh, IProgress<MediaScanBatch>? progress, CancellationToken ct)
    {
        return Task.Run<IReadOnlyList<MediaItem>>(() =>
        {
            var udid = Udid(deviceId);
            var session = GetSession(udid)!;
            try
            {
                return Scan(session, udid, deepRefresh, progress, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not IPhoneAccessException)
            {
                DropSession(udid);
                return Scan(GetSession(udid)!, udid, deepRefresh, progress, ct);
            }
        }, ct);
    }

    private IReadOnlyList<MediaItem> Scan(AfcSession session, string udid, bool deepRefresh, IProgress<MediaScanBatch>? progress, CancellationToken ct)
    {
        // A deep refresh starts from an empty cache, so every file is statted again and the saved
        // index is replaced.
        var known = deepRefresh ? new Dictionary<string, AfcIndexEntry>() : _index.Load(udid);
        var scan = ScanLibrary(session, udid, known, progress, ct);
        try { _index.Save(udid, scan.Index); } catch { /* a best-effort cache must never fail the scan */ }
        lock (_sync) _diagnostics[DevicePrefix + udid] = scan.Diagnostic;
        return scan.Items;
    }

    /// <summary>AFC has no bulk record listing, so the full tree is walked, but each file is
    /// statted only once: the answers are kept in the index and reused by later scans.</summary>
    internal sealed record ScanResult(IReadOnlyList<MediaItem> Items, Dictionary<string, AfcIndexEntry> Index, string Diagnostic, int InfoCalls);

    internal static ScanResult ScanLibrary(
        IAfcFileSystem fs, string udid, IReadOnlyDictionary<string, AfcIndexEntry> known, IProgress<MediaScanBatch>? progress, CancellationToken ct)
    {
        var items = new List<MediaItem>();
        // Holds only entries found in this scan, so files deleted from the phone drop out of the
        // saved index.
        var seen = new Dictionary<string, AfcIndexEntry>(StringComparer.Ordinal);
        var batch = new List<MediaItem>(BatchSize);
        var folders = 0;
        var skipped = 0;
        var reads = 0;
        // Sorting makes batch order deterministic across scans.
        foreach (var folder in fs.ReadDirectory("/DCIM", ct).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var path = "/DCIM/" + folder;
            // Only names classified as Other are walked as folders; a media file lying directly in
            // /DCIM is skipped.
            if (MediaClassifier.Classify(folder) != MediaKind.Other) continue;
            IReadOnlyList<string> names;
            // An unreadable folder is skipped and not counted in the folder total.
            try { names = fs.ReadDirectory(path, ct); } catch (IOException) { continue; }
            folders++;
            foreach (var name in names.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();
                var kind = MediaClassifier.Classify(name);
                if (kind is MediaKind.Other or MediaKind.Thumbnail) { skipped++; continue; }
                var id = path + "/" + name;
                // A cache hit avoids a GetFileInfo round trip; reads counts only the misses.
                if (!known.TryGetValue(id, out var entry))
                {
                    reads++;
                    var info = fs.GetFileInfo(id, ct);
                    // Such files are not added to the index, so they are statted again on the next
                    // scan.
                    if (info is null || info.IsDirectory || info.Size <= 0) { skipped++; continue; }
                    // Creation time is preferred; with neither time present the entry stores 0,
                    // which becomes DateTimeOffset.MinValue below.
                    var stamp = info.Created ?? info.Modified;
                    entry = new AfcIndexEntry(info.Size, stamp?.ToUnixTimeMilliseconds() ?? 0);
                }
                seen[id] = entry;
                var captured = entry.CreatedUnixMs > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds(entry.CreatedUnixMs).ToLocalTime()
                    : DateTimeOffset.MinValue;
                // The id hashes UDID, path and size, so a file whose stored size changes gets a
                // new id.
                var item = new MediaItem(StableId(udid, id, entry.Size), name, kind, entry.Size, captured, SourceObjectId: ObjectPrefix + id);
                items.Add(item);
                batch.Add(item);
                // Emits every 64 items rather than per file.
                if (batch.Count >= BatchSize) Report(false);
            }
            // Forced at each folder end, even with an empty batch, so listeners see updated folder
            // counts.
            Report(force: true);
        }

        // Pairing runs only after every folder is read, since a still and its video may appear in
        // different batches.
        var paired = PairLivePhotosByName(items);
        var photos = paired.Count(x => x.Kind is MediaKind.Photo or MediaKind.LivePhoto);
        var videos = paired.Count(x => x.Kind == MediaKind.Video);
        var diagnostic = "✓ Apple AFC (USB) • " + folders.ToString("N0") + " thư mục DCIM • " + photos.ToString("N0") + " ảnh • " + videos.ToString("N0") + " video"
            + (skipped > 0 ? " • bỏ qua " + skipped.ToString("N0") + " file phụ" : "")
            + " • " + reads.ToString("N0") + " file mới đọc thông tin";
        // Sent as complete so listeners swap their incremental batches for the paired list, in
        // which stills carry their videos.
        progress?.Report(new MediaScanBatch(paired, folders, paired.Count, IsFromCache: false, IsComplete: true,
            Status: paired.Count > 0 ? "Đã tìm thấy " + paired.Count.ToString("N0") + " mục • quét hoàn tất" : "iPhone không có ảnh/video trong Camera Roll (DCIM)."));
        return new ScanResult(paired, seen, diagnostic, reads);

        void Report(bool force = false)
        {
            // Without a listener the batch is just cleared so it cannot grow.
            if (progress is null || (batch.Count == 0 && !force))
            {
                batch.Clear();
                return;
            }
            progress.Report(new MediaScanBatch(batch.ToArray(), folders, items.Count, IsFromCache: false, IsComplete: false,
                Status: "Đã tìm thấy " + items.Count.ToString("N0") + " mục • " + folders.ToString("N0") + " thư mục DCIM • đang quét…"));
            batch.Clear();
        }
    }

    public Task CopyToAsync(string deviceId, MediaItem item, Stream destination, IProgress<long>? bytesProgress, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            if (!IsAfcItem(item)) throw new InvalidOperationException("Mục này không đến từ kết nối AFC.");
            var udid = Udid(deviceId);
            // The remainder after the prefix is the on-device path, e.g.
            // "afc:/DCIM/100APPLE/IMG_0001.HEIC" gives "/DCIM/100APPLE/IMG_0001.HEIC".
            var path = item.SourceObjectId[ObjectPrefix.Length..];
            try
            {
                GetSession(udid)!.CopyFile(path, destination, bytesProgress, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not IPhoneAccessException && destination.CanSeek)
            {
                DropSession(udid);
                // Partial output from the failed attempt is discarded before copying again from
                // the start.
                destination.SetLength(0);
                destination.Position = 0;
                GetSession(udid)!.CopyFile(path, destination, bytesProgress, ct);
            }
        }, ct);
    }

    public string GetLastDiagnostic(string deviceId) { lock (_sync) return _diagnostics.TryGetValue(deviceId, out var d) ? d : string.Empty; }

    private AfcSession? GetSession(string udid)
    {
        lock (_sync)
        {
            if (_sessions.TryGetValue(udid, out var session)) return session;
            // Opening inside the lock keeps two callers from opening sessions for the same UDID at
            // once.
            session = AfcSession.Open(udid, _names.GetValueOrDefault(udid));
            _sessions[udid] = session;
            return session;
        }
    }

    private void DropSession(string udid)
    {
        AfcSession? session;
        // The session is removed under the lock but disposed outside it, so a slow dispose does
        // not block other callers.
        lock (_sync) _sessions.Remove(udid, out session);
        session?.Dispose();
    }

    /// <summary>A Live Photo pair is recognised by its sibling video (same folder, same stem).
    /// Its still is re-tagged <see cref="MediaKind.LivePhoto"/> and carries the video as
    /// <see cref="MediaItem.CompanionSourceObjectId"/>.</summary>
    internal static IReadOnlyList<MediaItem> PairLivePhotosByName(IReadOnlyList<MediaItem> items)
    {
        // Builds folder plus file stem, e.g. "/DCIM/100APPLE/IMG_0001" for both IMG_0001.HEIC and
        // IMG_0001.MOV, compared case-insensitively.
        static string Key(MediaItem x)
        {
            var path = x.SourceObjectId[ObjectPrefix.Length..];
            var slash = path.LastIndexOf('/');
            return (slash > 0 ? path[..slash] : "") + "/" + Path.GetFileNameWithoutExtension(x.OriginalName);
        }
        var movies = items.Where(x => x.Kind == MediaKind.Video)
            .GroupBy(Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var used = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<MediaItem>(items.Count);
        foreach (var photo in items.Where(x => x.Kind == MediaKind.Photo))
            if (movies.TryGetValue(Key(photo), out var movie) && used.Add(movie.StableId))
                result.Add(photo with { Kind = MediaKind.LivePhoto, CompanionSourceObjectId = movie.SourceObjectId, CompanionName = movie.OriginalName });
            else result.Add(photo);
        // Videos that were paired leave the list and survive only as companions; unpaired videos
        // and other kinds are kept.
        result.AddRange(items.Where(x => x.Kind != MediaKind.Photo && !used.Contains(x.StableId)));
        // Newest first; items without a timestamp carry MinValue and sort last.
        return result.OrderByDescending(x => x.CaptureTime).ToList();
    }

    private static string StableId(string udid, string path, long size)
        => "afc-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(udid + "|" + path + "|" + size)).AsSpan(0, 12));

    public void Dispose()
    {
        AfcSession[] sessions;
        // The sessions are taken and cleared under the lock, then disposed outside it.
        lock (_sync) { sessions = _sessions.Values.ToArray(); _sessions.Clear(); }
        foreach (var session in sessions) session.Dispose();
    }
}
