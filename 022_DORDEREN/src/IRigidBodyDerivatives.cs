using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// The right hand side of a rigid body integration.
/// </summary>
public interface IRigidBodyDerivatives
{
    /// <summary>
    /// The rates at one stage of a step.
    /// </summary>
    RigidBodyRates Evaluate(int stage, double stageSeconds, in RigidBodyState state);
}
