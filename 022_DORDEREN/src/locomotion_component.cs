/*
 * Holds the tunable numbers for the kitten's movement and turns them into per-substep servo gains,
 * limits and targets for one step. It also provides helpers that tie the kitten's pose to a moving
 * host body. KittenServoPrecomp.Compute reads a command, the current mode and the tuning. It
 * derives impulse budgets from mass, gravity and the substep length, and fills in only the fields
 * its conditions allow; every other field keeps its zero default. ComputeLadderFollow builds
 * velocities that make the kitten track an anchor fixed to a host, with capped speed and turn
 * rate. LadderPark stores a kitten pose relative to a host, then rebuilds a world pose and
 * rigid-body velocities from it.
 */
namespace DORDEREN;

/// <summary>
/// Flat set of movement tuning values, grouped into traction, orientation servo, jump, tumble,
/// grace timers, ladder, animation playback and swimming.
/// </summary>
public struct KittenLocomotionTuning
{
    public float WalkSpeed;                 //m/s
    public float RunSpeed;                  //m/s

    public float TractionTimeConstant;      //s
    /// <summary>
    /// Compute's grounded traction limit per substep is this factor times the traction impulse
    /// budget, divided by mass.
    /// </summary>
    public float TractionFrictionCoeff;
    public float TractionPairFriction;
    public float TumbleTractionPairFriction;
    public float TumbleFaceDownFrictionFactor;
    public float IdleSpeedThreshold;        //m/s

    public float UprightHalfLife;           //s
    public float FacingHalfLife;            //s
    /// <summary>
    /// Compute multiplies the per-substep torque impulse budget over mass by this value to get
    /// MaxAngularDeltaOmega.
    /// </summary>
    public float AngularImpulseBudget;
    /// <summary>
    /// For the first LandingAssistTime seconds after entering Grounded mode, this multiplies the
    /// gravity impulse budget for torque, still capped by the caller's impulse budget.
    /// </summary>
    public float LandingAssistImpulseFactor;
    public float LandingAssistTime;         //s
    public float UprightDeadbandDeg;        //deg
    public float FacingDeadbandDeg;         //deg
    public float GroundNormalHalfLife;      //s
    public float MaxGroundLeanDeg;          //deg

    public float JumpDeltaV;                //m/s

    public float TumbleSpeedGate;

    public float TipOverTiltDeg;            //deg
    public float FeetDownTiltDeg;           //deg
    public float SettleSpeedThreshold;
    public float SettleTime;                //s

    public float CoyoteTime;                //s
    public float LiftoffGraceTime;          //s
    public float TumbleAirborneExitTime;    //s

    public float MmuFacingRateLimit;

    public float LadderClimbSpeed;          //m/s
    public float GrabReachRadius;
    public float GrabFacingBias;
    public float LadderStandoff;            //m
    public float LadderVisualStandoff;      //m
    public float LadderMaxCorrectionSpeed;  //m/s
    public float LadderMaxCorrectionRate;   //rad/s
    public float LadderTransitionTime;      //s
    public float LadderParkTime;            //s

    public float WalkClipNominalSpeed;      //m/s
    public float RunClipNominalSpeed;       //m/s
    public float LadderNominalSpeed;        //m/s
    public float TumbleNominalSpeed;
    public float MoonwalkWalkNominalSpeed;  //m/s
    public float MoonwalkRunNominalSpeed;   //m/s
    public float MoonwalkStartGravity;      //m/s^2
    public float MoonwalkFullGravity;       //m/s^2
    public float MoonwalkPlaybackScale;
    public float LadderEyePitchDeg;
    public float AnimBlendTime;   //Blend between Idle anim and movement anims
    public float PlaybackRateMin;
    public float PlaybackRateMax;
    public float JumpLandDuration;          //s
    public float JumpLandBounceIgnoreTime;  //s

