/*
 * Wraps special-folder lookup, registry value reads and file-existence checks behind one interface
 * that an implementation supplies.
 */
using Microsoft.Win32;

namespace SELVEZO.iPhoneTransfer.Device;

public interface IAppleWindowsEnvironmentProbe
{
    string? GetEnvironmentFolder(Environment.SpecialFolder folder);
    object? GetRegistryValue(string keyName, string valueName);
    bool FileExists(string path);
}
