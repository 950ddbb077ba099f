/*
 * Edits the shared kitten locomotion tuning in place and shows a readout of the kitten currently
 * being controlled. DrawContent draws each tunable as a drag widget bound by reference to
 * KittenLocomotionTuning.Current, so a drag changes the shared values with no separate apply step.
 * Reset writes the defaults back into that same storage. CopyAsCSharp turns the current values
 * into a Default property initializer and puts it on the clipboard. DrawTelemetry runs after the
 * tunables each frame, reads the controlled KittenEva, compares its state against the same tuning
 * thresholds, and tints in red the lines that cross them.
 */
using System.Globalization;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;
using Core;
using SpanBuilder = Core.SpanBuilder;

namespace DORDEREN;

/// <summary>
/// Retunable presentation for the kitten locomotion layer. Edits go straight onto KittenLocomotionTuning.Current,
/// with a telemetry readout of the currently controlled kitten below the tunables.
/// </summary>
public class KittenTuningWindow : ImGuiWindow, IStaticWindow
{
    /// <summary>
    /// Opens at DefaultWindowSize, 460 by 760. The two flags are passed to the ImGuiWindow base as
    /// they stand.
    /// </summary>
    public KittenTuningWindow() : base(DefaultWindowSize, false, false)
    {
        this.SetWindowTitle("Kitten Locomotion Tuning");
    }

