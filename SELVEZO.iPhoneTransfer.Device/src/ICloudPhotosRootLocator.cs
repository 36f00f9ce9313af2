/*
 * Finds candidate iCloud Photos folders on Windows and returns them as full paths with trailing
 * separators trimmed. Caller-supplied roots win if any exist. Otherwise it probes fixed folders
 * under Pictures and the profile, Pictures subfolders with iCloud in their name, and Cloud Files
 * sync roots from the registry. Paths of iCloud Drive sync roots and the profile's iCloudDrive
 * folder form a block list; candidates equal to or under them are dropped. The rest are sorted
 * Photos, then Downloads, then others. Filesystem and registry errors are swallowed, so the lookup
 * returns whatever it found.
 */
using System.IO;
using Microsoft.Win32;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>Tìm đích đến của iCloud Photos trên Windows mà không sửa vùng sync của Apple.</summary>
public sealed class ICloudPhotosRootLocator
{
    private readonly IReadOnlyList<string> _preferredRoots;
    private readonly string? _picturesFolder;
    private readonly string? _userProfileFolder;
    /// <summary>
    /// Yields (sync-root id, path) pairs; the registry reader is the default, and the internal
    /// constructor can substitute it.
    /// </summary>
    private readonly Func<IEnumerable<(string Id, string Path)>> _syncRoots;

    public ICloudPhotosRootLocator(IEnumerable<string>? preferredRoots = null)
        : this(preferredRoots, null, null, null) { }

    internal ICloudPhotosRootLocator(
        IEnumerable<string>? preferredRoots,
        string? picturesFolder,
        string? userProfileFolder,
        Func<IEnumerable<(string Id, string Path)>>? syncRoots)
    {
        // Blank entries are dropped, and null becomes empty, which means automatic discovery.
        _preferredRoots = preferredRoots?.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray() ?? Array.Empty<string>();
        _picturesFolder = picturesFolder;
        _userProfileFolder = userProfileFolder;
        _syncRoots = syncRoots ?? ReadSyncRootRegistry;
    }

    public IReadOnlyList<string> FindRoots()
    {
        if (_preferredRoots.Count > 0)
        {
            // Thư mục người dùng chọn được ưu tiên; chỉ dò tự động khi không thư mục nào tồn tại.
            var preferred = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in _preferredRoots) AddIfDirectory(preferred, root);
            // Preferred roots are returned as collected, without the iCloud Drive filter or the
            // priority sort applied below.
            if (preferred.Count > 0) return preferred.ToArray();
        }

        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null override means the current user's special folder.
        var pictures = _picturesFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        var user = _userProfileFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // Các vị trí mặc định của iCloud Photos trong thư mục Pictures.
        AddIfDirectory(roots, Path.Combine(pictures, "iCloud Photos", "Photos"));
        AddIfDirectory(roots, Path.Combine(pictures, "iCloud Photos", "Downloads"));
        // The parent and its Photos and Downloads children are all added; the HashSet removes
        // repeats when Pictures sits inside the profile.
        AddIfDirectory(roots, Path.Combine(pictures, "iCloud Photos"));
        AddIfDirectory(roots, Path.Combine(user, "Pictures", "iCloud Photos", "Photos"));
        AddIfDirectory(roots, Path.Combine(user, "Pictures", "iCloud Photos", "Downloads"));
        AddIfDirectory(roots, Path.Combine(user, "Pictures", "iCloud Photos"));

        // Một số máy có tên thư mục phụ khác nhau; vẫn tìm giới hạn một tầng, không quét cả ổ.
        try
        {
            if (Directory.Exists(pictures))
            {
                // Matches immediate children only; each match adds its Photos, its Downloads and
                // itself.
                foreach (var drive in Directory.EnumerateDirectories(pictures, "*iCloud*", SearchOption.TopDirectoryOnly))
                {
                    AddIfDirectory(roots, Path.Combine(drive, "Photos"));
                    AddIfDirectory(roots, Path.Combine(drive, "Downloads"));
                    AddIfDirectory(roots, drive);
                }
            }
        }
        catch { /* Thư mục Pictures có thể tạm offline hoặc không đủ quyền liệt kê. */ }

        // Chỉ lấy SyncRoot của iCloud Photos; bỏ qua iCloud Drive.
        IReadOnlyList<(string Id, string Path)> syncRootPairs;
        // ToArray runs inside the try so errors from a lazily enumerated source are caught too; a
        // failure gives no sync roots instead of failing the lookup.
        try { syncRootPairs = _syncRoots().ToArray(); }
        catch { syncRootPairs = Array.Empty<(string, string)>(); }
        // Built from every pair, not only Photos pairs, so Drive roots are known even when no
        // Photos root exists.
        var blockedDrivePaths = ICloudDrivePaths(syncRootPairs, user);

