/*
 * Builds the list of local files to upload to VLC for a playlist and records the outcome back on
 * each track. Formats VLC plays directly go as they are, while others are converted to AAC 256
 * kbps .m4a in the playlist folder, reusing an earlier conversion when the track is Ready and its
 * prepared file still exists. Each track's State and StatusText change as planning goes, and
 * ApplyResult later matches result paths against each plan entry's LocalPath, so it needs the plan
 * that PlanAsync returned.
 */
using System.IO;
using SELVEZO.iPhoneTransfer.Conversion;
using SELVEZO.iPhoneTransfer.Device;

namespace SELVEZO.iPhoneTransfer.App.Services;

public static class VlcCompatibility
{
    private static readonly HashSet<string> Playable = new(StringComparer.OrdinalIgnoreCase)
    { ".mp3", ".m4a", ".m4b", ".aac", ".alac", ".flac", ".wav", ".wave", ".aif", ".aiff", ".ogg", ".oga", ".opus", ".wma", ".ape", ".mka", ".mp2" };

    /// <summary>
    /// Only the extension is compared, case-insensitively, so a path without an extension never
    /// matches.
    /// </summary>
    public static bool PlaysDirectly(string path) => Playable.Contains(Path.GetExtension(path));
}

/// <summary>
/// LocalPath is the file to upload and the key ApplyResult matches on, and RemoteName is the file
/// name planned for the upload.
/// </summary>
public sealed record VlcPlannedTrack(MusicTrackEntry Track, string LocalPath, string RemoteName);

public sealed class VlcUploadPlanner
{
    private readonly AudioPreparationService _audio;
    private readonly MusicLibraryStore _store;
    public VlcUploadPlanner(AudioPreparationService audio, MusicLibraryStore store) { _audio = audio; _store = store; }

    public async Task<IReadOnlyList<VlcPlannedTrack>> PlanAsync(MusicPlaylistEntry playlist, IProgress<string>? status, CancellationToken ct)
    {
        var plan = new List<VlcPlannedTrack>();
        foreach (MusicTrackEntry track in playlist.Tracks)
        {
            ct.ThrowIfCancellationRequested();
            // A missing source marks the track Failed and leaves it out of the plan, and the loop
            // goes on with the next track.
            if (!File.Exists(track.SourcePath)) { track.State = MusicTrackState.Failed; track.StatusText = "Không tìm thấy file gốc trên máy"; continue; }
            // Playable files upload unchanged under their own name, and any earlier Failed state
            // and its message are overwritten with Ready.
            if (VlcCompatibility.PlaysDirectly(track.SourcePath))
            {
                track.State = MusicTrackState.Ready; track.StatusText = "Sẵn sàng";
                plan.Add(new VlcPlannedTrack(track, track.SourcePath, Path.GetFileName(track.SourcePath)));
                continue;
            }
            // An earlier conversion is reused only if the track is Ready and the converted file
            // still exists; otherwise it is converted again.
            if (track.State == MusicTrackState.Ready && File.Exists(track.PreparedPath))
            {
                // The remote name comes from the source name, not the prepared file, so Song.xyz
                // goes up as Song.m4a without the Id suffix.
                plan.Add(new VlcPlannedTrack(track, track.PreparedPath, Path.GetFileNameWithoutExtension(track.SourcePath) + ".m4a"));
                continue;
            }
            track.State = MusicTrackState.Preparing; track.StatusText = "Đang chuyển định dạng";
            status?.Report($"Đang chuyển định dạng {track.Title}…");
            // Cancellation resets the track to Pending and rethrows, ending planning; any other
            // error marks it Failed and planning continues without it.
            try
            {
                string playlistFolder = _store.GetPlaylistFolder(playlist);
                // The local name adds the first six hex digits of the track Id, e.g.
                // Song_3f2a9c.m4a, keeping same-named sources apart when their Ids differ there.
                string destination = Path.Combine(playlistFolder, VlcMusicTransferService.SafeName(Path.GetFileNameWithoutExtension(track.SourcePath), "Track") + "_" + track.Id.ToString("N")[..6] + ".m4a");
                await _audio.PrepareAsync(track.SourcePath, destination, AudioPreparationProfile.Aac256, ct);
                track.PreparedPath = destination; track.State = MusicTrackState.Ready; track.StatusText = "Sẵn sàng • AAC 256 kbps";
                plan.Add(new VlcPlannedTrack(track, destination, Path.GetFileNameWithoutExtension(track.SourcePath) + ".m4a"));
            }
            catch (OperationCanceledException) { track.State = MusicTrackState.Pending; track.StatusText = "Chờ xử lý"; throw; }
            catch (Exception ex) { track.State = MusicTrackState.Failed; track.StatusText = "Lỗi: " + ex.Message; }
        }
        // Every entry in the returned plan is a track set to Ready or already Ready; Failed tracks
        // are absent.
        return plan;
    }

    public static void ApplyResult(IReadOnlyList<VlcPlannedTrack> plan, VlcUploadResult result)
    {
        // Paths compare case-insensitively, and an entry found in none of the three sets keeps its
        // status text unchanged.
        var copied = result.CopiedLocalPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var existing = result.AlreadyLocalPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var failed = result.FailedLocalPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (VlcPlannedTrack item in plan)
        {
            // Copied always stamps a fresh time, already present only fills the time if none is
            // set, and failed changes only the text.
            if (copied.Contains(item.LocalPath)) { item.Track.CopiedToVlcAt = DateTimeOffset.Now; item.Track.StatusText = "Đã chép vào VLC"; }
            else if (existing.Contains(item.LocalPath)) { item.Track.CopiedToVlcAt ??= DateTimeOffset.Now; item.Track.StatusText = "Đã có trong VLC"; }
            else if (failed.Contains(item.LocalPath)) item.Track.StatusText = "Chưa chép được";
        }
    }

    public static MusicTrackEntry FromFile(string path)
    {
        string title = Path.GetFileNameWithoutExtension(path);
        // Size is 0 when the file doesn't exist, and artist and album start empty.
        return new MusicTrackEntry { SourcePath = path, Title = title, Artist = "", Album = "", SizeBytes = File.Exists(path) ? new FileInfo(path).Length : 0 };
    }
}
