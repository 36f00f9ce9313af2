using System.Reflection;
using System.Runtime.InteropServices;

namespace SELVEZO.iPhoneTransfer.Device.Native;

/// <summary>
/// Direct P/Invoke entry points for the small slice of libimobiledevice this
/// repo needs. The DLLs live next to the assembly in tools\libimobiledevice.
/// A resolver loads them on demand so import time doesn't fail when the
/// folder is absent from a local checkout — the runtime then reports a
/// clean DllNotFoundException on the call that actually needs them.
/// </summary>
internal static class LibimobiledeviceNative
{
    private const string Lib = "libimobiledevice-1.0.dll";

    public const int LockdownSuccess = 0;
    /// <summary>
    /// Lockdown error codes that the caller compares against when the device has a passcode or
    /// pairing is refused or still waiting on the user.
    /// </summary>
    public const int LockdownPasswordProtected = -17;
    public const int LockdownUserDeniedPairing = -18;
    public const int LockdownPairingDialogPending = -19;
    public const int IdeviceLookupUsbmux = 2;
    public const int AfcReadOnly = 1;

    // The search folder can be overridden via `Directory` for tests or custom layouts.
    private static string? _directory;
    /// <summary>
    /// Located lazily and cached; setting it replaces the cached value, so it must be set before
    /// the first native call resolves the library.
    /// </summary>
    public static string? Directory
    {
        get => _directory ??= LocateDirectory();
        set => _directory = value;
    }

    public static bool IsAvailable => Directory is not null;

    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryExW(string fileName, nint reserved, uint flags);

    /// <summary>
    /// The resolver is registered once per assembly; it covers every DllImport in this assembly,
    /// not only this class.
    /// </summary>
    static LibimobiledeviceNative()
    {
        NativeLibrary.SetDllImportResolver(typeof(LibimobiledeviceNative).Assembly, Resolve);
    }

    private static string? LocateDirectory()
    {
        var baseDir = Path.Combine(AppContext.BaseDirectory, "tools", "libimobiledevice");
        return File.Exists(Path.Combine(baseDir, Lib)) ? baseDir : null;
    }

    // The runtime uses this resolver to locate native libraries at call time,
    // so absence of the tools folder does not break assembly load.
    private static nint Resolve(string name, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning zero hands the lookup back to the runtime's default search, so other libraries
        // and a missing tools folder both fall through.
        if (!name.Equals(Lib, StringComparison.OrdinalIgnoreCase) || Directory is null)
        {
            return nint.Zero;
        }
        // Altered search path makes Windows resolve the DLL's own dependencies from its folder, so
        // the sibling libimobiledevice DLLs load alongside it.
        const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;
        return LoadLibraryExW(Path.Combine(Directory, Lib), nint.Zero, LOAD_WITH_ALTERED_SEARCH_PATH);
    }

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int idevice_get_device_list(out nint devices, out int count);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int idevice_device_list_free(nint devices);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int idevice_new_with_options(
        out nint device, [MarshalAs(UnmanagedType.LPUTF8Str)] string? udid, int options);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int idevice_free(nint device);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lockdownd_client_new(
        nint device, out nint client, [MarshalAs(UnmanagedType.LPUTF8Str)] string label);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lockdownd_client_new_with_handshake(
        nint device, out nint client, [MarshalAs(UnmanagedType.LPUTF8Str)] string label);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lockdownd_get_device_name(
        nint client, out nint name);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lockdownd_start_service(
        nint client, [MarshalAs(UnmanagedType.LPUTF8Str)] string identifier, out nint service);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lockdownd_service_descriptor_free(nint service);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lockdownd_client_free(nint client);

    // AFC — the device's file-transfer service.

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int afc_client_new(nint device, nint service, out nint client);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int afc_client_free(nint client);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int afc_read_directory(
        nint client, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, out nint list);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int afc_get_file_info(
        nint client, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, out nint info);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int afc_dictionary_free(nint list);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int afc_file_open(
        nint client, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int mode, out ulong handle);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int afc_file_read(
        nint client, ulong handle, byte[] data, uint length, out uint bytesRead);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int afc_file_close(nint client, ulong handle);

    // A NULL-terminated array of UTF-8 C strings returned by the API as a raw pointer.
    public static List<string> ReadStringArray(nint array, int? count = null)
    {
        var items = new List<string>();
        if (array == nint.Zero)
        {
            return items;
        }

        for (var i = 0; count is null || i < count.Value; i++)
        {
            // Entries are pointer-sized, so the offset is i times nint.Size (8 on 64-bit).
            var entry = Marshal.ReadIntPtr(array, i * nint.Size);
            if (entry == nint.Zero)
            {
                break;
            }
            items.Add(Marshal.PtrToStringUTF8(entry) ?? string.Empty);
        }
        return items;
    }
}
