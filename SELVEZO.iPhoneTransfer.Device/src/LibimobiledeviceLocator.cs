namespace SELVEZO.iPhoneTransfer.Device;
public sealed class LibimobiledeviceLocator{
 private static readonly string[] Required=["idevice_id.exe","ideviceinfo.exe","idevicepair.exe","afcclient.exe"];
 public LibimobiledeviceTools Locate(){
  // The bundled tools folder is searched before PATH entries, so bundled binaries take precedence.
  var roots=new List<string>();var bundled=Path.Combine(AppContext.BaseDirectory,"tools","libimobiledevice");
  if(Directory.Exists(bundled))roots.Add(bundled);
  // Unreadable or malformed PATH entries are skipped instead of failing the whole search.
  foreach(var p in (Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator,StringSplitOptions.RemoveEmptyEntries)){try{if(Directory.Exists(p))roots.Add(p);}catch{}}
  // Only the bundled folder is searched recursively; PATH directories are checked at their top
  // level only.
  string? Find(string name){foreach(var root in roots.Distinct(StringComparer.OrdinalIgnoreCase)){try{var c=Path.Combine(root,name);if(File.Exists(c))return c;if(root.Equals(bundled,StringComparison.OrdinalIgnoreCase)){var nested=Directory.EnumerateFiles(root,name,SearchOption.AllDirectories).FirstOrDefault();if(nested is not null)return nested;}}catch{}}return null;}
  // The toolkit is ready only if all four executables are found; the order in Required fixes the
  // constructor argument positions below.
  var paths=Required.Select(n=>(n,Find(n))).ToArray();var ready=paths.All(x=>x.Item2!=null);
  return new LibimobiledeviceTools(ready,paths[0].Item2,paths[1].Item2,paths[2].Item2,paths[3].Item2,ready?"libimobiledevice toolkit ready":"Thiếu: "+string.Join(", ",paths.Where(x=>x.Item2==null).Select(x=>x.Item1)));
 }
}
