/*
 * Saves one uploaded photo or video into a destination folder and returns where it landed. A name
 * is chosen first and reserved in a lock-guarded in-memory set, so concurrent uploads on one
 * instance never pick the same path. Originals are streamed into a partial file. Converted files
 * are first copied to a temp file and then converted into the partial file. The partial file is
 * then moved onto the reserved name. Progress runs from 0 to 1: the copy takes 0–0.95 for
 * originals, or 0–0.55 followed by 0.55–0.95 for conversion, and 1 is reported on success.
 */
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Core.Services;
using SELVEZO.iPhoneTransfer.Persistence;
using System.IO;
using System.Security.Cryptography;

namespace SELVEZO.iPhoneTransfer.App.Services;

/// <summary>
/// OutputPath is the saved file, or the desired path when Skipped is true. Converted is true
/// whenever a non-KeepOriginal profile was used.
/// </summary>
public sealed record WirelessUploadResult(
    string OutputPath,
    bool Converted,
    bool Skipped);

public sealed class WirelessUploadProcessor
{
    private readonly IConversionService _conversion;
    /// <summary>
    /// Paths reserved by uploads still running on this instance, compared case-insensitively. Read
    /// and written only inside lock(_inFlight).
    /// </summary>
    private readonly HashSet<string> _inFlight = new(StringComparer.OrdinalIgnoreCase);

    public WirelessUploadProcessor(IConversionService conversion) => _conversion = conversion;

