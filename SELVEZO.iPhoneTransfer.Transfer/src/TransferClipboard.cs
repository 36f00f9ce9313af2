/*
 * Keeps one device id and a snapshot of media items as the current copied selection.
 */
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Transfer;

public sealed class TransferClipboard
{
    public string? DeviceId { get; private set; }
    public IReadOnlyList<MediaItem> Items { get; private set; } = Array.Empty<MediaItem>();

    public void Copy(string deviceId, IEnumerable<MediaItem> items)
    {
        DeviceId = deviceId;
        // ToArray snapshots the items, so later changes to the caller's sequence leave the
        // clipboard unchanged.
        Items = items.ToArray();
    }

    public void Clear()
    {
        DeviceId = null;
        Items = Array.Empty<MediaItem>();
    }
}
