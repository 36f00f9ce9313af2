/*
 * Identifies one connected device by running three external tools in turn: idevice_id lists UDIDs,
 * ideviceinfo reads key/value properties for the first UDID, and idevicepair validates pairing for
 * it. A missing tool or an empty device list throws. An ideviceinfo failure only falls back to
 * default names and a diagnostic note. Pairing output is folded into the diagnostic string
 * returned with the device info.
 */
using SELVEZO.iPhoneTransfer.Core;
namespace SELVEZO.iPhoneTransfer.Device;
public sealed class LibimobiledeviceDeviceProbe:IIPhoneDeviceProbe{
 private readonly ReadOnlyProcessRunner _runner;
 public LibimobiledeviceDeviceProbe(ReadOnlyProcessRunner runner)=>_runner=runner;
 public async Task<IPhoneDeviceInfo> ProbeAsync(LibimobiledeviceTools tools,CancellationToken ct){
  if(!tools.Available||tools.IdeviceIdPath is null||tools.IdeviceInfoPath is null||tools.IdevicePairPath is null)throw new InvalidOperationException("libimobiledevice toolkit chưa sẵn sàng: "+tools.Diagnostic);
  var id=await _runner.RunAsync(tools.IdeviceIdPath,["-l"],TimeSpan.FromSeconds(12),ct);
  // Only the first non-empty trimmed output line is used, so with several devices attached the
  // first one listed wins.
  var udid=id.StandardOutput.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).FirstOrDefault();
  if(!id.Success||string.IsNullOrWhiteSpace(udid))throw new IOException("Không tìm thấy iPhone qua libimobiledevice. Hãy mở khóa iPhone, giữ cáp USB/USB-C và kiểm tra Tin cậy máy tính. "+id.StandardError.Trim());
  var info=await _runner.RunAsync(tools.IdeviceInfoPath,["-u",udid],TimeSpan.FromSeconds(15),ct);
  var map=info.Success?ParseKeyValues(info.StandardOutput):new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  var pair=await _runner.RunAsync(tools.IdevicePairPath,["-u",udid,"validate"],TimeSpan.FromSeconds(12),ct);
  var pairText=(pair.StandardOutput+" "+pair.StandardError).Trim();
  var infoText=(info.StandardOutput+" "+info.StandardError).Trim();
  // Pairing counts as ready when the tool exits successfully or when its combined output contains
  // SUCCESS in any case.
  var pairReady=pair.Success||pairText.Contains("SUCCESS",StringComparison.OrdinalIgnoreCase);
  var diag=new List<string>();
  if(!string.IsNullOrWhiteSpace(pairText))diag.Add(pairText);
  if(!info.Success&&!string.IsNullOrWhiteSpace(infoText))diag.Add("ideviceinfo: "+infoText);
  // The diagnostic joins the pairing text and any ideviceinfo failure text with " | ". When both
  // are empty it only reports whether pairing was validated.
  return new IPhoneDeviceInfo(
   udid,Get(map,"DeviceName","iPhone"),Get(map,"ProductType","Unknown"),Get(map,"ProductVersion","Unknown"),pairReady,
   diag.Count==0?(pairReady?"Pairing validated":"Pairing chưa xác minh"):string.Join(" | ",diag));
 }
 /// <summary>
 /// Splits each line at the first colon only, so "Key: a:b" yields value "a:b". Lines with no colon
 /// or a leading colon are skipped, and a repeated key keeps its last value.
 /// </summary>
 private static Dictionary<string,string>ParseKeyValues(string text){var dict=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var line in text.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries)){var i=line.IndexOf(':');if(i>0)dict[line[..i].Trim()]=line[(i+1)..].Trim();}return dict;}
 /// <summary>
 /// A key that is present but blank also returns the fallback.
 /// </summary>
 private static string Get(Dictionary<string,string>map,string key,string fallback)=>map.TryGetValue(key,out var v)&&!string.IsNullOrWhiteSpace(v)?v:fallback;
}
