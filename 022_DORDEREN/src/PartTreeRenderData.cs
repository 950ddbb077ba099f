/*
 * Keeps per-vehicle instance data for static, dynamic and glass part models in per-model batches
 * of parallel slot arrays, and turns those batches into per-viewport instances. EnsureBuilt runs
 * at most once per frame count. It first refreshes per-full-part light, battery and wetness state.
 * Then, according to the dirty flags set by the Invalidate methods, it rebuilds batches or
 * rewrites slot matrices and state flags. Last it refreshes dents and the gimbal and temperature
 * slots. Compose, ComposeDynamic and ComposeGlass only read what the last build left. Per-part
 * slot lists let a targeted invalidation rewrite just the slots of dirty parts, and batches are
 * rented from pools that all instances share behind one lock.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using CommunityToolkit.HighPerformance;

using Ellatix.Numerics;
using DORDEREN.Deformation;

namespace DORDEREN;

// Per-vehicle render data for the part-model pipeline. Static parts
// (PartModelModule), dynamic parts (PartModelDynamicModule) and glass
// (PartModelGlassModule) are grouped into per-model batches.
//
// Per-frame (EnsureBuilt) — full-part dynamic state refresh, then a membership
// rebuild, transform rewrite or state rewrite as flagged dirty, followed by the
// dent cache refresh and the sim-driven (gimbal, temperature) slot refresh.
//
// Per-viewport (Compose, ComposeDynamic, ComposeGlass) — add one instance per
// slot with its model matrix, flags, emissive colour, wetness and dents.
//
// Dirty policy:
// - InvalidateMembership rebuilds every batch from the current tree order.
// - InvalidateTransforms rewrites model matrices on the existing slots without
//   changing batch composition.
// - InvalidateStates(Part) rewrites only that part's slots; once
//   MAX_TARGETED_DIRTY_PARTS parts are queued it falls back to rewriting all states.
public sealed partial class PartTreeRenderData
{
	/// <summary>
	/// MAX_POOLED_SLOTS also caps the doubling step in GrownSlotCapacity, so slot growth past 4096
	/// depends on the count that is asked for.
	/// </summary>
	private const int MAX_POOLED_BATCHES = 256;
	private const int MAX_POOLED_SLOTS = 4096;
	private const int MAX_POOLED_DENTS = 8192;
	private const int MAX_TARGETED_DIRTY_PARTS = 256;

	// Shared batch pools. Released batches are pooled up to MAX_POOLED_BATCHES per
	// kind, unless their slot capacity exceeds MAX_POOLED_SLOTS or their dent
	// capacity exceeds MAX_POOLED_DENTS.
	private static readonly Lock _batchPoolLock = new();
	/// <summary>
	/// There is one stack per batch kind, shared by every PartTreeRenderData instance, so every
	/// push and pop goes through _batchPoolLock.
	/// </summary>
	private static readonly Stack<Batch> _batchPool = new(MAX_POOLED_BATCHES);
	private static readonly Stack<DynamicBatch> _dynamicBatchPool = new(MAX_POOLED_BATCHES);
	private static readonly Stack<GlassBatch> _glassBatchPool = new(MAX_POOLED_BATCHES);

	/// <summary>
	/// Batches are kept in creation order. A position here is the batch index stored in PartSlotRef
	/// and in _batchIndexByModel. Rebuilds empty batches but keep them, so the index is stable
	/// until Release.
	/// </summary>
	private readonly List<Batch> _batches = [];
	private readonly List<GlassBatch> _glassBatches = [];
	private readonly Dictionary<PartModelGlass, int> _glassBatchIndexByModel = [];
	private readonly List<DynamicBatch> _dynamicBatches = [];
	private readonly Dictionary<PartModelDynamic, int> _dynamicBatchIndexByModel = [];
	/// <summary>
	/// Dynamic slots whose matrix or temperature follows the simulation. RebuildDynamic fills this
	/// list and every built frame refreshes it, while other dynamic slots keep their values until a
	/// rewrite.
	/// </summary>
	private readonly List<SimDrivenDynamicSlot> _simDrivenDynamicSlots = [];
	private readonly Dictionary<PartModel, int> _batchIndexByModel = [];
	/// <summary>
	/// Holds one entry per part in inTree.Parts, in the same order. A state index is therefore also
	/// a position in the tree's part list and in _fullPartMatrices.
	/// </summary>
	private readonly List<FullPartDynamicState> _fullPartDynamicStates = [];
	private readonly Dictionary<Part, int> _dynamicStateIndexByPart = [];
	/// <summary>
	/// Only full parts with a light switch, a status-light battery or a wetness module get an
	/// owner, and the recompute loop visits just these.
	/// </summary>
	private readonly List<DynamicStateOwner> _dynamicStateOwners = [];
	/// <summary>
	/// Wetness modules of all owners, flattened into one list. Each owner addresses its own run
	/// through WetnessFirst and WetnessCount.
	/// </summary>
	private readonly List<FxWetness> _dynamicStateWetness = [];
	/// <summary>
	/// Each head map holds, per part, the index of that part's newest ref in the matching ref list.
	/// </summary>
	private readonly List<PartSlotRef> _partSlotRefs = [];
	private readonly Dictionary<Part, int> _slotHeadByPart = [];
	private readonly List<PartSlotRef> _dynamicPartSlotRefs = [];
	private readonly Dictionary<Part, int> _dynamicSlotHeadByPart = [];
	private readonly List<PartSlotRef> _glassPartSlotRefs = [];
	private readonly Dictionary<Part, int> _glassSlotHeadByPart = [];
	/// <summary>
	/// Parts queued by InvalidateStates(Part). Each one is marked through Part.StatesDirtyOwner, so
	/// it is queued only once until the queue is cleared.
	/// </summary>
	private readonly List<Part> _statesDirtyParts = new(MAX_TARGETED_DIRTY_PARTS);
	/// <summary>
	/// Compose fetches the viewport's dent buffers only when this is true.
	/// </summary>
	private bool _dentCacheDentsEnabled;

	/// <summary>
	/// ulong.MaxValue marks a never-built state, so the first EnsureBuilt with any other frame
	/// count builds.
	/// </summary>
	private ulong _builtFrame = ulong.MaxValue;
	/// <summary>
	/// All three flags start dirty, so the first build is a full membership rebuild.
	/// </summary>
	private bool _membershipDirty = true;
	private bool _transformsDirty = true;
	private bool _allStatesDirty = true;
	private ulong _dentCacheVersion;
	// Scratch for the per-module batch index between the two build passes.
	private int[] _moduleBatchIndices = [];
	/// <summary>
	/// Holds the vehicle-assembly matrix of each tree part, indexed like _fullPartDynamicStates. It
	/// is refilled before any matrix pass in a build and read by ComputeMatrixFromFullPart.
	/// </summary>
	private double4x4[] _fullPartMatrices = [];

	/// <summary>
	/// The next EnsureBuilt rebuilds all batches. That also rewrites every matrix and state and
	/// drops any queued dirty parts.
	/// </summary>
	public void InvalidateMembership()
	{
		_membershipDirty = true;
	}

	public void InvalidateTransforms()
	{
		_transformsDirty = true;
	}

	/// <summary>
	/// The next build rewrites every slot's state. Targeted requests are ignored until that build
	/// clears the flag.
	/// </summary>
	public void InvalidateStates()
	{
		_allStatesDirty = true;
	}

	/// <summary>
	/// Returns early when a full rewrite is already pending or this instance has already queued the
	/// part. Example: the 256th distinct part queued switches the next build to a full state
	/// rewrite; the listed parts keep their markers until ClearStatesDirtyParts resets them.
	/// </summary>
	public void InvalidateStates(Part inPart)
	{
		if (_allStatesDirty || ReferenceEquals(inPart.StatesDirtyOwner, this))
		{
			return;
		}
		inPart.StatesDirtyOwner = this;
		_statesDirtyParts.Add(inPart);
		if (_statesDirtyParts.Count >= MAX_TARGETED_DIRTY_PARTS)
		{
			_allStatesDirty = true;
		}
	}

	/// <summary>
	/// Resets only markers this instance owns, so a marker that another render data instance set on
	/// the same part is left in place.
	/// </summary>
	private void ClearStatesDirtyParts()
	{
		foreach (Part tPart in _statesDirtyParts)
		{
			if (ReferenceEquals(tPart.StatesDirtyOwner, this))
			{
				tPart.StatesDirtyOwner = null;
			}
		}
		_statesDirtyParts.Clear();
	}

	/// <summary>
	/// The _allStatesDirty check runs at every level of the recursion. Once the queue reaches its
	/// limit, the rest of the subtree is not visited.
	/// </summary>
	public void InvalidateStatesForSubtree(Part inPart)
	{
		if (_allStatesDirty)
		{
			return;
		}
		InvalidateStates(inPart);
		ReadOnlySpan<Part> tSubParts = inPart.SubParts;
		for (int t = 0; t < tSubParts.Length; t++)
		{
			InvalidateStatesForSubtree(tSubParts[t]);
		}
	}

	/// <summary>
	/// Returns batches to the shared pools and empties every lookup. The frame sentinel and the
	/// dirty flags make the next EnsureBuilt a full rebuild, even for the frame count last built.
	/// </summary>
	public void Release()
	{
		// The lock covers only the pool pushes; the instance's own lists are cleared after it is
		// released.
		using (_batchPoolLock.EnterScope())
		{
			ReturnBatchesToPool();
		}
		_batches.Clear();
		_batchIndexByModel.Clear();
		_dynamicBatches.Clear();
		_dynamicBatchIndexByModel.Clear();
		_glassBatches.Clear();
		_glassBatchIndexByModel.Clear();
		_partSlotRefs.Clear();
		_slotHeadByPart.Clear();
		_dynamicPartSlotRefs.Clear();
		_dynamicSlotHeadByPart.Clear();
		_glassPartSlotRefs.Clear();
		_glassSlotHeadByPart.Clear();
		_simDrivenDynamicSlots.Clear();
		_fullPartDynamicStates.Clear();
		_dynamicStateIndexByPart.Clear();
		_dynamicStateOwners.Clear();
		_dynamicStateWetness.Clear();
		ClearStatesDirtyParts();
		_builtFrame = ulong.MaxValue;
		_membershipDirty = true;
		_transformsDirty = true;
		_allStatesDirty = true;
	}

	/// <summary>
	/// Glass batches pass 0 for dents because they hold no dent storage.
	/// </summary>
	private static bool IsWorthPooling(int inSlotCapacity, int inDentCapacity)
	{
		return inSlotCapacity <= MAX_POOLED_SLOTS && inDentCapacity <= MAX_POOLED_DENTS;
	}

	// Caller holds _batchPoolLock.
	private void ReturnBatchesToPool()
	{
		// Slot arrays are cleared only up to Count, so pooled batches keep no part or module
		// references in their used slots. DentStorage keeps its capacity after Clear, and that
		// capacity is what the dent limit checks.
		foreach (Batch tBatch in _batches)
		{
			Array.Clear(tBatch.Parts, 0, tBatch.Count);
			tBatch.DentStorage.Clear();
			tBatch.DentedSlots.Clear();
			tBatch.Count = 0;
			tBatch.PendingCount = 0;
			tBatch.Model = null;
			// A batch over either limit, or one that arrives when the pool already holds 256, is
			// not pushed and simply drops out of use.
			if (_batchPool.Count < MAX_POOLED_BATCHES && IsWorthPooling(tBatch.Parts.Length, tBatch.DentStorage.Capacity))
			{
				_batchPool.Push(tBatch);
			}
		}
		foreach (DynamicBatch tBatch in _dynamicBatches)
		{
			Array.Clear(tBatch.Modules, 0, tBatch.Count);
			Array.Clear(tBatch.Parts, 0, tBatch.Count);
			tBatch.DentStorage.Clear();
			tBatch.DentedSlots.Clear();
			tBatch.Count = 0;
			tBatch.PendingCount = 0;
			tBatch.Model = null;
			if (_dynamicBatchPool.Count < MAX_POOLED_BATCHES && IsWorthPooling(tBatch.Modules.Length, tBatch.DentStorage.Capacity))
			{
				_dynamicBatchPool.Push(tBatch);
			}
		}
		foreach (GlassBatch tBatch in _glassBatches)
		{
			Array.Clear(tBatch.Parts, 0, tBatch.Count);
			tBatch.Count = 0;
			tBatch.PendingCount = 0;
			tBatch.Model = null;
			if (_glassBatchPool.Count < MAX_POOLED_BATCHES && IsWorthPooling(tBatch.Parts.Length, 0))
			{
				_glassBatchPool.Push(tBatch);
			}
		}
	}

	public int BuildCount { get; private set; }

	/// <summary>
	/// Builds once per distinct frame count; repeated calls with the same count return at once.
	/// </summary>
	public void EnsureBuilt(PartTree inTree, ulong inFrameCount)
	{
		if (_builtFrame == inFrameCount)
		{
			return;
		}
		_builtFrame = inFrameCount;

		// Must run first. It sets _membershipDirty when the part list changed, and it queues dirty
		// parts when light, battery or wetness values changed; both are read below.
		Profiler.MainThread.Begin(Profiler.Tag.PartsModelBuildDynamicState);
		RefreshFullPartDynamicState(inTree);
		Profiler.MainThread.End();

		// Captured after the dynamic state refresh, so a part-list change also counts as a rebuild
		// for the dent refresh.
		bool tMembershipRebuilt = _membershipDirty;
		bool tTransformsRewritten = false;
		if (_membershipDirty)
		{
			Profiler.MainThread.Begin(Profiler.Tag.PartsModelBuildMembership);
			BuildCount++;
			// Full-part matrices are refreshed before the rebuilds because
			// ComputeMatrixFromFullPart reads them.
			RefreshFullPartMatrices(inTree);
			RebuildAll(inTree);
			RebuildDynamic(inTree);
			RebuildGlass(inTree);
			_membershipDirty = false;
			// A rebuild writes every matrix and every state, so pending transform work and queued
			// state work are dropped here.
			_transformsDirty = false;
			ClearStatesDirtyParts();
			_allStatesDirty = false;
			Profiler.MainThread.End();
		}
		else
		{
			if (_transformsDirty)
			{
				Profiler.MainThread.Begin(Profiler.Tag.PartsModelBuildTransforms);
				// Matrices are rewritten in place, so batch composition and slot refs stay valid.
				RefreshFullPartMatrices(inTree);
				RewriteTransforms();
				RewriteDynamicTransforms();
				RewriteGlassTransforms();
				_transformsDirty = false;
				Profiler.MainThread.End();
				tTransformsRewritten = true;
			}
			// Runs after the transform pass. When both a full rewrite and queued parts are
			// pending, the full rewrite wins and the queue is simply cleared.
			if (_allStatesDirty || _statesDirtyParts.Count > 0)
			{
				Profiler.MainThread.Begin(Profiler.Tag.PartsModelBuildStates);
				if (_allStatesDirty)
				{
					RewriteStates();
					RewriteDynamicStates();
					RewriteGlassStates();
				}
				else
				{
					RewriteDirtyPartStates();
					RewriteDirtyPartDynamicStates();
					RewriteDirtyPartGlassStates();
				}
				ClearStatesDirtyParts();
				_allStatesDirty = false;
				Profiler.MainThread.End();
			}
		}

		Profiler.MainThread.Begin(Profiler.Tag.PartsModelBuildDents);
		// Receives whether this frame rebuilt the slots or rewrote their matrices.
		RefreshDentCache(inTree, tMembershipRebuilt, tTransformsRewritten);
		Profiler.MainThread.End();

		Profiler.MainThread.Begin(Profiler.Tag.PartsModelBuildSimDriven);
		// Runs last, so the gimbal matrices and temperatures written here replace what the passes
		// above wrote for those slots.
		RefreshSimDrivenDynamicSlots();
		Profiler.MainThread.End();
	}

	/// <summary>
	/// Fills one (Offset, Len) range per slot into a flat dent list. Each slot's dents are gathered
	/// into inScratch and then appended to the list. Example: if slot 0 gathers 3 dents, slot 1
	/// none and slot 2 gathers 2, the ranges are (0,3), (0,0) and (3,2), the storage holds 5 dents
	/// and DentedSlots is [0, 2]. outDentRanges must hold at least inCount entries.
	/// </summary>
	private static void RebuildDentCache(ReadOnlySpan<Part> inParts, int inCount, MeshReference inMesh,
		bool inDentsEnabled, FxDeformation.VehicleDents inDentsCache,
		Span<Dent> inScratch, Span<(int Offset, int Len)> outDentRanges,
		List<Dent> outDentStorage, List<int> outDentedSlots)
	{
		outDentStorage.Clear();
		outDentedSlots.Clear();
		// With dents off, every range becomes (0,0) and both lists stay empty, so all slots draw
		// undented.
		if (!inDentsEnabled)
		{
			outDentRanges.Slice(0, inCount).Clear();
			return;
		}
		// A null mesh falls back to a zero center and a zero radius.
		double3 tMeshCenter = inMesh?.BoundsCenter ?? default;
		double tMeshRadius = inMesh?.BoundsRadius ?? 0;
		for (int t = 0; t < inCount; t++)
		{
			var tAsmb2Vehicle = inParts[t].ComputeMatrixAsmb2VehicleAsmb();
			if (!FxDeformation.MightHaveDents(inDentsCache, in tAsmb2Vehicle, tMeshCenter, tMeshRadius))
			{
				// Zero-length marker: the slot is drawn undented.
				outDentRanges[t] = default;
				continue;
			}
			int tLen = FxDeformation.GatherForSubPart(inDentsCache, in tAsmb2Vehicle, tMeshCenter, tMeshRadius, inScratch);
			// A slot can pass MightHaveDents and still gather no dents; it then gets the same
			// empty marker.
			if (tLen == 0)
			{
				outDentRanges[t] = default;
				continue;
			}
			int tOff = outDentStorage.Count;
			// SetCount extends the list in one step, and the new tail is then overwritten from the
			// scratch span.
			CollectionsMarshal.SetCount(outDentStorage, tOff + tLen);
			inScratch.Slice(0, tLen).CopyTo(CollectionsMarshal.AsSpan(outDentStorage).Slice(tOff));
			outDentRanges[t] = (tOff, tLen);
			outDentedSlots.Add(t);
		}
	}

	/// <summary>
	/// A changed part list rebuilds the state list from scratch; otherwise only the owners are
	/// recomputed.
	/// </summary>
	private void RefreshFullPartDynamicState(PartTree inTree)
	{
		if (!FullPartDynamicStatesMatchTree(inTree))
		{
			RepopulateFullPartDynamicState(inTree);
			return;
		}
		RecomputeFullPartDynamicStates(inTree);
	}

	/// <summary>
	/// Matches only when the counts agree and every part reference lines up in order, so a
	/// reordering alone counts as a mismatch.
	/// </summary>
	private bool FullPartDynamicStatesMatchTree(PartTree inTree)
	{
		ReadOnlySpan<Part> tParts = inTree.Parts;
		Span<FullPartDynamicState> tStates = CollectionsMarshal.AsSpan(_fullPartDynamicStates);
		if (tStates.Length != tParts.Length)
		{
			return false;
		}
		for (int t = 0; t < tParts.Length; t++)
		{
			if (!ReferenceEquals(tParts[t], tStates[t].Part))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Each owner's new values are compared with the stored ones, and only a change queues a state
	/// rewrite. The rewrite covers the owning part and its whole subtree, because sub-part slots
	/// read this state through DynamicStateSlots.
	/// </summary>
	private void RecomputeFullPartDynamicStates(PartTree inTree)
	{
		ReadOnlySpan<Part> tParts = inTree.Parts;
		Span<FullPartDynamicState> tStates = CollectionsMarshal.AsSpan(_fullPartDynamicStates);
		Span<DynamicStateOwner> tOwners = CollectionsMarshal.AsSpan(_dynamicStateOwners);
		Span<FxWetness> tWetnesses = CollectionsMarshal.AsSpan(_dynamicStateWetness);
		inTree.States.TryGetTypeList(out ModuleStateful<Battery, BatteryState, EmptyStruct, EmptyStruct>.StateList tBatteryStates);
		inTree.States.TryGetTypeList(out ModuleStateful<FxWetness, FxWetnessState, EmptyStruct, EmptyStruct>.StateList tWetnessStates);
		for (int t = 0; t < tOwners.Length; t++)
		{
			ref DynamicStateOwner tOwner = ref tOwners[t];
			ref FullPartDynamicState tState = ref tStates[tOwner.StateIndex];
			Part tFullPart = tParts[tOwner.StateIndex];
			ComputeOwnerDynamicState(tFullPart, in tOwner, tWetnesses, tBatteryStates, tWetnessStates,
				out int tStateBitFlags, out uint tEmissiveColor, out float tWetness);
			// float.Equals treats NaN as equal to NaN, so a NaN wetness does not requeue the
			// subtree on every frame.
			if (tStateBitFlags != tState.StateBitFlags || tEmissiveColor != tState.EmissiveColor
				|| !tWetness.Equals(tState.Wetness))
			{
				tState.StateBitFlags = tStateBitFlags;
				tState.EmissiveColor = tEmissiveColor;
				tState.Wetness = tWetness;
				InvalidateStatesForSubtree(tFullPart);
			}
		}
	}

	/// <summary>
	/// Sets _membershipDirty because batches store state indices, and those change when the part
	/// list changes. The rebuild that follows writes every state, so nothing is queued here.
	/// </summary>
	private void RepopulateFullPartDynamicState(PartTree inTree)
	{
		_membershipDirty = true;
		_fullPartDynamicStates.Clear();
		_dynamicStateIndexByPart.Clear();
		_dynamicStateOwners.Clear();
		_dynamicStateWetness.Clear();
		ReadOnlySpan<Part> tParts = inTree.Parts;
		_fullPartDynamicStates.EnsureCapacity(tParts.Length);
		_dynamicStateIndexByPart.EnsureCapacity(tParts.Length);
		for (int t = 0; t < tParts.Length; t++)
		{
			Part tFullPart = tParts[t];
			// A part's state index is its position t in inTree.Parts.
			_dynamicStateIndexByPart[tFullPart] = t;
			_fullPartDynamicStates.Add(new FullPartDynamicState { Part = tFullPart });
			Battery tBattery = ResolveStatusLightBattery(tFullPart);
			// Example: if part 0 has two wetness modules and part 3 has one, part 0 owns entries
			// 0..1 (First 0, Count 2) and part 3 owns entry 2 (First 2, Count 1).
			int tWetnessFirst = _dynamicStateWetness.Count;
			Span<FxWetness> tWetnesses = tFullPart.Modules.Get<FxWetness>();
			for (int u = 0; u < tWetnesses.Length; u++)
			{
				FxWetness tWetness = tWetnesses[u];
				_dynamicStateWetness.Add(tWetness);
			}
			int tWetnessCount = _dynamicStateWetness.Count - tWetnessFirst;
			// Parts with none of the three sources get no owner, so they keep zero flags, zero
			// colour and zero wetness.
			if (tFullPart.LightSwitch != null || tBattery != null || tWetnessCount != 0)
			{
				_dynamicStateOwners.Add(new DynamicStateOwner
				{
					StateIndex = t,
					StatusLightBattery = tBattery,
					WetnessFirst = tWetnessFirst,
					WetnessCount = tWetnessCount
				});
			}
		}
		Span<FullPartDynamicState> tStates = CollectionsMarshal.AsSpan(_fullPartDynamicStates);
		Span<DynamicStateOwner> tOwners = CollectionsMarshal.AsSpan(_dynamicStateOwners);
		Span<FxWetness> tAllWetnesses = CollectionsMarshal.AsSpan(_dynamicStateWetness);
		inTree.States.TryGetTypeList(out ModuleStateful<Battery, BatteryState, EmptyStruct, EmptyStruct>.StateList tBatteryStates);
		inTree.States.TryGetTypeList(out ModuleStateful<FxWetness, FxWetnessState, EmptyStruct, EmptyStruct>.StateList tWetnessStates);
		// Inline recompute — RepopulateFullPartDynamicState runs only when the
		// tree's part list no longer matches the flat full-part state list.
		for (int t = 0; t < tOwners.Length; t++)
		{
			ref DynamicStateOwner tOwner = ref tOwners[t];
			ComputeOwnerDynamicState(tParts[tOwner.StateIndex], in tOwner, tAllWetnesses, tBatteryStates, tWetnessStates,
				out int tStateBitFlags, out uint tEmissiveColor, out float tWetness);
			ref FullPartDynamicState tState = ref tStates[tOwner.StateIndex];
			tState.StateBitFlags = tStateBitFlags;
			tState.EmissiveColor = tEmissiveColor;
			tState.Wetness = tWetness;
		}
	}

	/// <summary>
	/// Only the first Battery module is considered, and only when it has a status light; otherwise
	/// the result is null.
	/// </summary>
	private static Battery ResolveStatusLightBattery(Part inFullPart)
	{
		Span<Battery> tBatteries = inFullPart.Modules.Get<Battery>();
		if (tBatteries.Length <= 0 || !tBatteries[0].HasStatusLight)
		{
			return null;
		}
		return tBatteries[0];
	}

	/// <summary>
	/// Reuses the existing batches, emptied, and refills them in the tree's module order. A model
	/// that no longer appears keeps an empty batch, which Compose skips. The first pass sizes every
	/// batch, so Add in the second pass never grows an array.
	/// </summary>
	private void RebuildAll(PartTree inTree)
	{
		foreach (Batch tBatch in _batches)
		{
			Array.Clear(tBatch.Parts, 0, tBatch.Count);
			tBatch.Count = 0;
			tBatch.PendingCount = 0;
		}
		_partSlotRefs.Clear();
		_slotHeadByPart.Clear();
		Span<PartModelModule> tStaticParts = inTree.Modules.Get<PartModelModule>();
		_partSlotRefs.EnsureCapacity(tStaticParts.Length);
		EnsureDictionaryCapacity(_slotHeadByPart, tStaticParts.Length);
		// The scratch array is shared with RebuildDynamic and RebuildGlass, and each overwrites
		// it, so its contents hold only within one call.
		Span<int> tModuleBatchIndices = RentModuleBatchIndices(tStaticParts.Length);

		// First pass: count the slots each model needs.
		for (int t = 0; t < tStaticParts.Length; t++)
		{
			PartModelModule tStatic = tStaticParts[t];
			Batch tBatch = GetBatch(tStatic.PartModel, out int tBatchIndex);
			tBatch.PendingCount++;
			tModuleBatchIndices[t] = tBatchIndex;
		}

		foreach (Batch tBatch in _batches)
		{
			tBatch.EnsureCapacity(tBatch.PendingCount);
		}

		// Second pass: write into exact storage.
		Part tCachedFullPart = null;
		int tCachedFullStateIndex = -1;
		for (int t = 0; t < tStaticParts.Length; t++)
		{
			// The slot's part is the module's parent, and its dynamic state index comes from that
			// parent's FullPart.
			var tFullPart = tStaticParts[t].Parent;
			int tBatchIndex = tModuleBatchIndices[t];
			Batch tBatch = _batches[tBatchIndex];
			int tSlot = tBatch.Add();
			int tFullStateIndex = FullPartStateIndex(tFullPart.FullPart, ref tCachedFullPart, ref tCachedFullStateIndex);
			tBatch.Parts[tSlot] = tFullPart;
			tBatch.DynamicStateSlots[tSlot] = tFullStateIndex;
			tBatch.Matrices[tSlot] = float4x4.Pack(ComputeMatrixFromFullPart(tFullPart, tFullStateIndex));
			// DynamicStateSlots is written first because WriteState reads it.
			WriteState(tBatch, tSlot, tFullPart);
			PushSlotRef(_slotHeadByPart, _partSlotRefs, tFullPart, tBatchIndex, tSlot);
		}
	}

	/// <summary>
	/// Reuses each slot's cached state index and relies on _fullPartMatrices having been refreshed
	/// just before.
	/// </summary>
	private void RewriteTransforms()
	{
		foreach (Batch tBatch in _batches)
		{
			for (int t = 0; t < tBatch.Count; t++)
			{
				tBatch.Matrices[t] = float4x4.Pack(
					ComputeMatrixFromFullPart(tBatch.Parts[t], tBatch.DynamicStateSlots[t]));
			}
		}
	}

	private void RewriteStates()
	{
		foreach (Batch tBatch in _batches)
		{
			for (int t = 0; t < tBatch.Count; t++)
			{
				WriteState(tBatch, t, tBatch.Parts[t]);
			}
		}
	}

	/// <summary>
	/// Walks each dirty part's linked slot refs, newest first; parts with no static slot are
	/// skipped. Example: a chain 9 -&gt; 5 -&gt; -1 rewrites two slots.
	/// </summary>
	private void RewriteDirtyPartStates()
	{
		foreach (Part tPart in _statesDirtyParts)
		{
			if (!_slotHeadByPart.TryGetValue(tPart, out int tRefIndex))
			{
				continue;
			}
			while (tRefIndex >= 0)
			{
				PartSlotRef tRef = _partSlotRefs[tRefIndex];
				Batch tBatch = _batches[tRef.BatchIndex];
				WriteState(tBatch, tRef.Slot, tPart);
				tRefIndex = tRef.NextIndex;
			}
		}
	}

	/// <summary>
	/// Uses the same two-pass scheme as RebuildAll, for glass models, and keeps only a matrix and
	/// state flags per slot.
	/// </summary>
	private void RebuildGlass(PartTree inTree)
	{
		foreach (GlassBatch tBatch in _glassBatches)
		{
			Array.Clear(tBatch.Parts, 0, tBatch.Count);
			tBatch.Count = 0;
			tBatch.PendingCount = 0;
		}
		_glassPartSlotRefs.Clear();
		_glassSlotHeadByPart.Clear();
		Span<PartModelGlassModule> tGlassParts = inTree.Modules.Get<PartModelGlassModule>();
		_glassPartSlotRefs.EnsureCapacity(tGlassParts.Length);
		EnsureDictionaryCapacity(_glassSlotHeadByPart, tGlassParts.Length);
		Span<int> tModuleBatchIndices = RentModuleBatchIndices(tGlassParts.Length);

		// First pass: count required glass-model capacity.
		for (int t = 0; t < tGlassParts.Length; t++)
		{
			PartModelGlassModule tGlass = tGlassParts[t];
			GlassBatch tBatch = GetGlassBatch(tGlass.PartModelGlass, out int tBatchIndex);
			tBatch.PendingCount++;
			tModuleBatchIndices[t] = tBatchIndex;
		}

		foreach (GlassBatch tBatch in _glassBatches)
		{
			tBatch.EnsureCapacity(tBatch.PendingCount);
		}

		// Second pass: write into exact storage.
		Part tCachedFullPart = null;
		int tCachedFullStateIndex = -1;
		for (int t = 0; t < tGlassParts.Length; t++)
		{
			PartModelGlassModule tGlass = tGlassParts[t];
			var tFullPart = tGlass.Parent;
			int tBatchIndex = tModuleBatchIndices[t];
			GlassBatch tBatch = _glassBatches[tBatchIndex];
			int tSlot = tBatch.Add();
			int tFullStateIndex = FullPartStateIndex(tFullPart.FullPart, ref tCachedFullPart, ref tCachedFullStateIndex);
			tBatch.Parts[tSlot] = tFullPart;
			tBatch.Matrices[tSlot] = float4x4.Pack(
				ComputeMatrixFromFullPart(tFullPart, tFullStateIndex));
			WriteGlassState(tBatch, tSlot, tFullPart);
			PushSlotRef(_glassSlotHeadByPart, _glassPartSlotRefs, tFullPart, tBatchIndex, tSlot);
		}
	}

	/// <summary>
	/// Glass matrices here are computed from each part directly, not from the cached full-part
	/// matrices.
	/// </summary>
	private void RewriteGlassTransforms()
	{
		foreach (GlassBatch tBatch in _glassBatches)
		{
			for (int t = 0; t < tBatch.Count; t++)
			{
				tBatch.Matrices[t] = float4x4.Pack(
					tBatch.Parts[t].ComputeMatrixAsmb2VehicleAsmb());
			}
		}
	}

	private void RewriteGlassStates()
	{
		foreach (GlassBatch tBatch in _glassBatches)
		{
			for (int t = 0; t < tBatch.Count; t++)
			{
				WriteGlassState(tBatch, t, tBatch.Parts[t]);
			}
		}
	}

	/// <summary>
	/// Same chain walk as RewriteDirtyPartStates, over the glass refs and head map.
	/// </summary>
	private void RewriteDirtyPartGlassStates()
	{
		foreach (Part tPart in _statesDirtyParts)
		{
			if (!_glassSlotHeadByPart.TryGetValue(tPart, out int tRefIndex))
			{
				continue;
			}
			while (tRefIndex >= 0)
			{
				PartSlotRef tRef = _glassPartSlotRefs[tRefIndex];
				GlassBatch tBatch = _glassBatches[tRef.BatchIndex];
				WriteGlassState(tBatch, tRef.Slot, tPart);
				tRefIndex = tRef.NextIndex;
			}
		}
	}

	/// <summary>
	/// Glass gets only the highlight, grab, fake-translucent and selection bits; it does not read
	/// the full-part dynamic state.
	/// </summary>
	private static void WriteGlassState(GlassBatch inBatch, int inSlot, Part inFullPart)
	{
		int tFlags = 0;
		if (inFullPart.HighlightedExcludingFuelFlow || inFullPart.HighlightedForFuelFlow)
		{
			tFlags |= StateBit.HIGHLIGHTED;
		}
		if (inFullPart.Grabbed)
		{
			tFlags |= StateBit.GRABBED;
		}
		if (inFullPart.FakeTranslucent)
		{
			tFlags |= StateBit.FAKE_TRANSLUCENT;
		}
		if (inFullPart.Selected)
		{
			tFlags |= StateBit.SELECTED;
		}
		inBatch.StateBitFlags[inSlot] = tFlags;
	}

	// <summary>
	// Per-viewport Compose for the glass overlay. Adds one instance per glass slot;
	// the shared flags carry the edited-vehicle and interior-viewport state.
	// </summary>
	public void ComposeGlass(in double4x4 inMatrixVehicleAsmb2Ego, bool inIsEditedVehicle, IViewport inViewport, int inFrameIndex)
	{
		// Draws nothing when the viewport does not render part models.
		if (!ViewportEx.HasAny(inViewport, ViewportOptionFlags.RenderPartModels))
		{
			return;
		}
		float4x4 tAsmb2Ego = float4x4.Pack(inMatrixVehicleAsmb2Ego);
		int tSharedFlags = 0;
		if (inIsEditedVehicle)
		{
			tSharedFlags |= 16;
		}
		if (ViewportEx.RendersInterior(inViewport))
		{
			tSharedFlags |= 32;
		}
		foreach (GlassBatch tBatch in _glassBatches)
		{
			PartModelGlass tModel = tBatch.Model;
			for (int t = 0; t < tBatch.Count; t++)
			{
				// The slot matrix times the packed vehicle-to-ego matrix gives the instance
				// matrix; the per-call shared bits are ORed onto the slot's own flags.
				var tInstance = new PartModelGlass.PerInstanceData
				{
					ModelMatrix = tBatch.Matrices[t] * tAsmb2Ego,
					StateBitFlag = tBatch.StateBitFlags[t] | tSharedFlags
				};
				tModel.AddInstance(tInstance, inViewport, inFrameIndex);
			}
		}
	}

	/// <summary>
	/// Returns the model's existing batch, or rents one, tags it with the model and appends it. The
	/// returned index stays valid until Release.
	/// </summary>
	private GlassBatch GetGlassBatch(PartModelGlass inModel, out int outIndex)
	{
		if (_glassBatchIndexByModel.TryGetValue(inModel, out int tIndex))
		{
			outIndex = tIndex;
			return _glassBatches[tIndex];
		}
		outIndex = _glassBatches.Count;
		_glassBatchIndexByModel[inModel] = outIndex;
		GlassBatch tBatch = Rent(_glassBatchPool);
		tBatch.Model = inModel;
		_glassBatches.Add(tBatch);
		return tBatch;
	}

	/// <summary>
	/// Uses the same two-pass scheme as RebuildAll but stores both the module and its part per
	/// slot. It also collects the slots that need per-frame simulation updates.
	/// </summary>
	private void RebuildDynamic(PartTree inTree)
	{
		foreach (DynamicBatch tBatch in _dynamicBatches)
		{
			Array.Clear(tBatch.Modules, 0, tBatch.Count);
			tBatch.Count = 0;
			tBatch.PendingCount = 0;
		}
		// Sim-driven entries hold batch and slot indices, so they are rebuilt together with the
		// batches.
		_simDrivenDynamicSlots.Clear();
		_dynamicPartSlotRefs.Clear();
		_dynamicSlotHeadByPart.Clear();
		Span<PartModelDynamicModule> tDynamicParts = inTree.Modules.Get<PartModelDynamicModule>();
		_dynamicPartSlotRefs.EnsureCapacity(tDynamicParts.Length);
		EnsureDictionaryCapacity(_dynamicSlotHeadByPart, tDynamicParts.Length);
		Span<int> tModuleBatchIndices = RentModuleBatchIndices(tDynamicParts.Length);

		// First pass: reserve exact storage for every visible module by model type.
		for (int t = 0; t < tDynamicParts.Length; t++)
		{
			PartModelDynamicModule tModule = tDynamicParts[t];
			DynamicBatch tBatch = GetDynamicBatch(tModule.PartModelDynamic, out int tBatchIndex);
			tBatch.PendingCount++;
			tModuleBatchIndices[t] = tBatchIndex;
		}

		foreach (DynamicBatch tBatch in _dynamicBatches)
		{
			tBatch.EnsureCapacity(tBatch.PendingCount);
		}

		Part tCachedFullPart = null;
		int tCachedFullStateIndex = -1;
		for (int t = 0; t < tDynamicParts.Length; t++)
		{
			PartModelDynamicModule tModule = tDynamicParts[t];
			int tBatchIndex = tModuleBatchIndices[t];
			DynamicBatch tBatch = _dynamicBatches[tBatchIndex];
			int tSlot = tBatch.Add();
			Part tPart = tModule.Parent;
			int tFullStateIndex = FullPartStateIndex(tPart.FullPart, ref tCachedFullPart, ref tCachedFullStateIndex);
			tBatch.Modules[tSlot] = tModule;
			tBatch.Parts[tSlot] = tPart;
			tBatch.DynamicStateSlots[tSlot] = tFullStateIndex;
			tBatch.Matrices[tSlot] = float4x4.Pack(ApplyGimbal(tModule,
				ComputeMatrixFromFullPart(tPart, tFullStateIndex)));
			WriteDynamicState(tBatch, tSlot, tModule);
			PushSlotRef(_dynamicSlotHeadByPart, _dynamicPartSlotRefs, tPart, tBatchIndex, tSlot);
			// A gimbal counts only when the part has both a GimbalAsmb and at least one Gimbal
			// module, which are the same checks ApplyGimbal makes.
			bool tHasGimbal = tPart.GimbalAsmb != null
				&& !tPart.Modules.Get<Gimbal>().IsEmpty;
			bool tHasFxTemperature = tPart.FullPart.FxTemperature != null;
			if (tHasGimbal || tHasFxTemperature)
			{
				_simDrivenDynamicSlots.Add(new SimDrivenDynamicSlot
				{
					BatchIndex = tBatchIndex,
					Slot = tSlot,
					Module = tModule,
					HasGimbal = tHasGimbal,
					HasFxTemperature = tHasFxTemperature
				});
			}
		}
	}

	/// <summary>
	/// Same matrix rule as RebuildDynamic: the gimbal rotation is applied on top of the
	/// full-part-based matrix.
	/// </summary>
	private void RewriteDynamicTransforms()
	{
		foreach (DynamicBatch tBatch in _dynamicBatches)
		{
			for (int t = 0; t < tBatch.Count; t++)
			{
				tBatch.Matrices[t] = float4x4.Pack(ApplyGimbal(tBatch.Modules[t],
					ComputeMatrixFromFullPart(tBatch.Parts[t], tBatch.DynamicStateSlots[t])));
			}
		}
	}

	private void RewriteDynamicStates()
	{
		foreach (DynamicBatch tBatch in _dynamicBatches)
		{
			for (int t = 0; t < tBatch.Count; t++)
			{
				WriteDynamicState(tBatch, t, tBatch.Modules[t]);
			}
		}
	}

	/// <summary>
	/// The dirty part is used only to find the slots; the state itself is recomputed from each
	/// slot's stored module.
	/// </summary>
	private void RewriteDirtyPartDynamicStates()
	{
		foreach (Part tPart in _statesDirtyParts)
		{
			if (!_dynamicSlotHeadByPart.TryGetValue(tPart, out int tRefIndex))
			{
				continue;
			}
			while (tRefIndex >= 0)
			{
				PartSlotRef tRef = _dynamicPartSlotRefs[tRefIndex];
				DynamicBatch tBatch = _dynamicBatches[tRef.BatchIndex];
				WriteDynamicState(tBatch, tRef.Slot, tBatch.Modules[tRef.Slot]);
				tRefIndex = tRef.NextIndex;
			}
		}
	}

	/// <summary>
	/// Every registered slot is refreshed on every built frame, whether or not anything was
	/// invalidated. Gimbal slots recompute their matrix from the part directly.
	/// </summary>
	private void RefreshSimDrivenDynamicSlots()
	{
		Span<SimDrivenDynamicSlot> tSimSlots = CollectionsMarshal.AsSpan(_simDrivenDynamicSlots);
		for (int t = 0; t < tSimSlots.Length; t++)
		{
			ref SimDrivenDynamicSlot tSimSlot = ref tSimSlots[t];
			DynamicBatch tBatch = _dynamicBatches[tSimSlot.BatchIndex];
			if (tSimSlot.HasGimbal)
			{
				PartModelDynamicModule tModule = tSimSlot.Module;
				tBatch.Matrices[tSimSlot.Slot] = float4x4.Pack(
					ApplyGimbal(tModule, tModule.Parent.ComputeMatrixAsmb2VehicleAsmb()));
			}
			if (tSimSlot.HasFxTemperature)
			{
				PartModelDynamicModule tModule = tSimSlot.Module;
				ReadFxTemperature(tModule.Parent.FullPart, out float tTemperature,
					out float tTfiThickness);
				tBatch.Temperatures[tSimSlot.Slot] = tTemperature;
				tBatch.TfiThicknesses[tSimSlot.Slot] = tTfiThickness;
			}
		}
	}

	/// <summary>
	/// Returns the input unchanged when the part has no GimbalAsmb, has no Gimbal module, or the
	/// first module's state rotation is identity. Otherwise it conjugates that rotation by the
	/// gimbal's Gimbal2Asmb to express it in assembly space, then pivots it about PositionAsmb.
	/// </summary>
	private static double4x4 ApplyGimbal(PartModelDynamicModule inModule, double4x4 inMatrixAsmb2VehicleAsmb)
	{
		var tPart = inModule.Parent;
		Gimbal tGimbal = tPart.GimbalAsmb;
		if (tGimbal is null)
		{
			return inMatrixAsmb2VehicleAsmb;
		}
		Span<Gimbal> tGimbals = tPart.Modules.Get<Gimbal>();
		if (tGimbals.IsEmpty)
		{
			return inMatrixAsmb2VehicleAsmb;
		}
		var tGimbalState = tPart.Tree.Gimbals.GetState(tGimbals[0]);
		var tGimbal2Asmb = tGimbalState.Gimbal2Asmb;
		// This is an exact comparison, so only a rotation stored as identity skips the matrix
		// work.
		if (tGimbal2Asmb == doubleQuat.Identity)
		{
			return inMatrixAsmb2VehicleAsmb;
		}

		// Rotate about the gimbal pivot in assembly space.
		return double4x4.CreateTranslation(-tGimbal.PositionAsmb)
			* double4x4.CreateFromQuaternion(tGimbal.Gimbal2Asmb * tGimbal2Asmb * QuaternionEx.Inverse(tGimbal.Gimbal2Asmb))
			* double4x4.CreateTranslation(tGimbal.PositionAsmb)
			* inMatrixAsmb2VehicleAsmb;
	}

	/// <summary>
	/// From the full-part dynamic state, only the NO_EMISSIVE bit and the wetness carry over. A
	/// slot whose state index is -1 gets wetness 0.
	/// </summary>
	private void WriteDynamicState(DynamicBatch inBatch, int inSlot, PartModelDynamicModule inModule)
	{
		var tPart = inModule.Parent;
		Part tFullPart = tPart.FullPart;

		bool tHighlightedVehicleEditor = tPart.HighlightedExcludingFuelFlow;
		bool tHighlightedForFuelFlow = tPart.HighlightedForFuelFlow;
		int tStateBitFlags = 0;
		if (tHighlightedVehicleEditor || tHighlightedForFuelFlow)
		{
			tStateBitFlags |= StateBit.HIGHLIGHTED;
		}
		if (tPart.Grabbed)
		{
			tStateBitFlags |= StateBit.GRABBED;
		}
		if (tPart.FakeTranslucent)
		{
			tStateBitFlags |= StateBit.FAKE_TRANSLUCENT;
		}
		if (tPart.Selected)
		{
			tStateBitFlags |= StateBit.SELECTED;
		}
		if (tPart.SelectedConnected)
		{
			tStateBitFlags |= StateBit.SELECTED_CONNECTED;
		}
		if (tPart.SelectedDisconnected)
		{
			tStateBitFlags |= StateBit.SELECTED_DISCONNECTED;
		}
		// Same green-highlight rule as in WriteState.
		if (tHighlightedForFuelFlow && !tHighlightedVehicleEditor)
		{
			tStateBitFlags |= StateBit.HIGHLIGHT_GREEN;
		}
		float tWetness = 0f;
		int tStateIndex = inBatch.DynamicStateSlots[inSlot];
		if (tStateIndex >= 0)
		{
			ref FullPartDynamicState tFullState = ref CollectionsMarshal.AsSpan(_fullPartDynamicStates)[tStateIndex];
			tStateBitFlags |= tFullState.StateBitFlags & StateBit.NO_EMISSIVE;
			tWetness = tFullState.Wetness;
		}
		// Temperature and TfiThickness are read from the full part, not from the slot's own part.
		ReadFxTemperature(tFullPart, out float tTemperature, out float tTfiThickness);
		inBatch.StateBitFlags[inSlot] = tStateBitFlags;
		inBatch.Temperatures[inSlot] = tTemperature;
		inBatch.TfiThicknesses[inSlot] = tTfiThickness;
		inBatch.Wetness[inSlot] = tWetness;
	}

	// <summary>
	// Per-viewport Compose for the dynamic overlay. Adds one instance per dynamic
	// slot, with its dents when it has any; the shared flags carry the
	// edited-vehicle and interior-viewport state.
	// </summary>
	public void ComposeDynamic(in double4x4 inMatrixVehicleAsmb2Ego, bool inIsEditedVehicle, IViewport inViewport, int inFrameIndex)
	{
		if (!ViewportEx.HasAny(inViewport, ViewportOptionFlags.RenderPartModels))
		{
			return;
		}
		float4x4 tAsmb2Ego = float4x4.Pack(inMatrixVehicleAsmb2Ego);
		int tSharedFlags = 0;
		if (inIsEditedVehicle)
		{
			tSharedFlags |= 16;
		}
		if (ViewportEx.RendersInterior(inViewport))
		{
			tSharedFlags |= 32;
		}

		foreach (DynamicBatch tBatch in _dynamicBatches)
		{
			PartModelDynamic tModel = tBatch.Model;
			Span<Dent> tDentStorage = CollectionsMarshal.AsSpan(tBatch.DentStorage);
			for (int t = 0; t < tBatch.Count; t++)
			{
				var tInstance = new PartModelDynamic.PerInstanceData
				{
					ModelMatrix = tBatch.Matrices[t] * tAsmb2Ego,
					StateBitFlag = tBatch.StateBitFlags[t] | tSharedFlags,
					Temperature = tBatch.Temperatures[t],
					TfiThickness = tBatch.TfiThicknesses[t],
					Wetness = tBatch.Wetness[t]
				};
				(int tStart, int tCount) = tBatch.DentRanges[t];
				// An empty range means the slot has no dents; otherwise its dents are sliced from
				// the batch's shared storage.
				if (tCount == 0)
				{
					tModel.AddInstance(tInstance, inViewport, inFrameIndex);
					continue;
				}
				tModel.AddInstance(tInstance, tDentStorage.Slice(tStart, tCount), inViewport, inFrameIndex);
			}
		}
	}

	private DynamicBatch GetDynamicBatch(PartModelDynamic inModel, out int outIndex)
	{
		if (_dynamicBatchIndexByModel.TryGetValue(inModel, out int tIndex))
		{
			outIndex = tIndex;
			return _dynamicBatches[tIndex];
		}
		outIndex = _dynamicBatches.Count;
		_dynamicBatchIndexByModel[inModel] = outIndex;
		DynamicBatch tBatch = Rent(_dynamicBatchPool);
		tBatch.Model = inModel;
		_dynamicBatches.Add(tBatch);
		return tBatch;
	}

	/// <summary>
	/// Starts from the full part's dynamic flags, emissive colour and wetness, which are all zero
	/// when the state index is -1. The part's own interaction bits are then ORed on top.
	/// </summary>
	private void WriteState(Batch inBatch, int inSlot, Part inFullPart)
	{
		int tStateBitFlags = 0;
		uint tEmissiveColor = 0;
		float tWetness = 0f;
		int tStateIndex = inBatch.DynamicStateSlots[inSlot];
		if (tStateIndex >= 0)
		{
			ref FullPartDynamicState tFullState = ref CollectionsMarshal.AsSpan(_fullPartDynamicStates)[tStateIndex];
			tStateBitFlags = tFullState.StateBitFlags;
			tEmissiveColor = tFullState.EmissiveColor;
			tWetness = tFullState.Wetness;
		}

		bool tHighlightedVehicleEditor = inFullPart.HighlightedExcludingFuelFlow;
		bool tHighlightedForFuelFlow = inFullPart.HighlightedForFuelFlow;
		if (tHighlightedVehicleEditor || tHighlightedForFuelFlow)
		{
			tStateBitFlags |= StateBit.HIGHLIGHTED;
		}
		if (inFullPart.Grabbed)
		{
			tStateBitFlags |= StateBit.GRABBED;
		}
		if (inFullPart.FakeTranslucent)
		{
			tStateBitFlags |= StateBit.FAKE_TRANSLUCENT;
		}
		if (inFullPart.Selected)
		{
			tStateBitFlags |= StateBit.SELECTED;
		}
		if (inFullPart.SelectedConnected)
		{
			tStateBitFlags |= StateBit.SELECTED_CONNECTED;
		}
		if (inFullPart.SelectedDisconnected)
		{
			tStateBitFlags |= StateBit.SELECTED_DISCONNECTED;
		}
		// Example: a part highlighted only for fuel flow gets HIGHLIGHTED and HIGHLIGHT_GREEN (1 |
		// 1024 = 1025). A part also highlighted in the editor gets HIGHLIGHTED only.
		if (tHighlightedForFuelFlow && !tHighlightedVehicleEditor)
		{
			tStateBitFlags |= StateBit.HIGHLIGHT_GREEN;
		}
		inBatch.StateBitFlags[inSlot] = tStateBitFlags;
		inBatch.EmissiveColors[inSlot] = tEmissiveColor;
		inBatch.Wetness[inSlot] = tWetness;
	}

	// <summary>
	// Per-viewport Compose for static parts. In raytraced IVA viewports every slot
	// is added through AddInstance; otherwise the batch's instances are appended to
	// the model's per-viewport lists and dented slots get their dents registered.
	// </summary>
	public void Compose(in double4x4 inMatrixVehicleAsmb2Ego, bool inIsEditedVehicle, IViewport inViewport, int inFrameIndex)
	{
		if (!ViewportEx.HasAny(inViewport, ViewportOptionFlags.RenderPartModels))
		{
			return;
		}
		float4x4 tAsmb2Ego = float4x4.Pack(inMatrixVehicleAsmb2Ego);
		bool tIsInteriorPrimary = ViewportEx.RendersInterior(inViewport);
		int tSharedFlags = 0;
		if (inIsEditedVehicle)
		{
			tSharedFlags |= 16;
		}
		if (tIsInteriorPrimary)
		{
			tSharedFlags |= 32;
		}
		// When dents are off, tDents stays null, so the dented-slot loop below needs DentedSlots
		// to be empty in that case.
		bool tDentsEnabled = _dentCacheDentsEnabled;
		PartModelDentBuffers tDents = tDentsEnabled ? PartModel.Shared.ViewportData.Get(inViewport).Dents : null;
		foreach (Batch tBatch in _batches)
		{
			// Empty batches remain after a rebuild for models that are no longer present.
			if (tBatch.Count == 0)
			{
				continue;
			}
			PartModel tModel = tBatch.Model;
			Span<Dent> tDentStorage = CollectionsMarshal.AsSpan(tBatch.DentStorage);
			// In raytraced IVA viewports, any model with a raytracing mode, shadow proxies
			// included, takes the per-instance path. The shadow-proxy and interior checks below do
			// not apply to them.
			if (Program.Instance.IsRaytracingActive
				&& ViewportEx.HasAll(inViewport, ViewportOptionFlags.UseRaytracing)
				&& inViewport.Mode == CameraMode.IVA
				&& tModel.Template.RayTracing != PartModelModule.RaytracingMode.None)
			{
				for (int t = 0; t < tBatch.Count; t++)
				{
					var tInstance = ToPerInstanceData(tBatch, t, in tAsmb2Ego, tSharedFlags);
					(int tStart, int tLen) = tBatch.DentRanges[t];
					if (tLen == 0)
					{
						tModel.AddInstance(tInstance, inViewport, inFrameIndex);
						continue;
					}
					tModel.AddInstance(tInstance, tDentStorage.Slice(tStart, tLen),
						inViewport, inFrameIndex);
				}
				continue;
			}
			// Models that take part in raytraced shadows only through their shadow
			// proxy are skipped here.
			if (tModel.Template.RayTracing == PartModelModule.RaytracingMode.ShadowProxy)
			{
				continue;
			}
			// Skip interior-only contributions when rendering exterior viewports.
			if (tModel.Template.Internal && !tIsInteriorPrimary)
			{
				continue;
			}
			PartModel.ViewportData tViewportData = PartModel.ViewportData.Get(tModel, inViewport);
			// Both per-viewport lists grow by Count from the same base, so the batch's instance i
			// sits at the same index in InstanceList and DentInstanceList. This holds as long as
			// the two lists had equal length on entry.
			int tDentVecBaseFirst = tViewportData.InstanceList.Count;
			CollectionsMarshal.SetCount(tViewportData.InstanceList, tDentVecBaseFirst + tBatch.Count);
			CollectionsMarshal.SetCount(tViewportData.DentInstanceList, tDentVecBaseFirst + tBatch.Count);
			Span<PartModel.PerInstanceData> tInstanceSpan
				= CollectionsMarshal.AsSpan(tViewportData.InstanceList).Slice(tDentVecBaseFirst);
			Span<PerInstanceDent> tDentFlagSpan
				= CollectionsMarshal.AsSpan(tViewportData.DentInstanceList).Slice(tDentVecBaseFirst);
			for (int t = 0; t < tBatch.Count; t++)
			{
				tInstanceSpan[t] = ToPerInstanceData(tBatch, t, in tAsmb2Ego, tSharedFlags);
			}
			// Every new entry starts undented, and only slots listed in DentedSlots receive a dent
			// handle from the viewport buffers.
			tDentFlagSpan.Fill(PerInstanceDent.Undented);
			List<int> tDentedSlots = tBatch.DentedSlots;
			for (int u = 0; u < tDentedSlots.Count; u++)
			{
				int t = tDentedSlots[u];
				(int tStart, int tLen) = tBatch.DentRanges[t];
				tDentFlagSpan[t] = tDents.AddDents(inFrameIndex,
					tDentStorage.Slice(tStart, tLen));
			}
		}
	}

	/// <summary>
	/// Multiplies the slot matrix by the vehicle-to-ego matrix and ORs the shared bits onto the
	/// slot flags; emissive colour and wetness pass through unchanged.
	/// </summary>
	private static PartModel.PerInstanceData ToPerInstanceData(Batch inBatch, int inSlot,
		in float4x4 inMatrixAsmb2Ego, int inSharedBitFlags)
	{
		return new PartModel.PerInstanceData
		{
			ModelMatrix = inBatch.Matrices[inSlot] * inMatrixAsmb2Ego,
			StateBitFlag = inBatch.StateBitFlags[inSlot] | inSharedBitFlags,
			EmissiveColor = inBatch.EmissiveColors[inSlot],
			Wetness = inBatch.Wetness[inSlot]
		};
	}

	/// <summary>
	/// Same lookup-or-rent scheme as GetGlassBatch, for static models.
	/// </summary>
	private Batch GetBatch(PartModel inModel, out int outIndex)
	{
		if (_batchIndexByModel.TryGetValue(inModel, out int tIndex))
		{
			outIndex = tIndex;
			return _batches[tIndex];
		}
		outIndex = _batches.Count;
		_batchIndexByModel[inModel] = outIndex;
		Batch tBatch = Rent(_batchPool);
		tBatch.Model = inModel;
		_batches.Add(tBatch);
		return tBatch;
	}

	/// <summary>
	/// Example: a ratio of 0.75 gives lerp 0.5 and Rgb(0.5, 1, 0); a ratio of 0.3 gives lerp 0.2
	/// and Rgb(1, 0.2, 0). A ratio in (0, 0.25] gives red. Zero, negative or NaN ratios fail every
	/// comparison and give black.
	/// </summary>
	private static Color.Preset BatteryStatusColor(float inChargeRatio)
	{
		if (inChargeRatio > 0.5f)
		{
			float tLerp = (inChargeRatio - 0.5f) / 0.5f;
			float4 tColorLerp = float4.Rgb(float.Lerp(1f, 0f, tLerp), 1f, 0f);
			return tColorLerp;
		}
		if (inChargeRatio > 0.25f)
		{
			float tLerp = (inChargeRatio - 0.25f) / 0.25f;
			float4 tColorLerp = float4.Rgb(1f, float.Lerp(0f, 1f, tLerp), 0f);
			return tColorLerp;
		}
		if (inChargeRatio > 0f)
		{
			return Color.Red;
		}
		return Color.Black;
	}

	/// <summary>
	/// Empties all three shared pools. DebugBatchPoolCount then reports the static pool only.
	/// </summary>
	internal static void DebugClearBatchPool()
	{
		using (_batchPoolLock.EnterScope())
		{
			_batchPool.Clear();
			_dynamicBatchPool.Clear();
			_glassBatchPool.Clear();
		}
	}

	internal static int DebugBatchPoolCount
	{
		get
		{
			using (_batchPoolLock.EnterScope())
			{
				return _batchPool.Count;
			}
		}
	}

	internal bool DebugTransformsDirty => _transformsDirty;

	internal bool DebugAllStatesDirty => _allStatesDirty;

	internal int DebugStatesDirtyPartCount => _statesDirtyParts.Count;

	/// <summary>
	/// The debug copies concatenate the used slots of each batch, in batch order.
	/// </summary>
	internal float4x4[] DebugCopyMatrices()
	{
		List<float4x4> tResult = [];
		foreach (Batch tBatch in _batches)
		{
			tResult.AddRange(new ReadOnlySpan<float4x4>(tBatch.Matrices, 0, tBatch.Count));
		}
		return tResult.ToArray();
	}

	internal int[] DebugCopyStateBitFlags()
	{
		List<int> tResult = [];
		foreach (Batch tBatch in _batches)
		{
			tResult.AddRange(new ReadOnlySpan<int>(tBatch.StateBitFlags, 0, tBatch.Count));
		}
		return tResult.ToArray();
	}

	internal uint[] DebugCopyEmissiveColors()
	{
		List<uint> tResult = [];
		foreach (Batch tBatch in _batches)
		{
			tResult.AddRange(new ReadOnlySpan<uint>(tBatch.EmissiveColors, 0, tBatch.Count));
		}
		return tResult.ToArray();
	}

	internal float[] DebugCopyWetness()
	{
		List<float> tResult = [];
		foreach (Batch tBatch in _batches)
		{
			tResult.AddRange(new ReadOnlySpan<float>(tBatch.Wetness, 0, tBatch.Count));
		}
		return tResult.ToArray();
	}

	internal float4x4[] DebugCopyDynamicMatrices()
	{
		List<float4x4> tResult = [];
		foreach (DynamicBatch tBatch in _dynamicBatches)
		{
			tResult.AddRange(new ReadOnlySpan<float4x4>(tBatch.Matrices, 0, tBatch.Count));
		}
		return tResult.ToArray();
	}

	internal int[] DebugCopyDynamicStateBitFlags()
	{
		List<int> tResult = [];
		foreach (DynamicBatch tBatch in _dynamicBatches)
		{
			tResult.AddRange(new ReadOnlySpan<int>(tBatch.StateBitFlags, 0, tBatch.Count));
		}
		return tResult.ToArray();
	}

	internal float[] DebugCopyDynamicTemperatures()
	{
		List<float> tResult = [];
		foreach (DynamicBatch tBatch in _dynamicBatches)
		{
			tResult.AddRange(new ReadOnlySpan<float>(tBatch.Temperatures, 0, tBatch.Count));
		}
		return tResult.ToArray();
	}

	internal float[] DebugCopyDynamicTfiThicknesses()
	{
		List<float> tResult = [];
		foreach (DynamicBatch tBatch in _dynamicBatches)
		{
			tResult.AddRange(new ReadOnlySpan<float>(tBatch.TfiThicknesses, 0, tBatch.Count));
		}
		return tResult.ToArray();
	}

	internal float[] DebugCopyDynamicWetness()
	{
		List<float> tResult = [];
		foreach (DynamicBatch tBatch in _dynamicBatches)
		{
			tResult.AddRange(new ReadOnlySpan<float>(tBatch.Wetness, 0, tBatch.Count));
		}
		return tResult.ToArray();
	}

	internal int[] DebugCopyGlassStateBitFlags()
	{
		List<int> tResult = [];
		foreach (GlassBatch tBatch in _glassBatches)
		{
			tResult.AddRange(new ReadOnlySpan<int>(tBatch.StateBitFlags, 0, tBatch.Count));
		}
		return tResult.ToArray();
	}

	internal (int Offset, int Len)[] DebugCopyDentRanges()
	{
		List<(int Offset, int Len)> tResult = [];
		foreach (Batch tBatch in _batches)
		{
			tResult.AddRange(new ReadOnlySpan<(int Offset, int Len)>(tBatch.DentRanges, 0, tBatch.Count));
		}
		return tResult.ToArray();
	}

	/// <summary>
	/// Copies whole Parts arrays, so unused tail slots appear as null entries.
	/// </summary>
	internal Part[] DebugCopyAllStaticPartSlots()
	{
		List<Part> tResult = [];
		foreach (Batch tBatch in _batches)
		{
			tResult.AddRange(tBatch.Parts);
		}
		return tResult.ToArray();
	}

	internal PartModelDynamicModule[] DebugCopyAllDynamicModuleSlots()
	{
		List<PartModelDynamicModule> tResult = [];
		foreach (DynamicBatch tBatch in _dynamicBatches)
		{
			tResult.AddRange(tBatch.Modules);
		}
		return tResult.ToArray();
	}

	internal Part[] DebugCopyAllGlassPartSlots()
	{
		List<Part> tResult = [];
		foreach (GlassBatch tBatch in _glassBatches)
		{
			tResult.AddRange(tBatch.Parts);
		}
		return tResult.ToArray();
	}

	/// <summary>
	/// Returns the flags of the first static slot that holds the part, or -1 when no slot does.
	/// </summary>
	internal int DebugStateBitFlagsOf(Part inPart)
	{
		foreach (Batch tBatch in _batches)
		{
			for (int t = 0; t < tBatch.Count; t++)
			{
				if (ReferenceEquals(tBatch.Parts[t], inPart))
				{
					return tBatch.StateBitFlags[t];
				}
			}
		}
		return -1;
	}

	/// <summary>
	/// Parallel per-slot arrays, all indexed by slot and kept the same length; entries at or above
	/// Count are unused.
	/// </summary>
	private sealed class Batch
	{
		public PartModel Model;
		public Part[] Parts = new Part[16];
		/// <summary>
		/// Index into _fullPartDynamicStates, or -1 when the slot's full part has no state.
		/// </summary>
		public int[] DynamicStateSlots = new int[16];
		public int Count;
		/// <summary>
		/// Slot count tallied by a rebuild's first pass and read only to size the arrays.
		/// </summary>
		public int PendingCount;
		public float4x4[] Matrices = new float4x4[16];
		public int[] StateBitFlags = new int[16];
		public uint[] EmissiveColors = new uint[16];
		public float[] Wetness = new float[16];
		// Per-slot ranges into DentStorage: Parts[i] -> DentStorage[DentRanges[i].Offset..+Len].
		public (int Offset, int Len)[] DentRanges = new (int, int)[16];
		public readonly List<Dent> DentStorage = [];
		// Slots with non-empty dent ranges. Empty-range slots write the undented sentinel.
		public readonly List<int> DentedSlots = [];

		/// <summary>
		/// Resizes every array together, and Array.Resize keeps the existing entries. Example: 16
		/// slots and a need for 20 grow all arrays to 32.
		/// </summary>
		public void EnsureCapacity(int inCount)
		{
			if (inCount <= Parts.Length)
			{
				return;
			}

			int tCapacity = GrownSlotCapacity(Parts.Length, inCount);
			Array.Resize(ref Parts, tCapacity);
			Array.Resize(ref DynamicStateSlots, tCapacity);
			Array.Resize(ref Matrices, tCapacity);
			Array.Resize(ref StateBitFlags, tCapacity);
			Array.Resize(ref EmissiveColors, tCapacity);
			Array.Resize(ref Wetness, tCapacity);
			Array.Resize(ref DentRanges, tCapacity);
		}

		/// <summary>
		/// When full, asks for room according to SlotCountForAdd, so growth keeps doubling even
		/// past MAX_POOLED_SLOTS.
		/// </summary>
		public int Add()
		{
			if (Count == Parts.Length)
			{
				EnsureCapacity(SlotCountForAdd(Count));
			}
			return Count++;
		}
	}

	/// <summary>
	/// Like Batch, plus the module per slot and the temperature fields, without emissive colour.
	/// </summary>
	private sealed class DynamicBatch
	{
		public PartModelDynamic Model;
		public PartModelDynamicModule[] Modules = new PartModelDynamicModule[16];
		public Part[] Parts = new Part[16];
		public int[] DynamicStateSlots = new int[16];
		public int Count;
		public int PendingCount;
		public float4x4[] Matrices = new float4x4[16];
		public int[] StateBitFlags = new int[16];
		public float[] Temperatures = new float[16];
		public float[] TfiThicknesses = new float[16];
		public float[] Wetness = new float[16];
		// Per-slot ranges into DentStorage: Modules[i] -> DentStorage[DentRanges[i].Offset..+Len].
		public (int Offset, int Len)[] DentRanges = new (int, int)[16];
		public readonly List<Dent> DentStorage = [];
		// Slots with non-empty dent ranges.
		public readonly List<int> DentedSlots = [];

		public void EnsureCapacity(int inCount)
		{
			if (inCount <= Modules.Length)
			{
				return;
			}

			int tCapacity = GrownSlotCapacity(Modules.Length, inCount);
			Array.Resize(ref Modules, tCapacity);
			Array.Resize(ref Parts, tCapacity);
			Array.Resize(ref DynamicStateSlots, tCapacity);
			Array.Resize(ref Matrices, tCapacity);
			Array.Resize(ref StateBitFlags, tCapacity);
			Array.Resize(ref Temperatures, tCapacity);
			Array.Resize(ref TfiThicknesses, tCapacity);
			Array.Resize(ref Wetness, tCapacity);
			Array.Resize(ref DentRanges, tCapacity);
		}

		public int Add()
		{
			if (Count == Modules.Length)
			{
				EnsureCapacity(SlotCountForAdd(Count));
			}
			return Count++;
		}
	}

	/// <summary>
	/// A reduced Batch: each slot keeps only its part, matrix and state flags.
	/// </summary>
	private sealed class GlassBatch
	{
		public PartModelGlass Model;
		public Part[] Parts = new Part[16];
		public int Count;
		public int PendingCount;
		public float4x4[] Matrices = new float4x4[16];
		public int[] StateBitFlags = new int[16];

		public void EnsureCapacity(int inCount)
		{
			if (inCount <= Parts.Length)
			{
				return;
			}

			int tCapacity = GrownSlotCapacity(Parts.Length, inCount);
			Array.Resize(ref Parts, tCapacity);
			Array.Resize(ref Matrices, tCapacity);
			Array.Resize(ref StateBitFlags, tCapacity);
		}

		public int Add()
		{
			if (Count == Parts.Length)
			{
				EnsureCapacity(SlotCountForAdd(Count));
			}
			return Count++;
		}
	}

	/// <summary>
	/// Example: current 0 and required 10 give 10; current 8 and required 10 give 16.
	/// </summary>
	private static int GrownCapacity(int inCurrent, int inRequired)
	{
		return Math.Max(inRequired, inCurrent * 2);
	}

	/// <summary>
	/// Example: current 4096 and required 4097 give 4097 through EnsureCapacity, while Add asks for
	/// 8192 through SlotCountForAdd.
	/// </summary>
	private static int GrownSlotCapacity(int inCurrent, int inRequired)
	{
		// Doubling growth capped at MAX_POOLED_SLOTS, never below the required count.
		return Math.Max(inRequired, Math.Min(inCurrent * 2, MAX_POOLED_SLOTS));
	}

	/// <summary>
	/// Below MAX_POOLED_SLOTS it asks for one more slot and lets GrownSlotCapacity double. At or
	/// above that cap it asks for twice the count, because the capped doubling would otherwise grow
	/// by one slot per Add.
	/// </summary>
	private static int SlotCountForAdd(int inCount)
	{
		if (inCount >= MAX_POOLED_SLOTS)
		{
			return inCount * 2;
		}
		return inCount + 1;
	}

	/// <summary>
	/// EnsureCapacity(0) only reads the current capacity; growth then doubles it, as in
	/// GrownCapacity.
	/// </summary>
	private static void EnsureDictionaryCapacity<TKey>(Dictionary<TKey, int> inDictionary,
		int inRequired) where TKey : notnull
	{
		int tCurrent = inDictionary.EnsureCapacity(0);
		if (inRequired > tCurrent)
		{
			inDictionary.EnsureCapacity(GrownCapacity(tCurrent, inRequired));
		}
	}

	/// <summary>
	/// Returns a span over an array that only ever grows. Earlier contents are not cleared, so each
	/// pass writes every entry before reading it.
	/// </summary>
	private Span<int> RentModuleBatchIndices(int inCount)
	{
		if (_moduleBatchIndices.Length < inCount)
		{
			_moduleBatchIndices = new int[GrownCapacity(_moduleBatchIndices.Length, inCount)];
		}
		return _moduleBatchIndices.AsSpan(0, inCount);
	}

	/// <summary>
	/// Prepends a ref: the new ref points at the part's previous head, or -1, and the head becomes
	/// the new ref's index. Example: refs added at 5 and then 9 for one part give head 9, with 9
	/// -&gt; 5 and 5 -&gt; -1.
	/// </summary>
	private static void PushSlotRef(Dictionary<Part, int> inHeadByPart, List<PartSlotRef> inSlotRefs,
		Part inPart, int inBatchIndex, int inSlot)
	{
		ref int tNextSlot = ref CollectionsMarshal.GetValueRefOrAddDefault(
			inHeadByPart, inPart, out bool tPartExists);
		int tNextIndex = tPartExists ? tNextSlot : -1;
		tNextSlot = inSlotRefs.Count;
		inSlotRefs.Add(new PartSlotRef
		{
			BatchIndex = inBatchIndex,
			Slot = inSlot,
			NextIndex = tNextIndex
		});
	}

	// Caches the last lookup so consecutive modules on the same full part skip the
	// dictionary probe; -1 when the part has no full-part state.
	private int FullPartStateIndex(Part inFullPart, ref Part ioCachedFullPart, ref int ioCachedIndex)
	{
		// With the initial cache of (null, -1), a null full part returns -1 without a dictionary
		// lookup.
		if (ReferenceEquals(inFullPart, ioCachedFullPart))
		{
			return ioCachedIndex;
		}
		ioCachedFullPart = inFullPart;
		ioCachedIndex = _dynamicStateIndexByPart.GetValueOrDefault(inFullPart, -1);
		return ioCachedIndex;
	}

	/// <summary>
	/// No state index means the matrix is computed from the part. A part without PartParent uses
	/// the cached matrix. A part one level below a root multiplies its local matrix by the cached
	/// matrix at the state index. Deeper parts compute their matrix in full.
	/// </summary>
	private double4x4 ComputeMatrixFromFullPart(Part inPart, int inFullPartStateIndex)
	{
		if (inFullPartStateIndex < 0)
		{
			return inPart.ComputeMatrixAsmb2VehicleAsmb();
		}
		var tFullPartPart = inPart.PartParent;
		if (tFullPartPart == null)
		{
			return _fullPartMatrices[inFullPartStateIndex];
		}
		return tFullPartPart.PartParent == null
			? inPart.MatrixAsmb2ParentAsmb * _fullPartMatrices[inFullPartStateIndex]
			: inPart.ComputeMatrixAsmb2VehicleAsmb();
	}

	/// <summary>
	/// Indexed by position in inTree.Parts to match the state indices. This holds because
	/// RefreshFullPartDynamicState has already aligned the state list with the tree in this build.
	/// </summary>
	private void RefreshFullPartMatrices(PartTree inTree)
	{
		ReadOnlySpan<Part> tFullParts = inTree.Parts;
		if (_fullPartMatrices.Length < tFullParts.Length)
		{
			_fullPartMatrices = new double4x4[GrownCapacity(_fullPartMatrices.Length, tFullParts.Length)];
		}
		for (int t = 0; t < tFullParts.Length; t++)
		{
			_fullPartMatrices[t] = tFullParts[t].ComputeMatrixAsmb2VehicleAsmb();
		}
	}

	/// <summary>
	/// Pops a pooled batch under the shared lock, or creates a new one when the pool is empty.
	/// </summary>
	private static TBatch Rent<TBatch>(Stack<TBatch> inPool) where TBatch : class, new()
	{
		using (_batchPoolLock.EnterScope())
		{
			return inPool.TryPop(out TBatch tBatch) ? tBatch : new TBatch();
		}
	}

	/// <summary>
	/// StateIndex addresses both _fullPartDynamicStates and inTree.Parts, and WetnessFirst with
	/// WetnessCount give the owner's run in _dynamicStateWetness.
	/// </summary>
	private struct DynamicStateOwner
	{
		public int StateIndex;
		public Battery StatusLightBattery;
		public int WetnessFirst;
		public int WetnessCount;
	}

	// Per full part: the state bits, emissive colour and wetness contributed by its
	// light switch, status-light battery and wetness modules.
	private struct FullPartDynamicState
	{
		public Part Part;
		public int StateBitFlags;
		public uint EmissiveColor;
		public float Wetness;
	}

	// <summary>
	// PartSlot* are singly-linked intrusive lists per Part. _partSlotRefs flattens every
	// static slot in pass order; _slotHeadByPart[Part] holds the head. Each ref stores
	// its successor, next=-1 terminates.
	// </summary>
	private struct PartSlotRef
	{
		public int BatchIndex;
		public int Slot;
		public int NextIndex;
	}

	/// <summary>
	/// Its batch and slot indices stay valid until the next RebuildDynamic, which rebuilds this
	/// list.
	/// </summary>
	private struct SimDrivenDynamicSlot
	{
		public int BatchIndex;
		public int Slot;
		public PartModelDynamicModule Module;
		public bool HasGimbal;
		public bool HasFxTemperature;
	}

	/// <summary>
	/// Bit values ORed into each slot's state word; Compose adds the shared per-call bits on top at
	/// draw time.
	/// </summary>
	private static class StateBit
	{
		public const int HIGHLIGHTED = 1;
		public const int GRABBED = 2;
		public const int FAKE_TRANSLUCENT = 4;
		public const int SELECTED = 1 << 3;
		public const int NO_CELESTIAL_SHADOWS = 1 << 4;
		public const int NO_PLANET_SHINE = 1 << 5;
		public const int NO_EMISSIVE = 1 << 6;
		public const int ADD_EMISSIVE_COLOR = 1 << 7;
		public const int SELECTED_CONNECTED = 1 << 8;
		public const int SELECTED_DISCONNECTED = 1 << 9;
		public const int HIGHLIGHT_GREEN = 1 << 10;
	}
}
