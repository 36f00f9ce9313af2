/*
 * Helpers for an upload request: pick the first non-blank file name from the form, header and
 * query values, sanitized, or else build a timestamped name whose extension comes from the content
 * type; and read an optional Unix-millisecond modified time.
 */
namespace SELVEZO.iPhoneTransfer.App.Services;

public static class ShortcutUploadRequest
{
    public static string ResolveFileName(string? formFileName, string? headerFileName, string? queryFileName, string? contentType)
    {
        string raw = FirstNonEmpty(formFileName, headerFileName, queryFileName);
        if (!string.IsNullOrWhiteSpace(raw)) return WirelessTransferSecurity.SanitizeFileName(raw);
        // The fallback name uses local time to the millisecond.
        return $"shortcut_{DateTime.Now:yyyyMMdd_HHmmssfff}{ExtensionFromContentType(contentType)}";
    }

    public static DateTimeOffset? ParseModified(string? value)
    {
        // Empty or non-numeric input gives null, and values outside the range
        // FromUnixTimeMilliseconds accepts throw and are also turned into null.
        if (!long.TryParse(value, out long milliseconds)) return null;
        try { return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds); }
        catch { return null; }
    }

    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    private static string ExtensionFromContentType(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType)) return ".bin";
        // Parameters after ';' are dropped and case is ignored, so "Image/JPEG; q=1" gives .jpg,
        // while unknown types fall back to .bin.
        string normalized = contentType.Split(';', 2)[0].Trim().ToLowerInvariant();
        return normalized switch
        {
            "image/jpeg" => ".jpg",
            "image/png" => ".png",
            "image/heic" => ".heic",
            "image/heif" => ".heif",
            "image/tiff" => ".tiff",
            "image/dng" or "image/x-adobe-dng" => ".dng",
            "video/quicktime" => ".mov",
            "video/mp4" => ".mp4",
            "video/x-m4v" => ".m4v",
            _ => ".bin"
        };
    }
}
