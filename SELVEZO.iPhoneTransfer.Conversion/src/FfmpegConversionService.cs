using System.Diagnostics;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Conversion;

/// <summary>
/// Converts photos, videos and audio with ffmpeg; photos get their EXIF and colour profile back
/// from the original afterwards.
/// </summary>
public sealed class FfmpegConversionService : IConversionService
{
    internal const string MissingMessage = "Không tìm thấy ffmpeg. Hãy cài lại SELVEZO Transfer for iPhone (ffmpeg nằm trong thư mục tools\\ffmpeg) hoặc thêm ffmpeg vào PATH.";

    private readonly string? _ffmpeg;

    public FfmpegConversionService(FfmpegLocator locator) => _ffmpeg = locator.Locate();

    /// <summary>
    /// Read after each photo conversion; false removes GPS from the copied EXIF.
    /// </summary>
    public Func<bool> KeepLocation { get; set; } = () => false;

    /// <summary>
    /// Read at each conversion of a request; the quality of its JPEG photos.
    /// </summary>
    public Func<int> JpegQuality { get; set; } = () => new AppSettings().JpegQuality;

    /// <summary>
    /// Read at each conversion of a request; true tries the video card's encoder first.
    /// </summary>
    public Func<bool> PreferHardwareEncoding { get; set; } = () => new AppSettings().PreferHardwareEncoding;

    public bool IsAvailable => _ffmpeg is not null;

    public Task ConvertAsync(ConversionRequest request, CancellationToken ct) =>
        ConvertAsync(request.SourcePath, request.DestinationPath, request.Profile, JpegQuality(), PreferHardwareEncoding(), request.Progress, ct);

    public async Task ConvertAsync(string sourcePath, string destinationPath, ConversionProfile profile, int jpegQuality, bool preferHardware, IProgress<double>? progress, CancellationToken ct)
    {
        progress?.Report(0);
        if (profile == ConversionProfile.KeepOriginal)
        {
            await CopyAsync(sourcePath, destinationPath, ct);
        }
        else
        {
            var ffmpeg = _ffmpeg ?? throw new InvalidOperationException(MissingMessage);
            var (software, hardware) = OutputArguments(profile, jpegQuality);
            var encoded = false;
            if (preferHardware && hardware is not null)
            {
                // A PC without that encoder makes ffmpeg fail at once; software encoding follows.
                try { await RunAsync(ffmpeg, sourcePath, destinationPath, hardware, ct); encoded = true; }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
            if (!encoded) await RunAsync(ffmpeg, sourcePath, destinationPath, software, ct);
            if (profile is ConversionProfile.Jpeg or ConversionProfile.Png)
                ImageMetadataTransfer.TryCopy(sourcePath, destinationPath, KeepLocation());
        }
        progress?.Report(1);
    }

    /// <summary>
    /// The ffmpeg output options of a profile, in software and, for video, with NVIDIA's encoder.
    /// </summary>
    private static (string[] Software, string[]? Hardware) OutputArguments(ConversionProfile profile, int jpegQuality)
    {
        string[] audio = ["-c:a", "aac", "-b:a", "192k", "-map_metadata", "0", "-movflags", "+faststart", "-f", "mp4"];
        // ffmpeg's JPEG scale runs from 2 (best) to 31, so quality 100 gives 2 and 1 gives 31.
        var q = 31 - (int)Math.Round((Math.Clamp(jpegQuality, 1, 100) - 1) * 29 / 99.0);
        return profile switch
        {
            ConversionProfile.Jpeg => (["-frames:v", "1", "-c:v", "mjpeg", "-q:v", q.ToString(), "-f", "image2", "-update", "1"], null),
            ConversionProfile.Png => (["-frames:v", "1", "-c:v", "png", "-f", "image2", "-update", "1"], null),
            ConversionProfile.Mp4Compatible or ConversionProfile.Mp4LiveMotion => (
                ["-c:v", "libx264", "-preset", "medium", "-crf", "20", "-pix_fmt", "yuv420p", .. audio],
                ["-c:v", "h264_nvenc", "-preset", "p5", "-cq", "21", "-pix_fmt", "yuv420p", .. audio]),
            ConversionProfile.Mp4Smaller => (
                ["-c:v", "libx265", "-preset", "medium", "-crf", "26", "-tag:v", "hvc1", "-pix_fmt", "yuv420p", .. audio],
                ["-c:v", "hevc_nvenc", "-preset", "p5", "-cq", "27", "-tag:v", "hvc1", "-pix_fmt", "yuv420p", .. audio]),
            ConversionProfile.Mp3Compatible => (["-vn", "-c:a", "libmp3lame", "-q:a", "2", "-f", "mp3"], null),
            _ => throw new NotSupportedException("Hồ sơ chuyển đổi không hỗ trợ: " + profile),
        };
    }

    internal static async Task CopyAsync(string sourcePath, string destinationPath, CancellationToken ct)
    {
        await using var input = File.OpenRead(sourcePath);
        await using var output = File.Create(destinationPath);
        await input.CopyToAsync(output, ct);
    }

    /// <summary>
    /// Runs ffmpeg on one input and output; a failed run throws with ffmpeg's last error lines, and
    /// cancellation kills it.
    /// </summary>
    internal static async Task RunAsync(string ffmpeg, string input, string output, IEnumerable<string> options, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ffmpeg) { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in (string[])["-hide_banner", "-nostdin", "-y", "-i", input, .. options, output]) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Không chạy được ffmpeg.");
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try { await process.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        if (process.ExitCode != 0)
        {
            var last = (await errors).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(4);
            throw new InvalidOperationException($"ffmpeg không chuyển đổi được file (mã {process.ExitCode}): " + string.Join(" | ", last));
        }
    }
}
