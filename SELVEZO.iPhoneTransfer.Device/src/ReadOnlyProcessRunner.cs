/*
 * Checks every device-tool command against a read-only allow list before running it. The
 * executable is matched by its file name without extension, so a full path or ".exe" suffix
 * passes. ideviceinfo and idevice_id run with any arguments, idevicepair only with "validate", and
 * afcclient only with an allowed verb. A blocked command throws InvalidOperationException before
 * any process starts.
 */
namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Only exit code 0 counts as success.
/// </summary>
public sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError) { public bool Success => ExitCode == 0; }
public static class ReadOnlyDeviceCommandPolicy
{
    private static readonly HashSet<string> AllowedExecutables = new(StringComparer.OrdinalIgnoreCase) { "idevice_id", "ideviceinfo", "idevicepair", "afcclient" };
    private static readonly HashSet<string> AllowedAfcCommands = new(StringComparer.OrdinalIgnoreCase) { "get", "ls", "list", "info", "devinfo", "cat" };
    public static void EnsureAllowed(string executable, IReadOnlyList<string> args)
    {
        string name = Path.GetFileNameWithoutExtension(executable);
        if (!AllowedExecutables.Contains(name))
            throw new InvalidOperationException("Read-only policy blocked executable: " + name);
        if (name.Equals("idevicepair", StringComparison.OrdinalIgnoreCase))
        {
            // Options and the values of -u/--udid/--uuid are skipped; exactly one verb,
            // "validate", is allowed.
            var verbs = new List<string>();
            for (int i = 0; i < args.Count; i++)
            {
                // "-u ID validate" yields one verb and passes, while "validate pair" yields two
                // and is blocked.
                if (args[i] is "-u" or "--udid" or "--uuid") { i++; continue; }
                if (!args[i].StartsWith('-')) verbs.Add(args[i]);
            }
            if (verbs.Count != 1 || !verbs[0].Equals("validate", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Chỉ cho phép idevicepair validate.");
            return;
        }
        if (name.Equals("afcclient", StringComparison.OrdinalIgnoreCase))
        {
            string? command = FindAfcCommand(args);
            if (command is null || !AllowedAfcCommands.Contains(command))
                throw new InvalidOperationException("Read-only policy blocked AFC command: " + (command ?? "<none>"));
        }
    }
    /// <summary>
    /// ["-u", id, "--", "ls", "-l", p] gives "ls", and ["-u", id, "info", p] gives "info". The
    /// value after an option not listed here is taken as the verb.
    /// </summary>
    private static string? FindAfcCommand(IReadOnlyList<string> args)
    {
        // afcclient places -u/global options before the verb; return the first non-option argument
        // after skipping known option values, or the argument right after "--".
        for (int i = 0; i < args.Count; i++)
        {
            string arg = args[i];
            if (arg == "--")
                return i + 1 < args.Count ? args[i + 1] : null;
            if (arg is "-u" or "--udid" or "--uuid" or "--container" or "--documents") { i++; continue; }
            if (!arg.StartsWith('-')) return arg;
        }
        return null;
    }
}
public sealed class ReadOnlyProcessRunner
{
    /// <summary>
    /// Not async, so a blocked command throws from this call itself, not from the returned task.
    /// </summary>
    public Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> args, TimeSpan timeout, CancellationToken ct)
    {
        ReadOnlyDeviceCommandPolicy.EnsureAllowed(executable, args);
        return DeviceToolProcess.RunAsync(executable, args, timeout, ct);
    }
}
