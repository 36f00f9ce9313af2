using SELVEZO.iPhoneTransfer.Conversion;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Tests;

public class ConversionTests
{
    private static string JpegWithExif(string folder)
    {
        var path = TestMedia.Jpeg(folder, "exif.jpg");
        File.WriteAllBytes(path, ImageMetadataTransfer.InjectIntoJpeg(File.ReadAllBytes(path), TestMedia.ExifWithGps(), null));
        return path;
    }

    [Fact]
    public async Task PhotoConversionKeepsExifResetsOrientationAndDropsGpsUnlessKeepLocation()
    {
        var folder = TestEnvironment.NewFolder();
        var source = JpegWithExif(folder);
        var service = new FfmpegConversionService(new FfmpegLocator());
        Assert.True(service.IsAvailable);

        var jpeg = Path.Combine(folder, "out.jpg");
        await service.ConvertAsync(source, jpeg, ConversionProfile.Jpeg, 80, true, null, default);
        var exif = ImageMetadataTransfer.ReadSourceMetadata(jpeg).Exif!;
        Assert.Equal(new Dictionary<ushort, ushort> { [0x0112] = 1 }, TestMedia.Ifd0(exif));

        service.KeepLocation = () => true;
        var png = Path.Combine(folder, "out.png");
        var progress = new List<double>();
        await service.ConvertAsync(source, png, ConversionProfile.Png, 80, true, new InlineProgress<double>(progress.Add), default);
        Assert.Equal("png", TestMedia.Codecs(png));
        Assert.Contains((ushort)0x8825, TestMedia.Ifd0(TestMedia.PngExif(png)!).Keys);
        Assert.Equal([0d, 1d], progress);
    }

    [Fact]
    public async Task VideoConvertsToH264Mp4AndAudioToAac()
    {
        var folder = TestEnvironment.NewFolder();
        var video = TestMedia.Video(folder);
        var service = new FfmpegConversionService(new FfmpegLocator());
        await service.ConvertAsync(video, Path.Combine(folder, "v.mp4"), ConversionProfile.Mp4Compatible, 95, true, null, default);
        Assert.Equal("h264,aac", TestMedia.Codecs(Path.Combine(folder, "v.mp4")));

        var m4a = Path.Combine(folder, "music", "song.m4a");
        await new AudioPreparationService(new FfmpegLocator()).PrepareAsync(video, m4a, AudioPreparationProfile.Aac256, default);
        Assert.Equal("aac", TestMedia.Codecs(m4a));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(m4a)!));
    }

    [Fact]
    public async Task FailedRunReportsFfmpegErrorAndMissingFfmpegSaysSo()
    {
        var folder = TestEnvironment.NewFolder();
        var bad = Path.Combine(folder, "bad.mov");
        File.WriteAllText(bad, "not a video");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new FfmpegConversionService(new FfmpegLocator()).ConvertAsync(bad, Path.Combine(folder, "bad.mp4"), ConversionProfile.Mp4Smaller, 95, false, null, default));
        Assert.Contains("bad.mov", error.Message);

        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "");
        try
        {
            var missing = new FfmpegConversionService(new FfmpegLocator());
            Assert.False(missing.IsAvailable);
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => missing.ConvertAsync(bad, Path.Combine(folder, "x.jpg"), ConversionProfile.Jpeg, 95, false, null, default));
            Assert.Contains("ffmpeg", ex.Message);
            await missing.ConvertAsync(bad, Path.Combine(folder, "copy.mov"), ConversionProfile.KeepOriginal, 95, false, null, default);
            Assert.Equal("not a video", File.ReadAllText(Path.Combine(folder, "copy.mov")));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void MetadataTransferLeavesOutputAloneWhenNothingCanBeCopied()
    {
        var folder = TestEnvironment.NewFolder();
        var plain = TestMedia.Jpeg(folder, "plain.jpg");
        var output = TestMedia.Jpeg(folder, "out.jpg");
        var before = File.ReadAllBytes(output);
        Assert.False(ImageMetadataTransfer.TryCopy(plain, output));
        var text = Path.Combine(folder, "out.txt");
        File.WriteAllText(text, "text");
        Assert.False(ImageMetadataTransfer.TryCopy(JpegWithExif(folder), text));
        Assert.Equal(before, File.ReadAllBytes(output));
        Assert.Equal("text", File.ReadAllText(text));
    }
}
