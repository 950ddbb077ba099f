using System;
using System.Runtime.InteropServices;
using BepuPhysics;
using BepuPhysics.CollisionDetection;

namespace DORDEREN
{
	public sealed partial class PartContactLoad
	{
		/// <summary>
		/// Charges one vehicle's contacts, _ordered[start..end), to its parts. Each pair's impulse is
		/// its penetration impulses; the pairs together are stripped of what the vehicle's weight
		/// alone delivered over the frame, and each pair passes on its share of what remains.
		/// </summary>
		private void ApplyForVehicle(ConstraintSim sim, double frameSeconds, int start, int end)
		{
			BodyHandle body = _ordered[start].Body;
			if (!sim.HandleToState.TryGetValue(body, out VehicleUpdateState state) || !IsArmed(sim, start, end))
			{
				return;
			}
			ref BepuHandles handles = ref state.BepuHandles;
			EnsureScratch(handles.NumContactParts);
			StepMotion motion = StepMotionChange(sim, state, frameSeconds);
			double totalMass = state.GetReadOnlyProps().TotalMass;

			_pairRuns.Clear();
			double summedImpulse = 0d;
			int pairEnd;
			for (int pairStart = start; pairStart < end; pairStart = pairEnd)
			{
				pairEnd = NextPairEnd(pairStart, end);
				double pairImpulse = PairImpulse(sim, _ordered[pairStart].Pair);
				_pairRuns.Add((pairStart, pairEnd, pairImpulse));
				summedImpulse += pairImpulse;
			}

			double stripped = PartStructuralLimits.StripWeight(summedImpulse, totalMass, state.Disturbances[0].GravitationMagnitude, frameSeconds);
			foreach ((int pairStart, int runEnd, double pairImpulse) in _pairRuns)
			{
				double strippedFraction = PartStructuralLimits.PairShare(stripped, summedImpulse);
				ApplyForPair(sim, ref handles, pairStart, runEnd, pairImpulse, strippedFraction, in motion, totalMass, body.Value);
			}
			_pairRuns.Clear();
		}

		/// <summary>
		/// The summed penetration impulses of the pair's contact constraint; none for a pair without
		/// one.
		/// </summary>
		private static unsafe double PairImpulse(ConstraintSim sim, CollidablePair pair)
		{
			if (!sim.Simulation.NarrowPhase.PairCache.Mapping.TryGetValue(pair, out ConstraintCache cache))
			{
				return 0d;
			}
			ImpulseCollector collector = default;
			sim.Simulation.Solver.EnumerateAccumulatedImpulses(cache.ConstraintHandle, ref collector);
			return PartStructuralLimits.SumPenetrationImpulses(MemoryMarshal.CreateReadOnlySpan(ref collector.Values[0], collector.Count));
		}

		private partial struct ImpulseCollector
		{
			/// <summary>
			/// Impulses past the buffer's 32 entries are dropped.
			/// </summary>
			public unsafe void LoopBody(float i)
			{
				if (Count < 32)
				{
					Values[Count++] = i;
				}
			}
		}
	}
}
