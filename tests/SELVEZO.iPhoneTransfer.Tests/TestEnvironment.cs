using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SELVEZO.iPhoneTransfer.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME here) at a temporary folder before any test runs, so
/// no test writes into the real profile, and sets the local time zone to UTC+7.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "selvezo-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        // Local time is that of a zone ahead of UTC, as on the program's users' machines.
        Environment.SetEnvironmentVariable("TZ", "Asia/Ho_Chi_Minh");
        TimeZoneInfo.ClearCachedData();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewFolder(string name = "t")
    {
        var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }
}
