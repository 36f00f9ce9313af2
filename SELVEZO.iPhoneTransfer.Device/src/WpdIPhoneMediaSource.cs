/*
 * Lists Apple-looking portable devices through the MediaDevices library, scans their storage into
 * MediaItem inventories and copies single items into a caller's stream. Every MediaDevice call
 * runs inside a delegate handed to _worker, and connected sessions stay in _open so later scans
 * and copies reuse them, with one reconnect-and-retry when a reused session throws. A scan first
 * reports the cached inventory, then walks the storage tree breadth-first in EnumerateProgressive,
 * streaming batches, and may swap in the shell fallback reader's result. The final list is merged
 * with the cache when the walk was partial, saved back, and its diagnostic stored for
 * GetLastDiagnostic. Dispose cancels running work and closes the open sessions.
 */
using MediaDevices;
using SELVEZO.iPhoneTransfer.Core;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Collections;

namespace SELVEZO.iPhoneTransfer.Device;

public sealed class WpdIPhoneMediaSource : IProgressiveDeviceMediaSource, IDeviceMediaSource, IDeviceMediaDiagnostics, IDisposable
{
    /// <summary>
    /// Number of new items collected before FlushBatch sends them as one progress report; a smaller
    /// value gives more frequent, smaller reports.
    /// </summary>
    private const int ProgressiveBatchSize = 64;
    /// <summary>
    /// Cap on directories read in one walk; hitting it stops the walk and marks the result both
    /// truncated and incomplete.
    /// </summary>
    private const int MaxDirectories = 20_000;

    /// <summary>
    /// Connected sessions keyed by device id, ignoring case; GetOrConnect fills it and
    /// DropConnection and Dispose empty it, disconnecting each session they remove.
    /// </summary>
    private readonly Dictionary<string, MediaDevice> _open = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last diagnostic text per device id, overwritten at the end of every scan, including a failed
    /// one, and read back by GetLastDiagnostic.
    /// </summary>
    private readonly Dictionary<string,string> _diagnostics = new(StringComparer.OrdinalIgnoreCase);
    private readonly StaWorker _worker = new("SELVEZO iPhone WPD STA");
    private readonly ShellWpdFallbackReader _shellFallback = new();
    private readonly MediaInventoryCache _cache = new(null);
    /// <summary>
    /// Cancelled by Dispose; scans and copies link their caller's token to it so disposal also
    /// stops queued or running work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _disposed;

    /// <summary>
    /// A device with no DeviceId is identified by its FriendlyName, or by a new GUID when both are
    /// null; a blank FriendlyName is shown as "iPhone", and trust state always starts as Unknown.
    /// </summary>
    public Task<IReadOnlyList<ConnectedDevice>> GetConnectedDevicesAsync(CancellationToken ct) => _worker.InvokeAsync<IReadOnlyList<ConnectedDevice>>(() =>
    {
        ct.ThrowIfCancellationRequested();
        return MediaDevice.GetDevices()
            .Where(IsAppleLike)
            .Select(d => new ConnectedDevice(d.DeviceId ?? d.FriendlyName ?? Guid.NewGuid().ToString(), string.IsNullOrWhiteSpace(d.FriendlyName) ? "iPhone" : d.FriendlyName, "USB", TrustState.Unknown, d.Manufacturer, null))
            .ToList();
    }, ct);

    /// <summary>
    /// Plain scan with no deep refresh and no progress reporting, so the cache is still read and
    /// merged.
    /// </summary>
    public Task<IReadOnlyList<MediaItem>> GetMediaAsync(string deviceId, CancellationToken ct)
        => GetMediaProgressiveAsync(deviceId, false, null, ct);

