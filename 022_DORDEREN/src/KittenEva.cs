using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.InteropServices;
using Ellatix.Concurrency;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.ImPlotApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using CommunityToolkit.Diagnostics;
using DORDEREN.Rendering;
using MemoryPack;
using RenderCore.Input;
#nullable enable
namespace DORDEREN
{
	public class KittenEva : Vehicle
	{
		/// <summary>
		/// Direct control vs view toggle. Forced back to View while the kitten is in CCF.
		/// </summary>
		private KittenControlMode _controlMode = KittenControlMode.View;

		/// <summary>Current control mode. Read-only from outside; mutated by SetControlMode.</summary>
		public KittenControlMode ControlMode { get => _controlMode; }

		/// <summary>Sets the kitten control mode and clears held player input. No-op when the mode is unchanged; entering Direct while the kitten is in CCF is silently ignored.</summary>
		public void SetControlMode(KittenControlMode mode)
		{
			if (mode == _controlMode)
			{
				return;
			}
			if (mode == KittenControlMode.Direct && BubbleFrameEx.IsCcf(BubbleOrigin.BubFrame))
			{
				return;
			}
			_controlMode = mode;
			// Held input is cleared on every real switch, so keys held in one mode do not keep
			// acting in the other.
			ClearHeldPlayerInput();
		}

		/// <summary>Runs a kitten action that was resolved to an <see cref="KittenEvaAction"/>.</summary>
		protected override void HandleKittenAction(KittenEvaAction action)
		{
			switch (action)
			{
				case KittenEvaAction.ViewMode:
					SetControlMode(KittenControlMode.View);
					break;
				case KittenEvaAction.DirectMode:
					SetControlMode(KittenControlMode.Direct);
					break;
				case KittenEvaAction.Rcs:
					FlightComputer.ToggleRCSMode();
					break;
				case KittenEvaAction.ManualTrim:
					FlightComputer.AttitudeMode = FlightComputerAttitudeMode.Manual;
					break;
				case KittenEvaAction.RateTrim:
					FlightComputer.RateHold(VehicleReferenceFrame.EclBody);
					break;
			}
		}

		/// <summary>Toggle-action state (active vs not); see <see cref="KittenEvaAction"/>.</summary>
		internal bool IsKittenActionSet(KittenEvaAction action)
		{
			// Unlisted actions read as not set.
			return action switch
			{
				KittenEvaAction.ViewMode => _controlMode == KittenControlMode.View, 
				KittenEvaAction.DirectMode => _controlMode == KittenControlMode.Direct, 
				KittenEvaAction.Rcs => FlightComputer.RCSMode == FlightComputerRCSMode.Enabled, 
				KittenEvaAction.ManualTrim => FlightComputer.AttitudeMode == FlightComputerAttitudeMode.Manual, 
				KittenEvaAction.RateTrim => FlightComputer.IsRateHolding(VehicleReferenceFrame.EclBody), 
				_ => false, 
			};
		}

		/// <summary>True while an action is blocked: Direct mode while in CCF, rate trim while in View mode.</summary>
		internal bool IsKittenActionDisabled(KittenEvaAction action)
		{
			return action switch
			{
				KittenEvaAction.DirectMode => BubbleFrameEx.IsCcf(BubbleOrigin.BubFrame), 
				KittenEvaAction.RateTrim => _controlMode == KittenControlMode.View, 
				_ => false, 
			};
		}

		private KittenRenderable _renderable;

		/// <summary>Character resource the kitten was created from.</summary>
		public CharacterReference Character;

		private CharacterControlInputs _characterControlInputs;

		private LocomotionState _locomotionState;

		/// <summary>The kitten's current control inputs, handed to the character worker each step.</summary>
		public CharacterControlInputs CharacterControlInputs => _characterControlInputs;

		/// <summary>Latest locomotion state from the worker.</summary>
		public LocomotionState LocomotionState => _locomotionState;

		/// <summary>Ground animation playback rate of the renderable.</summary>
		public float AnimPlaybackRate => _renderable.GroundAnimPlaybackRate;

		/// <summary>Jump animation stage of the renderable.</summary>
		public JumpChainStage AnimJumpChainStage => _renderable.JumpChainStage;

		/// <summary>Countdown of the renderable's jump animation stage.</summary>
		public float AnimJumpChainCountdown => _renderable.JumpChainCountdown;

		public KittenRenderable Renderable => _renderable;

		public override OrbitUiMode OrbitLineMode => OrbitUiMode.Dynamic;

		public override bool IsControllable => true;

		public override KeyHash? DistantGlintHash => Character?.Hash;

		/// <summary>
		/// Length 64 must match the cap in ResolveNodeCount; CaptureChain relies on that cap to
		/// stay inside this buffer.
		/// </summary>
		private readonly LadderNode[] _ladderNodeScratch = new LadderNode[64];

		private int _ladderNodeScratchCount;

		private LadderWorkerInputs _ladderWorkerInputs;

		/// <summary>Host vehicle a ladder mount is attached to, if any.</summary>
		public Vehicle? LadderHost;

		private Part? _ladderHostPart;

		/// <summary>Part whose rail the kitten is mounted to (Ladder mode; else null).</summary>
		public Part? LadderHostPart => _ladderHostPart;

		public bool HasGrabCandidate;

		public double3 GrabCandidatePositionEcl;

		private string _pendingLadderHostId = string.Empty;

		private uint _pendingLadderPartInstanceId;

		private float _pendingLadderRailT;

		public const double BOARD_RANGE = 1.0;

		private KittenEva(CelestialSystem system, string characterId, string id)
			: base(system, null, null, null, id, null, null, null, null, null, false)
		{
			Character = ModLibrary.Get<CharacterReference>(characterId);
			_renderable = new KittenRenderable(Character.Id, false);
		}

		public KittenEva(CelestialSystem system, string characterId, doubleQuat body2Cce, double3 bodyRates, IParentBody parent, string id, Part root, Orbit orbit)
			: base(system, body2Cce, bodyRates, parent, id, null, root, orbit, null, null, true)
		{
			Character = ModLibrary.Get<CharacterReference>(characterId);
			_renderable = new KittenRenderable(Character.Id, false);
		}

