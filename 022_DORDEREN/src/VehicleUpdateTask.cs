/*
 * Steps vehicles grouped into physics bubbles that share one parent body, reusing bubble objects
 * through a capped pool. PrepareFrame must come before Run: it hands over the orphans and the step
 * and sets _isRunning, which Run clears on exit, even when a step throws. Merge decisions between
 * bubble pairs are cached as clearance windows that stay valid only while the window reaches the
 * next step time, both topology versions are unchanged and both coasting orbits are the same
 * objects. EvaluateMergePairs and EvaluateSplitClusters work over slot arrays handed in by scan
 * jobs and write each decision back into its slot.
 */
using System.Runtime.InteropServices;
using Ellatix.Concurrency.Jobs;
using DORDEREN.Concurrency;
using Microsoft.Extensions.Logging;

namespace DORDEREN;

/*
    Per simulation frame, the vehicle update task:
    1) Returns empty bubbles to the pool.
    2) Intake: newly orphaned vehicles join a compatible bubble on the same parent, or a new bubble.
    3) Merges bubbles.
    4) Prepares every bubble, then steps all bubbles in parallel.
    5) Splits bubbles and publishes their results.
*/

public sealed partial class VehicleUpdateTask : IJob
{
	private SimStep _simStep;
	/// <summary>
	/// Set by PrepareFrame and cleared in Run's finally block; while it is true, SyncWindowBubbles
	/// throws.
	/// </summary>
	private volatile bool _isRunning;

	private readonly SlotScan<MergePairSlot> _mergeScan;
	private readonly SlotScan<SplitScanSlot> _splitScan;

	private const double SPLIT_HYSTERESIS_FACTOR = 2.0;

	private readonly List<PhysicsBubble> _bubbles = [];

	/// <summary>
	/// At most 32 bubbles are pooled; further returned bubbles are not kept.
	/// </summary>
	private const int MAX_POOLED_BUBBLES = 32;
	private readonly Stack<PhysicsBubble> _bubblePool = new();

	// Orphaned vehicles handed over for this frame's intake.
	private readonly List<VehicleUpdateState> _orphans = [];

	// Constraint-sim pool shared by every bubble this task creates.
	private readonly ConstraintSimPool _simPool = new();

	// Cached merge-clearance windows per bubble pair, keyed in BubbleId order.
	private readonly Dictionary<(PhysicsBubble Bubble, PhysicsBubble OtherBubble), BubblePairClearance> _pairClearances = [];
	private readonly List<(PhysicsBubble Bubble, PhysicsBubble OtherBubble)> _pairClearanceScratch = [];
	private int[] _splitLeaderScratch = [];

	private readonly List<VehicleUpdateState> _splitMemberScratch = [];

	private readonly List<(int LeaderIdx, int ClusterBegin, int ClusterEnd, UniverseTime ResultOrigin)> _splitRangeScratch = [];

	public VehicleUpdateTask()
	{
		_mergeScan = new SlotScan<MergePairSlot>(this);
		_splitScan = new SlotScan<SplitScanSlot>(this);
	}

	public ReadOnlySpan<PhysicsBubble> SyncWindowBubbles
	{
		get
		{
			if (_isRunning)
				throw new InvalidOperationException("The bubble list may only be retrieved while the vehicle update task is idle.");

			// The span aliases the live list, so it is valid only until the list next changes,
			// such as during the next Run.
			return CollectionsMarshal.AsSpan(_bubbles);
		}
	}

	public PhysicsBubble RentBubble(IParentBody parent, UniverseTime time)
	{
		// A pooled bubble is reinitialized for the new parent and time; a new one is built on the
		// shared sim pool only when the pool is empty.
		if (_bubblePool.TryPop(out PhysicsBubble pooled))
		{
			pooled.InitializeFromPool(parent, time);
			return pooled;
		}

		return new PhysicsBubble(_simPool, parent, time);
	}

	public void ReturnBubble(PhysicsBubble bubble)
	{
		// A bubble that fails to reset is not pooled.
		if (!bubble.TryResetForPool())
			return;

		if (_bubblePool.Count < MAX_POOLED_BUBBLES)
			_bubblePool.Push(bubble);
	}