    /// <summary>
    /// Rebuilt every frame in immediate-mode style: the button row, one collapsing section per
    /// tuning group, then the telemetry. Call order is on-screen order. Each Tooltip call has to
    /// follow the widget it describes, because it checks hover on the most recently drawn item.
    /// </summary>
    public override void DrawContent(Viewport viewport)
    {
        if (ImGui.Button("Reset to Defaults"))
        {
            KittenLocomotionTuning.Current = KittenLocomotionTuning.Default;
        }

        // Keeps the Copy button on the same row as Reset instead of on a new line.
        ImGui.SameLine();

        if (ImGui.Button("Copy as C#"))
        {
            // Copies whatever is in Current, including drags not yet pasted anywhere. Only the
            // clipboard is written, so nothing persists unless the snippet is pasted into source.
            CopyAsCSharp(KittenLocomotionTuning.Current);
        }

        ImGui.Separator();

        // A ref local aliases the live tuning storage. Every DragFloat below writes through it
        // while the user drags, so the change is in Current as soon as the widget returns. Reset
        // is the only undo.
        ref var tuning = ref KittenLocomotionTuning.Current;

        // DefaultOpen only sets the initial expanded state. Collapsing a section hides its widgets
        // and leaves their values as they are.
        if (ImGui.CollapsingHeader("Grounded"u8, ImGuiTreeNodeFlags.DefaultOpen))
        {
            // The arguments are label, target, drag speed per pixel, minimum and maximum. At 0.05
            // per pixel, a 20-pixel drag moves Walk Speed by 1.0 m/s. The drag stops at the 0 and
            // 10 bounds.
            ImGui.DragFloat("Walk Speed"u8, ref tuning.WalkSpeed, 0.05f, 0.0f, 10.0f);
            Tooltip("Target ground speed (m/s) while walking."u8);

            ImGui.DragFloat("Run Speed"u8, ref tuning.RunSpeed, 0.05f, 0.0f, 15.0f);
            Tooltip("Target ground speed (m/s) while sprinting."u8);

            // The 0.01 floor keeps the time constant from being dragged down to zero. The
            // half-life sliders below use the same floor.
            ImGui.DragFloat("Traction Time Constant"u8, ref tuning.TractionTimeConstant, 0.005f, 0.01f, 2.0f);
            Tooltip("Exponential time constant (s) for closing the gap to the target ground velocity. Lower = snappier acceleration and stops."u8);

            // Worked example of the cap the tooltip describes: a coefficient of 0.5 under 9.81
            // m/s² of gravity allows about 4.9 m/s² of grip acceleration.
            ImGui.DragFloat("Traction Friction Coeff"u8, ref tuning.TractionFrictionCoeff, 0.01f, 0.0f, 5.0f);
            Tooltip("Friction-style cap on traction: max grip acceleration = coeff x local gravity. Too low and the kitten slides on slopes."u8);

            ImGui.DragFloat("Traction Pair Friction"u8, ref tuning.TractionPairFriction, 0.005f, 0.0f, 1.0f);
            Tooltip("Bepu contact friction for the kitten's ground pairs while the traction servo is active. Kept low so the servo owns grip instead of fighting the contact solver."u8);

            ImGui.DragFloat("Tumble Traction Pair Friction"u8, ref tuning.TumbleTractionPairFriction, 0.005f, 0.0f, 1.0f);
            Tooltip("Friction when in Tumble state. Kept high enough that tumbles bleed off and settle."u8);

            ImGui.DragFloat("Tumble Face Down Friction Factor"u8, ref tuning.TumbleFaceDownFrictionFactor, 0.05f, 1.0f, 10.0f);
            Tooltip("Multiplies Tumble Traction Pair Friction as the kitten rolls nose-down, so a face-plant digs in instead of skating. Full value at muzzle-into-terrain, fading to 1x at nose-level and above. 1 = no boost."u8);

            ImGui.DragFloat("Idle Speed Threshold"u8, ref tuning.IdleSpeedThreshold, 0.005f, 0.0f, 2.0f);
            Tooltip("Ground speed (m/s) below which the idle clip plays instead of walk/run."u8);
        }

        if (ImGui.CollapsingHeader("Servos"u8, ImGuiTreeNodeFlags.DefaultOpen))
        {
            ImGui.DragFloat("Upright Half Life"u8, ref tuning.UprightHalfLife, 0.005f, 0.01f, 2.0f);
            Tooltip("Half-life (s) of the upright attitude servo. Lower = rights itself faster."u8);

            ImGui.DragFloat("Facing Half Life"u8, ref tuning.FacingHalfLife, 0.005f, 0.01f, 2.0f);
            Tooltip("Half-life (s) of the facing (yaw) servo. Lower = turns into the movement direction faster."u8);

            // At 0 the tooltip says the attitude servos are off entirely, so the upper end of this
            // range is the only live tuning space.
            ImGui.DragFloat("Angular Impulse Budget"u8, ref tuning.AngularImpulseBudget, 0.1f, 0.0f, 50.0f);
            Tooltip("Scales the per-step angular rate budget of the attitude servos. 0 disables them entirely (no righting, no facing)."u8);

            // The lower bound is 1.0, so the landing-assist cap can never fall below the normal
            // clamp it multiplies.
            ImGui.DragFloat("Landing Assist Impulse Factor"u8, ref tuning.LandingAssistImpulseFactor, 0.1f, 1.0f, 50.0f);
            Tooltip("During the landing-assist window the upright servo may draw on the real landing impulse, capped at this multiple of its normal gravity-scaled clamp. Counters the momentum-scaled touchdown pitch kick that face-plants running jumps at low g."u8);

            ImGui.DragFloat("Landing Assist Time"u8, ref tuning.LandingAssistTime, 0.01f, 0.0f, 1.0f);
            Tooltip("Seconds after entering Grounded that the landing assist stays available."u8);

            // Both deadbands share a 0 to 15 degree range at 0.05 degrees per pixel, which gives
            // fine control near zero.
            ImGui.DragFloat("Upright Deadband (deg)"u8, ref tuning.UprightDeadbandDeg, 0.05f, 0.0f, 15.0f);
            Tooltip("Attitude error (deg) inside which the upright servo stays idle. Needed so a settled kitten can fall asleep instead of micro-correcting forever."u8);

            ImGui.DragFloat("Facing Deadband (deg)"u8, ref tuning.FacingDeadbandDeg, 0.05f, 0.0f, 15.0f);
            Tooltip("Yaw error (deg) inside which the facing servo stays idle."u8);

            ImGui.DragFloat("Ground Normal Half Life"u8, ref tuning.GroundNormalHalfLife, 0.005f, 0.01f, 2.0f);
            Tooltip("Half-life (s) of the filtered ground normal the upright servo stands square to. Smooths pose over bumpy terrain."u8);

            ImGui.DragFloat("Max Ground Lean (deg)"u8, ref tuning.MaxGroundLeanDeg, 0.5f, 0.0f, 90.0f);
            Tooltip("Steepest slope (deg) the kitten stands square to. On steeper ground it leans only this far from gravity-plumb."u8);
        }

        if (ImGui.CollapsingHeader("Jump"u8, ImGuiTreeNodeFlags.DefaultOpen))
        {
            ImGui.DragFloat("Jump Delta V"u8, ref tuning.JumpDeltaV, 0.05f, 0.0f, 10.0f);
            Tooltip("Upward velocity change (m/s) applied by a jump."u8);
        }

        if (ImGui.CollapsingHeader("Transitions"u8, ImGuiTreeNodeFlags.DefaultOpen))
        {
            ImGui.DragFloat("Tumble Speed Gate"u8, ref tuning.TumbleSpeedGate, 0.1f, 0.0f, 30.0f);
            Tooltip("Tangential speed (m/s) at which ground contact knocks the kitten into Tumbling instead of landing."u8);

            // Tip Over and Feet Down share a 0 to 180 degree range, and the widgets do not keep
            // them ordered. Keeping Feet Down below Tip Over for the hysteresis is left to whoever
            // drags them.
            ImGui.DragFloat("Tip Over Tilt (deg)"u8, ref tuning.TipOverTiltDeg, 0.5f, 0.0f, 180.0f);
            Tooltip("Body tilt from gravity-up beyond which a grounded kitten counts as knocked over and drops into Tumbling."u8);

            ImGui.DragFloat("Feet Down Tilt (deg)"u8, ref tuning.FeetDownTiltDeg, 0.5f, 0.0f, 180.0f);
            Tooltip("Body tilt from gravity-up the kitten must be within before any mode may hand over to Grounded (hysteresis pair with Tip Over Tilt)."u8);

            ImGui.DragFloat("Settle Speed Threshold"u8, ref tuning.SettleSpeedThreshold, 0.01f, 0.0f, 5.0f);
            Tooltip("Speed (m/s) a tumbling kitten must stay under, in ground contact, for the settle timer to run."u8);

            // The range is only 0 to 0.4 s. At 0.01 per pixel, a 40-pixel drag covers all of it.
            ImGui.DragFloat("Settle Time"u8, ref tuning.SettleTime, 0.01f, 0.0f, 0.4f);
            Tooltip("Time (s) the settle condition must hold before Tumbling hands over to Rightening."u8);

            ImGui.DragFloat("Coyote Time"u8, ref tuning.CoyoteTime, 0.005f, 0.0f, 1.0f);
            Tooltip("Grace (s) after losing ground contact during which the kitten still counts as grounded."u8);

            ImGui.DragFloat("Liftoff Grace Time"u8, ref tuning.LiftoffGraceTime, 0.005f, 0.0f, 1.0f);
            Tooltip("Time (s) after a jump during which lingering ground contact is ignored, so liftoff isn't cancelled by the contact that launched it."u8);

            ImGui.DragFloat("Tumble Airborne Exit Time"u8, ref tuning.TumbleAirborneExitTime, 0.01f, 0.0f, 3.0f);
            Tooltip("Contact-free time (s) after which Tumbling hands over to Airborne."u8);
        }

        if (ImGui.CollapsingHeader("Mmu"u8, ImGuiTreeNodeFlags.DefaultOpen))
        {
            ImGui.DragFloat("Mmu Facing Rate Limit"u8, ref tuning.MmuFacingRateLimit, 0.01f, 0.0f, 10.0f);
            Tooltip("Max slew rate (rad/s) of the MMU auto-attitude toward the camera orientation in View mode."u8);
        }

        if (ImGui.CollapsingHeader("Ladder"u8, ImGuiTreeNodeFlags.DefaultOpen))
        {
            ImGui.DragFloat("Ladder Climb Speed"u8, ref tuning.LadderClimbSpeed, 0.01f, 0.0f, 5.0f);
            Tooltip("Speed (m/s) the kitten moves along the rail while W/S is held."u8);

            // The 0.1 m floor keeps the grab prompt reachable whatever the drag does.
            ImGui.DragFloat("Grab Reach Radius"u8, ref tuning.GrabReachRadius, 0.01f, 0.1f, 5.0f);
            Tooltip("Max distance (m) to a grab node for the [F] Grab prompt, and for handoffs past a rail's ends."u8);

            ImGui.DragFloat("Grab Facing Bias"u8, ref tuning.GrabFacingBias, 0.01f, 0.0f, 5.0f);
            Tooltip("How strongly grab selection prefers nodes in front of the kitten. 0 = pure nearest; higher = a node ahead beats a nearer one behind."u8);

            ImGui.DragFloat("Ladder Standoff"u8, ref tuning.LadderStandoff, 0.005f, 0.0f, 1.0f);
            Tooltip("Distance (m) the physics body is held off the rail. Keep large enough that a releasing kitten is clear of the host's colliders."u8);

            // This is separate from Ladder Standoff above with the same range. The difference
            // between the two is the inward shift applied to the mesh.
            ImGui.DragFloat("Ladder Visual Standoff"u8, ref tuning.LadderVisualStandoff, 0.005f, 0.0f, 1.0f);
            Tooltip("Distance (m) the rendered kitten appears off the rail; the mesh is shifted in from the physics standoff to this. Match the climb clip's paw reach."u8);

            // Both correction caps have a floor of 0.5, so a drag cannot switch correction off by
            // reaching zero.
            ImGui.DragFloat("Ladder Max Correction Speed"u8, ref tuning.LadderMaxCorrectionSpeed, 0.1f, 0.5f, 20.0f);
            Tooltip("Cap (m/s) on the velocity spent closing position error to the anchor. Governs how fast a fresh grab pulls in."u8);

            ImGui.DragFloat("Ladder Max Correction Rate"u8, ref tuning.LadderMaxCorrectionRate, 0.1f, 0.5f, 50.0f);
            Tooltip("Cap (rad/s) on the angular rate spent closing orientation error to the anchor. High values can collapse the adaptive physics timestep."u8);

            ImGui.DragFloat("Ladder Transition Time"u8, ref tuning.LadderTransitionTime, 0.005f, 0.0f, 1.0f);
            Tooltip("Duration (s) of the ease when handing off between ladder parts. Only applies across handoffs - normal climbing tracks the rail exactly. 0 = instant snap."u8);

            ImGui.DragFloat("Ladder Park Time"u8, ref tuning.LadderParkTime, 0.01f, 0.0f, 5.0f);
            Tooltip("Input-free time (s) before a kitten on an on-rails host parks: body sleeps on rails, pose frozen relative to the host."u8);
        }

        if (ImGui.CollapsingHeader("Animation"u8, ImGuiTreeNodeFlags.DefaultOpen))
        {
            // The nominal speeds are divisors in the playback-rate ratio, and the 0.1 floor keeps
            // the ratio finite. For example, 1.2 m/s actual on a 0.8 m/s nominal gives 1.5x before
            // the Playback Rate Min/Max clamp.
            ImGui.DragFloat("Walk Clip Nominal Speed"u8, ref tuning.WalkClipNominalSpeed, 0.05f, 0.1f, 10.0f);
            Tooltip("Ground speed (m/s) the walk clip was authored at; playback rate scales by actual speed / nominal."u8);

            ImGui.DragFloat("Run Clip Nominal Speed"u8, ref tuning.RunClipNominalSpeed, 0.05f, 0.1f, 15.0f);
            Tooltip("Ground speed (m/s) the run clip was authored at; playback rate scales by actual speed / nominal."u8);

            ImGui.DragFloat("Ladder Nominal Speed"u8, ref tuning.LadderNominalSpeed, 0.05f, 0.1f, 10.0f);
            Tooltip("Climb speed (m/s) the ladder clip was authored at; playback rate = Ladder Climb Speed / this."u8);

            ImGui.DragFloat("Tumble Nominal Speed"u8, ref tuning.TumbleNominalSpeed, 0.05f, 0.1f, 10.0f);
            Tooltip("Playback rate multiplier for the tumble/flail clip, in Tumbling and in the post-jump airborne flail. 1 = authored speed. Unlike the walk/run/ladder entries above this is a flat rate, not a speed the clip was authored at."u8);

            ImGui.DragFloat("Moonwalk Walk Nominal Speed"u8, ref tuning.MoonwalkWalkNominalSpeed, 0.05f, 0.1f, 10.0f);
            Tooltip("Nominal speed (m/s) the walk-gait nominal lerps toward as the moonwalk weight rises."u8);

            ImGui.DragFloat("Moonwalk Run Nominal Speed"u8, ref tuning.MoonwalkRunNominalSpeed, 0.05f, 0.1f, 15.0f);
            Tooltip("Nominal speed (m/s) the run-gait nominal lerps toward as the moonwalk weight rises."u8);

            ImGui.DragFloat("Moonwalk Start Gravity"u8, ref tuning.MoonwalkStartGravity, 0.05f, 0.0f, 20.0f);
            Tooltip("Gravity (m/s^2) at or above which the moonwalk blend weight is zero."u8);

            ImGui.DragFloat("Moonwalk Full Gravity"u8, ref tuning.MoonwalkFullGravity, 0.05f, 0.0f, 10.0f);
            Tooltip("Gravity (m/s^2) at or below which the ground gait is pure moonwalk."u8);

            ImGui.DragFloat("Moonwalk Playback Scale"u8, ref tuning.MoonwalkPlaybackScale, 0.01f, 0.2f, 1.5f);
            Tooltip("Playback-rate multiplier at full moonwalk weight; lerps from 1 as gravity falls. Below 1 = slower, floatier strides for the same ground speed."u8);

            // This is one of only two signed ranges in the window, the other being Swim Eye Pitch
            // Factor.
            ImGui.DragFloat("Ladder Eye Pitch"u8, ref tuning.LadderEyePitchDeg, 0.5f, -90.0f, 90.0f);
            Tooltip("Degrees to pitch the eye look-at up in the ladder pose, compensating the clip's head-back tilt."u8);

            ImGui.DragFloat("Anim Blend Time"u8, ref tuning.AnimBlendTime, 0.005f, 0.0f, 1.0f);
            Tooltip("Cross-fade time (s) when switching locomotion clips."u8);

            // Min and Max have overlapping ranges, 0.1–2 and 0.1–3, and the widgets can cross
            // them. Keeping Min at or below Max is up to the user.
            ImGui.DragFloat("Playback Rate Min"u8, ref tuning.PlaybackRateMin, 0.01f, 0.1f, 2.0f);
            Tooltip("Lower clamp on the walk/run playback rate scaling."u8);

            ImGui.DragFloat("Playback Rate Max"u8, ref tuning.PlaybackRateMax, 0.01f, 0.1f, 3.0f);
            Tooltip("Upper clamp on the walk/run playback rate scaling."u8);

            ImGui.DragFloat("Jump Land Duration"u8, ref tuning.JumpLandDuration, 0.01f, 0.0f, 3.0f);
            Tooltip("Seconds of the jump extro (landing recovery) clip to play before handing back to the idle/walk clip. The authored clip is 1.46s but stops moving at 0.42s, so the tail is a static hold. 0 = play the clip in full."u8);

            ImGui.DragFloat("Jump Land Bounce Ignore"u8, ref tuning.JumpLandBounceIgnoreTime, 0.01f, 0.0f, 2.0f);
            Tooltip("How long (s) the kitten must stay airborne after touchdown before the landing recovery gives way to the flail again. Bounces shorter than this are ignored so the recovery plays once, continuously, instead of restarting."u8);
        }

        if (ImGui.CollapsingHeader("Seated (IVA)"u8, ImGuiTreeNodeFlags.DefaultOpen))
        {
            // DragFloat3 edits X, Y and Z in one row. Each component is clamped to ±1 m separately
            // at 0.005 m per pixel.
            ImGui.DragFloat3("Seated Offset"u8, ref tuning.SeatedOffset, 0.005f, -1.0f, 1.0f);
            Tooltip("Nudges a seat occupant relative to its IVASeat, in seat axes: X forward (the way the kitten faces), Y right, Z up. Metres, and not scaled by the seated model scale, so it moves 1:1. The crew portrait face-cam tracks it."u8);
        }

        if (ImGui.CollapsingHeader("Swimming"u8, ImGuiTreeNodeFlags.DefaultOpen))
        {
            ImGui.DragFloat("Swim Enter Support Ratio"u8, ref tuning.SwimEnterSupportRatio, 0.005f, 0.0f, 2.0f);
            Tooltip("Buoyancy/weight ratio at or above which a contact-free kitten enters Swimming. Same rule for ocean and dense gas."u8);

            ImGui.DragFloat("Swim Exit Support Ratio"u8, ref tuning.SwimExitSupportRatio, 0.005f, 0.0f, 2.0f);
            Tooltip("Buoyancy/weight ratio at or below which Swimming exits to Airborne. Keep below the enter ratio - the gap is the hysteresis."u8);

            ImGui.DragFloat("Swim Acceleration"u8, ref tuning.SwimAcceleration, 0.05f, 0.0f, 100.0f);
            Tooltip("Max swim thrust acceleration (m/s^2) toward the commanded direction."u8);

            ImGui.DragFloat("Swim Speed"u8, ref tuning.SwimSpeed, 0.05f, 0.0f, 15.0f);
            Tooltip("Target speed (m/s) the swim velocity servo drives toward while input is held."u8);

            ImGui.DragFloat("Swim Fast Speed"u8, ref tuning.SwimFastSpeed, 0.05f, 0.0f, 15.0f);
            Tooltip("Target swim speed (m/s) while Sprint (Shift) is held - the run analog."u8);

            ImGui.DragFloat("Swim Vertical Damping"u8, ref tuning.SwimVerticalDamping, 0.05f, 0.0f, 10.0f);
            Tooltip("Damping rate (1/s) on vertical velocity while swimming; settles surface bobbing. 0 = free bob."u8);

            ImGui.DragFloat("Swim Angular Budget Factor"u8, ref tuning.SwimAngularBudgetFactor, 0.01f, 0.0f, 5.0f);
            Tooltip("Scales the swim attitude servo's authority relative to the gravity-scaled grounded cap. 0 disables swim righting/tilt."u8);

            // Low Speed/Low Deg and High Speed/High Deg form two knee points on a speed-to-tilt
            // curve. The telemetry shows the resolved target while swimming.
            ImGui.DragFloat("Swim Tilt Low Speed"u8, ref tuning.SwimTiltLowSpeed, 0.05f, 0.1f, 10.0f);
            Tooltip("Swim speed (m/s) at which the body tilt reaches Swim Tilt Low (deg)."u8);

            ImGui.DragFloat("Swim Tilt Low (deg)"u8, ref tuning.SwimTiltLowDeg, 0.5f, 0.0f, 90.0f);
            Tooltip("Tilt from vertical (deg) at the low-speed knee."u8);

            ImGui.DragFloat("Swim Tilt High Speed"u8, ref tuning.SwimTiltHighSpeed, 0.05f, 0.1f, 15.0f);
            Tooltip("Swim speed (m/s) at which the body tilt reaches Swim Tilt High (deg)."u8);

            ImGui.DragFloat("Swim Tilt High (deg)"u8, ref tuning.SwimTiltHighDeg, 0.5f, 0.0f, 90.0f);
            Tooltip("Tilt from vertical (deg) at the high-speed knee; also the clamp above it."u8);

            ImGui.DragFloat("Swim Tilt Half Life"u8, ref tuning.SwimTiltHalfLife, 0.005f, 0.01f, 2.0f);
            Tooltip("Half-life (s) smoothing the tilt target as speed and direction change."u8);

            ImGui.DragFloat("Swim Upright Half Life"u8, ref tuning.SwimUprightHalfLife, 0.005f, 0.01f, 1.0f);
            Tooltip("Half-life (s) for the attitude servo rotating the body onto the swim tilt - the swim-only replacement for Upright Half Life, so grounded righting is unaffected. Lower = snaps forward faster. If it stops responding, the rate clamp is binding: raise Swim Angular Budget Factor."u8);

            ImGui.DragFloat("Swim Eye Pitch Factor"u8, ref tuning.SwimEyePitchFactor, 0.01f, -2.0f, 2.0f);
            Tooltip("Scales the achieved body tilt into the eye look-cone pitch offset while swimming, so the gaze keeps finding the camera instead of clamping to the whites. 1 = cancel the tilt exactly, 0 = off, negative flips the direction."u8);

            ImGui.DragFloat("Swim Park Time"u8, ref tuning.SwimParkTime, 0.01f, 0.0f, 5.0f);
            Tooltip("Input-free, settled time (s) before an idle swimmer parks: constrained physics drops to the cheap analytic ocean path. Any input un-parks instantly."u8);

            ImGui.DragFloat("Swim Blend Full Speed"u8, ref tuning.SwimBlendFullSpeed, 0.05f, 0.1f, 15.0f);
            Tooltip("Swim speed (m/s) at which the treading-water/swim anim blend is pure swim. 0 m/s is always pure treading."u8);

            ImGui.DragFloat("Swim Blend Half Life"u8, ref tuning.SwimBlendHalfLife, 0.005f, 0.01f, 2.0f);
            Tooltip("Half-life (s) the treading/swim blend weight lerps toward its speed-derived target, so the pair fades instead of snapping. 0.01 = effectively instant."u8);

            // The 0.1 floor keeps this divisor of the swim playback ratio away from zero.
            ImGui.DragFloat("Nominal Swim Anim Speed"u8, ref tuning.NominalSwimAnimSpeed, 0.05f, 0.1f, 10.0f);
            Tooltip("Swim speed (m/s) the swim clip was authored at. The blended pair's playback rate = actual speed / nominal, clamped to never drop below 1x so the treading stride keeps its authored cadence."u8);
        }

        // Drawn last, so the thresholds it compares against already include this frame's drags.
        DrawTelemetry();
    }