		public static KittenEva CreateKittenEva(CelestialSystem system, VehicleTemplate template, IParentBody parent, string id)
		{
			return new KittenEva(system, template, parent, id, null, null);
		}

		private KittenEva(CelestialSystem system, VehicleTemplate template, IParentBody parent, string id, Part? root, Orbit? orbit)
			: base(system, QuaternionEx.CreateFromXyzRadians((double3)template.Body2Cce), (double3)template.BodyRates, parent, id, template.RootPartInstance, root, orbit, template.Situation, template.WindSound, true)
		{
			// This check runs after the base constructor has already completed.
			if (template.Character == null)
			{
				throw new Exception("KittenEva template must have a Character");
			}
			Character = ModLibrary.Get<CharacterReference>(template.Character.Id);
			_renderable = new KittenRenderable(Character.Id, false);
		}

		public static KittenEva CreateKittenFromSaveData(CelestialSystem system, VehicleData vehicleData)
		{
			KittenEva kitten = new KittenEva(system, vehicleData.Character, vehicleData.Id);
			kitten.DeserializeSave(vehicleData);
			kitten._renderable = new KittenRenderable(vehicleData.Character, false);
			// Register runs last, once save state and renderable are in place.
			system.Register(kitten);
			return kitten;
		}

		public override void PrepareWorker(SimStep simStep)
		{
			// Dropping out of Direct happens before DirectControl is written below, so the worker
			// never gets direct control while in CCF.
			if (_controlMode == KittenControlMode.Direct && BubbleFrameEx.IsCcf(BubbleOrigin.BubFrame))
			{
				SetControlMode(KittenControlMode.View);
			}
			base.PrepareWorker(simStep);
			Camera camera = Program.GetMainCamera();
			double3 cameraForwardEcl = camera.GetForwardEcl();
			_characterControlInputs.CameraForwardCce = float3.Pack(ref cameraForwardEcl, Ellatix.Numerics.Pack.Float.RoundToNearest);
			double3 cameraRightEcl = camera.GetRightEcl();
			_characterControlInputs.CameraRightCce = float3.Pack(ref cameraRightEcl, Ellatix.Numerics.Pack.Float.RoundToNearest);
			double3 cameraUpEcl = camera.GetUpEcl();
			_characterControlInputs.CameraUpCce = float3.Pack(ref cameraUpEcl, Ellatix.Numerics.Pack.Float.RoundToNearest);
			_characterControlInputs.DirectControl = _controlMode == KittenControlMode.Direct;
			UpdateLadderDetection();
			PrepareCharacterWorkerState(in _characterControlInputs, KittenLocomotionTuning.Current);
		}

		/// <summary>Rebuilds the per-frame ladder worker inputs from the current ladder mount, a pending saved mount, or the best nearby grab candidate, then hands them to the worker.</summary>
		private void UpdateLadderDetection()
		{
			// Inputs and scratch are rebuilt every frame; nothing from the previous frame's
			// candidate or handoffs carries over.
			_ladderWorkerInputs = default(LadderWorkerInputs);
			_ladderNodeScratchCount = 0;
			HasGrabCandidate = false;
			KittenLocomotionTuning current = KittenLocomotionTuning.Current;
			double3 positionEcl = GetPositionEcl();
			if (_locomotionState.Mode == LocomotionMode.Ladder)
			{
				// The kitten is already mounted, so any queued re-attach is dropped rather than
				// applied on top.
				_pendingLadderHostId = string.Empty;
				RefreshLadderAnchor(positionEcl, in current);
			}
			else
			{
				// Off the ladder both host references are null, which SerializeLocalIdData treats
				// as no mount.
				LadderHost = null;
				_ladderHostPart = null;
				// A pending mount takes precedence. When it resolves, no grab candidate is
				// searched and HasGrabCandidate stays false this frame.
				if (!TryResolvePendingLadderAttach())
				{
					// Kitten forward is body +X in CCE.
					double3 forwardCce = Double3Ex.Transform(double3.UnitX, Body2Cce);
					float3 kittenForwardCce = float3.Pack(ref forwardCce, Ellatix.Numerics.Pack.Float.RoundToNearest);
					FindGrabCandidate(positionEcl, kittenForwardCce, in current);
				}
			}
			PrepareLadderWorkerState(in _ladderWorkerInputs, _ladderNodeScratch.AsSpan(0, _ladderNodeScratchCount));
		}

		/// <summary>Searches nearby vehicles' grab rails for the best mount. Snapshots the winning rail's node positions and normals into the worker inputs.</summary>
		private void FindGrabCandidate(double3 kittenPositionEcl, float3 kittenForwardCce, in KittenLocomotionTuning tuning)
		{
			float bestScore = float.MaxValue;
			Vehicle bestHost = null;
			GrabRail bestRail = null;
			int bestNodeIndex = 0;
			double3 bestNodeOffset = double3.Zero;
			Span<Vehicle> nearbyVehicles = base.NearbyVehicles;
			for (int i = 0; i < nearbyVehicles.Length; i++)
			{
				Vehicle vehicle = nearbyVehicles[i];
				// Other kittens are never grab hosts.
				if (vehicle == this || vehicle is KittenEva)
				{
					continue;
				}
				double3 hostOffset = vehicle.GetPositionEcl() - kittenPositionEcl;
				doubleQuat body2Cce = vehicle.Body2Cce;
				double3 centerOfMassAsmb = vehicle.CenterOfMassAsmb;
				Span<GrabRail> modules = vehicle.Parts.GrabRails.Modules;
				for (int j = 0; j < modules.Length; j++)
				{
					GrabRail rail = modules[j];
					int nodeCount = ResolveNodeCount(rail);
					for (int k = 0; k < nodeCount; k++)
					{
						// Kitten-relative node position in CCE: the host offset plus the
						// body-frame node rotated by the host attitude.
						double3 nodeOffset = hostOffset + Double3Ex.Transform(NodePositionHostBody(rail, k, centerOfMassAsmb), body2Cce);
						// Reach is tested in double precision before the offset is packed for
						// scoring.
						if (nodeOffset.Length() > tuning.GrabReachRadius)
						{
							continue;
						}
						float score = LadderMath.ScoreGrabNode(float3.Pack(ref nodeOffset, Ellatix.Numerics.Pack.Float.RoundToNearest), kittenForwardCce, tuning.GrabFacingBias);
						// Lower score wins; an equal score keeps the node found first.
						if (!(score >= bestScore))
						{
							bestScore = score;
							bestHost = vehicle;
							bestRail = rail;
							bestNodeIndex = k;
							bestNodeOffset = nodeOffset;
						}
					}
				}
			}
			if (bestHost != null && bestRail != null)
			{
				LadderAnchorId anchor = MakeAnchor(bestHost, bestRail);
				_ladderWorkerInputs.GrabCandidate = anchor;
				_ladderWorkerInputs.GrabCandidateNodeIndex = bestNodeIndex;
				// CurrentChain names the rail that CaptureChain puts in the scratch buffer, so the
				// worker gets nodes and chain id that match.
				_ladderWorkerInputs.CurrentChain = anchor;
				CaptureChain(bestHost, bestRail);
				HasGrabCandidate = true;
				GrabCandidatePositionEcl = kittenPositionEcl + bestNodeOffset;
			}
		}

