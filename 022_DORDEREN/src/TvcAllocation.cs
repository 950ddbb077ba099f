using System;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// TVC alignment maths for thrust-vectoring engines.
///
/// A TVC engine has two gimbal axes, per-axis limits and an optional
/// circle constraint. Here we work directly in gimbal-angle space:
///
/// - Forward map (angles -> current thrust vector and applied torque) rotates
///   the engine's gimbal-frame direction and thrust offset by the gimbal
///   rotation, then moves them into the vehicle frame.
/// - Inverse solve (desired torque -> angles) iterates weighted least-squares
///   steps on the analytic Jacobian, freezing axes that reach their limits and
///   scaling each step so that every engine stays within its limits.
/// - The Jacobian is computed analytically instead of by finite differences.
/// </summary>
public static partial class TvcAllocation
{
    /// <summary>
    /// Reusable scratch buffers for TVC allocation against a fixed vehicle
    /// engine set. Keep one instance persistent alongside the solver's other
    /// reusable work buffers to stay allocation-free.
    /// Resize when the engine count changes.
    /// </summary>
    public struct Workspace
    {
        /// <summary>
        /// Two columns per engine, one per gimbal axis, in the layout ComputeJacobian writes; all
        /// other arrays hold one entry per engine.
        /// </summary>
        public float3[] JacobianColumns = [];
        public float2[] Deltas = [];
        public float2[] Weights = [];
        public float2[] Step = [];
        public float2[] LimitAngles = [];

        public Workspace()
        {
        }

        public void Resize(int gimbalCount)
        {
            // Only the engine count is checked, so an unchanged count keeps the existing arrays
            // and their contents; a new count replaces all of them with zeroed arrays.
            if (Deltas.Length == gimbalCount)
            {
                return;
            }

            JacobianColumns = new float3[2 * gimbalCount];
            Deltas = new float2[gimbalCount];
            Weights = new float2[gimbalCount];
            Step = new float2[gimbalCount];
            LimitAngles = new float2[gimbalCount];
        }
    }

    /// <summary>Pseudo-inverse damping.</summary>
    const float SOLVE_DAMPING = 1e-6f;

    /// <summary>Converged when the remaining error is below this fraction of the torque scale.</summary>
    const float SOLVE_CONVERGED_FRACTION = 1e-5f;

    /// <summary>Stalled when the largest angle update of an iteration falls below this.</summary>
    const float SOLVE_STALLED_ANGLE = 1e-6f;

    /// <summary>Reject steps whose torque points too far off the remaining torque.</summary>
    const float SOLVE_OFF_AXIS_FRACTION_LIMIT = 0.01f;

    /// <summary>Max iterations when solving.</summary>
    const int SOLVE_ITERATIONS_MAX = 8;

    /// <summary>
    /// Gimbal rotation for the given per-axis gimbal angles.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static floatQuat ComputeRotationFromGimbalAngles(float2 angles)
    {
        // Both gimbal angles are folded into a single rotation here, while ComputeJacobian builds
        // the Y and Z rotations separately; the two must describe the same rotation for the
        // Jacobian to match this forward map.
        return floatQuat.Pack(Gimbal.ComputeGimbal2Asmb(angles.X, angles.Y));
    }

    /// <summary>
    /// Forward map for a single engine: angles -> current ASMB-frame thrust
    /// position and direction.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ComputeThrustAsmb(GimbalController gimbal, float2 gimbalAngles, out float3 posAsmb, out float3 dirAsmb)
    {
        var gimbalRotation = ComputeRotationFromGimbalAngles(gimbalAngles);
        ref var data = ref gimbal.Data;
        // The direction and the thrust offset both rotate with the gimbal, so a deflected nozzle
        // moves its thrust point as well as its thrust direction.
        var basisDirAsmb = Float3Ex.Transform(data.InitialDirGimbal, gimbalRotation);
        var basisOffsetAsmb = Float3Ex.Transform(data.ThrustOffsetGimbal, gimbalRotation);
        dirAsmb = Float3Ex.Transform(basisDirAsmb, data.Gimbal2VehicleAsmb);
        posAsmb = data.PivotPosVehicleAsmb + Float3Ex.Transform(basisOffsetAsmb, data.Gimbal2VehicleAsmb);
    }