    /// <summary>
    /// Shows text only while the item just submitted is hovered. Taking a UTF-8 byte span lets the
    /// u8 literals above pass straight through with no string conversion.
    /// </summary>
    private static void Tooltip(ReadOnlySpan<byte> text)
    {
        if (ImGuiDorderenEx.IsItemHovered())
        {
            ImGui.SetTooltip(text);
        }
    }

    private static readonly float2 DefaultWindowSize = new(460.0f, 760.0f);
    /// <summary>
    /// Opaque light red in RGBA. It is pushed only around lines whose hazard condition holds.
    /// </summary>
    private static readonly float4 WARNING_COLOR = new(1.0f, 0.3f, 0.3f, 1.0f);

    /// <summary>
    /// Builds each readout line in one reused stack buffer and draws it with ImGui.Text. Values
    /// marked as hazards are tinted by pushing and popping a text colour.
    /// </summary>
    private void DrawTelemetry()
    {
        ImGui.Separator();
        ImGui.TextDisabled("Telemetry (one frame lagged)"u8);

        // The type test both filters and binds. A null controlled vehicle or any non-KittenEva
        // type gets the notice and no readout.
        if (Program.ControlledVehicle is not KittenEva kitten)
        {
            ImGui.TextWrapped("No kitten currently controlled - showing tunables only."u8);
            return;
        }

        var state = kitten.LocomotionState;
        var tuning = KittenLocomotionTuning.Current;
        // Time spent in the current mode. For example, elapsed 125.4 s with ModeStartTime 120.0 s
        // prints "5.40s".
        var modeAge = Universe.GetElapsedSeconds() - state.ModeStartTime;
        var surfaceSpeed = (float)kitten.GetSurfaceSpeed();
        var hasTerrainContact = kitten.Situation.HasTerrainContact();
        // Requires contact and speed together. With a gate of 6, a grounded 6.0 m/s turns the line
        // red, while 10 m/s in the air does not.
        var inTumbleBandHazard = hasTerrainContact && state.GroundSpeed >= tuning.TumbleSpeedGate;
        var rcsOn = kitten.FlightComputer.RCSMode == FlightComputerRCSMode.Enabled;

        // Stack-allocated so the readout allocates no heap memory per frame. Each line calls Clear
        // first and reuses the same 256 chars, and the longest line built here stays well under
        // that.
        Span<char> chars = stackalloc char[256];
        var str = new SpanBuilder(chars);

        str.Clear();
        str.Append("Mode: ");
        str.Append(ModeLabel(state.Mode));
        str.Append(" (");
        str.Append(modeAge, "F2");
        str.Append("s)");
        ImGui.Text(str);

        // The ladder tier line appears only in Ladder mode. LadderParked is read as-is.
        if (state.Mode == LocomotionMode.Ladder)
        {
            str.Clear();
            str.Append("Ladder Tier: ");
            str.Append(state.LadderParked ? "Parked (on rails, asleep)" : "Active (follow running)");
            ImGui.Text(str);
        }

        str.Clear();
        str.Append("Ground Speed (tangential): ");
        str.Append(state.GroundSpeed, "F2");
        str.Append(" m/s (Tumble Gate ");
        str.Append(tuning.TumbleSpeedGate, "F2");
        str.Append(" m/s)");
        // Push and pop check the same bool, so the style stack stays balanced. Changing one
        // condition without the other would leave a colour pushed.
        if (inTumbleBandHazard)
        {
            ImGui.PushStyleColor(ImGuiCol.Text, WARNING_COLOR);
        }

        ImGui.Text(str);

        if (inTumbleBandHazard)
        {
            ImGui.PopStyleColor(1);
        }

        str.Clear();
        str.Append("Surface Speed: ");
        str.Append(surfaceSpeed, "F2");
        str.Append(" m/s");
        ImGui.Text(str);

        str.Clear();
        str.Append("Terrain Contact: ");
        str.Append(hasTerrainContact ? "Yes" : "No");
        ImGui.Text(str);

        // Converts the alignment cosine to degrees. The clamp keeps acos out of NaN if rounding
        // pushes the value past ±1. Alignment 0.5 gives 60°, and -1 gives 180°.
        var tiltDeg = float.Acos(float.Clamp(state.UprightAlignment, -1.0f, 1.0f)) * (180.0f / float.Pi);
        // Strictly greater, so a tilt exactly at the Tip Over value is not tinted.
        var inTipOverHazard = tiltDeg > tuning.TipOverTiltDeg;
        str.Clear();
        str.Append("Tilt: ");
        str.Append(tiltDeg, "F1");
        str.Append(" deg (Tip Over ");
        str.Append(tuning.TipOverTiltDeg, "F0");
        str.Append(" / Feet Down ");
        str.Append(tuning.FeetDownTiltDeg, "F0");
        str.Append(")");
        if (inTipOverHazard)
        {
            ImGui.PushStyleColor(ImGuiCol.Text, WARNING_COLOR);
        }

        ImGui.Text(str);

        if (inTipOverHazard)
        {
            ImGui.PopStyleColor(1);
        }

        // Negative (nose-up) alignment contributes nothing. With factor 3 and alignment 0.5 the
        // multiplier is 1 + 2 × 0.5 = 2, so a base friction of 0.4 reads as 0.8.
        var faceDownNormalized = float.Max(0.0f, state.FaceDownAlignment);
        var effectiveTumbleFriction = 1.0f + (tuning.TumbleFaceDownFrictionFactor - 1.0f) * faceDownNormalized;
        str.Clear();
        str.Append("Nose-Down: ");
        str.Append(state.FaceDownAlignment, "F2");
        str.Append(" (tumble friction ");
        // Prints the absolute friction, then the multiplier that produced it.
        str.Append(tuning.TumbleTractionPairFriction * effectiveTumbleFriction, "F2");
        str.Append(" = x");
        str.Append(effectiveTumbleFriction, "F2");
        str.Append(")");
        ImGui.Text(str);

        str.Clear();
        str.Append("RCS: ");
        str.Append(rcsOn ? "On" : "Off");
        ImGui.Text(str);

        str.Clear();
        str.Append("Anim Playback Rate: ");
        str.Append(kitten.AnimPlaybackRate, "F2");
        str.Append("x");
        ImGui.Text(str);

        str.Clear();
        str.Append("Jump Chain: ");
        str.Append(JumpChainStageLabel(kitten.AnimJumpChainStage));
        // A remaining time is appended only for the Intro and Land stages, which run on a
        // countdown. Other stages show the label alone.
        if (kitten.AnimJumpChainStage is JumpChainStage.Intro or JumpChainStage.Land)
        {
            str.Append(" (");
            str.Append(kitten.AnimJumpChainCountdown, "F2");
            str.Append("s left)");
        }

        ImGui.Text(str);

        str.Clear();
        str.Append("Gravity: ");
        str.Append(state.GravityMagnitude, "F2");
        str.Append(" m/s^2 (Moonwalk Weight ");
        // The weight is computed here from the current tuning rather than read back from the
        // kitten. Dragging the moonwalk gravities updates it at once.
        str.Append(KittenLocomotion.ComputeMoonwalkWeight(state.GravityMagnitude, tuning), "F2");
        str.Append(")");
        ImGui.Text(str);

        // Uses at-or-above to match the enter rule, so the line turns red exactly when the ratio
        // qualifies for Swimming.
        var inSwimEnterHazard = state.SupportRatio >= tuning.SwimEnterSupportRatio;
        str.Clear();
        str.Append("Support Ratio: ");
        str.Append(state.SupportRatio, "F2");
        str.Append(" (Swim Enter ");
        str.Append(tuning.SwimEnterSupportRatio, "F2");
        str.Append(" / Exit ");
        str.Append(tuning.SwimExitSupportRatio, "F2");
        str.Append(")");
        if (inSwimEnterHazard)
        {
            ImGui.PushStyleColor(ImGuiCol.Text, WARNING_COLOR);
        }

        ImGui.Text(str);

        if (inSwimEnterHazard)
        {
            ImGui.PopStyleColor(1);
        }

        // Swim-only lines. Tilt and blend targets are resolved from GroundSpeed with the current
        // tuning, the same way the moonwalk weight is above.
        if (state.Mode == LocomotionMode.Swimming)
        {
            var swimTilt = KittenLocomotion.ResolveSwimTiltDeg(state.GroundSpeed, tuning);
            str.Clear();
            str.Append("Swim Tilt Target: ");
            str.Append(swimTilt, "F1");
            str.Append(" deg");
            ImGui.Text(str);

            var swimBlend = KittenLocomotion.ResolveSwimBlend(state.GroundSpeed, tuning);
            str.Clear();
            str.Append("Swim Blend Target: ");
            str.Append(swimBlend, "F2");
            str.Append(" (0 = treading, 1 = swim; the played weight lerps toward this)");
            ImGui.Text(str);

            str.Clear();
            str.Append("Swim Tier: ");
            str.Append(state.SwimParked ? "Parked (analytic ocean path)" : "Active (servo running)");
            ImGui.Text(str);
        }

        ImGui.Spacing();

        // Static footer text that lists what the readout leaves out. It is drawn whenever a kitten
        // is controlled.
        ImGui.TextDisabled("Not shown - unreachable from main thread without new worker plumbing:"u8);
        ImGui.TextDisabled("accumulated contact impulse, up/facing error angle, current anim clip"u8);
    }