		/// <summary>Refresh per-frame positions for the attached rail; force-release if the rail is gone or out of reach. Also runs handoff detection while the kitten has reach.</summary>
		private void RefreshLadderAnchor(double3 kittenPositionEcl, in KittenLocomotionTuning tuning)
		{
			Vehicle vehicle = FindNearbyHost(_locomotionState.LadderHostVehicleHash);
			GrabRail grabRail = ((vehicle == null) ? null : FindRail(vehicle, _locomotionState.LadderHostPartInstanceId));
			if (grabRail == null)
			{
				// The recorded host no longer carries the part, so every nearby vehicle is
				// searched by part instance id. This follows a part that has moved to another
				// vehicle.
				vehicle = FindAdoptingHost(_locomotionState.LadderHostPartInstanceId, out grabRail);
				if (vehicle != null)
				{
					_locomotionState.LadderHostVehicleHash = vehicle.Hash;
				}
			}
			if (vehicle == null || grabRail == null)
			{
				ForceLadderRelease();
				return;
			}
			CaptureChain(vehicle, grabRail);
			// A rail with no nodes cannot hold an anchor.
			if (_ladderNodeScratchCount == 0)
			{
				ForceLadderRelease();
				return;
			}
			double3 hostOffset = vehicle.GetPositionEcl() - kittenPositionEcl;
			doubleQuat body2Cce = vehicle.Body2Cce;
			LadderMath.ComputeAnchorPose(_ladderNodeScratch.AsSpan(0, _ladderNodeScratchCount), _locomotionState.LadderRailT, 0f, out var positionHostBody, out var _);
			double3 anchorOffset = hostOffset + Double3Ex.Transform(double3.Unpack(ref positionHostBody, Unpack.Float.Default), body2Cce);
			// Release distance is twice the grab reach, which leaves a band between grabbing and
			// letting go. With a reach of 1.5, a rail grabbed at 1.4 stays held until its anchor
			// passes 3.0.
			if (anchorOffset.Length() > 2f * tuning.GrabReachRadius)
			{
				ForceLadderRelease();
				return;
			}
			LadderHost = vehicle;
			_ladderHostPart = grabRail.Parent;
			_ladderWorkerInputs.CurrentChain = MakeAnchor(vehicle, grabRail);
			FindHandoffCandidates(grabRail.Parent, hostOffset, body2Cce, kittenPositionEcl, in tuning);
		}

		/// <summary>Clears ladder state and flags a forced release for the worker; used when the attached anchor can no longer be resolved or is out of reach.</summary>
		private void ForceLadderRelease()
		{
			// This wipes anything set earlier this frame, such as a captured chain. Only
			// ForceRelease reaches the worker, together with an empty node span.
			_ladderWorkerInputs = default(LadderWorkerInputs);
			_ladderWorkerInputs.ForceRelease = true;
			_ladderNodeScratchCount = 0;
			LadderHost = null;
			_ladderHostPart = null;
		}

		/// <summary>Finds the best node of another part's rail beyond each end of the current rail, for the worker's handoff-proximity test. A node on the current part itself is never a handoff target.</summary>
		private void FindHandoffCandidates(Part currentPart, double3 hostOffsetCce, doubleQuat hostBody2Cce, double3 kittenPositionEcl, in KittenLocomotionTuning tuning)
		{
			int nodeCount = _ladderNodeScratchCount;
			// Two nodes are needed to know which way each end points, so a single-node rail gets
			// no handoff targets.
			if (nodeCount < 2)
			{
				return;
			}
			double3 lowEnd = NodeRelCce(0, hostOffsetCce, hostBody2Cce);
			double3 lowNext = NodeRelCce(1, hostOffsetCce, hostBody2Cce);
			// End minus its neighbour points outward past the low end. Nodes at (0,0,0) and
			// (0,1,0) give (0,-1,0), which favours targets beyond the rail rather than back along
			// it.
			double3 lowDelta = lowEnd - lowNext;
			float3 lowBiasDirCce = Float3Ex.NormalizeOrZero(float3.Pack(ref lowDelta, Ellatix.Numerics.Pack.Float.RoundToNearest));
			if (FindBestNodeNear(currentPart, lowEnd, lowBiasDirCce, kittenPositionEcl, in tuning, out LadderAnchorId lowAnchor, out int lowNodeIndex))
			{
				_ladderWorkerInputs.HandoffLow = lowAnchor;
				_ladderWorkerInputs.HandoffLowNodeIndex = lowNodeIndex;
			}
			double3 highEnd = NodeRelCce(nodeCount - 1, hostOffsetCce, hostBody2Cce);
			double3 highPrevious = NodeRelCce(nodeCount - 2, hostOffsetCce, hostBody2Cce);
			double3 highDelta = highEnd - highPrevious;
			float3 highBiasDirCce = Float3Ex.NormalizeOrZero(float3.Pack(ref highDelta, Ellatix.Numerics.Pack.Float.RoundToNearest));
			if (FindBestNodeNear(currentPart, highEnd, highBiasDirCce, kittenPositionEcl, in tuning, out LadderAnchorId highAnchor, out int highNodeIndex))
			{
				_ladderWorkerInputs.HandoffHigh = highAnchor;
				_ladderWorkerInputs.HandoffHighNodeIndex = highNodeIndex;
			}
		}

