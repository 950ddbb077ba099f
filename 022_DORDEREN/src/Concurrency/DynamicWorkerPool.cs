using System;
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Diagnostics;
using Ellatix.Logging;

namespace DORDEREN.Concurrency;

/// <summary>
/// Fixed-size pool of dedicated worker threads that drain a bounded lock-free job ring and
/// the Bepu dispatch board, spinning briefly after going idle before parking.
/// </summary>
public sealed partial class DynamicWorkerPool : IDynamicWorkerPool, IDisposable
{
    /// <summary>
    /// MpmcRing rejects any capacity that is not a power of two, so custom capacities must also be
    /// powers of two.
    /// </summary>
    public const int DEFAULT_QUEUE_CAPACITY = 1024;

    /// <summary>
    /// Sign bit of a batch's pending-job counter; a negative counter marks the batch as cancelled.
    /// </summary>
    internal const long BATCH_CANCELLED_BIT = long.MinValue;

    /// <summary>
    /// Holds per-thread state; the busy-tick fields are written by the worker and read or swapped
    /// by metrics callers on other threads.
    /// </summary>
    private sealed class WorkerState
    {
        public readonly string Name;
        public Thread Thread;
        public readonly CpuProfiler Profiler;

        // Cumulative ticks this worker spent executing jobs during the current window.
        public long WindowBusyTicks;
        // Busy total of the most recently closed window.
        public long LastWindowTicks;
        // Largest window busy total observed at any flush.
        public long MaxWindowTicks;
        // 1 while a worker is running a burst of work; 0 when idle.
        public int InBurst;

        bool _profilerFrameOpen;

        public WorkerState(string name)
        {
            Name = name;
            Thread = null;
            Profiler = new CpuProfiler((ReadOnlySpan<byte>)Encoding.UTF8.GetBytes(name));
        }

        public void OnBurstStart()
        {
            Volatile.Write(ref InBurst, 1);
            if (Profiler.IsActive && !Profiler.Paused)
            {
                // Any frame still open is closed first, so BeginFrame never runs while a frame is
                // already open.
                CloseProfilerFrame();
                Profiler.BeginFrame();
                _profilerFrameOpen = true;
            }
        }

        public void OnBurstEnd()
        {
            CloseProfilerFrame();
            // InBurst is cleared only after the frame is closed, so a reader that sees 0 never
            // sees an open burst frame.
            Volatile.Write(ref InBurst, 0);
        }

        public void CloseProfilerFrame()
        {
            if (!_profilerFrameOpen)
            {
                return;
            }

            Profiler.EndFrame();
            _profilerFrameOpen = false;
        }

        /// <summary>
        /// Interlocked because BeginMetricsWindow swaps this counter out from another thread; each
        /// elapsed span lands in exactly one window.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RecordItem(long elapsedTicks) => Interlocked.Add(ref WindowBusyTicks, elapsedTicks);

        public void ResetMetrics()
        {
            Interlocked.Exchange(ref WindowBusyTicks, 0L);
            Interlocked.Exchange(ref LastWindowTicks, 0L);
            Interlocked.Exchange(ref MaxWindowTicks, 0L);
        }
    }

    readonly WorkerState[] _workers;

    readonly MpmcRing _ring;

    public int WorkerCount => _workers.Length;

    readonly SemaphoreSlim _workAvailable = new(0);
    /// <summary>
    /// Counts workers between their pre-park increment and post-wake decrement; bounds how many
    /// semaphore releases producers issue.
    /// </summary>
    int _sleepingWorkers;
    volatile bool _shutdown;

    public string Name { get; }

    /// <summary>
    /// How long a worker spins before parking on the semaphore, measured in Stopwatch ticks.
    /// Defaults to ~1ms. Stored in native time to avoid a per-check float division. The setter
    /// takes seconds.
    /// </summary>
    long _parkTimeoutTimestampTicks = Stopwatch.Frequency / 1000;

