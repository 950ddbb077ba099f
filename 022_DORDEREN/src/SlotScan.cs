/*
 * Splits a run of slots into jobs of at most 16 consecutive slots and runs them, either inline or
 * through a ParallelBatch. Calls go in a fixed order: Begin sizes the job array, Add fills jobs
 * and posts each one as soon as it holds 16 slots, and FinishAdding posts the last partial job.
 * Once the batch has finished, the tick thread reads results through Jobs and then calls
 * CheckFailed.
 */
using System;
using System.Threading;
using Ellatix.Logging;
using DORDEREN.Concurrency;

namespace DORDEREN;

internal sealed partial class SlotScan<TSlot> where TSlot : unmanaged, IScanSlot<TSlot>
{
    private ScanJob<TSlot>[] _jobs = Array.Empty<ScanJob<TSlot>>();
    private int _jobCount;
    private bool _postJobs;
    private Exception? _failure;   // first job exception: recorded by a worker, polled and logged once by the tick thread

    public SlotScan(VehicleUpdateTask owner) => Owner = owner;

    // The task running the scan — jobs call back into it (static job method, no captured lambda). get-only: set at construction.
    public VehicleUpdateTask Owner { get; }

    public Span<ScanJob<TSlot>> Jobs => _jobs.AsSpan(0, _jobCount);

    // Begin a scan over `slotBound` slots. Allocates this scan's pinned job array.
    public unsafe void Begin(int slotBound)
    {
        // One job per 16 slots, rounded up: 40 slots ask for (40 + 15) / 16 = 3 jobs.
        PinnedBuffers.Get(ref _jobs, (slotBound + 16 - 1) / 16);
        _jobCount = 0;
        // With 16 or fewer slots there is at most one job, so it runs on the calling thread
        // instead of being handed to the batch.
        _postJobs = slotBound > 16;
    }

    // Carve `slot` into the current job (starting a new one when full) and post that job once it's full. Each job covers at most
    // 16 consecutive slots.
    public void Add(in ParallelBatch batch, in TSlot slot)
    {
        // A fresh job starts when none exists yet or the last one is full. Its Count is reset
        // because the job array is reused from scan to scan and may hold an old count.
        if (_jobCount <= 0 || _jobs[_jobCount - 1].Count >= 16)
            _jobs[_jobCount++].Count = 0;
        ref var cur = ref _jobs[_jobCount - 1];
        cur.Slots[cur.Count++] = slot;
        if (cur.Count >= 16)
            Post(in batch, ref cur);
    }

    // Flush the final partial job.
    public void FinishAdding(in ParallelBatch batch)
    {
        // A job that reached 16 slots was already posted by Add, so only a partial job is posted
        // here. When nothing was added, no job exists and nothing runs.
        if (_jobCount > 0 && _jobs[_jobCount - 1].Count < 16)
            Post(in batch, ref _jobs[_jobCount - 1]);
    }

    // A scan of a single job runs it on this thread; larger scans hand each job to the batch.
    private void Post(in ParallelBatch batch, ref ScanJob<TSlot> job)
    {
        if (_postJobs) batch.Execute<ScanJob<TSlot>, SlotScan<TSlot>>(this, ref job);
        else ScanJob<TSlot>.Execute(this, ref job);
    }

    // Records the first exception thrown by a job; later ones are dropped.
    public void RecordFailure(Exception? e) => Interlocked.CompareExchange(ref _failure, e, null);

    // Tick thread only, after the scan. Logs and clears the recorded job failure at most once. Returns true if one had been recorded
    // for THIS scan.
    public bool CheckFailed(string scanName)
    {
        if (_failure == null)
            return false;
        Log.Error($"{scanName} failed; skipping its topology changes this frame: {_failure}");
        _failure = null;
        return true;
    }
}