		/// <summary>Best-scored rail node of nearby vehicles within reach of the origin, skipping the excluded part; false when none qualifies.</summary>
		private bool FindBestNodeNear(Part excludePart, double3 originRelCce, float3 biasDirCce, double3 kittenPositionEcl, in KittenLocomotionTuning tuning, out LadderAnchorId anchor, out int nodeIndex)
		{
			anchor = default(LadderAnchorId);
			nodeIndex = 0;
			float bestScore = float.MaxValue;
			Span<Vehicle> nearbyVehicles = base.NearbyVehicles;
			for (int i = 0; i < nearbyVehicles.Length; i++)
			{
				Vehicle vehicle = nearbyVehicles[i];
				if (vehicle == this || vehicle is KittenEva)
				{
					continue;
				}
				double3 hostOffset = vehicle.GetPositionEcl() - kittenPositionEcl;
				doubleQuat body2Cce = vehicle.Body2Cce;
				double3 centerOfMassAsmb = vehicle.CenterOfMassAsmb;
				Span<GrabRail> modules = vehicle.Parts.GrabRails.Modules;
				for (int j = 0; j < modules.Length; j++)
				{
					GrabRail rail = modules[j];
					// Every rail on the current part is skipped, not just the mounted one.
					if (rail.Parent == excludePart)
					{
						continue;
					}
					int nodeCount = ResolveNodeCount(rail);
					for (int k = 0; k < nodeCount; k++)
					{
						double3 nodeOffset = hostOffset + Double3Ex.Transform(NodePositionHostBody(rail, k, centerOfMassAsmb), body2Cce);
						double3 delta = nodeOffset - originRelCce;
						float3 deltaRelCce = float3.Pack(ref delta, Ellatix.Numerics.Pack.Float.RoundToNearest);
						// Reach is measured from the rail end rather than from the kitten, and on
						// the single-precision value.
						if (deltaRelCce.Length() > tuning.GrabReachRadius)
						{
							continue;
						}
						float score = LadderMath.ScoreGrabNode(deltaRelCce, biasDirCce, tuning.GrabFacingBias);
						if (!(score >= bestScore))
						{
							bestScore = score;
							anchor = MakeAnchor(vehicle, rail);
							nodeIndex = k;
						}
					}
				}
			}
			// Valid is only set by MakeAnchor, so false means no node lay within reach.
			return anchor.Valid;
		}

		/// <summary>Nearby vehicle whose hash matches the given value, or null.</summary>
		private Vehicle? FindNearbyHost(KeyHash hostVehicleHash)
		{
			if (hostVehicleHash == KeyHash.Zero)
			{
				return null;
			}
			Span<Vehicle> nearbyVehicles = base.NearbyVehicles;
			for (int i = 0; i < nearbyVehicles.Length; i++)
			{
				Vehicle vehicle = nearbyVehicles[i];
				if (vehicle == this || vehicle is KittenEva)
				{
					continue;
				}
				if (vehicle.Hash == hostVehicleHash)
				{
					return vehicle;
				}
			}
			return null;
		}

		/// <summary>A nearby vehicle now carrying the part a split moved the anchored part into; its rail travels with the part, so this retargets the ladder. Null when no nearby vehicle carries it.</summary>
		private Vehicle? FindAdoptingHost(uint hostPartInstanceId, out GrabRail? rail)
		{
			Span<Vehicle> nearbyVehicles = base.NearbyVehicles;
			for (int i = 0; i < nearbyVehicles.Length; i++)
			{
				Vehicle vehicle = nearbyVehicles[i];
				if (vehicle == this || vehicle is KittenEva)
				{
					continue;
				}
				GrabRail grabRail = FindRail(vehicle, hostPartInstanceId);
				if (grabRail != null)
				{
					rail = grabRail;
					return vehicle;
				}
			}
			rail = null;
			return null;
		}

		/// <summary>The host vehicle's rail on the part with the given instance id, or null.</summary>
		private static GrabRail? FindRail(Vehicle host, uint hostPartInstanceId)
		{
			Span<GrabRail> modules = host.Parts.GrabRails.Modules;
			for (int i = 0; i < modules.Length; i++)
			{
				GrabRail grabRail = modules[i];
				if (grabRail.Parent.InstanceId == hostPartInstanceId)
				{
					return grabRail;
				}
			}
			return null;
		}

		/// <summary>Captures the host's grab rail into the scratch buffer as host-body positions + normals.</summary>
		private void CaptureChain(Vehicle host, GrabRail rail)
		{
			double3 centerOfMassAsmb = host.CenterOfMassAsmb;
			int nodeCount = ResolveNodeCount(rail);
			for (int i = 0; i < nodeCount; i++)
			{
				LadderNode node = default(LadderNode);
				double3 position = NodePositionHostBody(rail, i, centerOfMassAsmb);
				node.PositionHostBody = float3.Pack(ref position, Ellatix.Numerics.Pack.Float.RoundToNearest);
				double3 normal = NodeNormalHostBody(rail, i);
				node.NormalHostBody = float3.Pack(ref normal, Ellatix.Numerics.Pack.Float.RoundToNearest);
				_ladderNodeScratch[i] = node;
			}
			_ladderNodeScratchCount = nodeCount;
		}

		/// <summary>Kitten-relative CCE position of a captured scratch node.</summary>
		private double3 NodeRelCce(int nodeIndex, double3 hostOffsetCce, doubleQuat hostBody2Cce)
		{
			return hostOffsetCce + Double3Ex.Transform(double3.Unpack(ref _ladderNodeScratch[nodeIndex].PositionHostBody, Unpack.Float.Default), hostBody2Cce);
		}

		/// <summary>Identity key for a part's rail, including the owning vehicle's hash.</summary>
		private static LadderAnchorId MakeAnchor(Vehicle host, GrabRail rail)
		{
			return new LadderAnchorId
			{
				HostVehicleHash = host.Hash,
				HostPartInstanceId = rail.Parent.InstanceId,
				Valid = true
			};
		}