    public float SwimEnterSupportRatio;
    public float SwimExitSupportRatio;
    public float SwimAcceleration;          //m/s^2 acceleration budget while swimming
    public float SwimSpeed;                 //m/s slow
    public float SwimFastSpeed;             //m/s fast
    public float SwimVerticalDamping;       //1/s swim-specific damping of up-axis velocity
    /// <summary>
    /// While swimming, the torque budget is the full gravity impulse budget times this factor, and
    /// the caller's impulse budget is ignored.
    /// </summary>
    public float SwimAngularBudgetFactor;
    public float SwimTiltLowSpeed;          //m/s
    public float SwimTiltLowDeg;            //deg
    public float SwimTiltHighSpeed;         //m/s
    public float SwimTiltHighDeg;           //deg
    public float SwimTiltHalfLife;          //s
    public float SwimUprightHalfLife;       //s swim-specific upright half-life
    public float SwimEyePitchFactor;
    public float SwimParkTime;              //s
    public float SwimBlendFullSpeed;        //m/s
    public float SwimBlendHalfLife;         //s
    public float NominalSwimAnimSpeed;      //m/s

    public Ellatix.Numerics.float3 SeatedOffset;

    /// <summary>
    /// Builds a fresh value on every read, so editing the result never changes these stock numbers.
    /// </summary>
    public static KittenLocomotionTuning Default => new()
    {
        WalkSpeed = 2f,
        RunSpeed = 5f,
        TractionTimeConstant = 0.04f,
        TractionFrictionCoeff = 2f,
        TractionPairFriction = 0.4f,
        TumbleTractionPairFriction = 0.55f,
        TumbleFaceDownFrictionFactor = 2f,
        IdleSpeedThreshold = 0.2f,
        UprightHalfLife = 0.15f,
        FacingHalfLife = 0.1f,
        AngularImpulseBudget = 30f,
        LandingAssistImpulseFactor = 8f,
        LandingAssistTime = 0.1f,
        UprightDeadbandDeg = 2f,
        FacingDeadbandDeg = 2f,
        GroundNormalHalfLife = 0.2f,
        MaxGroundLeanDeg = 5f,
        JumpDeltaV = 3f,
        TumbleSpeedGate = 7f,
        TipOverTiltDeg = 60f,
        FeetDownTiltDeg = 30f,
        SettleSpeedThreshold = 1f,
        SettleTime = 0.15f,
        CoyoteTime = 0.15f,
        LiftoffGraceTime = 0.1f,
        TumbleAirborneExitTime = 0.5f,
        MmuFacingRateLimit = 3f,
        LadderClimbSpeed = 1f,
        GrabReachRadius = 1f,
        GrabFacingBias = 1f,
        LadderStandoff = 0.5f,
        LadderVisualStandoff = 0.275f,
        LadderMaxCorrectionSpeed = 5f,
        LadderMaxCorrectionRate = 10f,
        LadderTransitionTime = 0.2f,
        LadderParkTime = 1f,
        WalkClipNominalSpeed = 0.8f,
        RunClipNominalSpeed = 4f,
        TumbleNominalSpeed = 0.5f,
        LadderNominalSpeed = 0.5f,
        MoonwalkWalkNominalSpeed = 0.8f,
        MoonwalkRunNominalSpeed = 4f,
        MoonwalkStartGravity = 9.81f,
        MoonwalkFullGravity = 1.62f,
        MoonwalkPlaybackScale = 0.4f,
        LadderEyePitchDeg = 45f,
        AnimBlendTime = 0.15f,
        PlaybackRateMin = 0.5f,
        PlaybackRateMax = 2f,
        JumpLandDuration = 0.5f,
        JumpLandBounceIgnoreTime = 0.5f,
        SwimEnterSupportRatio = 0.4f,
        SwimExitSupportRatio = 0.001f,
        SwimAcceleration = 30f,
        SwimSpeed = 2.5f,
        SwimFastSpeed = 4f,
        SwimVerticalDamping = 0.1f,
        SwimAngularBudgetFactor = 1f,
        SwimTiltLowSpeed = 2f,
        SwimTiltLowDeg = 45f,
        SwimTiltHighSpeed = 5f,
        SwimTiltHighDeg = 90f,
        SwimTiltHalfLife = 0.25f,
        SwimUprightHalfLife = 0.06f,
        SwimEyePitchFactor = 1f,
        SwimParkTime = 1f,
        SwimBlendFullSpeed = 4f,
        SwimBlendHalfLife = 0.5f,
        NominalSwimAnimSpeed = 2.5f,
        SeatedOffset = new Ellatix.Numerics.float3(0f, 0f, -0.63f),
    };

