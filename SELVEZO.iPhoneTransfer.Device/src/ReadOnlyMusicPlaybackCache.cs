/*
 * Copies a track's audio file from a device into a local per-device cache folder by running an
 * external AFC client, and returns the local path for playback. PrepareAsync first checks the
 * track and the device and finds the tool, then clears stale partial files. It reuses a cached
 * copy whose size checks out; otherwise it downloads to a uniquely named partial file, verifies
 * the byte count and renames it into place. The folder is then trimmed to a size budget by
 * evicting the least recently accessed files, which is why every use refreshes the file's
 * last-access time.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SELVEZO.iPhoneTransfer.Device;

public sealed class ReadOnlyMusicPlaybackCache : IMusicPlaybackCache
{
    /// <summary>
    /// 768 MiB, or 805,306,368 bytes, is the budget for each device folder, because TrimCache works
    /// on one device folder at a time.
    /// </summary>
    private const long MaxCacheBytes = 768L * 1024L * 1024L;
    /// <summary>
    /// Partial files older than this are deleted at the start of each PrepareAsync; younger ones
    /// are left alone.
    /// </summary>
    private static readonly TimeSpan StalePartialAge = TimeSpan.FromMinutes(10);

    private readonly LibimobiledeviceLocator _locator;
    private readonly ReadOnlyProcessRunner _runner;
    private readonly string _root;
    /// <summary>
    /// When this is set, the locator is never consulted.
    /// </summary>
    private readonly string? _afcClientPath;

    public ReadOnlyMusicPlaybackCache(
        string? root = null,
        LibimobiledeviceLocator? locator = null,
        ReadOnlyProcessRunner? runner = null,
        string? afcClientPath = null)
    {
        _root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SELVEZO", "iPhoneTransfer", "playback-cache");
        _locator = locator ?? new LibimobiledeviceLocator();
        _runner = runner ?? new ReadOnlyProcessRunner();
        _afcClientPath = afcClientPath;
    }

    public async Task<string> PrepareAsync(
        DeviceMusicLibrarySnapshot snapshot,
        DeviceMusicTrack track,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // Fails before any disk or process work when the track has no physical source.
        if (!track.HasReadableSource)
        {
            throw new IOException("MUSIC_SOURCE_UNREADABLE: bài hát này chỉ có metadata, chưa tìm được physical source trên iPhone.");
        }

        if (string.IsNullOrWhiteSpace(snapshot.Device.Udid) || snapshot.Device.Udid == "unknown")
        {
            throw new IOException("MUSIC_SOURCE_UNREADABLE: chưa xác định được iPhone để đọc bài hát.");
        }

        string? afcClient = _afcClientPath;
        if (string.IsNullOrWhiteSpace(afcClient))
        {
            LibimobiledeviceTools tools = _locator.Locate();
            if (!tools.Available || string.IsNullOrWhiteSpace(tools.AfcClientPath))
            {
                throw new IOException("MUSIC_SOURCE_UNREADABLE: thiếu AFC read-only tool.");
            }

            afcClient = tools.AfcClientPath;
        }

        // Each device has its own folder, named from a hash of its UDID, and therefore its own
        // eviction budget.
        string deviceDir = Path.Combine(_root, DeviceKey(snapshot.Device.Udid));
        Directory.CreateDirectory(deviceDir);
        foreach (string stale in SelectStalePartialFiles(deviceDir, StalePartialAge))
        {
            TryDelete(stale);
        }

        string fileName = BuildCacheFileName(track);
        string finalPath = Path.Combine(deviceDir, fileName);
        // This is a cache hit when the file exists, is not empty and matches the track size when
        // that size is known. Touching it marks the file as recent for eviction.
        if (IsUsableCachedFile(finalPath, track.SizeBytes))
        {
            Touch(finalPath);
            progress?.Report(1.0);
            return finalPath;
        }

        // The random nonce lets two downloads of the same track run without writing to the same
        // partial file.
        string partialPath = BuildPartialPath(finalPath);
        progress?.Report(0);
        bool completed = false;
        try
        {
            // The AFC client is called as "-u <udid> get <device path> <local path>", with a
            // three-minute timeout and the caller's token.
            ProcessResult result = await _runner.RunAsync(
                afcClient,
                ["-u", snapshot.Device.Udid, "get", track.DevicePath, partialPath],
                TimeSpan.FromMinutes(3),
                ct);

            if (!result.Success || !File.Exists(partialPath))
            {
                throw new IOException("MUSIC_CACHE_COPY_FAILED: " + CleanDiagnostic(result.StandardError, result.StandardOutput));
            }

            long copied = new FileInfo(partialPath).Length;
            if (copied <= 0)
            {
                throw new IOException("MUSIC_CACHE_COPY_FAILED: file đọc từ iPhone có dung lượng 0 byte.");
            }
            // The byte count is only checked when the track's size is known; a size of zero or
            // less skips the check.
            if (track.SizeBytes > 0 && copied != track.SizeBytes)
            {
                throw new IOException($"MUSIC_CACHE_COPY_FAILED: byte count không khớp ({copied:N0}/{track.SizeBytes:N0}).");
            }

            // Overwriting replaces a final file that IsUsableCachedFile rejected, for example one
            // with the wrong size.
            File.Move(partialPath, finalPath, overwrite: true);
            completed = true;
        }
        finally
        {
            // The flag is set only after the rename, so any exception or cancellation before that
            // point deletes the partial file.
            if (!completed)
            {
                TryDelete(partialPath);
            }
        }

        Touch(finalPath);
        // Touch runs first so the new file is the most recent, and it is passed as the file to
        // keep, so trimming never evicts it.
        TrimCache(deviceDir, finalPath, MaxCacheBytes);
        progress?.Report(1.0);
        return finalPath;
    }

    /// <summary>
    /// Builds "&lt;title&gt;_&lt;16-hex hash&gt;&lt;extension&gt;"; for example the title "Song"
    /// with a path ending in ".MP3" gives "Song_&lt;hash&gt;.mp3". The hash covers Id and
    /// DevicePath, so tracks with the same title get different names.
    /// </summary>
    public static string BuildCacheFileName(DeviceMusicTrack track)
    {
        string extension = Path.GetExtension(track.DevicePath);
        if (string.IsNullOrWhiteSpace(extension) && !string.IsNullOrWhiteSpace(track.Format))
        {
            // Used only when the path has no extension; for example a Format of " .M4A" gives
            // ".m4a".
            extension = "." + track.Format.Trim().TrimStart('.').ToLowerInvariant();
        }
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".audio";
        }

        string title = SafeFileSegment(string.IsNullOrWhiteSpace(track.Title) ? "track" : track.Title);
        if (title.Length > 60)
        {
            title = title[..60];
        }
        string hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(track.Id + "|" + track.DevicePath)))[..16].ToLowerInvariant();
        return $"{title}_{hash}{extension.ToLowerInvariant()}";
    }

    /// <summary>
    /// For example "song_&lt;hash&gt;.mp3" becomes "song_&lt;hash&gt;.&lt;12 hex&gt;.partial.mp3",
    /// the shape PartialName recognizes.
    /// </summary>
    public static string BuildPartialPath(string finalPath)
    {
        string directory = Path.GetDirectoryName(finalPath) ?? "";
        string name = Path.GetFileNameWithoutExtension(finalPath);
        string extension = Path.GetExtension(finalPath);
        string nonce = Guid.NewGuid().ToString("N")[..12];
        return Path.Combine(directory, $"{name}.{nonce}.partial{extension}");
    }

    public static bool IsPartialFileName(string fileName)
    {
        return PartialName.IsMatch(Path.GetFileName(fileName));
    }

    public static IReadOnlyList<string> SelectStalePartialFiles(string directory, TimeSpan maxAge)
    {
        if (!Directory.Exists(directory))
        {
            return [];
        }

        DateTime cutoff = DateTime.UtcNow - maxAge;
        try
        {
            // Any error while listing the files or reading their timestamps yields an empty list,
            // so cleanup simply skips that round.
            return Directory.EnumerateFiles(directory)
                .Where(IsPartialFileName)
                .Where(x => File.GetLastWriteTimeUtc(x) < cutoff)
                .ToArray();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Lists non-partial files from oldest to newest last access and removes them until the total
    /// size is within the budget, skipping keepPath. Example: with a budget of 100, A=60 (oldest),
    /// B=50 and the kept file C=30 total 140; removing A leaves 80, so the result is [A].
    /// </summary>
    public static IReadOnlyList<string> SelectEvictionCandidates(string directory, string keepPath, long maxBytes)
    {
        if (!Directory.Exists(directory))
        {
            return [];
        }

        List<FileInfo> files = Directory.EnumerateFiles(directory)
            .Where(x => !IsPartialFileName(x))
            .Select(x => new FileInfo(x))
            .Where(x => x.Exists)
            .OrderBy(x => x.LastAccessTimeUtc)
            .ToList();
        // The kept file counts toward the total even though it is never chosen for eviction.
        long total = files.Sum(x => x.Length);
        var result = new List<string>();
        foreach (FileInfo file in files)
        {
            if (total <= maxBytes)
            {
                break;
            }
            if (string.Equals(file.FullName, keepPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            result.Add(file.FullName);
            total -= file.Length;
        }
        return result;
    }

    private static void TrimCache(string directory, string keepPath, long maxBytes)
    {
        foreach (string path in SelectEvictionCandidates(directory, keepPath, maxBytes))
        {
            TryDelete(path);
        }
    }

    private static bool IsUsableCachedFile(string path, long expectedBytes)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        long actual = new FileInfo(path).Length;
        // An expected size of zero or less means the size is unknown, so any non-empty file is
        // accepted.
        return actual > 0 && (expectedBytes <= 0 || actual == expectedBytes);
    }

    private static string DeviceKey(string udid)
    {
        // The first 24 hex characters of the SHA-256 of the UDID give a folder name that stays the
        // same for a given device.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(udid)))[..24].ToLowerInvariant();
    }

    private static string SafeFileSegment(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Each invalid file name character becomes '_', and trailing dots are removed after
        // trimming.
        return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
    }

    private static string CleanDiagnostic(params string[] values)
    {
        string raw = string.Join(" ", values.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
        // The text is capped at 400 characters, and a fixed fallback message is used when both
        // streams are empty.
        return raw.Length > 400 ? raw[..400] : (string.IsNullOrWhiteSpace(raw) ? "AFC get thất bại." : raw);
    }

    private static void Touch(string path)
    {
        try
        {
            // Failures are ignored; at worst the file's place in the eviction order is not
            // refreshed.
            File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
        }
        catch
        {
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Matches "_&lt;16 hex&gt;", an optional ".&lt;12 hex&gt;" nonce and then
    /// ".partial.&lt;extension&gt;" at the end of the name, which is the form BuildPartialPath
    /// produces from BuildCacheFileName output.
    /// </summary>
    private static readonly Regex PartialName = new(
        @"_[0-9a-f]{16}(?:\.[0-9a-f]{12})?\.partial\.[^.]+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
