using System;
using Ellatix.Logging;
using Ellatix.Numerics;
using BepuPhysics;
using static Ellatix.Logging.DefaultCategory;

namespace DORDEREN;

/// <summary>
/// Dynamic cloth step driven by the Bepu integration core.
/// </summary>
public static class ChuteBepuClothSolver
{
    // Fixed physics dt.
    private const float DynamicDt = 1f / 120f;

    // Cap on substeps per simulation tick, so that a huge simDt stays bounded instead of
    // chewing through hundreds of substeps in one go.
    private const int MaxSubstepsPerKick = 8;

    /// <summary>
    /// Returns at once for a zero or negative simDt, leaving the state untouched.
    /// </summary>
    public static void StepDynamic(ChuteClothTopology topology, ChuteClothState state, float simDt)
    {
        if (simDt <= 0f)
        {
            return;
        }

        var bepu = state.Bepu;
        // Pin inverse mass is baked into the built simulation, so any change forces a rebuild.
        if (bepu is not null && bepu.BuiltPinInvMass != state.InvMass[topology.PinIndex])
        {
            // Pin inverse mass changed since the build — the built state would carry the stale value.
            bepu.Poisoned = true;
        }

        if (bepu is null || bepu.Poisoned)
        {
            // The failure count is carried across a rebuild so that only the first failure in a
            // run is logged.
            var previousFailures = bepu?.FailureCount ?? 0;
            bepu?.Dispose();
            try
            {
                bepu = ChuteBepuClothState.Create(topology, state);
            }
            catch (Exception ex)
            {
                var failures = previousFailures + 1;
                if (failures == 1)
                {
                    Log.Error($"Chute cloth: bepu sim creation failed, will retry ({ex.Message})");
                }

                // The old instance is kept as a poisoned placeholder, so the next tick retries the
                // build.
                if (bepu is not null)
                {
                    bepu.Poisoned = true;
                    bepu.FailureCount = failures;
                    state.Bepu = bepu;
                }
                else
                {
                    state.Bepu = new ChuteBepuClothState { Poisoned = true, FailureCount = failures };
                }

                // A failed build leaves no usable simulation, so the nodes are reset to their
                // attractor targets.
                ChuteClothForces.ReseedFromAttractors(topology, state);
                return;
            }

            bepu.FailureCount = previousFailures;
            state.Bepu = bepu;
            // A fresh simulation has bodies in no known place, so they must be copied from the
            // state.
            state.PositionsDirty = true;
        }

        // Tuning may change without requiring a full rebuild.
        bepu.ApplyConstraintTuning(state);
        bepu.RebuildEnvironment(state);

        if (state.PositionsDirty)
        {
            bepu.SyncBodiesFromState(topology, state);
            state.PositionsDirty = false;
        }

        // One tick can span several physics intervals.
        // Scale the substep count to the requested time.
        var substeps = Math.Clamp(
            (int)MathF.Ceiling(simDt / DynamicDt),
            1,
            MaxSubstepsPerKick);
        bepu.Simulation.Solver.SubstepCount = substeps;

        // Once the count is capped, the advance is capped too: simDt 0.2 only advances 8/120 ≈
        // 0.067 s, and the rest of the tick is dropped.
        var advance = MathF.Min(substeps * DynamicDt, simDt);
        var substepDt = advance / substeps;
        // The speed limit lets a node move at most MaxSubstepDisplacement in one substep.
        bepu.MaxSpeed = state.MaxSubstepDisplacement / substepDt;
        bepu.KickForcePass = ChuteClothForcePass.From(topology, state, substepDt);
        bepu.NodeInvMass = state.InvMass;
        bepu.AttractorTargetsRef = state.AttractorTargets;

        bepu.Simulation.Timestep(advance, null);
        bepu.ReadStateFromBodies(topology, state);

        // A non-finite position poisons the simulation, so the next tick rebuilds it; meanwhile
        // the nodes are reset.
        if (!AllFinite(topology, state))
        {
            bepu.Poisoned = true;
            bepu.FailureCount++;
            if (bepu.FailureCount == 1)
            {
                Log.Error("Chute cloth: bepu sim produced non-finite state, will retry");
            }

            ChuteClothForces.ReseedFromAttractors(topology, state);
            return;
        }

        ChuteClothForces.ClampPinDistance(topology, state, zeroVelocityOnClamp: true);
    }

    private static bool AllFinite(ChuteClothTopology topology, ChuteClothState state)
    {
        for (var i = 0; i < topology.NodeCount; i++)
        {
            var p = state.Positions[i];
            if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z))
            {
                return false;
            }
        }

        return true;
    }
}
