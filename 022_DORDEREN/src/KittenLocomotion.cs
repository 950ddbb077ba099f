/*
 * Computes the per-tick locomotion command for a kitten character in each movement mode: grounded
 * walking, MMU flight, airborne, tumbling, rightening, swimming and ladder climbing. Each Step
 * method reads the tick's facts and inputs and updates the shared LocomotionState it receives by
 * reference, such as facing, ground speed, upright direction, jump latches and ladder rail and
 * anchor fields. It then returns a LocomotionCommand. The walking and swimming steps turn thruster
 * flags into a camera-relative direction through ResolveTangentBasis. UpdateUprightDir and
 * StepSwimming each damp state.UprightDirPhys toward a target upright. Small helpers map speed or
 * gravity onto blend, tilt and moonwalk weights.
 */
using Ellatix.Numerics;
using RenderCore.Animation;

namespace DORDEREN;

/// <summary>
/// Provides methods for kitten locomotion, including movement, orientation, and mode transitions.
/// </summary>
public static partial class KittenLocomotion
{

    /// <summary>
    /// Squared thresholds: 0.0025 is a length of 0.05, 0.25 a length of 0.5, and 1e-8 a length of
    /// 1e-4. Comparing squared lengths avoids a square root.
    /// </summary>
    private const float TANGENT_PROJECTION_EPSILON_SQR = 0.0025f;
    private const float MOVE_DIR_EPSILON_SQR = 0.0025f;
    private const float GROUND_NORMAL_EPSILON_SQR = 0.25f;
    private const float LEAN_PERPENDICULAR_EPSILON_SQR = 1e-8f;
    /// <summary>
    /// Multiplying degrees by this gives radians, e.g. 30 degrees becomes about 0.5236.
    /// </summary>
    private const float DEGREES_TO_RADIANS = 0.017453292f;

    /// <summary>
    /// Jump is read from the raw TranslateUp flag; callers pair it with state.JumpConsumed so that
    /// one press acts only once.
    /// </summary>
    static bool JumpHeld(in ManualControlInputs manualControlInputs) =>
        ThrusterMapFlagsEx.IsSet(manualControlInputs.ThrusterCommandFlags, ThrusterMapFlags.TranslateUp);

    /// <summary>
    /// Removes the component of v along normal, e.g. v=(1,1,0) with normal=(0,1,0) gives (1,0,0).
    /// The result lies in the plane only when normal has unit length.
    /// </summary>
    static Ellatix.Numerics.float3 ProjectOnPlane(Ellatix.Numerics.float3 v, Ellatix.Numerics.float3 normal) =>
        v - normal * Ellatix.Numerics.float3.Dot(v, normal);

