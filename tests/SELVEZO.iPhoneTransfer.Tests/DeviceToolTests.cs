/*
 * Tests the device tooling. It covers the command policies that allow only reading, or only writes
 * inside one app's music folder, and how tool output is classified. It also covers detection of
 * Apple's Windows device stack, AFC file-info parsing and lockdown codes, reading
 * MediaLibrary.sqlitedb, matching tracks to physical files, and queue navigation. MusicDatabase
 * builds a small database in the iOS layout, and FakeProbe answers registry, folder and file
 * questions from in-memory values.
 */
using Microsoft.Data.Sqlite;
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Device;

namespace SELVEZO.iPhoneTransfer.Tests;

public class DeviceToolTests
{
    /// <summary>
    /// The app id used in every documents-policy case that is allowed.
    /// </summary>
    private const string Vlc = "org.videolan.vlc-ios";

    /// <summary>
    /// The tool is matched by file name, with or without .exe and in any folder. afcclient may run
    /// ls and get, and idevicepair may run validate, even when the UDID itself reads validate.
    /// Extra words after the command, put, a missing command, an rm behind --documents, and any
    /// other tool are all refused.
    /// </summary>
    [Theory]
    [InlineData("/opt/tools/afcclient.exe", "-u U -- ls -l /iTunes_Control/Music", true)]
    [InlineData("afcclient", "-u U get /a /b", true)]
    [InlineData("idevicepair.exe", "-u validate validate", true)]
    [InlineData("idevicepair", "-u U pair", false)]
    [InlineData("idevicepair", "-u U validate unpair", false)]
    [InlineData("afcclient", "-u U put /a /b", false)]
    [InlineData("afcclient", "-u U", false)]
    [InlineData("afcclient", "--documents x -- rm /x", false)]
    [InlineData("ideviceinstaller", "-l", false)]
    public void ReadOnlyPolicyAllowsOnlyReadingCommands(string exe, string args, bool allowed)
    {
        // The argument string is split on spaces, so each word reaches the policy as its own
        // argument.
        var call = () => ReadOnlyDeviceCommandPolicy.EnsureAllowed(exe, args.Split(' '));
        if (allowed) call(); else Assert.Throws<InvalidOperationException>(call);
    }

    /// <summary>
    /// mkdir, put, mv and rm are accepted under /Documents/SELVEZO Music/, and ls of /Documents is
    /// accepted. Refused rows include another app, a put target outside the folder, a .. segment,
    /// the folder itself, SELVEZO Music2 (which only shares the prefix), /var, a get, and a tool
    /// other than afcclient.
    /// </summary>
    [Theory]
    [InlineData(Vlc, "ls|-l|/Documents", true)]
    [InlineData(Vlc, "mkdir|/Documents/SELVEZO Music/P", true)]
    [InlineData(Vlc, "put|/tmp/a.mp3|/Documents/SELVEZO Music/P/a.mp3", true)]
    [InlineData(Vlc, "mv|/Documents/SELVEZO Music/P/.a|/Documents/SELVEZO Music/P/a.mp3", true)]
    [InlineData(Vlc, "rm|/Documents/SELVEZO Music/P/a.mp3", true)]
    [InlineData("com.other.app", "ls|/Documents", false)]
    [InlineData(Vlc, "put|/tmp/a.mp3|/Documents/a.mp3", false)]
    [InlineData(Vlc, "put|a.mp3|/Documents/SELVEZO Music/a.mp3", false)]
    [InlineData(Vlc, "rm|/Documents/SELVEZO Music/../x", false)]
    [InlineData(Vlc, "rm|/Documents/SELVEZO Music", false)]
    [InlineData(Vlc, "mkdir|/Documents/SELVEZO Music2", false)]
    [InlineData(Vlc, "ls|/var", false)]
    [InlineData(Vlc, "get|/Documents/a|/tmp/a", false)]
    [InlineData(Vlc, "ls|/Documents", false, "sh")]
    public void DocumentsPolicyConfinesWritesToTheSelvezoFolder(string app, string command, bool allowed, string tool = "afcclient.exe")
    {
        // Build turns the UDID, the app id and the command words into the full argument list that
        // EnsureAllowed checks, so both are tested together.
        var call = () => AppDocumentsCommandPolicy.EnsureAllowed(tool, AppDocumentsCommandPolicy.Build("U", app, command.Split('|')));
        if (allowed) call(); else Assert.Throws<InvalidOperationException>(call);
    }

