/*
 * Cleans up device path strings and orders scan roots. OrderScanRoots puts DCIM roots ahead of
 * storage roots and passes them to OrderRecursiveRoots. That method drops blank entries, sorts by
 * kind, then depth, then length, and keeps one root per normalized key. LeafName and
 * NormalizePathKey supply the kind tests and the deduplication key.
 */
using MediaDevices;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Normalizes and orders iPhone storage and DCIM paths for scanning.
/// </summary>
public static class DeviceStorageDiscovery
{
    public static bool IsDcimPath(string path) =>
        string.Equals(LeafName(path), "DCIM", StringComparison.OrdinalIgnoreCase);

    public static string LeafName(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        // Trailing separators are dropped first, so "Photos/DCIM/" yields "DCIM".
        var value = path.Trim().TrimEnd('\\', '/');
        if (value.Length == 0) return value;
        var slash = Math.Max(value.LastIndexOf('\\'), value.LastIndexOf('/'));
        return slash < 0 || slash + 1 >= value.Length ? value : value[(slash + 1)..];
    }

    public static string NormalizePathKey(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        var trimmed = path.Trim();
        // A path made only of separators would trim to nothing, so it gets one shared key instead.
        if (trimmed.All(c => c is '\\' or '/'))
            return "<root>";

        var normalized = trimmed
            .Replace('/', '\\')
            .Trim('\\');

        // Repeated separators collapse, so "a//b" becomes "a\b".
        while (normalized.Contains("\\\\", StringComparison.Ordinal))
            normalized = normalized.Replace("\\\\", "\\", StringComparison.Ordinal);

        return normalized.ToLowerInvariant();
    }

    public static bool LooksLikeInternalStorage(string path)
    {
        var leaf = LeafName(path);
        return leaf.Contains("internal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(leaf, "Storage", StringComparison.OrdinalIgnoreCase)
            || string.Equals(leaf, "Internal Storage", StringComparison.OrdinalIgnoreCase);
    }

    public static IReadOnlyList<string> OrderRecursiveRoots(IEnumerable<string> roots)
    {
        var ordered = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in roots
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .OrderBy(x => LooksLikeInternalStorage(x) ? 0 : IsDcimPath(x) ? 1 : 2)
            .ThenBy(x => NormalizePathKey(x).Count(c => c == '\\'))
            .ThenBy(x => x.Length))
        {
            var key = NormalizePathKey(root);
            // OrderBy is stable, so equal-ranked roots keep their input order and the first root
            // for each key wins.
            if (seen.Add(key)) ordered.Add(root);
        }

        return ordered;
    }

    public static IReadOnlyList<string> OrderScanRoots(IEnumerable<string> storageRoots, IEnumerable<string> dcimRoots) =>
        OrderRecursiveRoots(dcimRoots.Concat(storageRoots));
}
