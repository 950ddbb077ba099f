/*
 * Runs the kitten's per-tick locomotion update and decides transitions between modes. Advance
 * copies this tick's facts into the shared LocomotionState, updates timers and the jump and grab
 * latches, and applies ladder attach or grab first. It then damps the upright and runs the Step
 * method of the current mode to build the command. Only afterwards does it ask DeriveMode for the
 * next mode, so other mode changes take effect from the following tick. Parking logic for ladders
 * and swimming tracks how long the kitten stays quiescent and latches a parked flag.
 */
using Ellatix.Numerics;
using RenderCore.Animation;

namespace DORDEREN;

public static partial class KittenLocomotion
{
    /// <summary>
    /// Derives the next locomotion mode from the current state and this tick's facts. The incoming
    /// state.Mode is the preceding tick's result.
    /// </summary>
    public static LocomotionMode DeriveMode(
        in LocomotionState state, in LocomotionFacts facts,
        in ManualControlInputs manualControlInputs, in KittenLocomotionTuning tuning,
        in LadderWorkerInputs ladderInputs)
    {
        // Ladder mode is decided before every other check, so swim, tumble and landing rules never
        // end a climb. Only a jump not yet consumed, which Advance marks consumed on attach and
        // grab, or ForceRelease ends it.
        if (state.Mode == LocomotionMode.Ladder)
        {
            // Release on a fresh Jump press or a forced release.
            return JumpHeld(manualControlInputs) && !state.JumpConsumed || ladderInputs.ForceRelease
                ? LocomotionMode.Airborne
                : LocomotionMode.Ladder;
        }

        // Swimming is entered after contact has been absent for at least CoyoteTime and the
        // support ratio reaches SwimEnterSupportRatio. This holds from any mode except Mmu and
        // Ladder, and it also keeps Swimming in place.
        if (!facts.TerrainContact &&
            facts.Time - state.LastContactTrueTime >= tuning.CoyoteTime &&
            facts.SupportRatio >= tuning.SwimEnterSupportRatio &&
            !(state.Mode == LocomotionMode.Mmu))
        {
            return LocomotionMode.Swimming;
        }

        // A terrain contact at or above the tumble speed gate always tumbles.
        if (facts.TerrainContact && facts.TangentialSpeedPhys >= tuning.TumbleSpeedGate)
        {
            // This applies to every mode past the ladder check, Swimming included.
            return LocomotionMode.Tumbling;
        }

        bool groundedPhysics = facts.TerrainContact && facts.TangentialSpeedPhys < tuning.TumbleSpeedGate;
        double sinceContact = facts.Time - state.LastContactTrueTime;
        // Alignment is compared against cosines. With TipOverTiltDeg 60 the limit is 0.5, so an
        // alignment of 0.4 counts as tipped. feetDown uses FeetDownTiltDeg the same way, with >=.
        bool isTipped = facts.UprightAlignment < float.Cos(tuning.TipOverTiltDeg * DEGREES_TO_RADIANS);
        bool feetDown = facts.UprightAlignment >= float.Cos(tuning.FeetDownTiltDeg * DEGREES_TO_RADIANS);

        switch (state.Mode)
        {
            case LocomotionMode.Grounded:
            {
                // Contact while tipped over tumbles.
                if (facts.TerrainContact && isTipped)
                {
                    return LocomotionMode.Tumbling;
                }

                // Brief loss of contact is tolerated for CoyoteTime. sinceContact is 0 on contact
                // ticks because Advance refreshes LastContactTrueTime first.
                bool enterAirborne = !facts.TerrainContact && sinceContact >= tuning.CoyoteTime;
                // StepGrounded sets JumpFired earlier in the same Advance call, so a jump leaves
                // Grounded on that tick.
                return state.JumpFired || enterAirborne ? LocomotionMode.Airborne : LocomotionMode.Grounded;
            }
            case LocomotionMode.Airborne:
            case LocomotionMode.Mmu:
            {
                if (groundedPhysics)
                {
                    // Landing without feet down tumbles; otherwise land once liftoff grace has passed.
                    if (!feetDown)
                    {
                        return LocomotionMode.Tumbling;
                    }

                    // During the grace the current mode is returned, which keeps Airborne or Mmu
                    // from landing on the contact left behind at liftoff.
                    return IsLiftoffGraceActive(state, facts, tuning)
                        ? state.Mode
                        : LocomotionMode.Grounded;
                }

                // Without ground, RcsEnabled alone chooses between Mmu and Airborne on every tick.
                return facts.RcsEnabled ? LocomotionMode.Mmu : LocomotionMode.Airborne;
            }
            case LocomotionMode.Tumbling:
            {
                // Settle counts only continuous slow-contact time.
                if (groundedPhysics)
                {
                    // Advance resets SettleConditionStartTime on every tick without contact below
                    // SettleSpeedThreshold, and on entering Tumbling. For example, a SettleTime of
                    // 1 needs one unbroken second of such contact.
                    double held = facts.Time - state.SettleConditionStartTime;
                    return held >= tuning.SettleTime
                        ? LocomotionMode.Rightening
                        : LocomotionMode.Tumbling;
                }

                // Out of contact, tumbling turns into Airborne only after TumbleAirborneExitTime
                // without contact.
                return sinceContact >= tuning.TumbleAirborneExitTime
                    ? LocomotionMode.Airborne
                    : LocomotionMode.Tumbling;
            }
            case LocomotionMode.Rightening:
            {
                // Grounded requires feet-down contact once liftoff grace has passed.
                if (groundedPhysics && feetDown)
                {
                    return IsLiftoffGraceActive(state, facts, tuning)
                        ? state.Mode
                        : LocomotionMode.Grounded;
                }

                // Losing contact for TumbleAirborneExitTime turns rightening into Airborne;
                // otherwise rightening continues until feet-down contact.
                return sinceContact >= tuning.TumbleAirborneExitTime
                    ? LocomotionMode.Airborne
                    : LocomotionMode.Rightening;
            }
            case LocomotionMode.Swimming:
            {
                // The entry and exit ratios differ. Without contact, support between
                // SwimExitSupportRatio and SwimEnterSupportRatio keeps Swimming, which gives
                // hysteresis.
                if (facts.SupportRatio <= tuning.SwimExitSupportRatio)
                {
                    return LocomotionMode.Airborne;
                }

                if (facts.TerrainContact && facts.SupportRatio < tuning.SwimEnterSupportRatio)
                {
                    // Reaching ground with support below the entry ratio lands by orientation:
                    // feet down gives Grounded, anything else gives Tumbling.
                    return feetDown ? LocomotionMode.Grounded : LocomotionMode.Tumbling;
                }

                return LocomotionMode.Swimming;
            }
            default:
                // Any mode not listed is kept unchanged.
                return state.Mode;
        }
    }