    /// <summary>
    /// Maps each mode to a literal span for SpanBuilder. Any value not listed prints "Unknown"
    /// instead of throwing.
    /// </summary>
    private static ReadOnlySpan<char> ModeLabel(LocomotionMode mode) => mode switch
    {
        LocomotionMode.Mmu => "Mmu",
        LocomotionMode.Grounded => "Grounded",
        LocomotionMode.Airborne => "Airborne",
        LocomotionMode.Tumbling => "Tumbling",
        LocomotionMode.Rightening => "Rightening",
        LocomotionMode.Ladder => "Ladder",
        LocomotionMode.Swimming => "Swimming",
        _ => "Unknown",
    };

    /// <summary>
    /// Anything other than Intro, Flail or Land prints "None".
    /// </summary>
    private static ReadOnlySpan<char> JumpChainStageLabel(JumpChainStage stage) => stage switch
    {
        JumpChainStage.Intro => "Intro",
        JumpChainStage.Flail => "Flail",
        JumpChainStage.Land => "Land",
        _ => "None",
    };

    // "R" is the round-trip format spec - guarantees float.Parse(formatted) yields the same bit pattern, so the
    // copied C# initializer compiles back to the same tunable the user dragged the slider to.
    private static string FormatField(float value) => value.ToString("R", CultureInfo.InvariantCulture) + "f";