        foreach (var syncRoot in syncRootPairs
            .Where(x => IsICloudPhotosSyncRoot(x.Id, x.Path))
            .Select(x => x.Path))
        {
            AddIfDirectory(roots, Path.Combine(syncRoot, "Photos"));
            AddIfDirectory(roots, Path.Combine(syncRoot, "Downloads"));
            AddIfDirectory(roots, syncRoot);
        }

        // Loại mọi root trùng hoặc nằm trong thư mục iCloud Drive, không phân biệt hoa/thường.
        roots.RemoveWhere(root => blockedDrivePaths.Any(drive => IsSameOrUnder(root, drive)));
        // The priority is 0 for Photos, 1 for Downloads and 2 otherwise, then ordinal
        // case-insensitive order among equal priorities.
        return roots
            .OrderBy(RootPriority)
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Blank path or Drive id gives false; otherwise the id part before the first '!' containing
    /// "Photos" gives true. For example, "iCloudPhotos!S-1-5" passes on its id, and "Apple!x"
    /// passes only if a path segment such as "iCloud Photos" matches.
    /// </summary>
    internal static bool IsICloudPhotosSyncRoot(string id, string path)
    {
        if (string.IsNullOrWhiteSpace(path) || IsICloudDriveId(id)) return false;
        if (id.Split('!')[0].Contains("Photos", StringComparison.OrdinalIgnoreCase)) return true;

        // Khi id không nói rõ, chỉ nhận path có một thư mục mang tên "iCloud Photos".
        return path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .Any(segment => segment.Contains("iCloud Photos", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Substring match on either spelling, case-insensitive.
    /// </summary>
    private static bool IsICloudDriveId(string id)
        => id.Contains("iCloudDrive", StringComparison.OrdinalIgnoreCase)
            || id.Contains("iCloud Drive", StringComparison.OrdinalIgnoreCase);

    private static List<string> ICloudDrivePaths(IEnumerable<(string Id, string Path)> syncRoots, string? user)
    {
        var explicitDriveRoots = syncRoots
            .Where(x => IsICloudDriveId(x.Id))
            .Select(x => x.Path)
            .ToList();
        // The profile's iCloudDrive folder is blocked even when no registry entry names it.
        if (!string.IsNullOrWhiteSpace(user))
            explicitDriveRoots.Add(Path.Combine(user, "iCloudDrive"));

        var result = new List<string>();
        foreach (var path in explicitDriveRoots)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            try
            {
                var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
                // A drive root is never blocked, since blocking C:\ would remove every candidate
                // on that volume.
                if (string.Equals(Path.GetPathRoot(full), full, StringComparison.OrdinalIgnoreCase)) continue;
                // Trimmed like the candidates in AddIfDirectory, so the prefix test below compares
                // paths in the same form.
                result.Add(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
            catch { }
        }
        return result;
    }

    /// <summary>
    /// The appended separator keeps C:\U\iCloudDrive2 from counting as under C:\U\iCloudDrive.
    /// </summary>
    private static bool IsSameOrUnder(string path, string parent)
        => string.Equals(path, parent, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<(string Id, string Path)> ReadSyncRootRegistry()
    {
        // UserSyncRoots chứa root thực đang đồng bộ; chỉ chọn key iCloud/Apple.
        var values = new List<(string Id, string Path)>();
        // Both hives are read and their entries kept side by side; repeated paths collapse later
        // in the roots HashSet.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var manager = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager");
                if (manager is null) continue;
                foreach (var id in manager.GetSubKeyNames())
                {
                    // Only sync-root keys whose name contains "icloud" or "apple",
                    // case-insensitive, are opened.
                    if (!id.Contains("icloud", StringComparison.OrdinalIgnoreCase)
                        && !id.Contains("apple", StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        using var syncRoots = manager.OpenSubKey(id + @"\UserSyncRoots");
                        if (syncRoots is null) continue;
                        // Every non-blank string value under UserSyncRoots is taken whatever its
                        // value name, paired with the key name as its id.
                        values.AddRange(syncRoots.GetValueNames()
                            .Select(n => syncRoots.GetValue(n))
                            .OfType<string>()
                            .Where(s => !string.IsNullOrWhiteSpace(s))
                            .Select(path => (id, path)));
                    }
                    catch { }
                }
            }
            catch { }
        }
        return values;
    }

    /// <summary>
    /// "...\iCloud Photos\Photos" gives 0, "...\Downloads" gives 1 and "...\iCloud Photos" gives 2;
    /// this relies on trailing separators having been trimmed.
    /// </summary>
    private static int RootPriority(string path)
    {
        if (path.EndsWith(Path.DirectorySeparatorChar + "Photos", StringComparison.OrdinalIgnoreCase)) return 0;
        if (path.EndsWith(Path.DirectorySeparatorChar + "Downloads", StringComparison.OrdinalIgnoreCase)) return 1;
        return 2;
    }

    private static void AddIfDirectory(HashSet<string> roots, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // Environment variables are expanded and the path made absolute. Folders that don't
            // exist are skipped, and malformed paths throw and are ignored.
            var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
            if (Directory.Exists(full)) roots.Add(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        catch { }
    }
}
