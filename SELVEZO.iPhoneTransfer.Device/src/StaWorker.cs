/*
 * Runs delegates one at a time on a single background STA thread fed by a blocking queue.
 * InvokeAsync wraps each delegate and a TaskCompletionSource in a work item, and Run executes the
 * items in order. An item leaves the queued state only once, by compare-exchange, so only one of
 * cancellation, abandonment or execution settles its task.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Runs COM-affine Windows Shell tasks on one dedicated STA thread.
/// </summary>
internal sealed class StaWorker : IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<IWorkItem> _queue = new();
    private bool _disposed;

    public StaWorker(string name)
    {
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = name
        };
        // The apartment state must be set before Start, because a running thread cannot change it.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public Task<T> InvokeAsync<T>(Func<T> action, CancellationToken ct = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(StaWorker));
        // Continuations run asynchronously, so awaiting code does not resume on the STA thread and
        // hold it up when a result is set.
        var completionSource = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (ct.IsCancellationRequested)
        {
            completionSource.TrySetCanceled(ct);
            return completionSource.Task;
        }

        var workItem = new WorkItem<T>(action, completionSource, ct);
        try
        {
            // Add throws OperationCanceledException if ct fires during the add. It throws
            // InvalidOperationException once CompleteAdding has run, for example when Dispose
            // lands after the check above.
            _queue.Add(workItem, ct);
        }
        catch (OperationCanceledException)
        {
            workItem.CancelIfQueued();
        }
        catch (InvalidOperationException ex)
        {
            workItem.Abandon(ex);
        }
        return completionSource.Task;
    }

    private void Run()
    {
        // Blocks while the queue is empty, and ends once CompleteAdding has run and every queued
        // item has been consumed.
        foreach (var item in _queue.GetConsumingEnumerable()) item.Execute();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // A join from the worker thread itself would never return. The queue is therefore disposed
        // only when the call comes from another thread and the worker ends within two seconds.
        _queue.CompleteAdding();
        // Avoid racing COM finalizers while the STA thread is still draining
        // its queue. A stuck driver call must not make process exit hang.
        if (Thread.CurrentThread != _thread && _thread.Join(TimeSpan.FromSeconds(2)))
            _queue.Dispose();
    }

    private sealed class WorkItem<T> : IWorkItem
    {
        private const int Queued = 0, Running = 1, Finished = 2;
        private readonly Func<T> _action;
        private readonly TaskCompletionSource<T> _tcs;
        private readonly CancellationToken _ct;
        private readonly CancellationTokenRegistration _registration;
        private int _state;

        public WorkItem(Func<T> action, TaskCompletionSource<T> tcs, CancellationToken ct)
        {
            _action = action;
            _tcs = tcs;
            _ct = ct;
            // If ct is cancelled while the item is still queued, the task is settled as canceled
            // without waiting for the thread.
            _registration = ct.Register(state => ((WorkItem<T>)state!).CancelIfQueued(), this);
        }

        public void CancelIfQueued()
        {
            if (Interlocked.CompareExchange(ref _state, Finished, Queued) == Queued)
                _tcs.TrySetCanceled(_ct);
        }

        public void Abandon(Exception ex)
        {
            if (Interlocked.CompareExchange(ref _state, Finished, Queued) != Queued)
                return;
            _registration.Dispose();
            _tcs.TrySetException(ex);
        }

        public void Execute()
        {
            // Skips items that were already canceled or abandoned. Once the state is Running,
            // CancelIfQueued and Abandon do nothing.
            if (Interlocked.CompareExchange(ref _state, Running, Queued) != Queued)
                return;
            _registration.Dispose();
            if (_ct.IsCancellationRequested)
            {
                _tcs.TrySetCanceled(_ct);
                return;
            }
            // An OperationCanceledException counts as cancellation only when this item's token has
            // fired. Otherwise it faults the task like any other exception.
            try { _tcs.TrySetResult(_action()); }
            catch (OperationCanceledException) when (_ct.IsCancellationRequested)
            { _tcs.TrySetCanceled(_ct); }
            catch (Exception ex) { _tcs.TrySetException(ex); }
        }
    }

    private interface IWorkItem { void Execute(); }
}
