using System.Numerics;
using BepuPhysics;
using BepuUtilities;

namespace DORDEREN;

internal readonly partial struct PoseIntegratorCallbacks
{
    /// <summary>
    /// Applies each vehicle's disturbances for the substep: the acceleration given in the physics
    /// frame, and the force and torque given in body axes. A kitten's locomotion servos then steer
    /// its velocity toward the precomputed targets.
    /// </summary>
    public void IntegrateVelocity(Vector<int> bodyIndices, Vector3Wide position, QuaternionWide orientation, BodyInertiaWide localInertia,
        Vector<int> integrationMask, int workerIndex, Vector<float> dt, ref BodyVelocityWide velocity)
    {
        var bodies = Sim.Simulation.Bodies;
        for (var lane = 0; lane < Vector<int>.Count; lane++)
        {
            if (integrationMask[lane] == 0)
                continue;

            var handle = bodies.ActiveSet.IndexToHandle[bodyIndices[lane]];
            if (!Sim.HandleToState.TryGetValue(handle, out var state))
                continue;

            Vector3Wide.ReadSlot(ref velocity.Linear, lane, out var linear);
            Vector3Wide.ReadSlot(ref velocity.Angular, lane, out var angular);
            var bodyOrientation = new Quaternion(orientation.X[lane], orientation.Y[lane], orientation.Z[lane], orientation.W[lane]);
            var laneDt = dt[lane];
            var inertia = bodies[handle].LocalInertia;

            ref readonly var disturbances = ref state.Disturbances[0];
            var forcePhys = Vector3.Transform(disturbances.ForceBody.ToBepu(), bodyOrientation);
            linear += (disturbances.AccelPhys.ToBepu() + (forcePhys * inertia.InverseMass)) * laneDt;
            Symmetric3x3.TransformWithoutOverlap(disturbances.TorqueBody.ToBepu(), inertia.InverseInertiaTensor, out var angularAccelBody);
            angular += Vector3.Transform(angularAccelBody, bodyOrientation) * laneDt;

            if (state.IsKitten)
                ApplyKittenServos(in state.KittenServoPrecomp, bodyOrientation, ref linear, ref angular);

            Vector3Wide.WriteSlot(linear, lane, ref velocity.Linear);
            Vector3Wide.WriteSlot(angular, lane, ref velocity.Angular);
        }
    }

    /// <summary>
    /// One substep of the kitten's servos. Traction closes a share of the tangential velocity error,
    /// within the friction-limited change; a jump adds its share along up; swimming damps the
    /// vertical velocity. On a ladder the follow velocities replace the body's. While the servo owns
    /// the angular rate, it turns the body's up (-Z) toward the upright target and its forward (+X)
    /// toward the facing target, each error past its deadband times its gain, the change capped by
    /// the substep's angular budget.
    /// </summary>
    private static void ApplyKittenServos(in KittenServoPrecomp servo, Quaternion bodyOrientation, ref Vector3 linear, ref Vector3 angular)
    {
        if (servo.LadderActive)
        {
            linear = servo.LadderDesiredLinearVelocityPhys;
            angular = servo.LadderDesiredAngularVelocityPhys;
            return;
        }

        var up = servo.UpPhys;
        if (servo.TractionGain > 0f)
        {
            var tangential = linear - (up * Vector3.Dot(linear, up));
            var change = (servo.TargetTangentVelocityPhys - tangential) * servo.TractionGain;
            var changeLength = change.Length();
            if (changeLength > servo.MaxTractionDeltaV)
                change *= servo.MaxTractionDeltaV / changeLength;
            linear += change;
        }

        if (servo.VerticalDampingGain > 0f)
            linear -= up * (Vector3.Dot(linear, up) * servo.VerticalDampingGain);

        linear += servo.JumpDeltaVelocityPhys;

        if (!servo.ServoOwnsAngularRate || servo.MaxAngularDeltaOmega <= 0f || servo.UprightTargetPhys == Vector3.Zero)
            return;

        var desired = ServoRate(Vector3.Transform(KittenBodyUpAxisBody, bodyOrientation), servo.UprightTargetPhys,
            servo.UprightDeadbandRad, servo.UprightRateGain);
        if (servo.ProjectedTargetForwardPhys != Vector3.Zero)
        {
            var forward = Vector3.Transform(KittenBodyForwardAxisBody, bodyOrientation);
            forward -= servo.UprightTargetPhys * Vector3.Dot(forward, servo.UprightTargetPhys);
            if (forward.LengthSquared() > KittenServoPrecomp.FACING_PROJECTION_EPSILON_SQR)
                desired += ServoRate(Vector3.Normalize(forward), servo.ProjectedTargetForwardPhys, servo.FacingDeadbandRad,
                    servo.FacingRateGain);
        }

        var rateChange = desired - angular;
        var rateChangeLength = rateChange.Length();
        if (rateChangeLength > servo.MaxAngularDeltaOmega)
            rateChange *= servo.MaxAngularDeltaOmega / rateChangeLength;
        angular += rateChange;
    }

    /// <summary>
    /// Angular velocity turning <paramref name="current"/> toward <paramref name="target"/> (both
    /// unit): about their common normal, at the angle past the deadband times the gain.
    /// </summary>
    private static Vector3 ServoRate(Vector3 current, Vector3 target, float deadband, float gain)
    {
        var axis = Vector3.Cross(current, target);
        var axisLength = axis.Length();
        if (axisLength < ANGULAR_SERVO_AXIS_EPSILON)
            return Vector3.Zero;

        var angle = float.Atan2(axisLength, Vector3.Dot(current, target));
        return axis / axisLength * (ApplyServoDeadband(angle, deadband) * gain);
    }
}