    /// <summary>
    /// Advances ladder parking: the kitten parks once it has been quiescent on a ladder with a
    /// resolved anchor for the park time. Returns whether it is parked.
    /// </summary>
    public static bool AdvanceLadderPark(in LadderParkFacts facts, ref LocomotionState state)
    {
        // Every condition must hold on each tick. A single non-quiescent tick unparks and restarts
        // the timer at the current time.
        bool quiescent = facts.OnLadder && !facts.AnyPlayerInput &&
            !facts.PendingAttach && !facts.ForceRelease && facts.HostQuiescent;
        if (!quiescent)
        {
            state.LadderParked = false;
            state.LadderQuiescentStartTime = facts.Time;
            return false;
        }

        // Once parked, the anchor and time checks are skipped until quiescence breaks.
        if (state.LadderParked)
        {
            return true;
        }

        // Without a resolved anchor the quiescence timer restarts.
        if (!facts.AnchorResolved)
        {
            state.LadderQuiescentStartTime = facts.Time;
            return false;
        }

        // Example: ParkTime 2, with quiescence and a resolved anchor from time 10, parks on the
        // first tick at or after time 12.
        if (facts.Time - state.LadderQuiescentStartTime < facts.ParkTime)
        {
            return false;
        }

        state.LadderParked = true;
        return true;
    }