    /// <summary>
    /// Shared static value initialised from Default. Because this is a struct, reading it yields a
    /// copy, so a change only takes effect when it is written back to Current.
    /// </summary>
    public static KittenLocomotionTuning Current = Default;
};

/// <summary>
/// Per-step servo parameters. A zero gain, limit or target here means Compute left that part unset
/// for the step.
/// </summary>
public struct KittenServoPrecomp
{
    /// <summary>
    /// A projected facing vector shorter than 0.05 counts as having no usable direction.
    /// </summary>
    public const float FACING_PROJECTION_EPSILON_SQR = 0.0025f;
    const float DEGREES_TO_RADIANS = 0.017453292f;
    const float LADDER_ERROR_AXIS_EPSILON = 0.0001f;
    /// <summary>
    /// The static contact normal is used only when its length exceeds 0.5.
    /// </summary>
    const float STATIC_CONTACT_NORMAL_EPSILON_SQR = 0.25f;
    public System.Numerics.Vector3 UpPhys;
    public System.Numerics.Vector3 TargetTangentVelocityPhys;
    public System.Numerics.Vector3 JumpDeltaVelocityPhys;

    public System.Numerics.Vector3 UprightTargetPhys;
    public System.Numerics.Vector3 ProjectedTargetForwardPhys;

    public float TractionGain;
    public float MaxTractionDeltaV;
    public float UprightRateGain;
    public float FacingRateGain;
    public float UprightDeadbandRad;
    public float FacingDeadbandRad;
    public float MaxAngularDeltaOmega;

    public bool ServoOwnsAngularRate;
    public bool ServoOwnsTangentialVelocity;

    /// <summary>
    /// Set only when swimming with an active command; otherwise zero.
    /// </summary>
    public float VerticalDampingGain;

    public bool LadderActive;
    public System.Numerics.Vector3 LadderDesiredLinearVelocityPhys;
    public System.Numerics.Vector3 LadderDesiredAngularVelocityPhys;