    /// <summary>
    /// The ring, worker array and dispatch board exist before any thread starts, because WorkerLoop
    /// reads all three immediately. A non-power-of-two capacity throws before any thread is
    /// created.
    /// </summary>
    public DynamicWorkerPool(int workerCount, string name, int queueCapacity = DEFAULT_QUEUE_CAPACITY)
    {
        Name = name;
        DispatchBoard = new BepuDispatchBoard(this);
        _ring = new MpmcRing(queueCapacity);
        _workers = new WorkerState[workerCount];

        for (var i = 0; i < workerCount; i++)
        {
            var worker = new WorkerState($"{name}{i}");
            _workers[i] = worker;
            // The lambda captures this iteration's worker, not the loop index.
            worker.Thread = new Thread(() => WorkerLoop(worker))
            {
                Name = worker.Name,
                IsBackground = true,
                Priority = ThreadPriority.Highest,
            };
            worker.Thread.Start();
        }
    }

    public ParallelBatch ParallelBatch() => new(this);

    /// <summary>
    /// Dispatch board for Bepu's codependent threading.
    /// </summary>
    public BepuDispatchBoard DispatchBoard { get; }

    /// <summary>
    /// Signals up to <paramref name="maxWorkers"/> parked workers so board dispatches reach idle
    /// capacity without a busy-poll tax. Over-signaling is bounded by releasing only the count of
    /// observed sleepers, and a release racing a worker entering its park window is absorbed by the
    /// worker's active re-check.
    /// </summary>
    internal void WakeWorkers(int maxWorkers)
    {
        var sleeping = Math.Min(Volatile.Read(ref _sleepingWorkers), maxWorkers);
        if (sleeping > 0)
        {
            _workAvailable.Release(sleeping);
        }
    }

    /// <summary>
    /// Called from ParallelBatch. Counts the item against its batch and enqueues it; when the ring
    /// is full the item runs inline on the calling thread.
    /// </summary>
    internal unsafe void ExecuteBatched(in Job item)
    {
        // Points at the batch's shared pending counter, which must stay valid until AwaitBatch for
        // that batch returns.
        ref var pendingCounter = ref Unsafe.AsRef<long>((void*)item.NumBatchJobsPending);

        // An aborted batch cannot admit new work: late Post calls return without leaking a counter
        // reservation.
        if (Volatile.Read(ref pendingCounter) < 0)
        {
            return;
        }

        // Reserved before enqueue so a waiting AwaitBatch cannot see zero while this item is
        // queued; Execute releases the reservation on either path.
        Interlocked.Increment(ref pendingCounter);

        var queued = _ring.TryEnqueue(in item);

        if (!queued)
        {
            // Ring full: runs inline, and Execute's decrement balances the increment above.
            Execute(in item,worker:null);
            return;
        }

        // Parked-worker fast path: only the not-yet-spinning case matters. Workers already in their
        // spin-poll window will see the new slot via TryDequeue without needing a semaphore release;
        // workers parking concurrently re-check the ring inside their park window and self-suppress.
        if (Volatile.Read(ref _sleepingWorkers) > 0)
        {
            _workAvailable.Release();
        }
    }

    /// <summary>
    /// Busy-waits until all pending work in the batch finishes, executing queued jobs meanwhile.
    /// </summary>
    internal unsafe void AwaitBatch(long* numJobsPending)
    {
        // The waiting thread runs any queued job, including jobs of other batches, not just its
        // own.
        var wait = new SpinWait();

        // The batch is done when all jobs have completed.
        // The sign bit is the cancellation bit and ignored here: an aborted batch still waits for
        // its per-job accounting to drain to zero.
        while ((Volatile.Read(ref Unsafe.AsRef<long>(numJobsPending)) & long.MaxValue) != 0L)
        {
            if (_ring.TryDequeue(out var item))
            {
                // Do the work on behalf of the other threads
                Execute(in item,worker:null); wait.Reset();
            }
            else
            {
                // A threshold of -1 disables Sleep(1), so the waiter never gives up a whole
                // millisecond.
                wait.SpinOnce(sleep1Threshold: -1);
            }
        }
    }

