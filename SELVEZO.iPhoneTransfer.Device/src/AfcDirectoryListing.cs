using System.Text.RegularExpressions;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>One entry of an afcclient listing; SizeBytes is -1 when the listing gave no size.</summary>
public sealed record AfcDirectoryEntry(string Name, AfcEntryKind Kind, long SizeBytes);

/// <summary>
/// Reads afcclient's output. afcclient prints its errors on stdout ("Error: ... Not found (8)") and
/// still exits 0, so every result is checked for error lines as well as for the exit code.
/// </summary>
public static partial class AfcDirectoryListing
{
    /// <summary>Plain "ls": one name a line. Null when the run failed or printed an error.</summary>
    public static IReadOnlyList<string>? Parse(ProcessResult result)
    {
        var text = Clean(result.StandardOutput);
        if (!result.Success || HasError(text)) return null;
        return Lines(text).ToArray();
    }

    /// <summary>
    /// "ls -l": mode, links, owner, group, size, "dd Mon yyyy HH:mm:ss", then the name, which may hold
    /// spaces. Null when the run failed, printed an error or a line is not in that form.
    /// </summary>
    public static IReadOnlyList<AfcDirectoryEntry>? ParseDetailed(ProcessResult result)
    {
        var text = Clean(result.StandardOutput);
        if (!result.Success || HasError(text)) return null;
        var entries = new List<AfcDirectoryEntry>();
        foreach (var line in Lines(text))
        {
            var m = LongLine().Match(line);
            if (!m.Success) return null;
            var kind = m.Groups[1].Value switch { "d" => AfcEntryKind.Directory, "-" => AfcEntryKind.File, _ => AfcEntryKind.Other };
            entries.Add(new AfcDirectoryEntry(m.Groups[3].Value, kind, long.Parse(m.Groups[2].Value)));
        }
        return entries;
    }

    /// <summary>Strips terminal colour codes and every control character but line breaks and tabs.</summary>
    public static string Clean(string text)
        => ControlChars().Replace(AnsiCodes().Replace(text ?? "", ""), "");

    public static bool HasError(string text)
        => Lines(text).Any(line => line.StartsWith("Error:", StringComparison.Ordinal) || line.StartsWith("ERROR:", StringComparison.Ordinal)
            || line.Contains("No device found", StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<string> Lines(string text)
        => (text ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    [GeneratedRegex(@"^([-dlcbps])[-rwxsStT]{9}[@+.]?\s+\d+\s+\S+\s+\S+\s+(\d+)\s+\d{1,2}\s+[A-Za-z]{3}\s+\d{4}\s+\d{1,2}:\d{2}:\d{2}\s(.+)$")]
    private static partial Regex LongLine();

    [GeneratedRegex(@"\x1B\[[0-9;?]*[A-Za-z]")]
    private static partial Regex AnsiCodes();

    [GeneratedRegex(@"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F]")]
    private static partial Regex ControlChars();
}
