using System.Security.Cryptography;
using System.Text;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Reads the iPhone the way File Explorer shows it, through the Windows Shell ("Shell.Application",
/// late bound), for devices whose WPD objects the library cannot name. Calls must come from the STA
/// worker.
/// </summary>
internal sealed class ShellWpdFallbackReader
{
    public const string TokenPrefix = "shell-wpd://";
    /// <summary>Shell special folder "This PC".</summary>
    private const int ThisPc = 17;
    /// <summary>
    /// Limits how deep the folder walk below the phone's root goes.
    /// </summary>
    private const int MaxDepth = 12;

    /// <summary>
    /// Returns null when the ProgID is not registered or the object cannot be created.
    /// </summary>
    private static dynamic? CreateShell()
    {
        try
        {
            var type = Type.GetTypeFromProgID("Shell.Application");
            return type is null ? null : Activator.CreateInstance(type);
        }
        catch { return null; }
    }

    public IReadOnlyList<MediaItem> EnumerateAppleIPhone(int max, CancellationToken ct, out string diagnostic)
    {
        var shell = CreateShell();
        if (shell is null)
        {
            diagnostic = "Explorer/WPD fallback: Windows Shell không có trên hệ thống này.";
            return [];
        }
        dynamic? phone = null;
        // Only the first item in This PC whose name contains "iPhone" or "Apple" is read. Other
        // phones are never reached.
        foreach (var item in shell.NameSpace(ThisPc).Items())
        {
            string name = item.Name ?? "";
            if (name.Contains("iPhone", StringComparison.OrdinalIgnoreCase) || name.Contains("Apple", StringComparison.OrdinalIgnoreCase)) { phone = item; break; }
        }
        if (phone is null)
        {
            diagnostic = "Explorer/WPD fallback: không thấy iPhone trong This PC.";
            return [];
        }
        var result = new List<MediaItem>();
        Walk(phone.GetFolder, 0);
        diagnostic = $"Explorer/WPD fallback: {result.Count:N0} mục";
        return result;

        void Walk(dynamic folder, int depth)
        {
            if (folder is null || depth > MaxDepth) return;
            foreach (var item in folder.Items())
            {
                ct.ThrowIfCancellationRequested();
                // Once max items are collected, each level returns at its next item, so nothing
                // further is added.
                if (result.Count >= max) return;
                if ((bool)item.IsFolder) { Walk(item.GetFolder, depth + 1); continue; }
                // Explorer may hide the extension in Name; the file system name keeps it.
                string name = item.Name ?? "";
                if (MediaClassifier.Classify(name) == MediaKind.Other) name = item.ExtendedProperty("System.FileName")?.ToString() ?? name;
                var kind = MediaClassifier.Classify(name);
                if (kind is MediaKind.Other or MediaKind.Thumbnail) continue;
                string path = item.Path;
                long size = Convert.ToInt64(item.Size);
                DateTime modified = item.ModifyDate;
                // The id is the first 12 bytes of SHA-256 over "path|size", as 24 hex characters.
                // The same path and size give the same id on every scan.
                var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path + "|" + size))[..12]);
                // The token is the prefix plus the Shell path, which CopyTokenToStream splits back
                // into folder and item.
                result.Add(new MediaItem(id, name, kind, size, new DateTimeOffset(modified), SourceObjectId: TokenPrefix + path));
            }
        }
    }

    /// <summary>
    /// The Shell copies into a temporary folder (CopyHere returns before it finishes); the file is
    /// then streamed into the destination once its size stops changing.
    /// </summary>
    public void CopyTokenToStream(string token, Stream destination, IProgress<long>? progress, CancellationToken ct, string originalName)
    {
        var shell = CreateShell() ?? throw new IOException("Windows Shell không có trên hệ thống này.");
        var path = token[TokenPrefix.Length..];
        // The folder is everything before the last backslash and the item name is everything after
        // it.
        var slash = path.LastIndexOf('\\');
        var item = shell.NameSpace(path[..slash])?.ParseName(path[(slash + 1)..])
            ?? throw new IOException("Không tìm thấy " + originalName + " trên iPhone.");
        // A fresh folder per copy, so the first file found in it is this item.
        var temp = Path.Combine(Path.GetTempPath(), "selvezo_shell_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            // 4 | 16 | 1024: no progress dialog, yes to all, no error dialog.
            shell.NameSpace(temp).CopyHere(item, 4 | 16 | 1024);
            string? file = null;
            long last = -1;
            // Waits until the length is non-zero and unchanged over three further 300 ms polls,
            // about 0.9 s.
            for (var stable = 0; stable < 3; Thread.Sleep(300))
            {
                ct.ThrowIfCancellationRequested();
                file ??= Directory.EnumerateFiles(temp).FirstOrDefault();
                var length = file is null ? -1 : new FileInfo(file).Length;
                stable = length > 0 && length == last ? stable + 1 : 0;
                last = length;
            }
            // ReadWrite sharing lets the file open even if the Shell still holds a write handle.
            using var input = new FileStream(file!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buffer = new byte[1024 * 1024];
            long total = 0;
            for (int read; (read = input.Read(buffer)) > 0;)
            {
                ct.ThrowIfCancellationRequested();
                destination.Write(buffer, 0, read);
                // Progress reports the running total of bytes, not the size of each chunk.
                progress?.Report(total += read);
            }
        }
        finally { try { Directory.Delete(temp, true); } catch { } }
    }
}
