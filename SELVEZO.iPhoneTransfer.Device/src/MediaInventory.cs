using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// A device's last scanned items, kept as JSON so the list shows before the device answers.
/// </summary>
public sealed class MediaInventoryCache
{
    private readonly string _root;

    public MediaInventoryCache(string? root) => _root = root ?? DeviceCacheFile.DefaultRoot("inventory");

    /// <summary>A missing or unreadable file gives an empty list.</summary>
    public async Task<IReadOnlyList<MediaItem>> LoadAsync(string deviceId, CancellationToken ct)
    {
        try
        {
            await using var stream = File.OpenRead(DeviceCacheFile.PathFor(_root, deviceId));
            return await JsonSerializer.DeserializeAsync<MediaItem[]>(stream, cancellationToken: ct) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    public async Task SaveAsync(string deviceId, IReadOnlyList<MediaItem> items, CancellationToken ct)
    {
        Directory.CreateDirectory(_root);
        await File.WriteAllBytesAsync(DeviceCacheFile.PathFor(_root, deviceId), JsonSerializer.SerializeToUtf8Bytes(items), ct);
    }

    public Task ClearAsync(string deviceId)
    {
        // File.Delete throws when the folder itself is missing, as before the first save.
        var path = DeviceCacheFile.PathFor(_root, deviceId);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }
}

public static class MediaInventoryValidity
{
    /// <summary>A cached item is reused only when it can be found again and is a media kind.</summary>
    public static bool IsUsable(MediaItem item)
        => !string.IsNullOrWhiteSpace(item.StableId) && !string.IsNullOrWhiteSpace(item.OriginalName)
            && !string.IsNullOrWhiteSpace(item.SourceObjectId)
            && item.Kind is MediaKind.Photo or MediaKind.Video or MediaKind.LivePhoto or MediaKind.Audio or MediaKind.Screenshot;
}

/// <summary>The items found so far in a scan, one per StableId, in the order first seen.</summary>
public sealed class ProgressiveMediaInventory
{
    private readonly List<MediaItem> _items = new();
    private readonly Dictionary<string, int> _index = new(StringComparer.OrdinalIgnoreCase);

    public int Count => _items.Count;

    public void Upsert(MediaItem item)
    {
        if (_index.TryGetValue(item.StableId, out var at)) _items[at] = item;
        else { _index[item.StableId] = _items.Count; _items.Add(item); }
    }

    public IReadOnlyList<MediaItem> Snapshot() => _items.ToArray();
}

/// <summary>Size and creation time of one AFC file, in Unix milliseconds (0 when unknown).</summary>
public sealed record AfcIndexEntry(long Size, long CreatedUnixMs);

/// <summary>
/// What AFC reported for each camera file, kept per device so later scans need no stat call.
/// </summary>
public sealed class AfcIndexCache
{
    private readonly string _root;

    public AfcIndexCache(string? root = null) => _root = root ?? DeviceCacheFile.DefaultRoot("afc-index");

    public IReadOnlyDictionary<string, AfcIndexEntry> Load(string udid)
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, AfcIndexEntry>>(File.ReadAllBytes(DeviceCacheFile.PathFor(_root, udid))) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new Dictionary<string, AfcIndexEntry>(); }
    }

    public void Save(string udid, IReadOnlyDictionary<string, AfcIndexEntry> index)
    {
        Directory.CreateDirectory(_root);
        File.WriteAllBytes(DeviceCacheFile.PathFor(_root, udid), JsonSerializer.SerializeToUtf8Bytes(index));
    }
}

internal static class DeviceCacheFile
{
    public static string DefaultRoot(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELVEZO", "iPhoneTransfer", name);

    /// <summary>Device ids hold characters that files cannot, so the file is named by a hash.</summary>
    public static string PathFor(string root, string deviceId)
        => Path.Combine(root, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId)))[..24].ToLowerInvariant() + ".json");
}
