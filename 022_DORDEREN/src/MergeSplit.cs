/*
 * Slot records for the parallel merge and split scans. Each slot holds the indices it tests and a
 * result field that a scan job fills in. Each routes its job to the matching evaluator on
 * VehicleUpdateTask, so SlotScan can run either kind through a static method instead of a captured
 * delegate.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using BepuPhysics;
using Ellatix.Numerics;
using static System.MathF;

namespace DORDEREN;

internal struct MergePairSlot : IScanSlot<MergePairSlot>
{
	/// <summary>
	/// Indices of the two bubbles whose merge is being decided.
	/// </summary>
	public int BubbleA, BubbleB;
	// Cached per-bubble state the predicate reads instead of live state.
	public BubbleMergePredicate.BubbleState StateA, StateB;
	// Predicate result the scan computed; the sequential apply loop reads it and acts on it. true = merge.
	public bool Merge;
	public bool CacheClearance;
	public UniverseTime ClearUntil;
	// Static job entry point: evaluates one job's pairs on the owning task.
	public static void EvaluateJob(VehicleUpdateTask task, ref ScanJob<MergePairSlot> job) => task.EvaluateMergePairs(ref job);
}

internal struct SplitScanSlot : IScanSlot<SplitScanSlot>
{
	public int BubbleIdx;
	public int ClusterLeaderIdx;
	// Split result the scan computed.
	public bool Split;
	public UniverseTime ClearUntil;
	// Static job entry point: evaluates one job's clusters on the owning task.
	public static void EvaluateJob(VehicleUpdateTask task, ref ScanJob<SplitScanSlot> job) => task.EvaluateSplitClusters(ref job);
}
