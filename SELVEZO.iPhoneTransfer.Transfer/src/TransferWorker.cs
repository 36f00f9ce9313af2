/*
 * Copies one media item from a device into a destination folder, optionally converting it, and
 * records the import in history. ExecuteAsync picks the target name (possibly asking the user
 * through ConflictPrompt) and writes into a partial file beside it. It then checks the file's size
 * and commits by moving it to the final name. Converted items are first staged under
 * StoragePaths.Temp and passed to ConvertOrKeepAsync, which can fall back to the original file
 * when conversion fails. Live Photo items also export their motion video through the same resolve,
 * write and commit path. Two session dictionaries, filled only by Commit, let later jobs on the
 * same worker tell their own earlier outputs from other items' outputs.
 */
using System.Collections.Concurrent;
using System.IO;
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Core.Services;
using SELVEZO.iPhoneTransfer.Persistence;

namespace SELVEZO.iPhoneTransfer.Transfer;

public sealed class TransferWorker
{
    private readonly IDeviceMediaSource _source;
    private readonly IConversionService _conversion;
    private readonly IImportHistoryRepository _history;
    /// <summary>
    /// The user's "apply to all" answer, shared by every later job on this worker until
    /// ResetConflictAnswers clears it.
    /// </summary>
    private ConflictPolicy? _rememberedAnswer;
    /// <summary>
    /// Maps each committed final path to the StableId that wrote it; keys ignore case, so paths
    /// differing only in case count as the same target.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _writtenThisSession = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each owner id to its most recent committed path, overwritten on every commit. A
    /// companion uses StableId + "-motion" and so has its own entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _ownerOutputs = new(StringComparer.Ordinal);

    public TransferWorker(IDeviceMediaSource source, IConversionService conversion, IImportHistoryRepository history)
    {
        _source = source;
        _conversion = conversion;
        _history = history;
    }

    /// <summary>
    /// When this is null under the Ask policy, conflicts resolve to KeepBoth without asking.
    /// </summary>
    public IConflictPrompt? ConflictPrompt { get; set; }

    public void ResetConflictAnswers() => _rememberedAnswer = null;