    /// <summary>
    /// Moves state.UprightDirPhys toward a target upright. The target is the body up direction, or
    /// the ground normal while in contact, with the lean toward the normal limited to
    /// MaxGroundLeanDeg. The result is damped by GroundNormalHalfLife and read back through
    /// ResolveUprightDir.
    /// </summary>
    static void UpdateUprightDir(in LocomotionFacts facts, in KittenLocomotionTuning tuning, ref LocomotionState state)
    {
        Ellatix.Numerics.float3 body = facts.UpDirPhys;
        // With no body up direction there is nothing to align to, so the stored upright is left as
        // it is.
        if (Float3Ex.IsExactlyZero(body))
        {
            return;
        }

        // A ground normal counts only if its length is at least 0.5.
        bool haveGround = facts.GroundNormalPhys.LengthSquared() >= GROUND_NORMAL_EPSILON_SQR;
        // This applies only once a stored upright exists. A first tick with contact but no usable
        // normal still falls through and seeds the upright from body.
        if (facts.TerrainContact && !haveGround && !Float3Ex.IsExactlyZero(state.UprightDirPhys))
        {
            // Preserve the last smoothed orientation if a terrain tick loses the normal.
            return;
        }

        var target = body;
        if (facts.TerrainContact && haveGround)
        {
            var normal = Float3Ex.Normalized(facts.GroundNormalPhys);
            // The dot product is clamped before Acos because rounding can push it just outside
            // [-1, 1], where Acos returns NaN.
            float alignment = float.Clamp(Ellatix.Numerics.float3.Dot(normal, body), -1.0f, 1.0f);
            float angle = float.Acos(alignment);
            float maximumAngle = tuning.MaxGroundLeanDeg * DEGREES_TO_RADIANS;
            // Example: with MaxGroundLeanDeg 30 (0.524 rad), a normal 20 degrees from body up
            // becomes the target directly. A normal 45 degrees away is capped at 30 degrees in the
            // branch below.
            if (angle <= maximumAngle)
            {
                target = normal;
            }
            else
            {
                // This is the part of the normal perpendicular to body. After normalising,
                // body*cos(max) + rejection*sin(max) is body up rotated by exactly the maximum
                // angle toward the normal. If the normal points almost straight against body, the
                // rejection is near zero and the target stays body.
                var rejection = normal - body * alignment;
                if (rejection.LengthSquared() >= LEAN_PERPENDICULAR_EPSILON_SQR)
                {
                    rejection = Float3Ex.Normalized(rejection);
                    target = Float3Ex.Normalized(body * float.Cos(maximumAngle) + rejection * float.Sin(maximumAngle));
                }
            }
        }

        // On the first tick (no stored upright) or with a non-positive time step, the upright
        // snaps to the target instead of damping.
        if (Float3Ex.IsExactlyZero(state.UprightDirPhys) || facts.DeltaTime <= 0.0f)
        {
            state.UprightDirPhys = target;
            return;
        }

        var smoothed = AnimationUtils.DampingExact(
            state.UprightDirPhys, target, tuning.GroundNormalHalfLife, facts.DeltaTime, 1e-5f);
        // Damping between nearly opposite directions can shrink the vector toward zero. In that
        // case the target is taken rather than normalising a near-zero vector.
        state.UprightDirPhys = smoothed.LengthSquared() >= LEAN_PERPENDICULAR_EPSILON_SQR
            ? Float3Ex.Normalized(smoothed)
            : target;
    }

    /// <summary>
    /// Falls back to the raw body up until UpdateUprightDir or StepSwimming has stored an upright.
    /// </summary>
    static Ellatix.Numerics.float3 ResolveUprightDir(in LocomotionFacts facts, in LocomotionState state) =>
        Float3Ex.IsExactlyZero(state.UprightDirPhys) ? facts.UpDirPhys : state.UprightDirPhys;

    /// <summary>
    /// True while contact exit after liftoff remains blocked by liftoff immunity.
    /// </summary>
    static bool IsLiftoffGraceActive(in LocomotionState state, in LocomotionFacts facts, in KittenLocomotionTuning tuning) =>
        !state.ContactClearedSinceLiftoff && facts.Time - state.LiftoffTime < tuning.LiftoffGraceTime;

    /// <summary>
    /// Builds forward and right directions in the plane perpendicular to facts.UpDirPhys from the
    /// camera axes, converted from the Cce frame with Cce2Phys. Any projection shorter than 0.05 is
    /// treated as degenerate and replaced by a fallback.
    /// </summary>
    static void ResolveTangentBasis(
        in CharacterControlInputs inputs, in LocomotionFacts facts, in LocomotionState state,
        out Ellatix.Numerics.float3 fwd, out Ellatix.Numerics.float3 right)
    {
        var axis = facts.UpDirPhys;
        var camFPhys = Float3Ex.Transform(inputs.CameraForwardCce, facts.Cce2Phys);
        var camRPhys = Float3Ex.Transform(inputs.CameraRightCce, facts.Cce2Phys);

        var fwdTangent = ProjectOnPlane(camFPhys, axis);
        if (fwdTangent.LengthSquared() >= TANGENT_PROJECTION_EPSILON_SQR)
        {
            fwd = Float3Ex.Normalized(fwdTangent);
        }
        else
        {
            // Camera looking along the up axis: derive a forward from right × forward.
            var derivedUp = Ellatix.Numerics.float3.Cross(camRPhys, camFPhys);
            // The cross product of right and forward is perpendicular to both, so when forward
            // runs along the axis it lies near the tangent plane. If that projection also fails,
            // the stored facing is reused.
            var derivedFwd = ProjectOnPlane(derivedUp, axis);
            fwd = derivedFwd.LengthSquared() >= TANGENT_PROJECTION_EPSILON_SQR ? Float3Ex.Normalized(derivedFwd) : state.FacingDirPhys;
        }

        var rightTangent = ProjectOnPlane(camRPhys, axis);
        // Without a usable camera right, right is built as axis × fwd, which is perpendicular to
        // both.
        right = rightTangent.LengthSquared() >= TANGENT_PROJECTION_EPSILON_SQR
            ? Float3Ex.Normalized(rightTangent)
            : Ellatix.Numerics.float3.Cross(axis, fwd);
    }

