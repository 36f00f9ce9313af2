using System.Data.Common;

using Microsoft.Data.Sqlite;

namespace SELVEZO.iPhoneTransfer.Device;

public static class DeviceMusicQueue
{
    /// <summary>
    /// Finds the nearest playable track from the anchor in the given direction.
    /// Tracks without a readable source stay in the list but are skipped here.
    /// </summary>
    public static int FindAdjacentPlayable(
        IReadOnlyList<DeviceMusicTrack> tracks,
        string? anchorId,
        int direction)
    {
        // An empty list or a zero direction has no next track, so -1 is returned; any other
        // direction is reduced to a single step of +1 or -1.
        if (tracks.Count == 0 || direction == 0) return -1;
        direction = Math.Sign(direction);

        var index = -1;
        if (anchorId != null)
        {
            for (var i = 0; i < tracks.Count; i++)
            {
                // The first track with a matching Id is the anchor, so duplicate Ids resolve to
                // the earliest one.
                if (tracks[i].Id == anchorId) { index = i; break; }
            }
        }

        // Without a known anchor, start from the edge of the list in the given direction.
        if (index < 0)
            index = direction > 0 ? -1 : tracks.Count;

        // The anchor itself is never returned, and the scan stops at the list edge instead of
        // wrapping, so -1 means nothing playable lies that way.
        for (var i = index + direction; i >= 0 && i < tracks.Count; i += direction)
        {
            if (tracks[i].HasReadableSource)
                return i;
        }

        return -1;
    }
}