		/// <summary>Position of a captured rail node in the host vehicle's vehicle-asmb frame, relative to the host's center of mass (not yet rotated into CCE).</summary>
		private static double3 NodePositionHostBody(GrabRail rail, int nodeIndex, double3 hostComAsmb)
		{
			Part parent = rail.Parent;
			// The node is rotated into vehicle assembly axes, moved by the part's position, then
			// made relative to the host's center of mass. A node at the origin of a part placed at
			// (2,0,0), on a host with its center of mass at (1,0,0), gives (1,0,0).
			return Double3Ex.Transform(rail.Nodes[nodeIndex].PositionValue, parent.Asmb2VehicleAsmb) + parent.PositionVehicleAsmb - hostComAsmb;
		}

		/// <summary>Host-body-frame normal of a captured rail node.</summary>
		private static double3 NodeNormalHostBody(GrabRail rail, int nodeIndex)
		{
			return Double3Ex.Transform(rail.Nodes[nodeIndex].NormalValue, rail.Parent.Asmb2VehicleAsmb);
		}

		/// <summary>Node count to capture, truncating rails longer than the fixed scratch buffer; truncation warns once per part.</summary>
		private static int ResolveNodeCount(GrabRail rail)
		{
			if (rail.Nodes.Count <= 64)
			{
				return rail.Nodes.Count;
			}
			// HashSet.Add returns false once the id is present, so each part instance warns at
			// most once. The set is static and shared by all kittens.
			if (_railTruncationWarnedPartIds.Add(rail.Parent.InstanceId))
			{
				DefaultCategory.Log.Warning($"grab rail on part '{rail.Parent.Id}' has {rail.Nodes.Count} nodes, truncating to {64}");
			}
			return 64;
		}

		/// <summary>Queues a ladder mount by host id + part instance id; it is adopted when a nearby host carries that part.</summary>
		public void RequestLadderAttach(string hostVehicleId, uint hostPartInstanceId, float railT)
		{
			_pendingLadderHostId = hostVehicleId;
			_pendingLadderPartInstanceId = hostPartInstanceId;
			_pendingLadderRailT = railT;
		}

		/// <summary>Resolves a save record's ladder fields against the loaded vehicles and queues a re-attach. If the host or part is gone, warns and leaves the kitten free-floating.</summary>
		internal void RestoreLadderAttach(CelestialSystem system, VehicleData kittenData, List<VehicleData> allVehicleData)
		{
			// An empty host id means there is nothing to resolve.
			if (!kittenData.OnLadder || kittenData.LadderHostId.Length == 0)
			{
				return;
			}
			if (!(system.Get(kittenData.LadderHostId) is Vehicle vehicle))
			{
				DefaultCategory.Log.Warning($"kitten '{Id}' was saved on a ladder but its host vehicle '{kittenData.LadderHostId}' is not in the save; loading it free-floating");
				return;
			}
			VehicleData hostData = null;
			foreach (VehicleData candidateData in allVehicleData)
			{
				if (candidateData.Id == kittenData.LadderHostId)
				{
					hostData = candidateData;
					break;
				}
			}
			if (hostData?.RootPartInstance == null)
			{
				DefaultCategory.Log.Warning($"kitten '{Id}' was saved on a ladder but the save record for its host vehicle '{kittenData.LadderHostId}' carries no part tree; loading it free-floating");
				return;
			}
			Part part = null;
			// The live part tree and the saved instance tree are walked in lockstep, so a local id
			// maps to the live part at the same position in iteration order. The walk stops at the
			// end of the shorter tree.
			PartTreeIterator partIterator = new PartTreeIterator(vehicle.Parts.Root);
			PartInstanceTreeIterator instanceIterator = new PartInstanceTreeIterator(hostData.RootPartInstance);
			Part? next;
			PartInstance? instance;
			while ((next = partIterator.GetNextNode()) != null && (instance = instanceIterator.GetNextNode()) != null)
			{
				if (instance.LocalInstanceId == kittenData.LadderPartLocalId)
				{
					part = next;
					break;
				}
			}
			if (part == null)
			{
				DefaultCategory.Log.Warning($"kitten '{Id}' was saved on ladder part {kittenData.LadderPartLocalId} of '{kittenData.LadderHostId}', which no longer exists; loading it free-floating");
				return;
			}
			_pendingLadderHostId = kittenData.LadderHostId;
			// Stores the live part's InstanceId, which is what FindRail matches on when the
			// request resolves.
			_pendingLadderPartInstanceId = part.InstanceId;
			_pendingLadderRailT = kittenData.LadderRailT;
		}

		/// <summary>Adopts a pending ladder mount by host id + part instance id. False when nothing is pending, the host is not nearby, or the mount cannot be resolved.</summary>
		private bool TryResolvePendingLadderAttach()
		{
			if (_pendingLadderHostId.Length == 0)
			{
				return false;
			}
			Vehicle vehicle = null;
			Span<Vehicle> nearbyVehicles = base.NearbyVehicles;
			for (int i = 0; i < nearbyVehicles.Length; i++)
			{
				Vehicle candidate = nearbyVehicles[i];
				if (candidate == this || candidate is KittenEva)
				{
					continue;
				}
				if (candidate.Id == _pendingLadderHostId)
				{
					vehicle = candidate;
					break;
				}
			}
			// A host that is not nearby keeps the request pending, so it is retried each frame
			// until the host is nearby or the kitten reaches ladder mode.
			if (vehicle == null)
			{
				return false;
			}
			GrabRail grabRail = FindRail(vehicle, _pendingLadderPartInstanceId);
			if (grabRail == null)
			{
				DefaultCategory.Log.Warning($"kitten '{Id}' cannot re-attach to its saved ladder: host '{_pendingLadderHostId}' is nearby but no longer carries the anchored part; leaving it free-floating");
				// Cleared on failure, so the warning is logged once and no further retries happen.
				_pendingLadderHostId = string.Empty;
				return false;
			}
			CaptureChain(vehicle, grabRail);
			if (_ladderNodeScratchCount == 0)
			{
				DefaultCategory.Log.Warning($"kitten '{Id}' cannot re-attach to its saved ladder: the grab chain on part '{grabRail.Parent.Id}' of host '{_pendingLadderHostId}' has no nodes; leaving it free-floating");
				_pendingLadderHostId = string.Empty;
				return false;
			}
			LadderAnchorId anchor = MakeAnchor(vehicle, grabRail);
			_ladderWorkerInputs.PendingAttach = anchor;
			_ladderWorkerInputs.PendingAttachRailT = _pendingLadderRailT;
			// This is the same pairing as in FindGrabCandidate: CurrentChain matches the nodes
			// just captured.
			_ladderWorkerInputs.CurrentChain = anchor;
			return true;
		}