    /// <summary>
    /// Grounded walking/running intent: a camera-relative target velocity capped at
    /// KittenLocomotionTuning.WalkSpeed or RunSpeed (Sprint), plus a jump impulse on a fresh jump press.
    /// </summary>
    public static LocomotionCommand StepGrounded(
        in CharacterControlInputs inputs, in ManualControlInputs manualControlInputs, in LocomotionFacts facts,
        in KittenLocomotionTuning tuning, ref LocomotionState state)
    {
        ResolveTangentBasis(inputs, facts, state, out var fwd, out var right);
        ThrusterMapFlags mask = manualControlInputs.ThrusterCommandFlags.WithCanceledOpposingCommands();
        // Each axis sign is +1, -1 or 0; if both flags of a pair were still set, the difference
        // would be 0.
        float rightSign = (mask.IsSet(ThrusterMapFlags.TranslateRight) ? 1.0f : 0.0f) - (mask.IsSet(ThrusterMapFlags.TranslateLeft) ? 1.0f : 0.0f);
        float fwdSign = (mask.IsSet(ThrusterMapFlags.TranslateForward) ? 1.0f : 0.0f) - (mask.IsSet(ThrusterMapFlags.TranslateBackward) ? 1.0f : 0.0f);
        // Example: holding forward and right gives raw = fwd + right, about 1.41 long when the two
        // are perpendicular. Normalising keeps a diagonal at the same speed cap as a single
        // direction.
        var raw = right * rightSign + fwd * fwdSign;

        // Below a length of 0.05 (no keys, or keys cancelling out), the target velocity is zero
        // and facing keeps its previous value.
        bool moving = raw.LengthSquared() >= MOVE_DIR_EPSILON_SQR;
        var dir = moving ? Float3Ex.Normalized(raw) : Ellatix.Numerics.float3.Zero;
        float cap = manualControlInputs.Sprint ? tuning.RunSpeed : tuning.WalkSpeed;

        var target = moving ? dir * cap : Ellatix.Numerics.float3.Zero;
        var facing = moving ? dir : state.FacingDirPhys;
        state.FacingDirPhys = facing;
        // Stores the measured tangential speed, not the commanded cap.
        state.GroundSpeed = facts.TangentialSpeedPhys;

        var cmd = new LocomotionCommand
        {
            Active = true,
            TargetVelocityPhys = target,
            UpDirPhys = facts.UpDirPhys,
            UprightDirPhys = ResolveUprightDir(facts, state),
            FacingDirPhys = facing
        };

        // The jump fires only while TranslateUp is down and the latch is clear. Advance clears
        // JumpConsumed once the key is released, so holding the key fires once. JumpFired makes
        // DeriveMode switch to Airborne on the same tick.
        if (ThrusterMapFlagsEx.IsSet(manualControlInputs.ThrusterCommandFlags, ThrusterMapFlags.TranslateUp) &&
            !state.JumpConsumed)
        {
            cmd.JumpImpulse = tuning.JumpDeltaV;
            state.JumpConsumed = true;
            state.JumpFired = true;
            state.JumpFiredTime = facts.Time;
        }

        return cmd;
    }

