/*
 * Tests the wireless upload path. WirelessUploadProcessor saves a stream into an output folder,
 * following the settings' photo profile and conflict policy. WirelessTransferServer exposes that
 * processor over HTTP behind a per-session token, and WirelessInboxService feeds it files that
 * appear in a watched folder. ShortcutUploadRequest, WirelessTransferSecurity and
 * WirelessNetworkHelper are checked on their own for file names, tokens and URLs. Each test
 * instance has one processor with the real ffmpeg conversion and writes into a fresh folder.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using SELVEZO.iPhoneTransfer.App.Services;
using SELVEZO.iPhoneTransfer.Conversion;
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Persistence;

namespace SELVEZO.iPhoneTransfer.Tests;

public class WirelessTests
{
    private readonly string _out = TestEnvironment.NewFolder("wireless");
    private readonly WirelessUploadProcessor _processor = new(new FfmpegConversionService(new FfmpegLocator()));

    /// <summary>
    /// Defaults to keeping photos as they are and asking on conflicts; tests override one of the
    /// two.
    /// </summary>
    private static AppSettings Settings(ConversionProfile photo = ConversionProfile.KeepOriginal, ConflictPolicy policy = ConflictPolicy.Ask)
        => new() { PhotoProfile = photo, ConflictPolicy = policy };

    /// <summary>
    /// Sends content as UTF-8 bytes and passes content.Length as the size, which equals the byte
    /// count only because every test string is ASCII.
    /// </summary>
    private Task<WirelessUploadResult> Upload(string name, string content, AppSettings settings, bool skip = false)
        => _processor.ProcessAsync(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content)), content.Length, name, null, _out, settings, null, default, skip);

    [Fact]
    public async Task SessionServesPagesAndSavesRawAndShortcutUploads()
    {
        // loopbackOnly keeps the server on the local machine, and the test expects SessionUrl to
        // equal LocalPreviewUrl.
        var server = new WirelessTransferServer(_processor, loopbackOnly: true);
        var settings = Settings(ConversionProfile.Png);
        await server.StartAsync(new WirelessSessionOptions(_out, settings));
        var url = new Uri(server.LocalPreviewUrl!);
        // The session token travels in the token query parameter of the preview URL.
        var token = System.Web.HttpUtility.ParseQueryString(url.Query)["token"]!;
        Assert.Equal(server.SessionUrl, server.LocalPreviewUrl);
        // The base address holds only scheme, host and port; paths and tokens are added per
        // request.
        using var http = new HttpClient { BaseAddress = new Uri(url.GetLeftPart(UriPartial.Authority)) };

        Assert.Contains(token, await http.GetStringAsync("/?token=" + token));
        Assert.Contains(token, await http.GetStringAsync("/shortcuts?token=" + token));
        // Pages need the token: none or a wrong one gives 401, while /health answers without it.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/shortcuts?token=wrong")).StatusCode);
        Assert.Equal("{\"ok\":true}", await http.GetStringAsync("/health"));

        var raw = new ByteArrayContent(File.ReadAllBytes(TestMedia.Jpeg(TestEnvironment.NewFolder())));
        // The name travels URL-escaped in X-File-Name, so the space in IMG A.JPG arrives intact.
        raw.Headers.Add("X-File-Name", Uri.EscapeDataString("IMG A.JPG"));
        var saved = JsonDocument.Parse(await (await http.PostAsync("/api/upload?token=" + token, raw)).Content.ReadAsStringAsync()).RootElement;
        // With the Png profile the JPEG is converted and saved as IMG A.png, and the reply says
        // so.
        Assert.Equal(("IMG A.png", true), (saved.GetProperty("savedName").GetString(), saved.GetProperty("converted").GetBoolean()));
        Assert.Equal("png", TestMedia.Codecs(Path.Combine(_out, "IMG A.png")));

        // The settings object given to StartAsync is changed in place. The batch bodies below are
        // plain text that a Png conversion could not read, so the test relies on the server seeing
        // this change.
        settings.PhotoProfile = ConversionProfile.KeepOriginal;
        var batch = new MultipartFormDataContent();
        // Each file part is followed by a modified field in Unix milliseconds; each part's body is
        // its own name.
        foreach (var (name, modified) in new[] { ("a.jpg", "1700000000000"), ("b.heic", "1600000000000") })
        {
            batch.Add(new StringContent(name), "file", name);
            batch.Add(new StringContent(modified), "modified");
        }
        var response = await http.PostAsync("/api/shortcut-upload?token=" + token, batch);
        var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal((HttpStatusCode.OK, 2, 2), (response.StatusCode, json.GetProperty("total").GetInt32(), json.GetProperty("succeeded").GetInt32()));
        // The second file's last-write time is set from its modified value.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1600000000000).UtcDateTime, File.GetLastWriteTimeUtc(Path.Combine(_out, "b.heic")));

        var again = new MultipartFormDataContent { { new StringContent("changed"), "file", "a.jpg" } };
        // skip=1 makes the existing a.jpg count as skipped, and its body stays the a.jpg written
        // by the batch rather than changed.
        var skipped = JsonDocument.Parse(await (await http.PostAsync("/api/shortcut-upload?skip=1&token=" + token, again)).Content.ReadAsStringAsync()).RootElement;
        Assert.True(skipped.GetProperty("skipped").GetBoolean());
        Assert.Equal("a.jpg", File.ReadAllText(Path.Combine(_out, "a.jpg")));

        var text = new StringContent("x");
        text.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        text.Headers.Add("X-File-Name", "notes.txt");
        // A text/plain body named notes.txt is rejected with 400; txt is not an allowed media
        // extension.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/api/upload?token=" + token, text)).StatusCode);

        await server.StopAsync();
        Assert.Null(server.SessionUrl);
        Assert.Null(server.ShortcutUploadUrl);
        // After StopAsync, both URLs are null and a further request fails with
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("/health"));
    }

    [Fact]
    public async Task ProcessorAppliesConflictPolicySkipAndConcurrentNames()
    {
        // a.jpg now exists, so every later upload of that name conflicts.
        await Upload("a.jpg", "old", Settings());
        Assert.True((await Upload("a.jpg", "new", Settings(policy: ConflictPolicy.Skip))).Skipped);
        Assert.Equal(Path.Combine(_out, "a (2).jpg"), (await Upload("a.jpg", "new", Settings(policy: ConflictPolicy.KeepBoth))).OutputPath);
        // The skip argument skips an existing name even under the default Ask policy.
        Assert.True((await Upload("a.jpg", "newer", Settings(), skip: true)).Skipped);
        await Upload("a.jpg", "replaced", Settings(policy: ConflictPolicy.Replace));
        Assert.Equal("replaced", File.ReadAllText(Path.Combine(_out, "a.jpg")));

        // Both uploads block in their first read until the gate opens, so both start while b.jpg
        // does not exist yet. The test expects them to end with distinct names rather than one
        // overwriting the other.
        var gate = new TaskCompletionSource();
        var first = _processor.ProcessAsync(new GatedStream(gate.Task), null, "b.jpg", null, _out, Settings(), null, default);
        var second = _processor.ProcessAsync(new GatedStream(gate.Task), null, "b.jpg", null, _out, Settings(), null, default);
        gate.SetResult();
        Assert.Equal(["b (2).jpg", "b.jpg"], (await Task.WhenAll(first, second)).Select(r => Path.GetFileName(r.OutputPath)).Order());

        // not a picture cannot be converted to PNG, so the call throws and leaves neither an
        // output file nor a wireless_ temporary file.
        await Assert.ThrowsAnyAsync<Exception>(() => Upload("c.jpg", "not a picture", Settings(ConversionProfile.Png)));
        Assert.Empty(Directory.GetFiles(_out, "c*"));
        Assert.Empty(Directory.GetFiles(StoragePaths.Temp, "wireless_*"));
        // A name ending in .exe is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Upload("run.exe", "x", Settings()));
    }

    [Fact]
    public void RequestNamesTokensAndUrls()
    {
        // ResolveFileName prefers the form name, then the header, then the query. Blank or empty
        // values are passed over, and the header value is URL-decoded and stripped of its path
        // part.
        Assert.Equal("form.jpg", ShortcutUploadRequest.ResolveFileName("form.jpg", "header.jpg", "query.jpg", null));
        Assert.Equal("header.jpg", ShortcutUploadRequest.ResolveFileName(" ", "..%2Fheader.jpg", "query.jpg", null));
        Assert.Equal("query.jpg", ShortcutUploadRequest.ResolveFileName(null, "", "query.jpg", null));
        // With no name given, it generates shortcut_ with two digit groups and an extension chosen
        // from the content type. The type is matched case-insensitively and its parameters are
        // ignored; an unknown type gives .bin.
        Assert.Matches(@"^shortcut_\d{8}_\d{9}\.jpg$", ShortcutUploadRequest.ResolveFileName(null, null, null, "Image/JPEG; q=1"));
        Assert.EndsWith(".bin", ShortcutUploadRequest.ResolveFileName(null, null, null, "application/zip"));
        // ParseModified reads Unix milliseconds. Text gives null, and so does a number outside the
        // range DateTimeOffset can hold, where FromUnixTimeMilliseconds would throw.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000000), ShortcutUploadRequest.ParseModified("1700000000000"));
        Assert.Null(ShortcutUploadRequest.ParseModified("yesterday"));
        Assert.Null(ShortcutUploadRequest.ParseModified(long.MaxValue.ToString()));

        // Tokens are 32 lower-case hex digits, new on each call. IsValidToken needs an exact
        // match, so a prefix or null fails.
        var token = WirelessTransferSecurity.CreateToken();
        Assert.Matches("^[0-9a-f]{32}$", token);
        Assert.NotEqual(token, WirelessTransferSecurity.CreateToken());
        Assert.True(WirelessTransferSecurity.IsValidToken(token, token));
        Assert.False(WirelessTransferSecurity.IsValidToken(token, token[..31]));
        Assert.False(WirelessTransferSecurity.IsValidToken(token, null));
        // SanitizeFileName keeps only the last path part, after decoding %2F and treating
        // backslashes as separators, and it trims spaces and leading and trailing dots. When
        // nothing usable is left, as for x/.., it makes an upload_ name.
        Assert.Equal(["passwd", "b.jpg", "x.jpg", "hidden"], new[] { "../../etc/passwd", "a%2F..%2Fb.jpg", @"..\..\x.jpg", " .hidden. " }.Select(WirelessTransferSecurity.SanitizeFileName));
        Assert.StartsWith("upload_", WirelessTransferSecurity.SanitizeFileName("x/.."));
        // Extension checks ignore case: HEIC is a media file and txt is not; dng counts as a photo
        // and mov does not.
        Assert.True(WirelessTransferSecurity.IsAllowedMediaFile("a.HEIC") && !WirelessTransferSecurity.IsAllowedMediaFile("a.txt"));
        Assert.True(WirelessTransferSecurity.IsPhoto("a.dng") && !WirelessTransferSecurity.IsPhoto("a.mov"));

        var ip = IPAddress.Parse("192.168.1.5");
        // The shortcut URL puts the token first and skip as 0 or 1, taken from the optional flag.
        Assert.Equal("http://192.168.1.5:5000/api/shortcut-upload?token=t&skip=0", WirelessNetworkHelper.BuildShortcutUploadUrl(ip, 5000, "t"));
        Assert.Equal("http://192.168.1.5:5000/api/shortcut-upload?token=t&skip=1", WirelessNetworkHelper.BuildShortcutUploadUrl(ip, 5000, "t", true));
        // Loopback addresses are never offered, since another device could not reach them.
        Assert.DoesNotContain(WirelessNetworkHelper.GetCandidateIpv4Addresses(), IPAddress.IsLoopback);
    }

    [Fact]
    public async Task InboxImportsNewFilesOnceAndLeavesFilesOfTheFirstStart()
    {
        var inbox = TestEnvironment.NewFolder("inbox");
        // old.jpg exists before watching starts and must never be imported.
        File.WriteAllText(Path.Combine(inbox, "old.jpg"), "old");
        // The processed-file record lives in its own folder, outside the inbox.
        var record = Path.Combine(TestEnvironment.NewFolder(), "processed.txt");
        using var service = new WirelessInboxService(_processor, inbox, record) { PollInterval = TimeSpan.FromMilliseconds(50) };
        var completed = new List<string>();
        // UploadCompleted may be raised off the test thread, so access to the list is locked.
        service.UploadCompleted += (_, e) => { lock (completed) completed.Add(e.OriginalName); };
        service.StartWatching(new WirelessSessionOptions(_out, Settings()));
        Assert.True(service.IsWatching);

        File.WriteAllText(Path.Combine(inbox, "new.jpg"), "new");
        // notes.txt is ignored because it is not a media file.
        File.WriteAllText(Path.Combine(inbox, "notes.txt"), "skip me");
        await TestMedia.Until(() => completed.Count == 1);
        // Another 500 ms, about ten polls, shows that new.jpg is not imported twice and that
        // nothing else follows.
        await Task.Delay(500);
        Assert.Equal(["new.jpg"], completed);
        Assert.Equal(["new.jpg"], Directory.GetFiles(_out).Select(Path.GetFileName));
        // The record holds a line for new.jpg that starts with its name and its 3-byte size, with
        // more fields after the bars.
        Assert.Contains(File.ReadAllLines(record), l => l.StartsWith("new.jpg|3|"));
        service.StopWatching();
        Assert.False(service.IsWatching);
    }

    [Fact]
    public async Task InboxWaitsForAGrowingFileAndQuotesScriptLiterals()
    {
        // The file starts empty and grows in steps while WaitUntilStableAsync watches it.
        var path = Path.Combine(TestEnvironment.NewFolder(), "growing.mov");
        File.WriteAllText(path, "");
        // Appends come every 30 ms, which is shorter than the 40 ms argument, so the wait must not
        // finish while the file keeps growing. The 10-second argument leaves room for it to finish
        // once growth stops.
        var wait = WirelessInboxService.WaitUntilStableAsync(path, TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(40), default);
        for (var i = 0; i < 8; i++)
        {
            await Task.Delay(30);
            Assert.False(wait.IsCompleted);
            File.AppendAllText(path, "data");
        }
        // Eight appends of four bytes each, so the result reports the final 32-byte length.
        Assert.Equal(32, (await wait).Length);

        // Every single quote in a value, straight or curly, is doubled inside the single-quoted
        // literals the script assigns, and a backslash stays as it is.
        var share = WirelessInboxService.BuildShareScript("/home/o'brien/Inbox", "Share’s", "Rule", "PC\\o'brien", "/state'.json");
        Assert.Contains("$path = '/home/o''brien/Inbox'", share);
        Assert.Contains("$shareName = 'Share’’s'", share);
        Assert.Contains("$identity = 'PC\\o''brien'", share);
        Assert.Contains("$state = '/state''.json'", share);
        // The remove script quotes its share name, rule name and state path the same way, here
        // with a left curly quote.
        var remove = WirelessInboxService.BuildRemoveShareScript("S'x", "R‘", "/p'q");
        Assert.Contains("$shareName = 'S''x'", remove);
        Assert.Contains("$ruleName = 'R‘‘'", remove);
        Assert.Contains("$state = '/p''q'", remove);
    }

    /// <summary>A body that arrives only once the gate opens.</summary>
    private sealed class GatedStream(Task gate) : MemoryStream("body"u8.ToArray())
    {
        /// <summary>
        /// Each read first awaits the gate, so the processor stays inside its read of the body
        /// until the test opens the gate.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            await gate;
            return await base.ReadAsync(buffer, ct);
        }
    }
}
