/*
 * Checks a batch of music tracks before they are added and returns a report saying whether the add
 * may go ahead, how many tracks and bytes it adds and how many deletions it implies; the report
 * also renders these as a one-line summary.
 */
using SELVEZO.iPhoneTransfer.Conversion;
using SELVEZO.iPhoneTransfer.Device;

namespace SELVEZO.iPhoneTransfer.App.Services;

public sealed record MusicSafetyReport(bool CanProceed, int DeleteCount, int AddCount, long BytesToAdd, string Message)
{
    public string Summary => $"Bài mới: +{AddCount:N0}   •   Dung lượng thêm: {FormatBytes(BytesToAdd)}   •   Bị xóa: {DeleteCount}";

    private static string FormatBytes(long value)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double result = value;
        int unit = 0;
        // Divides by 1024 until the value drops below 1024 or reaches TB, e.g. 1,572,864 becomes
        // 1.5 MB.
        while (result >= 1024 && unit < units.Length - 1) { result /= 1024; unit++; }
        return $"{result:0.##} {units[unit]}";
    }
}

public sealed class MusicSafetyGuard
{
    public MusicSafetyReport Evaluate(IEnumerable<MusicTrackEntry> tracks, bool preserveExisting)
    {
        MusicTrackEntry[] all = tracks.ToArray();
        // The byte total counts only Ready tracks, even in blocked reports.
        long bytes = all.Where(x => x.State == MusicTrackState.Ready).Sum(x => x.SizeBytes);
        // Checks run in order (preserve off, then no tracks, then any Pending, Preparing or Failed
        // track), and CanProceed is true only when all pass.
        if (!preserveExisting)
            return new MusicSafetyReport(false, 1, all.Length, bytes, "Preserve Existing đang tắt. SELVEZO khóa thao tác để bảo vệ nhạc hiện có.");
        if (all.Length == 0)
            return new MusicSafetyReport(false, 0, 0, 0, "Chưa có bài mới để thêm.");
        if (all.Any(x => x.State is MusicTrackState.Pending or MusicTrackState.Preparing or MusicTrackState.Failed))
            return new MusicSafetyReport(false, 0, all.Count(x => x.State == MusicTrackState.Ready), bytes, "Hãy xử lý thành công tất cả bài trước khi đồng bộ.");
        return new MusicSafetyReport(true, 0, all.Length, bytes, "Add-Only an toàn: SELVEZO không tạo bất kỳ thao tác xóa nào.");
    }
}
