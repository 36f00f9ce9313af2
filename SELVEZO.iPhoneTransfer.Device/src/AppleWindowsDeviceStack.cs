/*
 * Looks for an installed Apple Mobile Device stack on Windows by combining two separate signals:
 * the service's registered ImagePath and a MobileDevice.dll found on disk. The detector reads the
 * registry, special folders and file existence only through an IAppleWindowsEnvironmentProbe,
 * which defaults to one backed by Environment, Registry and File. Detect builds candidate DLL
 * paths from the service directory first and then from the standard program folders. It reports
 * Available, Partial or NotFound, with the evidence found and a fixed diagnostic line.
 */
using System.IO;

namespace SELVEZO.iPhoneTransfer.Device;

public sealed record AppleWindowsDeviceStackReport(
    AppleWindowsStackState State,
    string? MobileDeviceDll,
    string? ServiceImagePath,
    IReadOnlyList<string> Evidence,
    string Diagnostic)
{
    public bool Available => State == AppleWindowsStackState.Available;
}

public sealed class AppleWindowsEnvironmentProbe : IAppleWindowsEnvironmentProbe
{
    public string? GetEnvironmentFolder(Environment.SpecialFolder folder)
    {
        // GetFolderPath returns an empty string for a folder that doesn't exist on this system,
        // and that is turned into null.
        var value = Environment.GetFolderPath(folder);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Registry.GetValue returns null when the key is absent, and the null default here also covers
    /// an absent value; any exception, such as denied access, is swallowed into null.
    /// </summary>
    public object? GetRegistryValue(string keyName, string valueName)
    {
        try
        {
            return Microsoft.Win32.Registry.GetValue(keyName, valueName, null);
        }
        catch
        {
            return null;
        }
    }

    public bool FileExists(string path) => File.Exists(path);
}

public sealed class AppleWindowsDeviceStackDetector
{
    private readonly IAppleWindowsEnvironmentProbe _probe;
    /// <summary>
    /// Both key names are tried in order, and the first non-blank ImagePath found is used.
    /// </summary>
    private static readonly string[] ServiceKeys =
    [
        @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Apple Mobile Device Service",
        @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Apple Mobile Device"
    ];

    public AppleWindowsDeviceStackDetector(IAppleWindowsEnvironmentProbe? probe = null) => _probe = probe ?? new AppleWindowsEnvironmentProbe();

    public AppleWindowsDeviceStackReport Detect()
    {
        var evidence = new List<string>();
        var serviceImagePath = ServiceKeys
            .Select(key => _probe.GetRegistryValue(key, "ImagePath")?.ToString())
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (!string.IsNullOrWhiteSpace(serviceImagePath))
        {
            evidence.Add("Apple Mobile Device Service registered");
        }

        var candidates = new List<string>();
        var serviceDirectory = DirectoryOfServiceExecutable(serviceImagePath);
        if (serviceDirectory != null)
        {
            candidates.Add(Path.Combine(serviceDirectory, "MobileDevice.dll"));
        }
        AddMobileDeviceCandidates(candidates, _probe.GetEnvironmentFolder(Environment.SpecialFolder.CommonProgramFiles));
        AddMobileDeviceCandidates(candidates, _probe.GetEnvironmentFolder(Environment.SpecialFolder.CommonProgramFilesX86));
        AddMobileDeviceCandidates(candidates, _probe.GetEnvironmentFolder(Environment.SpecialFolder.ProgramFiles));
        AddMobileDeviceCandidates(candidates, _probe.GetEnvironmentFolder(Environment.SpecialFolder.ProgramFilesX86));
        // Candidates are checked in insertion order, so the DLL beside the service executable wins
        // over the program-folder guesses. Distinct drops paths reached from two roots, such as
        // ProgramFiles plus Common Files and CommonProgramFiles, comparing them
        // case-insensitively.
        var mobileDeviceDll = candidates.Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(_probe.FileExists);
        if (mobileDeviceDll != null)
        {
            evidence.Add("MobileDevice.dll installed");
        }

        // Both signals give Available, neither gives NotFound, and exactly one gives Partial.
        var state = (mobileDeviceDll, serviceImagePath) switch
        {
            { mobileDeviceDll: not null, serviceImagePath: not null } => AppleWindowsStackState.Available,
            { mobileDeviceDll: null, serviceImagePath: null } => AppleWindowsStackState.NotFound,
            _ => AppleWindowsStackState.Partial
        };
        var diagnostic = state switch
        {
            AppleWindowsStackState.Available => "APPLE_STACK_AVAILABLE: Apple Mobile Device Support/Service detected. SELVEZO does not redistribute Apple binaries.",
            AppleWindowsStackState.Partial => "APPLE_STACK_PARTIAL: Some Apple device components were detected, but the installation is incomplete or in a layout not yet adapted.",
            _ => "APPLE_STACK_NOT_FOUND: Apple Mobile Device Support was not detected in common Windows locations."
        };
        return new AppleWindowsDeviceStackReport(state, mobileDeviceDll, serviceImagePath, evidence, diagnostic);
    }

    /// <summary>
    /// Extracts the executable path from a service command line, which may be quoted and followed
    /// by arguments. For "C:\Svc Dir\svc.exe" -run, the quoted part C:\Svc Dir\svc.exe is taken.
    /// For %ProgramFiles%\Svc\svc.exe /run, the text up to .exe is kept and then expanded. It
    /// returns the directory of the result, or null on any exception.
    /// </summary>
    private static string? DirectoryOfServiceExecutable(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return null;
        }
        try
        {
            var value = imagePath.Trim();
            var path = value.StartsWith('"')
                ? value.IndexOf('"', 1) is var quote && quote > 1 ? value.Substring(1, quote - 1) : value.Trim('"')
                : value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) is var exe && exe > 0 ? value.Substring(0, exe + 4) : value;
            return Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(path));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Adds two layouts per root, root\Apple\Mobile Device Support and root\Common
    /// Files\Apple\Mobile Device Support, so a program-folder root also reaches the common-files
    /// folder beneath it.
    /// </summary>
    private static void AddMobileDeviceCandidates(List<string> list, string? root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return;
        }
        list.Add(Path.Combine(root, "Apple", "Mobile Device Support", "MobileDevice.dll"));
        list.Add(Path.Combine(root, "Common Files", "Apple", "Mobile Device Support", "MobileDevice.dll"));
    }
}
