using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using SELVEZO.iPhoneTransfer.Transfer;

namespace SELVEZO.iPhoneTransfer.App.Services;

/// <summary>
/// Watches SELVEZO Wireless Inbox, the shared local Windows folder that a
/// Shortcut/Files workflow uploads into.
/// </summary>
public sealed class WirelessInboxService : IDisposable
{
    public const string ShareName = "SELVEZO_Wireless_Inbox";
    public const string FirewallRuleName = "SELVEZO Wireless Inbox SMB";
    // At most this many inbox files are imported at the same time.
    internal const int MaxConcurrentImports = 2;

    private readonly WirelessUploadProcessor _processor;
    private readonly string _processedRecordPath;
    /// <summary>
    /// Keys are full paths compared case-insensitively, so a watcher event and a rescan for the
    /// same file start only one wait-and-import task.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caps running imports at MaxConcurrentImports; files still waiting to become stable do not
    /// hold a slot.
    /// </summary>
    private readonly SemaphoreSlim _importSlots = new(MaxConcurrentImports, MaxConcurrentImports);
    private readonly object _recordLock = new();
    /// <summary>
    /// Replaced as a whole by LoadProcessedRecord and read or added to only under _recordLock.
    /// </summary>
    private HashSet<string> _processed = new(StringComparer.OrdinalIgnoreCase);
    private FileSystemWatcher? _watcher;
    private WirelessSessionOptions? _options;
    private CancellationTokenSource? _watchCts;

    /// <summary>
    /// How long a file may go without changing before waiting for it to become
    /// complete and readable is given up and reported as a failure.
    /// </summary>
    internal TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Three unchanged polls in a row are needed before a file counts as stable, so at 500 ms a
    /// finished file waits at least about 1.5 s.
    /// </summary>
    internal TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(500);