	public void PrepareFrame(ReadOnlySpan<VehicleUpdateState> orphans, SimStep simStep)
	{
		_orphans.Clear();
		_orphans.AddRange(orphans);
		_simStep = simStep;
		_isRunning = true;
	}

	public void RemoveEligibleVehicles()
	{
		foreach (PhysicsBubble bubble in _bubbles)
		{
			// Only bubbles with ready results drop vehicles.
			if (bubble.IsResultsReady)
				bubble.RemoveEligibleVehicles();
		}
	}

	private void TrimBubbles()
	{
		// Iterates backward so RemoveAt does not shift entries that are still to be visited.
		for (int i = _bubbles.Count - 1; i >= 0; i--)
		{
			PhysicsBubble bubble = _bubbles[i];
			if (bubble.NumVehicles > 0)
				continue;

			ReturnBubble(bubble);
			_bubbles.RemoveAt(i);
		}
	}

	public void DestroyAllBubbles()
	{
		foreach (PhysicsBubble bubble in _bubbles)
			ReturnBubble(bubble);

		_bubbles.Clear();
	}

	public void ApplyResultsToMainThread()
	{
		// Parallel per-bubble apply comes first; failures are then rethrown before synchronized
		// results and render events reach the vehicles, one bubble at a time.
		using (ParallelBatch batch = JobSystems.VehicleWorkerPool.ParallelBatch())
		{
			foreach (PhysicsBubble bubble in _bubbles)
			{
				if (bubble.IsResultsReady)
					batch.Execute<BubbleApplyResultsJob, PhysicsBubble>(bubble);
			}
		}

		foreach (PhysicsBubble bubble in _bubbles)
		{
			if (bubble.IsResultsReady)
				bubble.RethrowApplyFailure();
		}

		foreach (PhysicsBubble bubble in _bubbles)
		{
			if (bubble.IsResultsReady)
				bubble.ApplySynchronizedResultsToVehicles();
		}

		foreach (PhysicsBubble bubble in _bubbles)
		{
			if (bubble.IsResultsReady)
				bubble.ApplyRenderEventsToVehicles();
		}
	}

	public void Run()
	{
		// Paired with EndVehicleUpdate in finally, so the update bracket closes even when a step
		// throws.
		ConstraintSim.BeginVehicleUpdate();
		try
		{
			DynamicWorkerPool pool = JobSystems.VehicleWorkerPool;
			pool.BeginMetricsWindow();

			// Trimming first returns empty bubbles to the pool before intake can rent them again.
			TrimBubbles();
			IntakeOrphans();
			MergeBubbles();

			// Every bubble is prepared serially before any parallel step starts.
			foreach (PhysicsBubble bubble in _bubbles)
				bubble.Prepare(_simStep);

			using (ParallelBatch batch = pool.ParallelBatch())
			{
				foreach (PhysicsBubble bubble in _bubbles)
					batch.Execute<BubbleStepJob, PhysicsBubble>(bubble);
			}

			// Splits run after the step batch and results are published after the splits, so
			// published results come from the post-split bubbles.
			SplitBubbles();

			foreach (PhysicsBubble bubble in _bubbles)
				bubble.PublishResults();
		}
		finally
		{
			ConstraintSim.EndVehicleUpdate();
			_isRunning = false;
		}
	}

	private void IntakeOrphans()
	{
		foreach (VehicleUpdateState orphan in _orphans)
		{
			// Each orphan is tested only against non-empty bubbles on the same parent object; the
			// first that passes the merge predicate up to the next step time hosts it.
			IParentBody parent = orphan.Origin.Parent;
			BubbleMergePredicate.BubbleState soloState = PhysicsBubble.ComputeSoloMergeState(orphan, parent, out Orbit soloOrbit);

			PhysicsBubble host = null;
			foreach (PhysicsBubble bubble in _bubbles)
			{
				if (bubble.NumVehicles <= 0 || !ReferenceEquals(bubble.Parent, parent))
					continue;

				BubbleMergePredicate.BubbleState bubbleState = bubble.ComputeMergeState();
				if (BubbleMergePredicate.ShouldMergeBy(_simStep.NextTime, parent.Mu, in soloState, in bubbleState, soloOrbit, bubble.FindRailsCoastingOrbit(), _simStep.PreviousTime, out _, out _))
				{
					host = bubble;
					break;
				}
			}

			// With no match, a new bubble starting at the previous step time is rented, seeded
			// from the orphan and listed at once, so later orphans in the same intake can join it.
			if (host is null)
			{
				host = RentBubble(parent, _simStep.PreviousTime);
				host.InitializeIntakeFrom(orphan);
				_bubbles.Add(host);
			}
			else
			{
				// Joining an existing bubble rebases the orphan onto that bubble's origin.
				orphan.UpdateKinematicOrigin(host.Origin);
			}

			host.AddVehicle(orphan);
		}

		_orphans.Clear();
	}