    /// <summary>
    /// Per-engine torque about the vehicle center of mass (thrust magnitude
    /// times unit direction).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3 ComputeTorqueAsmb(GimbalController gimbal, float thrust, float2 angles, float3 centerOfMassAsmb)
    {
        ComputeThrustAsmb(gimbal, angles, out var posAsmb, out var dirAsmb);
        // The moment arm is measured from the center of mass, so moving the center of mass changes
        // the torque even when the angles stay the same.
        return float3.Cross(posAsmb - centerOfMassAsmb, thrust * dirAsmb);
    }

    /// <summary>Net thrust over all gimbals.</summary>
    public static float3 ComputeNetThrustAsmb(
        ReadOnlySpan<GimbalController> gimbals,
        ReadOnlySpan<float> thrusts,
        ReadOnlySpan<float2> angles)
    {
        var net = float3.Zero;
        for (var i = 0; i < gimbals.Length; i++)
        {
            // Engines with zero or negative thrust add nothing, so their angles never affect the
            // result.
            if (thrusts[i] <= 0f)
            {
                continue;
            }

            ComputeThrustAsmb(gimbals[i], angles[i], out _, out var dirAsmb);
            net += thrusts[i] * dirAsmb;
        }
        return net;
    }

    /// <summary>Total torque about the center of mass from all gimbals at the given angles.</summary>
    public static float3 ComputeTorqueAsmb(
        ReadOnlySpan<GimbalController> gimbals,
        ReadOnlySpan<float> thrusts,
        ReadOnlySpan<float2> angles,
        float3 centerOfMassAsmb)
    {
        var torque = float3.Zero;
        for (var i = 0; i < gimbals.Length; i++)
        {
            if (thrusts[i] <= 0f)
            {
                continue;
            }

            torque += ComputeTorqueAsmb(gimbals[i], thrusts[i], angles[i], centerOfMassAsmb);
        }
        return torque;
    }