    public static KittenServoPrecomp Compute(in LocomotionCommand command, in KittenLocomotionTuning tuning,
        in LocomotionState state, double time, float impulseBudget, float totalMass, float gravitationMagnitude,
        float dt, int solverSubstepCount)
    {
        KittenServoPrecomp precomp = new();
        // All rates and budgets below are per solver substep. For example, dt = 1/60 s with 4
        // substeps gives substepDt ≈ 0.00417 s.
        var substepDt = dt / solverSubstepCount;
        var swimming = state.Mode == LocomotionMode.Swimming;
        // This is the impulse gravity gives the whole mass in one substep: 10 kg × 9.81 × 0.00417
        // ≈ 0.409 N·s. With zero gravity it is zero, which disables grounded traction and every
        // torque budget.
        var fullSubstepBudget = totalMass * gravitationMagnitude * substepDt;
        var tractionSubstepBudget = float.Min(impulseBudget, fullSubstepBudget);
        // The landing assist applies only in Grounded mode while the time since ModeStartTime is
        // below LandingAssistTime.
        var torqueSubstepBudget = state.Mode == LocomotionMode.Grounded &&
                                  time - state.ModeStartTime < tuning.LandingAssistTime
            ? float.Min(impulseBudget, fullSubstepBudget * tuning.LandingAssistImpulseFactor)
            : tractionSubstepBudget;
        if (swimming)
            torqueSubstepBudget = fullSubstepBudget * tuning.SwimAngularBudgetFactor;

        var up = command.UpDirPhys.ToBepu();
        precomp.UpPhys = up;

        // Swimming takes this branch even when the traction budget is zero. Its speed change is
        // capped by acceleration rather than friction: 30 × 0.00417 = 0.125 m/s per substep.
        if (swimming && command.Active)
        {
            var targetVelocity = command.TargetVelocityPhys.ToBepu();
            // Removes the velocity component along up, leaving a tangential target. This is an
            // exact plane projection when up is unit length.
            targetVelocity -= up * System.Numerics.Vector3.Dot(targetVelocity, up);
            precomp.TargetTangentVelocityPhys = targetVelocity;
            // Fraction of the remaining velocity error approached each substep: 1 −
            // e^(−0.00417/0.04) ≈ 0.099.
            precomp.TractionGain = 1f - float.Exp(-substepDt / tuning.TractionTimeConstant);
            precomp.MaxTractionDeltaV = tuning.SwimAcceleration * substepDt;
            // With the default damping of 0.1 per second this is only about 0.00042 per substep.
            precomp.VerticalDampingGain = 1f - float.Exp(-tuning.SwimVerticalDamping * substepDt);
        }
        else if (command.Active && tractionSubstepBudget > 0f)
        {
            var targetVelocity = command.TargetVelocityPhys.ToBepu();
            targetVelocity -= up * System.Numerics.Vector3.Dot(targetVelocity, up);
            precomp.TargetTangentVelocityPhys = targetVelocity;
            precomp.TractionGain = 1f - float.Exp(-substepDt / tuning.TractionTimeConstant);
            // Friction-limited cap; in the example, 2 × 0.409 / 10 ≈ 0.082 m/s per substep.
            precomp.MaxTractionDeltaV = tuning.TractionFrictionCoeff * tractionSubstepBudget / totalMass;
        }

        if (command.JumpImpulse != 0f)
            precomp.JumpDeltaVelocityPhys = up * (command.JumpImpulse / solverSubstepCount);

        precomp.ServoOwnsAngularRate = state.Mode is LocomotionMode.Grounded or LocomotionMode.Rightening or LocomotionMode.Swimming;
        precomp.ServoOwnsTangentialVelocity = swimming;
        // Needs Ladder mode, a kitten that is not parked and an active ladder command; the ladder
        // velocity fields themselves are not set here.
        precomp.LadderActive = state.Mode == LocomotionMode.Ladder && !state.LadderParked && command.LadderActive;

        // Falls back to the command's up direction when no upright target is given.
        var targetUpRaw = !command.UprightDirPhys.IsExactlyZero()
            ? command.UprightDirPhys.ToBepu()
            : up;

        // Orientation gains are computed only with positive torque budget, in a mode where the
        // servo owns angular rate, and with a non-zero target; the last check keeps Normalize away
        // from a zero vector.
        if (torqueSubstepBudget > 0f && precomp.ServoOwnsAngularRate && targetUpRaw != System.Numerics.Vector3.Zero)
        {
            targetUpRaw = System.Numerics.Vector3.Normalize(targetUpRaw);
            precomp.UprightTargetPhys = targetUpRaw;

            var uprightHalfLife = swimming ? tuning.SwimUprightHalfLife : tuning.UprightHalfLife;
            // Takes one minus the damping helper's value for a unit error after one substep, then
            // divides by substepDt to turn it into a rate gain.
            precomp.UprightRateGain = (1f - RenderCore.Animation.AnimationUtils.DampingExact(1f, 0f, uprightHalfLife, substepDt, 1e-05f)) / substepDt;
            precomp.FacingRateGain = (1f - RenderCore.Animation.AnimationUtils.DampingExact(1f, 0f, tuning.FacingHalfLife, substepDt, 1e-05f)) / substepDt;

            precomp.UprightDeadbandRad = tuning.UprightDeadbandDeg * DEGREES_TO_RADIANS;
            precomp.FacingDeadbandRad = tuning.FacingDeadbandDeg * DEGREES_TO_RADIANS;
            // In the example, 0.409 / 10 × 30 ≈ 1.23 rad/s of angular-velocity change per substep.
            precomp.MaxAngularDeltaOmega = float.Max(0f,
                torqueSubstepBudget / totalMass * tuning.AngularImpulseBudget);

            if (!command.FacingDirPhys.IsExactlyZero())
            {
                var projectedFacing = command.FacingDirPhys.ToBepu();
                // Projects facing onto the plane of the normalised target up. A facing nearly
                // parallel to up leaves almost nothing, so no forward target is set.
                projectedFacing -= targetUpRaw * System.Numerics.Vector3.Dot(projectedFacing, targetUpRaw);
                var projectedFacingLengthSqr = projectedFacing.LengthSquared();
                if (projectedFacingLengthSqr > FACING_PROJECTION_EPSILON_SQR)
                    precomp.ProjectedTargetForwardPhys = projectedFacing / float.Sqrt(projectedFacingLengthSqr);
            }
        }
        return precomp;
    }