    /// <summary>
    /// Error text outranks a zero exit code: exit 0 with InstallationLookupFailed is
    /// AppNotAvailable, and the lockdown password error maps to DeviceLocked. Object not found is
    /// NotFound, while Not found (8) from a list is Failed. Plain output with exit 0 is Ok, and a
    /// silent exit 2 is Failed.
    /// </summary>
    [Theory]
    [InlineData(0, "", "ERROR: InstallationLookupFailed", DocumentsOutcome.AppNotAvailable)]
    [InlineData(1, "", "No device found. Plug in a device or pass UDID with -u to wait for device to be available.", DocumentsOutcome.DeviceNotFound)]
    [InlineData(255, "ERROR: Device U not found!", "", DocumentsOutcome.DeviceNotFound)]
    [InlineData(1, "", "ERROR: Could not connect to lockdownd: Password protected (-17)", DocumentsOutcome.DeviceLocked)]
    [InlineData(0, "Error: Failed to write into existing file without '-f' option: /x", "", DocumentsOutcome.AlreadyExists)]
    [InlineData(0, "Error: Failed to create directory '/x': Object exists (16)", "", DocumentsOutcome.AlreadyExists)]
    [InlineData(0, "Error: Failed to get info: Object not found", "", DocumentsOutcome.NotFound)]
    [InlineData(0, "Error: Failed to list '/x': Not found (8)", "", DocumentsOutcome.Failed)]
    [InlineData(0, "a.mp3", "", DocumentsOutcome.Ok)]
    [InlineData(2, "", "", DocumentsOutcome.Failed)]
    public void DocumentsClientClassifiesToolOutput(int exit, string stdout, string stderr, DocumentsOutcome expected)
        => Assert.Equal(expected, AfcclientDocumentsClient.Classify(new ProcessResult(exit, stdout, stderr)));

    [Fact]
    public void AppleStackDetectionNeedsServiceAndDll()
    {
        // The service ImagePath is quoted and carries an argument. The reported DLL is
        // MobileDevice.dll in the same folder as the quoted executable.
        var probe = new FakeProbe { ImagePath = "\"/opt/Apple/Mobile Device/AppleMobileDeviceService.exe\" -run" };
        probe.Files.Add("/opt/Apple/Mobile Device/MobileDevice.dll");
        var report = new AppleWindowsDeviceStackDetector(probe).Detect();
        Assert.Equal((AppleWindowsStackState.Available, "/opt/Apple/Mobile Device/MobileDevice.dll"), (report.State, report.MobileDeviceDll));
        // Without the service entry the stack is NotFound, even though the DLL still exists.
        probe.ImagePath = null;
        Assert.Equal(AppleWindowsStackState.NotFound, new AppleWindowsDeviceStackDetector(probe).Detect().State);
        // A DLL under the Program Files folder in Apple/Mobile Device Support, with no service
        // entry, gives Partial.
        probe.Files.Add("/pf/Apple/Mobile Device Support/MobileDevice.dll");
        probe.Folder = "/pf";
        Assert.Equal(AppleWindowsStackState.Partial, new AppleWindowsDeviceStackDetector(probe).Detect().State);
    }

    [Fact]
    public void AfcFileInfoAndLockdownCodes()
    {
        // Values arrive as key/value pairs. S_IFDIR marks a directory, and st_birthtime in
        // nanoseconds is cut to milliseconds (1700000000123456789 becomes 1700000000123). An
        // st_mtime of 0 gives no date, and the last key, which has no value, is ignored.
        var info = AfcSession.ParseFileInfo(["st_size", "123", "st_ifmt", "S_IFDIR", "st_birthtime", "1700000000123456789", "st_mtime", "0", "dangling"]);
        Assert.Equal((true, 123L, DateTimeOffset.FromUnixTimeMilliseconds(1700000000123), (DateTimeOffset?)null), (info.IsDirectory, info.Size, info.Created!.Value, info.Modified));
        Assert.Equal([TrustState.Trusted, TrustState.Locked, TrustState.NotTrusted, TrustState.NotTrusted, TrustState.Unavailable],
            new[] { 0, -17, -18, -21, -30 }.Select(AfcSession.TrustFromLockdown));
    }