    public async Task<WirelessUploadResult> ProcessAsync(
        Stream source,
        long? contentLength,
        string originalName,
        DateTimeOffset? captureTime,
        string destinationDirectory,
        AppSettings settings,
        IProgress<double>? progress,
        CancellationToken ct,
        bool skipExisting = false,
        CancellationToken? commitToken = null)
    {
        // Reading from the source uses ct, while flushing and conversion use commitCt. When no
        // commit token is passed, commitCt falls back to ct.
        CancellationToken commitCt = commitToken ?? ct;
        originalName = WirelessTransferSecurity.SanitizeFileName(originalName);
        if (!WirelessTransferSecurity.IsAllowedMediaFile(originalName))
            throw new InvalidOperationException("Chỉ hỗ trợ file ảnh và video từ iPhone.");
        if (string.IsNullOrWhiteSpace(destinationDirectory))
            throw new InvalidOperationException("Chưa chọn thư mục đích trên Windows.");

        Directory.CreateDirectory(destinationDirectory);
        Directory.CreateDirectory(StoragePaths.Temp);

        // ExportMode "original" forces KeepOriginal. Otherwise photos use PhotoProfile and
        // everything else uses VideoProfile.
        var profile = settings.ExportMode == "original" ? ConversionProfile.KeepOriginal
            : WirelessTransferSecurity.IsPhoto(originalName) ? settings.PhotoProfile : settings.VideoProfile;
        string outputName = GetOutputName(originalName, profile);
        string desired = Path.Combine(destinationDirectory, outputName);

        string? final;
        lock (_inFlight)
        {
            // Kiểm tra cả hai vị trí trên đĩa (bao gồm nhãn backup) và hàng đợi RAM —
            // nếu không, trùng tên đồng thời pick cùng một nhãn "(N)" như file task trước.
            Func<string, bool> exists = path => _inFlight.Contains(path) || File.Exists(path);
            var resolver = new FilenameConflictResolver(exists);
            // A null result, whether from skipExisting or from the resolver, means the upload is
            // skipped.
            final = skipExisting && exists(desired) ? null : resolver.Resolve(desired, settings.ConflictPolicy);
            // If the resolved path is already reserved by another running upload, the name is
            // resolved again with KeepBoth. Because the exists check counts in-flight paths,
            // KeepBoth picks a free name.
            if (final != null && _inFlight.Contains(final))
                final = resolver.Resolve(desired, ConflictPolicy.KeepBoth);
            if (final != null)
                _inFlight.Add(final);
        }

        if (final == null)
        {
            // Consumes the rest of the source into Stream.Null while reporting progress over the
            // full 0–1 span.
            await CopyWithProgressAsync(source, Stream.Null, contentLength, 0, 1, progress, ct);
            return new WirelessUploadResult(desired, false, true);
        }

        string partial = PartialFilePath.Create(final);
        string sourceTemp = Path.Combine(StoragePaths.Temp, $"wireless_{Guid.NewGuid():N}_{originalName}");

        try
        {
            // Removes any partial file left over from an earlier attempt.
            SafeDelete(partial);

            if (profile == ConversionProfile.KeepOriginal)
            {
                await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write,
                    FileShare.None, 1024 * 1024, useAsync: true);
                await CopyWithProgressAsync(source, output, contentLength, 0, 0.95, progress, ct);
                await output.FlushAsync(commitCt);
            }
            else
            {
                await using (var temp = new FileStream(sourceTemp, FileMode.Create, FileAccess.Write,
                    FileShare.None, 1024 * 1024, useAsync: true))
                {
                    // Example: if contentLength is 4 MiB and 2 MiB has been copied, the reported
                    // progress is 0 + 0.55 × 0.5 = 0.275.
                    await CopyWithProgressAsync(source, temp, contentLength, 0, 0.55, progress, ct);
                    await temp.FlushAsync(commitCt);
                }
                // Conversion progress p is mapped onto 0.55–0.95. For example, p = 0.5 reports
                // 0.75.
                await _conversion.ConvertAsync(sourceTemp, partial, profile, settings.JpegQuality,
                    settings.PreferHardwareEncoding,
                    new Progress<double>(p => progress?.Report(0.55 + Math.Clamp(p, 0, 1) * 0.40)),
                    commitCt);
            }

            // A missing or empty output counts as a failure, so the catch block deletes the
            // partial file.
            if (!File.Exists(partial) || new FileInfo(partial).Length == 0)
                throw new IOException("File nhận được không hợp lệ.");

            // Overwrites only under Replace. Under any other policy, an existing file at final
            // makes the move throw.
            File.Move(partial, final, overwrite: settings.ConflictPolicy == ConflictPolicy.Replace);

            if (captureTime is { } capture)
            {
                // Timestamp errors are ignored because the file is already saved.
                try { File.SetLastWriteTime(final, capture.LocalDateTime); }
                catch { }
            }
            progress?.Report(1);
            return new WirelessUploadResult(final, profile != ConversionProfile.KeepOriginal, false);
        }
        catch
        {
            // Deletes the incomplete partial file on any failure, then rethrows.
            SafeDelete(partial);
            throw;
        }
        finally
        {
            // Runs on success and failure alike. final is non-null here because the skip path
            // returns before the try block.
            SafeDelete(sourceTemp);
            lock (_inFlight) _inFlight.Remove(final);
        }
    }

    private static async Task CopyWithProgressAsync(
        Stream source,
        Stream destination,
        long? contentLength,
        double start,
        double span,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        byte[] buffer = new byte[1024 * 1024];
        long total = 0;
        while (true)
        {
            int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
            if (read == 0) break;
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            total += read;
            // An unknown or zero length reports a fixed 0.5 of the span. Min caps the fraction at
            // 1 when more bytes arrive than declared.
            double fraction = contentLength is > 0
                ? Math.Min(1, total / (double)contentLength.Value)
                : 0.5;
            progress?.Report(start + span * fraction);
        }
    }

    /// <summary>
    /// Converted profiles keep the stem and change the extension, e.g. IMG_1.HEIC with Jpeg
    /// becomes IMG_1.jpg.
    /// </summary>
    private static string GetOutputName(string original, ConversionProfile profile)
    {
        string stem = Path.GetFileNameWithoutExtension(original);
        // KeepOriginal and any unlisted profile keep the original file name unchanged.
        return profile switch
        {
            ConversionProfile.Jpeg => stem + ".jpg",
            ConversionProfile.Png => stem + ".png",
            ConversionProfile.Mp4Compatible or ConversionProfile.Mp4Smaller => stem + ".mp4",
            _ => Path.GetFileName(original)
        };
    }

    private static void SafeDelete(string path)
    {
        // Errors are swallowed so that cleanup in catch or finally never replaces the original
        // exception.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
