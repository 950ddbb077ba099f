/*
 * Supplies the bepu pose-integration callbacks for cloth nodes. Each active lane's body is mapped
 * to its node, and the owning cloth state's pass computes a new linear velocity. That velocity is
 * clamped to the owner's MaxSpeed and written back, while angular velocity is left untouched.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using BepuPhysics;
using BepuPhysics.CollisionDetection;
using BepuUtilities;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Holds the self-collision switch and the contact friction coefficient, which defaults to 0.4.
/// </summary>
public sealed class ChuteBepuCallbackSettings
{
    public bool SelfCollision;
    public float ContactFriction = 0.4f;
}

/// <summary>
/// Reads everything through the owner reference, so the cloth state's arrays must match the current
/// simulation's body indices before the simulation steps.
/// </summary>
internal readonly struct ClothPoseIntegratorCallbacks(ChuteBepuClothState owner) : IPoseIntegratorCallbacks
{
    public readonly ChuteBepuClothState Owner = owner;

    public AngularIntegrationMode AngularIntegrationMode => AngularIntegrationMode.Nonconserving;

    public bool AllowSubstepsForUnconstrainedBodies => false;

    public bool IntegrateVelocityForKinematics => false;

    public void Initialize(Simulation simulation)
    {
    }

    public void PrepareForIntegration(float dt)
    {
    }

    public void IntegrateVelocity(
        Vector<int> bodyIndices,
        Vector3Wide position,
        QuaternionWide orientation,
        BodyInertiaWide localInertia,
        Vector<int> integrationMask,
        int workerIndex,
        Vector<float> dt,
        ref BodyVelocityWide velocity)
    {
        // Caches the owner's pass, speed limit and lookup arrays once per bundle rather than once
        // per lane.
        var sim = Owner;
        var pass = sim.KickForcePass;
        var maxSpeed = sim.MaxSpeed;
        var maxSpeedSq = maxSpeed * maxSpeed;
        var bodyToNode = sim.BodyIndexToNode;
        var inverseMasses = sim.NodeInvMass;
        var attractorTargets = sim.AttractorTargetsRef;

        for (var lane = 0; lane < Vector<int>.Count; lane++)
        {
            // Lanes masked out of this integration call are skipped.
            if (integrationMask[lane] == 0)
            {
                continue;
            }

            var bodyIndex = bodyIndices[lane];
            // A negative body index marks an unused lane in a partly filled bundle.
            if (bodyIndex < 0)
            {
                continue;
            }

            var nodeIndex = bodyToNode[bodyIndex];
            // Nodes with zero inverse mass keep whatever velocity bepu already holds.
            if (inverseMasses[nodeIndex] == 0)
            {
                continue;
            }

            Vector3Wide.ReadSlot(ref position, lane, out var positionLane);
            Vector3Wide.ReadSlot(ref velocity.Linear, lane, out var lastLinear);

            var updated = pass.UpdatedVelocity(
                nodeIndex,
                Float3Ex.FromBepu(positionLane),
                Float3Ex.FromBepu(lastLinear),
                attractorTargets[nodeIndex]);

            var speedSq = updated.LengthSquared();
            // The comparison uses squared lengths to avoid a square root unless clamping is
            // needed. For example, with maxSpeed 10 and an updated speed of 20, the vector is
            // scaled by 0.5 down to length 10.
            if (speedSq > maxSpeedSq)
            {
                updated *= maxSpeed / MathF.Sqrt(speedSq);
            }

            Vector3Wide.WriteSlot(updated.ToBepu(), lane, ref velocity.Linear);
        }
    }
}
