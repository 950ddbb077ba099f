namespace DORDEREN;

using System;
using Ellatix.Numerics;

public static partial class DormandPrince8
{
    /// <summary>
    /// The rates of a rigid body's state at a time: velocity, acceleration, the orientation's rate
    /// and the body-frame angular acceleration.
    /// </summary>
    public interface IDerivative
    {
        RigidBodyRates Evaluate(double time, in RigidBodyState state);
    }

    /// <summary>
    /// One step of <paramref name="h"/> seconds from <paramref name="time"/>: the twelve stages
    /// evaluated at their fractions of the step on the lower-triangular coupling, then summed with
    /// the solution weights. The orientation comes back renormalized.
    /// </summary>
    public static RigidBodyState Step<TDerivative>(ref TDerivative derivative, in RigidBodyState state, double time, double h)
        where TDerivative : struct, IDerivative
    {
        Span<RigidBodyRates> stages = stackalloc RigidBodyRates[STAGES];
        var a = A;
        var offset = 0;
        for (var stage = 0; stage < STAGES; stage++)
        {
            var stageState = state;
            for (var j = 0; j < stage; j++)
                Accumulate(ref stageState, in stages[j], h * a[offset + j]);
            offset += stage;
            stageState.Body2Phys = QuaternionEx.NormalizeOrIdentity(stageState.Body2Phys);
            stages[stage] = derivative.Evaluate(time + C[stage] * h, in stageState);
        }

        var result = state;
        var b = B;
        for (var stage = 0; stage < STAGES; stage++)
            Accumulate(ref result, in stages[stage], h * b[stage]);
        result.Body2Phys = QuaternionEx.NormalizeOrIdentity(result.Body2Phys);
        return result;
    }

    /// <summary>
    /// The orientation's rate for body-frame angular rates: ½ q ⊗ (ω, 0).
    /// </summary>
    public static doubleQuat ComputeBody2PhysRate(doubleQuat body2Phys, double3 bodyRates)
        => doubleQuat.Multiply(body2Phys * new doubleQuat(bodyRates.X, bodyRates.Y, bodyRates.Z, 0.0), 0.5);
}