    /// <summary>
    /// Uses the same latch pattern as AdvanceLadderPark, but for swimming. Any thruster flag, a
    /// tangential speed at or above IdleSpeedThreshold, or a tilt beyond FeetDownTiltDeg restarts
    /// SwimQuiescentStartTime. SwimParked is set once quiescence has held for SwimParkTime, and it
    /// stays cleared outside Swimming.
    /// </summary>
    static void AdvanceSwimPark(
        in LocomotionFacts facts, in ManualControlInputs manualControlInputs,
        in KittenLocomotionTuning tuning, ref LocomotionState state)
    {
        if (state.Mode != LocomotionMode.Swimming)
        {
            state.SwimParked = false;
            state.SwimQuiescentStartTime = facts.Time;
            return;
        }

        bool quiescent = manualControlInputs.ThrusterCommandFlags == ThrusterMapFlags.None &&
            facts.TangentialSpeedPhys < tuning.IdleSpeedThreshold &&
            facts.UprightAlignment >= float.Cos(tuning.FeetDownTiltDeg * DEGREES_TO_RADIANS);
        if (!quiescent)
        {
            state.SwimParked = false;
            state.SwimQuiescentStartTime = facts.Time;
            return;
        }

        if (state.SwimParked)
        {
            return;
        }

        if (facts.Time - state.SwimQuiescentStartTime < tuning.SwimParkTime)
        {
            return;
        }

        state.SwimParked = true;
    }