    /// <summary>
    /// Returns the device's media, reporting cached items first and then live batches, while
    /// keeping a usable list when the device only partly answers. With deepRefresh the cache is
    /// cleared and never used as a fallback; without it, cached items stand in whenever the live
    /// scan is partial, empty or throws.
    /// </summary>
    public async Task<IReadOnlyList<MediaItem>> GetMediaProgressiveAsync(
        string deviceId,
        bool deepRefresh,
        IProgress<MediaScanBatch>? progress,
        CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
        // Rebinding ct makes every later call and every worker lambda observe both the caller's
        // cancellation and Dispose.
        ct = linked.Token;

        IReadOnlyList<MediaItem> cached = Array.Empty<MediaItem>();
        if (deepRefresh)
        {
            await _cache.ClearAsync(deviceId);
        }
        else
        {
            // Only cached items that pass the validity check and have a positive size are reused;
            // items read with failed metadata have size 0 and are therefore never carried over
            // from the cache.
            cached = (await _cache.LoadAsync(deviceId, ct))
                .Where(x => MediaInventoryValidity.IsUsable(x) && x.FileSize > 0)
                .ToArray();
            if (cached.Count > 0)
            {
                // The first report is marked as coming from the cache and not final, so the caller
                // can show the known inventory while the device is still being read.
                progress?.Report(new MediaScanBatch(cached, 0, cached.Count, true, false,
                    $"Đã nạp {cached.Count:N0} mục từ bộ nhớ đệm • đang kiểm tra iPhone…"));
            }
        }

        try
        {
            EnumerationResult result;
            try
            {
                result = await _worker.InvokeAsync(() =>
                {
                    // reused tells whether the session came from _open; only such a session gets
                    // the retry, because a fresh connection that fails has nothing stale to drop.
                    var d = GetOrConnect(deviceId, out var reused);
                    try { return EnumerateProgressive(d, cached, progress, ct); }
                    catch (Exception ex) when (reused && ex is not OperationCanceledException)
                    {
                        // A reused USB session can be stale; reconnect once and retry.
                        DropConnection(deviceId);
                        // The retry runs after DropConnection, so GetOrConnect opens a new
                        // session; a second failure is not caught here and falls to the handler
                        // below.
                        return EnumerateProgressive(GetOrConnect(deviceId, out _), cached, progress, ct);
                    }
                }, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A scan failure other than cancellation becomes an empty result flagged as
                // partial, so the shell fallback and the cache-merge steps below still get their
                // chance.
                result = new EnumerationResult(Array.Empty<MediaItem>(), "WPD_SCAN_FAILED: " + ex, 0, true);
            }

            var finalItems = result.Items;
            var diagnostic = result.Diagnostic;

            // When the WPD scan returns nothing or leaves names unresolved, try
            // the shell fallback reader and use its result if it is at least as
            // complete.
            var usedShellFallback = false;
            if (finalItems.Count == 0 || result.UnresolvedNames > 0)
            {
                try
                {
                    var fallbackItems = await _worker.InvokeAsync(() =>
                    {
                        var items = _shellFallback.EnumerateAppleIPhone(50_000, ct, out var shellDiagnostic);
                        // The shell reader's diagnostic is appended to the captured variable
                        // inside the worker lambda, and the change is visible once the await
                        // returns.
                        diagnostic = $"{diagnostic} | {shellDiagnostic}";
                        return items;
                    }, ct);

                    // The fallback wins ties: with 120 items from both readers the shell list is
                    // used, while an empty shell list never replaces anything.
                    if (fallbackItems.Count > 0 && fallbackItems.Count >= finalItems.Count)
                    {
                        finalItems = fallbackItems;
                        usedShellFallback = true;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    diagnostic = $"{diagnostic} | Explorer/WPD fallback: {ex.Message}";
                }
            }

            // A partially readable PTP object tree must not make the app look as
            // if a complete camera library disappeared. Keep the already-known
            // inventory and merge in the new objects.
            if (result.IsPartial && cached.Count > 0 && !deepRefresh)
            {
                // Only cached items from the same reader as the new result are kept, since shell
                // tokens and WPD object paths are copied by different code paths. New items then
                // overwrite cached ones with the same StableId: a cache of A and B merged with a
                // scan returning B' and C gives A, B' and C, newest capture first.
                var byId = cached.Where(x => IsShellToken(x.SourceObjectId) == usedShellFallback)
                    .GroupBy(x => x.StableId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                foreach (var item in finalItems) byId[item.StableId] = item;
                finalItems = byId.Values.OrderByDescending(x => x.CaptureTime).ToArray();
                diagnostic += " | DEVICE_SCAN_PARTIAL: một số nhánh WPD không đọc được; giữ lại cache cũ và ghép object mới.";
            }

            // Only a non-empty result is saved, so an empty scan never wipes the stored inventory.
            if (finalItems.Count > 0)
            {
                try { await _cache.SaveAsync(deviceId, finalItems, ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception cacheEx) { diagnostic += " | INVENTORY_CACHE_SAVE_FAILED: " + cacheEx.Message; }
            }
            else if (cached.Count > 0 && !deepRefresh)
            {
                finalItems = cached;
                diagnostic += " | DEVICE_SCAN_PARTIAL: quét hiện tại chưa trả về media; đang giữ inventory cache cũ.";
            }
            // The diagnostic is stored before the final report so a caller reacting to that report
            // can already read it.
            _diagnostics[deviceId] = diagnostic;
            progress?.Report(new MediaScanBatch(finalItems, result.DirectoriesVisited, finalItems.Count, false, true,
                finalItems.Count > 0 ? $"Đã tìm thấy {finalItems.Count:N0} mục • quét hoàn tất" : "Không tìm thấy media có thể đọc trên iPhone."));
            return finalItems;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // The exception message replaces any earlier diagnostic for this device.
            _diagnostics[deviceId] = ex.Message;
            if (cached.Count > 0 && !deepRefresh)
            {
                // When an older inventory exists, the failure is reported as a final batch of
                // cached items and the call returns them instead of throwing.
                progress?.Report(new MediaScanBatch(cached, 0, cached.Count, true, true,
                    $"DEVICE_SCAN_PARTIAL • đang dùng {cached.Count:N0} mục đã lưu • {ex.Message}"));
                return cached;
            }
            throw;
        }
    }

    /// <summary>
    /// Unknown device ids yield an empty string rather than throwing.
    /// </summary>
    public string GetLastDiagnostic(string deviceId) => _diagnostics.TryGetValue(deviceId, out var v) ? v : string.Empty;

    /// <summary>
    /// Removes the session from _open first so a later GetOrConnect reconnects even if Disconnect
    /// or Dispose throws; both errors are ignored.
    /// </summary>
    private void DropConnection(string id)
    {
        if (!_open.Remove(id, out var c)) return;
        try { c.Disconnect(); } catch { }
        try { c.Dispose(); } catch { }
    }

    /// <summary>
    /// True only when the id carries the shell reader's token prefix, ignoring case; null gives
    /// false. This decides both which cached items survive a merge and which reader CopyToAsync
    /// uses.
    /// </summary>
    private static bool IsShellToken(string? sourceObjectId) =>
        sourceObjectId?.StartsWith(ShellWpdFallbackReader.TokenPrefix, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Copies one item's bytes into destination without disposing it. Shell tokens go to the shell
    /// reader and everything else through a WPD download. An access refusal from either path is
    /// rethrown as an IOException that asks the user to unlock and trust the computer.
    /// </summary>
    public async Task CopyToAsync(string deviceId, MediaItem item, Stream destination, IProgress<long>? bytesProgress, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(item.SourceObjectId)) throw new InvalidOperationException("Media item không có đường dẫn nguồn WPD.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
        ct = linked.Token;
        try
        {
            await _worker.InvokeAsync(() =>
            {
                if (IsShellToken(item.SourceObjectId))
                {
                    _shellFallback.CopyTokenToStream(item.SourceObjectId!, destination, bytesProgress, ct, item.OriginalName);
                    return true;
                }

                void Download(MediaDevice device)
                {
                    // leaveOpen is true so disposing the counting wrapper after each attempt
                    // leaves the caller's stream usable for a retry and for the caller.
                    using var counting = new CountingWriteStream(destination, bytesProgress, ct, true);
                    device.DownloadFile(item.SourceObjectId!, counting);
                }
                var d = GetOrConnect(deviceId, out var reused);
                try { Download(d); }
                catch (Exception ex) when (reused && destination.CanSeek && ex is not OperationCanceledException and not UnauthorizedAccessException)
                {
                    DropConnection(deviceId);
                    // Truncating and rewinding keeps the retry from appending a second copy after
                    // the bytes the failed attempt already wrote.
                    destination.SetLength(0); destination.Position = 0;
                    Download(GetOrConnect(deviceId, out _));
                }
                return true;
            }, ct);
        }
        catch (UnauthorizedAccessException ex) { throw new IOException("iPhone từ chối truy cập. Hãy mở khóa máy và kiểm tra trạng thái Tin cậy máy tính.", ex); }
    }

    /// <summary>
    /// Write-only wrapper that forwards bytes to the inner stream, checks cancellation before each
    /// write and reports the running total. Writes of 4096 then 1000 bytes report 4096 then 5096.
    /// </summary>
    private sealed class CountingWriteStream : Stream
    {
        private readonly Stream _inner;
        private readonly IProgress<long>? _progress;
        private readonly CancellationToken _ct;
        private readonly bool _leaveOpen;
        private long _count;
        public CountingWriteStream(Stream inner, IProgress<long>? progress, CancellationToken ct, bool leaveOpen)
        { _inner = inner; _progress = progress; _ct = ct; _leaveOpen = leaveOpen; }
        public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => true;
        /// <summary>
        /// Length and Position both report bytes written so far; Position cannot be set.
        /// </summary>
        public override long Length => _count; public override long Position { get => _count; set => throw new NotSupportedException(); }
        public override void Flush() => _inner.Flush();
        public override void Write(byte[] buffer, int offset, int count)
        {
            _ct.ThrowIfCancellationRequested();
            _inner.Write(buffer, offset, count);
            _count += count;
            _progress?.Report(_count);
        }
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            _ct.ThrowIfCancellationRequested();
            _inner.Write(buffer);
            _count += buffer.Length;
            _progress?.Report(_count);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_leaveOpen) _inner.Dispose();
            base.Dispose(disposing);
        }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        /// <summary>
        /// Passes through to the inner stream, unlike Seek, which is refused.
        /// </summary>
        public override void SetLength(long value) => _inner.SetLength(value);
    }

    /// <summary>
    /// Returns the cached session for id, or finds the device by id, ignoring case, and connects
    /// it. The session is stored only after Connect succeeds, so a failed connect leaves _open
    /// unchanged. Both failures surface as IOException with a user-facing message.
    /// </summary>
    private MediaDevice GetOrConnect(string id, out bool reused)
    {
        reused = _open.TryGetValue(id, out var c);
        if (c != null) return c;
        var device = MediaDevice.GetDevices().FirstOrDefault(d => string.Equals(d.DeviceId, id, StringComparison.OrdinalIgnoreCase))
             ?? throw new IOException("Không tìm thấy iPhone. Hãy cắm lại cáp USB/USB-C.");
        try { device.Connect(); } catch (Exception ex) { throw new IOException("Không thể mở iPhone. Hãy mở khóa thiết bị và kiểm tra Tin cậy máy tính.", ex); }
        _open[id] = device; return device;
    }
    /// <summary>
    /// Name and manufacturer are joined and searched for "iphone" or "apple", ignoring case, so a
    /// match in either field is enough.
    /// </summary>
    private static bool IsAppleLike(MediaDevice d) => (d.FriendlyName + " " + d.Manufacturer).Contains("iphone", StringComparison.OrdinalIgnoreCase) || (d.FriendlyName + " " + d.Manufacturer).Contains("apple", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks every discovered storage root breadth-first and returns the classified items, a
    /// diagnostic line, the directory count, whether any listing failed or the cap was hit, and how
    /// many names could not be resolved. Files already in the cache by path are reused without
    /// touching the device; everything else is read and classified one object at a time.
    /// </summary>
    private static EnumerationResult EnumerateProgressive(
        MediaDevice device,
        IReadOnlyList<MediaItem> cachedItems,
        IProgress<MediaScanBatch>? progress,
        CancellationToken ct)
    {
        var roots = DiscoverStorageRoots(device);
        if (roots.Count == 0)
        {
            // Having no root at all is treated as a failure so the caller's retry and shell
            // fallback can run.
            throw new IOException("Đã nhận iPhone nhưng chưa đọc được Internal Storage. File Explorer có thể thấy thiết bị nhưng WPD chưa trả về storage cho ứng dụng.");
        }

        var queue = new Queue<(string Path, int Depth)>();
        foreach (var root in roots)
        {
            queue.Enqueue((root, 0));
        }
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var all = new ProgressiveMediaInventory();
        // Cached items indexed by normalized source path; when paths collide the first item wins.
        var cachedByPath = cachedItems
            .Where(x => !string.IsNullOrWhiteSpace(x.SourceObjectId))
            .GroupBy(x => DeviceStorageDiscovery.NormalizePathKey(x.SourceObjectId!))
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Maps each cached Live Photo's companion path to its still's path, both normalized, so a
        // sidecar can later be checked against the stills seen in this scan.
        var cachedSidecars = cachedItems
            .Where(x => x.Kind == MediaKind.LivePhoto
                && !string.IsNullOrWhiteSpace(x.CompanionSourceObjectId)
                && !string.IsNullOrWhiteSpace(x.SourceObjectId))
            .GroupBy(x => DeviceStorageDiscovery.NormalizePathKey(x.CompanionSourceObjectId!))
            .ToDictionary(g => g.Key, g => DeviceStorageDiscovery.NormalizePathKey(g.First().SourceObjectId!), StringComparer.OrdinalIgnoreCase);
        var scannedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var deferredSidecars = new List<string>();
        var batch = new List<MediaItem>(ProgressiveBatchSize);
        var unknownObjects = 0;
        var unresolvedNames = 0;
        var sidecars = 0;
        var directoriesVisited = 0;
        var truncated = false;
        var incomplete = false;

        // Without a progress sink the batch is just emptied so it does not grow. forceStatus sends
        // a report even with no new items, so the directory count keeps moving during long
        // stretches without media.
        void FlushBatch(bool forceStatus = false)
        {
            if (progress == null)
            {
                batch.Clear();
                return;
            }
            if (batch.Count == 0 && !forceStatus) return;
            var copy = batch.ToArray();
            batch.Clear();
            progress.Report(new MediaScanBatch(
                copy,
                directoriesVisited,
                all.Count,
                false,
                false,
                $"Đã tìm thấy {all.Count:N0} mục • đã quét {directoriesVisited:N0} thư mục • đang quét…"));
        }

        // Reads one object's metadata and turns it into a MediaItem, or only bumps a counter.
        // Sidecars, objects that do not classify, and objects whose name does not classify are
        // each counted separately and skipped.
        void EmitFile(string file)
        {
            var fallbackName = DeviceStorageDiscovery.LeafName(file);
            var obj = ReadObjectMetadata(device, file, fallbackName);

            // Apple sidecar objects are counted but must not surface as
            // standalone items.
            if (MediaClassifier.IsAppleSidecar(obj))
            {
                sidecars++;
                return;
            }

            var kind = MediaClassifier.Classify(obj);
            if (kind == MediaKind.Other)
            {
                unknownObjects++;
                return;
            }

            // Objects whose name does not classify as media are counted as
            // unresolved and skipped.
            if (MediaClassifier.Classify(obj.Name) == MediaKind.Other)
            {
                // These counts are returned as UnresolvedNames, and any value above zero makes the
                // caller try the shell fallback reader.
                unresolvedNames++;
                return;
            }

            var item = new MediaItem(
                StableId(device.DeviceId ?? "device", obj.PersistentUniqueId ?? file, obj.Size, obj.Timestamp),
                obj.Name, kind, obj.Size, obj.Timestamp, obj.Width, obj.Height, Duration: obj.Duration,
                SourceObjectId: file, PersistentIdentifier: obj.PersistentUniqueId);
            all.Upsert(item);
            batch.Add(item);
            // Reaching 64 items sends them at once; the remainder goes out with the next periodic
            // or final flush.
            if (batch.Count >= ProgressiveBatchSize) FlushBatch();
        }

        while (queue.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (current, depth) = queue.Dequeue();
            // Roots start at depth 0, so directories down to depth 32 are read and anything deeper
            // is dropped without counting.
            if (depth > 32) continue;
            var key = DeviceStorageDiscovery.NormalizePathKey(current);
            // Roots and children can name the same folder in different spellings; the normalized
            // key makes each one be read only once.
            if (!visited.Add(key)) continue;

            directoriesVisited++;
            // The counter is raised before the check, so 20,000 directories are read and the walk
            // stops on the 20,001st, which is then the reported count.
            if (directoriesVisited > MaxDirectories)
            {
                truncated = true;
                incomplete = true;
                break;
            }

            var files = TryGetFiles(device, current, out var filesFailed);
            if (filesFailed) incomplete = true;
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                var normalizedFile = DeviceStorageDiscovery.NormalizePathKey(file);
                // Every file path seen is recorded, cached or not, so the deferred sidecar check
                // below knows which stills this scan returned.
                scannedPaths.Add(normalizedFile);

                // Reuse cached metadata for objects already known instead of
                // reading them from the device again.
                if (cachedByPath.TryGetValue(normalizedFile, out var cachedItem))
                {
                    all.Upsert(cachedItem);
                    continue;
                }

                // A cached Live Photo sidecar is only read again when its still
                // is missing from this scan; decide after the traversal.
                if (cachedSidecars.ContainsKey(normalizedFile))
                {
                    deferredSidecars.Add(file);
                    continue;
                }

                // Each object is probed and classified on its own; one unreadable
                // object must not hide the rest of the branch.
                EmitFile(file);
            }

            var dirs = TryGetDirectories(device, current, out var dirsFailed);
            if (dirsFailed) incomplete = true;
            foreach (var d in dirs)
            {
                queue.Enqueue((d, depth + 1));
            }

            // Every 25th directory forces a status report even when no new items arrived.
            if ((directoriesVisited % 25) == 0) FlushBatch(forceStatus: true);
        }

        // Sidecars whose paired still was not returned by this scan are
        // classified on their own.
        foreach (var sidecarPath in deferredSidecars)
        {
            ct.ThrowIfCancellationRequested();
            // The lookup key is the normalized sidecar path, which is always present because only
            // such paths were deferred; the sidecar is read only when its paired still did not
            // appear anywhere in the walk.
            if (!scannedPaths.Contains(cachedSidecars[DeviceStorageDiscovery.NormalizePathKey(sidecarPath)]))
            {
                EmitFile(sidecarPath);
            }
        }

        FlushBatch(forceStatus: true);

        // Live Photo grouping runs on the full snapshot after the walk, so the returned items can
        // differ from the ones already streamed in batches.
        var classified = MediaClassifier.GroupLivePhotos(all.Snapshot());
        var photos = classified.Count(x => x.Kind is MediaKind.Photo or MediaKind.LivePhoto);
        var videos = classified.Count(x => x.Kind == MediaKind.Video);
        var audio = classified.Count(x => x.Kind == MediaKind.Audio);
        // The label only reflects whether any root looks like Internal Storage; it does not change
        // the result.
        var storageName = roots.FirstOrDefault(DeviceStorageDiscovery.LooksLikeInternalStorage) != null
            ? "✓ Internal Storage" : "✓ iPhone storage";
        var suffix = truncated ? " • đã chạm giới hạn an toàn 20.000 thư mục" : string.Empty;
        var extras = unknownObjects > 0 || sidecars > 0 ? $" • {unknownObjects:N0} object chưa phân loại • {sidecars:N0} sidecar" : string.Empty;
        var resultDiag = classified.Count > 0
            ? $"{storageName} • WPD/PTP progressive: quét {directoriesVisited:N0} thư mục • {photos:N0} ảnh • {videos:N0} video • {audio:N0} âm thanh{extras}{suffix}"
            : $"{storageName} • WPD/PTP đã quét {directoriesVisited:N0} thư mục nhưng chưa trả về object media có thể phân loại{extras}{suffix}";
        if (unresolvedNames > 0) resultDiag += $" • {unresolvedNames:N0} mục chưa đọc được tên/định dạng gốc";
        // incomplete becomes IsPartial, which lets the caller merge this result with the cached
        // inventory instead of replacing it.
        return new EnumerationResult(classified, resultDiag, directoriesVisited, incomplete, unresolvedNames);
    }

    /// <summary>
    /// Any read or extraction failure yields metadata with the fallback name, size 0 and the
    /// minimum timestamp, so one bad object does not stop the walk.
    /// </summary>
    private static WpdObjectMetadata ReadObjectMetadata(MediaDevice device, string file, string fallbackName)
    {
        try
        {
            var info = device.GetFileInfo(file);
            return WpdObjectMetadataExtractor.FromFileInfo(file, fallbackName, info);
        }
        catch
        {
            return new WpdObjectMetadata(file, fallbackName, 0L, DateTimeOffset.MinValue);
        }
    }

    /// <summary>
    /// Gathers candidate roots from the library's drive list, then probes fixed root spellings,
    /// keeping those that list anything plus their subdirectories. Finally it adds one level of
    /// children under every root found so far. The snapshot taken by ToArray means children added
    /// in that loop are not expanded again.
    /// </summary>
    private static List<string> DiscoverStorageRoots(MediaDevice device)
    {
        var roots = new List<string>();
        foreach (var raw in TryGetDriveRootsViaReflection(device))
        {
            AddCandidate(roots, raw);
        }
        foreach (var candidate in new[] { @"\", @"/", "Internal Storage", @"\Internal Storage", @"/Internal Storage" })
        {
            var dirs = SafeGetDirectories(device, candidate);
            var files = SafeGetFiles(device, candidate);
            if (dirs.Count > 0 || files.Count > 0) AddCandidate(roots, candidate);
            foreach (var directory in dirs) AddCandidate(roots, directory);
        }

        foreach (var current in roots.ToArray())
        {
            foreach (var child in SafeGetDirectories(device, current))
            {
                AddCandidate(roots, child);
            }
        }
        return DeviceStorageDiscovery.OrderRecursiveRoots(roots).ToList();
    }

    /// <summary>
    /// Skips blank paths and paths whose normalized key is blank or already present; the first
    /// spelling of a path is the one kept.
    /// </summary>
    private static void AddCandidate(List<string> list, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var key = DeviceStorageDiscovery.NormalizePathKey(path);
        if (string.IsNullOrWhiteSpace(key)) return;
        // Each insert rescans the list and renormalizes every entry, which is fine for the few
        // roots expected.
        if (list.Any(x => DeviceStorageDiscovery.NormalizePathKey(x) == key)) return;
        list.Add(path);
    }

    /// <summary>
    /// Calls a public parameterless GetDrives method when the device type has one and reads a path
    /// from each returned object. Any failure just ends the search, keeping paths already
    /// collected.
    /// </summary>
    private static IEnumerable<string> TryGetDriveRootsViaReflection(MediaDevice device)
    {
        var result = new List<string>();
        try
        {
            var method = device.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "GetDrives" && m.GetParameters().Length == 0);
            if (method?.Invoke(device, null) is not IEnumerable drives)
                return result;
            foreach (var obj in drives)
            {
                if (obj == null) continue;
                var path = TryExtractPath(obj);
                if (!string.IsNullOrWhiteSpace(path)) result.Add(path!);
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// A string is returned as is. Otherwise the first non-blank value of FullName, DevicePath or
    /// Path is returned, while Name is accepted only when it contains a path separator. Failing
    /// those, a RootDirectory value is searched the same way, and a self-reference is not followed.
    /// </summary>
    private static string? TryExtractPath(object value)
    {
        if (value is string s) return s;
        var t = value.GetType();
        foreach (var propertyName in new[] { "FullName", "DevicePath", "Path", "Name" })
        {
            try
            {
                var p = t.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
                var path = p?.GetValue(value)?.ToString();
                if (!string.IsNullOrWhiteSpace(path) && (path.Contains('\\') || path.Contains('/') || propertyName != "Name"))
                    return path;
            }
            catch { }
        }
        try
        {
            var rootProp = t.GetProperty("RootDirectory", BindingFlags.Public | BindingFlags.Instance);
            var root = rootProp?.GetValue(value);
            if (root != null && !ReferenceEquals(root, value))
            {
                return TryExtractPath(root);
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Used only during root discovery, where an unreadable candidate is just skipped.
    /// </summary>
    private static List<string> SafeGetDirectories(MediaDevice device, string path)
    {
        try { return device.GetDirectories(path).ToList(); } catch { return new List<string>(); }
    }

    private static List<string> SafeGetFiles(MediaDevice device, string path)
    {
        try { return device.GetFiles(path).ToList(); } catch { return new List<string>(); }
    }

    /// <summary>
    /// Unlike SafeGetDirectories, this reports the failure so the walk can mark its result
    /// incomplete.
    /// </summary>
    private static List<string> TryGetDirectories(MediaDevice device, string path, out bool failed)
    {
        try { failed = false; return device.GetDirectories(path).ToList(); }
        catch { failed = true; return new List<string>(); }
    }

    private static List<string> TryGetFiles(MediaDevice device, string path, out bool failed)
    {
        try { failed = false; return device.GetFiles(path).ToList(); }
        catch { failed = true; return new List<string>(); }
    }

    /// <summary>
    /// UnresolvedNames defaults to 0, which is what the failure result built by
    /// GetMediaProgressiveAsync relies on.
    /// </summary>
    private sealed record EnumerationResult(
        IReadOnlyList<MediaItem> Items,
        string Diagnostic,
        int DirectoriesVisited,
        bool IsPartial,
        int UnresolvedNames = 0);

    /// <summary>
    /// The first 12 bytes of the SHA-256 digest become 24 uppercase hex characters; the timestamp
    /// uses the round-trip format so equal instants always produce the same text.
    /// </summary>
    private static string StableId(string deviceId, string path, long size, DateTimeOffset time) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{deviceId}|{path}|{size}|{time:O}"))[..12]);
    /// <summary>
    /// A second call returns at once. Running work is cancelled first, then the sessions are closed
    /// on the worker with a three-second wait, and the worker is disposed even if that wait times
    /// out or throws.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancel any enumeration/copy that is queued or still running before
        // tearing down the WPD sessions.
        try { _lifetime.Cancel(); } catch { }
        try
        {
            _worker.InvokeAsync(() =>
            {
                foreach (var d in _open.Values)
                {
                    try { d.Disconnect(); } catch { }
                    try { d.Dispose(); } catch { }
                }
                _open.Clear();
                return true;
            }, CancellationToken.None).Wait(TimeSpan.FromSeconds(3));
        }
        catch { }
        _worker.Dispose();
    }
}