		/// <summary>Rewrites the kitten's saved ladder flag: it stays set only when the host part it is mounted on is found in the host's save record, whose local id is then stored.</summary>
		public override void SerializeLocalIdData(List<VehicleData> dataVehicles)
		{
			base.SerializeLocalIdData(dataVehicles);
			KeyHash hash = KeyHash.Make(Id.AsSpan());
			VehicleData kittenData = null;
			foreach (VehicleData dataVehicle in dataVehicles)
			{
				if (dataVehicle.IdHash != hash)
				{
					continue;
				}
				kittenData = dataVehicle;
				break;
			}
			if (kittenData == null || !kittenData.OnLadder)
			{
				return;
			}
			// The flag is cleared before any lookup, so every early return below saves the kitten
			// free-floating. It is set again only when the part is matched.
			kittenData.OnLadder = false;
			if (LadderHost == null || _ladderHostPart == null)
			{
				return;
			}
			VehicleData hostData = null;
			foreach (VehicleData dataVehicle2 in dataVehicles)
			{
				if (dataVehicle2.IdHash != LadderHost.Hash)
				{
					continue;
				}
				hostData = dataVehicle2;
				break;
			}
			if (hostData?.RootPartInstance == null)
			{
				return;
			}
			// This is the same lockstep walk as RestoreLadderAttach, run the other way: a live
			// InstanceId goes in and a saved LocalInstanceId comes out. Both walks must keep the
			// same order, or a restored kitten lands on a different part.
			PartTreeIterator partIterator = new PartTreeIterator(LadderHost.Parts.Root);
			PartInstanceTreeIterator instanceIterator = new PartInstanceTreeIterator(hostData.RootPartInstance);
			Part? next;
			PartInstance? instance;
			while ((next = partIterator.GetNextNode()) != null && (instance = instanceIterator.GetNextNode()) != null)
			{
				if (next.InstanceId == _ladderHostPart.InstanceId)
				{
					kittenData.LadderPartLocalId = instance.LocalInstanceId;
					kittenData.OnLadder = true;
					break;
				}
			}
		}

		/// <summary>True when the door has a seat for the kitten: the door's aligned seat is free, or any free seat remains for a door with no aligned seat.</summary>
		private static bool DoorHasSeat(Vehicle host, EVADoor door)
		{
			if (door.AlignedSeat != null)
			{
				// An aligned seat that is taken blocks the door even if other seats are free.
				return door.AlignedSeat.AssignedKittenHash == KeyHash.Zero;
			}
			// A door with no aligned seat accepts any free seat on the host.
			return host.GetFirstAvailableSeat() != null;
		}

		/// <summary>Offset from the kitten to the door's part, in CCE.</summary>
		private double3 DoorOffsetCce(Vehicle host, EVADoor door)
		{
			return host.GetPositionEcl() - GetPositionEcl() + Double3Ex.Transform(door.Parent.PositionVehicleAsmb - host.CenterOfMassAsmb, host.Body2Cce);
		}

		/// <summary>True when the kitten stands at a seat-having EVA door within board reach.</summary>
		public bool CanBoardDoor(Vehicle host, EVADoor door)
		{
			if (DoorHasSeat(host, door))
			{
				// Same limit as BOARD_RANGE; a door exactly 1.0 away is out of reach.
				return DoorOffsetCce(host, door).Length() < 1.0;
			}
			return false;
		}

		/// <summary>Finds the nearest boardable door among nearby vehicles; false when none is in range.</summary>
		public bool TryFindBoardTarget([NotNullWhen(true)] out Vehicle host, [NotNullWhen(true)] out EVADoor door)
		{
			host = null;
			door = null;
			// Starting at the board range means only doors strictly closer qualify; among equal
			// distances the first found is kept.
			double bestDistance = 1.0;
			Span<Vehicle> nearbyVehicles = base.NearbyVehicles;
			for (int i = 0; i < nearbyVehicles.Length; i++)
			{
				Vehicle vehicle = nearbyVehicles[i];
				if (vehicle == this || vehicle is KittenEva)
				{
					continue;
				}
				Span<EVADoor> modules = vehicle.Parts.EVADoors.Modules;
				for (int j = 0; j < modules.Length; j++)
				{
					EVADoor candidateDoor = modules[j];
					if (DoorHasSeat(vehicle, candidateDoor))
					{
						double distance = DoorOffsetCce(vehicle, candidateDoor).Length();
						if (!(distance >= bestDistance))
						{
							bestDistance = distance;
							host = vehicle;
							door = candidateDoor;
						}
					}
				}
			}
			return host != null;
		}

		/// <summary>Assigns the kitten to the door's aligned seat (or the host's first free seat for an unaligned door), then despawns it and switches the player to the host. Board input goes through the input buffer (see <see cref="M:DORDEREN.KittenEva.OnKey(RenderCore.Input.GlfwKeyEvent)" />). Returns false when the host has no free seat.</summary>
		public bool BoardVehicle(Vehicle host, EVADoor door)
		{
			KeyHash hash = KeyHash.Make(Id.AsSpan());
			IVASeat alignedSeat = door.AlignedSeat;
			// Crew is keyed by the hash of the kitten's Id.
			bool added = ((alignedSeat != null) ? host.AddCrew(hash, alignedSeat.Parent.FullPart.Id, alignedSeat.TemplateId) : host.AddCrewToFirstAvailableSeat(hash));
			if (!added)
			{
				DefaultCategory.Log.Info($"'{host.Id}' has no available seats for '{Id}'");
				return false;
			}
			// Dispose runs only after a seat is secured, so a failed board leaves the kitten in
			// play; nothing below uses this kitten again.
			Dispose(false);
			Camera hoveredCamera = Program.GetHoveredCamera();
			DefaultCategory.Log.Info($"following celestial '{host.Id}'");
			hoveredCamera.SetFollow(host, true, true, true);
			DefaultCategory.Log.Info($"Controlling '{host.Id}'");
			Program.ControlledVehicle = host;
			Program.MainViewport.OrbitController.DistancePower = host.OrbitView.DistancePower;
			host.UpdateAfterPartTreeModification();
			return true;
		}

