/*
 * Holds the checks applied to wireless uploads. It creates random session tokens and compares
 * them, reduces a remote file name to one plain file name, and uses an extension allowlist to
 * decide which files count as media. Photos are a subset of that allowlist.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SELVEZO.iPhoneTransfer.App.Services;

public static class WirelessTransferSecurity
{
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".heic", ".heif", ".jpg", ".jpeg", ".png", ".dng", ".tif", ".tiff",
        ".mov", ".mp4", ".m4v"
    };

    /// <summary>
    /// 16 random bytes become 32 lowercase hex characters.
    /// </summary>
    public static string CreateToken()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// A null or empty value on either side never matches. Byte arrays of equal length are compared
    /// in fixed time, so the timing does not depend on where they differ.
    /// </summary>
    public static bool IsValidToken(string? expected, string? supplied)
    {
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(supplied)) return false;
        byte[] expectedBytes = Encoding.UTF8.GetBytes(expected);
        byte[] suppliedBytes = Encoding.UTF8.GetBytes(supplied);
        return expectedBytes.Length == suppliedBytes.Length
            && CryptographicOperations.FixedTimeEquals(expectedBytes, suppliedBytes);
    }

    /// <summary>
    /// Reduces a remote filename to its final ordinary-name component. Path
    /// separators, traversal and invalid Windows file-name characters cannot
    /// enter the destination tree.
    /// </summary>
    public static string SanitizeFileName(string? rawName)
    {
        // Example: "..%2Fphotos%5CIMG 1.HEIC" unescapes to "../photos\IMG 1.HEIC", its backslash
        // becomes a slash, and the last component "IMG 1.HEIC" is kept. "../.." trims to empty and
        // gets a timestamped upload_ name instead.
        string name = rawName ?? string.Empty;
        try { name = Uri.UnescapeDataString(name); }
        catch { /* use the original string */ }
        name = name.Replace('\\', '/');
        string component = name.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
        foreach (char invalid in Path.GetInvalidFileNameChars())
            component = component.Replace(invalid, '_');
        component = component.Trim().Trim('.');
        return string.IsNullOrWhiteSpace(component) ? $"upload_{DateTime.Now:yyyyMMdd_HHmmss}" : component;
    }

    public static bool IsAllowedMediaFile(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        // The comparison ignores case, so "IMG.HEIC" passes. A name with no extension gives an
        // empty extension and fails.
        return AllowedExtensions.Contains(Path.GetExtension(fileName));
    }

    public static bool IsPhoto(string fileName)
    {
        // Accepts the same extensions as the allowlist except .mov, .mp4 and .m4v.
        string ext = Path.GetExtension(fileName);
        return ext.Equals(".heic", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".heif", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".dng", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".tif", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".tiff", StringComparison.OrdinalIgnoreCase);
    }
}
