namespace SELVEZO.iPhoneTransfer.Core.Services;

/// <summary>
/// Chooses the target path for a file under a conflict policy; exists tells whether a path is
/// taken.
/// </summary>
public sealed class FilenameConflictResolver
{
    private readonly Func<string, bool> _exists;

    public FilenameConflictResolver(Func<string, bool> exists) => _exists = exists;

    /// <summary>
    /// Null means skip. Ask, when it reaches here unresolved, keeps both like KeepBoth.
    /// </summary>
    public string? Resolve(string desired, ConflictPolicy policy)
    {
        if (!_exists(desired)) return desired;
        return policy switch
        {
            ConflictPolicy.Skip => null,
            ConflictPolicy.Replace => desired,
            _ => KeepBothPath(desired),
        };
    }

    /// <summary>
    /// The first free "stem (2).ext", "stem (3).ext", … in the same folder.
    /// </summary>
    public string KeepBothPath(string desired)
    {
        var directory = Path.GetDirectoryName(desired) ?? "";
        var stem = Path.GetFileNameWithoutExtension(desired);
        var ext = Path.GetExtension(desired);
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(directory, $"{stem} ({n}){ext}");
            if (!_exists(candidate)) return candidate;
        }
    }
}
