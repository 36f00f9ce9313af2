/*
 * Runs the music reader and the VLC upload against StandInPhone, whose files live under
 * phone.Root. The tests read the library database into tracks and playlists, cache tracks for
 * playback, and copy the database with whichever sidecar files exist. They also upload, skip,
 * rename and list files in VLC's Documents folder. Each test changes the phone mid-run, by
 * deleting a file, locking it or disconnecting it, to reach a specific error code or outcome.
 */
using SELVEZO.iPhoneTransfer.Device;

namespace SELVEZO.iPhoneTransfer.Tests;

/// <summary>The music and VLC jobs against the stand-in iPhone of stubs/libimobiledevice.</summary>
public class PhoneTests
{
    /// <summary>
    /// The VLC Documents folder, given relative to phone.Root.
    /// </summary>
    private const string Vlc = "apps/org.videolan.vlc-ios/Documents";

    private static StandInPhone MusicPhone()
    {
        var phone = new StandInPhone();
        // Audio files exist only for AAAA and CCCC, so the track shown as BBBB has no readable
        // source. cover.jpg is a non-audio file beside them.
        MusicDatabase.Create(phone.Write("afc/iTunes_Control/iTunes/MediaLibrary.sqlitedb", ""));
        phone.Write("afc/iTunes_Control/Music/F00/AAAA.mp3", "ID3aa");
        phone.Write("afc/iTunes_Control/Music/F01/CCCC.mp3", "ID3ccc");
        phone.Write("afc/iTunes_Control/Music/F01/cover.jpg", "jpeg");
        return phone;
    }

    [Fact]
    public async Task MusicLibraryIsReadFromThePhoneAndPlayedFromTheCache()
    {
        using var phone = MusicPhone();
        var service = new ReadOnlyIPhoneMusicLibraryService();
        var snapshot = await service.RefreshAsync(default);

        Assert.Equal(("Test iPhone", StandInPhone.Udid, true), (snapshot.Device.Name, snapshot.Device.Udid, snapshot.Device.PairingValidated));
        Assert.Equal([("Song A", true), ("BBBB", false), ("CCCC", true)], snapshot.Tracks.Select(t => (t.Title, t.HasReadableSource)));
        Assert.Equal(["Empty", "Mix"], snapshot.Playlists.Select(p => p.Name).Order());
        Assert.Null(snapshot.Capability.ErrorCode);
        Assert.Contains("Tracks assembled: 3", snapshot.BuildDiagnostics());
        // With the phone still connected, ReadAsync returns the very snapshot that RefreshAsync
        // built.
        Assert.Same(snapshot, await service.ReadAsync(default));

        var cache = new ReadOnlyMusicPlaybackCache(TestEnvironment.NewFolder("cache"));
        // Copies the track from the phone into the cache folder and returns the local path.
        var local = await cache.PrepareAsync(snapshot, snapshot.Tracks[0], null, default);
        Assert.Equal("ID3aa", File.ReadAllText(local));
        File.Delete(Path.Combine(phone.Root, "afc/iTunes_Control/Music/F00/AAAA.mp3"));
        // The phone file is gone, yet the same path comes back: the second call is served from the
        // cache.
        Assert.Equal(local, await cache.PrepareAsync(snapshot, snapshot.Tracks[0], null, default));
        // The phone's CCCC.mp3 is 6 bytes while the track claims 99, so the copy is rejected with
        // MUSIC_CACHE_COPY_FAILED.
        var mismatch = await Assert.ThrowsAsync<IOException>(() => cache.PrepareAsync(snapshot, snapshot.Tracks[2] with { SizeBytes = 99 }, null, default));
        Assert.Contains("MUSIC_CACHE_COPY_FAILED", mismatch.Message);
        // BBBB has no file on the phone, so the call fails with MUSIC_SOURCE_UNREADABLE.
        var missing = await Assert.ThrowsAsync<IOException>(() => cache.PrepareAsync(snapshot, snapshot.Tracks[1], null, default));
        Assert.Contains("MUSIC_SOURCE_UNREADABLE", missing.Message);

        phone.Disconnect();
        // After the disconnect, ReadAsync reports the lost transport with no tracks instead of
        // returning the earlier snapshot.
        var gone = await service.ReadAsync(default);
        Assert.Equal("DEVICE_TRANSPORT_UNAVAILABLE", gone.Capability.ErrorCode);
        Assert.Empty(gone.Tracks);
    }

