/*
 * Runs afcclient against one app's Documents container on a device and turns its output into
 * structured outcomes. Each client method passes a verb and its operands to RunAsync. RunAsync
 * builds the argument list with AppDocumentsCommandPolicy.Build, checks it with EnsureAllowed
 * before starting the process, and classifies the combined output with Classify. The policy limits
 * reads to /Documents and writes to the SELVEZO folder, and accepts only bundle ids in
 * AllowedApps. A policy rejection surfaces as an InvalidOperationException, while a missing tool
 * or a timeout becomes a Failed result.
 */
using System.IO;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Result of one documents command: Entries is filled only by a successful ListAsync, and Detail
/// carries the tool's cleaned output text or an error message.
/// </summary>
public sealed record DocumentsCommandResult(
    DocumentsOutcome Outcome,
    string Detail = "",
    IReadOnlyList<AfcDirectoryEntry>? Entries = null)
{
    public bool Ok => Outcome == DocumentsOutcome.Ok;
    /// <summary>
    /// True for the outcomes that Classify derives from device or app messages rather than from one
    /// path, such as a failed house_arrest request or an unreachable lockdownd.
    /// </summary>
    public bool StopsTransfer => Outcome is DocumentsOutcome.DeviceNotFound or DocumentsOutcome.DeviceLocked or DocumentsOutcome.AppNotAvailable;
}

public static class AppDocumentsCommandPolicy
{
    public const string DocumentsRoot = "/Documents";
    public const string SelvezoFolder = "/Documents/SELVEZO Music";

    /// <summary>
    /// Uses ordinal comparison, so a bundle id must match exactly, including case.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedApps = new HashSet<string>(StringComparer.Ordinal) { "org.videolan.vlc-ios" };

    /// <summary>
    /// Produces the fixed layout that EnsureAllowed checks: for udid abc, bundle b and command ls
    /// /Documents the result is -u abc --documents b -- ls /Documents.
    /// </summary>
    public static IReadOnlyList<string> Build(string udid, string bundleId, params string[] command)
    {
        var args = new List<string> { "-u", udid, "--documents", bundleId, "--" };
        args.AddRange(command);
        return args;
    }

    /// <summary>
    /// Throws rather than returning false, and RunAsync calls it on every argument list before any
    /// process starts, so a rejected command never reaches the device.
    /// </summary>
    public static void EnsureAllowed(string executable, IReadOnlyList<string> args)
    {
        if (!Path.GetFileNameWithoutExtension(executable).Equals("afcclient", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Chỉ afcclient được dùng để chép vào app trên iPhone.");
        }

        // -u <udid> --documents <bundle> -- <cmd> [...]
        if (args.Count < 7 || args[0] != "-u" || string.IsNullOrWhiteSpace(args[1]) || args[1].StartsWith('-') ||
            args[2] != "--documents" || args[4] != "--")
        {
            throw new InvalidOperationException("Lệnh gửi tới app trên iPhone không đúng dạng cho phép.");
        }
        if (!AllowedApps.Contains(args[3]))
        {
            throw new InvalidOperationException("App trên iPhone không nằm trong danh sách được phép: " + args[3]);
        }

        // Operands start at index 6, after the verb at index 5, and the count check above
        // guarantees at least one operand.
        var command = args.Skip(6).ToArray();
        // Listing may read anywhere under /Documents, but every writing verb is held inside the
        // SELVEZO folder, and any other verb is refused.
        if (!(args[5] switch
            {
                "ls" => command.Length == 1 ? IsUnder(command[0], DocumentsRoot, allowSelf: true)
                    : command.Length == 2 && command[0] == "-l" && IsUnder(command[1], DocumentsRoot, allowSelf: true),
                "mkdir" => command.Length == 1 && IsUnder(command[0], SelvezoFolder, allowSelf: true),
                // put: source must be a rooted local file (afcclient opens it),
                // destination confined to the SELVEZO folder.
                "put" => command.Length == 2 && !command[0].StartsWith('-') && Path.IsPathRooted(command[0]) && IsUnder(command[1], SelvezoFolder, allowSelf: false),
                // mv: both ends confined to the SELVEZO folder.
                "mv" => command.Length == 2 && IsUnder(command[0], SelvezoFolder, allowSelf: false) && IsUnder(command[1], SelvezoFolder, allowSelf: false),
                "rm" => command.Length == 1 && IsUnder(command[0], SelvezoFolder, allowSelf: false),
                _ => false
            }))
        {
            throw new InvalidOperationException($"Lệnh '{args[5]}' tới app trên iPhone bị chặn (chỉ được ghi trong thư mục {SelvezoFolder}).");
        }
    }

    /// <summary>
    /// Checks a device path purely as text: it must sit under root, with no empty, "." or ".."
    /// segment, no backslash, no control character and no leading dash. For root /Documents/SELVEZO
    /// Music, "/Documents/SELVEZO Music/a.mp3" passes. "/Documents/SELVEZO Music/../x" and
    /// "/Documents/SELVEZO Music/" both fail. The root itself passes only when allowSelf is true.
    /// </summary>
    public static bool IsUnder(string path, string root, bool allowSelf)
    {
        if (string.IsNullOrEmpty(path) || path.StartsWith('-') || path.Contains('\\') || path.Contains("//") ||
            path.Any(char.IsControl) || path.Split('/').Any(s => s is "." or ".."))
        {
            return false;
        }
        if (path == root)
        {
            return allowSelf;
        }
        // The trailing "/" in the prefix stops a sibling such as "/Documents/SELVEZO Music2" from
        // matching; a trailing slash on the path is also refused.
        return path.StartsWith(root + "/", StringComparison.Ordinal) && !path.EndsWith('/');
    }
}

/// <summary>
/// Holds no state besides the tool path, so each call starts a separate afcclient process.
/// </summary>
public sealed class AfcclientDocumentsClient : IAppDocumentsClient
{
    private readonly string _afcClientPath;