    [Fact]
    public async Task MusicDatabaseReaderJoinsNamesAndOrdersPlaylists()
    {
        var db = Path.Combine(TestEnvironment.NewFolder(), "MediaLibrary.sqlitedb");
        MusicDatabase.Create(db);
        var parsed = await new MediaLibrarySqliteReader().ReadAsync(db, default);

        // The reader reports the database's health, the schemas it found and its table names.
        Assert.True(parsed.DatabaseHealthy && parsed.HasTrackSchema && parsed.HasPlaylistSchema);
        Assert.Contains("container_item", parsed.Tables);
        // Song A joins its artist, album and base_location folder with its file name. Its 215000
        // ms becomes 215 s, its format comes from the extension, and PhysicalSourceConfirmed stays
        // false.
        var song = parsed.Tracks.Single(t => t.Id == "1");
        Assert.Equal(("Song A", "Artist A", "Album A", TimeSpan.FromSeconds(215), "MP3", "/iTunes_Control/Music/F00/AAAA.mp3", 7, false),
            (song.Title, song.Artist, song.Album, song.Duration, song.Format, song.DevicePath, song.TrackNumber, song.PhysicalSourceConfirmed));
        // A NULL title falls back to the file name without its extension.
        Assert.Equal("BBBB", parsed.Tracks.Single(t => t.Id == "2").Title);
        // Mix lists items by position: item 2 at 1, item 1 at 2, and the repeat of item 1 at 3 is
        // dropped. Empty is kept with no tracks. Sorting by name in descending order puts Mix
        // first.
        Assert.Equal([("Mix", new[] { "2", "1" }), ("Empty", Array.Empty<string>())], parsed.Playlists.Select(p => (p.Name, p.TrackIds.ToArray())).OrderByDescending(x => x.Name));
    }

    [Fact]
    public void AssemblerMatchesFilesByPathThenNameAndKeepsTheRest()
    {
        DeviceMusicTrack Track(string id, string path, long size) => new(id, id, "", "", "", "", TimeSpan.Zero, size, "", null, null, path);
        // The path track matches AAAA once its colons read as slashes, and it takes that file's
        // size 10 and MP3. The name track's folder is stale, but it matches BBBB.m4a by name. gone
        // and blank find nothing. CCCC has no track, so it is added last.
        var tracks = new MusicLibraryAssembler().Assemble(
            [Track("path", "iTunes_Control:Music:F00:AAAA.mp3", 0), Track("name", "/old/F09/BBBB.m4a", 20), Track("gone", "/iTunes_Control/Music/F01/GONE.mp3", 5), Track("blank", "", 0)],
            [new PhysicalMusicObject("/iTunes_Control/Music/F00/AAAA.mp3", "AAAA.mp3", 10, "MP3"), new PhysicalMusicObject("/iTunes_Control/Music/F02/BBBB.m4a", "BBBB.m4a", 20, "M4A"),
             new PhysicalMusicObject("/iTunes_Control/Music/F03/CCCC.mp3", "CCCC.mp3", 30, "MP3")]);

        Assert.Equal(["/iTunes_Control/Music/F00/AAAA.mp3", "/iTunes_Control/Music/F02/BBBB.m4a", "/iTunes_Control/Music/F01/GONE.mp3", "", "/iTunes_Control/Music/F03/CCCC.mp3"], tracks.Select(t => t.DevicePath));
        Assert.Equal([true, true, false, false, true], tracks.Select(t => t.HasReadableSource));
        Assert.Equal((10L, "MP3"), (tracks[0].SizeBytes, tracks[0].Format));
        // Unmatched tracks get different state texts depending on whether they had a path.
        Assert.Equal(("Chưa thấy file", "Không còn file"), (tracks[2].SourceStateText, tracks[3].SourceStateText));
        // A file added without a track gets an id prefixed with physical:.
        Assert.StartsWith("physical:", tracks[4].Id);
    }

