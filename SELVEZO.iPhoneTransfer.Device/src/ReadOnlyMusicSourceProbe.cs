/*
 * Reads an iPhone's music through afcclient without writing to the device, and reports what it
 * could read. It first lists each known physical Music root and walks it depth-first, collecting
 * audio files with their sizes. It then clears the local cache for this device and copies each
 * library metadata candidate into a fresh snapshot folder. One ScanState per probe carries
 * counters across the recursive walk, and those counters feed the progress text. Every failed root
 * or copy becomes a note instead of an exception; only cancellation propagates.
 */
using System.Collections.Concurrent;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// PhysicalStoreReadable is true once any root lists, even if it is empty; LibraryMetadataReadable
/// is true when at least one candidate was copied.
/// </summary>
public sealed record MusicSourceProbeResult(IReadOnlyList<PhysicalMusicObject> PhysicalTracks, IReadOnlyList<LocalLibraryCandidate> LibraryCandidates, bool PhysicalStoreReadable, bool LibraryMetadataReadable, IReadOnlyList<string> Notes);
public sealed class ReadOnlyMusicSourceProbe
{
    /// <summary>
    /// Counters for one probe, updated only by the walk's sequential awaited calls.
    /// </summary>
    private sealed class ScanState
    {
        public ScanState(IProgress<string>? progress) => Progress = progress;
        public IProgress<string>? Progress { get; }
        public int FoldersListed { get; set; }
        public int PlainListings { get; set; }
        public int AudioFound { get; set; }
    }
    private static readonly string[] PhysicalRoots = ["/iTunes_Control/Music", "/iTunes_Control/Media", "/iPod_Control/Music", "/Music"];
    /// <summary>
    /// Each candidate is stored in the snapshot under its bare file name; the third field of each
    /// candidate is true only for names ending in ".sqlitedb".
    /// </summary>
    private static readonly string[] LibraryCandidates = [AfcMusicLibraryFetcher.RemoteDatabase, AfcMusicLibraryFetcher.RemoteWal, AfcMusicLibraryFetcher.RemoteShm, "/iTunes_Control/iTunes/iTunesDB", "/iTunes_Control/iTunes/iTunesCDB", "/iTunes_Control/iTunes/Library.itdb"];
    /// <summary>
    /// Matched case-insensitively against Path.GetExtension, so "Song.MP3" counts as audio.
    /// </summary>
    private static readonly HashSet<string> AudioExt = new(StringComparer.OrdinalIgnoreCase) { ".mp3",".m4a",".m4b",".aac",".alac",".wav",".aiff",".aif",".flac",".caf" };
    private readonly ReadOnlyProcessRunner _runner;
    private readonly string _cacheRoot;
    public ReadOnlyMusicSourceProbe(ReadOnlyProcessRunner runner, string? cacheRoot = null) { _runner = runner; _cacheRoot = cacheRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELVEZO iPhone Transfer", "MusicReadCacheR3"); }
    public async Task<MusicSourceProbeResult> ProbeAsync(LibimobiledeviceTools tools, IPhoneDeviceInfo device, CancellationToken ct, IProgress<string>? progress = null)
    {
        // Without afcclient it returns at once with both flags false, and the local cache is left
        // untouched.
        var notes=new List<string>(); if(tools.AfcClientPath is null)return new(Array.Empty<PhysicalMusicObject>(),Array.Empty<LocalLibraryCandidate>(),false,false,new[]{"AFC client unavailable; physical/library Music probes were skipped."});
        var physical=new List<PhysicalMusicObject>(); bool physicalReadable=false; var scan=new ScanState(progress);
        progress?.Report("Đang quét thư mục Music trên iPhone…");
        // Each root is tried on its own, and a failed listing only adds a note. The before/after
        // count gives the per-root audio total, since all roots share one output list.
        foreach(string root in PhysicalRoots){var entries=await TryListAsync(tools.AfcClientPath,device.Udid,root,scan,ct); if(entries is null)notes.Add("Music root "+root+": unavailable or listing failed."); else {notes.Add($"Music root {root}: {entries.Count} entries; sample: {string.Join(", ",entries.Take(5).Select(x=>x.Name))}");int before=physical.Count;physicalReadable=true;await EnumeratePhysicalAsync(tools.AfcClientPath,device.Udid,root,entries,physical,scan,ct,0);notes.Add($"Music root {root}: {physical.Count-before} audio files confirmed.");}}
        if(scan.PlainListings>0)notes.Add($"afcclient 'ls -l' unusable for {scan.PlainListings} folder(s); their file sizes were read with one 'info' call per file.");
        progress?.Report("Đang sao chép thư viện Music (chỉ đọc)…");
        // Invalid file-name characters become '_', then whitespace and dots are trimmed, so a UDID
        // like ".." becomes empty and falls back to "unknown". This keeps the segment from naming
        // the cache root or its parent.
        string safe=SafeSegment(device.Udid).Trim().Trim('.');string cache=PrepareSnapshotFolder(Path.Combine(_cacheRoot,safe.Length==0?"unknown":safe));
        // A failed copy keeps the tool's output as its message, and the loop continues with the
        // next candidate.
        var library=new List<LocalLibraryCandidate>();foreach(string remote in LibraryCandidates){string local=Path.Combine(cache,Path.GetFileName(remote));var copy=await TryGetAsync(tools.AfcClientPath,device.Udid,remote,local,ct);library.Add(new(remote,local,remote.EndsWith(".sqlitedb",StringComparison.OrdinalIgnoreCase),copy.ok,copy.ok?"Downloaded read-only snapshot":copy.message));}
        bool downloaded=library.Any(x=>x.Downloaded);if(physicalReadable && physical.Count==0)notes.Add("Physical Music root was readable but no recognized audio objects were found.");
        if(!physicalReadable)notes.Add("MUSIC_PHYSICAL_STORE_UNAVAILABLE: AFC did not expose any known physical Music root.");
        if(!downloaded)notes.Add("MUSIC_LIBRARY_METADATA_UNAVAILABLE: no candidate library metadata file could be copied read-only.");
        return new(physical,library,physicalReadable,downloaded,notes);
    }

    /// <summary>
    /// One probe session = one snapshot folder: each probe clears the device folder and
    /// starts from an empty snapshot folder.
    /// </summary>
    public static string PrepareSnapshotFolder(string deviceRoot)
    {
        Directory.CreateDirectory(deviceRoot);
        // Every folder and file directly under the device root is deleted, and a delete that fails
        // is ignored.
        foreach (string old in SafeEnumerate(() => Directory.EnumerateDirectories(deviceRoot)))
            try { Directory.Delete(old, true); } catch { }
        foreach (string old in SafeEnumerate(() => Directory.EnumerateFiles(deviceRoot)))
            try { File.Delete(old); } catch { }
        string snapshot = Path.Combine(deviceRoot, "latest");
        // If "latest" survived the cleanup, a name with 8 hex characters of a GUID is used, so the
        // returned folder is still new and empty.
        if (Directory.Exists(snapshot))
            snapshot = Path.Combine(deviceRoot, "latest_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(snapshot);
        return snapshot;
    }

    /// <summary>
    /// ToArray forces the enumeration inside the try, so enumeration errors yield an empty list and
    /// deletion never runs over a live enumerator.
    /// </summary>
    private static IEnumerable<string> SafeEnumerate(Func<IEnumerable<string>> enumerate) { try { return enumerate().ToArray(); } catch { return Array.Empty<string>(); } }

    private async Task EnumeratePhysicalAsync(string afc, string udid, string root, IReadOnlyList<AfcDirectoryEntry> entries, List<PhysicalMusicObject> output, ScanState scan, CancellationToken ct, int depth)
    {
        // Root entries are handled at depth 0, and folders are followed down to depth 3. The 20000
        // cap counts the whole shared list, so once it is reached, later roots add nothing.
        if(depth>3 || output.Count>=20000)return;
        foreach(var item in entries)
        {
            ct.ThrowIfCancellationRequested(); string entry=item.Name; if(entry is "." or "..")continue; if(string.IsNullOrWhiteSpace(entry))continue;
            // Slashes are trimmed on both sides: root "/Music/" with entry "/a/" gives "/Music/a".
            string child=root.TrimEnd('/')+"/"+entry.Trim('/');string ext=Path.GetExtension(entry);
            // A directory with an audio extension is skipped and not descended.
            if(AudioExt.Contains(ext)){
                // the size is read with an extra call only when the listing did not give it
                if(item.Kind==AfcEntryKind.Directory)continue;
                // Unknown-kind entries come from a plain listing and have no size, so they cost
                // one "info" call each.
                long size=item.Kind==AfcEntryKind.File?item.SizeBytes:await TryReadSizeAsync(afc,udid,child,ct);
                // A size of 0 also stands for a failed "info" read, so such files are dropped.
                if(size<=0)continue;
                // ".m4a" is stored as format "M4A".
                output.Add(new(child,entry,size,ext.TrimStart('.').ToUpperInvariant()));scan.AudioFound++;if(output.Count>=20000)return;continue;
            }
            // Entries with an extension or a known non-directory kind are not listed as folders.
            if(!string.IsNullOrWhiteSpace(ext)||item.Kind is AfcEntryKind.File or AfcEntryKind.Other)continue;
            // Only Directory or Unknown entries without an extension reach here; a folder that
            // fails to list is skipped silently.
            var children=await TryListAsync(afc,udid,child,scan,ct);
            if(children is not null)await EnumeratePhysicalAsync(afc,udid,child,children,output,scan,ct,depth+1);
        }
    }
    private async Task<IReadOnlyList<AfcDirectoryEntry>?> TryListAsync(string afc, string udid, string path, ScanState scan, CancellationToken ct)
    {
        // "ls -l" gives entry kind and size.
        var detailed = await TryRunListingAsync(afc, LongListArgs(udid, path), AfcDirectoryListing.ParseDetailed, TimeSpan.FromSeconds(45), ct);
        if (detailed is null)
        {
            // fall back to plain "ls"; kind and size stay unknown.
            var plain = await TryRunListingAsync(afc, ["-u", udid, "ls", path], AfcDirectoryListing.Parse, TimeSpan.FromSeconds(12), ct);
            // Size -1 with kind Unknown tells EnumeratePhysicalAsync to fetch each size
            // separately.
            detailed = plain?.Select(name => new AfcDirectoryEntry(name, AfcEntryKind.Unknown, -1)).ToArray();
            if (detailed is not null) scan.PlainListings++;
        }
        if (detailed is not null)
        {
            scan.FoldersListed++;
            // Progress is reported only for successful listings.
            scan.Progress?.Report($"Đang quét thư mục Music trên iPhone… {scan.FoldersListed:N0} thư mục • {scan.AudioFound:N0} file nhạc");
        }
        return detailed;
    }
    /// <summary>
    /// The "--" before "ls" makes the policy take "ls" as the AFC command.
    /// </summary>
    internal static string[] LongListArgs(string udid, string path) => ["-u", udid, "--", "ls", "-l", path];
    private async Task<T?> TryRunListingAsync<T>(string afc, string[] args, Func<ProcessResult, T> parse, TimeSpan timeout, CancellationToken ct) where T : class
    { try { var result = await _runner.RunAsync(afc, args, timeout, ct); return parse(result); } catch (OperationCanceledException) { throw; } catch { return null; } }
    private async Task<long> TryReadSizeAsync(string afc, string udid, string path, CancellationToken ct)
    {
        try{var r=await _runner.RunAsync(afc,["-u",udid,"info",path],TimeSpan.FromSeconds(8),ct);if(!r.Success||AfcDirectoryListing.HasError(r.StandardOutput))return 0;
         // The first "st_size" line wins; splitting at most once keeps any later colons in the
         // value, so "st_size: 4123456" gives 4123456.
         foreach(string line in r.StandardOutput.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries)){var p=line.Split(':',2);if(p.Length==2&&p[0].Trim().Equals("st_size",StringComparison.OrdinalIgnoreCase)&&long.TryParse(p[1].Trim(),out var size))return size;}}
        catch(OperationCanceledException){throw;}catch{} return 0;
    }
    private async Task<(bool ok, string message)> TryGetAsync(string afc, string udid, string remote, string local, CancellationToken ct)
    {
        // A copy counts only when the exit code is 0 and the local file exists with nonzero
        // length, so an empty file fails with stderr and stdout joined as its message.
        try{var r=await _runner.RunAsync(afc,["-u",udid,"get",remote,local],TimeSpan.FromSeconds(25),ct);bool ok=r.Success&&File.Exists(local)&&new FileInfo(local).Length>0;return(ok,ok?"OK":(r.StandardError+" "+r.StandardOutput).Trim());}catch(OperationCanceledException){throw;}catch(Exception ex){return(false,ex.Message);}
    }

    private static string SafeSegment(string value) => string.Concat(value.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
}