	/// <summary>
	/// Returns the exclusive end of the run of consecutive bubbles sharing the parent at spanStart;
	/// parents A, A, B from index 0 give 2. Only adjacent entries count, so the list must be
	/// ordered by parent.
	/// </summary>
	private int FindParentSpanEnd(int spanStart)
	{
		IParentBody parent = _bubbles[spanStart].Parent;
		int end = spanStart + 1;
		while (end < _bubbles.Count && ReferenceEquals(_bubbles[end].Parent, parent))
			end++;

		return end;
	}

	/// <summary>
	/// Orders the pair by BubbleId so (a, b) and (b, a) map to one cache key; with equal ids, a
	/// stays first.
	/// </summary>
	private static (PhysicsBubble, PhysicsBubble) ClearanceKey(PhysicsBubble a, PhysicsBubble b) =>
		a.BubbleId <= b.BubbleId ? (a, b) : (b, a);

	private void StorePairClearance(PhysicsBubble a, PhysicsBubble b, UniverseTime clearUntil)
	{
		(PhysicsBubble first, PhysicsBubble second) = ClearanceKey(a, b);
		// Records both topology versions and coasting orbits at store time; HasValidClearance
		// compares against them later.
		_pairClearances[(first, second)] = new BubblePairClearance
		{
			ClearUntil = clearUntil,
			VersionA = first.TopologyVersion,
			VersionB = second.TopologyVersion,
			OrbitA = first.FindRailsCoastingOrbit(),
			OrbitB = second.FindRailsCoastingOrbit(),
		};
	}

	private bool HasValidClearance(PhysicsBubble bubbleA, PhysicsBubble bubbleB, Orbit orbitA, Orbit orbitB)
	{
		// Swaps bubbles and orbits together so the lookup matches ClearanceKey's order.
		if (bubbleA.BubbleId > bubbleB.BubbleId)
		{
			(bubbleA, bubbleB) = (bubbleB, bubbleA);
			(orbitA, orbitB) = (orbitB, orbitA);
		}

		if (!_pairClearances.TryGetValue((bubbleA, bubbleB), out BubblePairClearance clearance))
			return false;

		// Valid only if the window reaches the next step time, neither topology version moved and
		// both coasting orbits are the same objects; a ClearUntil before NextTime fails.
		if (clearance.ClearUntil >= _simStep.NextTime
			&& clearance.VersionA == bubbleA.TopologyVersion
			&& clearance.VersionB == bubbleB.TopologyVersion
			&& ReferenceEquals(clearance.OrbitA, orbitA)
			&& ReferenceEquals(clearance.OrbitB, orbitB))
			return true;

		// A stale entry is dropped as soon as it is found.
		_pairClearances.Remove((bubbleA, bubbleB));
		return false;
	}

	internal void EvaluateMergePairs(ref ScanJob<MergePairSlot> job)
	{
		for (int i = 0; i < job.Count; i++)
		{
			ref MergePairSlot slot = ref job.Slots[i];
			PhysicsBubble bubbleA = _bubbles[slot.BubbleA];
			PhysicsBubble bubbleB = _bubbles[slot.BubbleB];
			// Judged over this step, from PreviousTime to NextTime; the clearance window and the
			// cache flag go back into the slot.
			slot.Merge = BubbleMergePredicate.ShouldMergeBy(_simStep.NextTime, bubbleA.Parent.Mu, in slot.StateA, in slot.StateB,
				bubbleA.FindRailsCoastingOrbit(), bubbleB.FindRailsCoastingOrbit(), _simStep.PreviousTime, out slot.ClearUntil, out slot.CacheClearance);
		}
	}

