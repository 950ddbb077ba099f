/*
 * Runs a worker body across the calling thread and any pool workers that join through the pool's
 * dispatch board. Each DispatchWorkers overload stores its body, then DispatchCore sets the
 * contexts, opens a board ticket for the extra slots and runs slot 0 on the caller. In a finally,
 * it closes the ticket and waits, then clears the body and contexts. Joiners enter through
 * RunWorker with their slot index and keep only the first exception, which the caller rethrows
 * wrapped after all joins finish.
 */
using System.Threading;
using BepuUtilities.Memory;
using BepuUtilities;

namespace DORDEREN.Concurrency;

/// <summary>
/// An <see cref="IThreadDispatcher"/> backed by a <see cref="DynamicWorkerPool"/>. 
/// </summary>
public sealed partial class BepuWorkerDispatcher : IThreadDispatcher, IBepuDispatch, IDisposable
{
    private readonly DynamicWorkerPool _pool;
    private readonly WorkerBufferPools _workerPools;

    private unsafe delegate*<int, IThreadDispatcher, void> _fnBody;
    private Action<int>? _actionBody;
    private unsafe void* _unmanagedContext;
    private object? _managedContext;
    private Exception? _joinerException;

    public BepuWorkerDispatcher(DynamicWorkerPool pool)
    {
        _pool = pool;
        // The calling thread takes slot 0, so the thread count is one more than the pool's
        // workers.
        ThreadCount = pool.WorkerCount + 1;
        _workerPools = new WorkerBufferPools(ThreadCount, 16384);
    }

    public int ThreadCount { get; }

    public unsafe void* UnmanagedContext => _unmanagedContext;
    public object? ManagedContext => _managedContext;
    public WorkerBufferPools WorkerPools => _workerPools;

    /// <exception cref="Exception">Thrown when a joined worker's body throws.</exception>
    /// <remarks>
    /// Is synchronous. A joiner claim that loses the race against a closing dispatch's invalidation is simply a no-op.
    /// </remarks>
    public unsafe void DispatchWorkers(delegate*<int, IThreadDispatcher, void> workerBody
        , int maximumWorkerCount = int.MaxValue, void* unmanagedContext = null, object? managedContext = null)
    {
        _fnBody = workerBody;
        DispatchCore(maximumWorkerCount, unmanagedContext, managedContext);
    }

    public unsafe void DispatchWorkers(Action<int> workerBody, int maximumWorkerCount = int.MaxValue,
        void* unmanagedContext = null, object? managedContext = null)
    {
        _actionBody = workerBody;
        DispatchCore(maximumWorkerCount, unmanagedContext, managedContext);
    }

    private unsafe void DispatchCore(int maximumWorkerCount, void* unmanagedContext, object? managedContext)
    {
        // A non-positive count runs nothing but still drops the body the overload just stored.
        if (maximumWorkerCount <= 0)
        {
            _fnBody = null;
            _actionBody = null;
            return;
        }

        _unmanagedContext = unmanagedContext;
        _managedContext = managedContext;
        _joinerException = null;

        // With maximumWorkerCount 4 and ThreadCount 9 this gives 3 joiners; when Open returns null
        // because the board is full, the caller runs the body alone.
        int numJoiners = Math.Min(maximumWorkerCount, ThreadCount) - 1;
        BepuDispatchBoard.Ticket? ticket = numJoiners > 0
            ? _pool.DispatchBoard.Open(this, numJoiners)
            : null;

        try { RunBody(0); }
        finally
        {
            // Waiting comes first so no joiner reads the body or contexts after they are cleared.
            if (ticket != null) _pool.DispatchBoard.CloseAndWait(ticket);
            _fnBody = null;
            _actionBody = null;
            _unmanagedContext = null;
            _managedContext = null;
        }

        Exception? joinerException = Interlocked.Exchange(ref _joinerException, null);
        if (joinerException != null)
            throw new Exception("A joined Bepu worker body failed", joinerException);
    }

    void IBepuDispatch.RunWorker(int slotIndex)
    {
        try { RunBody(slotIndex); }
        catch (Exception ex) { Interlocked.CompareExchange(ref _joinerException, ex, null); }
    }

    public void Dispose() => _workerPools.Dispose();
}
