using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Tells photos, videos and audio apart by file name and WPD metadata, and pairs Live Photos.
/// </summary>
public static class MediaClassifier
{
    private static readonly HashSet<string> Photos = new(StringComparer.OrdinalIgnoreCase) { ".heic", ".heif", ".jpg", ".jpeg", ".png", ".dng", ".tif", ".tiff", ".gif" };
    private static readonly HashSet<string> Videos = new(StringComparer.OrdinalIgnoreCase) { ".mov", ".mp4", ".m4v" };
    private static readonly HashSet<string> Audio = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".m4a", ".aac", ".wav", ".aif", ".aiff", ".flac", ".caf" };
    // WPD_CONTENT_TYPE_IMAGE, _VIDEO and _AUDIO from the Windows SDK.
    private static readonly Guid WpdImage = new("ef2107d5-a52a-4243-a26b-62d4176d7603");
    private static readonly Guid WpdVideo = new("9261b03c-3d78-4519-85e3-02c5e1f50bb9");
    private static readonly Guid WpdAudio = new("4ad2c85e-5e2d-45e5-8864-4f229e3c6cf0");
    /// <summary>A Live Photo's still and video are taken within this much of each other.</summary>
    private static readonly TimeSpan LivePhotoWindow = TimeSpan.FromSeconds(3);

    public static MediaKind Classify(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        if (Photos.Contains(ext)) return MediaKind.Photo;
        if (Videos.Contains(ext)) return MediaKind.Video;
        if (Audio.Contains(ext)) return MediaKind.Audio;
        return ext.Equals(".thm", StringComparison.OrdinalIgnoreCase) ? MediaKind.Thumbnail : MediaKind.Other;
    }

    /// <summary>
    /// The name decides first; a name without a known extension falls back to the MIME type, then to
    /// WPD's content type.
    /// </summary>
    public static MediaKind Classify(WpdObjectMetadata metadata)
    {
        var byName = Classify(metadata.Name);
        if (byName != MediaKind.Other) return byName;
        var mime = metadata.MimeType ?? "";
        if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return MediaKind.Photo;
        if (mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase)) return MediaKind.Video;
        if (mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)) return MediaKind.Audio;
        return metadata.ContentType == WpdImage ? MediaKind.Photo
            : metadata.ContentType == WpdVideo ? MediaKind.Video
            : metadata.ContentType == WpdAudio ? MediaKind.Audio
            : MediaKind.Other;
    }

    /// <summary>.AAE files hold Photos edits, not media.</summary>
    public static bool IsAppleSidecar(WpdObjectMetadata metadata) => metadata.Extension == ".aae";

    /// <summary>
    /// A photo and a video with the same file stem, taken within 3 seconds, become one Live Photo that
    /// carries the video; the video leaves the list. Items from different sources pair as well.
    /// Newest first.
    /// </summary>
    public static IReadOnlyList<MediaItem> GroupLivePhotos(IEnumerable<MediaItem> items)
    {
        var list = items.ToList();
        var videos = list.Where(x => x.Kind == MediaKind.Video)
            .ToLookup(x => Path.GetFileNameWithoutExtension(x.OriginalName), StringComparer.OrdinalIgnoreCase);
        var paired = new HashSet<MediaItem>(ReferenceEqualityComparer.Instance);
        var result = new List<MediaItem>(list.Count);
        foreach (var item in list)
        {
            if (item.Kind != MediaKind.Photo) { result.Add(item); continue; }
            // The video closest in time wins when several share the stem.
            var movie = videos[Path.GetFileNameWithoutExtension(item.OriginalName)]
                .Where(v => !paired.Contains(v) && (v.CaptureTime - item.CaptureTime).Duration() <= LivePhotoWindow)
                .OrderBy(v => (v.CaptureTime - item.CaptureTime).Duration())
                .FirstOrDefault();
            if (movie is null) { result.Add(item); continue; }
            paired.Add(movie);
            result.Add(item with { Kind = MediaKind.LivePhoto, CompanionSourceObjectId = movie.SourceObjectId, CompanionName = movie.OriginalName });
        }
        return result.Where(x => !paired.Contains(x)).OrderByDescending(x => x.CaptureTime).ToArray();
    }
}