    /// <summary>
    /// Analytic Jacobian ∂τ/∂angle per gimbal axis. Columns are laid out as
    /// *axisY, axisZ* for engine 0, then *axisY, axisZ* for engine 1, ...
    /// </summary>
    public static void ComputeJacobian(
        ReadOnlySpan<GimbalController> gimbals,
        ReadOnlySpan<float> thrusts,
        ReadOnlySpan<float2> angles,
        float3 centerOfMassAsmb,
        Span<float3> jacobianColumns)
    {
        for (var i = 0; i < gimbals.Length; i++)
        {
            // Columns are zeroed first so that idle engines and axes with no travel contribute
            // nothing to the solve.
            jacobianColumns[2 * i] = float3.Zero;
            jacobianColumns[2 * i + 1] = float3.Zero;

            if (thrusts[i] <= 0f)
            {
                continue;
            }

            ref var data = ref gimbals[i].Data;

            // Build gimbal rotations directly in gimbal space.
            // Axis order: Ry applied first, then Rz.
            var quatY = floatQuat.Pack(Gimbal.ComputeRotationY(angles[i].X));
            var quatZ = floatQuat.Pack(Gimbal.ComputeRotationZ(angles[i].Y));
            var dir0 = Float3Ex.Transform(data.InitialDirGimbal, quatY);
            var offset0 = Float3Ex.Transform(data.ThrustOffsetGimbal, quatY);
            var dir1g = Float3Ex.Transform(dir0, quatZ);
            var offset1g = Float3Ex.Transform(offset0, quatZ);

            // Transform gimbal vectors into vehicle-ASMB space.
            var dir1A = Float3Ex.Transform(dir1g, data.Gimbal2VehicleAsmb);
            var offset1A = Float3Ex.Transform(offset1g, data.Gimbal2VehicleAsmb);

            var thrustVectorA = thrusts[i] * dir1A;
            var momentArmA = data.PivotPosVehicleAsmb + offset1A - centerOfMassAsmb;

            // An axis with a zero maximum angle cannot move, so its column stays zero.
            if (gimbals[i].Gimbal.AxisY.MaxAngle > 0f)
            {
                // Rotating about Y by an angle a has derivative cross(UnitY, v); that derivative
                // is applied before Rz, matching the Ry-then-Rz order of the forward map.
                var tVecYA = thrusts[i] * Float3Ex.Transform(
                    Float3Ex.Transform(float3.Cross(float3.UnitY, dir0), quatZ),
                    data.Gimbal2VehicleAsmb
                );
                var mArmYA = Float3Ex.Transform(
                    Float3Ex.Transform(float3.Cross(float3.UnitY, offset0), quatZ),
                    data.Gimbal2VehicleAsmb
                );
                // Product rule on cross(arm, thrust): the change in the arm crossed with the
                // thrust, plus the arm crossed with the change in the thrust.
                jacobianColumns[2 * i] = float3.Cross(mArmYA, thrustVectorA) + float3.Cross(momentArmA, tVecYA);
            }

            if (gimbals[i].Gimbal.AxisZ.MaxAngle > 0f)
            {
                // The Z derivative acts on the already Y-rotated vectors, because Rz is the
                // outermost rotation.
                var tVecZA = thrusts[i] * Float3Ex.Transform(
                    float3.Cross(float3.UnitZ, dir1g),
                    data.Gimbal2VehicleAsmb
                );
                var mArmZA = Float3Ex.Transform(
                    float3.Cross(float3.UnitZ, offset1g),
                    data.Gimbal2VehicleAsmb
                );
                jacobianColumns[2 * i + 1] = float3.Cross(mArmZA, thrustVectorA) + float3.Cross(momentArmA, tVecZA);
            }
        }
    }

