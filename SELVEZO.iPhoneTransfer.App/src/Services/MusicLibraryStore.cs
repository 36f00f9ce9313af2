/*
 * Keeps the user's local playlists as one JSON workspace file under a music folder, and exports
 * each playlist's ready tracks as an M3U8 list. LoadAsync creates and saves a starter workspace on
 * first use. On later loads it adds a playlist when none exist and selects the first playlist when
 * there is no selection. SaveAsync writes to a temporary file and then moves it over the
 * workspace. Each playlist's prepared folder combines its cleaned name with part of its id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SELVEZO.iPhoneTransfer.Persistence;

namespace SELVEZO.iPhoneTransfer.App.Services;

public sealed class MusicTrackEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string SourcePath { get; set; } = "";
    public string PreparedPath { get; set; } = "";
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Album { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>
    /// The state is stored as its enum name rather than a number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))] public MusicTrackState State { get; set; }
    public string StatusText { get; set; } = "Chờ xử lý";
    public DateTimeOffset? CopiedToVlcAt { get; set; }
    /// <summary>
    /// Bytes are shown in mebibytes with one decimal, so 5242880 becomes "5.0 MB". Zero or negative
    /// sizes show as empty.
    /// </summary>
    [JsonIgnore] public string SizeText => SizeBytes > 0 ? $"{SizeBytes / 1048576.0:0.0} MB" : "";
}

public sealed class MusicPlaylistEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Playlist mới";
    public List<MusicTrackEntry> Tracks { get; set; } = new();
}

public sealed class MusicWorkspace
{
    public Guid? SelectedPlaylistId { get; set; }
    public List<MusicPlaylistEntry> Playlists { get; set; } = new();
}

public sealed class MusicLibraryStore
{
    private static readonly JsonSerializerOptions Options = new()
    { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly string _root;
    public MusicLibraryStore(string? root = null) => _root = root ?? Path.Combine(StoragePaths.Root, "music");
    public string MusicRoot => _root;
    public string WorkspaceFile => Path.Combine(MusicRoot, "workspace.json");
    public string PreparedRoot => Path.Combine(MusicRoot, "prepared");

    public async Task<MusicWorkspace> LoadAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(MusicRoot);
        if (!File.Exists(WorkspaceFile))
        {
            var initial = new MusicWorkspace { Playlists = { new MusicPlaylistEntry { Name = "Nhạc mới" } } };
            initial.SelectedPlaylistId = initial.Playlists[0].Id;
            await SaveAsync(initial, ct);
            return initial;
        }
        MusicWorkspace value;
        try
        {
            await using var stream = File.OpenRead(WorkspaceFile);
            // A JSON literal null yields an empty workspace, which the steps below then fill in.
            value = await JsonSerializer.DeserializeAsync<MusicWorkspace>(stream, Options, ct) ?? new();
        }
        catch (JsonException)
        {
            // The unreadable file is copied aside with a timestamp suffix, overwriting a copy from
            // the same second. A fresh workspace is used in memory but not saved here.
            File.Copy(WorkspaceFile, WorkspaceFile + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".corrupt", true);
            value = new();
        }
        if (value.Playlists.Count == 0) value.Playlists.Add(new() { Name = "Nhạc mới" });
        value.SelectedPlaylistId ??= value.Playlists[0].Id;
        return value;
    }

    public async Task SaveAsync(MusicWorkspace workspace, CancellationToken ct = default)
    {
        Directory.CreateDirectory(MusicRoot);
        // The random temp name plus CreateNew keeps concurrent saves from sharing a file.
        var temp = WorkspaceFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, workspace, Options, ct);
                await stream.FlushAsync(ct);
            }
            // The workspace is replaced only after the full write and flush. The finally block
            // deletes the temp file if serialising, cancellation or the move fails.
            File.Move(temp, WorkspaceFile, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public string GetPlaylistFolder(MusicPlaylistEntry playlist)
    {
        var safe = new string(playlist.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(safe)) safe = "Playlist";
        // The first eight hex digits of the id keep same-named playlists apart. For example,
        // "Rock/Pop" becomes "Rock_Pop_" followed by eight hex digits.
        var suffix = playlist.Id.ToString("N")[..8];
        return Path.Combine(PreparedRoot, safe + "_" + suffix);
    }

    public async Task<string> ExportM3u8Async(MusicPlaylistEntry playlist, CancellationToken ct = default)
    {
        var folder = GetPlaylistFolder(playlist);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "SELVEZO_Playlist.m3u8");
        var lines = new List<string> { "#EXTM3U" };
        // Only Ready tracks whose prepared file still exists are listed, by their stored paths.
        // The file is written as UTF-8 without a byte-order mark.
        lines.AddRange(playlist.Tracks.Where(x => x.State == MusicTrackState.Ready && File.Exists(x.PreparedPath))
                                      .Select(x => x.PreparedPath));
        await File.WriteAllLinesAsync(path, lines, new System.Text.UTF8Encoding(false), ct);
        return path;
    }
}
