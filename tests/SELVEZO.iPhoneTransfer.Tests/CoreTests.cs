/*
 * Unit tests for three Core helpers: the sort modes of MediaOrdering, the partial-file name built
 * from a final path, and AppSettings.CopyFrom. No device or conversion is involved.
 */
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Core.Services;

namespace SELVEZO.iPhoneTransfer.Tests;

public class CoreTests
{
    private static MediaItem Item(string name, MediaKind kind, int time, long size)
        => new(name, name, kind, size, DateTimeOffset.FromUnixTimeSeconds(time));

    /// <summary>
    /// Every mode meets a tie: IMG_2 and img_1 share time 10, CLIP and img_1 share size 7, and
    /// img_1 and LIVE share the HEIC format.
    /// </summary>
    private static readonly MediaItem[] Items =
    [
        Item("IMG_2.JPG", MediaKind.Photo, 10, 5),
        Item("img_1.HEIC", MediaKind.Photo, 10, 7),
        Item("CLIP.MOV", MediaKind.Video, 20, 7),
        Item("LIVE.HEIC", MediaKind.LivePhoto, 5, 1),
        Item("song.MP3", MediaKind.Audio, 30, 2),
        Item("x.BIN", MediaKind.Other, 40, 9),
    ];

    /// <summary>
    /// Traced for size: x (9) leads, then CLIP and img_1 (both 7) in name order, then IMG_2 (5),
    /// song (2) and LIVE (1). Names compare without case, so img_1 comes before IMG_2.
    /// </summary>
    [Theory]
    [InlineData("kind", "img_1.HEIC,IMG_2.JPG,CLIP.MOV,LIVE.HEIC,song.MP3,x.BIN")]
    [InlineData("format", "x.BIN,img_1.HEIC,LIVE.HEIC,IMG_2.JPG,CLIP.MOV,song.MP3")]
    [InlineData("photos", "img_1.HEIC,IMG_2.JPG,LIVE.HEIC,CLIP.MOV,x.BIN,song.MP3")]
    [InlineData("videos", "CLIP.MOV,img_1.HEIC,IMG_2.JPG,LIVE.HEIC,x.BIN,song.MP3")]
    [InlineData("name", "CLIP.MOV,img_1.HEIC,IMG_2.JPG,LIVE.HEIC,song.MP3,x.BIN")]
    [InlineData("size", "x.BIN,CLIP.MOV,img_1.HEIC,IMG_2.JPG,song.MP3,LIVE.HEIC")]
    [InlineData("newest", "x.BIN,song.MP3,CLIP.MOV,img_1.HEIC,IMG_2.JPG,LIVE.HEIC")]
    public void MediaOrderingSortsEachModeWithItsTieBreaks(string mode, string expected)
        => Assert.Equal(expected, string.Join(",", MediaOrdering.Sort(Items, mode).Select(x => x.OriginalName)));

    [Fact]
    public void PartialFilePathKeepsTheExtension()
    {
        // The marker goes before the extension, so the partial file keeps its type. A name without
        // an extension only gets .partial appended, and a blank path throws.
        Assert.Equal(Path.Combine("a", "IMG_1.partial.HEIC"), PartialFilePath.Create(Path.Combine("a", "IMG_1.HEIC")));
        Assert.Equal("x.partial.jpg", PartialFilePath.Create("x.jpg"));
        Assert.Equal("notes.partial", PartialFilePath.Create("notes"));
        Assert.Throws<ArgumentException>(() => PartialFilePath.Create(" "));
    }

    [Fact]
    public void AppSettingsCopyFromTakesEveryProperty()
    {
        var source = new AppSettings { LastDestination = "x", JpegQuality = 70, ConflictPolicy = ConflictPolicy.Replace, ExportMode = "original", PreserveGpsMetadata = true };
        var target = new AppSettings();
        target.CopyFrom(source);
        // Reflection walks every public property, but a property that CopyFrom misses is caught
        // only if the source value set above differs from the default in a new AppSettings.
        foreach (var p in typeof(AppSettings).GetProperties())
            Assert.Equal(p.GetValue(source), p.GetValue(target));
    }
}