    /// <summary>
    /// One weighted least-squares refinement step using the analytic Jacobian.
    /// Returns the fraction of the desired torque covered by the resulting
    /// deltas ([0, 1]; 1 when no torque is desired).
    /// </summary>
    public static float SolveStep(
        ReadOnlySpan<GimbalController> gimbals,
        ReadOnlySpan<float> thrusts,
        ReadOnlySpan<float2> angles,
        ReadOnlySpan<float3> jacobianColumns,
        float3 desiredTorqueAsmb,
        Span<float2> deltas,
        in Workspace workspace)
    {
        deltas.Clear();

        var desiredMagnitude = desiredTorqueAsmb.LengthSquared();

        // Written as a negated comparison so that a NaN torque also returns 1 rather than entering
        // the solve.
        if (!(desiredMagnitude > 0f))
        {
            return 1f;
        }

        var activeWeights = workspace.Weights.AsSpan();
        var step = workspace.Step.AsSpan();

        for (var engine = 0; engine < gimbals.Length; engine++)
        {
            // Weights of 1/thrust make strong engines carry more of the deflection; a weight of
            // zero marks an axis as frozen.
            var inverseThrust = thrusts[engine] > 0f ? 1f / thrusts[engine] : 0f;
            activeWeights[engine] = new float2(
                gimbals[engine].Gimbal.AxisY.MaxAngle > 0f ? inverseThrust : 0f,
                gimbals[engine].Gimbal.AxisZ.MaxAngle > 0f ? inverseThrust : 0f);
        }

        // Each pass either freezes at least one axis or ends the loop, and there are at most 2
        // axes per engine, so this count bounds the work.
        var columnCount = 4 * gimbals.Length + 1;
        var remainingTorque = desiredTorqueAsmb;

        for (var iteration = 0; iteration < columnCount; iteration++)
        {
            if (!TrySolve(activeWeights, jacobianColumns, remainingTorque, step))
            {
                break;
            }

            var createdLimit = false;
            for (var engine = 0; engine < gimbals.Length; engine++)
            {
                var gimbal = gimbals[engine].Gimbal;
                // Circle-constrained engines freeze both axes together, since their limit couples
                // the two angles.
                if (gimbal.ConstrainToCircle)
                {
                    // A limit counts only if the step would push further outward; a step back
                    // inward from the limit stays allowed.
                    if ((activeWeights[engine].X > 0f || activeWeights[engine].Y > 0f) &&
                        IsAtGimbalCircleLimit(gimbal, angles[engine] + deltas[engine], step[engine]))
                    {
                        activeWeights[engine] = float2.Zero;
                        createdLimit = true;
                    }
                    continue;
                }

                if (activeWeights[engine].X > 0f &&
                    IsAtAxisLimit(angles[engine].X + deltas[engine].X, step[engine].X, gimbal.AxisY.MaxAngle))
                {
                    activeWeights[engine].X = 0f;
                    createdLimit = true;
                }

                if (activeWeights[engine].Y > 0f &&
                    IsAtAxisLimit(angles[engine].Y + deltas[engine].Y, step[engine].Y, gimbal.AxisZ.MaxAngle))
                {
                    activeWeights[engine].Y = 0f;
                    createdLimit = true;
                }
            }
            if (createdLimit)
            {
                // New limits alter the active Jacobian columns; re-solve from scratch.
                continue;
            }

            // Torque produced by the full step over the active axes.
            var usedTorque = float3.Zero;
            for (var engine = 0; engine < gimbals.Length; engine++)
            {
                usedTorque += step[engine].X * jacobianColumns[2 * engine] +
                              step[engine].Y * jacobianColumns[2 * engine + 1];
            }

            // Stop if the step makes no progress toward the remaining torque,
            // or points too far off it.
            var progress = float3.Dot(usedTorque, remainingTorque) / remainingTorque.Length();
            var usedMagnitudeSquared = usedTorque.LengthSquared();
            var retained = progress * progress;
            var residual = usedMagnitudeSquared - retained;
            if (!(progress > 0f) || residual > SOLVE_OFF_AXIS_FRACTION_LIMIT * SOLVE_OFF_AXIS_FRACTION_LIMIT * usedMagnitudeSquared)
            {
                break;
            }

            // Limits can fall in the middle of a step. Scale the whole step by
            // one fraction so every TVC stays within its limits.
            var fractionStepFraction = 1f;
            for (var engine = 0; engine < gimbals.Length; engine++)
            {
                var gimbal = gimbals[engine].Gimbal;
                if (gimbal.ConstrainToCircle)
                {
                    fractionStepFraction = MathF.Min(
                        fractionStepFraction,
                        ComputeStepFractionToCircleLimit(
                            gimbal,
                            angles[engine] + deltas[engine],
                            step[engine]));
                }
                else
                {
                    fractionStepFraction = MathF.Min(
                        fractionStepFraction,
                        ComputeStepFractionToAxisLimit(
                            angles[engine].X + deltas[engine].X,
                            step[engine].X,
                            gimbal.AxisY.MaxAngle));
                    fractionStepFraction = MathF.Min(
                        fractionStepFraction,
                        ComputeStepFractionToAxisLimit(
                            angles[engine].Y + deltas[engine].Y,
                            step[engine].Y,
                            gimbal.AxisZ.MaxAngle));
                }
            }

            for (var engine = 0; engine < gimbals.Length; engine++)
            {
                deltas[engine] += fractionStepFraction * step[engine];
            }

            remainingTorque -= fractionStepFraction * usedTorque;
            // A full step needs no further refinement, because the linear model already covers the
            // remaining torque.
            if (fractionStepFraction >= 1f)
            {
                break;
            }
        }

        // Fraction of the desired torque covered by the accumulated deltas.
        return Math.Clamp(
            float3.Dot(desiredTorqueAsmb - remainingTorque, desiredTorqueAsmb) / desiredMagnitude,
            0f,
            1f);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static bool IsAtAxisLimit(float angle, float delta, float maxAngle)
    {
        // The tolerance scales with the axis range, so an angle within 1e-5 of its limit counts as
        // already there and is frozen before the fraction computation returns a zero step.
        var tolerance = SOLVE_CONVERGED_FRACTION * maxAngle;
        return (delta > 0f && angle >= maxAngle - tolerance) ||
               (delta < 0f && angle <= -maxAngle + tolerance);
    }

    /// <summary>
    /// Fraction of the step that keeps a single axis within its limit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static float ComputeStepFractionToAxisLimit(float angle, float delta, float maxAngle)
    {
        // An axis with no range or no motion never limits the step.
        if (maxAngle <= 0f || MathF.Abs(delta) <= 0f)
        {
            return 1f;
        }

        var limit = delta > 0f ? maxAngle : -maxAngle;
        // Example: angle 0.1, delta 0.2, max 0.25 gives (0.25 - 0.1) / 0.2 = 0.75.
        return Math.Clamp((limit - angle) / delta, 0f, 1f);
    }

    /// <summary>
    /// Scales each axis angle by that axis' maximum angle, so the limit circle
    /// becomes the unit circle.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static float2 ComputeNormalizedGimbalAngles(Gimbal gimbal, float2 angles)
    {
        return new float2(
            gimbal.AxisY.MaxAngle > 0f ? angles.X / gimbal.AxisY.MaxAngle : 0f,
            gimbal.AxisZ.MaxAngle > 0f ? angles.Y / gimbal.AxisZ.MaxAngle : 0f);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static bool IsAtGimbalCircleLimit(Gimbal gimbal, float2 angles, float2 delta)
    {
        var normalizedAngles = ComputeNormalizedGimbalAngles(gimbal, angles);
        var angleMagnitudeSquared = normalizedAngles.LengthSquared();
        // Compared against squared magnitude, so this is about 1 - 1e-5 in radius.
        var tolerance = 1f - 2f * SOLVE_CONVERGED_FRACTION;
        return angleMagnitudeSquared >= tolerance &&
               float2.Dot(normalizedAngles, ComputeNormalizedGimbalAngles(gimbal, delta)) > 0f;
    }

    /// <summary>
    /// Step fraction until a normalized circle-mode command reaches its unit
    /// boundary.
    /// </summary>
    static float ComputeStepFractionToCircleLimit(Gimbal gimbal, float2 angles, float2 delta)
    {
        var normalizedAngles = ComputeNormalizedGimbalAngles(gimbal, angles);
        var normalizedDelta = ComputeNormalizedGimbalAngles(gimbal, delta);
        var deltaMagnitudeSquared = normalizedDelta.LengthSquared();

        if (!(deltaMagnitudeSquared > 0f))
        {
            return 1f;
        }

        var middle = 2f * float2.Dot(normalizedAngles, normalizedDelta);
        var constant = normalizedAngles.LengthSquared() - 1f;
        // When the angles are already on or outside the circle, an outward step gets no fraction
        // and an inward step is taken in full.
        if (constant >= 0f)
        {
            return middle > 0f ? 0f : 1f;
        }

        // Positive root of |angles + s * delta|² = 1.
        var discriminant = middle * middle - 4f * deltaMagnitudeSquared * constant;
        return Math.Clamp((-middle + MathF.Sqrt(discriminant)) / (2f * deltaMagnitudeSquared), 0f, 1f);
    }

    /// <summary>
    /// Iteratively refine gimbal angles to produce a desired torque about the
    /// vehicle center of mass.
    /// </summary>
    public static void Solve(
        ReadOnlySpan<GimbalController> gimbals,
        ReadOnlySpan<float> thrusts,
        float3 centerOfMassAsmb,
        float3 desiredTorqueAsmb,
        Span<float2> angles,
        in Workspace workspace)
    {
        var jacobianColumns = workspace.JacobianColumns.AsSpan();
        var deltas = workspace.Deltas.AsSpan();

        for (var iteration = 0; iteration < SOLVE_ITERATIONS_MAX; iteration++)
        {
            // Compute current torque from angles
            var currentTorque = ComputeTorqueAsmb(gimbals, thrusts, angles, centerOfMassAsmb);

            var error = desiredTorqueAsmb - currentTorque;
            // The tolerance is relative to the larger of the desired and current torque, so a zero
            // target (trim) still converges on a meaningful scale.
            var scale = MathF.Max(desiredTorqueAsmb.LengthSquared(), currentTorque.LengthSquared());
            var errorSquared = error.LengthSquared();

            if (errorSquared <= SOLVE_CONVERGED_FRACTION * SOLVE_CONVERGED_FRACTION * scale)
            {
                break;
            }

            // Compute Jacobian (∂τ/∂angle for each gimbal axis)
            ComputeJacobian(gimbals, thrusts, angles, centerOfMassAsmb, jacobianColumns);

            // Solve with inverse thrust weights, then apply angle updates.
            SolveStep(gimbals, thrusts, angles, jacobianColumns, error, deltas, workspace);

            var finalMaxError = 0f;
            for (var i = 0; i < angles.Length; i++)
            {
                angles[i] += deltas[i];
                // Despite the name, this tracks the largest angle change in the iteration; it is
                // used for the stall test.
                finalMaxError = MathF.Max(finalMaxError, MathF.Max(MathF.Abs(deltas[i].X), MathF.Abs(deltas[i].Y)));
            }

            if (finalMaxError <= SOLVE_STALLED_ANGLE)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Find gimbal angles that bring the net torque about the center of mass
    /// to zero, starting from zero angles.
    /// </summary>
    public static void SolveTrim(
        ReadOnlySpan<GimbalController> gimbals,
        ReadOnlySpan<float> thrusts,
        float3 centerOfMassAsmb,
        Span<float2> angles,
        in Workspace workspace)
    {
        // Start from zero angles; iterate to balance.
        angles.Clear();
        // A zero target torque balances the offset thrust lines about the center of mass.
        Solve(gimbals, thrusts, centerOfMassAsmb, float3.Zero, angles, workspace);
    }

    /// <summary>
    /// Max achievable torque *along a unit direction* from the listed
    /// gimbals. Starting from the given angles, solves toward a very large
    /// torque along the direction, then projects the actually achieved
    /// torque onto the direction.
    /// </summary>
    public static float ComputeTorqueRange(
        ReadOnlySpan<GimbalController> gimbals,
        ReadOnlySpan<float> thrusts,
        ReadOnlySpan<float2> angles,
        float3 centerOfMassAsmb,
        float3 directionAsmb,
        in Workspace workspace)
    {
        var limitAngles = workspace.LimitAngles.AsSpan();
        // The search runs on a copy, so the caller's angles are left unchanged.
        angles.CopyTo(limitAngles);
        // The huge target cannot be reached, so the solve drives the gimbals to their limits along
        // the direction; the result is capped by limits and by the iteration cap.
        Solve(gimbals, thrusts, centerOfMassAsmb, 1e9f * directionAsmb, limitAngles, workspace);
        // A negative projection means no torque is available along the direction, and it is
        // reported as 0.
        return MathF.Max(0f, float3.Dot(
            ComputeTorqueAsmb(gimbals, thrusts, limitAngles, centerOfMassAsmb),
            directionAsmb));
    }
}
