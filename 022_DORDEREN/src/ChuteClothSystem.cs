using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Management for chute canopy cloth
/// </summary>
public static class ChuteClothSystem
{
	/// <summary>
	/// Physical canopy immune to warp-target jitter
	/// </summary>
	private const float DEPLOY_BLEND_PHYSICS_WEIGHT = 0.5f;

	/// <summary>
	/// In-flight fill at/above which canopy forces/attractors are fully inward;
	/// signed 1→0 ramp remains across TwistReconcile, with forces restored by the 0.5s fade-in.
	/// </summary>
	private const float LIMP_CANOPY_FILL = 0.5f;

	/// <summary>
	/// Canopy fade duration in seconds.
	/// </summary>
	private const float FADE_DURATION_S = 2f;

	/// <summary>
	/// Time the canopy must stay settled before it may sleep.
	/// </summary>
	private const float SLEEP_SETTLE_SECONDS = 0.5f;

	/// <summary>
	/// Node speed at/below which the canopy counts as settled.
	/// </summary>
	private const float SLEEP_MAX_NODE_SPEED_MPS = 0.05f;

	/// <summary>
	/// Fill at/below which a parked canopy may sleep.
	/// </summary>
	private const float SLEEP_MAX_FILL = 0.02f;

	/// <summary>
	/// Post-land stream-orientation slew cap. Warp transition slews earliest;
	/// if diverged, may drag "twisted" clip stream (then disappear when culled) until time ellapses.
	/// </summary>
	private const float MAX_ORIENTATION_SLEW_DEG_PER_SEC = 90f;

	/// <summary>
	/// Huge acquire dt to snap to target orientation, as previous landing may have been twisted.
	/// </summary>
	private const float ACQUIRE_ORIENTATION_SNAP_DT_S = 999f;

	/// <summary>
	/// Mode flip extra warp requirement, asymmetric band to prevent thrash
	/// </summary>
	private const double MODE_HYSTERESIS_WARP = 0.5;

	/// <summary>
	/// Release inverse mass hold, deliberately only, for detach jswap detach pulse
	/// then sideways partially isolated, so save canpoy length maintain all pins.
	/// </summary>
	private const float PIN_RELEASE_INV_MASS = 1f;

	/// <summary>
	/// Sim-budget job cost for the profile panel
	/// </summary>
	private const int CLOTH_JOB_COST = 1;

	/// <summary>
	/// Cached spring-mass topology for the parachute canopy.
	/// </summary>
	private static readonly ChuteClothTopology _topology = ChuteClothTopology.Build(8, 4);

	/// <summary>
	/// All tickets.
	/// </summary>
	private static readonly List<ChuteClothEntry> _entries = [];

	/// <summary>
	/// Bepu states awaiting sim-thread deallocation after pool release.
	/// </summary>
	private static readonly List<ChuteBepuClothState> _pendingBepuDispose = [];

	/// <summary>
	/// Guards <see cref="_pendingAcquire"/> between main thread (chute / stage _hasCanopy works )
	/// and sim consume point
	/// </summary>
	private static readonly object _pendingAcquireLock = new();

	/// <summary>
	/// Chutes requesting cloth state acquire at the sim consume point
	/// </summary>
	private static readonly List<Parachute> _pendingAcquire = [];

	/// <summary>
	/// Reusable shallow copy while draining <see cref="_pendingAcquire"/> under <see cref="_pendingAcquireLock"/>.
	/// </summary>
	private static readonly List<Parachute> _acquireScratch = [];

	/// <summary>
	/// Mode hysteresis memory, sim-thread only
	/// </summary>
	private static ChuteClothMode _lastSelectedMode = ChuteClothMode.Off;

	/// <summary>
	/// Shared cloth topology used by every chute.
	/// </summary>
	public static ChuteClothTopology Topology
	{
		get => _topology;
	}

	/// <summary>
	/// Exposed for debug only; effective mode band for current <see cref="Universe.GetSimulationSpeed"/> speed.
	/// </summary>
	public static ChuteClothMode CurrentMode => 
		SelectModeWithHysteresis(Universe.GetSimulationSpeed(), _lastSelectedMode);

	/// <summary>
	/// Main thread, once a frame after the vehicle solvers: takes the chutes that asked for cloth,
	/// drops the entries of chutes whose canopy is gone, poses each canopy on its attractor targets
	/// (its state, fill, reef and line extension, streamed along its canopy direction) and hands the
	/// poses to the chutes' front buffers.
	/// </summary>
	public static void SnapshotAndKick(float dt)
	{
		Profiler.MainThread.Begin(Profiler.Tag.ChuteClothSnapshotAndKick);
		ConsumeAcquireRequests();
		AdvanceSelectedMode();
		for (int i = _entries.Count - 1; i >= 0; i--)
		{
			ChuteClothEntry entry = _entries[i];
			if (!entry.Chute.HasCanopy)
			{
				ReleaseEntryAt(i);
				continue;
			}

			entry.ClipCanopyValid = UpdateAttractorTargets(entry.State, entry.Chute, entry.ClipCanopyBuffer, entry.ClipBoneScales, dt, ref entry.ClipFillCache);
			ChuteClothForces.ReseedFromAttractors(_topology, entry.State);
			ChuteCanopyBones.ComputeDeltas(_topology, entry.State.Positions, entry.State.BoneDeltas);
			entry.JobQueuedThisKick = false;
		}
		ApplyResults();
		Profiler.MainThread.End();
	}

