// Stand-in for the MediaDevices NuGet package (Windows Portable Devices), which no registry here
// serves. Only the members that WpdIPhoneMediaSource calls exist. Devices are the subfolders of the
// folder named by the environment variable MEDIADEVICES_ROOT, each named by its folder; a device
// path is a '\'-separated path inside that folder, e.g. \Internal Storage\DCIM\100APPLE.
namespace MediaDevices;

public sealed class MediaDevice : IDisposable
{
    private readonly string _root;
    private bool _connected;

    private MediaDevice(string root)
    {
        _root = root;
        FriendlyName = Path.GetFileName(root);
    }

    public string DeviceId => "mediadevices:" + FriendlyName;
    public string FriendlyName { get; }
    /// <summary>A folder carries no maker, so the name alone identifies the device.</summary>
    public string Manufacturer => "";

    public static IEnumerable<MediaDevice> GetDevices()
    {
        var root = Environment.GetEnvironmentVariable("MEDIADEVICES_ROOT");
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return [];
        return Directory.GetDirectories(root).Order(StringComparer.Ordinal).Select(d => new MediaDevice(d)).ToArray();
    }

    public void Connect() => _connected = true;
    public void Disconnect() => _connected = false;
    public void Dispose() => _connected = false;

    public IEnumerable<string> GetDirectories(string path) => Directory.GetDirectories(Local(path)).Select(DevicePath);
    public IEnumerable<string> GetFiles(string path) => Directory.GetFiles(Local(path)).Select(DevicePath);

    public MediaFileInfo GetFileInfo(string path)
    {
        var info = new FileInfo(Local(path));
        if (!info.Exists) throw new FileNotFoundException("Object not found: " + path);
        return new MediaFileInfo(info.Name, (ulong)info.Length, info.CreationTime, info.LastWriteTime, DevicePath(info.FullName));
    }

    public void DownloadFile(string path, Stream stream)
    {
        using var input = File.OpenRead(Local(path));
        input.CopyTo(stream);
    }

    private string Local(string path)
    {
        if (!_connected) throw new InvalidOperationException("Not connected.");
        var parts = path.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p is "." or "..")) throw new ArgumentException("Invalid path: " + path);
        return Path.Combine([_root, .. parts]);
    }

    private string DevicePath(string local) => "\\" + Path.GetRelativePath(_root, local).Replace(Path.DirectorySeparatorChar, '\\');
}

public sealed record MediaFileInfo(string Name, ulong Length, DateTime? CreationTime, DateTime? LastWriteTime, string PersistentUniqueId);
