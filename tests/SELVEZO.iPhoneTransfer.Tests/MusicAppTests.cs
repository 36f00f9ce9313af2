/*
 * Drives the music features through their public calls. The upload test runs a fixed order: the
 * connection check, then the VLC folder check, then PlanAsync, then UploadAsync, then ApplyResult.
 * That path turns a local playlist into upload items, converting audio with ffmpeg where needed,
 * and writes each outcome back onto the tracks. Other tests cover the connection states, the saved
 * playlist workspace with its recovery and M3U export, the guard's add-only rule, and the CSV and
 * file-name helpers used for backups.
 */
using SELVEZO.iPhoneTransfer.App.Services;
using SELVEZO.iPhoneTransfer.Conversion;
using SELVEZO.iPhoneTransfer.Device;

namespace SELVEZO.iPhoneTransfer.Tests;

public class MusicAppTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own source folder and file
    /// names never collide between tests.
    /// </summary>
    private readonly string _pc = TestEnvironment.NewFolder("pc-music");

    /// <summary>
    /// Writes a small text file and returns its full path. Text content is enough for song.mp3 to
    /// plan as Ready in the upload test.
    /// </summary>
    private string Local(string name, string content = "music")
    {
        var path = Path.Combine(_pc, name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task PlaylistIsSentToVlcAsTheLocalMusicWindowDoes()
    {
        using var phone = new StandInPhone();
        // The service's check only reports Ready once this Documents folder exists under
        // phone.Root. Uploads later land below this same path.
        Directory.CreateDirectory(Path.Combine(phone.Root, "apps/org.videolan.vlc-ios/Documents"));
        var connection = await new IPhoneConnectionCheck().CheckAsync(default);
        Assert.Equal((IPhoneConnectionState.Ready, StandInPhone.Udid, "Test iPhone"), (connection.State, connection.Udid, connection.DeviceName));
        // The ! relies on a Ready connection check having found afcclient. The service reaches the
        // phone only through that tool.
        var service = new VlcMusicTransferService(new AfcclientDocumentsClient(connection.AfcClientPath!));
        Assert.Equal(VlcCheckState.Ready, (await service.CheckAsync(connection.Udid!, default)).State);

        var voice = Path.Combine(_pc, "voice memo.caf");
        // Makes a real one-second CAF audio file that the planner has to convert. The plan expects
        // it renamed to .m4a with AAC audio.
        TestMedia.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=duration=1", "-c:a", "pcm_s16le", "-f", "caf", voice);
        var playlist = new MusicPlaylistEntry { Name = "Road trip" };
        LocalPlaylistEditor.AddFiles(playlist, [Local("song.mp3")]);
        playlist.Tracks.Add(VlcUploadPlanner.FromFile(voice));
        // This path has no file, so the planner must mark the track Failed and leave it out of the
        // plan.
        playlist.Tracks.Add(VlcUploadPlanner.FromFile(Path.Combine(_pc, "gone.mp3")));
        var store = new MusicLibraryStore(TestEnvironment.NewFolder("store"));
        // Returns entries only for tracks that can be uploaded, and sets every track's State on
        // the playlist. Converted output is written under the store's folder for this playlist.
        var plan = await new VlcUploadPlanner(new AudioPreparationService(new FfmpegLocator()), store).PlanAsync(playlist, null, default);

        // There are two entries for three tracks: the MP3 keeps its name, the CAF becomes .m4a,
        // and the missing file is dropped.
        Assert.Equal(["song.mp3", "voice memo.m4a"], plan.Select(p => p.RemoteName));
        Assert.Equal([MusicTrackState.Ready, MusicTrackState.Ready, MusicTrackState.Failed], playlist.Tracks.Select(t => t.State));
        Assert.Equal("aac", TestMedia.Codecs(plan[1].LocalPath));
        Assert.StartsWith(store.GetPlaylistFolder(playlist), plan[1].LocalPath);

        var items = plan.Select(p => new VlcUploadItem(p.LocalPath, p.RemoteName)).ToList();
        // ApplyResult writes the upload outcome back onto the playlist's tracks, setting
        // StatusText and CopiedToVlcAt.
        VlcUploadPlanner.ApplyResult(plan, await service.UploadAsync(connection.Udid!, playlist.Name, items, null, default));
        var folder = Path.Combine(phone.Root, "apps/org.videolan.vlc-ios/Documents/SELVEZO Music/Road trip");
        Assert.Equal(["song.mp3", "voice memo.m4a"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        // The third text differs because that track failed during planning and was never uploaded.
        Assert.Equal(["Đã chép vào VLC", "Đã chép vào VLC", "Không tìm thấy file gốc trên máy"], playlist.Tracks.Select(t => t.StatusText));
        Assert.NotNull(playlist.Tracks[0].CopiedToVlcAt);

        // A second upload of the same items finds them already on the phone, and ApplyResult
        // switches the status text to say so.
        VlcUploadPlanner.ApplyResult(plan, await service.UploadAsync(connection.Udid!, playlist.Name, items, null, default));
        Assert.Equal("Đã có trong VLC", playlist.Tracks[1].StatusText);
    }

    [Fact]
    public async Task ConnectionCheckTellsUntrustedMissingPhoneAndMissingTools()
    {
        using (var phone = new StandInPhone())
        {
            phone.Device("Paired: false\n");
            Assert.Equal(IPhoneConnectionState.NotTrusted, (await new IPhoneConnectionCheck().CheckAsync(default)).State);
            // With the phone gone and the default driver probe, the check reports NoUsbDriver
            // rather than NotFound.
            phone.Disconnect();
            Assert.Equal(IPhoneConnectionState.NoUsbDriver, (await new IPhoneConnectionCheck().CheckAsync(default)).State);
            // The third argument supplies a report saying the Apple device stack is Available.
            // With it, the same missing phone becomes NotFound.
            var withDriver = new IPhoneConnectionCheck(() => new LibimobiledeviceLocator().Locate(), new LibimobiledeviceDeviceProbe(new ReadOnlyProcessRunner()),
                () => new AppleWindowsDeviceStackReport(AppleWindowsStackState.Available, "dll", "svc", [], ""));
            Assert.Equal(IPhoneConnectionState.NotFound, (await withDriver.CheckAsync(default)).State);
        }
        // Without the tools the check reports ToolsMissing, and the message names afcclient.exe.
        using (new StandInPhone(withTools: false))
        {
            var missing = await new IPhoneConnectionCheck().CheckAsync(default);
            Assert.Equal(IPhoneConnectionState.ToolsMissing, missing.State);
            Assert.Contains("afcclient.exe", missing.Message);
        }
    }

    [Fact]
    public async Task LocalPlaylistsAreKeptSavedRecoveredAndExported()
    {
        var store = new MusicLibraryStore(TestEnvironment.NewFolder("store"));
        // A store with no workspace file yet creates one default playlist, selects it and writes
        // the workspace file at once.
        var first = await store.LoadAsync();
        var playlist = Assert.Single(first.Playlists);
        Assert.Equal(("Nhạc mới", playlist.Id), (playlist.Name, first.SelectedPlaylistId));
        Assert.True(File.Exists(store.WorkspaceFile));

        var song = Local("a.mp3");
        // AddFiles returns the number added. Here that is 1, because the repeat, the same file
        // spelled through ".", the .txt file and the missing file add nothing.
        Assert.Equal(1, LocalPlaylistEditor.AddFiles(playlist, [song, song, Path.Combine(_pc, ".", "a.mp3"), Local("notes.txt"), Path.Combine(_pc, "missing.mp3")]));
        var prepared = Local("b.m4a");
        playlist.Tracks.Add(new MusicTrackEntry { SourcePath = prepared, PreparedPath = prepared, State = MusicTrackState.Ready });
        playlist.Tracks.Add(new MusicTrackEntry { SourcePath = "/x.mp3", PreparedPath = Path.Combine(_pc, "nope.m4a"), State = MusicTrackState.Ready });
        await store.SaveAsync(first);
        var loaded = (await store.LoadAsync()).Playlists.Single();
        // A save followed by a load keeps each track's Id, SourcePath and State.
        Assert.Equal(playlist.Tracks.Select(t => (t.Id, t.SourcePath, t.State)), loaded.Tracks.Select(t => (t.Id, t.SourcePath, t.State)));

        var m3u = await store.ExportM3u8Async(loaded);
        // Only b.m4a follows the header. The editor-added a.mp3 and the missing nope.m4a are left
        // out of the export.
        Assert.Equal(["#EXTM3U", prepared], File.ReadAllLines(m3u));
        // The random Guid matches no track and is ignored, so 3 tracks become 2.
        LocalPlaylistEditor.RemoveEntries(loaded, [loaded.Tracks[0].Id, Guid.NewGuid()]);
        Assert.Equal(2, loaded.Tracks.Count);

        // Unreadable JSON loads as a fresh default playlist, and the broken text is kept in a
        // .corrupt file under MusicRoot.
        File.WriteAllText(store.WorkspaceFile, "{ broken");
        Assert.Equal("Nhạc mới", (await store.LoadAsync()).Playlists.Single().Name);
        Assert.Equal("{ broken", File.ReadAllText(Assert.Single(Directory.GetFiles(store.MusicRoot, "*.corrupt"))));
    }

    [Fact]
    public void SafetyGuardAllowsOnlyAddingReadyTracks()
    {
        // Each track is 1536 bytes, so two of them add 3072 bytes, which the summary shows as 3
        // KB.
        MusicTrackEntry T(MusicTrackState state, long size = 1536) => new() { State = state, SizeBytes = size };
        var guard = new MusicSafetyGuard();
        var ok = guard.Evaluate([T(MusicTrackState.Ready), T(MusicTrackState.Ready)], true);
        Assert.Equal((true, 0, 2, 3072L), (ok.CanProceed, ok.DeleteCount, ok.AddCount, ok.BytesToAdd));
        Assert.Equal("Bài mới: +2   •   Dung lượng thêm: 3 KB   •   Bị xóa: 0", ok.Summary);
        // With false the guard counts the single track as deleted and refuses, so only the true
        // mode can proceed.
        var replacing = guard.Evaluate([T(MusicTrackState.Ready)], false);
        Assert.Equal((false, 1), (replacing.CanProceed, replacing.DeleteCount));
        Assert.False(guard.Evaluate([], true).CanProceed);
        // One Preparing track blocks the whole batch, while AddCount still counts the Ready one.
        var pending = guard.Evaluate([T(MusicTrackState.Ready), T(MusicTrackState.Preparing)], true);
        Assert.Equal((false, 1), (pending.CanProceed, pending.AddCount));
    }

    [Fact]
    public async Task BackupListsQuoteFieldsKeepPlaylistOrderAndNameFiles()
    {
        // The duration of 75 seconds renders as 1:15. Alpha is built with an empty path, which
        // gives it the not-found status text.
        DeviceMusicTrack T(string id, string title, string artist, string path = "/a") => new(id, title, artist, "Album", "", "Pop", TimeSpan.FromSeconds(75), 1, "MP3", null, 2001, path, true);
        var device = new IPhoneDeviceInfo("u", "Phone", "iPhone15,2", "17.5", true, "");
        var caps = new MusicReaderCapabilityReport(AppleWindowsStackState.NotFound, true, true, true, true, true, true, true, true, null, [], []);
        // Zz lists track 2, an unknown id, then track 1. The unknown id yields no row.
        var snapshot = new DeviceMusicLibrarySnapshot(device, [T("1", "Hello, \"World\"", "Zed"), T("2", "Alpha", "Abba", "")],
            [new DeviceMusicPlaylist("p2", "Zz", ["2", "gone", "1"]), new DeviceMusicPlaylist("p1", "Aa", ["1"])], caps, "", DateTimeOffset.Now);

        var library = MusicBackup.BuildLibraryCsv(snapshot).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // Alpha's row comes first even though it is the second track in the snapshot. Its playlist
        // column holds only Zz.
        Assert.Equal("Alpha,Abba,Album,Pop,2001,1:15,Zz,Chưa thấy file", library[1]);
        // A field holding a comma or quote is wrapped in quotes, with each inner quote doubled.
        // The playlist names follow snapshot order, Zz then Aa.
        Assert.Equal("\"Hello, \"\"World\"\"\",Zed,Album,Pop,2001,1:15,Zz; Aa,Có thể phát", library[2]);
        // Aa sorts before Zz. Positions in Zz run 1 and 2 after the unknown id is skipped.
        Assert.Equal(["Aa,1,\"Hello, \"\"World\"\"\",Zed,Album,1:15", "Zz,1,Alpha,Abba,Album,1:15", "Zz,2,\"Hello, \"\"World\"\"\",Zed,Album,1:15"],
            MusicBackup.BuildPlaylistCsv(snapshot).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)[1..]);

        // The name is built as artist " - " title, with "/" replaced by "_" and the title's
        // trailing dot dropped.
        Assert.Equal("A_B - C.mp3", MusicBackup.FileNameFor(T("3", "C.", "A/B"), ".mp3"));
        // A blank title and an empty artist fall back to a fixed default name.
        Assert.Equal("Bài hát.m4a", MusicBackup.FileNameFor(T("4", " ", ""), ".m4a"));
        // A 300-character title is cut to a 150-character stem.
        Assert.Equal(150, Path.GetFileNameWithoutExtension(MusicBackup.FileNameFor(T("5", new string('x', 300), ""), ".mp3")).Length);
        var folder = TestEnvironment.NewFolder();
        File.WriteAllText(Path.Combine(folder, "x.mp3"), "");
        File.WriteAllText(Path.Combine(folder, "x (2).mp3"), "");
        // Because x.mp3 and x (2).mp3 exist, the next free name is x (3).mp3.
        Assert.Equal(Path.Combine(folder, "x (3).mp3"), MusicBackup.UniquePath(folder, "x.mp3"));
        await MusicBackup.WriteCsvAsync(Path.Combine(folder, "a.csv"), "x");
        // The first three bytes are the UTF-8 byte order mark, followed by the content.
        Assert.Equal([0xEF, 0xBB, 0xBF, (byte)'x'], File.ReadAllBytes(Path.Combine(folder, "a.csv")));
    }
}