	/// <summary>
	/// Main thread: copy each entry’s scratch solved positions into the chute’s back canopy buffers and front swap.
	/// </summary>
	public static void ApplyResults()
	{
		Profiler.MainThread.Begin(Profiler.Tag.ChuteClothApplyResults);
		for (int i = 0; i < _entries.Count; i++)
		{
			ChuteClothEntry entry = _entries[i];
			if (entry.Asleep)
				continue;
			Parachute chute = entry.Chute;

			// store it
			Ellatix.Numerics.float3[] pos = chute.ClothPositionsFront == chute.ClothPositionsA 
				? chute.ClothPositionsB 
				: chute.ClothPositionsA;

			// The copy length is NodeCount, so both position arrays must hold at least NodeCount
			// elements; acquire allocates them at exactly that size.
			Array.Copy(entry.State.Positions, pos, _topology.NodeCount);
			chute.ClothPositionsFront = pos;

			Ellatix.Numerics.floatQuat[] front = chute.ClothBoneDeltasFront == chute.ClothBoneDeltasA
				? chute.ClothBoneDeltasB
				: chute.ClothBoneDeltasA;

			// 33 bone deltas are copied here and 34 scales below. These counts must match the
			// sizes allocated on acquire.
			Array.Copy(entry.State.BoneDeltas, front, 33);
			chute.ClothBoneDeltasFront = front;

			// most times canopy len == clip len. clip scales come through unchanged,
			// but in the line stretch/disreef fade, the canopy has to be scaled to fit the lines
			float[] scales = chute.ClothBoneScalesFront == chute.ClothBoneScalesA
				? chute.ClothBoneScalesB 
				: chute.ClothBoneScalesA;

			// When the clip does not drive scale, the scales are reset to 1 each frame. This stops
			// stale clip scales from staying on the canopy.
			if (entry.ScaleClipDriven)
			{
				Array.Copy(entry.ClipBoneScales, scales, 34);
			}
			else
			{
				Array.Fill(scales, 1f, 0, 34);
			}
			chute.ClothBoneScalesFront = scales;

			// Line samples are published only if a job ran in this kick and produced output. In
			// every other case they are marked invalid, so stale samples from an earlier frame are
			// never drawn.
			if (entry.JobQueuedThisKick)
			{
				SplineRenderer.TRSComponents[]? lineSamples = entry.Job.LineSamplesOut;
				if (lineSamples != null)
				{
					chute.ClothLineSamplesFront = lineSamples;
					chute.ClothLineSamplesValid = true;
					continue;
				}
			}
			chute.ClothLineSamplesValid = false;
		}
		Profiler.MainThread.End();
	}

	/// <summary>
	/// Re‑assert the clip canopy over the solved canopy after simulation.
	/// </summary>
	/// <remarks>Solved canopy is applied on clip attractors, but cloth could move beyond
	/// intial attractor targets.</remarks>
	/// <param name="state">Cloth state whose first N nodes are overwritten with rigid clip pose</param>
	/// <param name="clipCanopyBuffer">Filled clip canopy buffer</param>
	private static void OverwriteSolvedCanopy(ChuteClothState state, Ellatix.Numerics.float3[] clipCanopyBuffer)
	{
		Ellatix.Numerics.float3 confluence = state.Positions[_topology.ConfluenceIndex];
		// A non-finite confluence would spread NaN into every canopy node, so the solved pose is
		// left as it is.
		if (!ChuteCanopyBones.IsFinite(confluence))
			return;

		int canopyNodeCount = _topology.CanopyNodeCount;
		for (int n = 0; n < canopyNodeCount; n++)
		{
			// Canopy nodes are rigidly set to the clip pose around the solved confluence.
			// Velocities are zeroed so the next step does not push them away from that pose again.
			state.Positions[n] = confluence 
				+ Float3Ex.Transform(clipCanopyBuffer[n], state.AttractorOrientation);
			state.Velocities[n] = float3.Zero;
		}
		// This flag marks the positions as changed outside the solver.
		state.PositionsDirty = true;
	}

	/// <summary>
	/// Debug connection for the canopy drop origin and rotation.
	/// </summary>
	/// <param name="chute">Chute whose cloth state is queried.</param>
	/// <param name="originLocal">Set to <see cref="ChuteClothState.TerrainOriginLocal"/> when available.</param>
	/// <param name="rotLocal">Set to <see cref="ChuteClothState.TerrainRotLocal"/> when available.</param>
	public static bool TryGetTerrainDebugPose(Parachute chute, out Ellatix.Numerics.float3 originLocal, out Ellatix.Numerics.floatQuat rotLocal)
	{
		ChuteClothState? state = FindState(chute);
		if (state != null && state.HasTerrainMesh)
		{
			originLocal = state.TerrainOriginLocal;
			rotLocal = state.TerrainRotLocal;
			return true;
		}
		originLocal = default;
		rotLocal = default;
		return false;
	}

	/// <summary>
	/// Environment entry count of the chute's cloth state.
	/// </summary>
	/// <returns>Count of environment entries, or -1 when the chute has no cloth state.</returns>
	/// <param name="chute"></param>
	public static int GetEnvironmentEntryCount(Parachute chute) => 
		FindState(chute)?.EnvironmentEntryCount ?? -1;

	/// <summary>
	/// Debug diagnostics for the chutes terrain mesh meshversion
	/// </summary>
	/// <param name="chute">Chute whose state is queried</param>
	/// <param name="hasMesh">True when <see cref="ChuteClothState.TerrainMesh"/> exists</param>
	/// <param name="meshVersion">Carried in CPU mesh</param>
	/// <param name="solverVersion">Version stamped on cached body/shape, null if not applied.</param>
	public static bool TryGetTerrainDebugVersions(Parachute chute, out bool hasMesh, out int meshVersion, out int? solverVersion)
	{
		ChuteClothState? state = FindState(chute);
		if (state != null)
		{
			hasMesh = state.HasTerrainMesh;
			meshVersion = state.TerrainMeshVersion;
			solverVersion = state.Bepu?.TerrainMeshCacheVersionForDebug;
			return true;
		}
		hasMesh = false;
		meshVersion = 0;
		solverVersion = null;
		return false;
	}


	/// <summary>
	/// Find the targeted chute state
	/// </summary>
	/// <param name="chute">Chute whose state to find</param>
	/// <returns>chutestate for the chute, or null if not found</returns>
	private static ChuteClothState? FindState(Parachute chute)
	{
		for (int i = 0; i < _entries.Count; i++)
		{
			if (ReferenceEquals(_entries[i].Chute, chute))
				return _entries[i].State;
		}
		return null;
	}

	/// <summary>
	/// Neighbour node attracts use other clusters live facts
	/// </summary>
	/// <param name="chute">Neighbour node chute</param>
	/// <param name="node">Neighbour cluster node payload</param>
	/// <returns>Canopy centroid in vehicle Body, or <c>NaN</c> x sentinel when there is no canopy</returns>
	private static Ellatix.Numerics.float3 NeighborCanopyCenterBody(Parachute chute, in ChuteClusterNode node)
	{
		ChuteClothState? state = FindState(chute);
		if (state == null)
		{
			// no state, so fall back on estimate
			if (node.DirBody == Ellatix.Numerics.float3.Zero)
					return new Ellatix.Numerics.float3(float.NaN, 0f, 0f);
			return node.AttachBody + (node.LineLength * node.DirBody);
		}

		Ellatix.Numerics.float3[] p = state.Positions;
		int canopyNodeCount = _topology.CanopyNodeCount;
		Ellatix.Numerics.float3 centroid = float3.Zero;
		for (int n = 0; n < canopyNodeCount; n++)
				centroid += p[n];
		// Node positions are relative to the attach point, so the attach point is added to give a
		// body-frame centre.
		return (centroid / canopyNodeCount) + node.AttachBody;
	}

