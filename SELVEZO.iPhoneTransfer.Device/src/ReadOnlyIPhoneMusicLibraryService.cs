/*
 * Builds a music library snapshot for an iPhone through a fixed chain: detect the Apple Windows
 * device stack, locate the tools, probe the device, probe music sources, read the downloaded
 * SQLite candidates, then assemble tracks against physical files. A failure in tool location,
 * device probe or source probe returns an empty snapshot with an error code instead of throwing;
 * cancellation still propagates. A snapshot with at least one track is cached for the session, and
 * ReadAsync reuses it while its UDID is still listed by idevice_id.
 */
using SELVEZO.iPhoneTransfer.Core;
namespace SELVEZO.iPhoneTransfer.Device;
public sealed class ReadOnlyIPhoneMusicLibraryService:IIPhoneMusicLibraryService{
 private readonly ReadOnlyProcessRunner _runner;private readonly LibimobiledeviceLocator _locator;private readonly IIPhoneDeviceProbe _probe;private readonly MediaLibrarySqliteReader _reader;
 private readonly AppleWindowsDeviceStackDetector _appleStack;
 private readonly ReadOnlyMusicSourceProbe _sourceProbe;
 private readonly MusicLibraryAssembler _assembler;
 /// <summary>
 /// Cleared by every early-failure path and by any refresh that yields no tracks, so only a
 /// snapshot with tracks is ever reused.
 /// </summary>
 private DeviceMusicLibrarySnapshot? _sessionSnapshot;
 public ReadOnlyIPhoneMusicLibraryService(){_runner=new();_locator=new();_probe=new LibimobiledeviceDeviceProbe(_runner);_reader=new();_appleStack=new(null);_sourceProbe=new(_runner,null);_assembler=new();}
 public async Task<DeviceMusicLibrarySnapshot> ReadAsync(CancellationToken ct,IProgress<string>? progress=null){
  var cached=_sessionSnapshot;
  if(cached is not null){
   // If listing fails this is null, CanReuseSnapshot returns false, and a full refresh runs.
   var live=await TryListConnectedUdidsAsync(ct);
   if(CanReuseSnapshot(cached,live))return cached;
  }
  return await RefreshAsync(ct,progress);
 }
 public static bool ShouldKeepSnapshot(DeviceMusicLibrarySnapshot snapshot)=>snapshot.Tracks.Count>0;
 /// <summary>
 /// Reuse needs a non-empty track list, a successful listing and the snapshot UDID among the listed
 /// ones, ignoring case. For example, a cached "abc" with live ["ABC"] is reused.
 /// </summary>
 public static bool CanReuseSnapshot(DeviceMusicLibrarySnapshot snapshot,IReadOnlyCollection<string>? connectedUdids)
  =>ShouldKeepSnapshot(snapshot)
    &&connectedUdids is not null
    &&!string.IsNullOrWhiteSpace(snapshot.Device.Udid)
    &&connectedUdids.Contains(snapshot.Device.Udid,StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Keeps the first space- or tab-separated token of each line, skipping lines that
 /// AfcDirectoryListing.HasError flags and dropping empty and case-insensitive duplicate tokens.
 /// For example, "ABC (USB)" gives "ABC".
 /// </summary>
 public static IReadOnlyList<string>ParseDeviceIds(string output)=>
  output.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)
   .Where(x=>!AfcDirectoryListing.HasError(x))
   .Select(x=>x.Split([' ','\t'],StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()??"")
   .Where(x=>x.Length>0)
   .Distinct(StringComparer.OrdinalIgnoreCase)
   .ToArray();
 private async Task<IReadOnlyList<string>?>TryListConnectedUdidsAsync(CancellationToken ct){
  var tools=_locator.Locate();if(!tools.Available||tools.IdeviceIdPath is null)return null;
  // Any failure other than cancellation, including a non-zero exit, maps to null, which the cache
  // check treats as being unable to confirm the device.
  try{var r=await _runner.RunAsync(tools.IdeviceIdPath,["-l"],TimeSpan.FromSeconds(12),ct);return r.Success?ParseDeviceIds(r.StandardOutput):null;}
  catch(OperationCanceledException){throw;}catch{return null;}
 }
 public async Task<DeviceMusicLibrarySnapshot>RefreshAsync(CancellationToken ct,IProgress<string>? progress=null){
  var notes=new List<string>{"The music reader is read-only: no pair/unpair/reset/put/delete/rename/mkdir/update operation is exposed."};
  var apple=_appleStack.Detect();notes.Add(apple.Diagnostic);var tools=_locator.Locate();
  if(!tools.Available){notes.Add("libimobiledevice fallback unavailable: "+tools.Diagnostic);_sessionSnapshot=null;return EmptySnapshot(new IPhoneDeviceInfo("unknown","iPhone","Unknown","Unknown",false,"Fallback toolkit unavailable"),apple,false,false,false,"FALLBACK_TOOLS_UNAVAILABLE",notes);}
  IPhoneDeviceInfo device;
  try{progress?.Report("Đang kết nối iPhone…");device=await _probe.ProbeAsync(tools,ct);notes.Add("Fallback pairing diagnostic: "+device.PairingDiagnostic);}
  catch(OperationCanceledException){throw;}catch(Exception ex){notes.Add("Fallback device probe failed: "+ex.Message);_sessionSnapshot=null;return EmptySnapshot(new IPhoneDeviceInfo("unknown","iPhone","Unknown","Unknown",false,ex.Message),apple,true,false,false,ClassifyTransportError(ex.Message),notes);}
  MusicSourceProbeResult sources;
  try{sources=await _sourceProbe.ProbeAsync(tools,device,ct,progress);notes.AddRange(sources.Notes);}
  catch(OperationCanceledException){throw;}
  catch(Exception ex){notes.Add("Music source probe failed: "+ex.Message);_sessionSnapshot=null;return EmptySnapshot(device,apple,true,false,false,ClassifyTransportError(ex.Message),notes);}
  progress?.Report("Đang đọc thư viện Music…");
  var parsedTracks=new List<DeviceMusicTrack>();var parsedPlaylists=new List<DeviceMusicPlaylist>();
  var tables=new List<string>();var dbHealthy=false;var trackSchema=false;var playlistSchema=false;var localDb="";
  // Only downloaded SQLite candidates are read, in source order. A candidate that throws is noted
  // and skipped. The first candidate with a track schema ends the loop, but tracks, playlists,
  // tables and flags accumulate from every candidate read up to that point, and localDb holds the
  // last path read.
  foreach(var candidate in sources.LibraryCandidates.Where(x=>x.Downloaded&&x.IsSqlite).ToArray()){
   try{
    var parsed=await _reader.ReadAsync(candidate.LocalPath,ct);localDb=candidate.LocalPath;dbHealthy|=parsed.DatabaseHealthy;trackSchema|=parsed.HasTrackSchema;playlistSchema|=parsed.HasPlaylistSchema;
    foreach(var t in parsed.Tables)if(!tables.Contains(t,StringComparer.OrdinalIgnoreCase))tables.Add(t);
    notes.AddRange(parsed.Notes.Select(x=>Path.GetFileName(candidate.LocalPath)+": "+x));
    parsedTracks.AddRange(parsed.Tracks);parsedPlaylists.AddRange(parsed.Playlists);
    if(parsed.HasTrackSchema)break;
   }catch(OperationCanceledException){throw;}catch(Exception ex){notes.Add("SQLite candidate "+candidate.RemotePath+" unsupported: "+ex.Message);}
  }
  var assembled=_assembler.Assemble(parsedTracks,sources.PhysicalTracks);
  // Precedence: an "Invalid HostID" pairing diagnostic wins. Otherwise, tracks present with either
  // source unreadable is partial, and no tracks with both sources unreadable is unavailable. Every
  // other case, such as no tracks with only one source unreadable, yields null.
  var errorCode=device.PairingDiagnostic.Contains("Invalid HostID",StringComparison.OrdinalIgnoreCase)?"LIBIMOBILEDEVICE_INVALID_HOST_ID":
   assembled.Count>0&&(!sources.PhysicalStoreReadable||!sources.LibraryMetadataReadable)?"MUSIC_PARTIAL_LIBRARY":
   assembled.Count==0&&!sources.PhysicalStoreReadable&&!sources.LibraryMetadataReadable?"MUSIC_PHYSICAL_AND_LIBRARY_UNAVAILABLE":null;
  // Track support is reported when any candidate had a track schema or when physical track files
  // were found.
  var caps=new MusicReaderCapabilityReport(apple.State,tools.Available,true,device.PairingValidated,sources.PhysicalStoreReadable,sources.LibraryMetadataReadable,
   dbHealthy,trackSchema||sources.PhysicalTracks.Count>0,playlistSchema,errorCode,tables,notes);
  var snapshot=new DeviceMusicLibrarySnapshot(device,assembled,parsedPlaylists,caps,localDb,DateTimeOffset.Now);
  // Empty results are not cached, so the next ReadAsync call reads the device again.
  _sessionSnapshot=ShouldKeepSnapshot(snapshot)?snapshot:null;
  return snapshot;
 }
 private static DeviceMusicLibrarySnapshot EmptySnapshot(IPhoneDeviceInfo device,AppleWindowsDeviceStackReport apple,bool tools,bool sourcesReadable,bool metadataReadable,string code,List<string>notes){
  // The third flag is true unless the UDID is the literal "unknown" that the failure paths above
  // pass in.
  var caps=new MusicReaderCapabilityReport(apple.State,tools,device.Udid!="unknown",device.PairingValidated,sourcesReadable,metadataReadable,false,false,false,code,Array.Empty<string>(),notes);
  return new DeviceMusicLibrarySnapshot(device,Array.Empty<DeviceMusicTrack>(),Array.Empty<DeviceMusicPlaylist>(),caps,"",DateTimeOffset.Now);
 }
 /// <summary>
 /// Matches substrings case-insensitively, in order: "Invalid HostID" first, then "trust" or
 /// "pair", and otherwise transport unavailable. For example, "Pairing failed" gives TRUST_INVALID.
 /// </summary>
 private static string ClassifyTransportError(string message){
  if(message.Contains("Invalid HostID",StringComparison.OrdinalIgnoreCase))return "LIBIMOBILEDEVICE_INVALID_HOST_ID";
  if(message.Contains("trust",StringComparison.OrdinalIgnoreCase)||message.Contains("pair",StringComparison.OrdinalIgnoreCase))return "TRUST_INVALID";
  return "DEVICE_TRANSPORT_UNAVAILABLE";
 }
}