    /// <summary>
    /// MMU flight: no target velocity; reports the facing and camera directions in the physics frame.
    /// </summary>
    public static LocomotionCommand StepMmu(in CharacterControlInputs inputs, in LocomotionFacts facts, ref LocomotionState state)
    {
        // The right axis is discarded, and forward becomes the facing, so MMU facing follows the
        // camera every tick.
        ResolveTangentBasis(inputs, facts, state, out var fwd, out _);
        state.FacingDirPhys = fwd;

        // TargetVelocityPhys is left unset. The camera forward and up are passed on, converted to
        // the physics frame.
        return new LocomotionCommand
        {
            Active = false,
            UpDirPhys = facts.UpDirPhys,
            FacingDirPhys = fwd,
            CameraForwardPhys = Float3Ex.Transform(inputs.CameraForwardCce, facts.Cce2Phys),
            CameraUpPhys = Float3Ex.Transform(inputs.CameraUpCce, facts.Cce2Phys)
        };
    }

    /// <summary>
    /// Issues no movement: only the up direction and the last stored facing, and state is not
    /// changed.
    /// </summary>
    public static LocomotionCommand StepAirborne(in LocomotionFacts facts, ref LocomotionState state) => new()
    {
        Active = false,
        UpDirPhys = facts.UpDirPhys,
        FacingDirPhys = state.FacingDirPhys
    };

    /// <summary>
    /// Builds the same command as StepAirborne.
    /// </summary>
    public static LocomotionCommand StepTumbling(in LocomotionFacts facts, ref LocomotionState state) => new()
    {
        Active = false,
        UpDirPhys = facts.UpDirPhys,
        FacingDirPhys = state.FacingDirPhys
    };

    /// <summary>
    /// Like StepAirborne, but it also records ground speed and passes on the damped upright, which
    /// Advance keeps updating in this mode.
    /// </summary>
    public static LocomotionCommand StepRightening(in LocomotionFacts facts, ref LocomotionState state)
    {
        state.GroundSpeed = facts.TangentialSpeedPhys;
        return new LocomotionCommand
        {
            Active = false,
            UpDirPhys = facts.UpDirPhys,
            UprightDirPhys = ResolveUprightDir(facts, state),
            FacingDirPhys = state.FacingDirPhys
        };
    }

    /// <summary>
    /// Swim intent: camera-relative movement at SwimSpeed/SwimFastSpeed. The upright leans into
    /// motion by SwimTiltDeg(speed), smoothed with SwimTiltHalfLife.
    /// </summary>
    public static LocomotionCommand StepSwimming(
        in CharacterControlInputs inputs, in ManualControlInputs manualControlInputs, in LocomotionFacts facts,
        in KittenLocomotionTuning tuning, ref LocomotionState state)
    {
        // Uses the same camera basis and thruster-sign mapping as StepGrounded, with SwimFastSpeed
        // or SwimSpeed as the cap.
        ResolveTangentBasis(inputs, facts, state, out var fwd, out var right);
        ThrusterMapFlags mask = manualControlInputs.ThrusterCommandFlags.WithCanceledOpposingCommands();
        float rightSign = (mask.IsSet(ThrusterMapFlags.TranslateRight) ? 1.0f : 0.0f) - (mask.IsSet(ThrusterMapFlags.TranslateLeft) ? 1.0f : 0.0f);
        float fwdSign = (mask.IsSet(ThrusterMapFlags.TranslateForward) ? 1.0f : 0.0f) - (mask.IsSet(ThrusterMapFlags.TranslateBackward) ? 1.0f : 0.0f);
        var raw = right * rightSign + fwd * fwdSign;

        bool moving = raw.LengthSquared() >= MOVE_DIR_EPSILON_SQR;
        var dir = moving ? Float3Ex.Normalized(raw) : Ellatix.Numerics.float3.Zero;
        float cap = manualControlInputs.Sprint ? tuning.SwimFastSpeed : tuning.SwimSpeed;
        var facing = moving ? dir : state.FacingDirPhys;
        state.FacingDirPhys = facing;
        state.GroundSpeed = facts.TangentialSpeedPhys;

        var axis = facts.UpDirPhys;
        // With no usable facing, the lean target stays the plain up axis, meaning no tilt.
        var targetLean = axis;
        if (!Float3Ex.IsExactlyZero(axis) && !Float3Ex.IsExactlyZero(facing))
        {
            var tangential = ProjectOnPlane(facing, axis);
            if (tangential.LengthSquared() >= MOVE_DIR_EPSILON_SQR)
            {
                tangential = Float3Ex.Normalized(tangential);
                // The tilt follows measured tangential speed, so the lean grows as the kitten
                // actually speeds up and relaxes as it slows, while facing keeps the last
                // direction.
                float angle = ResolveSwimTiltDeg(facts.TangentialSpeedPhys, tuning) * DEGREES_TO_RADIANS;
                // Rotates the up axis toward the facing by the tilt angle; e.g. 17.5 degrees gives
                // axis*0.954 + tangential*0.301.
                targetLean = Float3Ex.Normalized(axis * float.Cos(angle) + tangential * float.Sin(angle));
            }
        }

        // Uses the same snap-or-damp scheme as UpdateUprightDir but with SwimTiltHalfLife. Advance
        // skips UpdateUprightDir in this mode, so only this smoothing applies.
        if (Float3Ex.IsExactlyZero(state.UprightDirPhys) || facts.DeltaTime <= 0.0f)
        {
            state.UprightDirPhys = targetLean;
        }
        else
        {
            var smoothed = AnimationUtils.DampingExact(
                state.UprightDirPhys, targetLean, tuning.SwimTiltHalfLife, facts.DeltaTime, 1e-5f);
            state.UprightDirPhys = smoothed.LengthSquared() >= LEAN_PERPENDICULAR_EPSILON_SQR
                ? Float3Ex.Normalized(smoothed)
                : targetLean;
        }

        return new LocomotionCommand
        {
            Active = true,
            TargetVelocityPhys = moving ? dir * cap : Ellatix.Numerics.float3.Zero,
            UpDirPhys = axis,
            UprightDirPhys = state.UprightDirPhys,
            FacingDirPhys = facing
        };
    }