	public static void RequestAcquire(Parachute chute)
	{
		// Duplicate requests are dropped here. ConsumeAcquireRequests also skips chutes that
		// already have an entry.
		lock (_pendingAcquireLock)
		{
			if (!_pendingAcquire.Contains(chute))
				_pendingAcquire.Add(chute);
		}
	}

	/// <summary>
	/// Immediately release any state for a chute, e.g. new chute or chute without canopy via events.
	/// </summary>
	/// <param name="chute">Chute whose cloth should be released</param>
	public static void ReleaseImmediate(Parachute chute)
	{
		// The pending request is removed first. Otherwise a later consume would acquire a fresh
		// state for a chute that was just released.
		lock (_pendingAcquireLock)
			_pendingAcquire.Remove(chute);
		// The loop runs backwards because ReleaseEntryAt removes from the list while it is being
		// iterated.
		for (int i = _entries.Count - 1; i >= 0; i--)
		{
			if (ReferenceEquals(_entries[i].Chute, chute))
				ReleaseEntryAt(i);
		}
	}

	/// <summary>
	/// Sim thread, before cluster/attractor refresh: no solve scratch that used before per frame.
	/// </summary>
	private static void ConsumeAcquireRequests()
	{
		// get lock and copy this frame's requests to a local list
		lock (_pendingAcquireLock)
		{
			if (_pendingAcquire.Count == 0)
				return;

			// The list is copied and cleared under the lock, so the slow per-chute setup runs with
			// the lock released. A request made during setup waits for the next consume.
			_acquireScratch.AddRange(_pendingAcquire);
			_pendingAcquire.Clear();
		}

		foreach (Parachute chute in _acquireScratch)
		{
			if (HasLiveEntry(chute))
				continue;

			ChuteClothState state = ChuteClothPool.Acquire();
			state.Reset(_topology, chute.Tuning.DiameterM, chute.RiserLength);

			// Compute the initial cone direction
			Ellatix.Numerics.float3 outwardBody = ComputeOutwardBody(chute);
			// The outward direction is seeded only when the chute has no canopy direction yet
			// (length² ≤ 1e-8). An existing direction is kept.
			if (chute.CanopyDirBody.LengthSquared() <= 1e-8f && outwardBody.LengthSquared() > 1e-8f)
				chute.CanopyDirBody = outwardBody;

			Ellatix.Numerics.float3[] clipScratch = new Ellatix.Numerics.float3[_topology.CanopyNodeCount];
			float[] clipBoneScales = new float[34];
			Array.Fill(clipBoneScales, 1f);

			// get attrator targets for acquisition
			ClipFillCache overwriteFillCache = new();
			// The huge dt snaps the attractor orientation straight to its target, with no slew.
			bool clipCanopyValid = UpdateAttractorTargets(state, chute, clipScratch, clipBoneScales, ACQUIRE_ORIENTATION_SNAP_DT_S, ref overwriteFillCache);

			// preseed nodes to attractors from seed positions
			ChuteClothForces.ReseedFromAttractors(_topology, state);

			// use clip attractors at acquisition
			if (chute.State == ChuteState.LineStretch && outwardBody.LengthSquared() > 1e-8f)
			{
				Ellatix.Numerics.float3 mortarVelocity = chute.Tuning.MortarVelocityMps * outwardBody;
				// freefall stretch, we need to preseed momentum in velocities
				// unless they are pinned
				for (int i = 0; i < _topology.NodeCount; i++)
				{
					// Pinned nodes (inverse mass 0) keep zero velocity. Only free nodes get the
					// mortar ejection velocity.
					if (state.InvMass[i] != 0f)
						state.Velocities[i] = mortarVelocity;
				}
				state.PositionsDirty = true;
			}

			
			Parachute chuteCached = chute;
			// Buffers are allocated once and reused when a chute is acquired again. Only the A set
			// is filled and made front, because ApplyResults writes into B next.
			chuteCached.ClothPositionsA ??= new Ellatix.Numerics.float3[_topology.NodeCount];
			chuteCached.ClothPositionsB ??= new Ellatix.Numerics.float3[_topology.NodeCount];
			Array.Copy(state.Positions, chute.ClothPositionsA, _topology.NodeCount);
			chute.ClothPositionsFront = chute.ClothPositionsA;

			chute.ClothBoneScalesA ??= new float[34];
			chute.ClothBoneScalesB ??= new float[34];
			// if there is no clip canopy, scales stay raw 1.0 for diameter/riser as inputs are signed.
			if (clipCanopyValid && chute.State is ChuteState.LineStretch or ChuteState.Reefed or ChuteState.Disreefing)
			{
				Array.Copy(clipBoneScales, chute.ClothBoneScalesA, 34);
			}
			else
			{
				Array.Fill(chute.ClothBoneScalesA, 1f, 0, 34);
			}
			chute.ClothBoneScalesFront = chute.ClothBoneScalesA;

			chute.ClothBoneDeltasA ??= new Ellatix.Numerics.floatQuat[33];
			chute.ClothBoneDeltasB ??= new Ellatix.Numerics.floatQuat[33];
			// Deltas are computed from the seeded positions, so the first frame renders a
			// consistent pose before any solve.
			ChuteCanopyBones.ComputeDeltas(_topology, state.Positions, state.BoneDeltas);
			Array.Copy(state.BoneDeltas, chute.ClothBoneDeltasA, 33);

			chute.ClothBoneDeltasFront = chute.ClothBoneDeltasA;
			chute.ClothLineSamplesValid = false;
			chute.ClothLineSamplesA ??= new SplineRenderer.TRSComponents[ChuteLineRender.LocalSampleCount(_topology)];
			chute.ClothLineSamplesB ??= new SplineRenderer.TRSComponents[ChuteLineRender.LocalSampleCount(_topology)];

			// cloth job for this cycle
			ChuteClothJob job = new()
			{
				Topology = _topology,
				State = state,
				ClipCanopy = clipScratch,
				LineSamplesOut = null
			};


			_entries.Add(new ChuteClothEntry
			{
				Chute = chute,
				State = state,
				Job = job,
				ClipCanopyBuffer = clipScratch,
				ClipBoneScales = clipBoneScales,
				ClipCanopyValid = clipCanopyValid,
				ScaleClipDriven = clipCanopyValid && chute.State is
					ChuteState.LineStretch or ChuteState.Reefed
					or ChuteState.Disreefing,
				ClipFillCache = overwriteFillCache
			});
			// we now have a spring mass state
			// scratch buffers for attractor fill update, across the solver job cycles
		}

		// The scratch list is cleared so the next consume starts empty.
		_acquireScratch.Clear();
	}

	/// <summary>
	/// Has live entry yet to be consumed by done/latent request via sim thread
	/// </summary>
	private static bool HasLiveEntry(Parachute chute)
	{
		for (int i = 0; i < _entries.Count; i++)
		{
			if (ReferenceEquals(_entries[i].Chute, chute))
				return true;
		}
		return false;
	}