    public AfcclientDocumentsClient(string afcClientPath) => _afcClientPath = afcClientPath;

    /// <summary>
    /// Tries the detailed ls -l listing first. When that output can't be parsed, it runs a plain
    /// ls, so one call may start two processes, each with its own 30-second limit.
    /// </summary>
    public async Task<DocumentsCommandResult> ListAsync(string udid, string bundleId, string remoteDir, CancellationToken ct)
    {
        var (outcome, detail, detailed) = await RunAsync(udid, bundleId, ["ls", "-l", remoteDir], TimeSpan.FromSeconds(30), ct);
        // A null process result means RunAsync never ran the tool or the run timed out, so that
        // outcome and its message are passed on unchanged.
        if (detailed == null || outcome != DocumentsOutcome.Ok)
        {
            return new DocumentsCommandResult(outcome, detail);
        }
        var entries = AfcDirectoryListing.ParseDetailed(detailed);
        if (entries == null)
        {
            // ls -l output nobody recognised — fall back to the bare-name listing.
            var (plainOutcome, plainDetail, plain) = await RunAsync(udid, bundleId, ["ls", remoteDir], TimeSpan.FromSeconds(30), ct);
            if (plain == null || plainOutcome != DocumentsOutcome.Ok)
            {
                return new DocumentsCommandResult(plainOutcome, plainDetail);
            }
            var names = AfcDirectoryListing.Parse(plain);
            if (names == null)
            {
                return new DocumentsCommandResult(DocumentsOutcome.Failed, plainDetail);
            }
            // The plain listing gives names only, so each entry gets kind Unknown and size -1.
            entries = names.Select(n => new AfcDirectoryEntry(n, AfcEntryKind.Unknown, -1)).ToArray();
        }
        return new DocumentsCommandResult(DocumentsOutcome.Ok, "", entries);
    }

    public async Task<DocumentsCommandResult> MakeDirectoryAsync(string udid, string bundleId, string remoteDir, CancellationToken ct)
    {
        // AlreadyExists is fine — mkdir just needs the folder to be there.
        var (outcome, detail, _) = await RunAsync(udid, bundleId, ["mkdir", remoteDir], TimeSpan.FromSeconds(30), ct);
        // The tool's detail text is kept even when AlreadyExists is reported as Ok.
        return new DocumentsCommandResult(outcome == DocumentsOutcome.AlreadyExists ? DocumentsOutcome.Ok : outcome, detail);
    }