    public WirelessInboxService(WirelessUploadProcessor processor)
        : this(
            processor,
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                "SELVEZO Wireless Inbox"),
            Path.Combine(Persistence.StoragePaths.Root, "wireless_inbox_processed.txt"))
    {
    }

    /// <summary>Test seam: no dependency on the user's MyPictures folder.</summary>
    internal WirelessInboxService(
        WirelessUploadProcessor processor,
        string inboxPath,
        string processedRecordPath)
    {
        _processor = processor;
        InboxPath = inboxPath;
        _processedRecordPath = processedRecordPath;
    }

    public event EventHandler<WirelessUploadProgressEventArgs>? UploadProgress;
    public event EventHandler<WirelessUploadCompletedEventArgs>? UploadCompleted;
    public event EventHandler<WirelessUploadFailedEventArgs>? UploadFailed;

    public string InboxPath { get; }

    public string WindowsUser => WindowsIdentity.GetCurrent().Name
        ?? $"{Environment.MachineName}\\{Environment.UserName}";

    public bool IsWatching => _watcher is not null;

    public IReadOnlyList<string> ConnectAddresses
        => WirelessNetworkHelper.GetCandidateIpv4Addresses()
            .Select(BuildConnectAddress)
            .ToArray();

    /// <summary>
    /// SMB addresses of the shared inbox, one for each local IPv4 address.
    /// </summary>
    public IReadOnlyList<string> ShareUris
        => WirelessNetworkHelper.GetCandidateIpv4Addresses()
            .Select(address => BuildSmbUri(address, ShareName))
            .ToArray();

    /// <summary>SMB server address of this PC.</summary>
    public static string BuildConnectAddress(System.Net.IPAddress address)
        => $"smb://{address}";

    /// <summary>SMB address of a share on this PC.</summary>
    public static string BuildSmbUri(System.Net.IPAddress address, string shareName)
        => $"smb://{address}/{shareName}";

    public static bool IsInboxMediaFile(string fileName)
        => WirelessTransferSecurity.IsAllowedMediaFile(fileName);

    /// <summary>
    /// Where the LanmanServer state found before sharing is saved, so that
    /// removing the share can restore it.
    /// </summary>
    public string ShareStatePath => Path.Combine(Path.GetDirectoryName(_processedRecordPath)!, "wireless_share_state.json");
    /// <summary>
    /// The saved state file also counts as active, so a share whose removal left the state file
    /// behind is still reported.
    /// </summary>
    public bool IsShareActive => ShareExists(ShareName) || File.Exists(ShareStatePath);

    public async Task EnableShareAsync(CancellationToken ct = default)
    {
        // The folder must exist before New-SmbShare can point at it; the state file's folder must
        // exist for the script to write into it.
        Directory.CreateDirectory(InboxPath);
        Directory.CreateDirectory(Path.GetDirectoryName(ShareStatePath)!);
        int code = await RunElevatedScriptAsync(
            BuildShareScript(InboxPath, ShareName, FirewallRuleName, WindowsUser, ShareStatePath),
            "Bạn đã hủy quyền quản trị. Thư mục chia sẻ chưa được bật.",
            ct);
        // A non-zero exit code means the script stopped on an error, since it runs with
        // ErrorActionPreference set to Stop.
        if (code != 0)
            throw new InvalidOperationException(
                $"Không tạo được thư mục chia sẻ SELVEZO Wireless Inbox (mã {code}).");
    }

    public async Task DisableShareAsync(CancellationToken ct = default)
    {
        int code = await RunElevatedScriptAsync(
            BuildRemoveShareScript(ShareName, FirewallRuleName, ShareStatePath),
            "Bạn đã hủy quyền quản trị. Thư mục chia sẻ vẫn đang mở.",
            ct);
        // The removal script exits 2 only when the share is still there after removal was tried.
        if (code != 0)
            throw new InvalidOperationException(
                $"Chưa gỡ được thư mục chia sẻ {ShareName} (mã {code}).");
    }

    /// <summary>Writes a UTF8 (BOM) script and runs it elevated once in a hidden window.</summary>
    private static async Task<int> RunElevatedScriptAsync(
        string script, string cancelledMessage, CancellationToken ct)
    {
        // A fresh GUID name keeps concurrent runs from overwriting each other's script.
        string scriptPath = Path.Combine(Path.GetTempPath(), $"selvezo_smb_{Guid.NewGuid():N}.ps1");
        // The BOM lets Windows PowerShell read the non-ASCII characters in paths and names as
        // UTF-8.
        await File.WriteAllTextAsync(scriptPath, script, new UTF8Encoding(true), ct);
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + scriptPath + "\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(psi)
                ?? throw new InvalidOperationException("Không mở được PowerShell để thay đổi thư mục chia sẻ.");
            await process.WaitForExitAsync(ct);
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new InvalidOperationException(cancelledMessage, ex);
        }
        finally
        {
            // The script is deleted even on failure or cancellation; a failed delete only leaves a
            // temp file.
            try { File.Delete(scriptPath); } catch { /* best effort */ }
        }
    }

    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetShareGetInfo(string? serverName, string netName, int level, out IntPtr bufPtr);
    [DllImport("Netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    internal static bool ShareExists(string name)
    {
        try
        {
            int result = NetShareGetInfo(null, name, 0, out IntPtr ptr);
            // The buffer is freed whenever one was returned, whatever the result code.
            if (ptr != IntPtr.Zero) NetApiBufferFree(ptr);
            // Any result but 0, including a missing share or a failed API call, reads as "no
            // share".
            return result == 0;
        }
        catch { return false; }
    }

    // Restores LanmanServer to the state saved when sharing was enabled: it is
    // stopped only if it was not running before and no other share remains.
    internal static string BuildRemoveShareScript(string shareName, string ruleName, string statePath)
    {
        string safeShare = PsLiteral(shareName);
        string safeRule = PsLiteral(ruleName);
        string safeState = PsLiteral(statePath);
        var sb = new System.Text.StringBuilder();
        // Continue lets each later cleanup step still run when an earlier one fails.
        sb.Append("$ErrorActionPreference = 'Continue'\n");
        sb.Append($"$shareName = '{safeShare}'\n");
        sb.Append($"$ruleName = '{safeRule}'\n");
        sb.Append($"$state = '{safeState}'\n");
        sb.Append("Get-SmbShare -Name $shareName -ErrorAction SilentlyContinue | Remove-SmbShare -Force -ErrorAction SilentlyContinue\n");
        sb.Append("Get-NetFirewallRule -DisplayName $ruleName -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue\n");
        sb.Append("if(Test-Path -LiteralPath $state) {\n");
        sb.Append("  try {\n");
        sb.Append("    $saved = Get-Content -LiteralPath $state -Raw | ConvertFrom-Json\n");
        // Only the three known start types are applied back; an unreadable or odd state file
        // leaves the service as it is.
        sb.Append("    if(@('Automatic','Manual','Disabled') -contains $saved.StartType) {\n");
        sb.Append("      if(-not $saved.WasRunning) {\n");
        // Special shares are the system administrative ones, so only user-made shares keep the
        // service running.
        sb.Append("        $others = @(Get-SmbShare -ErrorAction SilentlyContinue | Where-Object { -not $_.Special })\n");
        sb.Append("        if($others.Count -eq 0) { Stop-Service -Name LanmanServer -Force -ErrorAction SilentlyContinue }\n");
        sb.Append("      }\n");
        sb.Append("      Set-Service -Name LanmanServer -StartupType $saved.StartType -ErrorAction SilentlyContinue\n");
        sb.Append("    }\n");
        sb.Append("  } catch { }\n");
        // The state file is removed even if restoring failed, so the next enable records fresh
        // state.
        sb.Append("  Remove-Item -LiteralPath $state -Force -ErrorAction SilentlyContinue\n");
        sb.Append("}\n");
        sb.Append("if(Get-SmbShare -Name $shareName -ErrorAction SilentlyContinue) { exit 2 }\n");
        sb.Append("exit 0");
        return sb.ToString();
    }

    internal static string BuildShareScript(string inboxPath, string shareName, string ruleName, string identity, string? statePath = null)
    {
        string safePath = PsLiteral(inboxPath);
        string safeShare = PsLiteral(shareName);
        string safeRule = PsLiteral(ruleName);
        string safeIdentity = PsLiteral(identity);
        string safeState = PsLiteral(statePath ?? string.Empty);
        return
            $"$ErrorActionPreference = 'Stop'\n" +
            $"$path = '{safePath}'\n" +
            $"$shareName = '{safeShare}'\n" +
            $"$ruleName = '{safeRule}'\n" +
            $"$state = '{safeState}'\n" +
            "New-Item -ItemType Directory -Force -Path $path | Out-Null\n" +
            // Before changing anything, remember the service state that was
            // found so that removing the share can restore it.
            "$svc = Get-Service -Name LanmanServer\n" +
            "if($state -and -not (Test-Path -LiteralPath $state)) {\n" +
            "  [pscustomobject]@{ StartType = \"$($svc.StartType)\"; WasRunning = ($svc.Status -eq 'Running') } | ConvertTo-Json | Set-Content -LiteralPath $state -Encoding UTF8\n" +
            "}\n" +
            "if($svc.StartType -eq 'Disabled') { Set-Service -Name LanmanServer -StartupType Manual }\n" +
            "Start-Service -Name LanmanServer\n" +
            $"$identity = '{safeIdentity}'\n" +
            "$existing = Get-SmbShare -Name $shareName -ErrorAction SilentlyContinue\n" +
            "if($existing -and $existing.Path -ne $path) {\n" +
            "  Remove-SmbShare -Name $shareName -Force\n" +
            "  $existing = $null\n" +
            "}\n" +
            "if(-not $existing) {\n" +
            "  New-SmbShare -Name $shareName -Path $path -ChangeAccess $identity -CachingMode None | Out-Null\n" +
            "} else {\n" +
            // An existing share gets change access for the signed-in Windows
            // account granted again.
            "  Grant-SmbShareAccess -Name $shareName -AccountName $identity -AccessRight Change -Force -ErrorAction SilentlyContinue | Out-Null\n" +
            "  Set-SmbShare -Name $shareName -CachingMode None -Force | Out-Null\n" +
            "}\n" +
            "Get-NetFirewallRule -DisplayName $ruleName -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue\n" +
            "New-NetFirewallRule -DisplayName $ruleName -Direction Inbound -Action Allow -Protocol TCP -LocalPort 445 -Profile Private -RemoteAddress LocalSubnet | Out-Null";
    }

    public void StartWatching(WirelessSessionOptions options)
    {
        // Restarting cancels the previous session's token, so its waiting tasks end before the new
        // session begins.
        StopWatching();
        Directory.CreateDirectory(InboxPath);
        // Loaded before events are enabled so the first rescan already skips imported files.
        LoadProcessedRecord();
        _options = options;
        var cts = new CancellationTokenSource();
        _watchCts = cts;

        _watcher = new FileSystemWatcher(InboxPath)
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size
                | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            Filter = "*.*"
        };
        _watcher.Created += InboxFileChanged;
        _watcher.Renamed += InboxFileRenamed;
        _watcher.Changed += InboxFileChanged;
        _watcher.Error += InboxWatcherError;
        // Events are enabled before the rescan so a file arriving during the scan is still seen;
        // _pending prevents a double queue.
        _watcher.EnableRaisingEvents = true;
        QueueExistingFiles(cts.Token);
    }

    public void StopWatching()
    {
        var oldWatcher = _watcher;
        // Cleared first so IsWatching turns false before teardown.
        _watcher = null;
        if (oldWatcher is not null)
        {
            oldWatcher.EnableRaisingEvents = false;
            oldWatcher.Created -= InboxFileChanged;
            oldWatcher.Renamed -= InboxFileRenamed;
            oldWatcher.Changed -= InboxFileChanged;
            oldWatcher.Error -= InboxWatcherError;
            oldWatcher.Dispose();
        }

        try { _watchCts?.Cancel(); } catch { }
        _watchCts?.Dispose();
        _watchCts = null;
        // A null _options makes QueueFile and tasks finishing later stop early.
        _options = null;
        // Tasks that are still running remove their own entry afterwards; TryRemove on a missing
        // key is harmless.
        _pending.Clear();
    }

    public void OpenInbox()
    {
        Directory.CreateDirectory(InboxPath);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{InboxPath}\"")
        {
            UseShellExecute = true
        });
    }

    private void InboxFileChanged(object sender, FileSystemEventArgs e) => QueueFile(e.FullPath);
    private void InboxFileRenamed(object sender, RenamedEventArgs e) => QueueFile(e.FullPath);

    private void InboxWatcherError(object? sender, ErrorEventArgs e)
    {
        CancellationTokenSource? cts = _watchCts;
        if (cts is null) return;
        // The watcher's buffer can overflow when many files arrive at once.
        // Rescanning catches up, and the processed record prevents duplicates.
        try { QueueExistingFiles(cts.Token); }
        catch (ObjectDisposedException) { /* watching was stopped concurrently */ }
    }

    // Enumerate on a background thread so a large, already-populated inbox
    // cannot stall the calling thread.
    private void QueueExistingFiles(CancellationToken ct)
    {
        Task.Run(() =>
        {
            try
            {
                foreach (string existing in Directory.EnumerateFiles(InboxPath))
                {
                    if (ct.IsCancellationRequested) return;
                    string name = Path.GetFileName(existing);
                    if (!IsInboxMediaFile(name)) continue;
                    // Previously imported files are skipped up front.
                    try
                    {
                        // A file whose name, size and write time match a record is skipped; a
                        // changed file gets a new key and is imported again.
                        if (IsProcessed(new FileInfo(existing))) continue;
                    }
                    catch (IOException) { continue; }
                    catch (UnauthorizedAccessException) { continue; }
                    QueueFile(existing);
                }
            }
            catch { /* watcher may stop during cancellation */ }
        }, ct);
    }

    private void QueueFile(string path)
    {
        CancellationTokenSource? cts = _watchCts;
        if (_options is null || cts is null)
            return;
        if (!IsInboxMediaFile(Path.GetFileName(path)))
            return;
        CancellationToken ct;
        // A FileSystemWatcher can still deliver one final callback while the
        // session is being stopped. Capturing the token once keeps that race a
        // no-op instead of letting a disposed CTS escape into a background task.
        try { ct = cts.Token; }
        catch (ObjectDisposedException) { return; }
        // While a path is pending, further Changed events for it are dropped; the running wait
        // loop sees those changes itself.
        if (!_pending.TryAdd(path, 0))
            return;
        // Fire-and-forget: every failure is caught inside and reported through UploadFailed.
        _ = ProcessWhenStableAsync(path, ct);
    }

    private async Task ProcessWhenStableAsync(string path, CancellationToken ct)
    {
        string name;
        try
        {
            FileInfo info = await WaitUntilStableAsync(path, IdleTimeout, PollInterval, ct);
            WirelessSessionOptions? options = _options;
            // The session was stopped while waiting, so the file is left for a later session.
            if (options is null) return;
            // Only a bounded number of imports run at the same time.
            await _importSlots.WaitAsync(ct);
            try
            {
                // Refreshed after waiting for a slot, so the length and time passed on, and the
                // record key, match the file as it is read.
                info.Refresh();
                name = Path.GetFileName(path);
                await using var input = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    1 << 20,
                    useAsync: true);
                var progress = new Progress<double>(p =>
                    UploadProgress?.Invoke(this, new WirelessUploadProgressEventArgs(name, p)));
                // The processed record skips the same file; the processor can
                // additionally skip content that was imported before.
                WirelessUploadResult result = await _processor.ProcessAsync(
                    input, info.Length, name,
                    new DateTimeOffset(info.LastWriteTime),
                    options.DestinationDirectory,
                    options.Settings,
                    progress,
                    ct,
                    options.Settings.SkipPreviouslyImported);
                // The file is marked only after the processor returns, so a failed or cancelled
                // import is tried again on the next scan.
                MarkProcessed(info);
                UploadCompleted?.Invoke(this,
                    new WirelessUploadCompletedEventArgs(name, result));
            }
            finally
            {
                _importSlots.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            UploadFailed?.Invoke(this,
                new WirelessUploadFailedEventArgs(Path.GetFileName(path), ex.Message));
        }
        finally
        {
            // Always removed, so a file that failed can be queued again by a later event or
            // rescan.
            _pending.TryRemove(path, out byte _);
        }
    }

    internal static async Task<FileInfo> WaitUntilStableAsync(
        string path,
        TimeSpan idleTimeout,
        TimeSpan pollInterval,
        CancellationToken ct)
    {
        // -1 differs from every real length, so the first poll always counts as a change.
        long lastLength = -1;
        DateTime lastWrite = DateTime.MinValue;
        int stable = 0;
        // One idle budget per file: a file that keeps changing refreshes it,
        // but a file that never finishes cannot hang the watcher.
        DateTime idleSince = DateTime.UtcNow;

        while (DateTime.UtcNow - idleSince < idleTimeout)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var info = new FileInfo(path);
                if (info.Exists)
                {
                    // The write time is compared as well as the length, since an in-place rewrite
                    // can keep the same size.
                    if (info.Length != lastLength || info.LastWriteTimeUtc != lastWrite)
                    {
                        // Any change restarts both the stable count and the
                        // idle budget.
                        stable = 0;
                        idleSince = DateTime.UtcNow;
                    }
                    else if (info.Length > 0)
                    {
                        // A 0-byte file never counts: the file may be created
                        // before anything has been written to it.
                        stable++;
                    }

                    lastLength = info.Length;
                    lastWrite = info.LastWriteTimeUtc;

                    // Three unchanged polls are required, then an exclusive open (FileShare.Read)
                    // confirms no writer still holds the file.
                    if (stable >= 3)
                    {
                        try
                        {
                            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                            return new FileInfo(path);
                        }
                        catch (IOException) { stable = 0; }
                        catch (UnauthorizedAccessException) { stable = 0; }
                    }
                }
            }
            catch (IOException) { stable = 0; }
            catch (UnauthorizedAccessException) { stable = 0; }

            // Wait one poll interval before checking again.
            await Task.Delay(pollInterval, ct);
        }

        // The message says whether the file stayed empty or stopped growing, so the user knows to
        // resend it.
        throw new IOException(lastLength == 0
            ? $"File trong Wireless Inbox vẫn rỗng (0 byte) sau {idleTimeout.TotalMinutes:0} phút. Hãy gửi lại file này từ iPhone."
            : $"File trong Wireless Inbox ngừng ghi {idleTimeout.TotalMinutes:0} phút nhưng vẫn chưa hoàn tất.");
    }

    private void LoadProcessedRecord()
    {
        HashSet<string> loaded = new(StringComparer.OrdinalIgnoreCase);
        lock (_recordLock)
        {
            try
            {
                // Keys for files no longer in the inbox are dropped, so the record file stays as
                // small as the inbox.
                HashSet<string> currentInbox = CurrentInboxKeys();
                if (File.Exists(_processedRecordPath))
                {
                    // Keep only records for files still present in the inbox.
                    foreach (string key in File.ReadAllLines(_processedRecordPath))
                    {
                        if (currentInbox.Contains(key)) loaded.Add(key);
                    }
                }
                else
                {
                    // First start: files already in the inbox count as processed.
                    loaded = currentInbox;
                    Directory.CreateDirectory(Path.GetDirectoryName(_processedRecordPath)!);
                }
                // Rewritten in full to prune stale lines; later marks are only appended.
                File.WriteAllLines(_processedRecordPath, loaded);
            }
            catch { /* a read-only folder must not stop the inbox */ }
            // Assigned even when file access failed, so the inbox still works with an in-memory
            // record.
            _processed = loaded;
        }
    }

    private HashSet<string> CurrentInboxKeys()
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in Directory.EnumerateFiles(InboxPath))
        {
            if (!IsInboxMediaFile(Path.GetFileName(path))) continue;
            try { keys.Add(RecordKey(new FileInfo(path))); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return keys;
    }

    private bool IsProcessed(FileInfo info)
    {
        string key = RecordKey(info);
        lock (_recordLock) return _processed.Contains(key);
    }

    private void MarkProcessed(FileInfo info)
    {
        string key = RecordKey(info);
        lock (_recordLock)
        {
            if (!_processed.Add(key)) return;
            // A failed write only means the file may be imported again after a restart.
            try { File.AppendAllText(_processedRecordPath, key + Environment.NewLine); }
            catch { /* upload already committed */ }
        }
    }

    private static string RecordKey(FileInfo info)
        => $"{info.Name}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";

    /// <summary>
    /// PowerShell single-quoted literal. PowerShell's own escape for a
    /// single-quote character in a single-quoted string is to double it,
    /// so this is a complete string-literal escape for share names, paths
    /// and the user's Windows identity.
    /// </summary>
    internal static string PsLiteral(string value)
    {
        var sb = new System.Text.StringBuilder(value.Length + 8);
        foreach (char c in value)
        {
            sb.Append(c);
            // PowerShell treats the ASCII apostrophe and these four Unicode
            // single-quote characters as delimiters, so each is doubled.
            if (c is '\'' or '‘' or '’' or '‚' or '‛')
                sb.Append(c);
        }
        return sb.ToString();
    }

    public void Dispose() => StopWatching();
}