    /// <summary>
    /// Returns velocities that carry the kitten along with a host-fixed anchor pose while closing
    /// any pose gap within one step, limited by the correction caps.
    /// </summary>
    public static void ComputeLadderFollow(
        System.Numerics.Vector3 kittenPositionPhys, System.Numerics.Quaternion kittenOrientationPhys,
        System.Numerics.Vector3 hostPositionPhys, System.Numerics.Quaternion hostOrientationPhys,
        System.Numerics.Vector3 hostLinearVelocityPhys, System.Numerics.Vector3 hostAngularVelocityPhys,
        System.Numerics.Vector3 anchorPositionHostBody, System.Numerics.Quaternion kitten2HostBody,
        System.Numerics.Vector3 staticContactNormalPhys, float maxCorrectionSpeed, float maxCorrectionRate,
        float dt, out System.Numerics.Vector3 desiredLinearVelocityPhys, out System.Numerics.Vector3 desiredAngularVelocityPhys)
    {
        var anchorPositionPhys = System.Numerics.Vector3.Transform(anchorPositionHostBody, hostOrientationPhys);
        var desiredPosePositionPhys = hostPositionPhys + anchorPositionPhys;
        // Velocity of a point rigidly attached to the host: linear velocity plus ω × r.
        var anchorVelocityPhys = hostLinearVelocityPhys + System.Numerics.Vector3.Cross(hostAngularVelocityPhys, anchorPositionPhys);
        var desiredPoseOrientationPhys = System.Numerics.Quaternion.Concatenate(kitten2HostBody, hostOrientationPhys);

        // Velocity that would close the gap in one step. For example, 0.1 m at dt = 1/60 s gives 6
        // m/s.
        var positionError =  (desiredPosePositionPhys - kittenPositionPhys) / dt;
        var contactNormalSqr = staticContactNormalPhys.LengthSquared();
        if (contactNormalSqr > STATIC_CONTACT_NORMAL_EPSILON_SQR)
        {
            var contactNormal = staticContactNormalPhys / float.Sqrt(contactNormalSqr);
            var contactNormalVelocity = System.Numerics.Vector3.Dot(positionError, contactNormal);
            // Removes the correction component that points against the contact normal and keeps
            // the component along it.
            if (contactNormalVelocity < 0f)
                positionError -= contactNormal * contactNormalVelocity;
        }
        var positionSpeed = positionError.Length();
        // Caps only the correction, not the anchor velocity. The 6 m/s example becomes 5 m/s with
        // the default LadderMaxCorrectionSpeed.
        if (positionSpeed > maxCorrectionSpeed)
            positionError *= maxCorrectionSpeed / positionSpeed;
        desiredLinearVelocityPhys = anchorVelocityPhys + positionError;

        var angularWorldOrienActual = System.Numerics.Quaternion.Inverse(kittenOrientationPhys);
        // Rotation that takes the actual orientation to the desired one.
        var diffBodyFrame = System.Numerics.Quaternion.Concatenate(angularWorldOrienActual, desiredPoseOrientationPhys);
        // q and −q describe the same rotation, so forcing W ≥ 0 picks the shorter way round and
        // keeps the angle below π.
        if (diffBodyFrame.W < 0f)
            diffBodyFrame = System.Numerics.Quaternion.Negate(diffBodyFrame);

        var errorAxis = new System.Numerics.Vector3(diffBodyFrame.X, diffBodyFrame.Y, diffBodyFrame.Z);
        // The vector part's length is the sine of half the error angle.
        var errorSin = errorAxis.Length();

        var angularCorrection = System.Numerics.Vector3.Zero;
        // Below this size the axis direction is unreliable, so no correction is added.
        if (errorSin > LADDER_ERROR_AXIS_EPSILON)
        {
            // For a 90° error, W ≈ 0.707 and errorSin ≈ 0.707, which gives 2·atan2 = π/2 ≈ 1.57
            // rad. At dt = 1/60 s that is about 94 rad/s, capped to maxCorrectionRate.
            var errorAngle = 2f * float.Atan2(errorSin, diffBodyFrame.W);
            var correctionRate = errorAngle / dt;
            if (correctionRate > maxCorrectionRate)
                correctionRate = maxCorrectionRate;
            angularCorrection = errorAxis / errorSin * correctionRate;
        }
        desiredAngularVelocityPhys = hostAngularVelocityPhys + angularCorrection;
    }

}