    /// <summary>
    /// Single entry point per tick. It returns the command built for the mode in force at the step,
    /// after any ladder attach.
    /// </summary>
    public static LocomotionCommand Advance(
        in CharacterControlInputs inputs, in LocomotionFacts facts,
        in KittenLocomotionTuning tuning, ref LocomotionState state,
        in ManualControlInputs manualControlInputs, in LadderWorkerInputs ladderInputs,
        System.ReadOnlySpan<LadderNode> ladderNodes)
    {
        // JumpFired lasts one tick: it is cleared here, and only StepGrounded below can set it
        // again.
        state.JumpFired = false;
        state.UprightAlignment = facts.UprightAlignment;
        state.FaceDownAlignment = facts.FaceDownAlignment;
        state.GravityMagnitude = facts.GravityMagnitude;
        state.SupportRatio = facts.SupportRatio;

        if (facts.TerrainContact)
        {
            // Refreshed before DeriveMode, so the coyote and exit timers measure from the latest
            // contact tick.
            state.LastContactTrueTime = facts.Time;
        }

        // Settling uses the full SpeedPhys against SettleSpeedThreshold, separate from the
        // tangential-speed tumble gate.
        bool speedGate = facts.TerrainContact && facts.SpeedPhys < tuning.SettleSpeedThreshold;
        if (!speedGate)
        {
            // The settle timer restarts on any tick without slow terrain contact.
            state.SettleConditionStartTime = facts.Time;
        }

        // Only these modes set the flag; Grounded, Tumbling, Swimming and Ladder leave it as it
        // is.
        if (state.Mode is LocomotionMode.Mmu or LocomotionMode.Airborne or LocomotionMode.Rightening)
        {
            // Separation from the ground ends liftoff immunity.
            if (!facts.TerrainContact)
            {
                state.ContactClearedSinceLiftoff = true;
            }
        }

        // Releasing jump or grab re-arms its latch, so each action needs a fresh press after it
        // fires.
        if (!JumpHeld(manualControlInputs))
        {
            state.JumpConsumed = false;
        }

        if (!manualControlInputs.GrabHeld)
        {
            state.GrabConsumed = false;
        }

        // A pending attach wins over a grab: once it sets Ladder, the mode check skips the grab
        // branch below. JumpConsumed is set so that a jump key already held does not release the
        // ladder on the first tick.
        if (ladderInputs.PendingAttach.Valid && state.Mode != LocomotionMode.Ladder)
        {
            state.Mode = LocomotionMode.Ladder;
            state.ModeStartTime = facts.Time;
            state.LadderHostVehicleHash = ladderInputs.PendingAttach.HostVehicleHash;
            state.LadderHostPartInstanceId = ladderInputs.PendingAttach.HostPartInstanceId;
            state.LadderRailT = ladderInputs.PendingAttachRailT;
            state.LadderAnchorOutputValid = false;
            state.LadderBlendActive = false;
            state.JumpConsumed = true;
        }

        // A grab attaches only on a fresh press (GrabConsumed clear) and starts at the candidate
        // node index.
        if (manualControlInputs.GrabHeld &&
            !state.GrabConsumed &&
            ladderInputs.GrabCandidate.Valid &&
            state.Mode != LocomotionMode.Ladder)
        {
            state.Mode = LocomotionMode.Ladder;
            state.ModeStartTime = facts.Time;
            state.LadderHostVehicleHash = ladderInputs.GrabCandidate.HostVehicleHash;
            state.LadderHostPartInstanceId = ladderInputs.GrabCandidate.HostPartInstanceId;
            state.LadderRailT = ladderInputs.GrabCandidateNodeIndex;
            state.LadderAnchorOutputValid = false;
            state.LadderBlendActive = false;
            state.GrabConsumed = true;
            // A Jump already held on the grab frame must not release the ladder.
            state.JumpConsumed = true;
        }

        // Swimming smooths its own upright in StepSwimming.
        if (state.Mode != LocomotionMode.Swimming)
        {
            // Runs before the step, so StepGrounded and StepRightening read this tick's damped
            // upright.
            UpdateUprightDir(facts, tuning, ref state);
        }

        // The mode here is the previous tick's result, or Ladder from an attach or grab just
        // above.
        LocomotionCommand cmd = state.Mode switch
        {
            LocomotionMode.Grounded => StepGrounded(inputs, manualControlInputs, facts, tuning, ref state),
            LocomotionMode.Mmu => StepMmu(inputs, facts, ref state),
            LocomotionMode.Tumbling => StepTumbling(facts, ref state),
            LocomotionMode.Rightening => StepRightening(facts, ref state),
            LocomotionMode.Ladder => StepLadder(facts, tuning, manualControlInputs, ladderInputs, ladderNodes, ref state),
            LocomotionMode.Swimming => StepSwimming(inputs, manualControlInputs, facts, tuning, ref state),
            _ => StepAirborne(facts, ref state)
        };

        // The state passed here already carries the step's writes, such as JumpFired and ladder
        // rail changes.
        LocomotionMode derived = DeriveMode(state, facts, manualControlInputs, tuning, ladderInputs);
        if (derived != state.Mode)
        {
            bool leavingLadder = state.Mode == LocomotionMode.Ladder;
            state.Mode = derived;
            state.ModeStartTime = facts.Time;
            // Leaving the ladder clears the rail, host and anchor fields, so a later attach does
            // not reuse them.
            if (leavingLadder)
            {
                state.LadderHostVehicleHash = KeyHash.Zero;
                state.LadderHostPartInstanceId = 0;
                state.LadderRailT = 0.0f;
                state.LadderParked = false;
                state.LadderAnchorOutputValid = false;
                state.LadderBlendActive = false;
            }

            if (derived == LocomotionMode.Airborne)
            {
                state.LiftoffTime = facts.Time;
                // If the kitten still touches ground when it becomes airborne, landing counts only
                // after the liftoff grace runs out or contact drops. Lifting off without contact
                // needs no wait.
                state.ContactClearedSinceLiftoff = !facts.TerrainContact;
            }

            if (derived == LocomotionMode.Tumbling)
            {
                // The settle time then counts from the start of the tumble at the earliest.
                state.SettleConditionStartTime = facts.Time;
            }
        }

        // Runs after the mode update, so parking sees the new mode, and leaving Swimming clears
        // SwimParked on the same tick.
        AdvanceSwimPark(facts, manualControlInputs, tuning, ref state);

        return cmd;
    }
}