    /// <summary>
    /// Swim blend factor from speed: 0 at rest, reaching 1 at SwimBlendFullSpeed (always 1 if that is not positive).
    /// </summary>
    public static float ResolveSwimBlend(float speed, in KittenLocomotionTuning tuning)
    {
        if (tuning.SwimBlendFullSpeed <= 0.0f)
        {
            return 1.0f;
        }

        // Example: SwimBlendFullSpeed 2 with speed 1 gives 0.5; negative speeds clamp to 0.
        return float.Clamp(speed / tuning.SwimBlendFullSpeed, 0.0f, 1.0f);
    }

    /// <summary>
    /// Forward-lean amount in degrees at the given tangential speed (m/s): zero at or
    /// below the idle speed threshold, ramping to SwimTiltLowDeg at SwimTiltLowSpeed, then to
    /// SwimTiltHighDeg at SwimTiltHighSpeed, clamped there above that.
    /// </summary>
    public static float ResolveSwimTiltDeg(float speed, in KittenLocomotionTuning tuning)
    {
        if (speed <= tuning.IdleSpeedThreshold)
        {
            return 0.0f;
        }

        if (speed <= tuning.SwimTiltLowSpeed)
        {
            // The 1e-3 floor keeps the division finite when the low speed equals the idle
            // threshold. Example: idle 0.1, low speed 1, low tilt 10 degrees and speed 0.55 give
            // 10 × 0.45 / 0.9 = 5 degrees.
            float lowSpan = float.Max(tuning.SwimTiltLowSpeed - tuning.IdleSpeedThreshold, 1e-3f);
            return tuning.SwimTiltLowDeg * (speed - tuning.IdleSpeedThreshold) / lowSpan;
        }

        float highSpan = float.Max(tuning.SwimTiltHighSpeed - tuning.SwimTiltLowSpeed, 1e-3f);
        // Example: low speed 1, high speed 3, low tilt 10 and high tilt 25 degrees with speed 2
        // give t = 0.5 and 17.5 degrees. Any speed above 3 clamps to 25.
        float t = float.Clamp((speed - tuning.SwimTiltLowSpeed) / highSpan, 0.0f, 1.0f);
        return float.Lerp(tuning.SwimTiltLowDeg, tuning.SwimTiltHighDeg, t);
    }