/// <summary>
/// Captures a kitten pose relative to a host and later rebuilds the world pose from it, so the
/// kitten rides the host rigidly.
/// </summary>
public static class LadderPark
{
    public static void FreezeOffset(
        Ellatix.Numerics.double3 kittenPositionPhys, Ellatix.Numerics.doubleQuat kittenBody2Phys,
        Ellatix.Numerics.double3 hostPositionPhys, Ellatix.Numerics.doubleQuat hostBody2Phys,
        out Ellatix.Numerics.double3 offsetHostBody, out Ellatix.Numerics.doubleQuat kitten2HostBody)
    {
        var hostWorldOrien =  QuaternionEx.Inverse(hostBody2Phys);
        // Rotates the world-space offset by the inverse host rotation, which expresses it in host
        // body axes.
        offsetHostBody = Double3Ex.Transform(kittenPositionPhys - hostPositionPhys, hostWorldOrien);
        kitten2HostBody = QuaternionEx.Concatenate(kittenBody2Phys, hostWorldOrien);
    }

    public static void ApplyOffset(
        Ellatix.Numerics.double3 offsetHostBody, Ellatix.Numerics.doubleQuat kitten2HostBody,
        Ellatix.Numerics.double3 hostPositionPhys, Ellatix.Numerics.doubleQuat hostBody2Phys,
        Ellatix.Numerics.double3 hostVelocityPhys, Ellatix.Numerics.double3 hostAngularVelocityPhys,
        out Ellatix.Numerics.double3 kittenPositionPhys, out Ellatix.Numerics.doubleQuat kittenBody2Phys,
        out Ellatix.Numerics.double3 kittenVelocityPhys, out Ellatix.Numerics.double3 kittenAngularVelocityPhys)
    {
        // Rotates the stored body-axis offset by the current host rotation, mirroring
        // FreezeOffset.
        var kittenPositionOffsetPhys = Double3Ex.Transform(offsetHostBody, hostBody2Phys);
        kittenPositionPhys = hostPositionPhys + kittenPositionOffsetPhys;
        kittenBody2Phys = QuaternionEx.Concatenate(kitten2HostBody, hostBody2Phys);
        // Rigid-body velocity of the attached point. The kitten's spin equals the host's, so it
        // gains no motion of its own relative to the host.
        kittenVelocityPhys = hostVelocityPhys + Ellatix.Numerics.double3.Cross(hostAngularVelocityPhys, kittenPositionOffsetPhys);
        kittenAngularVelocityPhys = hostAngularVelocityPhys;
    }
}
