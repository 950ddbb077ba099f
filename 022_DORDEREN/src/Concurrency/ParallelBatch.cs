using System.Runtime.CompilerServices;

namespace DORDEREN.Concurrency;

/// <summary>
/// RAII scope that queues jobs on a <see cref="DynamicWorkerPool"/> and awaits any unfinished ones when disposed.
/// </summary>
public readonly ref partial struct ParallelBatch
{
    private readonly DynamicWorkerPool _pool;
    /// <summary>
    /// Changed only atomically through its address, so the batch must not be copied while jobs
    /// count against this field.
    /// </summary>
    private readonly long _numJobsPending;

    internal ParallelBatch(DynamicWorkerPool pool)
    {
        _numJobsPending = 0;
        _pool = pool;
    }

    private unsafe long* NumJobsPendingPointer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (long*)Unsafe.AsPointer(ref Unsafe.AsRef(in _numJobsPending));
    }

    /// <summary>Queues one batch job per element of <paramref name="payloads"/> for execution by the pool's workers.</summary>
    public void Execute<T, TTarget>(TTarget target, Span<T> payloads) where T : unmanaged, IBatchJob<T, TTarget>
        where TTarget : class
    {
        for (int i = 0; i < payloads.Length; i++)
            this.Execute<T, TTarget>(target, ref payloads[i]);
    }

    /// <summary>
    /// Queues one batch job on the payload in place: the payload must stay where it is until the
    /// batch is disposed.
    /// </summary>
    public unsafe void Execute<T, TTarget>(TTarget target, ref T payload) where T : unmanaged, IBatchJob<T, TTarget>
        where TTarget : class
    {
        _pool.ExecuteBatched(new DynamicWorkerPool.Job(target, &Run<T, TTarget>, Unsafe.AsPointer(ref payload),
            typeof(T).Name, NumJobsPendingPointer));
    }

    private static unsafe void Run<T, TTarget>(object target, void* payload) where T : unmanaged, IBatchJob<T, TTarget>
        where TTarget : class => T.Execute(Unsafe.As<TTarget>(target), ref Unsafe.AsRef<T>(payload));

    /// <summary>Queues one payload-less batch job for execution by the pool's workers.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Execute<T, TTarget>(TTarget target) where T : unmanaged, IBatchJobNoPayload<T, TTarget>
        where TTarget : class
    {
        // Payload-less jobs receive a null reference, which must never be read.
        this.Execute<T, TTarget>(target, ref Unsafe.NullRef<T>());
    }
    
    /// <summary>
    /// Marks the batch cancelled by setting the sign bit of its pending count.
    /// </summary>
    public unsafe void CancelAll()
    {
        // Only the sign bit is set, so the pending count in the low bits stays intact.
        Interlocked.Or(ref Unsafe.AsRef<long>(NumJobsPendingPointer), long.MinValue);
    }

    /// <summary>
    /// Has the pool wait for this batch's pending jobs.
    /// </summary>
    public unsafe void Dispose()
    {
        // Does not return until the pool has waited on this batch's pending count.
        _pool.AwaitBatch(NumJobsPendingPointer);
    }
}