    [Fact]
    public async Task LockedPhoneGivesItsErrorCode()
    {
        using var phone = MusicPhone();
        // A locked phone yields the combined unavailable code, leaves pairing unvalidated, and
        // puts the lock reason in the diagnostic.
        phone.Device("PasscodeLocked: true\n");
        var snapshot = await new ReadOnlyIPhoneMusicLibraryService().RefreshAsync(default);
        Assert.Equal(("MUSIC_PHYSICAL_AND_LIBRARY_UNAVAILABLE", false), (snapshot.Capability.ErrorCode, snapshot.Device.PairingValidated));
        Assert.Contains("Password protected", snapshot.Device.PairingDiagnostic);
    }

    [Fact]
    public async Task FetcherCopiesTheDatabaseWithTheSidecarsThePhoneHas()
    {
        using var phone = MusicPhone();
        // Only the -wal sidecar exists, so WalPath is set and ShmPath stays null.
        phone.Write("afc/iTunes_Control/iTunes/MediaLibrary.sqlitedb-wal", "wal");
        var tools = new LibimobiledeviceLocator().Locate();
        var snapshot = await new AfcMusicLibraryFetcher(new ReadOnlyProcessRunner()).FetchAsync(tools, new IPhoneDeviceInfo(StandInPhone.Udid, "x", "x", "x", true, ""), default);
        Assert.Equal(File.ReadAllBytes(Path.Combine(phone.Root, "afc/iTunes_Control/iTunes/MediaLibrary.sqlitedb")), File.ReadAllBytes(snapshot.DatabasePath));
        Assert.Equal("wal", File.ReadAllText(snapshot.WalPath!));
        Assert.Null(snapshot.ShmPath);
        // A remote path under /DCIM is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => AfcMusicLibraryFetcher.BuildGetArguments("u", "/DCIM/a.jpg", "/tmp/a"));
    }

    /// <summary>
    /// Uses the given client, or otherwise the afcclient found by the locator.
    /// </summary>
    private static VlcMusicTransferService Transfer(IAppDocumentsClient? client = null)
        => new(client ?? new AfcclientDocumentsClient(new LibimobiledeviceLocator().Locate().AfcClientPath!));

