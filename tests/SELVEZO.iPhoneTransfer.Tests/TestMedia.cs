/*
 * Builds test fixtures: real media files made by running ffmpeg and ffprobe as child processes, a
 * hand-built little-endian EXIF block with readers for IFD0 and PNG eXIf chunks, and fake device,
 * USB, progress and placeholder services that replace hardware and cloud access in tests.
 * StandInPhone points PATH and IPHONE_STANDIN_DIR at the stub tools and a fresh phone folder while
 * it lives, and puts PATH back on Dispose. Until polls a condition so that tests can wait on
 * background work driven through these fakes.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Device;

namespace SELVEZO.iPhoneTransfer.Tests;

/// <summary>
/// Test media made with the real ffmpeg, a folder served as a device, and small helpers.
/// </summary>
internal static class TestMedia
{
    /// <summary>
    /// Passes each argument through ArgumentList, so spaces in paths need no quoting. A nonzero
    /// exit code fails the test, with the collected stderr in the message. Returns stdout, which
    /// Codecs parses.
    /// </summary>
    public static string Run(string tool, params string[] args)
    {
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stderr is drained asynchronously while stdout is read to the end, because reading the
        // two pipes one after the other could block the child once the unread pipe fills.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, tool + " failed: " + err.Result);
        return output;
    }

    public static string Jpeg(string folder, string name = "IMG_0001.JPG")
    {
        var path = Path.Combine(folder, name);
        // Writes one frame of a generated 64x48 test pattern. -y overwrites an existing file, and
        // the extension of name picks the output format, so the default IMG_0001.JPG gives a JPEG.
        Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=64x48", "-frames:v", "1", path);
        return path;
    }

    public static string Video(string folder, string name = "IMG_0001.MOV")
    {
        var path = Path.Combine(folder, name);
        // Makes one second of 64x48 video at 10 frames per second plus a sine tone, muxed as MOV
        // with MPEG-4 video and AAC audio. -shortest ends the file at the shorter of the two
        // inputs.
        Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=duration=1:size=64x48:rate=10", "-f", "lavfi", "-i", "sine=duration=1",
            "-c:v", "mpeg4", "-c:a", "aac", "-shortest", "-f", "mov", path);
        return path;
    }

    /// <summary>The codec names of a file's streams, e.g. "h264,aac".</summary>
    public static string Codecs(string path)
        => string.Join(",", Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", path)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Little-endian EXIF: Orientation 6 and a GPS IFD holding a latitude.
    /// </summary>
    public static byte[] ExifWithGps()
    {
        // Layout: the TIFF header at 0 holds II, 42 and the IFD0 offset 8. IFD0 at 8 has two
        // 12-byte entries and a zero next-IFD offset at 34. The GPS IFD at 38 has one entry and a
        // zero next offset at 52. The latitude's three rationals fill bytes 56 to 79, which is why
        // the array is exactly 80 bytes.
        var t = new byte[80];
        "II*\0"u8.CopyTo(t);
        BinaryPrimitives.WriteUInt32LittleEndian(t.AsSpan(4), 8);
        BinaryPrimitives.WriteUInt16LittleEndian(t.AsSpan(8), 2);
        // Orientation, type 3 (SHORT), with one value stored inline: 6.
        Entry(t, 10, 0x0112, 3, 1, 6);
        // Tag 0x8825, type 4 (LONG); its inline value is the offset 38, where the GPS IFD begins.
        Entry(t, 22, 0x8825, 4, 1, 38);
        BinaryPrimitives.WriteUInt16LittleEndian(t.AsSpan(38), 1);
        // Three RATIONALs (type 5, 8 bytes each) take 24 bytes, which is too large to inline, so
        // the value field holds the offset 56.
        Entry(t, 40, 0x0002, 5, 3, 56);
        // Sets the low byte of each of the six 32-bit words to 7, so every numerator and
        // denominator is 7 and each rational is 7/7.
        for (var i = 56; i < 80; i += 4) t[i] = 7;
        return t;
    }

    /// <summary>
    /// Writes one 12-byte IFD entry starting at at: tag, type, count, then the 4-byte value or
    /// offset field. A SHORT value written here as 32 bits lands in the field's first two bytes
    /// because the layout is little-endian.
    /// </summary>
    private static void Entry(byte[] t, int at, ushort tag, ushort type, uint count, uint value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(t.AsSpan(at), tag);
        BinaryPrimitives.WriteUInt16LittleEndian(t.AsSpan(at + 2), type);
        BinaryPrimitives.WriteUInt32LittleEndian(t.AsSpan(at + 4), count);
        BinaryPrimitives.WriteUInt32LittleEndian(t.AsSpan(at + 8), value);
    }

    /// <summary>IFD0's tags of a little-endian EXIF, each with its inline 16-bit value.</summary>
    public static Dictionary<ushort, ushort> Ifd0(byte[] tiff)
    {
        // Follows the IFD0 offset stored in bytes 4 to 7, reads the entry count, and maps each tag
        // to the first two bytes of its value field. For ExifWithGps this gives 0x0112 to 6 and
        // 0x8825 to 38, the low half of the LONG offset. A repeated tag makes ToDictionary throw.
        var ifd = (int)BinaryPrimitives.ReadUInt32LittleEndian(tiff.AsSpan(4));
        var count = BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(ifd));
        return Enumerable.Range(0, count).Select(i => ifd + 2 + i * 12).ToDictionary(
            e => BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(e)),
            e => BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(e + 8)));
    }

    /// <summary>The data of a PNG's eXIf chunk, or null.</summary>
    public static byte[]? PngExif(string path)
    {
        var png = File.ReadAllBytes(path);
        // Chunks start after the 8-byte PNG signature. Each chunk is a 4-byte length, a 4-byte
        // type, the data and a 4-byte CRC, so the next chunk begins 12 + length further on. The
        // loop stops once fewer than 12 bytes remain.
        for (var pos = 8; pos + 12 <= png.Length;)
        {
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(pos));
            // Returns only the chunk data, without the length, type or CRC.
            if (png.AsSpan(pos + 4, 4).SequenceEqual("eXIf"u8)) return png[(pos + 8)..(pos + 8 + length)];
            pos += 12 + length;
        }
        return null;
    }

    /// <summary>An iCloud Photos folder under a Pictures folder, as iCloud for Windows makes it.</summary>
    public static (WindowsICloudPhotosMediaSource Source, string Photos) ICloud(ICloudPlaceholderService? placeholders = null)
    {
        var pictures = TestEnvironment.NewFolder("pictures");
        var photos = Directory.CreateDirectory(Path.Combine(pictures, "iCloud Photos", "Photos")).FullName;
        // The locator gets the fresh Pictures folder, a separate fresh user folder and a function
        // that yields an empty list.
        var locator = new ICloudPhotosRootLocator(null, pictures, TestEnvironment.NewFolder("user"), () => []);
        // Without a placeholder service the Windows one is used. Pass FakePlaceholders to control
        // which files count as not yet downloaded.
        return (new WindowsICloudPhotosMediaSource(locator, placeholders ?? new WindowsCloudPlaceholderService()), photos);
    }

    /// <summary>
    /// The condition is checked before each 20 ms pause, so a condition that is already true
    /// returns at once. If the deadline passes while it is still false, the assertion fails with
    /// timed out instead of the loop spinning on.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(20);
        }
    }
}

/// <summary>
/// A device whose media are the files of a folder; SourceObjectId is the file's path. Copy can be
/// replaced to make a copy fail, come up short or hang.
/// </summary>
internal sealed class FolderSource(string deviceId = "test-device") : IDeviceMediaSource
{
    /// <summary>
    /// When set, this replaces the file copy entirely: CopyToAsync calls it with the item, the
    /// destination and the token, then returns. A test can use it to write a few bytes, throw, or
    /// wait forever.
    /// </summary>
    public Func<MediaItem, Stream, CancellationToken, Task>? Copy { get; set; }

    /// <summary>
    /// The file must already exist, because its size is read from disk. The id is a fresh GUID on
    /// each call and the timestamp is fixed. A companion path also supplies the companion's file
    /// name.
    /// </summary>
    public static MediaItem Item(string path, MediaKind kind, string? companion = null)
        => new(Guid.NewGuid().ToString("N"), Path.GetFileName(path), kind, new FileInfo(path).Length, new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero),
            SourceObjectId: path, CompanionSourceObjectId: companion, CompanionName: companion is null ? null : Path.GetFileName(companion));

    public Task<IReadOnlyList<ConnectedDevice>> GetConnectedDevicesAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<ConnectedDevice>>([new ConnectedDevice(deviceId, "Test iPhone", "USB", TrustState.Trusted)]);

    public Task<IReadOnlyList<MediaItem>> GetMediaAsync(string id, CancellationToken ct) => throw new NotSupportedException();

    public async Task CopyToAsync(string id, MediaItem item, Stream destination, IProgress<long>? bytesProgress = null, CancellationToken cancellationToken = default)
    {
        // The override takes precedence. Otherwise the file at SourceObjectId is streamed to the
        // destination, and the device id and bytesProgress are ignored.
        if (Copy is not null) { await Copy(item, destination, cancellationToken); return; }
        await using var input = File.OpenRead(item.SourceObjectId!);
        await input.CopyToAsync(destination, cancellationToken);
    }
}

/// <summary>A USB source that lists Devices and reports a partial batch, then all its items; Fail makes the scan throw.</summary>
internal sealed class FakeUsb(MediaItem[] items) : IProgressiveDeviceMediaSource, IDeviceMediaDiagnostics
{
    public bool Fail { get; set; }
    /// <summary>
    /// Returned as it is by GetConnectedDevicesAsync; it stays empty until a test sets it.
    /// </summary>
    public ConnectedDevice[] Devices { get; set; } = [];
    public Task<IReadOnlyList<ConnectedDevice>> GetConnectedDevicesAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<ConnectedDevice>>(Devices);
    public Task<IReadOnlyList<MediaItem>> GetMediaAsync(string deviceId, CancellationToken ct) => throw new NotSupportedException();
    public Task CopyToAsync(string deviceId, MediaItem item, Stream destination, IProgress<long>? bytesProgress = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    /// <summary>
    /// The same fixed diagnostic for any device id.
    /// </summary>
    public string? GetLastDiagnostic(string deviceId) => "usb diag";

    public Task<IReadOnlyList<MediaItem>> GetMediaProgressiveAsync(string deviceId, bool deepRefresh, IProgress<MediaScanBatch>? progress, CancellationToken ct)
    {
        // Throws from the call itself rather than from a returned task, since the method is not
        // async.
        if (Fail) throw new IOException("cable pulled");
        // The first report holds at most the first item, or an empty slice when items is empty.
        // The second report holds all items, and both arrive before the method returns.
        progress?.Report(new MediaScanBatch(items[..Math.Min(1, items.Length)], 1, 1, false, false, "partial"));
        progress?.Report(new MediaScanBatch(items, 1, items.Length, false, true, "done"));
        return Task.FromResult<IReadOnlyList<MediaItem>>(items);
    }
}

/// <summary>Reports on the caller's thread, unlike Progress&lt;T&gt;.</summary>
internal sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the callback synchronously, so every report has run before Report returns.
    /// Progress&lt;T&gt; would instead post to the captured context or the thread pool.
    /// </summary>
    public void Report(T value) => report(value);
}

/// <summary>
/// The stand-in iPhone of stubs/libimobiledevice: its tools first on PATH and a phone folder in
/// IPHONE_STANDIN_DIR, both undone on Dispose.
/// </summary>
internal sealed class StandInPhone : IDisposable
{
    public const string Udid = "00008110-STANDIN";
    /// <summary>
    /// Resolved once, by walking up from the test binaries to the folder that holds the solution
    /// file.
    /// </summary>
    public static readonly string Tools = Path.Combine(RepositoryRoot(), "stubs", "libimobiledevice");
    /// <summary>
    /// Captured by a field initializer, which runs before the constructor body changes PATH, so
    /// Dispose restores the value from before this object existed.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public StandInPhone(bool withTools = true)
    {
        Root = TestEnvironment.NewFolder("phone");
        // Writes device.txt with no extra lines before the folder is published through
        // IPHONE_STANDIN_DIR.
        Device("");
        Environment.SetEnvironmentVariable("IPHONE_STANDIN_DIR", Root);
        // Prepending puts the stub tools ahead of any installed ones. Environment variables are
        // process-wide, so every child process started from here on sees them.
        if (withTools) Environment.SetEnvironmentVariable("PATH", Tools + Path.PathSeparator + _path);
    }

    public string Root { get; }

    /// <summary>
    /// Rewrites device.txt on each call: four fixed key: value lines followed by extra, which lets
    /// a test append more keys.
    /// </summary>
    public void Device(string extra) => File.WriteAllText(Path.Combine(Root, "device.txt"),
        $"UniqueDeviceID: {Udid}\nDeviceName: Test iPhone\nProductType: iPhone15,2\nProductVersion: 17.5\n{extra}");

    /// <summary>Writes a file under afc/ (or any folder of the phone) and returns its full path.</summary>
    public string Write(string relative, string content)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Clears only IPHONE_STANDIN_DIR; PATH keeps the stub tools until Dispose.
    /// </summary>
    public void Disconnect() => Environment.SetEnvironmentVariable("IPHONE_STANDIN_DIR", null);

    public void Dispose()
    {
        Disconnect();
        Environment.SetEnvironmentVariable("PATH", _path);
    }

    private static string RepositoryRoot()
    {
        // Walks up the parent directories from the test output folder until one of them holds the
        // solution file.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "SELVEZO.iPhoneTransfer.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}

/// <summary>Files that isPlaceholder picks are still on iCloud until hydrated.</summary>
internal sealed class FakePlaceholders(Func<string, bool> isPlaceholder) : ICloudPlaceholderService
{
    /// <summary>
    /// Paths passed to HydrateAsync, in call order. A path listed here no longer counts as a
    /// placeholder.
    /// </summary>
    public List<string> Hydrated { get; } = new();
    /// <summary>
    /// Every field is fixed except the fifth, which is true only for paths that isPlaceholder picks
    /// and that have not been hydrated yet.
    /// </summary>
    public CloudPlaceholderState Inspect(string path) => new(true, false, false, false, isPlaceholder(path) && !Hydrated.Contains(path), "offline");
    public Task HydrateAsync(string path, CancellationToken ct) { Hydrated.Add(path); return Task.CompletedTask; }
}