    public void Dispose()
    {
        // Set before releasing so every woken worker sees the flag and leaves its loop.
        _shutdown = true;
        // One permit per worker covers every thread that could be parked; a spare permit is
        // harmless.
        _workAvailable.Release(_workers.Length + 1);
        // Joined before the semaphore is disposed because workers may still be waiting on it.
        foreach (var w in _workers) w.Thread.Join();
        _workAvailable.Dispose();
    }

    /// <summary>
    /// Sets how long idle workers spin (yield / sleep-0) after going idle before parking on the semaphore.
    /// </summary>
    public void SetParkTimeout(double seconds) =>
        Volatile.Write(ref _parkTimeoutTimestampTicks, (long)(seconds * Stopwatch.Frequency));

    void WorkerLoop(WorkerState worker)
    {
        var spinner = new SpinWait();
        // Starting at 0 makes a worker that has never run work treat the timeout as elapsed once
        // spinning reaches the yield stage.
        long lastActiveTimestamp = 0;

        while (!_shutdown)
        {
            // Bepu's board is drained first.
            if (DispatchBoard.TryClaim(out var board, out var boardWorkerIndex, out var boardTicket))
            {
                var shardStartTimestamp = Stopwatch.GetTimestamp();
                worker.OnBurstStart();
                board.RunWorker(boardWorkerIndex);
                worker.OnBurstEnd();
                worker.RecordItem(Stopwatch.GetTimestamp() - shardStartTimestamp);

                // The join completes only after this worker's share has run and been timed.
                DispatchBoard.CompleteJoin(boardTicket);
                lastActiveTimestamp = Stopwatch.GetTimestamp();
                spinner.Reset();

                // Returning to the top gives the board priority over ring jobs on every pass.
                continue;
            }

            if (_ring.TryDequeue(out var item))
            {
                worker.OnBurstStart();

                // The ring is drained to empty before the board is checked again; the whole drain
                // is one profiler frame.
                do { Execute(in item , worker); }
                while (_ring.TryDequeue(out item));

                worker.OnBurstEnd();

                lastActiveTimestamp = Stopwatch.GetTimestamp();
                spinner.Reset();
            }
            else if (!spinner.NextSpinWillYield)
            {
                spinner.SpinOnce();
            }
            else
            {
                // Out of work: keep yielding until the park timeout elapses, then park.
                if (Stopwatch.GetTimestamp() - lastActiveTimestamp < Volatile.Read(ref _parkTimeoutTimestampTicks))
                {
                    // With the default the spin phase lasts Stopwatch.Frequency / 1000 ticks, e.g.
                    // 10,000 ticks on a 10 MHz clock.
                    spinner.SpinOnce(sleep1Threshold: -1);
                }
                else
                {
                    // Incremented before the recheck: a producer enqueuing after the recheck sees
                    // a sleeper and releases, and one enqueuing before it is caught by the
                    // recheck.
                    Interlocked.Increment(ref _sleepingWorkers);
                    // Recheck before parking: a missed release here would strand the worker until
                    // the next wake signal.
                    if (!_ring.IsEmpty || DispatchBoard.HasOpenDispatches || _shutdown)
                    {
                        Interlocked.Decrement(ref _sleepingWorkers);
                        spinner.Reset();
                        continue;
                    }

                    // A leftover permit can wake the worker with nothing to do; the loop simply
                    // spins and parks again.
                    _workAvailable.Wait();
                    Interlocked.Decrement(ref _sleepingWorkers);
                    spinner.Reset();
                }
            }
        }

        // A still-open profiler frame is closed here; a no-op whenever the loop exited at an idle point.
        worker.CloseProfilerFrame();
    }