	/// <summary>
	/// Remove cloth entries
	/// </summary>
	/// <param name="index">Entry Index</param>
	private static void ReleaseEntryAt(int index)
	{
		ChuteClothEntry entry = _entries[index];

		// defer bepu disposal to the sim thread
		ChuteBepuClothState? bepu = entry.State.Bepu;
		if (bepu != null)
		{
			_pendingBepuDispose.Add(bepu);
			entry.State.Bepu = null;
		}
		ChuteClothPool.Release(entry.State);

		// Clearing the front references makes the renderer stop drawing this chute. The A and B
		// arrays stay on the chute for reuse.
		entry.Chute.ClothPositionsFront = null;
		entry.Chute.ClothBoneScalesFront = null;
		entry.Chute.ClothBoneDeltasFront = null;
		entry.Chute.ClothLineSamplesFront = null;
		entry.Chute.ClothLineSamplesValid = false;
		_entries.RemoveAt(index);
	}

	/// <summary>
	/// Sim speed + hysteresis: only forced mode carried between calls.
	/// </summary>
	/// <param name="speed"><see cref="Universe.GetSimulationSpeed"/></param>
	private static ChuteClothMode SelectModeWithHysteresis(double speed, ChuteClothMode lastMode)
	{
		// The threshold is 30 for leaving Off and 30.5 for staying Dynamic. A speed of 30.2 keeps
		// whichever mode was last selected, so speed noise near 30 cannot flip the mode every
		// frame.
		double bandSpeedThreshold = 30d +
		 ((lastMode == ChuteClothMode.Dynamic ? 1 : 0) * MODE_HYSTERESIS_WARP);

		if (speed <= bandSpeedThreshold)
			return ChuteClothMode.Dynamic;
		return ChuteClothMode.Off;
	}

	/// <summary>
	/// Sim thread: advance <see cref="_lastSelectedMode"/> from current speed+hysteresis.
	/// </summary>
	private static ChuteClothMode AdvanceSelectedMode()
	{
		_lastSelectedMode = SelectModeWithHysteresis(Universe.GetSimulationSpeed(), _lastSelectedMode);
		return _lastSelectedMode;
	}

	/// <summary>
	/// Runs the <see cref="ChuteClothMode.Dynamic"/> attractor phase for one entry: snapshot gameplay inputs into
	/// <see cref="ChuteClothState"/>, run <see cref="RunAttractorPhase"/>, output signalling for
	/// <see cref="ChuteClothForces.Step"/>
	/// </summary>
	/// <param name="state">Per cloth pool state</param>
	/// <param name="chute">Chute</param>
	/// <param name="clipCanopyBuffer">Caller owned unbroken scratch</param>
	/// <param name="clipBoneScales">Per canopy bone scale output </param>
	/// <param name="dt">
	/// time span to slew over. positive real seconds for a frame, or <see cref="ACQUIRE_ORIENTATION_SNAP_DT_S"/> at/above
	/// for checkout to snap orientation with no slew.
	/// </param>
	/// <param name="overwriteFillCache">
	/// Per-entry memoization of the clip canopy the post-solve overwrite consumes.
	/// </param>
	/// <returns>True when the clip canopy drives the attractor targets</returns>
	private static bool UpdateAttractorTargets(ChuteClothState state, Parachute chute, Ellatix.Numerics.float3[] clipCanopyBuffer, float[] clipBoneScales, float dt, ref ClipFillCache overwriteFillCache)
	{
		SnapshotAttractorInputs(state, chute, clipCanopyBuffer, clipBoneScales, dt, ref overwriteFillCache);
		RunAttractorPhase(_topology, state, clipCanopyBuffer);
		return state.UseClipTargets;
	}

	/// <summary>
	/// Snapshot all the gameplay inputs and derive the cloth targets
	/// </summary>
	private static void SnapshotAttractorInputs(ChuteClothState state, Parachute chute, Ellatix.Numerics.float3[] clipCanopyBuffer, float[] clipBoneScales, float dt, ref ClipFillCache overwriteFillCache)
	{
		state.CanopyDirBody = chute.CanopyDirBody;
		state.AttractorDt = dt;

		// suppress internal forces, visuals latched
		bool landed = state.LandedShrugDir.LengthSquared() > 0f;
		state.Fill = landed ? 1f : chute.Fill;

		float reef = ComputeReefFactor(chute.State, chute.Tuning.ReefRatio, chute.DisreefProgress);
		state.ReefPressureScale = reef;
		state.TargetReefFactor = reef;
		// HasSurfaceContact is read here, so the line extension follows fill once there is
		// contact.
		state.TargetLineExtension = landed ? 1f : ComputeLineExtension(chute.State, chute.DeployExtension, chute.Fill, HasSurfaceContact(chute));
		state.TargetDiameter = chute.Tuning.DiameterM;
		state.TargetRiserLength = chute.RiserLength;
		state.UseClipTargets = FillClipCanopy(state, chute, clipCanopyBuffer, clipBoneScales, ref overwriteFillCache);
	}

	/// <summary>
	/// Fill clip canopy buffers for one entry and drive scale-purpose lerps
	/// </summary>
	private static bool FillClipCanopy(ChuteClothState state, Parachute chute, Ellatix.Numerics.float3[] clipCanopyBuffer, float[] clipBoneScales, ref ClipFillCache overwriteFillCache)
	{
		// Clip as canopy target ONLY while canopy ownership and free of event leases.
		// Cone rig evaluated at lifecycle clip time, that knows the diameterTarget+riserLengthTarget.
		// Reef ANIM is NOT input to targeting - riser holds the packed cone.
		// Fill uses the D in-flight to drive inflation
		float lineExtension = state.TargetLineExtension;

		if (chute.State == ChuteState.LineStretch && ChuteClipAttractors.TryGetClipLengthS(ChuteClipKind.LineStretch, out float lineStretchLengthS))
		{
			float clipTimeS = Parachute.LineStretchClipTimeS(
				chute.DeployExtension,
				lineStretchLengthS);
			
			
			return FillClipCanopyCached(clipCanopyBuffer, clipBoneScales, ref overwriteFillCache,
				kind: ChuteClipKind.LineStretch, clipTimeS: clipTimeS, traveling: true,
				diameter: chute.Tuning.DiameterM,
				reefFactor: 0.05f,
				fill: state.Fill,
				minFillScale: state.Tuning.MinAttractorFillScale,
				lineExtension: lineExtension);
		}

		// Reef clip phases
		if (TryComputeClipAttractorTiming(chute, out float reefTimeS, out float reefClipReefFactor))
		{
			return FillClipCanopyCached(clipCanopyBuffer, clipBoneScales, ref overwriteFillCache,
				kind: ChuteClipKind.Reefing, clipTimeS: reefTimeS, traveling: false,
				diameter: chute.Tuning.DiameterM,
				reefFactor: reefClipReefFactor,
				fill: state.Fill,
				minFillScale: state.Tuning.MinAttractorFillScale,
				lineExtension: lineExtension);
		}

		// When neither clip applies, the cache is unprimed. A later clip fill then cannot hit on
		// inputs left over from before.
		overwriteFillCache.Primed = false;
		return false;
	}

