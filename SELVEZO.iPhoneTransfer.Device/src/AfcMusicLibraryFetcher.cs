using SELVEZO.iPhoneTransfer.Core;
namespace SELVEZO.iPhoneTransfer.Device;
/// <summary>
/// Lấy một snapshot đọc-only của cơ sở dữ liệu thư viện âm nhạc từ iPhone.
/// Lớp này chỉ chạy lệnh AFC `get` với các đường dẫn trong whitelist. Dữ liệu lấy được chỉ
/// được đưa vào thư mục cache tạm trên máy tính.
/// </summary>
public sealed class AfcMusicLibraryFetcher
{
    public const string RemoteDatabase = "/iTunes_Control/iTunes/MediaLibrary.sqlitedb";
    public const string RemoteWal = "/iTunes_Control/iTunes/MediaLibrary.sqlitedb-wal";
    public const string RemoteShm = "/iTunes_Control/iTunes/MediaLibrary.sqlitedb-shm";

    private readonly ReadOnlyProcessRunner _runner;
    public AfcMusicLibraryFetcher(ReadOnlyProcessRunner runner) => _runner = runner;
    public static IReadOnlyList<string> AllowedRemotePaths => [RemoteDatabase, RemoteWal, RemoteShm];

    /// <summary>
    /// Dùng AFC `get` để sao chép MediaLibrary.sqlitedb cùng sidecar WAL/SHM của nó ra cache
    /// tạm trên máy tính. WAL/SHM là tùy chọn; nếu không copy được MediaLibrary.sqlitedb
    /// (ví dụ AFC không expose iTunes_Control) thì ném IOException.
    /// </summary>
    public async Task<MusicDatabaseSnapshot> FetchAsync(LibimobiledeviceTools tools, IPhoneDeviceInfo device, CancellationToken ct)
    {
        if (!tools.Available || tools.AfcClientPath is null) throw new InvalidOperationException("afcclient chưa sẵn sàng: " + tools.Diagnostic);
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELVEZO iPhone Transfer", "MusicReadCache", SafeSegment(device.Udid));
        // Each fetch gets its own millisecond-stamped folder under a per-device root, so earlier
        // snapshots are never overwritten; for example a call at 14:03:07.250 on 5 March 2025
        // writes into "20250305_140307_250".
        var cache = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
        Directory.CreateDirectory(cache);
        var db = Path.Combine(cache, "MediaLibrary.sqlitedb");
        var wal = Path.Combine(cache, "MediaLibrary.sqlitedb-wal");
        var shm = Path.Combine(cache, "MediaLibrary.sqlitedb-shm");
        // The database must be copied before the sidecars. If it fails, the IOException ends the
        // fetch and no WAL/SHM copy is attempted.
        await GetRequiredAsync(tools.AfcClientPath, device.Udid, RemoteDatabase, db, ct);
        var walOk = await TryGetOptionalAsync(tools.AfcClientPath, device.Udid, RemoteWal, wal, ct);
        var shmOk = await TryGetOptionalAsync(tools.AfcClientPath, device.Udid, RemoteShm, shm, ct);
        // A sidecar path is set only when its copy succeeded and is non-empty; otherwise it is
        // null, so consumers must handle a snapshot made from the main database alone.
        return new MusicDatabaseSnapshot(cache, db, walOk ? wal : null, shmOk ? shm : null, RemoteDatabase, DateTimeOffset.Now);
    }

    /// <summary>
    /// Only the three fixed library paths are accepted, compared ordinally (case-sensitive). Any
    /// other remote path throws before afcclient is run.
    /// </summary>
    public static string[] BuildGetArguments(string udid, string remotePath, string localPath)
    {
        if (!AllowedRemotePaths.Contains(remotePath, StringComparer.Ordinal)) throw new InvalidOperationException("Remote path không nằm trong whitelist Music read-only.");
        return ["-u", udid, "get", remotePath, localPath];
    }

    private async Task GetRequiredAsync(string afc, string udid, string remote, string local, CancellationToken ct)
    {
        var result = await _runner.RunAsync(afc, BuildGetArguments(udid, remote, local), TimeSpan.FromSeconds(45), ct);
        // A reported success still counts as failure when the local file is missing or zero bytes,
        // so an empty database is never returned.
        if (!result.Success || !File.Exists(local) || new FileInfo(local).Length == 0) throw new IOException("Không copy được MediaLibrary.sqlitedb từ iPhone. iOS có thể không expose iTunes_Control qua AFC trên cấu hình hiện tại. " + (result.StandardError + " " + result.StandardOutput).Trim());
    }

    private async Task<bool> TryGetOptionalAsync(string afc, string udid, string remote, string local, CancellationToken ct)
    { try { var r = await _runner.RunAsync(afc, BuildGetArguments(udid, remote, local), TimeSpan.FromSeconds(20), ct); return r.Success && File.Exists(local) && new FileInfo(local).Length > 0; } catch (Exception ex) when (ex is not OperationCanceledException) { return false; } }

    /// <summary>
    /// Each character invalid in a Windows file name becomes '_', so the UDID is always usable as
    /// one path segment.
    /// </summary>
    private static string SafeSegment(string value) => string.Concat(value.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
}
