/*
 * Turns narrow-phase contacts into per-part structural load for vehicles. Each step, BeginPass
 * snapshots every vehicle's velocities, arms fast bodies and clears the per-worker buffers, and
 * workers then queue contacts through Report. Apply decays each vehicle's accumulators, merges the
 * queues, sorts them by body and collidable pair, and passes each body's run to ApplyForVehicle.
 * Within a pair, parts split the pair impulse by their share of summed depth, capped by a per-part
 * touchdown budget, and the charge is spread over the part's projected area. Touchdown state lasts
 * while a part stays in contact and is dropped on the first pass it is not.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuPhysics.CollisionDetection;
using BepuUtilities;
using Ellatix.Numerics;
namespace DORDEREN
{
	/// <summary>
	/// Finds the collisions a vehicle takes and hands each part in contact the share of the load it absorbs.
	/// </summary>
	/// <remarks>
	/// A part is charged its share of the <i>summed</i> contact depth on its projected area rather than of a
	/// count of contacts, so how finely a collider is subdivided does not change the load a part takes.
	/// </remarks>
	public sealed partial class PartContactLoad
	{
		/// <summary>Speed above which a body, or the closing speed of two vehicles, arms contact loading.</summary>
		public const double ArmingSpeed = 2d;
		/// <summary>
		/// Used as the shift width that splits a part key into a body half and a part-index half.
		/// </summary>
		private const int MAX_CONSTRAINT_DOFS = 32;

		/// <summary>
		/// One list per narrow-phase worker, indexed by worker index, so that workers can append
		/// without sharing a list.
		/// </summary>
		private List<PendingContact>[] _contactsThisPass;
		private readonly Dictionary<int, Vector3> _velocityBeforeStep = new Dictionary<int, Vector3>();
		/// <summary>
		/// Bodies whose pre-step speed exceeded ArmingSpeed; entries are added in BeginPass and
		/// removed only by Forget.
		/// </summary>
		private readonly HashSet<int> _armed = new HashSet<int>();
		/// <summary>
		/// Velocity change at the contact point, keyed by PartKey, taken once per touchdown and
		/// kept while the part stays in contact.
		/// </summary>
		private readonly Dictionary<long, double3> _touchdownDelta = new Dictionary<long, double3>();
		/// <summary>
		/// Impulse already charged against each touchdown, so a long contact cannot exceed the
		/// budget that its velocity change allows.
		/// </summary>
		private readonly Dictionary<long, double> _touchdownDeposited = new Dictionary<long, double>();
		private readonly HashSet<long> _partsInContactThisPass = new HashSet<long>();
		private readonly Dictionary<int, Vector3> _angularBeforeStep = new Dictionary<int, Vector3>();
		/// <summary>
		/// All of this pass's contacts, merged from the worker buffers and sorted, so that a body's
		/// contacts and, within them, a pair's contacts are contiguous.
		/// </summary>
		private readonly List<PendingContact> _ordered = new List<PendingContact>();
		private readonly List<(int, int, double)> _pairRuns = new List<(int, int, double)>();
		private readonly List<int> _touchedParts = new List<int>();
		/// <summary>
		/// Per-part scratch indexed by part index; every entry touched during a pair is reset to
		/// zero before the pair finishes, so the arrays start each pair empty.
		/// </summary>
		private double[] _depthScratch = Array.Empty<double>();
		private double[] _areaScratch = Array.Empty<double>();
		private DeepestContact[] _deepestScratch = Array.Empty<DeepestContact>();
		private readonly List<long> _endedTouchdowns = new List<long>();

		/// <summary>
		/// Orders by body handle, then by packed A, then by packed B, which makes each body's
		/// contacts one run and each pair's contacts one sub-run.
		/// </summary>
		private static readonly Comparison<PendingContact> _byBodyThenPair = (PendingContact left, PendingContact right) =>
		{
			int byBody = left.Body.Value.CompareTo(right.Body.Value);
			if (byBody != 0)
			{
				return byBody;
			}
			int byA = left.Pair.A.Packed.CompareTo(right.Pair.A.Packed);
			if (byA == 0)
			{
				return left.Pair.B.Packed.CompareTo(right.Pair.B.Packed);
			}
			return byA;
		};

		private static long PartKey(int bodyValue, int partIndex)
		{
			// The body value fills the high 32 bits, and the uint cast keeps a part index from
			// sign-extending into them; body 3 with part 5 gives 3 << 32 | 5 = 12884901893.
			return (long)bodyValue << MAX_CONSTRAINT_DOFS | (uint)partIndex;
		}

		public void CreateContactBuffers(int workerCount)
		{
			// Grows only; an existing array that is long enough is kept as it is.
			if (_contactsThisPass != null && _contactsThisPass.Length >= workerCount)
			{
				return;
			}
			_contactsThisPass = new List<PendingContact>[workerCount];
			for (int i = 0; i < workerCount; i++)
			{
				_contactsThisPass[i] = new List<PendingContact>();
			}
		}

		public void BeginPass(ConstraintSim sim)
		{
			foreach (KeyValuePair<BodyHandle, VehicleUpdateState> entry in sim.HandleToState)
			{
				(BodyHandle handle, VehicleUpdateState state) = entry;
				BodyVelocity velocity = sim.Simulation.Bodies[state.BepuHandles.Body].Velocity;
				Vector3 linear = velocity.Linear;
				// Pre-step velocities are keyed by the dictionary key's handle value, and later
				// lookups use the same value to measure the change over the step.
				_velocityBeforeStep[handle.Value] = linear;
				_angularBeforeStep[handle.Value] = velocity.Angular;
				float speed = linear.Length();
				if (speed > ArmingSpeed)
				{
					_armed.Add(handle.Value);
				}
				if (PartContactLoadDebug.ShowDebugWindow)
				{
					PartContactLoadDebug.NoteArming(handle.Value, _armed.Contains(handle.Value), speed);
				}
			}
			// Clearing here discards any contacts still queued from a pass that Apply did not
			// consume.
			List<PendingContact>[] buffers = _contactsThisPass;
			if (buffers == null)
			{
				return;
			}
			foreach (List<PendingContact> buffer in buffers)
			{
				buffer.Clear();
			}
		}

		public void Forget(BodyHandle body)
		{
			_velocityBeforeStep.Remove(body.Value);
			_angularBeforeStep.Remove(body.Value);
			_armed.Remove(body.Value);
			ForgetTouchdownsFor(body.Value);
		}

		public void Report(int workerIndex, CollidablePair pair, BodyHandle body, int subShapeIdx, float summedDepth, Vector3 normalPhys, Vector3 pointBody, Vector3 normalBody)
		{
			List<PendingContact>[] buffers = _contactsThisPass;
			// An out-of-range worker index or missing buffers drop the contact silently; the uint
			// cast also rejects negative indices.
			if (buffers == null || (uint)workerIndex >= (uint)buffers.Length)
			{
				return;
			}
			// Contacts that have no child shape or have non-positive depth carry no load and are
			// never queued.
			if (subShapeIdx < 0 || summedDepth <= 0f)
			{
				return;
			}
			buffers[workerIndex].Add(new PendingContact(pair, body, subShapeIdx, summedDepth, normalPhys, pointBody, normalBody));
		}

		public void Apply(ConstraintSim sim, double frameSeconds)
		{
			foreach (VehicleUpdateState state in sim.HandleToState.Values)
			{
				// Decay runs for every vehicle on every Apply, including passes that have no
				// contacts.
				state.BepuHandles.DecayContactAccumulators(frameSeconds);
			}
			List<PendingContact>[] buffers = _contactsThisPass;
			if (buffers == null)
			{
				Publish(sim);
				return;
			}
			foreach (List<PendingContact> buffer in buffers)
			{
				// Buffers are emptied as they are merged, so a contact is applied at most once.
				_ordered.AddRange(buffer);
				buffer.Clear();
			}
			if (_ordered.Count == 0)
			{
				// With no contacts this pass, every open touchdown ends.
				EndTouchdownsOutOfContact();
				Publish(sim);
				return;
			}
			_ordered.Sort(_byBodyThenPair);
			int end;
			for (int start = 0; start < _ordered.Count; start = end)
			{
				end = start + 1;
				// Finds the exclusive end of the run of contacts that belong to the body at start.
				while (end < _ordered.Count && _ordered[end].Body.Value == _ordered[start].Body.Value)
				{
					end++;
				}
				ApplyForVehicle(sim, frameSeconds, start, end);
			}
			_ordered.Clear();
			EndTouchdownsOutOfContact();
			Publish(sim);
		}

		private void EndTouchdownsOutOfContact()
		{
			// Keys are first collected into a list because a dictionary cannot be modified while
			// its keys are enumerated.
			if (_touchdownDelta.Count > 0)
			{
				_endedTouchdowns.Clear();
				foreach (long key in _touchdownDelta.Keys)
				{
					if (!_partsInContactThisPass.Contains(key))
					{
						_endedTouchdowns.Add(key);
					}
				}
				foreach (long key in _endedTouchdowns)
				{
					_touchdownDelta.Remove(key);
					_touchdownDeposited.Remove(key);
				}
			}
			// Cleared here, so each pass's membership starts empty.
			_partsInContactThisPass.Clear();
		}

		private void ForgetTouchdownsFor(int bodyValue)
		{
			_endedTouchdowns.Clear();
			foreach (long key in _touchdownDelta.Keys)
			{
				// Recovers the body value from the high 32 bits of the key, as packed by PartKey.
				if ((int)(key >> MAX_CONSTRAINT_DOFS) == bodyValue)
				{
					_endedTouchdowns.Add(key);
				}
			}
			foreach (long key in _endedTouchdowns)
			{
				_touchdownDelta.Remove(key);
				_touchdownDeposited.Remove(key);
			}
		}

		private static void Publish(ConstraintSim sim)
		{
			if (PartContactLoadDebug.ShowDebugWindow)
			{
				PartContactLoadDebug.PublishFrame(sim);
			}
		}

		private StepMotion StepMotionChange(ConstraintSim sim, VehicleUpdateState vehicleState, double frameSeconds)
		{
			BodyHandle handle = vehicleState.BepuHandles.Body;
			BodyReference body = sim.Simulation.Bodies[handle];
			doubleQuat body2Phys = DoubleQuatEx.FromBepu(body.Pose.Orientation);
			// A body with no pre-step snapshot reports zero change, which gives a zero velocity
			// change at its contact points.
			if (!_velocityBeforeStep.TryGetValue(handle.Value, out Vector3 linearBefore))
			{
				return new StepMotion(double3.Zero, double3.Zero, body2Phys);
			}
			// A missing angular snapshot leaves angularBefore at zero, so the angular change
			// becomes the current angular velocity.
			_angularBeforeStep.TryGetValue(handle.Value, out Vector3 angularBefore);
			return new StepMotion(
				PartStructuralLimits.NonGravitationalVelocityChange(Double3Ex.FromBepu(body.Velocity.Linear - linearBefore), vehicleState.Disturbances[0].AccelPhys, frameSeconds),
				Double3Ex.FromBepu(body.Velocity.Angular - angularBefore),
				body2Phys);
		}

		private double ApplyForPair(ConstraintSim sim, ref BepuHandles handles, int start, int end, double pairImpulse, double strippedFraction, in StepMotion motion, double totalMass, int bodyValue)
		{
			double totalDepth = 0d;
			// Depth is summed over the whole pair; contacts that are later skipped for lacking a
			// part or an area still count in this total, so the shares can add up to less than
			// one.
			for (int i = start; i < end; i++)
			{
				totalDepth += _ordered[i].SummedDepth;
			}
			if (totalDepth <= 0d)
			{
				return 0d;
			}
			for (int i = start; i < end; i++)
			{
				PendingContact contact = _ordered[i];
				if (!handles.TryGetContactPartIndex(contact.SubShapeIdx, out int partIndex))
				{
					continue;
				}
				double area = ProjectedChildArea(sim, in handles, in contact);
				if (area <= 0d)
				{
					continue;
				}
				// Both scratch values are zero only the first time a part is seen in this pair, so
				// each part enters _touchedParts once.
				if (_depthScratch[partIndex] <= 0d && _areaScratch[partIndex] <= 0d)
				{
					_touchedParts.Add(partIndex);
				}
				_depthScratch[partIndex] += contact.SummedDepth;
				_areaScratch[partIndex] += area;
				// Only the deepest contact's point and normal are kept per part; they locate the
				// reported load.
				if (contact.SummedDepth > _deepestScratch[partIndex].Depth)
				{
					_deepestScratch[partIndex] = new DeepestContact(contact.SummedDepth, contact.PointBody, contact.NormalBody);
				}
			}
			Span<double> accumulators = handles.ContactAccumulators;
			double deposited = 0d;
			foreach (int partIndex in _touchedParts)
			{
				// For example, a part with depth 0.3 out of a pair total of 1.2 takes a quarter of
				// pairImpulse times strippedFraction.
				double share = PartStructuralLimits.DepthShare(_depthScratch[partIndex], totalDepth);
				double impulse = pairImpulse * strippedFraction * share;
				long key = PartKey(bodyValue, partIndex);
				double3 pointPhys = Double3Ex.Transform(Double3Ex.FromBepu(_deepestScratch[partIndex].PointBody), motion.Body2Phys);
				_touchdownDelta.TryGetValue(key, out double3 delta);
				// The velocity change is added only on the first pair that touches this part in
				// the pass; later pairs in the same pass reuse it rather than adding it again.
				if (_partsInContactThisPass.Add(key))
				{
					delta += PartStructuralLimits.ContactPointVelocityChange(motion.CentreChange, motion.AngularChange, pointPhys);
					_touchdownDelta[key] = delta;
				}
				_touchdownDeposited.TryGetValue(key, out double alreadyDeposited);
				// The charge is capped by what remains of the touchdown budget, given the speed
				// change, total mass and impulse already deposited; a spent budget yields zero and
				// nothing is reported.
				double charged = Math.Min(impulse, PartStructuralLimits.RemainingTouchdownImpulse(delta.Length(), totalMass, alreadyDeposited));
				if (charged > 0d)
				{
					_touchdownDeposited[key] = alreadyDeposited + charged;
					deposited += charged;
					// The charged impulse is divided over the part's summed projected area to give
					// a load per unit area.
					double perArea = PartStructuralLimits.ContactImpulsePerArea(charged, 1d, _areaScratch[partIndex]);
					accumulators[partIndex] += perArea;
					Span<Part> parts = handles.ContactParts;
					FxDeformation.ReportContact(parts[partIndex], handles.CenterOfMassAsmb, Float3Ex.FromBepu(_deepestScratch[partIndex].PointBody), Float3Ex.FromBepu(_deepestScratch[partIndex].NormalBody), perArea, _areaScratch[partIndex]);
					if (PartContactLoadDebug.ShowDebugWindow)
					{
						PartContactLoadDebug.NoteContact(handles.ContactParts[partIndex], _areaScratch[partIndex], share);
					}
				}
				// Resetting the scratch keeps the invariant that it is zero at the start of the
				// next pair.
				_depthScratch[partIndex] = 0d;
				_areaScratch[partIndex] = 0d;
				_deepestScratch[partIndex] = default(DeepestContact);
			}
			_touchedParts.Clear();
			return deposited;
		}

		private bool IsArmed(ConstraintSim sim, int start, int end)
		{
			// Armed by its own speed, or, failing that, by the closing speed against any other
			// vehicle it touches.
			if (_armed.Contains(_ordered[start].Body.Value))
			{
				return true;
			}
			for (int i = start; i < end; i++)
			{
				if (!TryGetOtherVehicleBody(sim, _ordered[i], out BodyHandle otherBody))
				{
					continue;
				}
				// Pre-step velocities are preferred; a body with no snapshot falls back to its
				// current velocity.
				Vector3 otherVelocity = _velocityBeforeStep.TryGetValue(otherBody.Value, out Vector3 otherBefore) ? otherBefore : sim.Simulation.Bodies[otherBody].Velocity.Linear;
				Vector3 ownVelocity = _velocityBeforeStep.TryGetValue(_ordered[i].Body.Value, out Vector3 ownBefore) ? ownBefore : sim.Simulation.Bodies[_ordered[i].Body].Velocity.Linear;
				if (ClosingSpeedArms(otherVelocity, ownVelocity))
				{
					if (PartContactLoadDebug.ShowDebugWindow)
					{
						PartContactLoadDebug.NoteArming(_ordered[start].Body.Value, true, (otherVelocity - ownVelocity).Length());
					}
					return true;
				}
			}
			return false;
		}

		public static bool ClosingSpeedArms(Vector3 velocityPhysA, Vector3 velocityPhysB)
		{
			return (velocityPhysA - velocityPhysB).Length() > ArmingSpeed;
		}

		private static bool TryGetOtherVehicleBody(ConstraintSim sim, PendingContact contact, out BodyHandle otherBody)
		{
			otherBody = default(BodyHandle);
			CollidablePair pair = contact.Pair;
			// The side of the pair that is not this body is the other collidable; a static A is
			// never treated as this body.
			CollidableReference other = pair.A.Mobility != CollidableMobility.Static && pair.A.BodyHandle.Value == contact.Body.Value
				? pair.B
				: pair.A;
			if (other.Mobility == CollidableMobility.Static)
			{
				return false;
			}
			// Only bodies that are present in HandleToState and not IsKitten count as another
			// vehicle.
			if (!sim.HandleToState.TryGetValue(other.BodyHandle, out VehicleUpdateState otherState) || otherState.IsKitten)
			{
				return false;
			}
			otherBody = other.BodyHandle;
			return true;
		}

		private int NextPairEnd(int start, int end)
		{
			CollidablePair pair = _ordered[start].Pair;
			int next = start + 1;
			// Relies on the sort placing equal pairs next to each other; returns the exclusive end
			// of the pair's run.
			while (next < end && _ordered[next].Pair.A.Packed == pair.A.Packed && _ordered[next].Pair.B.Packed == pair.B.Packed)
			{
				next++;
			}
			return next;
		}

		private void EnsureScratch(int partCount)
		{
			// Grows only, so all three arrays are sized together and never shrink.
			if (_depthScratch.Length >= partCount)
			{
				return;
			}
			_depthScratch = new double[partCount];
			_areaScratch = new double[partCount];
			_deepestScratch = new DeepestContact[partCount];
		}

		private static double ProjectedChildArea(ConstraintSim sim, in BepuHandles handles, in PendingContact contact)
		{
			TypedIndex shapeIndex = handles.CollisionGeomBody;
			// Only BigCompound collision shapes have children to measure; any other shape yields
			// zero area, and its contacts are skipped.
			if (shapeIndex.Type != BigCompound.TypeId)
			{
				return 0d;
			}
			ref BigCompound compound = ref sim.Simulation.Shapes.GetShape<BigCompound>(shapeIndex.Index);
			if ((uint)contact.SubShapeIdx >= (uint)compound.ChildCount)
			{
				return 0d;
			}
			ref CompoundChild child = ref compound.Children[contact.SubShapeIdx];
			// Bounds taken at identity pose give the child's box in its own frame, half of which
			// is used as half extents.
			sim.Simulation.Shapes.UpdateBounds(RigidPose.Identity, child.ShapeIndex, out BepuUtilities.BoundingBox bounds);
			double3 halfExtents = Double3Ex.FromBepu((bounds.Max - bounds.Min) * 0.5f);
			float normalLength = contact.NormalPhys.Length();
			if (normalLength <= 0f)
			{
				return 0d;
			}
			Quaternion childOrientation = sim.Simulation.Bodies[contact.Body].Pose.Orientation * child.LocalOrientation;
			// The unit world normal is rotated by the inverse of body orientation times child
			// orientation, which expresses it in the child's frame for the box projection.
			Vector3 normalChild = Vector3.Transform(contact.NormalPhys / normalLength, Quaternion.Conjugate(childOrientation));
			return PartStructuralLimits.ProjectedBoxArea(halfExtents, Double3Ex.FromBepu(normalChild));
		}

		/// <summary>
		/// One candidate contact awaiting apportionment, recorded by the narrow phase as it reports it
		/// and read back, all of them for a vehicle together, once the step's contacts exist.
		/// </summary>
		private readonly record struct PendingContact(CollidablePair Pair, BodyHandle Body, int SubShapeIdx, float SummedDepth, Vector3 NormalPhys, Vector3 PointBody, Vector3 NormalBody);

		/// <summary>
		/// The deepest contact seen for one part within one pair, in body coordinates.
		/// </summary>
		private readonly record struct DeepestContact(float Depth, Vector3 PointBody, Vector3 NormalBody);

		/// <summary>
		/// Linear and angular velocity change over the step, together with the body-to-physics
		/// rotation used to move contact points into the physics frame.
		/// </summary>
		private readonly record struct StepMotion(double3 CentreChange, double3 AngularChange, doubleQuat Body2Phys);

		private partial struct ImpulseCollector : IForEach<float>
		{
			/// <summary>
			/// Number of entries of Values that are in use, out of a fixed capacity of 32.
			/// </summary>
			public int Count;
			public unsafe fixed float Values[32];
		}
	}
}