    [Fact]
    public void QueueFindsTheNearestPlayableTrackWithoutWrapping()
    {
        // A playable track gets a path and the flag; an unplayable one gets neither.
        DeviceMusicTrack T(string id, bool playable) => new(id, id, "", "", "", "", TimeSpan.Zero, 1, "MP3", null, null, playable ? "/a/" + id : "", playable);
        DeviceMusicTrack[] tracks = [T("a", true), T("b", false), T("c", true)];
        // From a going forward, unplayable b is skipped and c (2) is found. From c going back by
        // 5, the result is a (0). From c going forward nothing is left and there is no wrap (-1).
        // No current id gives the first playable (0), and an unknown id going back gives the last
        // playable (2). A step of 0, or an empty list, gives -1.
        Assert.Equal([2, 0, -1, 0, 2, -1, -1], new[]
        {
            DeviceMusicQueue.FindAdjacentPlayable(tracks, "a", 1), DeviceMusicQueue.FindAdjacentPlayable(tracks, "c", -5),
            DeviceMusicQueue.FindAdjacentPlayable(tracks, "c", 1), DeviceMusicQueue.FindAdjacentPlayable(tracks, null, 1),
            DeviceMusicQueue.FindAdjacentPlayable(tracks, "zzz", -1), DeviceMusicQueue.FindAdjacentPlayable(tracks, "a", 0),
            DeviceMusicQueue.FindAdjacentPlayable([], null, 1),
        });
    }

    /// <summary>
    /// Returns Folder only for Program Files, ImagePath for any key, and file checks from Files.
    /// </summary>
    private sealed class FakeProbe : IAppleWindowsEnvironmentProbe
    {
        public string? ImagePath { get; set; }
        public string? Folder { get; set; }
        public HashSet<string> Files { get; } = new();
        public string? GetEnvironmentFolder(Environment.SpecialFolder folder) => folder == Environment.SpecialFolder.ProgramFiles ? Folder : null;
        public object? GetRegistryValue(string keyName, string valueName) => valueName == "ImagePath" ? ImagePath : null;
        public bool FileExists(string path) => Files.Contains(path);
    }
}

/// <summary>A small MediaLibrary.sqlitedb in the iOS layout: songs, artists, albums and playlists.</summary>
internal static class MusicDatabase
{
    public static void Create(string path)
    {
        // Pooling is off, so disposing the connection closes the file before the reader opens it.
        using var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False");
        connection.Open();
        using var cmd = connection.CreateCommand();
        // Item 2 has a NULL title and album so the fallbacks are exercised, and container_item
        // lists item 1 twice in Mix. base_location holds the folder that each item's location is
        // joined to.
        cmd.CommandText = """
            CREATE TABLE item (item_pid INTEGER PRIMARY KEY, title TEXT, item_artist_pid INTEGER, album_pid INTEGER, base_location_id INTEGER, location TEXT, total_time_ms INTEGER, file_size INTEGER, track_number INTEGER, year INTEGER);
            CREATE TABLE item_artist (item_artist_pid INTEGER, item_artist TEXT);
            CREATE TABLE album (album_pid INTEGER, album TEXT);
            CREATE TABLE base_location (base_location_id INTEGER, path TEXT);
            CREATE TABLE container (container_pid INTEGER, name TEXT);
            CREATE TABLE container_item (container_pid INTEGER, item_pid INTEGER, position INTEGER);
            INSERT INTO item VALUES (1, 'Song A', 10, 20, 30, 'AAAA.mp3', 215000, 5, 7, 2001), (2, NULL, 11, NULL, 30, 'BBBB.m4a', 0, 5, NULL, NULL);
            INSERT INTO item_artist VALUES (10, 'Artist A'), (11, 'Artist B');
            INSERT INTO album VALUES (20, 'Album A');
            INSERT INTO base_location VALUES (30, '/iTunes_Control/Music/F00/');
            INSERT INTO container VALUES (100, 'Mix'), (101, 'Empty');
            INSERT INTO container_item VALUES (100, 1, 2), (100, 2, 1), (100, 1, 3);
            """;
        cmd.ExecuteNonQuery();
    }
}
