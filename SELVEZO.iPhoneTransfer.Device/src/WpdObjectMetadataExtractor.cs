/*
 * Builds a WpdObjectMetadata from an object of any runtime type by reading its public instance
 * properties through reflection. Each field tries several candidate property names, matched
 * case-insensitively. FromFileInfo calls typed readers that mostly go through Read, which returns
 * the first non-null value it finds and swallows exceptions. Missing or unconvertible values fall
 * back to null, zero or DateTimeOffset.MinValue.
 */
using SELVEZO.iPhoneTransfer.Core;
using System.Reflection;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Normalise the platform's sloppy property returns into a typed metadata
/// record. The extractor is tolerant of null and unexpected runtime types
/// since some object formats simply don't expose a field.
/// </summary>
public static class WpdObjectMetadataExtractor
{
    public static WpdObjectMetadata FromFileInfo(string objectId, string fallbackName, object? info)
    {
        // With no info object, only the id and the fallback name are kept. Size becomes 0, the
        // timestamp becomes MinValue, and every optional field is null.
        if (info is null)
        {
            return new WpdObjectMetadata(
                objectId, fallbackName, 0, DateTimeOffset.MinValue);
        }

        var t = info.GetType();

        // Candidates come from OriginalFileName, then FileName, then Name, with fallbackName last.
        // Blank values are dropped, so the array is empty only when fallbackName is blank too.
        string[] candidateNames = new[] { "OriginalFileName", "FileName", "Name" }
            .Select(prop => ReadString(t, info, prop))
            .Append(fallbackName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray()!;

        // A name that MediaClassifier recognises as media is preferred. For example, if
        // OriginalFileName classifies as Other but FileName does not, FileName wins. If none
        // classify, the first non-blank candidate is used.
        string name = candidateNames.FirstOrDefault(x => MediaClassifier.Classify(x) != MediaKind.Other)
            ?? candidateNames.FirstOrDefault()
            ?? fallbackName;

        // ReadLong skips zero and negative values, so a Length of 0 moves on to Size. If no name
        // gives a positive number, the size is 0.
        long size = ReadLong(t, info, "Length", "Size", "FileSize") ?? 0;
        DateTimeOffset stamp = ReadDate(t, info, "CreationTime", "DateCreated", "LastWriteTime", "ModifiedTime")
            ?? DateTimeOffset.MinValue;

        Guid? contentType = ReadGuid(t, info, "ContentType", "WpdContentType", "ObjectContentType");
        Guid? format = ReadGuid(t, info, "Format", "ObjectFormat", "WpdObjectFormat");
        string? mime = ReadString(t, info, "MimeType", "MIMEType", "MediaType", "ContentTypeName");

        int? width = ReadInt(t, info, "Width", "ImageWidth", "VideoWidth");
        int? height = ReadInt(t, info, "Height", "ImageHeight", "VideoHeight");
        TimeSpan? duration = ReadTime(t, info, "Duration", "MediaDuration");

        string? persistentId = ReadString(t, info,
            "PersistentUniqueId", "PersistentUniqueID", "Puid", "PUID");
        string? parentId = ReadString(t, info,
            "ParentId", "ParentID", "ParentObjectId");
        string? storageId = ReadString(t, info, "StorageId", "StorageID");

        return new WpdObjectMetadata(
            objectId, name, size, stamp,
            contentType, format, mime, width, height, duration,
            persistentId, parentId, storageId);
    }

    /// <summary>
    /// For each name in turn, write-only properties and null values are skipped. Exceptions are
    /// swallowed, such as a GetProperty ambiguity when two properties differ only in case, or a
    /// throwing getter, and the next name is tried.
    /// </summary>
    private static object? Read(Type t, object o, params string[] names)
    {
        foreach (var n in names)
        {
            try
            {
                var prop = t.GetProperty(n,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop is null || !prop.CanRead)
                {
                    continue;
                }

                var v = prop.GetValue(o);
                if (v is not null)
                {
                    return v;
                }
            }
            catch { /* COMException, reflection noise */ }
        }
        return null;
    }

    private static string? ReadString(Type t, object o, params string[] names)
        => Read(t, o, names)?.ToString();

    /// <summary>
    /// Read is called per name, so a non-positive or unconvertible value still lets the next name
    /// be tried. Passing all names at once would stop at the first non-null value.
    /// </summary>
    private static long? ReadLong(Type t, object o, params string[] names)
    {
        foreach (var n in names)
        {
            try
            {
                var v = Read(t, o, n);
                if (v is not null && Convert.ToInt64(v) > 0)
                {
                    return Convert.ToInt64(v);
                }
            }
            catch { /* COMException, reflection noise */ }
        }
        return null;
    }

    /// <summary>
    /// Only the first non-null value is used. A failed conversion returns null without trying other
    /// names, and zero or negative values are kept.
    /// </summary>
    private static int? ReadInt(Type t, object o, params string[] names)
    {
        try
        {
            var v = Read(t, o, names);
            return v is null ? null : Convert.ToInt32(v);
        }
        catch { return null; }
    }

    private static Guid? ReadGuid(Type t, object o, params string[] names)
    {
        var v = Read(t, o, names);
        if (v is Guid g)
        {
            return g;
        }

        return Guid.TryParse(v?.ToString(), out var parsed) ? parsed : null;
    }

    private static DateTimeOffset? ReadDate(Type t, object o, params string[] names)
    {
        foreach (var n in names)
        {
            var v = Read(t, o, n);
            // A DateTime must be after year 1900 before it is converted with its local offset.
            // Anything else is parsed from its string form.
            DateTimeOffset? dto = v switch
            {
                DateTimeOffset d => d,
                DateTime d => d.Year > 1900 ? new DateTimeOffset(d) : null,
                _ => DateTimeOffset.TryParse(v?.ToString(), out var parsed) ? parsed : null,
            };

            // The year check also filters DateTimeOffset and parsed values, so placeholder dates
            // fall through to the next name.
            if (dto is { } date && date.Year > 1900)
            {
                return dto;
            }
        }
        return null;
    }

    private static TimeSpan? ReadTime(Type t, object o, params string[] names)
    {
        var v = Read(t, o, names);
        if (v is TimeSpan span)
        {
            return span;
        }

        try
        {
            if (v is not null)
            {
                // A numeric value is taken as milliseconds.
                var ms = Convert.ToInt64(v);
                // Numbers are accepted only below 30 days (2,592,000,000 ms); for example, 90000
                // becomes 1 min 30 s. A string like "00:01:30" makes Convert throw and reaches
                // TryParse.
                if (ms > 0 && ms < 30L * 24 * 3600 * 1000)
                {
                    return TimeSpan.FromMilliseconds(ms);
                }
            }
        }
        catch { /* falls through to TryParse */ }

        return TimeSpan.TryParse(v?.ToString(), out var parsed) ? parsed : null;
    }
}
