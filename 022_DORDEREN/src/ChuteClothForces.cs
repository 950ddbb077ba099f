using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Stateless helpers used by the chute-cloth per-step logic.
///
/// <para>
/// Reference dynamic pressure is <c>Q = 5000 Pa</c>, so canopy pressure ramps with
/// <c>Q / 5000</c> — pressure acts only on canopy nodes (line nodes get no pressure term).
/// </para>
///
/// <para>
/// Pressure direction uses the canopy-centroid-to-vertex outward normal.
/// </para>
/// </summary>
public static class ChuteClothForces
{
    /// <summary>Reference dynamic pressure used to ramp canopy pressure.</summary>
    private const float ReferenceQ = 5000f;

    /// <summary>Zero velocity and seed bodies at current attractor targets.</summary>
    public static void ReseedFromAttractors(ChuteClothTopology topology, ChuteClothState state)
    {
        // Also updates nodes with zero inverse mass, so the pin moves to its own attractor target
        // too.
        for (int i = 0; i < topology.NodeCount; i++)
        {
            state.Positions[i] = state.AttractorTargets[i];
            state.Velocities[i] = float3.Zero;
        }

        // Set even when nothing moved, so the sim thread always pulls after a reseed.
        state.PositionsDirty = true;
    }

    /// <summary>
    /// Hard-clamp every non-pinned body to within <c>MaxPinDistance</c> of the pin node.
    /// </summary>
    public static void ClampPinDistance(ChuteClothTopology topology, ChuteClothState state,
        bool zeroVelocityOnClamp = false)
    {
        float3[] positions = state.Positions;
        float[] invMass = state.InvMass;
        float3[] velocities = state.Velocities;
        // The pin position is read once, since pinned nodes are skipped and the pin never moves
        // inside this loop.
        float3 pinPos = positions[topology.PinIndex];
        float maxDist = state.MaxPinDistance;
        float maxDistSq = maxDist * maxDist;
        int n = topology.NodeCount;

        for (int i = 0; i < n; i++)
        {
            // invMass == 0 ≡ pinned. Skip without a flag lookup.
            if (invMass[i] == 0f)
            {
                continue;
            }

            float3 delta = positions[i] - pinPos;
            float distSq = delta.LengthSquared();
            // Comparing squared distances avoids a square root for every node that is inside the
            // limit.
            if (distSq <= maxDistSq)
            {
                continue;
            }

            float dist = MathF.Sqrt(distSq);
            // Projects the node onto the sphere around the pin; dist is above maxDist here, so it
            // is never zero.
            positions[i] = pinPos + (delta * (maxDist / dist));
            if (zeroVelocityOnClamp)
            {
                velocities[i] = float3.Zero;
            }

            // Set only for clamped nodes, so a pass with no clamp leaves the flag as it was.
            state.PositionsDirty = true;
        }
    }

    // ---------- Internal helpers ----------

    /// <summary>
    /// Canopy pressure acceleration magnitude for this instance — Q-ramped, fill-scaled,
    /// with a minimum inflated floor, and scaled by the reef pressure scale.
    /// </summary>
    internal static float PressureAccel(ChuteClothState state)
    {
        // Example: Fill 1, q 1000 gives max(70, 300·1000/5000 = 60), which is 70; the floor wins
        // until q passes about 1167 Pa.
        return state.ReefPressureScale * state.Fill
            * float.Max(state.Tuning.MinInflatedAccel,
                state.Tuning.PressureGain * state.QLocal / ReferenceQ);
    }

    /// <summary>
    /// Mean of the canopy-node ego positions.
    /// </summary>
    /// <returns>
    /// Canopy centroid in ego frame.
    /// </returns>
    internal static float3 ComputeCanopyCentroid(ChuteClothTopology topology, ChuteClothState state)
    {
        float3 sum = float3.Zero;
        float3[] positions = state.Positions;
        int canopyCount = topology.CanopyNodeCount;
        for (int i = 0; i < canopyCount; i++)
        {
            sum += positions[i];
        }

        // A topology with zero canopy nodes would divide by zero here.
        return sum / canopyCount;
    }

