/*
 * Checks that FfmpegConversionService re-encodes a photo while carrying its EXIF over, and that
 * ImageMetadataTransfer.TryCopy refuses to copy without touching the output. Both tests start from
 * a JPEG that JpegWithExif builds.
 */
using SELVEZO.iPhoneTransfer.Conversion;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Tests;

public class ConversionTests
{
    private static string JpegWithExif(string folder)
    {
        var path = TestMedia.Jpeg(folder, "exif.jpg");
        // The injected block comes from TestMedia.ExifWithGps, so the source has a GPS pointer
        // that the conversion can drop or keep.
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
        // With KeepLocation at its default, IFD0 as TestMedia.Ifd0 reads it holds only orientation
        // 0x0112 = 1, so orientation is reset and the GPS pointer is gone.
        Assert.Equal(new Dictionary<ushort, ushort> { [0x0112] = 1 }, TestMedia.Ifd0(exif));

        service.KeepLocation = () => true;
        var png = Path.Combine(folder, "out.png");
        var progress = new List<double>();
        await service.ConvertAsync(source, png, ConversionProfile.Png, 80, true, new InlineProgress<double>(progress.Add), default);
        Assert.Equal("png", TestMedia.Codecs(png));
        // Once KeepLocation returns true, the PNG's EXIF keeps the GPS IFD pointer 0x8825, and
        // progress is reported only at 0 and 1.
        Assert.Contains((ushort)0x8825, TestMedia.Ifd0(TestMedia.PngExif(png)!).Keys);
        Assert.Equal([0d, 1d], progress);
    }

    [Fact]
    public void MetadataTransferLeavesOutputAloneWhenNothingCanBeCopied()
    {
        var folder = TestEnvironment.NewFolder();
        var plain = TestMedia.Jpeg(folder, "plain.jpg");
        var output = TestMedia.Jpeg(folder, "out.jpg");
        var before = File.ReadAllBytes(output);
        // plain.jpg carries no EXIF, so there is nothing to copy; a text file cannot take EXIF
        // either, and both targets stay byte for byte as they were.
        Assert.False(ImageMetadataTransfer.TryCopy(plain, output));
        var text = Path.Combine(folder, "out.txt");
        File.WriteAllText(text, "text");
        Assert.False(ImageMetadataTransfer.TryCopy(JpegWithExif(folder), text));
        Assert.Equal(before, File.ReadAllBytes(output));
        Assert.Equal("text", File.ReadAllText(text));
    }
}