	/// <summary>
	/// Memoized clip canopy pose fill, at identical inputs, the clip pose cannot evolve.
	/// </summary>
	/// <returns>
	/// <c>true</c> when buffer holds valid clip pose for these inputs (cache hit or fresh fill).
	/// <c>false</c> when not clip clothable (falls back to radius-from-the-clip canopy).
	/// </returns>
	private static bool FillClipCanopyCached(Ellatix.Numerics.float3[] clipCanopyBuffer, float[] clipBoneScales,
		ref ClipFillCache overwriteFillCache, ChuteClipKind kind, float clipTimeS, bool traveling,
		float diameter, float reefFactor, float fill, float minFillScale, float lineExtension)
	{
		// clip pose snapped if all inputs are the same, use cached buffer
		if (overwriteFillCache.Primed
			&& overwriteFillCache.Kind == kind
			&& overwriteFillCache.ClipTimeS == clipTimeS
			&& overwriteFillCache.Traveling == traveling
			&& overwriteFillCache.Diameter == diameter
			&& overwriteFillCache.ReefFactor == reefFactor
			&& overwriteFillCache.Fill == fill
			&& overwriteFillCache.MinFillScale == minFillScale
			&& overwriteFillCache.LineExtension == lineExtension)
		{
			return true;
		}

		// Reefing/Reefed fill Clip path. 
		bool success = ChuteClipAttractors.TryFillCanopyPose(clipCanopyBuffer, clipBoneScales, kind, clipTimeS, traveling, diameter, reefFactor, fill, minFillScale, lineExtension);
		if (!success)
		{
			// A failed fill may have left the buffer partly written, so the cache is unprimed.
			overwriteFillCache.Primed = false;
			return false;
		}

		overwriteFillCache.Primed = true;
		overwriteFillCache.Kind = kind;
		overwriteFillCache.ClipTimeS = clipTimeS;
		overwriteFillCache.Traveling = traveling;
		overwriteFillCache.Diameter = diameter;
		overwriteFillCache.ReefFactor = reefFactor;
		overwriteFillCache.Fill = fill;
		overwriteFillCache.MinFillScale = minFillScale;
		overwriteFillCache.LineExtension = lineExtension;
		return true;
	}


	/// <summary>
	/// Re-orient canopy attractors from <see cref="ChuteClothState"/> inputs, after
	/// <see cref="SnapshotAttractorInputs"/> has been run.
	/// </summary>
	/// <param name="topology">Cloth topology.</param>
	/// <param name="state">Per-entry cloth state (attractors, orientation, target inputs).</param>
	/// <param name="clipCanopyBuffer">
	/// Parachute's existing clip attractor scratch (written by <see cref="FillClipCanopy"/>).
	/// </param>
	internal static void RunAttractorPhase(ChuteClothTopology topology, ChuteClothState state, Ellatix.Numerics.float3[] clipCanopyBuffer)
	{
		bool hasLandedDir = state.LandedShrugDir.LengthSquared() > 0f;
		// A landed lean direction replaces the stream direction, which holds the shrug pose after
		// landing.
		Ellatix.Numerics.float3 streamDirBody = hasLandedDir
			? state.LandedShrugDir
			: ComputeStreamDirectionBody(state.CanopyDirBody, state.GravityLocal);

		var targetOrientation = ChuteClothTopology.OrientationFromDirection(streamDirBody);
		state.AttractorOrientation = SlewOrientation(state.AttractorOrientation, targetOrientation, state.AttractorDt);

		float lineExtension = state.TargetLineExtension;

		// clip canopy overrides flat-circle attractors, positioned by authored part-space poses.
		// vent attach sits at the extended riser length; line length equals riser length so the part pose matches
		if (state.UseClipTargets)
		{
			// The vent attach is on the body Y axis at the extended riser length. For example,
			// extension 0.5 with a 10 m riser gives (0, 5, 0).
			Ellatix.Numerics.float3 venteAttachBody = new(0f, lineExtension * state.TargetRiserLength, 0f);
			topology.FinishCanopyAttractors(
				state.AttractorTargets, clipCanopyBuffer, venteAttachBody,
				state.TargetRiserLength, lineExtension,
				state.AttractorOrientation);
		}
		else
		{
			topology.OrientAndScaleCanopyAttractors(
				state.AttractorTargets, state.TargetDiameter, state.TargetRiserLength,
				state.AttractorOrientation, state.Fill, state.TargetReefFactor,
				state.Tuning.MinAttractorFillScale, lineExtension);
		}

		// some events may have changed the clip pose negatively under reversal events? we need to reseed up the nodes.
		if (state.ReseedRequested)
		{
			ChuteClothForces.ReseedFromAttractors(topology, state);
			state.ReseedRequested = false;
		}
	}

	internal static void RunPostSolvePhase(ChuteClothTopology topology, ChuteClothState state, Ellatix.Numerics.float3[] clipCanopyBuffer)
	{
		// Lifecycle clip provides the authoritative solved canopy state,
		// postsolve overwrite to keep it matching the scaling to fill deploying
		if (state.OverwriteCanopyFromClip)
			OverwriteSolvedCanopy(state, clipCanopyBuffer);

		ChuteCanopyBones.ComputeDeltas(topology, state.Positions, state.BoneDeltas);
	}

	/// <summary>
	/// Clip time and shown reef factor of the reef clip while the chute is in a reef clip phase.
	/// </summary>
	/// <remarks>
	/// We drive the clip from the chute's own lifecycle facts, never from the derived reef factor.
	/// </remarks>
	private static bool TryComputeClipAttractorTiming(Parachute chute, out float clipTimeS, out float clipReefFactor)
	{
		// canopy is in reef progress, wrap
		ChuteState state = chute.State;
		// The Full state also maps onto the reefing clip, presumably at its end.
		bool isReefPhase = state is ChuteState.Reefed or ChuteState.Disreefing or ChuteState.Full;
		if (!isReefPhase)
		{
			clipTimeS = 0f;
			clipReefFactor = 1f;
			return false;
		}

		if (!ChuteClipAttractors.TryGetClipLengthS(ChuteClipKind.Reefing, out float reefClipLengthS))
		{
			clipTimeS = 0f;
			clipReefFactor = 1f;
			return false;
		}

		// Clip time comes from the lifecycle (elapsed reef time and disreef progress). The shown
		// reef factor is then derived from that clip time.
		clipTimeS = Parachute.ReefClipTimeS(chute.State, chute.Tuning.ReefRatio, chute.ReefElapsedS, chute.DisreefProgress, reefClipLengthS);
		clipReefFactor = Parachute.ShownReefFactor(clipTimeS, reefClipLengthS);
		return true;
	}

