/*
 * Contract for a queue of transfer jobs that can be paused, resumed and cancelled, with JobUpdated
 * reporting job changes.
 */
namespace SELVEZO.iPhoneTransfer.Core;

public interface ITransferService
{
    IReadOnlyList<TransferJob> Jobs { get; }
    event EventHandler<TransferJob> JobUpdated;
    Task<TransferJob> EnqueueAsync(TransferRequest request, CancellationToken ct = default);
    void Pause();
    void Resume();
    void Cancel(Guid jobId);
    /// <summary>
    /// The default cancels each listed job by its Id, one at a time.
    /// </summary>
    void CancelAll() { foreach (var j in Jobs) Cancel(j.Id); }
    /// <summary>
    /// The default does nothing.
    /// </summary>
    void ResetConflictAnswers() { }
}

public sealed record ConflictQuestion(
    string ExistingPath,
    string KeepBothPath,
    long IncomingSize,
    DateTimeOffset IncomingTime);

public sealed record ConflictAnswer(ConflictPolicy Choice, bool ApplyToAll);
