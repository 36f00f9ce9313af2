/*
 * Resolves the four required libimobiledevice executables, searching a tools folder under the
 * application directory before each PATH entry. The toolkit is reported ready only when all four
 * resolve. Only the bundled folder is searched recursively, and directories that throw on access
 * are skipped silently.
 */
namespace SELVEZO.iPhoneTransfer.Device;
public sealed class LibimobiledeviceLocator{
 private static readonly string[] Required=["idevice_id.exe","ideviceinfo.exe","idevicepair.exe","afcclient.exe"];
 public LibimobiledeviceTools Locate(){
  var roots=new List<string>();var bundled=Path.Combine(AppContext.BaseDirectory,"tools","libimobiledevice");
  if(Directory.Exists(bundled))roots.Add(bundled);
  foreach(var p in (Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator,StringSplitOptions.RemoveEmptyEntries)){try{if(Directory.Exists(p))roots.Add(p);}catch{}}
  string? Find(string name){foreach(var root in roots.Distinct(StringComparer.OrdinalIgnoreCase)){try{var c=Path.Combine(root,name);if(File.Exists(c))return c;if(root.Equals(bundled,StringComparison.OrdinalIgnoreCase)){var nested=Directory.EnumerateFiles(root,name,SearchOption.AllDirectories).FirstOrDefault();if(nested is not null)return nested;}}catch{}}return null;}
  // The paths keep the Required order, which the positional constructor arguments below rely on;
  // unresolved names are listed in the diagnostic.
  var paths=Required.Select(n=>(Name:n,Path:Find(n))).ToArray();var ready=paths.All(x=>x.Path!=null);
  return new LibimobiledeviceTools(ready,paths[0].Path,paths[1].Path,paths[2].Path,paths[3].Path,ready?"libimobiledevice toolkit ready":"Thiếu: "+string.Join(", ",paths.Where(x=>x.Path==null).Select(x=>x.Name)));
 }
}