	/// <summary>
	/// In-flight canopy pin weight by visual state.
	/// vehicle hits surface, the solver stops force the canopy toward the moving pins.
	/// Post-land carry is the <see cref="ChuteClothState.LandedShrugDir"/> lean.
	/// </summary>
	private static float ComputePhysicsWeight(ChuteState state, float fill, bool surfaceContact)
	{
		// While the deploy clips run in flight, the physics weight is held at 0.5. Once the
		// vehicle has surface contact, physics takes full weight.
		if (state is ChuteState.LineStretch or ChuteState.Reefed or ChuteState.Disreefing)
		{
			if (!surfaceContact)
				return DEPLOY_BLEND_PHYSICS_WEIGHT;
			return 1f;
		}
		if (state != ChuteState.Full)
			return 1f;

		// Surface contact keeps it out like a bouquet and not a clump
		if (surfaceContact)
			return 1f;

		// limpT is 0 at fill >= 0.5 and 1 at fill 0. Because it is squared, the weight rises
		// slowly from the limp end. For example, fill 0.25 gives limpT 0.5, which squares to 0.25,
		// so the weight is 0.5 + 0.25 * 0.5 = 0.625.
		float limpT = 1f - float.Clamp(fill / LIMP_CANOPY_FILL, 0f, 1f);
		return float.Lerp(DEPLOY_BLEND_PHYSICS_WEIGHT, 1f, limpT * limpT);
	}

	private static bool ShouldUnpinFailedCanopy(ChuteState state, bool alreadyUnpinned) =>
		!alreadyUnpinned && state is ChuteState.Cut or ChuteState.SeveredLines;

	/// <summary>
	/// Soft ground-lean direction, the shrug.
	/// Cone axis leans with local up (<c>-GravityLocal</c>), transverse from the live canopy node mionrity direction. 
	/// </summary>
	/// <param name="state">Per entry cloth state.</param>
	/// <param name="chute">Chute with signals.</param>
	/// <returns>Body frame lean direction x <see cref="ChuteClothTuning.GroundShrugAccel"/>.
	/// <see cref="Ellatix.Numerics.float3.Zero"/> when there is no lean.</returns>
	private static Ellatix.Numerics.float3 ComputeGroundShrug(ChuteClothState state, Parachute chute)
	{
		if (chute.Tuning.DiameterM <= 0f || state.Tuning.GroundShrugAccel <= 0f)
			return Ellatix.Numerics.float3.Zero;

		bool shouldLeanCanopy = HasSurfaceContact(chute) && chute.Fill < LIMP_CANOPY_FILL;
		// There is no lean before the canopy exists, that is, while it is stowed or the lines are
		// opening.
		shouldLeanCanopy &= chute.State is not (ChuteState.Stowed or ChuteState.LineStretch);
		return shouldLeanCanopy ? (state.Tuning.GroundShrugAccel * ComputeGroundLeanDir(state)) : Ellatix.Numerics.float3.Zero;
	}

	/// <summary>
	/// Soft lean direction. Score <c>-localUp</c> with live canopy node mionrity transverse to that axis.
	/// </summary>
	/// <param name="state">Per entry cloth state.</param>
	/// <returns>
	/// Ground lean direction, <see cref="Ellatix.Numerics.float3.Zero"/> when local up unusable
	/// (whiff detached, upside down).
	/// </returns>
	private static Ellatix.Numerics.float3 ComputeGroundLeanDir(ChuteClothState state)
	{
		Ellatix.Numerics.float3 axis = Float3Ex.NormalizeOrZero(-state.GravityLocal);
		// A gravity vector of zero or non-finite normalizes to zero, so up is unusable.
		if (axis.LengthSquared() < 0.5f)
			return Ellatix.Numerics.float3.Zero;

		Ellatix.Numerics.float3[] p = state.Positions;
		Ellatix.Numerics.float3 canopyCenterBody = Ellatix.Numerics.float3.Zero;
		int canopyNodeCount = _topology.CanopyNodeCount;
		for (int n = 0; n < canopyNodeCount; n++)
			canopyCenterBody += p[n];
		canopyCenterBody /= (float)canopyNodeCount;

		Ellatix.Numerics.float3 proj = canopyCenterBody - (axis * Ellatix.Numerics.float3.Dot(canopyCenterBody, axis));
		// When the canopy centre lies almost on the up axis, an arbitrary perpendicular is used
		// instead. X is avoided when the axis is nearly along X, because the cross product would
		// vanish.
		if (proj.LengthSquared() < 1e-4f)
			proj = Ellatix.Numerics.float3.Cross(axis, MathF.Abs(axis.X) < 0.9f ? Ellatix.Numerics.float3.UnitX : Ellatix.Numerics.float3.UnitZ);

		return Float3Ex.NormalizeOrZero(proj);
	}

	/// <summary>
	/// Sim thread: lean direction for a just landed on surface chute, and energize the shrug.
	/// </summary>
	/// <param name="state">Per-entry cloth state (live canopy node transverse).</param>
	/// <param name="chute">Chute</param>
	/// <returns>
	/// Lean direction in body space, or <see cref="Ellatix.Numerics.float3.Zero"/>
	/// when unusable (whiff detached, upside down).
	/// </returns>
	private static Ellatix.Numerics.float3 ComputeLandedShrugDir(ChuteClothState state, Parachute chute)
	{
		if (chute.Tuning.DiameterM <= 0f || ChuteClothTuning.Current.GroundShrugAccel <= 0f)
			return Ellatix.Numerics.float3.Zero;
		return ComputeGroundLeanDir(state);
	}

	/// <summary>
	/// Whether the chute's owning vehicle touches a surface
	/// </summary>
	/// <param name="chute">Chute holds a vehicle reference</param>
	/// <returns>True when the owning vehicle has any surface contact</returns>
	private static bool HasSurfaceContact(Parachute chute)
	{
		Vehicle? vehicle = chute.Parent?.Tree?.OwningVehicle;
		return vehicle != null && SituationEx.HasAnyContact(vehicle.Situation);
	}

