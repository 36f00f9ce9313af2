using System.Security.Cryptography;
using System.Text;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// The iCloud Photos folders of iCloud for Windows as a media source. Files still on iCloud only
/// (placeholders) are listed, but downloaded only after the user agreed for this session.
/// </summary>
public sealed class WindowsICloudPhotosMediaSource : ICloudPhotosMediaSource
{
    public const string ObjectPrefix = "icloud:";
    private const int BatchSize = 64;
    private readonly ICloudPhotosRootLocator _locator;
    private readonly ICloudPlaceholderService _placeholders;

    public WindowsICloudPhotosMediaSource(ICloudPhotosRootLocator locator, ICloudPlaceholderService placeholders)
    {
        _locator = locator;
        _placeholders = placeholders;
    }

    public bool IsAvailable { get; private set; }
    public string RootPath { get; private set; } = "";
    public string LastDiagnostic { get; private set; } = "iCloud Photos: chưa quét.";
    public bool HydrationAllowedForSession { get; private set; }

    public int CountCloudPlaceholders(IEnumerable<MediaItem> items)
        => items.Count(x => x.SourceKind == MediaSourceKind.ICloudPlaceholder || x.CloudAvailability == CloudAvailability.Placeholder);

    public void AllowHydrationForSession() => HydrationAllowedForSession = true;
    public void ResetHydrationConsent() => HydrationAllowedForSession = false;

    /// <summary>
    /// The blocking directory walk runs on the thread pool, and a token already cancelled before
    /// start keeps the walk from running.
    /// </summary>
    public Task<IReadOnlyList<MediaItem>> EnumerateAsync(IProgress<MediaScanBatch>? progress, CancellationToken ct) => Task.Run<IReadOnlyList<MediaItem>>(() =>
    {
        var roots = _locator.FindRoots();
        // All roots are scanned, but RootPath and the diagnostic show only the first.
        IsAvailable = roots.Count > 0;
        RootPath = roots.FirstOrDefault() ?? "";
        var items = new List<MediaItem>();
        var batch = new List<MediaItem>(BatchSize);
        // Roots can nest (iCloud Photos and its Photos folder), so each file is taken once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            foreach (var file in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                ct.ThrowIfCancellationRequested();
                var kind = MediaClassifier.Classify(file);
                // The dedup key is added only for media files. It is the full path, compared
                // without regard to case.
                if (kind is MediaKind.Other or MediaKind.Thumbnail || !seen.Add(Path.GetFullPath(file))) continue;
                var info = new FileInfo(file);
                // The placeholder state recorded here is only a snapshot taken at scan time.
                var placeholder = _placeholders.Inspect(file).NeedsHydration;
                // The id hashes the upper-cased full path plus the length. A path that differs
                // only in case gives the same id, and a change in size gives a new one. The first
                // 12 bytes of the hash become 24 hex characters.
                var item = new MediaItem(
                    "icloud-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(info.FullName.ToUpperInvariant() + "|" + info.Length))[..12]),
                    info.Name, kind, info.Length, new DateTimeOffset(info.LastWriteTime),
                    SourceObjectId: ObjectPrefix + info.FullName,
                    SourceKind: placeholder ? MediaSourceKind.ICloudPlaceholder : MediaSourceKind.ICloudLocal,
                    CloudAvailability: placeholder ? CloudAvailability.Placeholder : CloudAvailability.Local);
                items.Add(item);
                batch.Add(item);
                // Batches go out every 64 items. A last group of fewer than 64 is not sent as its
                // own batch, but the final report carries the whole list.
                if (batch.Count < BatchSize) continue;
                progress?.Report(new MediaScanBatch(batch.ToArray(), 0, items.Count, false, false, $"iCloud Photos • {items.Count:N0} mục • đang quét…"));
                batch.Clear();
            }
        }
        var waiting = CountCloudPlaceholders(items);
        LastDiagnostic = IsAvailable
            ? $"✓ iCloud Photos • {items.Count:N0} mục • {waiting:N0} chưa tải về • {RootPath}"
            : "iCloud Photos: không tìm thấy thư mục iCloud Photos trên máy này.";
        progress?.Report(new MediaScanBatch(items.ToArray(), 0, items.Count, false, true, $"iCloud Photos • {items.Count:N0} mục • quét hoàn tất"));
        return items;
    }, ct);

    public async Task CopyToAsync(MediaItem item, Stream destination, IProgress<long>? bytesProgress, CancellationToken ct)
    {
        // SourceObjectId must start with the prefix, matched without regard to case. The rest of
        // the string is used as the file path unchanged.
        var path = item.SourceObjectId is { } id && id.StartsWith(ObjectPrefix, StringComparison.OrdinalIgnoreCase)
            ? id[ObjectPrefix.Length..]
            : throw new InvalidOperationException("Mục này không đến từ iCloud Photos.");
        // A file is checked again here because it can be downloaded or evicted after the scan.
        // Consent is needed only while it still needs hydration, and local files are copied
        // without it.
        if (_placeholders.Inspect(path).NeedsHydration)
        {
            if (!HydrationAllowedForSession)
                throw new IOException($"“{item.OriginalName}” vẫn nằm trên iCloud, chưa tải về máy. Hãy đồng ý tải từ iCloud rồi xuất lại.");
            await _placeholders.HydrateAsync(path, ct);
        }
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, useAsync: true);
        var buffer = new byte[1024 * 1024];
        long total = 0;
        for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            // Progress reports the running total of bytes copied, not the size of each chunk.
            bytesProgress?.Report(total += read);
        }
    }
}