    /// <summary>
    /// Ground shrug direction + ramp precombined for the post-constraint loop — hoists the per-step
    /// normalization off the per-node path.
    /// </summary>
    internal readonly struct ShrugTerm
    {
        private readonly float3 _accel;
        private readonly float3 _up;
        private readonly float _invHeightRef;

        private ShrugTerm(float3 accel, float3 up, float invHeightRef)
        {
            _accel = accel;
            _up = up;
            _invHeightRef = invHeightRef;
        }

        /// <summary>Snapshot the per-step shrug inputs from vehicle state.</summary>
        public static ShrugTerm From(ChuteClothState state)
        {
            // Any nonzero shrug vector counts as grounded; only an exact zero takes the airborne
            // path.
            if (state.GroundShrugLocal.LengthSquared() <= 0f)
            {
                return new(float3.Zero, float3.Zero, 0f); // Airborne: no work.
            }

            float3 up = Float3Ex.NormalizeOrZero(-state.GravityLocal);

            // Scale the ramp to this chute's own size: 0.25·diameter, with a 0.5 m floor.
            float heightRef = float.Max(0.25f * state.BakedDiameter, 0.5f);
            // The 0.5 m floor keeps the reciprocal finite; for a 10 m chute, nodes 2.5 m above the
            // origin get the full shrug.
            return new(state.GroundShrugLocal, up, 1f / heightRef);
        }

        /// <summary>Ramped body-frame shrug accel for one node position.</summary>
        public float3 Accel(float3 position)
        {
            // The zero reciprocal marks the airborne state, which avoids storing a separate flag.
            if (_invHeightRef == 0f)
            {
                return float3.Zero; // Airborne, no work to do.
            }

            // Ramp with height along the up direction, zero at/below it.
            float height = float3.Dot(position, _up);
            // Height is measured from the local origin along up, so nodes at or below it get no
            // shrug.
            return float.Clamp(height * _invHeightRef, 0f, 1f) * _accel;
        }
    }

    /// <summary>
    /// Aero term with direction precombined for the post-constraint loop — hoists the per-step
    /// normalization and coefficient off the per-node path.
    /// </summary>
    internal readonly struct AeroTerm
    {
        // Unit vector opposing the air velocity; Zero when wind is negligible (no aero).
        private readonly float3 _dragDir;

        // AeroGain * Q — per-node accel is coeff * cos(angle) along _dragDir (pull-only).
        private readonly float _coeff;

        private AeroTerm(float3 dragDir, float coeff)
        {
            _dragDir = dragDir;
            _coeff = coeff;
        }

        /// <summary>Snapshot the per-step aero parameters from the vehicle state.</summary>
        public static AeroTerm From(ChuteClothState state)
        {
            float windSpeed = state.AirVelocityLocal.Length();
            // Either negligible wind or zero q disables aero, which avoids dividing by a near-zero
            // speed.
            if (windSpeed < 1e-6f || state.QLocal <= 0f)
            {
                return new(float3.Zero, 0f);
            }

            // Points along the wind direction through the canopy, opposite to the relative air
            // velocity.
            return new(-(state.AirVelocityLocal / windSpeed), state.Tuning.AeroGain * state.QLocal);
        }

        /// <summary>Body-frame aero accel for a node with the given centroid normal.</summary>
        public float3 Accel(float3 normal)
        {
            if (_coeff == 0f)
            {
                return float3.Zero;
            }

            // Only normals facing into the oncoming air get a pull, and line nodes with zero
            // normal get none.
            float cosAngle = float.Max(0f, float3.Dot(normal, -_dragDir));
            // Example: a coefficient of 0.06 · 1000 = 60 at a 60° angle gives 30 m/s² along the
            // drag direction.
            return _coeff * cosAngle * _dragDir;
        }
    }
}
