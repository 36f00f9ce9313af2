using SELVEZO.iPhoneTransfer.Core.Services;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Copies music into the Documents folder of VLC for Mobile on the iPhone, where VLC plays it. Only
/// adds: files already there are skipped or kept beside under a new name, never replaced.
/// </summary>
public sealed class VlcMusicTransferService
{
    public const string App = "org.videolan.vlc-ios";
    /// <summary>Upper bound of folder depth when listing VLC's songs.</summary>
    private const int MaxDepth = 6;
    private readonly IAppDocumentsClient _client;

    public VlcMusicTransferService(IAppDocumentsClient client) => _client = client;

    /// <summary>A name the phone accepts: invalid file-name characters and '/' become '_'.</summary>
    public static string SafeName(string value, string fallback)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((value ?? "").Select(ch => ch == '/' || invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return safe.Length == 0 ? fallback : safe;
    }

    public async Task<VlcCheckResult> CheckAsync(string udid, CancellationToken ct)
    {
        var result = await _client.ListAsync(udid, App, AppDocumentsCommandPolicy.DocumentsRoot, ct);
        var state = result.Outcome switch
        {
            DocumentsOutcome.Ok => VlcCheckState.Ready,
            DocumentsOutcome.AppNotAvailable => VlcCheckState.AppMissing,
            DocumentsOutcome.DeviceNotFound => VlcCheckState.DeviceNotFound,
            DocumentsOutcome.DeviceLocked => VlcCheckState.DeviceLocked,
            _ => VlcCheckState.Failed,
        };
        return new VlcCheckResult(state, result.Detail);
    }

    /// <summary>
    /// Each file goes to a temporary name in the playlist's folder and is renamed when complete; a
    /// failed or cancelled file is removed, so no half file stays on the phone.
    /// </summary>
    public async Task<VlcUploadResult> UploadAsync(string udid, string playlistName, IReadOnlyList<VlcUploadItem> items, IProgress<VlcUploadProgress>? progress, CancellationToken ct)
    {
        var folder = AppDocumentsCommandPolicy.SelvezoFolder + "/" + SafeName(playlistName, "Playlist");
        List<string> copied = [], already = [], failed = [];
        var renamed = 0;
        var cancelled = false;
        DocumentsOutcome? stoppedBy = null;
        var detail = new List<string>();
        VlcUploadResult Result() => new(copied.Count, already.Count, renamed, copied, already, failed, cancelled, stoppedBy, folder, string.Join(" | ", detail));

        var existing = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var step in new Func<Task<DocumentsCommandResult>>[]
        {
            () => _client.MakeDirectoryAsync(udid, App, AppDocumentsCommandPolicy.SelvezoFolder, ct),
            () => _client.MakeDirectoryAsync(udid, App, folder, ct),
            () => _client.ListAsync(udid, App, folder, ct),
        })
        {
            var r = await step();
            if (r.Ok)
            {
                foreach (var entry in r.Entries ?? []) existing[entry.Name] = entry.SizeBytes;
                continue;
            }
            // Without the folder nothing can be copied.
            stoppedBy = r.Outcome;
            detail.Add(r.Detail);
            failed.AddRange(items.Select(x => x.LocalPath));
            return Result();
        }

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            progress?.Report(new VlcUploadProgress(i + 1, items.Count, item.RemoteName));
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            if (!File.Exists(item.LocalPath)) { failed.Add(item.LocalPath); detail.Add("Không tìm thấy " + item.LocalPath); continue; }
            var size = new FileInfo(item.LocalPath).Length;
            var name = SafeName(item.RemoteName, "Track" + Path.GetExtension(item.LocalPath));
            var isRename = existing.TryGetValue(name, out var onPhone);
            if (isRename)
            {
                // The same name and size is taken for the same song; another file of that name is
                // kept beside it as "name (2).ext", the first free number, unless a numbered copy of
                // that size is already there.
                if (onPhone == size) { already.Add(item.LocalPath); continue; }
                name = new FilenameConflictResolver(n => existing.TryGetValue(n, out var numbered) && numbered != size).KeepBothPath(name);
                if (existing.ContainsKey(name)) { already.Add(item.LocalPath); continue; }
            }
            var temp = $"{folder}/.selvezo-{Guid.NewGuid():N}.partial";
            DocumentsCommandResult step;
            try
            {
                step = await _client.PutAsync(udid, App, item.LocalPath, temp, ct);
                if (step.Ok) step = await _client.RenameAsync(udid, App, temp, folder + "/" + name, ct);
            }
            catch (OperationCanceledException)
            {
                await RemoveQuietlyAsync(udid, temp);
                cancelled = true;
                break;
            }
            if (step.Ok)
            {
                copied.Add(item.LocalPath);
                if (isRename) renamed++;
                existing[name] = size;
                continue;
            }
            await RemoveQuietlyAsync(udid, temp);
            failed.Add(item.LocalPath);
            detail.Add(step.Detail);
            if (step.StopsTransfer) { stoppedBy = step.Outcome; break; }
        }
        return Result();
    }

    /// <summary>The files under Documents and its folders, as VLC shows them.</summary>
    public async Task<VlcListResult> ListSongsAsync(string udid, CancellationToken ct)
    {
        var songs = new List<VlcSong>();
        var root = await _client.ListAsync(udid, App, AppDocumentsCommandPolicy.DocumentsRoot, ct);
        if (!root.Ok) return new VlcListResult(root.Outcome, songs, root.Detail);
        await AddAsync(AppDocumentsCommandPolicy.DocumentsRoot, root.Entries ?? [], 0);
        return new VlcListResult(DocumentsOutcome.Ok, songs, "");

        async Task AddAsync(string path, IReadOnlyList<AfcDirectoryEntry> entries, int depth)
        {
            foreach (var entry in entries.Where(e => e.Name is not ("." or "..")))
            {
                var remote = path + "/" + entry.Name;
                // A plain listing gives no kind; a name without an extension is taken for a folder.
                var isFolder = entry.Kind == AfcEntryKind.Directory || entry.Kind == AfcEntryKind.Unknown && !Path.HasExtension(entry.Name);
                if (!isFolder)
                {
                    songs.Add(new VlcSong(path[AppDocumentsCommandPolicy.DocumentsRoot.Length..].TrimStart('/'), entry.Name, entry.SizeBytes, remote));
                    continue;
                }
                if (depth >= MaxDepth) continue;
                var children = await _client.ListAsync(udid, App, remote, ct);
                if (children.Ok) await AddAsync(remote, children.Entries ?? [], depth + 1);
            }
        }
    }

    private async Task RemoveQuietlyAsync(string udid, string remotePath)
    {
        try { await _client.RemoveAsync(udid, App, remotePath, CancellationToken.None); } catch { }
    }
}
