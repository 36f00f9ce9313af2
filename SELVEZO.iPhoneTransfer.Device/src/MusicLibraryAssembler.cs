/*
 * Merges library metadata tracks with the audio files actually found on the device. Each library
 * track is matched to a physical object by normalized device path first, then by file name with a
 * size check; a matched track takes the physical path and is marked as confirmed. Physical objects
 * that no track references afterwards are appended as bare tracks with only a title, size and
 * format. The output keeps the library tracks in input order, followed by the unmatched physical
 * objects in input order.
 */
namespace SELVEZO.iPhoneTransfer.Device;

public sealed class MusicLibraryAssembler
{
    public IReadOnlyList<DeviceMusicTrack> Assemble(
        IReadOnlyList<DeviceMusicTrack> libraryTracks,
        IReadOnlyList<PhysicalMusicObject> physicalTracks)
    {
        List<DeviceMusicTrack> result = libraryTracks.ToList();
        Dictionary<string, PhysicalMusicObject> byExactPath = physicalTracks
            .Where(x => !string.IsNullOrWhiteSpace(x.DevicePath))
            .GroupBy(x => NormalizePath(x.DevicePath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // All objects sharing a file name are kept, so the size check below can choose between
        // them.
        Dictionary<string, PhysicalMusicObject[]> byName = physicalTracks
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .GroupBy(x => Path.GetFileName(x.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < result.Count; i++)
        {
            string libraryPath = NormalizePath(result[i].DevicePath);
            PhysicalMusicObject? match = null;

            // An empty normalized path cannot be looked up, so such tracks go straight to the name
            // match.
            if (libraryPath.Length > 0)
            {
                byExactPath.TryGetValue(libraryPath, out match);
            }

            if (match is null)
            {
                string leaf = LeafFromDevicePath(result[i].DevicePath);
                if (leaf.Length > 0 && byName.TryGetValue(leaf, out PhysicalMusicObject[]? candidates))
                {
                    // Takes the first candidate whose size agrees, treating a size of zero or less
                    // on either side as unknown. If no size agrees and there is exactly one
                    // candidate, that candidate is still taken. Example: a track of 5000 bytes
                    // against candidates of 4000 and 6000 bytes gets no match, but against a
                    // single 4000-byte candidate it is matched.
                    match = candidates.FirstOrDefault(x =>
                        result[i].SizeBytes <= 0 ||
                        x.SizeBytes <= 0 ||
                        x.SizeBytes == result[i].SizeBytes)
                        ?? (candidates.Length == 1 ? candidates[0] : null);
                }
            }

            if (match is not null)
            {
                // The path becomes the physical object's raw path. Size and format are filled in
                // only when the library value is missing.
                result[i] = result[i] with
                {
                    DevicePath = match.DevicePath,
                    PhysicalSourceConfirmed = true,
                    SizeBytes = result[i].SizeBytes > 0 ? result[i].SizeBytes : match.SizeBytes,
                    Format = string.IsNullOrWhiteSpace(result[i].Format) ? match.Format : result[i].Format
                };
            }
        }

        // Built after matching, so physical paths claimed by confirmed tracks are excluded from
        // the orphan pass below.
        var referenced = new HashSet<string>(
            result.Select(x => NormalizePath(x.DevicePath)).Where(x => x.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        foreach (PhysicalMusicObject physical in physicalTracks)
        {
            string key = NormalizePath(physical.DevicePath);
            if (referenced.Contains(key))
            {
                continue;
            }

            // The title comes from the object's Name without its extension; artist, album and the
            // other metadata stay empty.
            string title = Path.GetFileNameWithoutExtension(physical.Name);
            var track = new DeviceMusicTrack(
                Id: "physical:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..16],
                Title: title,
                Artist: "",
                AlbumArtist: "",
                Album: "",
                Genre: "",
                Duration: TimeSpan.Zero,
                SizeBytes: physical.SizeBytes,
                Format: physical.Format,
                TrackNumber: null,
                Year: null,
                DevicePath: physical.DevicePath,
                PhysicalSourceConfirmed: true);
            result.Add(track);
            // Stops a second physical object with the same normalized path from being added again;
            // objects without a path are all kept.
            if (key.Length > 0) referenced.Add(key);
        }

        return result;
    }

    private static string NormalizePath(string path)
    {
        string value = (path ?? "").Trim();
        if (value.StartsWith("file://localhost/", StringComparison.OrdinalIgnoreCase))
        {
            value = value["file://localhost".Length..];
        }

        value = value
            .Replace('\\', '/')
            .Replace(':', '/');

        // Repeats until no "//" remains, because one Replace turns "a///b" into "a//b" and a
        // second pass is needed to reach "a/b".
        while (value.Contains("//", StringComparison.Ordinal))
        {
            value = value.Replace("//", "/", StringComparison.Ordinal);
        }

        return value.Trim('/').ToLowerInvariant();
    }

    /// <summary>
    /// Returns the lowercased part after the last slash; for example "C:\Music\Song.mp3" gives
    /// "song.mp3".
    /// </summary>
    private static string LeafFromDevicePath(string path)
    {
        string normalized = NormalizePath(path);
        int index = normalized.LastIndexOf('/');
        return index < 0 ? normalized : normalized[(index + 1)..];
    }
}