		/// <summary>Boards the nearest boardable door, if any.</summary>
		private void TryBoardNearest()
		{
			if (TryFindBoardTarget(out Vehicle host, out EVADoor door))
			{
				// The result is ignored; a full host only logs.
				BoardVehicle(host, door);
			}
		}

		private static bool TryGetKittenControlAction(GlfwKey key, GlfwModifier mods, out InputAction action)
		{
			// Checks run in order, so a key bound to several of these actions maps to the first
			// match.
			if (Input.Contains(key, mods, InputAction.Forward))
			{
				action = InputAction.TranslateForward;
				return true;
			}
			if (Input.Contains(key, mods, InputAction.Backward))
			{
				action = InputAction.TranslateBackward;
				return true;
			}
			if (Input.Contains(key, mods, InputAction.Left))
			{
				action = InputAction.TranslateLeft;
				return true;
			}
			if (Input.Contains(key, mods, InputAction.Right))
			{
				action = InputAction.TranslateRight;
				return true;
			}
			if (Input.Contains(key, mods, InputAction.Sprint))
			{
				action = InputAction.Sprint;
				return true;
			}
			if (Input.Contains(key, mods, InputAction.CameraUp))
			{
				action = InputAction.TranslateUp;
				return true;
			}
			if (Input.Contains(key, mods, InputAction.CameraDown))
			{
				action = InputAction.TranslateDown;
				return true;
			}
			if (Input.Contains(key, mods, InputAction.Grab))
			{
				action = InputAction.Grab;
				return true;
			}
			if (Input.Contains(key, mods, InputAction.Board))
			{
				action = InputAction.Board;
				return true;
			}
			action = InputAction.None;
			return false;
		}

		public override bool OnKey(GlfwKeyEvent keyEvent)
		{
			var (_, action, key, modifiers) = keyEvent;
			// In Direct mode off the ladder, only Grab and Board are taken and every other key
			// falls through to the base vehicle controls. In View mode or on a ladder, all kitten
			// keys are captured.
			if (_controlMode == KittenControlMode.Direct && _locomotionState.Mode != LocomotionMode.Ladder)
			{
				if (Input.Contains(key, modifiers, InputAction.Grab))
				{
					// Key repeats are swallowed here, so held state changes only on Press and
					// Release, and repeats never reach the base vehicle handler.
					if (action == GlfwKeyAction.Repeat)
					{
						return true;
					}
					// Lockout is checked only on Press. Releases are always queued, so an input
					// held before time warp or loss of control can still be let go.
					if (action == GlfwKeyAction.Press && AlertIfMovementLockedOut())
					{
						return true;
					}
					InputEvents.VehicleInputBuffer.Add(new InputEvents.VehicleInputData
					{
						Vehicle = this,
						Action = InputAction.Grab,
						KeyAction = action,
						Modifiers = modifiers
					});
					return true;
				}
				if (Input.Contains(key, modifiers, InputAction.Board))
				{
					if (action == GlfwKeyAction.Repeat)
					{
						return true;
					}
					if (action == GlfwKeyAction.Press && AlertIfMovementLockedOut())
					{
						return true;
					}
					InputEvents.VehicleInputBuffer.Add(new InputEvents.VehicleInputData
					{
						Vehicle = this,
						Action = InputAction.Board,
						KeyAction = action,
						Modifiers = modifiers
					});
					return true;
				}
				return base.OnKey(keyEvent);
			}
			if (!TryGetKittenControlAction(key, modifiers, out var kittenAction))
			{
				return base.OnKey(keyEvent);
			}
			if (action == GlfwKeyAction.Repeat)
			{
				return true;
			}
			if (action == GlfwKeyAction.Press && AlertIfMovementLockedOut())
			{
				return true;
			}
			InputEvents.VehicleInputBuffer.Add(new InputEvents.VehicleInputData
			{
				Vehicle = this,
				Action = kittenAction,
				KeyAction = action,
				Modifiers = modifiers
			});
			return true;
		}

		public override void ProcessInput(InputAction action, GlfwKeyAction keyAction, GlfwModifier modifiers)
		{
			if (action == InputAction.Sprint)
			{
				// Any key action other than Press clears the held state; repeats never arrive here
				// from OnKey.
				SetSprintInput(keyAction == GlfwKeyAction.Press);
			}
			else if (action == InputAction.Grab)
			{
				SetGrabInput(keyAction == GlfwKeyAction.Press);
			}
			else if (action == InputAction.Board)
			{
				// Boarding fires once per press; release is ignored.
				if (keyAction == GlfwKeyAction.Press)
				{
					TryBoardNearest();
				}
			}
			else
			{
				base.ProcessInput(action, keyAction, modifiers);
			}
		}

		private Vehicle.ControlsLockout BuildKittenLockout()
		{
			return Vehicle.ControlsLockout.Create(Universe.GetSimulationSpeed(), FlightComputer.AttitudeMode, FlightComputer.BurnMode, IsControllable);
		}

		/// <summary>Alerts and returns true when the kitten's movement input is locked out by time warp or by having no control.</summary>
		private bool AlertIfMovementLockedOut()
		{
			Vehicle.ControlsLockout controlsLockout = BuildKittenLockout();
			// Time warp is checked first, and the no-control alert fires only when warp did not
			// lock out, so at most one alert shows.
			if (!controlsLockout.AlertIfLockedOutTimeWarp("movement"))
			{
				return controlsLockout.AlertIfNoControl("movement");
			}
			return true;
		}

		/// <summary>True when the kitten's movement input is locked out by time warp or by having no control; suppresses the grab and board prompts.</summary>
		private bool IsMovementLockedOut()
		{
			Vehicle.ControlsLockout controlsLockout = BuildKittenLockout();
			if (!controlsLockout.IsLockedOutTimeWarp)
			{
				return controlsLockout.IsLockedOutNoControl;
			}
			return true;
		}