    [Fact]
    public async Task VlcUploadCopiesSkipsRenamesAndLeavesNoHalfFile()
    {
        using var phone = new StandInPhone();
        var mix = Path.Combine(phone.Root, Vlc, "SELVEZO Music", "Mix");
        phone.Write(Path.Combine(mix, "a.mp3"), "aaa");
        phone.Write(Path.Combine(mix, "b.mp3"), "xx");
        // a.mp3 matches the local copy, b.mp3 holds 2 bytes against the local 4, and root.flac
        // sits outside the playlist folder.
        phone.Write(Path.Combine(phone.Root, Vlc, "root.flac"), "f");
        var pc = TestEnvironment.NewFolder("pc");
        string Local(string name, string content) { var p = Path.Combine(pc, name); File.WriteAllText(p, content); return p; }
        var items = new[] { Local("a.mp3", "aaa"), Local("b.mp3", "bbbb"), Local("c.m4a", "cc") }.Select(p => new VlcUploadItem(p, Path.GetFileName(p))).ToList();
        var reported = new List<int>();

        var result = await Transfer().UploadAsync(StandInPhone.Udid, "Mix", items, new InlineProgress<VlcUploadProgress>(p => reported.Add(p.Index)), default);
        // a.mp3 is skipped as already present, b.mp3 goes up as b (2).mp3 (one rename), and c.m4a
        // is new, so 2 are copied.
        Assert.Equal((2, 1, 1, false, (DocumentsOutcome?)null, "/Documents/SELVEZO Music/Mix"), (result.Copied, result.AlreadyOnPhone, result.Renamed, result.Cancelled, result.StoppedBy, result.Folder));
        Assert.Equal([items[1].LocalPath, items[2].LocalPath], result.CopiedLocalPaths);
        // Progress arrives once per item with a 1-based index, including the skipped item.
        Assert.Equal([1, 2, 3], reported);
        Assert.Equal("bbbb", File.ReadAllText(Path.Combine(mix, "b (2).mp3")));
        var again = await Transfer().UploadAsync(StandInPhone.Udid, "Mix", items, null, default);
        // On a second run all three items are already present, since b now matches b (2).mp3.
        Assert.Equal((0, 3), (again.Copied, again.AlreadyOnPhone));

        using var cts = new CancellationTokenSource();
        var cancelled = await Transfer(new CancelDuringPut(VlcClient(), cts)).UploadAsync(StandInPhone.Udid, "Mix", [new VlcUploadItem(Local("d.mp3", "d"), "d.mp3")], null, cts.Token);
        Assert.True(cancelled.Cancelled);
        // After the cancelled put, neither d.mp3 nor a temporary file is left. The folder holds
        // only the four earlier files.
        Assert.Equal(["a.mp3", "b (2).mp3", "b.mp3", "c.m4a"], Directory.GetFiles(mix).Select(Path.GetFileName).Order());

        var lost = await Transfer().UploadAsync(StandInPhone.Udid, "Mix", [new VlcUploadItem(Local("e.mp3", "e"), "e.mp3"), new VlcUploadItem(Local("f.mp3", "f"), "f.mp3")],
            new InlineProgress<VlcUploadProgress>(p => { if (p.Index == 2) phone.Disconnect(); }), default);
        Assert.Equal((DocumentsOutcome?)DocumentsOutcome.DeviceNotFound, lost.StoppedBy);
        Assert.Equal(1, lost.Copied);
        Assert.Equal([Path.Combine(pc, "f.mp3")], lost.FailedLocalPaths);

        Environment.SetEnvironmentVariable("IPHONE_STANDIN_DIR", phone.Root);
        var songs = await Transfer().ListSongsAsync(StandInPhone.Udid, default);
        Assert.Equal(DocumentsOutcome.Ok, songs.Outcome);
        // The listing recurses: a file at the Documents root has an empty Folder, and nested files
        // carry their relative folder and byte size. Sorting ordinally makes the comparison
        // independent of listing order.
        Assert.Equal([("", "root.flac", 1L), ("SELVEZO Music/Mix", "a.mp3", 3), ("SELVEZO Music/Mix", "b (2).mp3", 4), ("SELVEZO Music/Mix", "b.mp3", 2), ("SELVEZO Music/Mix", "c.m4a", 2), ("SELVEZO Music/Mix", "e.mp3", 1)],
            songs.Songs.Select(s => (s.Folder, s.Name, s.SizeBytes)).OrderBy(s => s.Folder).ThenBy(s => s.Name, StringComparer.Ordinal));
        // RemotePath joins /Documents, the folder and the name.
        Assert.Contains(songs.Songs, s => s.RemotePath == "/Documents/SELVEZO Music/Mix/e.mp3");
    }

    private static AfcclientDocumentsClient VlcClient() => new(new LibimobiledeviceLocator().Locate().AfcClientPath!);

    /// <summary>Cancels right after the file reached the phone under its temporary name.</summary>
    private sealed class CancelDuringPut(IAppDocumentsClient inner, CancellationTokenSource cts) : IAppDocumentsClient
    {
        public Task<DocumentsCommandResult> ListAsync(string u, string b, string d, CancellationToken ct) => inner.ListAsync(u, b, d, ct);
        public Task<DocumentsCommandResult> MakeDirectoryAsync(string u, string b, string d, CancellationToken ct) => inner.MakeDirectoryAsync(u, b, d, ct);
        public Task<DocumentsCommandResult> RenameAsync(string u, string b, string f, string t, CancellationToken ct) => inner.RenameAsync(u, b, f, t, ct);
        public Task<DocumentsCommandResult> RemoveAsync(string u, string b, string p, CancellationToken ct) => inner.RemoveAsync(u, b, p, ct);

        /// <summary>
        /// Passes the put through, then cancels the shared source and throws. The service therefore
        /// sees cancellation after the file is on the phone, and the upload test then checks that
        /// no such file remains.
        /// </summary>
        public async Task<DocumentsCommandResult> PutAsync(string u, string b, string local, string remote, CancellationToken ct)
        {
            await inner.PutAsync(u, b, local, remote, ct);
            await cts.CancelAsync();
            ct.ThrowIfCancellationRequested();
            return new DocumentsCommandResult(DocumentsOutcome.Ok);
        }
    }
}