	internal void EvaluateSplitClusters(ref ScanJob<SplitScanSlot> job)
	{
		// Split checks look one step further ahead than merge checks: from NextTime to NextTime
		// plus DeltaTime.
		UniverseTime horizon = _simStep.NextTime + _simStep.DeltaTime;
		for (int i = 0; i < job.Count; i++)
		{
			ref SplitScanSlot slot = ref job.Slots[i];
			PhysicsBubble bubble = _bubbles[slot.BubbleIdx];
			BubbleMergePredicate.BubbleState clusterState = bubble.ComputeClusterMergeState(slot.ClusterLeaderIdx, out Orbit clusterOrbit);
			BubbleMergePredicate.BubbleState remainderState = bubble.ComputeRemainderMergeState(slot.ClusterLeaderIdx, out Orbit remainderOrbit);
			// A cluster splits off when it would not merge back with the rest of its bubble over
			// that window.
			slot.Split = !BubbleMergePredicate.ShouldMergeBy(horizon, bubble.Parent.Mu, in clusterState, in remainderState,
				clusterOrbit, remainderOrbit, _simStep.NextTime, out slot.ClearUntil, out _);
		}
	}

	private void PruneStaleClearances()
	{
		if (_pairClearances.Count == 0)
			return;

		_pairClearanceScratch.Clear();
		foreach (KeyValuePair<(PhysicsBubble Bubble, PhysicsBubble OtherBubble), BubblePairClearance> entry in _pairClearances)
		{
			(PhysicsBubble Bubble, PhysicsBubble OtherBubble) key = entry.Key;
			BubblePairClearance clearance = entry.Value;
			// An entry is stale when its window ends before the next step or either topology
			// version moved; orbit identity is checked only on lookup.
			if (clearance.ClearUntil < _simStep.NextTime
				|| key.Bubble.TopologyVersion != clearance.VersionA
				|| key.OtherBubble.TopologyVersion != clearance.VersionB)
				_pairClearanceScratch.Add(key);
		}

		foreach ((PhysicsBubble Bubble, PhysicsBubble OtherBubble) key in _pairClearanceScratch)
			_pairClearances.Remove(key);
	}

	private sealed class AscendingParentHashComparer : IComparer<PhysicsBubble>
	{
		public static readonly AscendingParentHashComparer Instance = new();

		/// <summary>
		/// Bubbles of one parent share its hash, so sorting with this comparer places them next to
		/// each other.
		/// </summary>
		public int Compare(PhysicsBubble a, PhysicsBubble b) => a.Parent.Hash.CompareTo(b.Parent.Hash);
	}

	private struct BubblePairClearance
	{
		public UniverseTime ClearUntil;
		public int VersionA;
		public int VersionB;
		public Orbit OrbitA;
		public Orbit OrbitB;
	}
}

public struct BubbleStepJob : IBubbleJobNoPayload<BubbleStepJob>
{
	/// <summary>
	/// Steps the bubble, then runs post-step work and clustering in the same job call.
	/// </summary>
	public static void ExecuteOnBubble(PhysicsBubble bubble)
	{
		bubble.RunStep();
		bubble.RunPostWorkAndCluster();
	}
}

public struct VehiclePostJob(int vehicleIdx) : IBubbleJob<VehiclePostJob>
{
	public readonly int VehicleIdx = vehicleIdx;

	// Per-vehicle post-step work.
	public static void ExecuteOnBubble(PhysicsBubble bubble, ref VehiclePostJob job) =>
		bubble.RunVehiclePostWork(job.VehicleIdx);
}

public struct BubbleClusterJob : IBubbleJobNoPayload<BubbleClusterJob>
{
	// Cluster-only pass.
	public static void ExecuteOnBubble(PhysicsBubble bubble) => bubble.RunCluster();
}

public struct BubbleApplyResultsJob : IBubbleJobNoPayload<BubbleApplyResultsJob>
{
	// Per-bubble fan-out of result application.
	public static void ExecuteOnBubble(PhysicsBubble bubble) => bubble.ApplyResultsToVehicles();
}