    /// <summary>
    /// Ladder climb intent: advances the rail parameter along the ladder nodes, hands off to an
    /// adjoining ladder at either end, and blends the anchor pose (slerped orientation, linear
    /// position) after a handoff.
    /// </summary>
    public static LocomotionCommand StepLadder(
        in LocomotionFacts facts, in KittenLocomotionTuning tuning,
        in ManualControlInputs manualControlInputs, in LadderWorkerInputs ladderInputs,
        System.ReadOnlySpan<LadderNode> ladderNodes, ref LocomotionState state)
    {
        // If the same part now reports a different host vehicle hash, the new hash is adopted. The
        // stored anchor and any blend are dropped, so the pose is recomputed rather than blended
        // from the old host.
        if (ladderInputs.CurrentChain.Valid &&
            ladderInputs.CurrentChain.HostPartInstanceId == state.LadderHostPartInstanceId &&
            ladderInputs.CurrentChain.HostVehicleHash != state.LadderHostVehicleHash)
        {
            state.LadderHostVehicleHash = ladderInputs.CurrentChain.HostVehicleHash;
            state.LadderAnchorOutputValid = false;
            state.LadderBlendActive = false;
        }

        bool chainMatches = ladderInputs.CurrentChain.Valid &&
            ladderInputs.CurrentChain.HostPartInstanceId == state.LadderHostPartInstanceId &&
            ladderInputs.CurrentChain.HostVehicleHash == state.LadderHostVehicleHash;
        // With no nodes, or a chain that does not match the stored part and host, the step repeats
        // the last anchor output (or none) and leaves the rail position unchanged.
        if (ladderNodes.Length < 1 || !chainMatches)
        {
            return LadderHoldCommand(facts, state);
        }

        ThrusterMapFlags mask = manualControlInputs.ThrusterCommandFlags.WithCanceledOpposingCommands();
        float forwardSign = (mask.IsSet(ThrusterMapFlags.TranslateForward) ? 1.0f : 0.0f)
            - (mask.IsSet(ThrusterMapFlags.TranslateBackward) ? 1.0f : 0.0f);
        // Only forward and backward move the rail: forward climbs toward the last node index,
        // backward toward 0.
        state.LadderRailT = LadderMath.AdvanceRailT(
            ladderNodes, state.LadderRailT, forwardSign, tuning.LadderClimbSpeed, facts.DeltaTime);

        int lastNodeIndex = ladderNodes.Length - 1;
        bool advanced = false;
        // A handoff needs forward held and the rail within 0.001 of the end. With 4 nodes the last
        // index is 3, so railT must reach 2.999. The rail then jumps to the handoff node index on
        // the new part.
        if (forwardSign > 0.0f && state.LadderRailT >= lastNodeIndex - 0.001f &&
            ladderInputs.HandoffHigh.Valid)
        {
            if (ladderInputs.HandoffHigh.HostVehicleHash != state.LadderHostVehicleHash)
            {
                // Different host vehicle: the stored anchor is not blended across vehicles.
                state.LadderAnchorOutputValid = false;
                state.LadderBlendActive = false;
            }

            state.LadderHostVehicleHash = ladderInputs.HandoffHigh.HostVehicleHash;
            state.LadderHostPartInstanceId = ladderInputs.HandoffHigh.HostPartInstanceId;
            state.LadderRailT = ladderInputs.HandoffHighNodeIndex;
            advanced = true;
        }
        else if (forwardSign < 0.0f && state.LadderRailT <= 0.001f &&
            ladderInputs.HandoffLow.Valid)
        {
            if (ladderInputs.HandoffLow.HostVehicleHash != state.LadderHostVehicleHash)
            {
                state.LadderAnchorOutputValid = false;
                state.LadderBlendActive = false;
            }

            state.LadderHostVehicleHash = ladderInputs.HandoffLow.HostVehicleHash;
            state.LadderHostPartInstanceId = ladderInputs.HandoffLow.HostPartInstanceId;
            state.LadderRailT = ladderInputs.HandoffLowNodeIndex;
            advanced = true;
        }

        // On a handoff, the last output pose becomes the blend start and this tick repeats that
        // pose. The new chain's anchor is computed on a later tick, once CurrentChain matches the
        // updated part and host.
        if (advanced)
        {
            if (state.LadderAnchorOutputValid)
            {
                state.LadderBlendFromPosHostBody = state.LadderAnchorOutputPosHostBody;
                state.LadderBlendFromKitten2HostBody = state.LadderAnchorOutputKitten2HostBody;
                state.LadderBlendStartTime = facts.Time;
                state.LadderBlendActive = true;
            }

            return LadderHoldCommand(facts, state);
        }

        LadderMath.ComputeAnchorPose(
            ladderNodes, state.LadderRailT, tuning.LadderStandoff,
            out var anchorPos, out var anchorQuat);

        // While blending, the pose eases from the stored start to the rail anchor over
        // LadderTransitionTime. A non-positive transition time ends the blend at once.
        if (state.LadderBlendActive)
        {
            float blendProgress = tuning.LadderTransitionTime > 0.0f
                ? float.Clamp((float)(facts.Time - state.LadderBlendStartTime) / tuning.LadderTransitionTime, 0.0f, 1.0f)
                : 1.0f;
            if (blendProgress >= 1.0f)
            {
                state.LadderBlendActive = false;
            }
            else
            {
                // blend is the weight of the old pose, equal to 1 minus smoothstep of progress.
                // Progress 0 gives 1, 0.25 gives 0.84375, 0.5 gives 0.5, and 1 gives 0.
                float blend = 1.0f - blendProgress * blendProgress * (3.0f - 2.0f * blendProgress);
                var from = state.LadderBlendFromKitten2HostBody;
                float dot = from.X * anchorQuat.X + from.Y * anchorQuat.Y + from.Z * anchorQuat.Z + from.W * anchorQuat.W;
                // q and -q give the same rotation, so flipping the start when the dot is negative
                // makes Slerp take the shorter arc.
                if (dot < 0.0f)
                {
                    from = new floatQuat(-from.X, -from.Y, -from.Z, -from.W);
                }

                anchorPos = Ellatix.Numerics.float3.Lerp(anchorPos, state.LadderBlendFromPosHostBody, blend);
                anchorQuat = floatQuat.Slerp(anchorQuat, from, blend);
            }
        }

        // The output is stored after blending. A further handoff mid-blend therefore starts from
        // the blended pose, and LadderHoldCommand can repeat it.
        state.LadderAnchorOutputPosHostBody = anchorPos;
        state.LadderAnchorOutputKitten2HostBody = anchorQuat;
        state.LadderAnchorOutputValid = true;

        return new LocomotionCommand
        {
            Active = false,
            LadderActive = true,
            LadderAnchorPositionHostBody = anchorPos,
            LadderKitten2HostBody = anchorQuat,
            UpDirPhys = facts.UpDirPhys,
            FacingDirPhys = state.FacingDirPhys
        };
    }