    internal readonly unsafe partial struct Job
    {
        internal readonly object Target;
        /// <summary>
        /// Static function pointer called with Target and Data; Data must outlive the job.
        /// </summary>
        internal readonly delegate*<object, void*, void> Fn;
        internal readonly void* Data;
        internal readonly long* NumBatchJobsPending;

        public string Name { get; }

        internal Job(object target, delegate*<object, void*, void> fn, void* data, string name, long* numBatchJobsPending)
        {
            Target = target;
            Fn = fn;
            Data = data;
            Name = name;
            NumBatchJobsPending = numBatchJobsPending;
        }

        internal void Invoke() => Fn(Target, Data);
    }

    /// <summary>
    /// Always decrements the batch counter, even when the job is skipped or throws, so AwaitBatch
    /// can finish. Exceptions are logged, not rethrown. A null worker means no busy time is
    /// recorded.
    /// </summary>
    void Execute(in Job item, WorkerState? worker)
    {
        long start = Stopwatch.GetTimestamp();

        try
        {
            // batch counter is marked as negative if the batch is aborted in flight;
            // jobs of an aborted batch are skipped but still accounted for
            unsafe
            {
                if (Volatile.Read(ref Unsafe.AsRef<long>(item.NumBatchJobsPending)) >= 0L)
                {
                    item.Invoke();
                }
            }
        }
        catch (Exception ex)
        {
            DefaultCategory.Log.Error($"Unhandled exception in {Name} job ({item.Name}): {ex}");
        }
        finally
        {
            worker?.RecordItem(Stopwatch.GetTimestamp() - start);

            unsafe
            {
                // On a cancelled counter the decrement lowers only the count bits: long.MinValue +
                // 3 reaches long.MinValue after three jobs, which AwaitBatch masks to 0.
                Interlocked.Decrement(ref Unsafe.AsRef<long>(item.NumBatchJobsPending));
            }
        }
    }

    public void ResetMetrics()
    {
        foreach (var w in _workers) w.ResetMetrics();
    }

    public WorkerMetrics GetWorkerMetrics(int workerIdx)
    {
        var worker = _workers[workerIdx];
        // 25,000 ticks at a 10 MHz clock gives 2.5 ms. IsSleeping is true whenever no burst runs,
        // including while spinning.
        return new WorkerMetrics
        {
            LastWindowMillis = Interlocked.Read(ref worker.LastWindowTicks) * 1000.0 / Stopwatch.Frequency,
            MaxWindowMillis = Interlocked.Read(ref worker.MaxWindowTicks) * 1000.0 / Stopwatch.Frequency,
            IsSleeping = worker.InBurst == 0,
        };
    }

    public void BeginMetricsWindow()
    {
        foreach (var w in _workers)
        {
            // The swap moves the accumulated ticks atomically, so a concurrent RecordItem counts
            // toward either the old or the new window.
            var accumulated = Interlocked.Exchange(ref w.WindowBusyTicks, 0L);
            Interlocked.Exchange(ref w.LastWindowTicks, accumulated);
            if (accumulated > Interlocked.Read(ref w.MaxWindowTicks))
                Interlocked.Exchange(ref w.MaxWindowTicks, accumulated);
        }
    }

    // Dev-menu profiler API
    public string GetWorkerName(int workerIdx) => _workers[workerIdx].Name;
    public CpuProfiler GetWorkerProfiler(int workerIdx) => _workers[workerIdx].Profiler;

    // Flip all profilers on/off.
    public void SetProfilersActive(bool active)
    {
        foreach (var w in _workers) w.Profiler.IsActive = active;
    }
}

/// <summary>
/// Lock-free bounded MPMC queue (Vyukov design) used as the worker pool's job queue.
/// Per-slot Sequence doubles as publish flag and lap counter, so producers and consumers
/// contending for the same slot can tell whether it is ready for them.
/// </summary>
internal sealed class MpmcRing
{
    // Padded to 128 bytes so each position sits apart from neighbouring data, avoiding false sharing.
    [StructLayout(LayoutKind.Explicit, Size = 128)]
    struct PaddedLong
    {
        /// <summary>
        /// The value sits 64 bytes from each edge of the 128-byte struct, so neither position
        /// shares a cache line with nearby data.
        /// </summary>
        [FieldOffset(64)] public long Value;
    }

