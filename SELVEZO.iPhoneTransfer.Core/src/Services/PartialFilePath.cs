using System;
using System.IO;

namespace SELVEZO.iPhoneTransfer.Core.Services;

/// <summary>
/// Tạo đường dẫn file tạm <c>.partial</c> cho tải dở/tải tiếp.
/// </summary>
public static class PartialFilePath
{
    /// <summary>
    /// Inserts ".partial" before the extension so the temp file keeps its type, e.g.
    /// "C:\a\IMG_1.HEIC" gives "C:\a\IMG_1.partial.HEIC".
    /// </summary>
    public static string Create(string finalPath)
    {
        if (string.IsNullOrWhiteSpace(finalPath))
        {
            throw new ArgumentException("Đường dẫn file đích không hợp lệ.", nameof(finalPath));
        }

        var directory = Path.GetDirectoryName(finalPath);
        var fileName = Path.GetFileName(finalPath);
        var ext = Path.GetExtension(fileName);

        // With no extension the suffix is appended, e.g. "notes" gives "notes.partial".
        if (string.IsNullOrEmpty(ext))
        {
            return finalPath + ".partial";
        }

        var partialName = Path.GetFileNameWithoutExtension(fileName) + ".partial" + ext;
        // A bare file name has no directory, so the result stays relative.
        return string.IsNullOrEmpty(directory)
            ? partialName
            : Path.Combine(directory, partialName);
    }
}
