/*
 * Turns a device music library snapshot into two CSV listings: one row per track, and one row per
 * playlist entry. It also builds file names and free paths for saved tracks. Fields are quoted
 * only when they contain a comma, quote or line break. WriteCsvAsync writes UTF-8 with a
 * byte-order mark.
 */
using System.Text;
using SELVEZO.iPhoneTransfer.Device;

namespace SELVEZO.iPhoneTransfer.App.Services;

/// <summary>Builds the backup listings and file names for what an iPhone's Apple Music library holds.</summary>
public static class MusicBackup
{
    public const string LibraryFile = "Danh sách bài hát.csv";
    public const string PlaylistFile = "Playlist.csv";

    public static string BuildLibraryCsv(DeviceMusicLibrarySnapshot snapshot)
    {
        // Maps each track id to the distinct names of the playlists holding it, compared
        // case-insensitively. A track listed in A, B and A again gets "A; B".
        var membership = snapshot.Playlists
            .SelectMany(p => p.TrackIds.Select(id => (TrackId: id, Playlist: p.Name)))
            .GroupBy(x => x.TrackId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => string.Join("; ", g.Select(x => x.Playlist).Distinct()), StringComparer.OrdinalIgnoreCase);

        var sb = new StringBuilder();
        sb.AppendLine("Tên bài,Nghệ sĩ,Album,Thể loại,Năm,Thời lượng,Playlist,Tình trạng trên iPhone");
        // Rows are sorted by artist, then title, ignoring case under the current culture.
        foreach (var t in snapshot.Tracks.OrderBy(x => x.Artist, StringComparer.CurrentCultureIgnoreCase)
                                         .ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase))
            sb.AppendLine(string.Join(",",
                Csv(t.Title), Csv(t.Artist), Csv(t.Album), Csv(t.Genre),
                Csv(t.Year is > 0 ? t.Year.Value.ToString() : ""), Csv(t.DurationText),
                Csv(membership.GetValueOrDefault(t.Id, "")), Csv(t.SourceStateText)));
        return sb.ToString();
    }

    public static string BuildPlaylistCsv(DeviceMusicLibrarySnapshot snapshot)
    {
        // When several tracks share an id, the first one wins the lookup.
        var tracks = snapshot.Tracks.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder();
        sb.AppendLine("Playlist,STT,Tên bài,Nghệ sĩ,Album,Thời lượng");
        foreach (var playlist in snapshot.Playlists.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // The position counts only resolved tracks, so the numbers stay consecutive when a
            // reference is skipped.
            var position = 0;
            foreach (var id in playlist.TrackIds)
            {
                if (!tracks.TryGetValue(id, out var t)) continue; // lone reference to a track no longer present
                position++;
                sb.AppendLine(string.Join(",", Csv(playlist.Name), position.ToString(), Csv(t.Title),
                    Csv(t.Artist), Csv(t.Album), Csv(t.DurationText)));
            }
        }
        return sb.ToString();
    }

    /// <summary>File name a track is backed up under ("Nghệ sĩ - Tên bài.ext"), unsafe characters replaced.</summary>
    public static string FileNameFor(DeviceMusicTrack track, string extension)
    {
        // Characters the platform rejects in file names become underscores. The name is then
        // trimmed of spaces and trailing dots, given a default if empty, and cut to 150
        // characters. For example, "AC/DC" with "T.N.T." gives "AC_DC - T.N.T".
        var stem = (string.IsNullOrWhiteSpace(track.Artist) ? track.Title : $"{track.Artist} - {track.Title}")
            .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)
            .ToArray();
        var name = new string(stem).Trim().TrimEnd('.');
        if (name.Length == 0) name = "Bài hát";
        if (name.Length > 150) name = name[..150];
        return $"{name}{extension}";
    }

    /// <summary>First path under <paramref name="folder"/> that is not taken by an existing file.</summary>
    public static string UniquePath(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        // Numbering starts at 2. If "Song.mp3" exists, "Song (2).mp3" is tried next, then "Song
        // (3).mp3", and so on. Only existing files are checked.
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{stem} ({n}){ext}");
        return path;
    }

    public static Task WriteCsvAsync(string path, string content) =>
        File.WriteAllTextAsync(path, content, new UTF8Encoding(true));

    /// <summary>
    /// Embedded quotes are doubled inside the wrapping quotes, so He said "hi" becomes "He said
    /// ""hi""".
    /// </summary>
    private static string Csv(string value) =>
        value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