    /// <summary>
    /// Repeats the last stored ladder anchor; with none stored, it returns a plain inactive command
    /// without LadderActive.
    /// </summary>
    static LocomotionCommand LadderHoldCommand(in LocomotionFacts facts, in LocomotionState state)
    {
        if (!state.LadderAnchorOutputValid)
        {
            return new LocomotionCommand
            {
                Active = false,
                UpDirPhys = facts.UpDirPhys,
                FacingDirPhys = state.FacingDirPhys
            };
        }

        return new LocomotionCommand
        {
            Active = false,
            LadderActive = true,
            LadderAnchorPositionHostBody = state.LadderAnchorOutputPosHostBody,
            LadderKitten2HostBody = state.LadderAnchorOutputKitten2HostBody,
            UpDirPhys = facts.UpDirPhys,
            FacingDirPhys = state.FacingDirPhys
        };
    }

    /// <summary>
    /// Moonwalk weight: 0 at full gravity, 1 at low gravity, lerped over the tuning band.
    /// </summary>
    public static float ComputeMoonwalkWeight(float gravityMagnitude, in KittenLocomotionTuning tuning)
    {
        // Example: start gravity 5 and full gravity 2 give a band of 3, so a magnitude of 3.5
        // yields 0.5, 5 or more yields 0, and 2 or less yields 1. The 0.001 floor keeps the
        // division finite. If start does not exceed full, the weight becomes a near step at the
        // start value.
        float band = float.Max(tuning.MoonwalkStartGravity - tuning.MoonwalkFullGravity, 0.001f);
        return float.Clamp((tuning.MoonwalkStartGravity - gravityMagnitude) / band, 0.0f, 1.0f);
    }
}