	/// <summary>
	/// Whether the chute's owning vehicle is asleep on a surface.
	/// </summary>
	/// <param name="chute">Chute</param>
	private static bool IsCraftParkedOnSurface(Parachute chute)
	{
		Vehicle? vehicle = chute.Parent?.Tree?.OwningVehicle;
		return vehicle != null && SituationEx.IsAsleepOnSurface(vehicle.Situation);
	}

	/// <summary>
	/// Sleep end easier to solve cloth, settled canopy on a parked surface cycling again
	/// </summary>
	/// <param name="state">Cloth state</param>
	/// <param name="craftParkedOnSurface">Flag if the vehicle is on a planet and not moving</param>
	/// <param name="fill">Fill of the chute canopy</param>
	/// <returns>True if all criteria meet for sleeping</returns>
	private static bool CanCanopySleepCheap(ChuteState state, bool craftParkedOnSurface, float fill)
	{
		// Failure states fade their bones to zero, so they must keep updating. Line stretch is
		// never slept.
		return !IsFadingFailureState(state) && state != ChuteState.LineStretch && craftParkedOnSurface && fill <= SLEEP_MAX_FILL;
	}

	/// <summary>
	/// For failed chutes wake so shrink back is visible 
	/// </summary>
	/// <param name="state">Chute state</param>
	/// <param name="asleep">Whether it is asleep or not</param>
	/// <returns>True if it should wake</returns>
	private static bool ShouldWakeFailedCanopy(ChuteState state, bool asleep) =>
		asleep && IsFadingFailureState(state);

	/// <summary>
	/// Checks if the chute state is one where the canopy bones scale to zero
	/// </summary>
	/// <param name="state">Chute state</param>
	private static bool IsFadingFailureState(ChuteState state)
	{
		return state is ChuteState.Cut or ChuteState.SeveredLines or ChuteState.Ripped;
	}

	/// <summary>
	/// Any live "condition", not parked on a surface, influences, means not at decent fill
	/// </summary>
	/// <param name="craftParkedOnSurface">Chuteparent is on surface, freely aleep</param>
	/// <param name="fill">Fill level</param>
	/// <returns>True if it must wake</returns>
	private static bool MustCanopyWake(bool craftParkedOnSurface, float fill) =>
		!craftParkedOnSurface || fill > SLEEP_MAX_FILL;

	private static float MaxNodeSpeedSq(ChuteClothState state)
	{
		float mx = 0f;
		foreach (float3 vel in state.Velocities)
		{
			float vsq = vel.LengthSquared();
			if (vsq > mx) mx = vsq;
		}
		return mx;
	}

	/// <summary>
	/// True if theis chute's entry is asleep / idle.
	/// </summary>
	/// <param name="chute">Parachute</param>
	/// <returns>Is it asleep</returns>
	public static bool IsAsleep(Parachute chute)
	{
		for (int i = 0; i < _entries.Count; i++)
		{
			if (ReferenceEquals(_entries[i].Chute, chute))
				return  _entries[i].Asleep;
		}
		return false;
	}

	/// <summary>
	/// In warp,  the vehicle could be moving enough not to be sleeping,
	/// yet are we supposed to show the landed shrug pose.
	/// Ask the same thresholds chute's <see cref="ChuteClothEntry.SurfaceDraped"/> flag checks
	/// </summary>
	/// <remarks>
	/// After the canopy drapes to the countour, the shrug can be cleared and inputs follow
	/// </remarks>
	/// <param name="surfaceContact">Warp speed, vehicles physics warp or asleep</param>
	/// <param name="surfaceDraped">Hold the frozen shrug pose across the sim gap</param>
	/// <returns>True to hold the plinth latch, until the drape contour is settled</returns>
	private static bool ShouldHoldLandedUnderWarp(bool surfaceContact, bool surfaceDraped) =>
		surfaceContact && !surfaceDraped;

	/// <summary>
	/// Whether the canopy still has vehicle borne influence
	/// </summary>
	/// <param name="chute">Chute whose cloth</param>
	/// <returns>True if some form of scaling, deploynents, attractors etc still blending</returns>
	private static bool ShouldReseedFromAttractors(Parachute chute) =>
		ComputePhysicsWeight(
		chute.State,
		chute.Fill,
		surfaceContact: HasSurfaceContact(chute)) < 1f;

	private static float ComputeLineExtension(ChuteState state, float deployExtension, float fill, bool surfaceContact)
	{
		// Once the vehicle has surface contact, the lines follow the clamped fill rather than the
		// state.
		if (surfaceContact)
			return float.Clamp(fill, 0f, 1f);

		return LineExtensionForState(state, deployExtension, fill);
	}

	private static float LineExtensionForState(ChuteState state, float deployExtension, float fill)
	{
		return state switch
		{
			// if freefall, stretch max
			ChuteState.LineStretch => deployExtension,

			ChuteState.Reefed or ChuteState.Disreefing => 1f,

			// signed fill, 0 open negative
			_ => float.Clamp(fill, 0f, 1f)
		};
	}

	/// <summary>
	/// Outward in body direction from canopy confluence to risers anchor
	/// </summary>
	/// <param name="chute">Chutes parent</param>
	/// <returns>Unit body direction or <see cref="Ellatix.Numerics.float3.Zero"/></returns>
	private static Ellatix.Numerics.float3 ComputeOutwardBody(Parachute chute)
	{
		// Find vehicle
		Vehicle? vehicle = chute.Parent?.Tree?.OwningVehicle;
		if (vehicle == null)
			return Ellatix.Numerics.float3.Zero;

		// The confluence is taken from the part assembly into the vehicle assembly, then into the
		// body. Its normalized body position serves as the outward direction.
		Ellatix.Numerics.float4x4 partToVehicle = Ellatix.Numerics.float4x4.Pack(chute.Parent.MatrixAsmb2VehicleAsmb);
		Ellatix.Numerics.float3 confluenceAsmb = Float3Ex.Transform(chute.AttachLocationPartAsmb, partToVehicle);
		return Float3Ex.NormalizeOrZero(vehicle.PosAsmbToBody(confluenceAsmb));
	}

	/// <summary>
	/// In body space where the canopy's tip should point
	/// </summary>
	/// <param name="canopyDirBody">Per tick outward unit toward tip of canopy from confluence/riser</param>
	/// <param name="gravityLocal">Local gravity + CORIOLIS in parent direction as best as possible</param>
	/// <returns>On up for planet space due to gravity</returns>
	private static Ellatix.Numerics.float3 ComputeStreamDirectionBody(Ellatix.Numerics.float3 canopyDirBody, Ellatix.Numerics.float3 gravityLocal)
	{
		Ellatix.Numerics.float3 direction = Float3Ex.NormalizeOrZero(canopyDirBody);
		// The fallback order is the canopy direction, then local up (-gravity), then +Y. The
		// result is therefore always a unit vector.
		if (direction.LengthSquared() <= 1e-8f)
			direction = Float3Ex.NormalizeOrZero(-gravityLocal);
		if (direction.LengthSquared() <= 1e-8f)
			direction = new(0f, 1f, 0f);

		return direction;
	}

