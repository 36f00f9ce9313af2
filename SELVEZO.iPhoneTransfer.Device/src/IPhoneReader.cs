/*
 * Opens and reads an iPhone's file system over AFC through libimobiledevice native calls.
 * ListDevices and Probe are static checks that create and free their own handles. Open builds a
 * session in a fixed order: device handle, then a handshaked lockdown client, then an AFC client.
 * If any step throws, it disposes whatever was already created. ReadDirectory, GetFileInfo and
 * CopyFile then share those three handles, and each takes the same one-slot semaphore so only one
 * native call runs on a session at a time. Lockdown result codes become a TrustState and a
 * Vietnamese user message carried by IPhoneAccessException.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Result of Probe: the device name is null when it could not be read, and Diagnostic holds the raw
/// lockdown code.
/// </summary>
public sealed record AfcDeviceProbe(string Udid, string? Name, TrustState Trust, string Diagnostic);
/// <summary>
/// Created and Modified are null when the AFC info lacks the key or its value is not a positive
/// number.
/// </summary>
public sealed record AfcFileInfo(bool IsDirectory, long Size, DateTimeOffset? Created, DateTimeOffset? Modified);

/// <summary>
/// Carries the TrustState that caused the failure so callers can react to Locked or NotTrusted.
/// Detail holds the raw native code text.
/// </summary>
public sealed class IPhoneAccessException : IOException
{
    public IPhoneAccessException(TrustState state, string message, string? detail = null) : base(message) { State = state; Detail = detail; }
    public TrustState State { get; }
    public string? Detail { get; }
}

internal sealed class AfcSession : IAfcFileSystem, IDisposable
{
    /// <summary>
    /// Passed as the lockdown client label on every lockdownd_client_new call in this class.
    /// </summary>
    private const string Label = "SELVEZO Transfer for iPhone";
    private nint _device;
    private nint _lockdown;
    private nint _afc;
    /// <summary>
    /// One-slot gate that serializes every native call on this session, including Dispose.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AfcSession(string udid) => Udid = udid;
    public string Udid { get; }

    public static IReadOnlyList<string> ListDevices()
    {
        // Returns an empty list when the native library cannot be loaded or the device list call
        // fails.
        if (!Native.LibimobiledeviceNative.IsAvailable) return [];
        if (Native.LibimobiledeviceNative.idevice_get_device_list(out var list, out var count) != 0) return [];
        // Duplicate UDIDs differing only in letter case are collapsed. The native list is freed
        // even if reading it throws.
        try { return Native.LibimobiledeviceNative.ReadStringArray(list, count).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); }
        finally { Native.LibimobiledeviceNative.idevice_device_list_free(list); }
    }

    public static AfcDeviceProbe Probe(string udid)
    {
        if (Native.LibimobiledeviceNative.idevice_new_with_options(out var device, udid, Native.LibimobiledeviceNative.IdeviceLookupUsbmux) != 0 || device == nint.Zero)
            return new(udid, null, TrustState.Unavailable, "usbmuxd: không mở được thiết bị");
        try
        {
            string? name = null;
            // A plain lockdown client without a handshake is used only to read the device name. A
            // handshaked client is created separately below to test trust.
            if (Native.LibimobiledeviceNative.lockdownd_client_new(device, out var peeking, Label) == 0)
            {
                if (Native.LibimobiledeviceNative.lockdownd_get_device_name(peeking, out var namePtr) == 0 && namePtr != nint.Zero)
                    name = Marshal.PtrToStringUTF8(namePtr);
                _ = Native.LibimobiledeviceNative.lockdownd_client_free(peeking);
            }
            // The handshaked client serves only to obtain the result code and is freed at once.
            // Its code alone decides the trust state.
            var handshake = Native.LibimobiledeviceNative.lockdownd_client_new_with_handshake(device, out var lockdown, Label);
            if (lockdown != nint.Zero) _ = Native.LibimobiledeviceNative.lockdownd_client_free(lockdown);
            var trust = TrustFromLockdown(handshake);
            return new(udid, name, trust, IsPairingSetupFailure(handshake) ? $"lockdown={handshake} pairing-setup" : $"lockdown={handshake}");
        }
        finally { _ = Native.LibimobiledeviceNative.idevice_free(device); }
    }

    /// <summary>
    /// Lockdown codes not listed here, including the pairing-setup codes -30, -4 and -2, map to
    /// Unavailable.
    /// </summary>
    internal static TrustState TrustFromLockdown(int code) => code switch
    {
        Native.LibimobiledeviceNative.LockdownSuccess => TrustState.Trusted,
        Native.LibimobiledeviceNative.LockdownPasswordProtected => TrustState.Locked,
        Native.LibimobiledeviceNative.LockdownPairingDialogPending or Native.LibimobiledeviceNative.LockdownUserDeniedPairing => TrustState.NotTrusted,
        -20 or -21 or -29 or -31 => TrustState.NotTrusted,
        _ => TrustState.Unavailable,
    };

    /// <summary>
    /// These codes are also reported with a "pairing-setup" suffix by Probe and get
    /// PairingSetupMessage in Open.
    /// </summary>
    internal static bool IsPairingSetupFailure(int code) => code is -30 or -4 or -2;

    /// <summary>Hướng dẫn cho thiết bị còn hiện nhận nhưng chưa ghép đôi lại được sau một lần ghép đôi thất bại.
    /// Lý do: phần mềm Apple Mobile Device của Windows quá cũ so với iOS của iPhone nên không trao đổi được
    /// chứng chỉ hiện tại ("device pairing setup failed") dù thiết bị luôn được nhận thấy.</summary>
    internal static string PairingSetupMessage(string? name) =>
        $"Máy tính chưa ghép đôi (Tin cậy) được với {name ?? "iPhone"}: phần mềm Apple Mobile Device trên PC quá cũ so với iOS của iPhone. Gỡ iTunes cũ, Apple Mobile Device Support và Apple Application Support trong Cài đặt Windows → Ứng dụng, khởi động lại máy, mở app Apple Devices (Microsoft Store) một lần, rồi cắm iPhone, mở khóa và bấm Tin cậy.";

    /// <summary>
    /// Any state other than Locked and NotTrusted, including Trusted, gets the generic reconnect
    /// message.
    /// </summary>
    internal static string MessageFor(TrustState state, string? name) => state switch
    {
        TrustState.Locked => $"{name ?? "iPhone"} đang khóa. Hãy mở khóa iPhone (nhập mật mã) và giữ màn hình sáng — app sẽ tự đọc lại.",
        TrustState.NotTrusted => $"Trên {name ?? "iPhone"}, bấm \"Tin cậy\" (Trust) khi được hỏi rồi nhập mật mã. Nếu không thấy hỏi: rút cáp, mở khóa iPhone rồi cắm lại.",
        _ => $"Không kết nối được {name ?? "iPhone"} qua Apple Mobile Device. Hãy rút/cắm lại cáp và mở khóa iPhone.",
    };

    public static AfcSession Open(string udid, string? name = null)
    {
        var session = new AfcSession(udid);
        try
        {
            // Out parameters write straight into the session fields, so Dispose in the catch block
            // can free whatever was created before a failure.
            if (Native.LibimobiledeviceNative.idevice_new_with_options(out session._device, udid, Native.LibimobiledeviceNative.IdeviceLookupUsbmux) != 0 || session._device == nint.Zero)
                throw new IPhoneAccessException(TrustState.Unavailable, MessageFor(TrustState.Unavailable, name));
            var lockdownResult = Native.LibimobiledeviceNative.lockdownd_client_new_with_handshake(session._device, out session._lockdown, Label);
            if (lockdownResult != 0)
            {
                var trust = TrustFromLockdown(lockdownResult);
                var message = IsPairingSetupFailure(lockdownResult) ? PairingSetupMessage(name) : MessageFor(trust, name);
                // A failed handshake is never reported as Trusted; that state is replaced by
                // Unavailable.
                throw new IPhoneAccessException(trust == TrustState.Trusted ? TrustState.Unavailable : trust, message, $"lockdown {lockdownResult}");
            }
            lockdownResult = Native.LibimobiledeviceNative.lockdownd_start_service(session._lockdown, "com.apple.afc", out var service);
            if (lockdownResult != 0 || service == nint.Zero) throw new IPhoneAccessException(TrustFromLockdown(lockdownResult), MessageFor(TrustFromLockdown(lockdownResult), name), $"afc service {lockdownResult}");
            try
            {
                // The service descriptor is needed only to create the AFC client and is freed
                // whether or not that succeeds.
                if (Native.LibimobiledeviceNative.afc_client_new(session._device, service, out session._afc) != 0 || session._afc == nint.Zero)
                    throw new IOException("Không mở được kênh AFC tới iPhone.");
            }
            finally { _ = Native.LibimobiledeviceNative.lockdownd_service_descriptor_free(service); }
            return session;
        }
        catch
        {
            // Releases any handles already created, then rethrows the original exception.
            session.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Throws IOException on a nonzero AFC code. The "." and ".." entries are removed from the
    /// returned names.
    /// </summary>
    public IReadOnlyList<string> ReadDirectory(string path, CancellationToken ct) => Locked(ct, () =>
    {
        var result = Native.LibimobiledeviceNative.afc_read_directory(_afc, path, out var list);
        if (result != 0) throw new IOException($"AFC không đọc được thư mục {path} (mã {result}).");
        try { return Native.LibimobiledeviceNative.ReadStringArray(list).Where(x => x is not ("." or "..")).ToArray(); }
        finally { _ = Native.LibimobiledeviceNative.afc_dictionary_free(list); }
    });

    /// <summary>
    /// Returns null rather than throwing when AFC has no info for the path.
    /// </summary>
    public AfcFileInfo? GetFileInfo(string path, CancellationToken ct) => Locked(ct, () =>
    {
        if (Native.LibimobiledeviceNative.afc_get_file_info(_afc, path, out var dictionary) != 0 || dictionary == nint.Zero) return null;
        try { return ParseFileInfo(Native.LibimobiledeviceNative.ReadStringArray(dictionary)); }
        finally { _ = Native.LibimobiledeviceNative.afc_dictionary_free(dictionary); }
    });

    /// <summary>
    /// The input is a flat key, value, key, value list. A trailing unpaired key is ignored, and a
    /// repeated key keeps its last value.
    /// </summary>
    internal static AfcFileInfo ParseFileInfo(IReadOnlyList<string> pairs)
    {
        // AFC times are nanoseconds since the Unix epoch, truncated to milliseconds. For example,
        // 2_500_000 ns becomes 2 ms.
        static DateTimeOffset? Time(Dictionary<string, string> m, string key)
            => m.TryGetValue(key, out var raw) && long.TryParse(raw, out var ns) && ns > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ns / 1_000_000).ToLocalTime() : null;
        Dictionary<string, string> map = new(StringComparer.Ordinal);
        for (var i = 0; i + 1 < pairs.Count; i += 2) map[pairs[i]] = pairs[i + 1];
        // A missing or unparsable st_size gives 0, and only an st_ifmt of exactly "S_IFDIR" counts
        // as a directory.
        return new(
            map.GetValueOrDefault("st_ifmt") == "S_IFDIR",
            map.TryGetValue("st_size", out var raw) && long.TryParse(raw, out var size) ? size : 0,
            Time(map, "st_birthtime"),
            Time(map, "st_mtime"));
    }

    public void CopyFile(string path, Stream destination, IProgress<long>? progress, CancellationToken ct)
    {
        // Takes the gate directly rather than through Locked, because this method returns nothing.
        _gate.Wait(ct);
        try
        {
            // The file is opened read-only, and no handle is created when the open fails, so the
            // close in the inner finally runs only for an opened file.
            var result = Native.LibimobiledeviceNative.afc_file_open(_afc, path, Native.LibimobiledeviceNative.AfcReadOnly, out var handle);
            if (result != 0) throw new IOException($"AFC không mở được {path} (mã {result}).");
            try
            {
                // The buffer is 1 MiB. If every read fills it, a 2.5 MiB file reports progress at
                // 1048576, 2097152 and 2621440 bytes.
                var buffer = new byte[1024 * 1024];
                long total = 0;
                while (true)
                {
                    // Cancellation is checked before each chunk, so a cancelled copy stops with a
                    // partly written destination.
                    ct.ThrowIfCancellationRequested();
                    result = Native.LibimobiledeviceNative.afc_file_read(_afc, handle, buffer, (uint)buffer.Length, out var read);
                    if (result != 0) throw new IOException($"AFC lỗi khi đọc {path} (mã {result}).");
                    // A zero-byte read marks end of file.
                    if (read == 0) break;
                    destination.Write(buffer, 0, (int)read);
                    total += read;
                    // Progress reports the running total of bytes copied, not the size of each
                    // chunk.
                    progress?.Report(total);
                }
            }
            finally { _ = Native.LibimobiledeviceNative.afc_file_close(_afc, handle); }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Wait(ct) throws OperationCanceledException when cancelled while waiting, and the action then
    /// never runs.
    /// </summary>
    private T Locked<T>(CancellationToken ct, Func<T> action)
    {
        _gate.Wait(ct);
        try { return action(); }
        finally { _gate.Release(); }
    }

    public void Dispose()
    {
        // Waits up to 10 seconds for an in-flight call so handles are not freed under it. On
        // timeout it returns and leaves the handles as they are.
        if (!_gate.Wait(TimeSpan.FromSeconds(10))) return;
        try
        {
            // Handles are freed in the reverse order of creation and zeroed, so a second Dispose
            // does nothing.
            if (_afc != nint.Zero) { _ = Native.LibimobiledeviceNative.afc_client_free(_afc); _afc = nint.Zero; }
            if (_lockdown != nint.Zero) { _ = Native.LibimobiledeviceNative.lockdownd_client_free(_lockdown); _lockdown = nint.Zero; }
            if (_device != nint.Zero) { _ = Native.LibimobiledeviceNative.idevice_free(_device); _device = nint.Zero; }
        }
        finally { _gate.Release(); }
    }
}
