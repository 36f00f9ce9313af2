/*
 * Runs transfer jobs one at a time on a background pump task. EnqueueAsync records each job, puts
 * it on a concurrent queue and releases the semaphore once. The pump waits on that semaphore, then
 * on the pause gate, then hands the dequeued job to the worker. Job property changes surface
 * through JobUpdated, and Dispose cancels all jobs and stops the pump.
 */
using System.Collections.Concurrent;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Transfer;

public sealed class TransferService : ITransferService, IDisposable
{
    private readonly TransferWorker _worker;
    private readonly ConcurrentQueue<TransferJob> _queue = new();
    /// <summary>
    /// Holds every enqueued job, finished ones included, for listing; it is read and written only
    /// under lock(_jobs).
    /// </summary>
    private readonly List<TransferJob> _jobs = new();
    /// <summary>
    /// Counts queue entries: one Release per enqueue, plus one in Dispose to wake the pump.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Pause gate, open at start; while reset, the pump blocks before taking its next job.
    /// </summary>
    private readonly ManualResetEventSlim _pause = new(true);
    private readonly Task _pump;

    public TransferService(TransferWorker worker)
    {
        _worker = worker;
        _pump = Task.Run(PumpAsync);
    }

    public IReadOnlyList<TransferJob> Jobs
    {
        // Returns a copy taken under the lock, so callers can enumerate it while other threads add
        // jobs.
        get { lock (_jobs) return _jobs.ToArray(); }
    }

    public event EventHandler<TransferJob>? JobUpdated;

    public Task<TransferJob> EnqueueAsync(TransferRequest request, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var job = new TransferJob(Guid.NewGuid(), request);
        job.PropertyChanged += (_, _) => JobUpdated?.Invoke(this, job);
        // A job added while paused starts as Paused, so Resume will move it back to Queued.
        if (!_pause.IsSet) job.State = TransferState.Paused;
        lock (_jobs) _jobs.Add(job);

        _queue.Enqueue(job);
        _signal.Release();
        JobUpdated?.Invoke(this, job);
        // The returned task is already complete; the job itself runs later on the pump.
        return Task.FromResult(job);
    }

    public void Pause()
    {
        _pause.Reset();
        // Only Queued jobs become Paused; a running job keeps going until it finishes or is
        // cancelled.
        foreach (var job in Jobs.Where(x => x.State is TransferState.Queued or TransferState.Paused or TransferState.Preparing or TransferState.Copying or TransferState.Converting or TransferState.Verifying))
            if (job.State == TransferState.Queued) job.State = TransferState.Paused;
    }

    public void Resume()
    {
        foreach (var job in Jobs.Where(x => x.State == TransferState.Paused)) job.State = TransferState.Queued;
        _pause.Set();
    }

    public void ResetConflictAnswers() => _worker.ResetConflictAnswers();

    public void Cancel(Guid jobId)
    {
        TransferJob? job;
        lock (_jobs) job = _jobs.FirstOrDefault(x => x.Id == jobId);
        if (job is not null) CancelJob(job);
    }

    public void CancelAll()
    {
        foreach (var job in Jobs) CancelJob(job);
        // Opens the gate so a paused pump can drain the cancelled jobs, which it skips because
        // their tokens are cancelled.
        _pause.Set();
    }

    private static void CancelJob(TransferJob job)
    {
        // Finished jobs are left untouched. Jobs not yet started are marked Cancelled here, but a
        // running job only has its token cancelled.
        if (job.State is TransferState.Completed or TransferState.Failed or TransferState.Cancelled) return;
        job.Cancellation.Cancel();
        if (job.State is TransferState.Paused or TransferState.Queued)
        {
            job.State = TransferState.Cancelled;
            job.Status = "Đã hủy";
        }
    }

    private async Task PumpAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            try { await _signal.WaitAsync(_shutdown.Token); }
            catch (OperationCanceledException) { break; }

            _pause.Wait(_shutdown.Token);
            // A cancelled job is dropped without calling the worker; an empty dequeue just loops
            // back to wait.
            if (!_queue.TryDequeue(out var job) || job.Cancellation.IsCancellationRequested) continue;

            try
            {
                // Exceptions from the worker are swallowed so one failing job does not stop the
                // pump.
                await _worker.ExecuteAsync(job, job.Cancellation.Token);
            }
            catch (OperationCanceledException) { }
            catch { }
        }
    }

    public void Dispose()
    {
        foreach (var job in Jobs) { try { job.Cancellation.Cancel(); } catch { } }
        _shutdown.Cancel();
        // The extra release wakes a pump blocked on the semaphore so it can see shutdown and exit;
        // waiting up to 5000 ms gives it time before the primitives are disposed.
        _signal.Release();
        try { _pump.Wait(5000); } catch { }
        _shutdown.Dispose();
        _signal.Dispose();
        _pause.Dispose();
    }
}
