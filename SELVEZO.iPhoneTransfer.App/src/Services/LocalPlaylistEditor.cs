/*
 * Adds audio files to a local playlist's track list, filtered by extension and deduplicated by
 * full path, and removes tracks by id.
 */
namespace SELVEZO.iPhoneTransfer.App.Services;

/// <summary>Edits ONLY our own local playlists — the iPhone library is never touched here.</summary>
public static class LocalPlaylistEditor
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    { ".mp3", ".m4a", ".m4b", ".wav", ".flac", ".aac", ".aif", ".aiff",
      ".wma", ".alac", ".ogg", ".opus" };

    public static int AddFiles(MusicPlaylistEntry playlist, IEnumerable<string> paths)
    {
        // Seeded with paths already in the playlist and grown during the loop, so passing the same
        // file twice adds it once. Comparison ignores case.
        var existing = new HashSet<string>(playlist.Tracks.Select(x => x.SourcePath), StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var path in paths)
        {
            if (!File.Exists(path) || !Extensions.Contains(Path.GetExtension(path))) continue;
            // Relative paths become absolute before the duplicate check, so "a.mp3" and its full
            // path count as one file.
            var full = Path.GetFullPath(path);
            if (!existing.Add(full)) continue;
            playlist.Tracks.Add(VlcUploadPlanner.FromFile(full));
            added++;
        }
        return added;
    }

    public static void RemoveEntries(MusicPlaylistEntry playlist, IEnumerable<Guid> ids)
    {
        var remove = ids.ToHashSet();
        // Ids with no matching track are ignored.
        playlist.Tracks.RemoveAll(x => remove.Contains(x.Id));
    }
}