		public override void UpdateFromTaskResultsUnsynchronized(in VehicleUpdateData updateData, in BubbleOrigin bubbleOrigin, Vehicle bubbleLeader, ReadOnlySpan<Vehicle> nearbyVehicles)
		{
			base.UpdateFromTaskResultsUnsynchronized(in updateData, in bubbleOrigin, bubbleLeader, nearbyVehicles);
			LocomotionState? newLocomotionState = updateData.NewLocomotionState;
			if (newLocomotionState.HasValue)
			{
				// The previous state is kept when the worker sends none.
				_locomotionState = updateData.NewLocomotionState.Value;
			}
		}

		private static readonly HashSet<uint> _railTruncationWarnedPartIds = new HashSet<uint>();

		public override void UpdateRenderData(Viewport viewport, int inFrameIndex)
		{
			base.UpdateRenderData(viewport, inFrameIndex);
			float4x4? worldMatrix = GetWorldMatrix(viewport.GetCamera());
			if (!worldMatrix.HasValue)
			{
				return;
			}
			float4x4 matrix = worldMatrix.Value;
			// This shifts the origin back by the center of mass as placed by the matrix. With
			// identity rotation, translation T and a center of mass of (0, 0.3, 0), the
			// translation becomes T - (0, 0.3, 0).
			matrix.Translation -= float3.Transform(CenterOfMassAsmbF, matrix) - matrix.Translation;
			KittenAnimInputs kittenInputs = new KittenAnimInputs
			{
				SprintHeld = GetSprintInput(),
				MoveHeld = GetTranslateInput(),
				RcsEnabled = FlightComputer.RCSMode == FlightComputerRCSMode.Enabled
			};
			_renderable.UpdateRenderData(viewport, inFrameIndex, Program.GetPlayerDeltaTime(), matrix, AccelerationBody, AngularAccelerationBody, in _locomotionState, in kittenInputs);
		}

		public VehicleData SerializeSave()
		{
			VehicleData data = base.SerializeSave();
			data.Character = Character.Id;
			if (_locomotionState.Mode == LocomotionMode.Ladder)
			{
				// A ladder-mounted kitten is saved with the on-rails flag off.
				data.KinematicState.Situation = data.KinematicState.Situation.WithOnRails(false);
				// With no host, the ladder fields stay unset. SerializeLocalIdData only resolves
				// the part for records flagged here.
				if (LadderHost != null)
				{
					data.OnLadder = true;
					data.LadderHostId = LadderHost.Id;
					data.LadderRailT = _locomotionState.LadderRailT;
				}
			}
			return data;
		}

		protected override void UpdateHighlight(Viewport inViewport)
		{
			// Drawn before the early returns below, so prompts show even when highlighting is off.
			DrawLadderPrompt(inViewport);
			if (Program.GetCursorMode() != GlfwCursorMode.Normal || inViewport.Mode != default || Program.IsModalOpen())
			{
				if (Highlighted != null)
				{
					Highlighted.Selected = false;
					Highlighted = null;
				}
				return;
			}
			Camera camera = inViewport.GetCamera();
			// The kitten is never hovered when it is more than 2000 from the camera.
			if (Math.Abs((camera.PositionEcl - _positionEcl).Length()) > 2000.0)
			{
				return;
			}
			Ray ray = camera.ScreenToEgoRay(Cursor.ScreenPosition);
			ray.Direction = Double3Ex.NormalizeOrZero(ray.Direction);
			double absoluteLargestElement = Double3Ex.GetAbsoluteLargestElement(Parts.Root.ScaleTotal);
			double4x4 matrixAsmb2Ego = GetMatrixAsmb2Ego(camera);
			double3 rootPositionEgo = Parts.Root.PositionEgo(in matrixAsmb2Ego);
			BoundingSphere3D boundingSphere = new BoundingSphere3D(rootPositionEgo, BoundingSphereRadiusBody * absoluteLargestElement);
			// Claims the hover only when nearer than any part already hovered this frame.
			if (!ray.Raycast(boundingSphere, out double distance, out _) || distance > inViewport.ClosestHoveredPartDistance)
			{
				return;
			}
			inViewport.ClosestHoveredPartDistance = distance;
			Part root = Parts.Root;
			inViewport.ClosestHoveredPart = root;
		}

		/// <summary>Draws the "[Key] Let go", "[Key] Grab" and "[Key] Board" prompts beside the kitten while it is the controlled vehicle and no modal is open.</summary>
		private void DrawLadderPrompt(Viewport inViewport)
		{
			if ((object)Program.ControlledVehicle != this || Program.IsModalOpen())
			{
				return;
			}
			bool lockedOut = IsMovementLockedOut();
			string text = null;
			if (_locomotionState.Mode == LocomotionMode.Ladder)
			{
				// The let-go prompt shows even when locked out, and it uses the CameraUp binding.
				text = "[" + Input.GetAssignmentString(InputAction.CameraUp) + "] Let go";
			}
			else if (HasGrabCandidate && !lockedOut)
			{
				text = "[" + Input.GetAssignmentString(InputAction.Grab) + "] Grab";
			}
			string text2 = null;
			if (!lockedOut && TryFindBoardTarget(out var _, out var _))
			{
				text2 = "[" + Input.GetAssignmentString(InputAction.Board) + "] Board";
			}
			if (text == null && text2 == null)
			{
				return;
			}
			Camera camera = inViewport.GetCamera();
			double3 positionEgo = camera.GetPositionEgo(this);
			float2 screenPosition = ImGui.GetMainViewport().Pos + camera.EgoToScreen(positionEgo, true);
			// Prompts sit 40 pixels right of the kitten; a second prompt goes one text line below
			// the first.
			screenPosition.X += 40f;
			ImDrawListPtr foregroundDrawList = ImGui.GetForegroundDrawList(default(ImGuiViewportPtr));
			if (text != null)
			{
				ImDrawListExtensions.AddText(foregroundDrawList, ref screenPosition, (ImColor8)Color.White.AsByte4, (ImString)text);
				screenPosition.Y += ImGui.GetTextLineHeightWithSpacing();
			}
			if (text2 != null)
			{
				ImDrawListExtensions.AddText(foregroundDrawList, ref screenPosition, (ImColor8)Color.White.AsByte4, (ImString)text2);
			}
		}
	}
}
