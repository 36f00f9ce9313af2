using SELVEZO.iPhoneTransfer.Core.Services;

namespace SELVEZO.iPhoneTransfer.Conversion;

/// <summary>
/// Prepares a music file for the phone: AAC 256 kbps or ALAC in an .m4a container, or an unchanged
/// copy.
/// </summary>
public sealed class AudioPreparationService
{
    private readonly string? _ffmpeg;

    public AudioPreparationService(FfmpegLocator locator) => _ffmpeg = locator.Locate();

    /// <summary>
    /// Writes beside the destination and moves the result into place only once it is complete.
    /// </summary>
    public async Task PrepareAsync(string source, string destination, AudioPreparationProfile profile, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        var partial = PartialFilePath.Create(destination);
        try
        {
            if (profile == AudioPreparationProfile.KeepOriginal)
                await FfmpegConversionService.CopyAsync(source, partial, ct);
            else
                await FfmpegConversionService.RunAsync(_ffmpeg ?? throw new InvalidOperationException(FfmpegConversionService.MissingMessage),
                    source, partial,
                    profile == AudioPreparationProfile.Aac256 ? ["-vn", "-c:a", "aac", "-b:a", "256k", "-f", "mp4"] : ["-vn", "-c:a", "alac", "-f", "mp4"],
                    ct);
            File.Move(partial, destination, overwrite: true);
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }
    }
}
