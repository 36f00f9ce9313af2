using System;
using System.Collections.Generic;
using System.Linq;

namespace SELVEZO.iPhoneTransfer.Core.Services;

/// <summary>
/// Sắp xếp <see cref="MediaItem"/> theo chế độ lựa chọn của người dùng.
/// Mọi chế độ đều sắp theo tên gốc làm tiêu chí phụ để danh sách ổn định.
/// </summary>
public static class MediaOrdering
{
    /// <summary>
    /// Returns a lazy query, so sorting runs on each enumeration. Unknown or null mode falls back
    /// to newest-first by capture time.
    /// </summary>
    public static IEnumerable<MediaItem> Sort(IEnumerable<MediaItem> items, string mode)
    {
        switch (mode)
        {
            // Kind rank ignores enum order: Audio (enum value 4) ranks before Other (value 3)
            // here.
            case "kind":
                return items
                    .OrderBy(x => x.Kind switch
                    {
                        MediaKind.Photo => 0,
                        MediaKind.Video => 1,
                        MediaKind.LivePhoto => 2,
                        MediaKind.Audio => 3,
                        _ => 4,
                    })
                    .ThenBy(x => x.FormatLabel)
                    .ThenByDescending(x => x.CaptureTime)
                    .ThenBy(x => x.OriginalName, StringComparer.CurrentCultureIgnoreCase);

            case "format":
                return items
                    .OrderBy(x => x.FormatLabel, StringComparer.OrdinalIgnoreCase)
                    .ThenByDescending(x => x.CaptureTime)
                    .ThenBy(x => x.OriginalName, StringComparer.CurrentCultureIgnoreCase);

            // Live photos group with stills; audio and other kinds share the last rank.
            case "photos":
                return items
                    .OrderBy(x => (x.Kind == MediaKind.Photo || x.Kind == MediaKind.LivePhoto) ? 0 :
                                  (x.Kind == MediaKind.Video) ? 1 : 2)
                    .ThenByDescending(x => x.CaptureTime)
                    .ThenBy(x => x.OriginalName, StringComparer.CurrentCultureIgnoreCase);

            case "videos":
                return items
                    .OrderBy(x => x.Kind == MediaKind.Video ? 0 :
                                  (x.Kind == MediaKind.Photo || x.Kind == MediaKind.LivePhoto) ? 1 : 2)
                    .ThenByDescending(x => x.CaptureTime)
                    .ThenBy(x => x.OriginalName, StringComparer.CurrentCultureIgnoreCase);

            case "name":
                return items.OrderBy(x => x.OriginalName, StringComparer.CurrentCultureIgnoreCase);

            case "size":
                // Name tie-break uses the default comparer, not the culture-insensitive-case one
                // the other modes use.
                return items.OrderByDescending(x => x.FileSize).ThenBy(x => x.OriginalName);

            default:
                return items
                    .OrderByDescending(x => x.CaptureTime)
                    .ThenBy(x => x.OriginalName, StringComparer.CurrentCultureIgnoreCase);
        }
    }
}