    /// <summary>
    /// Builds on the float overload, so each component gets round-trip digits and an f suffix. For
    /// example, (0.1, 0, -0.02) becomes "new float3(0.1f, 0f, -0.02f)".
    /// </summary>
    private static string FormatField(float3 value) => $"new float3({FormatField(value.X)}, {FormatField(value.Y)}, {FormatField(value.Z)})";

    /// <summary>
    /// The tuning is taken as an in parameter and read field by field into one source snippet,
    /// which is then placed on the clipboard.
    /// </summary>
    private static void CopyAsCSharp(in KittenLocomotionTuning t)
    {
        // A verbatim interpolated string: {{ and }} produce literal braces, and the line breaks in
        // the snippet come straight from this source. Field order follows the window's sections. A
        // tuning field missing from this list is simply left out of the pasted initializer, so the
        // list has to be kept in step with the type.
        var code =
$@"public static KittenLocomotionTuning Default => new()
{{
    WalkSpeed = {FormatField(t.WalkSpeed)},
    RunSpeed = {FormatField(t.RunSpeed)},
    TractionTimeConstant = {FormatField(t.TractionTimeConstant)},
    TractionFrictionCoeff = {FormatField(t.TractionFrictionCoeff)},
    TractionPairFriction = {FormatField(t.TractionPairFriction)},
    TumbleTractionPairFriction = {FormatField(t.TumbleTractionPairFriction)},
    TumbleFaceDownFrictionFactor = {FormatField(t.TumbleFaceDownFrictionFactor)},
    IdleSpeedThreshold = {FormatField(t.IdleSpeedThreshold)},
    UprightHalfLife = {FormatField(t.UprightHalfLife)},
    FacingHalfLife = {FormatField(t.FacingHalfLife)},
    AngularImpulseBudget = {FormatField(t.AngularImpulseBudget)},
    LandingAssistImpulseFactor = {FormatField(t.LandingAssistImpulseFactor)},
    LandingAssistTime = {FormatField(t.LandingAssistTime)},
    UprightDeadbandDeg = {FormatField(t.UprightDeadbandDeg)},
    FacingDeadbandDeg = {FormatField(t.FacingDeadbandDeg)},
    GroundNormalHalfLife = {FormatField(t.GroundNormalHalfLife)},
    MaxGroundLeanDeg = {FormatField(t.MaxGroundLeanDeg)},
    JumpDeltaV = {FormatField(t.JumpDeltaV)},
    TumbleSpeedGate = {FormatField(t.TumbleSpeedGate)},
    TipOverTiltDeg = {FormatField(t.TipOverTiltDeg)},
    FeetDownTiltDeg = {FormatField(t.FeetDownTiltDeg)},
    SettleSpeedThreshold = {FormatField(t.SettleSpeedThreshold)},
    SettleTime = {FormatField(t.SettleTime)},
    CoyoteTime = {FormatField(t.CoyoteTime)},
    LiftoffGraceTime = {FormatField(t.LiftoffGraceTime)},
    TumbleAirborneExitTime = {FormatField(t.TumbleAirborneExitTime)},
    MmuFacingRateLimit = {FormatField(t.MmuFacingRateLimit)},
    LadderClimbSpeed = {FormatField(t.LadderClimbSpeed)},
    GrabReachRadius = {FormatField(t.GrabReachRadius)},
    GrabFacingBias = {FormatField(t.GrabFacingBias)},
    LadderStandoff = {FormatField(t.LadderStandoff)},
    LadderVisualStandoff = {FormatField(t.LadderVisualStandoff)},
    LadderMaxCorrectionSpeed = {FormatField(t.LadderMaxCorrectionSpeed)},
    LadderMaxCorrectionRate = {FormatField(t.LadderMaxCorrectionRate)},
    LadderTransitionTime = {FormatField(t.LadderTransitionTime)},
    LadderParkTime = {FormatField(t.LadderParkTime)},
    WalkClipNominalSpeed = {FormatField(t.WalkClipNominalSpeed)},
    RunClipNominalSpeed = {FormatField(t.RunClipNominalSpeed)},
    LadderNominalSpeed = {FormatField(t.LadderNominalSpeed)},
    TumbleNominalSpeed = {FormatField(t.TumbleNominalSpeed)},
    MoonwalkWalkNominalSpeed = {FormatField(t.MoonwalkWalkNominalSpeed)},
    MoonwalkRunNominalSpeed = {FormatField(t.MoonwalkRunNominalSpeed)},
    MoonwalkStartGravity = {FormatField(t.MoonwalkStartGravity)},
    MoonwalkFullGravity = {FormatField(t.MoonwalkFullGravity)},
    MoonwalkPlaybackScale = {FormatField(t.MoonwalkPlaybackScale)},
    LadderEyePitchDeg = {FormatField(t.LadderEyePitchDeg)},
    AnimBlendTime = {FormatField(t.AnimBlendTime)},
    PlaybackRateMin = {FormatField(t.PlaybackRateMin)},
    PlaybackRateMax = {FormatField(t.PlaybackRateMax)},
    JumpLandDuration = {FormatField(t.JumpLandDuration)},
    JumpLandBounceIgnoreTime = {FormatField(t.JumpLandBounceIgnoreTime)},
    SwimEnterSupportRatio = {FormatField(t.SwimEnterSupportRatio)},
    SwimExitSupportRatio = {FormatField(t.SwimExitSupportRatio)},
    SwimAcceleration = {FormatField(t.SwimAcceleration)},
    SwimSpeed = {FormatField(t.SwimSpeed)},
    SwimFastSpeed = {FormatField(t.SwimFastSpeed)},
    SwimVerticalDamping = {FormatField(t.SwimVerticalDamping)},
    SwimAngularBudgetFactor = {FormatField(t.SwimAngularBudgetFactor)},
    SwimTiltLowSpeed = {FormatField(t.SwimTiltLowSpeed)},
    SwimTiltLowDeg = {FormatField(t.SwimTiltLowDeg)},
    SwimTiltHighSpeed = {FormatField(t.SwimTiltHighSpeed)},
    SwimTiltHighDeg = {FormatField(t.SwimTiltHighDeg)},
    SwimTiltHalfLife = {FormatField(t.SwimTiltHalfLife)},
    SwimUprightHalfLife = {FormatField(t.SwimUprightHalfLife)},
    SwimEyePitchFactor = {FormatField(t.SwimEyePitchFactor)},
    SwimParkTime = {FormatField(t.SwimParkTime)},
    SwimBlendFullSpeed = {FormatField(t.SwimBlendFullSpeed)},
    SwimBlendHalfLife = {FormatField(t.SwimBlendHalfLife)},
    NominalSwimAnimSpeed = {FormatField(t.NominalSwimAnimSpeed)},
    SeatedOffset = {FormatField(t.SeatedOffset)},
}};";

        // The clipboard is the only output. The snippet is meant to be pasted over the Default
        // property by hand.
        ImGui.SetClipboardText(code);
    }
}
