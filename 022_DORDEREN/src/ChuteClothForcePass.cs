using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// One-vehicle acceleration solver for the post-constraint velocity update (<c>v = f·D·v +
/// dt·a</c>). Built once per step so the per-step terms aren't recomputed per node.
/// </summary>
public struct ChuteClothForcePass
{
    // ---------- Per-step constants (captured from state in From()) ----------

    private float3 _gravity;
    /// <summary>
    /// Captured once per step from current positions, so every node in the loop sees the same
    /// centroid.
    /// </summary>
    private float3 _centroid;
    /// <summary>
    /// Stored already negated, so the air-drag relaxation below uses it directly.
    /// </summary>
    private float3 _airVel;
    private float _pressure;
    /// <summary>
    /// PhysicsWeight 1 turns off the attractor completely, and 0 applies it at full strength.
    /// </summary>
    private float _attractWeight;
    private float _dampingFactor;
    private float _airDragFactor;
    private float _dt;
    private float _attractorGain;
    private float _attractorDamping;
    private int _canopyCount;

    // ---------- Precombined per-step terms — constants across the node loop ----------

    private ChuteClothForces.AeroTerm _aero;
    private ChuteClothForces.ShrugTerm _shrug;

    /// <summary>Snapshot the per-step constants out of the vehicle's state.</summary>
    public static ChuteClothForcePass From(ChuteClothTopology topology, ChuteClothState state,
        float dt)
    {
        ChuteClothTuning t = state.Tuning;
        // This gives exact exponential decay per step, so damping stays stable for any dt; with
        // rate 0.5 and dt 0.02, the factor is about 0.990.
        float dampingFactor = MathF.Exp(-t.DampingRate * dt);

        float q = state.QLocal;
        // Drag ramps in until q reaches ReferenceQForDrag (120 by default) and is flat above it; a
        // zero reference would give NaN or infinity.
        float dragWeight = float.Clamp(q / t.ReferenceQForDrag, 0f, 1f);

        float airDragFactor = MathF.Exp(-t.AirDragRate * dragWeight * dt);

        return new ChuteClothForcePass
        {
            _gravity = state.GravityLocal,
            _centroid = ChuteClothForces.ComputeCanopyCentroid(topology, state),
            _airVel = -state.AirVelocityLocal,
            _pressure = ChuteClothForces.PressureAccel(state),
            _attractWeight = 1f - state.PhysicsWeight,
            _dampingFactor = dampingFactor,
            _airDragFactor = airDragFactor,
            _dt = dt,
            _attractorGain = t.AttractorGain,
            _attractorDamping = t.AttractorDamping,
            _canopyCount = topology.CanopyNodeCount,
            _aero = ChuteClothForces.AeroTerm.From(state),
            _shrug = ChuteClothForces.ShrugTerm.From(state),
        };
    }

    /// <summary>
    /// Compute the post-solver velocity for one node.
    /// <c>v = airVel + ((f·v + dt·a – airVel) · airDragFactor)</c>.
    /// </summary>
    public float3 UpdatedVelocity(int i, float3 position, float3 velocity,
        float3 attractorTarget)
    {
        // Canopy nodes get the centroid-outward normal for pressure/aero; line nodes
        // contribute zero pressure and a 0 normal inside AeroTerm.
        float3 normal = i < _canopyCount ? Float3Ex.NormalizeOrZero(position - _centroid) : float3.Zero;

        // Gravity + pressure + aero + ground shrug.
        float3 accel = _gravity + (_pressure * normal) + _aero.Accel(normal) + _shrug.Accel(position);

        // Soft attractor spring-damper pull, weighted by 1 - PhysicsWeight.
        float3 attractVec = attractorTarget - position;
        // The attractor is a spring toward the target, with damping on absolute velocity rather
        // than on relative velocity.
        float3 attractAccel = _attractWeight * ((_attractorGain * attractVec) - (_attractorDamping * velocity));

        // Damping applies to the old velocity only; this step's accelerations are added after it
        // and are not damped.
        float3 candidate = (_dampingFactor * velocity) + (_dt * accel) + (_dt * attractAccel);
        // This pulls the velocity toward the negated air velocity by the drag factor; a factor of
        // 1 leaves the candidate unchanged.
        return _airVel + ((candidate - _airVel) * _airDragFactor);
    }
}