    public async Task<DocumentsCommandResult> PutAsync(string udid, string bundleId, string localFile, string remotePath, CancellationToken ct)
    {
        // The timeout grows with file size: a 50 MiB file gets 90 + 50 × 3 = 240 seconds. A local
        // file that does not exist counts as 0 MiB and gets the 90-second floor.
        var mb = File.Exists(localFile) ? new FileInfo(localFile).Length / 1048576.0 : 0;
        var (outcome, detail, _) = await RunAsync(udid, bundleId, ["put", localFile, remotePath], TimeSpan.FromSeconds(90 + mb * 3), ct);
        return new DocumentsCommandResult(outcome, detail);
    }

    public async Task<DocumentsCommandResult> RenameAsync(string udid, string bundleId, string fromPath, string toPath, CancellationToken ct)
    {
        var (outcome, detail, _) = await RunAsync(udid, bundleId, ["mv", fromPath, toPath], TimeSpan.FromSeconds(30), ct);
        return new DocumentsCommandResult(outcome, detail);
    }

    public async Task<DocumentsCommandResult> RemoveAsync(string udid, string bundleId, string remotePath, CancellationToken ct)
    {
        var (outcome, detail, _) = await RunAsync(udid, bundleId, ["rm", remotePath], TimeSpan.FromSeconds(30), ct);
        return new DocumentsCommandResult(outcome, detail);
    }

    /// <summary>Returns the afcclient result alongside the structured outcome.</summary>
    private async Task<(DocumentsOutcome Outcome, string Detail, ProcessResult? Result)> RunAsync(
        string udid, string bundleId, string[] command, TimeSpan timeout, CancellationToken ct)
    {
        // Returns Failed without running anything when the tool path is blank or the file is
        // absent, and gives callers no process result to inspect.
        if (string.IsNullOrWhiteSpace(_afcClientPath) || !File.Exists(_afcClientPath))
        {
            return (DocumentsOutcome.Failed, "Thiếu afcclient trong thư mục cài đặt.", null);
        }
        var args = AppDocumentsCommandPolicy.Build(udid, bundleId, command);
        // Runs before the try block, so a policy rejection propagates as InvalidOperationException
        // instead of becoming a Failed result.
        AppDocumentsCommandPolicy.EnsureAllowed(_afcClientPath, args);
        try
        {
            var result = await DeviceToolProcess.RunAsync(_afcClientPath, args, timeout, ct);
            var detail = AfcDirectoryListing.Clean(result.StandardOutput + " " + result.StandardError).Trim();
            return (Classify(result), detail, result);
        }
        catch (TimeoutException ex)
        {
            // Only timeouts become Failed results here, and any other exception from the process
            // runner propagates to the caller.
            return (DocumentsOutcome.Failed, ex.Message, null);
        }
    }

    /// <summary>
    /// Matches fixed phrases in the combined, cleaned output, ignoring case, and the first matching
    /// group wins, so the order of the checks decides the outcome when several messages appear. For
    /// example, output holding both "Object exists" and "No such file" yields AlreadyExists. Only
    /// when no known phrase or error is present does the exit status decide.
    /// </summary>
    public static DocumentsOutcome Classify(ProcessResult result)
    {
        var text = AfcDirectoryListing.Clean(result.StandardOutput + "\n" + result.StandardError);
        bool Has(string s) => text.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (Has("InstallationLookupFailed") || Has("UIFileSharingEnabled") || Has("Could not send house_arrest"))
        {
            return DocumentsOutcome.AppNotAvailable;
        }
        // A device error needs both parts, so "ERROR: Device abc not found" counts, while "not
        // found" alone does not.
        if (Has("No device found") || (Has("ERROR: Device ") && Has("not found")))
        {
            return DocumentsOutcome.DeviceNotFound;
        }
        if (Has("Could not connect to lockdownd") || Has("Failed to start service"))
        {
            return DocumentsOutcome.DeviceLocked;
        }
        if (Has("without '-f'") || Has("Object exists"))
        {
            return DocumentsOutcome.AlreadyExists;
        }
        if (Has("Object not found") || Has("No such file"))
        {
            return DocumentsOutcome.NotFound;
        }
        // Any error that AfcDirectoryListing.HasError reports fails the command, even when the
        // process exit status signals success.
        if (AfcDirectoryListing.HasError(text))
        {
            return DocumentsOutcome.Failed;
        }
        return result.Success ? DocumentsOutcome.Ok : DocumentsOutcome.Failed;
    }
}