	public static float ComputeReefFactor(ChuteState state, float reefRatio, float disreefProgress)
	{
		return state switch
		{
			ChuteState.Reefed => reefRatio,
			ChuteState.Disreefing => float.Lerp(reefRatio, 1f, float.Clamp(disreefProgress, 0f, 1f)),
			_ => 1f
		};
	}

	/// <summary>
	/// Slerp with a clamped turn for <<1: full inflation era, no slew
	/// </summary>
	/// <param name="current">Current orientation</param>
	/// <param name="target">Target orientation</param>
	/// <param name="dt">Current time delta</param>
	private static Ellatix.Numerics.floatQuat SlewOrientation(Ellatix.Numerics.floatQuat current, Ellatix.Numerics.floatQuat target, float dt)
	{
		// clamp the slerp
		doubleQuat cur = doubleQuat.Unpack(current);
		doubleQuat tgt = doubleQuat.Unpack(target);
		if (QuaternionEx.Dot(cur, tgt) < 0d)
			tgt = new(-tgt.X, -tgt.Y, -tgt.Z, -tgt.W);

		double slewRadians = (MAX_ORIENTATION_SLEW_DEG_PER_SEC * (Math.PI / 180d)) * dt;

		// then just slide along delta 
		if (slewRadians >= Math.PI || QuaternionEx.Dot(cur, tgt) >= Math.Cos(0.5 * slewRadians))
		{
			var normalizeWithIdentity = QuaternionEx.NormalizedOrIdentity(tgt);
			return floatQuat.Pack(normalizeWithIdentity);
		}

		// rotate from current, orientation plus a clamped delta.
		doubleQuat relative = QuaternionEx.Concatenate(QuaternionEx.Inverse(cur), tgt);
		doubleQuat step = QuaternionEx.ClampAngle(relative, 0d, slewRadians);
		var normalized = QuaternionEx.NormalizedOrIdentity(QuaternionEx.Concatenate(cur, step));
		return floatQuat.Pack(normalized);
	}

	/// <summary>
	/// Collect at most <paramref name="dst.Length"/> neighbours joined with other clusters data.
	/// Do it now and during any 'engaged' neighbouring cluster, there is data to wait for.
	/// </summary>
	/// <param name="vehicle">Vehicle for <see cref="Vehicle.PosAsmbToBody"/>.</param>
	/// <param name="chutes">Parent <see cref="Vehicle.Parachutes"/>.</param>
	/// <param name="dst">Output filled with pre packed cluster roots.</param>
	/// <param name="centersBody">Output centroid per cluster so the member loop can pick approach vs retreat.</param>
	/// <param name="indicesOut">Output parent <see cref="Vehicle.Parachutes"/> index (per-vehicle fill cache alignment).</param>
	/// <returns>Count includes any bound chutes found.</returns>
	private static int BuildNeighborNodes(Vehicle vehicle, ReadOnlySpan<Parachute> chutes, Span<ChuteClusterNode> dst, Span<Ellatix.Numerics.float3> centersBody, Span<int> indicesOut)
	{
		int count = 0;
		for (int c = 0; c < chutes.Length; c++)
		{
			Parachute chute = chutes[c];
			ChuteState st = chute.State;

			// cull chutes without a canopy out
			if (st is ChuteState.Stowed or ChuteState.LineStretch or ChuteState.Cut or ChuteState.Ripped or ChuteState.SeveredLines)
				continue;

			// stop before overflowing the buffer
			if (count >= dst.Length)
				break;

			// confluence
			Ellatix.Numerics.float4x4 packed = Ellatix.Numerics.float4x4.Pack(chute.Parent.MatrixAsmb2VehicleAsmb);
			Ellatix.Numerics.float3 attachAsmb = Float3Ex.Transform(chute.AttachLocationPartAsmb, packed);

			dst[count] = new()
			{
				// attach point
				AttachBody = vehicle.PosAsmbToBody(attachAsmb),
				LineLength = chute.LineLength,
				CanopyRadius = chute.CanopyRadius,

				// outward unit along spring line, i.e too fragile
				DirBody = chute.CanopyDirBody,
				QLocalScale = chute.QLocalScale,
				Fill = chute.Fill,
			};

			// avg position of canopy nodes in body if we have them, last frame snapshot for velInCluster
			// and then estimate the center 
			centersBody[count] = NeighborCanopyCenterBody(chute, dst[count]);
			// The index into the vehicle list is recorded, so callers can map each cluster node
			// back to its chute.
			indicesOut[count] = c;
			count++;
		}
		return count;
	}

	/// <summary>
	/// Find this chute in authored list paychutes beneath the <paramref name="indices"/>
	/// </summary>
	/// <param name="chutes">All of the chutes</param>
	/// <param name="indices">Indices of chutes that have been bound</param>
	/// <param name="count">Number found</param>
	/// <param name="self">This object</param>
	/// <returns>Self index in clusterSelf/clusterCenters if found</returns>
	private static int FindSelfIndex(ReadOnlySpan<Parachute> chutes, ReadOnlySpan<int> indices, int count, Parachute self)
	{
		for (int j = 0; j < count; j++)
		{
			if (ReferenceEquals(chutes[indices[j]], self))
				return j;
		}
		return -1;
	}

	/// <summary>
	/// Per-chute cloth ticket.
	/// </summary>
	private sealed class ChuteClothEntry
	{
		public required Parachute Chute;
		public required ChuteClothState State;
		public required ChuteClothJob Job;
		public required Ellatix.Numerics.float3[] ClipCanopyBuffer;
		public required float[] ClipBoneScales;
		public bool ClipCanopyValid;
		public bool ScaleClipDriven;
		public bool JobQueuedThisKick;
		public bool Asleep;
		public float SettledElapsedS;
		public bool SurfaceDraped;
		public ClipFillCache ClipFillCache;
		public ChuteClothMode LastMode = ChuteClothMode.Off;
		/// <summary>
		/// A value of -1 means no fade has started.
		/// </summary>
		public float FadeElapsedS = -1f;
	}

	/// <summary>
	/// Inputs of the last clip canopy pose fill.
	/// </summary>
	private struct ClipFillCache
	{
		public bool Primed;
		public ChuteClipKind Kind;
		public float ClipTimeS;
		public bool Traveling;
		public float Diameter;
		public float ReefFactor;
		public float Fill;
		public float MinFillScale;
		public float LineExtension;
	}
}