    readonly Slot[] _slots;
    readonly int _slotIndexMask;
    PaddedLong _enqueuePos;
    PaddedLong _dequeuePos;

    public MpmcRing(int capacity)
    {
        if (!int.IsPow2(capacity))
        {
            throw new System.ArgumentException($"Ring capacity must be a power of two, got {capacity}");
        }

        _slots = new Slot[capacity];
        _slotIndexMask = capacity - 1;

        for (var i = 0; i < capacity; i++)
        {
            // Sequence equal to i marks slot i as free for the enqueue at position i.
            _slots[i].Sequence = i;
        }
    }

    public bool IsEmpty
    {
        // A snapshot of two separate reads; it can be stale by the time the caller acts on it.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Volatile.Read(in _dequeuePos.Value) >= Volatile.Read(in _enqueuePos.Value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryEnqueue(in DynamicWorkerPool.Job item)
    {
        while (true)
        {
            var pos = Volatile.Read(in _enqueuePos.Value);
            ref var slot = ref _slots[pos & _slotIndexMask];
            // diff 0: slot free for this lap; below 0: slot still holds an item from the previous
            // lap (full); above 0: another producer took pos, so reload.
            var diff = Volatile.Read(in slot.Sequence) - pos;

            if (diff == 0)
            {
                if (Interlocked.CompareExchange(ref _enqueuePos.Value, pos + 1, pos) == pos)
                {
                    slot.Item = item;
                    // Written after Item so consumers never read a half-written job.
                    Volatile.Write(ref slot.Sequence, pos + 1);
                    return true;
                }
            }
            else if (diff < 0)
            {
                // Full: the caller must handle the item itself.
                return false;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryDequeue(out DynamicWorkerPool.Job item)
    {
        while (true)
        {
            var pos = Volatile.Read(in _dequeuePos.Value);
            ref var slot = ref _slots[pos & _slotIndexMask];
            // diff below 0 also covers a slot claimed by a producer that has not published yet, so
            // this can report empty while an enqueue is in flight.
            var diff = Volatile.Read(in slot.Sequence) - (pos + 1);

            if (diff == 0)
            {
                if (Interlocked.CompareExchange(ref _dequeuePos.Value, pos + 1, pos) == pos)
                {
                    item = slot.Item;
                    // Clears the Target reference so the slot does not keep it alive.
                    slot.Item = default;
                    // Capacity 4: slot 1 starts at 1, becomes 2 on enqueue, becomes 5 on dequeue,
                    // matching the enqueue at position 5.
                    Volatile.Write(ref slot.Sequence, pos + _slots.Length);
                    return true;
                }
            }
            else if (diff < 0)
            {
                item = default;
                return false;
            }
        }
    }

    struct Slot
    {
        public long Sequence;
        public DynamicWorkerPool.Job Item;
    }
}

public static class PinnedBuffers
{
    /// <summary>
    /// buffer must be non-null. A reallocated buffer is new and zeroed; a reused one keeps its old
    /// contents beyond any write.
    /// </summary>
    public static Span<T> Get<T>(ref T[] buffer, int count) where T : unmanaged
    {
        // Length 1024 with count 200 reallocates, since 200 < 256, to length 256. Count 0 yields
        // an empty array.
        if (buffer.Length < count || count < buffer.Length / 4)
        {
            // Reallocate when too small or far oversized, rounding up to a power of two
            buffer = GC.AllocateArray<T>(
                (int)BitOperations.RoundUpToPowerOf2((uint)count),
                pinned: true);
        }

        return buffer.AsSpan(0, count);
    }
}
