/*
 * Runs scan slots in batches as jobs: each ScanJob holds a count and an inline buffer of 16 slots,
 * and Execute hands the job to the slot type's static EvaluateJob with the scan's owner, recording
 * any exception on the scan instead of letting it escape.
 */
using System.Runtime.CompilerServices;
using DORDEREN.Concurrency;

namespace DORDEREN;

internal interface IScanSlot<TSlot> where TSlot : unmanaged, IScanSlot<TSlot>
{
    static abstract void EvaluateJob(VehicleUpdateTask task, ref ScanJob<TSlot> job);
}

internal struct ScanJob<TSlot> : IBatchJob<ScanJob<TSlot>, SlotScan<TSlot>>
    where TSlot : unmanaged, IScanSlot<TSlot>
{
    public const int SlotCount = 16;

    public int Count;

    /// <summary>
    /// InlineArray stores SlotCount copies of TSlot inside the struct itself, with no separate heap
    /// array.
    /// </summary>
    [InlineArray(SlotCount)] public struct SlotBuffer
    {
        private TSlot _element0;
    }

    public SlotBuffer Slots;

    /// <summary>The first exception of a scan's jobs is kept for the tick thread to log.</summary>
    public static void Execute(SlotScan<TSlot> scan, ref ScanJob<TSlot> job)
    {
        try { TSlot.EvaluateJob(scan.Owner, ref job); }
        catch (Exception e) { scan.RecordFailure(e); }
    }
}