    /// <summary>
    /// Moves the job through its states and updates Status and Progress as it goes. On cancellation
    /// or failure it deletes the partial file and rethrows. The staged source is deleted in the
    /// finally block on every path.
    /// </summary>
    public async Task ExecuteAsync(TransferJob job, CancellationToken ct)
    {
        var r = job.Request;
        var partial = "";
        var sourceTemp = "";
        var actualProfile = r.Profile;
        try
        {
            Directory.CreateDirectory(r.DestinationDirectory);
            job.State = TransferState.Preparing; job.Status = "Đang chuẩn bị";
            // The name follows the requested profile; KeepOriginal keeps the original file name
            // unchanged.
            var outputName = GetOutputName(r.Item.OriginalName, r.Profile);
            // One resolver and one JobConflict serve the whole job, so a single conflict answer
            // for the photo also covers its companion video and any fallback target.
            var resolver = new FilenameConflictResolver(File.Exists);
            var conflict = new JobConflict();
            // A null result means the item is skipped under the chosen policy.
            var final = await ResolveTargetAsync(resolver, Path.Combine(r.DestinationDirectory, outputName), r.ConflictPolicy, r.Item.StableId, job, conflict, ct);
            if (final is null)
            {
                var status = "Đã bỏ qua file trùng";
                // Even when the photo is skipped, its Live Photo video is still exported if this
                // session already wrote the photo into this folder and it still exists, so a rerun
                // can fill in a missing video.
                if (HasCompanion(r.Item) && OwnOutputLike(r.Item.StableId, Path.Combine(r.DestinationDirectory, outputName)) is not null)
                {
                    try { if (await ExportLivePhotoCompanionAsync(job, r, resolver, conflict, ct)) status += " • đã bổ sung video Live Photo"; }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    { job.Error += "Lỗi phần video của Live Photo: " + ex.Message + "\n"; status += " • lỗi video Live Photo"; }
                }
                job.State = TransferState.Completed; job.Status = status; job.Progress = 1;
                return;
            }
            // A leftover partial from an earlier run is removed, so it cannot pass the later
            // non-empty check as this job's output.
            partial = PartialFilePath.Create(final);
            var safeOriginal = Path.GetFileName(r.Item.OriginalName);
            // The job id in "N" format keeps staged names distinct when two jobs share an original
            // name. GetFileName drops any directory parts of the device-supplied name.
            sourceTemp = Path.Combine(StoragePaths.Temp, $"{job.Id:N}_{safeOriginal}");
            if (File.Exists(partial)) File.Delete(partial);

            if (r.Profile == ConversionProfile.KeepOriginal)
            {
                job.State = TransferState.Copying; job.Status = "Đang sao chép";
                await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true);
                // A direct copy maps bytes onto 0–0.94 of the progress bar. For example, 50 of 100
                // bytes gives 0.47; an unknown size of 0 shows 0.5.
                var progress = new Progress<long>(n => job.Progress = r.Item.FileSize > 0 ? Math.Min(0.94, n / (double)r.Item.FileSize * 0.94) : 0.5);
                await _source.CopyToAsync(r.DeviceId, r.Item, output, progress, ct);
                await output.FlushAsync(ct);
            }
            else
            {
                Directory.CreateDirectory(StoragePaths.Temp);
                job.State = TransferState.Copying; job.Status = "Đang lấy file từ iPhone";
                await using (var output = new FileStream(sourceTemp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true))
                {
                    // The staged fetch uses 0–0.45 of the progress bar and conversion uses
                    // 0.45–0.95. For example, 80 of 100 bytes gives 0.36.
                    var progress = new Progress<long>(n => job.Progress = r.Item.FileSize > 0 ? Math.Min(0.45, n / (double)r.Item.FileSize * 0.45) : 0.2);
                    await _source.CopyToAsync(r.DeviceId, r.Item, output, progress, ct);
                    await output.FlushAsync(ct);
                }
                // The staged copy is checked against the scanned size before any time is spent
                // converting it.
                EnsureCompleteSource(sourceTemp, r.Item.FileSize);
                job.State = TransferState.Converting; job.Status = "Đang chuyển đổi";
                (final, partial, var keepOriginalType) = await ConvertOrKeepAsync(job, sourceTemp, partial, final, safeOriginal, r.Item.StableId, r.Profile, resolver, conflict, ct);
                if (final is null)
                {
                    job.State = TransferState.Completed; job.Status = "Đã bỏ qua file gốc trùng"; job.Progress = 1; return;
                }
                // The history record then shows KeepOriginal, because the file was kept as is.
                if (keepOriginalType) actualProfile = ConversionProfile.KeepOriginal;
            }
            job.State = TransferState.Verifying; job.Status = "Đang hoàn tất"; ct.ThrowIfCancellationRequested();
            EnsureNonEmpty(partial, "File tạm không hợp lệ.");
            // Only direct copies are compared with the scanned size, since converted output
            // differs in size. Fallback copies are checked inside ConvertOrKeepAsync.
            if (r.Profile == ConversionProfile.KeepOriginal)
                EnsureCompleteSource(partial, r.Item.FileSize);
            // EffectivePolicy is used so that a user's Replace answer lets the move overwrite the
            // existing file.
            Commit(partial, final, EffectivePolicy(r, conflict), r.Item.StableId);
            // Capture years of 1900 or earlier are treated as unset. Failures to set the timestamp
            // are ignored.
            try { if (r.Item.CaptureTime.Year > 1900) File.SetLastWriteTime(final, r.Item.CaptureTime.LocalDateTime); } catch { }
            string? companionWarning = null;
            // A companion failure, including cancellation, becomes a warning, so the main file
            // still gets its history record.
            if (HasCompanion(r.Item))
            {
                try { await ExportLivePhotoCompanionAsync(job, r, resolver, conflict, ct); }
                catch (OperationCanceledException) { companionWarning = "Đã hủy phần video của Live Photo."; }
                catch (Exception ex) { companionWarning = "Lỗi phần video của Live Photo: " + ex.Message; }
            }
            // The history record is written only after the main file is committed and the
            // companion has been attempted.
            await _history.AddAsync(new ImportRecord(r.DeviceId, r.Item.StableId, r.Item.OriginalName, r.Item.FileSize, r.Item.CaptureTime, final, actualProfile.ToString(), DateTimeOffset.Now));
            if (companionWarning is not null) job.Error += companionWarning + "\n";
            job.OutputPath = final; job.State = TransferState.Completed;
            // A companion warning takes precedence. Otherwise a non-empty Error can only come from
            // the fallback note set in ConvertOrKeepAsync.
            job.Status = companionWarning is not null ? "Hoàn tất • Thiếu video Live Photo" : string.IsNullOrEmpty(job.Error) ? "Hoàn tất" : "Hoàn tất • Đã giữ bản gốc";
            job.Progress = 1;
        }
        catch (OperationCanceledException)
        {
            // The cancellation is rethrown so the caller also sees it.
            job.State = TransferState.Cancelled; job.Status = "Đã hủy"; SafeDelete(partial); throw;
        }
        catch (Exception ex)
        {
            // ErrorDetail keeps the full exception text, while Error is replaced by a user-facing
            // message.
            job.ErrorDetail += ex + "\n";
            job.State = TransferState.Failed; job.Status = "Có lỗi"; job.Error = FriendlyError(ex); SafeDelete(partial);
            throw;
        }
        finally { SafeDelete(sourceTemp); }
    }

    /// <summary>
    /// Two specific IOException HResult values and two exception types map to fixed messages. Any
    /// other message containing a character above 127 is shown as is; a pure-ASCII message is
    /// replaced by a generic text.
    /// </summary>
    public static string FriendlyError(Exception ex) => ex switch
    {
        IOException io when io.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027) => "Ổ đĩa đích đã đầy. Giải phóng dung lượng rồi xuất lại.",
        UnauthorizedAccessException => "Không có quyền ghi vào thư mục đích. Hãy chọn thư mục khác.",
        PathTooLongException => "Đường dẫn thư mục đích quá dài. Hãy chọn thư mục ngắn hơn.",
        _ => ex.Message.Any(c => c > 127) ? ex.Message : "Không xuất được file này (chi tiết kỹ thuật nằm trong log)."
    };

    /// <summary>
    /// Returns true once the companion is committed and false when it is skipped. It builds a
    /// stand-alone video MediaItem with size 0, so the checks below confirm only that the file is
    /// non-empty, not its size.
    /// </summary>
    private async Task<bool> ExportLivePhotoCompanionAsync(TransferJob job, TransferRequest r, FilenameConflictResolver resolver, JobConflict conflict, CancellationToken ct)
    {
        var companionName = Path.GetFileName(r.Item.CompanionName!);
        var companion = new MediaItem(r.Item.StableId + "-motion", companionName, MediaKind.Video, 0, r.Item.CaptureTime, null, null, null, null, r.Item.CompanionSourceObjectId, null, null, r.Item.SourceKind, r.Item.CloudAvailability, r.Item.SourceAssetId);
        // Unless originals are kept, the companion uses Mp4LiveMotion, which never falls back to
        // the original file.
        var companionProfile = r.Profile == ConversionProfile.KeepOriginal ? ConversionProfile.KeepOriginal : ConversionProfile.Mp4LiveMotion;
        var companionDesired = Path.Combine(r.DestinationDirectory, GetOutputName(companionName, companionProfile));
        var companionFinal = await ResolveTargetAsync(resolver, companionDesired, r.ConflictPolicy, companion.StableId, job, conflict, ct);
        if (companionFinal is null) return false;
        var companionPartial = PartialFilePath.Create(companionFinal);
        // The "_motion_" infix keeps this staged file apart from the main item's staged file for
        // the same job.
        var companionSourceTemp = Path.Combine(StoragePaths.Temp, $"{job.Id:N}_motion_{companionName}");
        try
        {
            // A stale partial is removed, so it cannot pass the non-empty check below.
            SafeDelete(companionPartial);
            if (companionProfile == ConversionProfile.KeepOriginal)
            {
                await using var companionOut = new FileStream(companionPartial, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true);
                await _source.CopyToAsync(r.DeviceId, companion, companionOut, cancellationToken: ct);
                await companionOut.FlushAsync(ct);
            }
            else
            {
                Directory.CreateDirectory(StoragePaths.Temp);
                await using (var companionOut = new FileStream(companionSourceTemp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true))
                {
                    await _source.CopyToAsync(r.DeviceId, companion, companionOut, cancellationToken: ct);
                    await companionOut.FlushAsync(ct);
                }
                EnsureNonEmpty(companionSourceTemp, "Không đọc được phần chuyển động của Live Photo.");
                (companionFinal, companionPartial, _) = await ConvertOrKeepAsync(job, companionSourceTemp, companionPartial, companionFinal, companionName, companion.StableId, companionProfile, resolver, conflict, ct);
                if (companionFinal is null) return false;
            }
            EnsureNonEmpty(companionPartial, "Video Live Photo sau chuyển đổi không hợp lệ.");
            ct.ThrowIfCancellationRequested();
            Commit(companionPartial, companionFinal, EffectivePolicy(r, conflict), companion.StableId);
            try { if (r.Item.CaptureTime.Year > 1900) File.SetLastWriteTime(companionFinal, r.Item.CaptureTime.LocalDateTime); } catch { }
            return true;
        }
        finally { SafeDelete(companionPartial); SafeDelete(companionSourceTemp); }
    }

    /// <summary>
    /// Requires a Live Photo that has both a companion object id and a companion name.
    /// </summary>
    private static bool HasCompanion(MediaItem item) => item.Kind == MediaKind.LivePhoto && !string.IsNullOrWhiteSpace(item.CompanionSourceObjectId) && !string.IsNullOrWhiteSpace(item.CompanionName);

    /// <summary>
    /// For example, "A.HEIC" with Jpeg becomes "A.jpg". Profiles not listed keep the original file
    /// name and extension.
    /// </summary>
    private static string GetOutputName(string original, ConversionProfile profile)
    {
        var stem = Path.GetFileNameWithoutExtension(original);
        return profile switch
        {
            ConversionProfile.Jpeg => stem + ".jpg",
            ConversionProfile.Png => stem + ".png",
            ConversionProfile.Mp4Compatible or ConversionProfile.Mp4Smaller or ConversionProfile.Mp4LiveMotion => stem + ".mp4",
            ConversionProfile.Mp3Compatible => stem + ".mp3",
            _ => Path.GetFileName(original)
        };
    }

    /// <summary>
    /// Returns the final path, the partial path and whether the original file was kept. On failure,
    /// Mp4LiveMotion returns with its partial deleted, and profiles other than the two MP4 and one
    /// MP3 profiles rethrow. Those three fall back to exporting the original file.
    /// </summary>
    private async Task<(string final, string partial, bool keepOriginal)> ConvertOrKeepAsync(TransferJob job, string source, string partial, string final, string original, string ownerId, ConversionProfile profile, FilenameConflictResolver resolver, JobConflict conflict, CancellationToken ct)
    {
        var progress = new Progress<double>(x => job.Progress = 0.45 + x * 0.50);
        try
        {
            await _conversion.ConvertAsync(new ConversionRequest { SourcePath = source, DestinationPath = partial, FileName = original, Profile = profile, Progress = progress }, ct);
            EnsureNonEmpty(partial, "Video sau chuyển đổi không hợp lệ.");
            return (final, partial, false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SafeDelete(partial);
            if (profile is ConversionProfile.Mp4LiveMotion) return (final, partial, false);
            if (profile is not (ConversionProfile.Mp4Compatible or ConversionProfile.Mp4Smaller or ConversionProfile.Mp3Compatible)) throw;
            // EffectivePolicy never returns Ask, so the fallback below never prompts the user
            // again.
            var policy = EffectivePolicy(job.Request, conflict);
            if (policy == ConflictPolicy.Skip)
            {
                // Under skip, the fallback keeps the converted name. If that name already exists
                // the job is skipped; otherwise the original is fetched again into the partial,
                // which the caller commits or, on failure, deletes.
                if (File.Exists(final)) return (null!, partial, false);
                job.State = TransferState.Copying; job.Status = "Đang lấy file gốc dự phòng";
                await using (var fallback = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true))
                    await _source.CopyToAsync(job.Request.DeviceId, job.Request.Item, fallback, cancellationToken: ct);
                EnsureCompleteSource(partial, job.Request.Item.FileSize);
                job.State = TransferState.Converting; job.Status = "Đang chuyển đổi";
                // This note makes ExecuteAsync report that the original was kept instead of a
                // plain completion.
                job.Error = "Chuyển đổi thất bại. Đã giữ file gốc thay vì bỏ qua item.\n";
                return (final, partial, true);
            }
            // The fallback target uses the original name and extension and goes through conflict
            // resolution again.
            var desired = Path.Combine(job.Request.DestinationDirectory, original);
            final = await ResolveTargetAsync(resolver, desired, policy, ownerId, job, conflict, ct);
            // A null final tells ExecuteAsync to finish the job as skipped.
            if (final is null) return (final!, partial, false);
            // The converted name's partial was already deleted above, so the fallback writes to a
            // fresh partial for the new name.
            partial = PartialFilePath.Create(final);
            job.State = TransferState.Copying; job.Status = "Đang xuất file gốc dự phòng";
            try
            {
                await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true))
                {
                    // Progress restarts on the 0–0.94 scale used for direct copies.
                    var copy = new Progress<long>(n => job.Progress = job.Request.Item.FileSize > 0 ? Math.Min(0.94, n / (double)job.Request.Item.FileSize * 0.94) : 0.5);
                    await _source.CopyToAsync(job.Request.DeviceId, job.Request.Item, output, copy, ct);
                    await output.FlushAsync(ct);
                }
                EnsureCompleteSource(partial, job.Request.Item.FileSize);
            }
            // The caller still holds the converted name's partial, so this one is removed here.
            catch { SafeDelete(partial); throw; }
            job.State = TransferState.Verifying; job.Status = "Đang hoàn tất";
            job.Error = "Chuyển đổi thất bại. Đã giữ file gốc thay vì bỏ qua item.\n";
            return (final, partial, true);
        }
        finally { SafeDelete(source); }
    }

    /// <summary>
    /// Under Ask, the steps run in order. A path committed by another owner this session gets a
    /// KeepBoth name without asking. A path free on disk is used directly. Otherwise the job's own
    /// decision applies, then the remembered answer, and only then a prompt. The chosen policy is
    /// stored on the job so its companion and fallback reuse it.
    /// </summary>
    private async Task<string?> ResolveTargetAsync(
        FilenameConflictResolver resolver, string desired, ConflictPolicy policy,
        string ownerId, TransferJob job, JobConflict conflict, CancellationToken ct)
    {
        if (policy == ConflictPolicy.Ask)
        {
            if (_writtenThisSession.TryGetValue(desired, out var claimerInSession) && claimerInSession != ownerId)
                return resolver.Resolve(desired, ConflictPolicy.KeepBoth); // another file's clean name wins
            if (!File.Exists(desired)) return desired;

            var decision = conflict.Decision ?? _rememberedAnswer;
            if (decision is null)
            {
                if (ConflictPrompt is null) decision = ConflictPolicy.KeepBoth;
                else
                {
                    // The previous status is restored once the user answers.
                    var prev = job.Status;
                    job.Status = "Chờ bạn chọn: file đã có trong thư mục";
                    var answer = await ConflictPrompt.AskAsync(new ConflictQuestion(
                        desired, resolver.KeepBothPath(desired), job.Request.Item.FileSize, job.Request.Item.CaptureTime), ct);
                    ct.ThrowIfCancellationRequested();
                    job.Status = prev;
                    // Any answer other than Skip or Replace is treated as KeepBoth.
                    decision = answer.Choice is ConflictPolicy.Skip or ConflictPolicy.Replace ? answer.Choice : ConflictPolicy.KeepBoth;
                    // With ApplyToAll, later jobs reuse this answer without prompting.
                    if (answer.ApplyToAll) _rememberedAnswer = decision;
                }
            }
            conflict.Decision = decision;
            policy = decision.Value;
        }
        return ResolveTarget(resolver, desired, policy, ownerId);
    }

    /// <summary>
    /// Under Ask with no stored decision, which happens when no conflict arose, the result is
    /// KeepBoth, so Commit moves without overwriting.
    /// </summary>
    private static ConflictPolicy EffectivePolicy(TransferRequest r, JobConflict conflict) =>
        r.ConflictPolicy == ConflictPolicy.Ask ? conflict.Decision ?? ConflictPolicy.KeepBoth : r.ConflictPolicy;

    /// <summary>
    /// Under Skip or Replace, an existing earlier output of this owner in the same folder with the
    /// same extension wins. Replace reuses that path, even if its name differs from desired, and
    /// Skip returns null. If another owner claimed the exact path this session, the policy drops to
    /// KeepBoth, so one item never overwrites or skips because of another item's file.
    /// </summary>
    private string? ResolveTarget(FilenameConflictResolver resolver, string desired, ConflictPolicy policy, string ownerId)
    {
        if (policy is ConflictPolicy.Skip or ConflictPolicy.Replace)
        {
            if (OwnOutputLike(ownerId, desired) is { } existingOwnOutput)
                return policy == ConflictPolicy.Replace ? existingOwnOutput : null;
            if (_writtenThisSession.TryGetValue(desired, out var claimerInSession) && claimerInSession != ownerId)
                policy = ConflictPolicy.KeepBoth; // another file claimed this exact target in this session
        }

        return resolver.Resolve(desired, policy);
    }

    /// <summary>The file this item wrote this session, if it still exists in desired's folder with desired's extension.</summary>
    private string? OwnOutputLike(string ownerId, string desired) =>
        _ownerOutputs.TryGetValue(ownerId, out var output) && File.Exists(output) && SameFolderAndExtension(output, desired) ? output : null;

    /// <summary>
    /// Both the directory and the extension are compared ignoring case.
    /// </summary>
    private static bool SameFolderAndExtension(string a, string b) =>
        string.Equals(Path.GetDirectoryName(a), Path.GetDirectoryName(b), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Path.GetExtension(a), Path.GetExtension(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The move overwrites only under Replace; otherwise File.Move throws if the final path exists.
    /// Both maps are updated only after the move succeeds.
    /// </summary>
    private void Commit(string partial, string final, ConflictPolicy policy, string ownerId)
    {
        File.Move(partial, final, policy == ConflictPolicy.Replace);
        _writtenThisSession[final] = ownerId;
        _ownerOutputs[ownerId] = final;
    }

    /// <summary>
    /// An expected size of 0 or less skips the length comparison and leaves only the non-empty
    /// check.
    /// </summary>
    private static void EnsureCompleteSource(string path, long expectedSize)
    {
        EnsureNonEmpty(path, "Không đọc được file nguồn.");
        if (expectedSize > 0 && new FileInfo(path).Length != expectedSize)
            throw new IOException("File nhận từ iPhone chưa đủ hoặc khác kích thước đã quét. Hãy làm mới và thử lại.");
    }

    private static void EnsureNonEmpty(string path, string message)
    {
        // A missing file and a zero-length file are rejected in the same way.
        if (!File.Exists(path) || new FileInfo(path).Length == 0) throw new IOException(message);
    }

    /// <summary>
    /// Errors while deleting are swallowed, so cleanup never replaces the exception being handled.
    /// </summary>
    private static void SafeDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

    /// <summary>
    /// A reference type, so a decision stored by ResolveTargetAsync is visible to every later step
    /// of the same job.
    /// </summary>
    private sealed class JobConflict { public ConflictPolicy? Decision; }
}
