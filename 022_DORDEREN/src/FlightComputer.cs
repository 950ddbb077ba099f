/*
 * Runs one vehicle's flight computer: each ComputeControl call turns navigation state and pilot
 * inputs into an engine throttle, a burn duration, TVC and RCS commands, and the next time the
 * computer must run again. The call order matters. Engine performance and TVC parameters come
 * first, then the loaded burn's throttle, duration and ignition time, then the attitude target and
 * error, then RCS authority and deadbands, and only then the burn-mode logic and the actuator
 * commands that read all of these. The loaded burn target follows the first executable burn of
 * BurnPlan through AddBurn, RemoveBurn and BurnUpdated. RCS attitude control is a per-axis
 * phase-plane controller built on parabolic switching lines, while TVC gains come from small
 * Riccati solvers; the save, load and copy methods carry the settings but reset or recompute the
 * derived state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;

namespace DORDEREN;

public partial class FlightComputer
{
  /// <summary>
  /// Minimum seconds between two impulses in Pulse thrust mode; ComputeRcsControl fires again only
  /// once nav.Time is more than this past LastThrusterPulseTime.
  /// </summary>
  private const double THRUSTER_PULSE_INTERVAL = 0.15;
  /// <summary>
  /// Caps the wakeup interval while a burn runs. It is also the control period used to design the
  /// TVC gains and settle time, and the authority ratio in UpdateActiveControlSystemSingleAxis.
  /// </summary>
  private const double BURN_WAKEUP_INTERVAL = 0.1;
  /// <summary>
  /// Fraction of MaxGLoad the auto throttle aims for, so a 4 g limit gives a 3.6 g target.
  /// </summary>
  private const float GLOAD_MARGIN = 0.9f;
  /// <summary>
  /// Largest share of the transient budget that TVC settling may take: the settle time is divided
  /// by this, so 0.5 doubles it.
  /// </summary>
  private const float MAX_TRANSIENT_BURN_FRACTION = 0.5f;
  /// <summary>
  /// Number of correction passes SolveGLoadThrottleCap makes against the real throttle-to-thrust
  /// curve after its linear first guess.
  /// </summary>
  private const int GLOAD_THROTTLE_REFINEMENTS = 2;
  /// <summary>
  /// Moment arm below which a gimbal gets no authority on an axis in ComputeGimbalTorqueAuthority.
  /// </summary>
  private const double TVC_MOMENT_ARM_ZERO_THRESHOLD = 1.0e-3;
  /// <summary>
  /// Share of the transient TVC authority assumed for the pointing slew in
  /// SolveMinimumDurationThrottleCap.
  /// </summary>
  private const double TVC_FEEDFORWARD_AUTHORITY_FRACTION = 0.5;
  /// <summary>
  /// Pointing error, 0.1 degree in radians, at which ComputeTvcTrackSettleDuration counts the
  /// transient as settled.
  /// </summary>
  private const double TVC_SETTLE_POINTING_TOLERANCE = 0.1 * Math.PI / 180.0;
  /// <summary>
  /// Authority used by ComputeTvcTrackSettleDuration in place of a zero or negative one, so gains
  /// can still be formed.
  /// </summary>
  private const double TVC_SETTLE_SATURATION_AUTHORITY = 1.0;
  /// <summary>
  /// Margin passed to Universe.AutoWarpTo when ToggleAction warps to the next ignition.
  /// </summary>
  private const double IGNITION_TIME_AUTO_WARP_MARGIN = 3.0;

  /// <summary>
  /// Target for the first executable burn, or null. Whenever it is null, UpdateBurnTarget and
  /// ComputeBurnControl force BurnMode back to Manual, which keeps the Auto branch of
  /// ComputeControl from reading a null burn.
  /// </summary>
  public BurnTarget? Burn;
  public BurnPlan BurnPlan
  {
    get;
    private set;
  }

  public VehicleConfigInfo VehicleConfig
  {
    get;
    private set;
  }

  /// <summary>
  /// Single-precision copy of Ctrl2Asmb, repacked on every read, for the per-axis inertia helpers.
  /// </summary>
  private floatQuat Ctrl2AsmbF
  {
    get => floatQuat.Pack(ref Ctrl2Asmb);
  }

  public FlightComputerBurnMode BurnMode = FlightComputerBurnMode.Manual;
  public FlightComputerAttitudeMode AttitudeMode = FlightComputerAttitudeMode.Manual;
  public VehicleReferenceFrame AttitudeFrame = VehicleReferenceFrame.EclBody;
  public FlightComputerAttitudeTrackTarget AttitudeTrackTarget = FlightComputerAttitudeTrackTarget.None;
  public double3 CustomAttitudeTarget = double3.Zero;

  public FlightComputerManualThrustMode ManualThrustMode = FlightComputerManualThrustMode.Direct;
  /// <summary>
  /// Both start at the Balanced profile's values, but UpdateRcsParams can raise them every cycle.
  /// </summary>
  public float AngleDeadband = FlightComputerAttitudeProfileEx.GetDeadband(FlightComputerAttitudeProfile.Balanced);
  public float RateLimit = FlightComputerAttitudeProfileEx.GetRateLimit(FlightComputerAttitudeProfile.Balanced);
  public FlightComputerRollMode RollMode = FlightComputerRollMode.Decoupled;

  public FlightComputerRCSMode RCSMode = FlightComputerRCSMode.Enabled;

  public AttitudeTarget AttitudeTarget = AttitudeTarget.Zero;

  /// <summary>
  /// Per-axis hysteresis state for ComputeRcsTrackAxis, indexed X, Y, Z. It persists between
  /// cycles, so a correction that has started continues until its exit condition is met.
  /// </summary>
  public DeadbandState[] RateDeadbandStates = [DeadbandState.Inside, DeadbandState.Inside, DeadbandState.Inside];
  /// <summary>
  /// BeginningOfTime lets the next pulse fire at once; Direct mode resets it to that value.
  /// </summary>
  public UniverseTime LastThrusterPulseTime = UniverseTime.BeginningOfTime;
  /// <summary>
  /// Set at the end of ComputeControl whenever an engine or a manual translation fired.
  /// </summary>
  public UniverseTime LastThrustTime = UniverseTime.BeginningOfTime;

  // NOTE: these are cached don't trust updating automatically
  public MassProperties TotalMassPropsBody = MassProperties.Default;
  public MassProperties TotalMassPropsInvBody = MassProperties.Default;
  public float3 CenterOfMassAsmb = float3.Zero;
  public float TotalAcceleration = 0.0f;
  public float AmbientPressure = 0.0f;
  public float MaxGLoad = 0.0f;

  /// <summary>
  /// Control-to-assembly rotation, overwritten from nav.Ctrl2Body at the start of every
  /// ComputeControl.
  /// </summary>
  public doubleQuat Ctrl2Asmb = doubleQuat.Identity;
  /// <summary>
  /// Which actuator (RCS, TVC or none) steers each control axis. The RCS code zeroes or skips every
  /// axis not assigned to RCS.
  /// </summary>
  public PerAxisAttitudeControlSystem ActiveControlSystem = new(AttitudeControlSystem.Rcs);

  public ActiveEnginePerformance ActiveEnginePerformanceMax = ActiveEnginePerformance.Zero;
  /// <summary>
  /// Throttle chosen for the loaded burn by UpdateBurnTarget; 1 when no burn is loaded.
  /// </summary>
  public float PlannedBurnThrottle = 1.0f;

  /// <summary>
  /// TVC steady-state torque authority in the control frame, in CtrlTorqueUnits.
  /// </summary>
  public float3 TvcTorqueAuthority = float3.Zero;

  /// <summary>
  /// Maximum TVC torque authority in the control frame, in CtrlTorqueUnits.
  /// </summary>
  public float3 TvcTorqueAuthorityMax = float3.Zero;

  /// <summary>
  /// RCS steady-state torque authority in the control frame, in CtrlTorqueUnits.
  /// </summary>
  public float3 RcsTorqueAuthority = float3.Zero;
  /// <summary>
  /// AngleTurnaround, RateBit and RateDeadband are per-axis limits rebuilt by UpdateRcsParams.
  /// ErrorAngles and ErrorRates are per-axis errors rebuilt by UpdateAttitudeError. All are in the
  /// control frame.
  /// </summary>
  public float3 AngleTurnaround = float3.Zero;
  public float3 RateBit = float3.Zero;
  public float3 RateDeadband = float3.Zero;
  public float3 ErrorAngles = float3.Zero;
  public float3 ErrorRates = float3.Zero;

  /// <summary>
  /// Longest finite flip time over the three axes, or infinite when no axis has one; ComputeControl
  /// starts the flip twice this long before ignition.
  /// </summary>
  public float ConservativeFlipTime = float.PositiveInfinity; // [s]
  /// <summary>
  /// Smallest finite peak flip rate over the axes; a total rate error above 1.5 times this makes
  /// tracking fall back to pure rate damping.
  /// </summary>
  public float DetumbleRateLimit = float.PositiveInfinity; // [rad/s]

  public FlightComputer()
  {
    BurnPlan = new BurnPlan();
    VehicleConfig = new VehicleConfigInfo();
  }

  /// <summary>
  /// Field initializers run before CopyFrom, so ConservativeFlipTime and DetumbleRateLimit, which
  /// CopyFrom does not assign, start at their infinite defaults.
  /// </summary>
  [SetsRequiredMembers]
  public FlightComputer(FlightComputer existing)
  {
    CopyFrom(existing);
  }

  /// <summary>
  /// Copies settings and cached state from another computer. The deadband states are copied element
  /// by element into this instance's own array, and the control-system assignment is rebuilt from
  /// the source, so per-axis state is not shared. VehicleConfig, a class, ends up as the same
  /// object in both computers.
  /// </summary>
  public void CopyFrom(FlightComputer existing)
  {
    BurnMode = existing.BurnMode;
    AttitudeMode = existing.AttitudeMode;
    AttitudeFrame = existing.AttitudeFrame;
    AttitudeTrackTarget = existing.AttitudeTrackTarget;
    CustomAttitudeTarget = existing.CustomAttitudeTarget;
    ManualThrustMode = existing.ManualThrustMode;
    AngleDeadband = existing.AngleDeadband;
    RateLimit = existing.RateLimit;
    RollMode = existing.RollMode;
    RCSMode = existing.RCSMode;
    AttitudeTarget = existing.AttitudeTarget;
    existing.RateDeadbandStates.CopyTo(RateDeadbandStates);

    Burn = existing.Burn;
    LastThrusterPulseTime = existing.LastThrusterPulseTime;
    LastThrustTime = existing.LastThrustTime;

    BurnPlan = existing.BurnPlan;
    VehicleConfig = existing.VehicleConfig;

    TotalMassPropsBody = existing.TotalMassPropsBody;
    TotalMassPropsInvBody = existing.TotalMassPropsInvBody;
    CenterOfMassAsmb = existing.CenterOfMassAsmb;
    TotalAcceleration = existing.TotalAcceleration;
    AmbientPressure = existing.AmbientPressure;
    MaxGLoad = existing.MaxGLoad;
    ActiveControlSystem = new PerAxisAttitudeControlSystem(in existing.ActiveControlSystem);
    ActiveEnginePerformanceMax = existing.ActiveEnginePerformanceMax;
    PlannedBurnThrottle = existing.PlannedBurnThrottle;
    TvcTorqueAuthority = existing.TvcTorqueAuthority;
    TvcTorqueAuthorityMax = existing.TvcTorqueAuthorityMax;
    RcsTorqueAuthority = existing.RcsTorqueAuthority;
    AngleTurnaround = existing.AngleTurnaround;
    RateBit = existing.RateBit;
    RateDeadband = existing.RateDeadband;
    ErrorAngles = existing.ErrorAngles;
    ErrorRates = existing.ErrorRates;
  }

  /// <summary>
  /// BurnPlan is restored first because rebuilding Burn depends on whether it has an executable
  /// burn. Authority, deadband and error fields are reset here and refilled by the next
  /// ComputeControl. The mass and actuator caches are refreshed from the vehicle at the end.
  /// </summary>
  public void DeserializeSave(
    FlightComputerData data,
    Vehicle vehicle
  )
  {
    BurnPlan.DeserializeSave(data.BurnPlanData, vehicle);
    BurnMode = data.BurnMode;
    // A saved burn target is dropped when the plan has no executable burn, leaving nothing loaded.
    Burn = data.Burn != null && BurnPlan.FindFirstExecutableBurn() != null ? data.Burn.Create() : null;

    AttitudeMode = data.AttitudeMode;
    AttitudeFrame = data.AttitudeFrame;
    AttitudeTrackTarget = data.AttitudeTrackTarget;
    CustomAttitudeTarget = (double3)data.CustomAttitudeTarget;

    ManualThrustMode = data.ManualThrustMode;
    AngleDeadband = data.AngleDeadband;
    RateLimit = data.RateLimit;
    RollMode = data.RollMode;
    RCSMode = data.RCSMode;
    // The target orientation is saved as XYZ radians and rebuilt into a quaternion here.
    AttitudeTarget = new AttitudeTarget
    {
      Target2Cci = QuaternionEx.CreateFromXyzRadians((double3)data.AttitudeTarget2Cci),
      RatesCci = (double3)data.AttitudeTargetRatesCci,
    };
    RateDeadbandStates[0] = data.DeadbandStateX;
    RateDeadbandStates[1] = data.DeadbandStateY;
    RateDeadbandStates[2] = data.DeadbandStateZ;
    LastThrusterPulseTime = (UniverseTime)data.LastThrusterPulseTime;

    // Ideally these will be set when flight controller calls UpdateState before UpdatePhysics.
    TotalAcceleration = data.TotalAcceleration;
    // No axis is assigned an actuator until the next control cycle rebuilds the assignment.
    ActiveControlSystem = new PerAxisAttitudeControlSystem(AttitudeControlSystem.None);
    PlannedBurnThrottle = 1.0f;
    TvcTorqueAuthority = float3.Zero;
    TvcTorqueAuthorityMax = float3.Zero;
    RcsTorqueAuthority = float3.Zero;
    AngleTurnaround = float3.Zero;
    RateBit = float3.Zero;
    RateDeadband = float3.Zero;
    ErrorAngles = float3.Zero;
    ErrorRates = float3.Zero;
    // Both are zero here, not the infinite defaults, until UpdateRcsParams recomputes them.
    ConservativeFlipTime = 0.0f;
    DetumbleRateLimit = 0.0f;

    ReadUpdatedVehicleConfiguration(vehicle);
  }

  /// <summary>
  /// Writes only settings and control state; authorities, deadbands and errors are derived values
  /// that are recomputed after load.
  /// </summary>
  public FlightComputerData SerializeSave()
  {
    return new FlightComputerData
    {
      BurnMode = BurnMode,
      Burn = Burn?.SerializeSave(),

      AttitudeMode = AttitudeMode,
      AttitudeFrame = AttitudeFrame,
      AttitudeTrackTarget = AttitudeTrackTarget,
      CustomAttitudeTarget = new Vector3Reference(CustomAttitudeTarget),
      ManualThrustMode = ManualThrustMode,
      AngleDeadband = AngleDeadband,
      RateLimit = RateLimit,
      RollMode = RollMode,
      RCSMode = RCSMode,

      AttitudeTarget2Cci = new Vector3Reference(QuaternionEx.ToXyzRadians(AttitudeTarget.Target2Cci)), // Leave for compatibility
      AttitudeTargetRatesCci = new Vector3Reference(AttitudeTarget.RatesCci), // Leave for compatibility

      LastThrusterPulseTime = new UniverseTimeReference(LastThrusterPulseTime),
      DeadbandStateX = RateDeadbandStates[0],
      DeadbandStateY = RateDeadbandStates[1],
      DeadbandStateZ = RateDeadbandStates[2],

      TotalAcceleration = TotalAcceleration,

      BurnPlanData = BurnPlan.SerializeSave(),
    };
  }

  /// <summary>
  /// Rebuilds the cached mass properties and actuator lists from the vehicle. A new
  /// VehicleConfigInfo is created on each call, so a computer that shares the old one through
  /// CopyFrom keeps the old lists.
  /// </summary>
  public void ReadUpdatedVehicleConfiguration(Vehicle readOnlyVehicle)
  {
    VehicleConfig = new VehicleConfigInfo();

    TotalMassPropsBody = readOnlyVehicle.TotalMassPropsAsmb.Props;
    TotalMassPropsInvBody = readOnlyVehicle.TotalMassPropsInvAsmb.Props;

    CenterOfMassAsmb = readOnlyVehicle.TotalMassPropsAsmb.Offset;

    // Every gimbal is listed whether or not its engine is active; thrusters are filtered to the
    // active ones below.
    VehicleConfig.Gimbals.AddRange(readOnlyVehicle.Parts.Modules.Get<GimbalController>());

    foreach (var controller in readOnlyVehicle.Parts.Modules.Get<ThrusterController>())
    {
      if (!controller.IsActive)
      {
        continue;
      }
      
      VehicleConfig.Thrusters.Add(controller);
    }
  }

  /// <summary>
  /// Switches to rate hold at zero commanded rate relative to attitudeFrame: no track target, no
  /// custom rates and an identity orientation target.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void SetNullRot(VehicleReferenceFrame attitudeFrame)
  {
    AttitudeTrackTarget = FlightComputerAttitudeTrackTarget.None;
    AttitudeFrame = attitudeFrame;
    CustomAttitudeTarget = double3.Zero;
    AttitudeTarget = AttitudeTarget.Zero;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void SetInertialNullRot()
    => SetNullRot(VehicleReferenceFrame.EclBody);

  /// <summary>
  /// Rejects parent departure burns and returns false, as it does when no target can be built from
  /// the burn. Otherwise it loads the burn and forces Manual burn mode, so a newly loaded burn
  /// never starts in Auto.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private bool LoadBurn(
    Burn burn
  )
  {
    if (burn.ParentDepartureBurn)
    {
      return false;
    }
    BurnMode = FlightComputerBurnMode.Manual;
    Burn = BurnTarget.CreateFromBurn(burn);
    if (Burn != null)
    {
      return true;
    }
    else
    {
      return false;
    }
  }

  /// <summary>
  /// Refreshes the loaded target in place, or loads the burn when nothing is loaded. Parent
  /// departure burns are ignored.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void UpdateBurn(
    Burn burn
  )
  {
    if (burn.ParentDepartureBurn)
    {
      return;
    }
    if (Burn == null)
    {
      LoadBurn(burn);
      return;
    }
    Burn.UpdateFromBurn(burn);
  }

  /// <summary>
  /// Stops an auto-warp aimed at this burn's ignition before clearing Burn, because that check
  /// reads Burn.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void UnloadBurn()
  {
    if (Universe.AutoWarpTime == Burn?.IgnitionTime)
    {
      Universe.AutoWarpStop(true);
    }
    BurnMode = FlightComputerBurnMode.Manual;
    Burn = null;
  }

  public void ComputeControl(
    in FlightComputerNavigation nav,
    in ManualControlInputs inputs,
    ref FlightComputerOutput outputs
  )
  {
    // Outputs are cleared first, so any field not set during this call keeps its cleared value.
    outputs.Clear();
    Ctrl2Asmb = nav.Ctrl2Body;

    // Engine performance and TVC parameters come first because the burn throttle solver and the
    // duration estimate below read them.
    UpdateActiveEnginePerformance(in outputs);
    UpdateTvcParams(in outputs);

    UpdateBurnTarget(in inputs, in outputs);
    UpdateAttitudeTarget(in nav);
    UpdateAttitudeError(in inputs, GetCtrl2Cci(in nav), GetCtrlRates(in nav));

    // RCS parameters are built after the attitude target because the rate deadband includes the
    // commanded rate magnitude.
    UpdateRcsParams(in outputs);

    // Starts at "never"; each later step can only lower the wakeup time through Math.Min.
    outputs.NextWakeupDeltaTime = double.PositiveInfinity;

    switch (BurnMode)
    {
      case FlightComputerBurnMode.Auto:
        // Both flags read RateDeadband, which is infinite on an axis whose smallest RCS impulse is
        // nearly zero; ignition then does not wait for pitch and yaw alignment.
        var hasUnlimitedYawAuthority = float.IsFinite(RateDeadband.Y) && float.IsFinite(RateDeadband.Z);
        var isYAligned = ActiveControlSystem.Y == AttitudeControlSystem.Tvc || Math.Abs(ErrorAngles.Y) <= AngleDeadband;
        var isZAligned = ActiveControlSystem.Z == AttitudeControlSystem.Tvc || Math.Abs(ErrorAngles.Z) <= AngleDeadband;
        // Ignition may proceed if pitch or yaw lacks a finite deadband, or if both axes are
        // aligned, either because TVC steers them or because their angle error is within
        // AngleDeadband.
        var isAttitudeDescent = !hasUnlimitedYawAuthority || (isYAligned && isZAligned);
        // Burn cannot be null here, because UpdateBurnTarget set BurnMode to Manual earlier in
        // this call if it was.
        var timeUntilIgnition = (Burn.IgnitionTime - nav.Time).Seconds();
        if (timeUntilIgnition > 0.0 || !isAttitudeDescent)
        {
          // Avoid random noise engine ignition
          outputs.EngineBurnDuration = 0.0;
          outputs.EngineThrottle = PlannedBurnThrottle;
          outputs.NextWakeupDeltaTime = Math.Min(outputs.NextWakeupDeltaTime, timeUntilIgnition);
        }
        else
        {
          // Latches the throttle at first ignition. SolveBurnThrottle then uses this value as its
          // duration cap, so the minimum-duration solve no longer moves it during the burn.
          Burn.Throttle ??= PlannedBurnThrottle;
          var burnDuration = ComputeBurnControl(out outputs.EngineThrottle);
          outputs.EngineBurnDuration = burnDuration;
          // Wakes within BURN_WAKEUP_INTERVAL or when the burn is due to end, whichever comes
          // first.
          var nextWakeupInterval = Math.Min(BURN_WAKEUP_INTERVAL, burnDuration);
          outputs.NextWakeupDeltaTime = Math.Min(outputs.NextWakeupDeltaTime, nextWakeupInterval);
        }

        // flip and burn
        var flipAndBurnTimeUntilIgnition = timeUntilIgnition;
        if (float.IsFinite(ConservativeFlipTime))
        {
          flipAndBurnTimeUntilIgnition -= 2.0f * ConservativeFlipTime;
        }
        if (flipAndBurnTimeUntilIgnition < 0.0)
        {
          AttitudeTrackTarget = FlightComputerAttitudeTrackTarget.PositiveDv;
          AttitudeMode = FlightComputerAttitudeMode.Auto;
        }
        else
        {
          outputs.NextWakeupDeltaTime = Math.Min(outputs.NextWakeupDeltaTime, flipAndBurnTimeUntilIgnition);
        }
        break;
      case FlightComputerBurnMode.Manual:
      default:
        outputs.EngineBurnDuration = inputs.EngineOn ? double.PositiveInfinity : 0.0;
        outputs.EngineThrottle = inputs.EngineThrottle;
        break;
    }

    // Reports whether any engine was commanded and whether ignition was denied.
    var engineCommanded = CommandEngineThrottles(nav.Time, ref outputs, out var ignitionDenied);
    if (Burn != null)
    {
      // A denial with no engine firing, seen on two consecutive cycles while in Auto, drops the
      // burn to Manual. A single denied cycle only records the flag.
      var denyTimedAuto = ignitionDenied && !engineCommanded;
      var denyIgnitionInAuto = denyTimedAuto && Burn.LastIgnitionDenied && BurnMode == FlightComputerBurnMode.Auto;
      if (denyIgnitionInAuto)
      {
        BurnMode = FlightComputerBurnMode.Manual;
      }
      Burn.LastIgnitionDenied = denyTimedAuto;
    }

    // The actuator assignment is refreshed from this cycle's outputs before the TVC and RCS
    // commands read it.
    UpdateActiveControlSystems(in outputs);
    ComputeTvcControl(in nav, in inputs, ref outputs);
    ComputeRcsControl(in nav, in inputs, ref outputs);

    if (engineCommanded || outputs.ManualTranslationFired)
      LastThrustTime = nav.Time;
  }

  /// <summary>
  /// Picks the steering actuator for one axis. Example: RCS authority 2.0 and TVC 0.3 gives 0.3
  /// &gt;= 0.1 * 2.0, so TVC wins; with TVC 0.1 RCS keeps the axis.
  /// </summary>
  private static void UpdateActiveControlSystemSingleAxis(float rcsAuthority, float tvcAuthority, FlightComputerRCSMode rcsMode, out AttitudeControlSystem attitudeControlSystem)
  {
    // Use TVC when it is the intended axis control actuator, or it is the fastest axis control actuator
    if (tvcAuthority > 0 && tvcAuthority >= BURN_WAKEUP_INTERVAL * rcsAuthority)
    {
      attitudeControlSystem = AttitudeControlSystem.Tvc;
    }
    // Use RCS when it has authority on this axis
    else if (rcsAuthority > 0)
    {
      attitudeControlSystem = AttitudeControlSystem.Rcs;
    }
    // No active controls on this axis
    else
    {
      attitudeControlSystem = AttitudeControlSystem.None;
    }
  }

  private void SetActiveControlSystemAllAxes(AttitudeControlSystem mode)
  {
    ActiveControlSystem.X = mode;
    ActiveControlSystem.Y = mode;
    ActiveControlSystem.Z = mode;
  }

  private bool HasActiveControlSystemAnyAxis(AttitudeControlSystem mode)
  {
    return ActiveControlSystem.X == mode || ActiveControlSystem.Y == mode || ActiveControlSystem.Z == mode;
  }

  private void ComputeRcsControl(
    in FlightComputerNavigation nav,
    in ManualControlInputs inputs,
    ref FlightComputerOutput outputs
  )
  {
    // Opposing key pairs are cancelled first. With RCS not Enabled, every key is ignored.
    var thrusterCommandFlags = inputs.ThrusterCommandFlags.WithCanceledOpposingCommands();
    if (RCSMode != FlightComputerRCSMode.Enabled)
    {
      thrusterCommandFlags = ThrusterMapFlags.None;
    }

    float3 rotationalImpulseCmd;
    float3 linearImpulseCmd;
    switch (ManualThrustMode)
    {
      case FlightComputerManualThrustMode.Pulse:
        if (nav.Time > LastThrusterPulseTime + THRUSTER_PULSE_INTERVAL)
        {
          // In pulse mode the flags become a one-off angular and linear impulse, and are cleared below so
          // they do not also fire directly. The pulse timer restarts only when something was
          // actually commanded.
          ComputeRcsPulseControl(thrusterCommandFlags, out rotationalImpulseCmd, out linearImpulseCmd, in outputs);
          if (!rotationalImpulseCmd.IsExactlyZero() || !linearImpulseCmd.IsExactlyZero())
          {
            LastThrusterPulseTime = nav.Time;
          }
        }
        else
        {
          rotationalImpulseCmd = float3.Zero;
          linearImpulseCmd = float3.Zero;
        }
        thrusterCommandFlags = ThrusterMapFlags.None;
        break;
      // Direct mode leaves the flags to fire thrusters while keys are held. It also resets the
      // pulse timer, so switching to Pulse fires on the first cycle.
      case FlightComputerManualThrustMode.Direct:
      default:
        rotationalImpulseCmd = float3.Zero;
        linearImpulseCmd = float3.Zero;
        LastThrusterPulseTime = UniverseTime.BeginningOfTime;
        break;
    }

    float wakeupDeltaTime;
    // In Auto attitude, the computed rotational impulse replaces any pulse rotation and the
    // rotation keys are dropped, leaving translation keys and linear pulses in place. Held
    // rotation keys have already reached the controller through UpdateAttitudeError.
    if (HasActiveControlSystemAnyAxis(AttitudeControlSystem.Rcs))
    {
      switch (AttitudeMode)
      {
        case FlightComputerAttitudeMode.Auto:
          double feedbackSolverWakeupInterval;
          if (AttitudeTrackTarget == FlightComputerAttitudeTrackTarget.None)
          {
            feedbackSolverWakeupInterval = ComputeRcsRateControl(out rotationalImpulseCmd);
            thrusterCommandFlags = thrusterCommandFlags.WithNoRotation();
          }
          else
          {
            feedbackSolverWakeupInterval = ComputeRcsTrackControl(out rotationalImpulseCmd);
            thrusterCommandFlags = thrusterCommandFlags.WithNoRotation();
          }
          outputs.NextWakeupDeltaTime = Math.Min(outputs.NextWakeupDeltaTime, feedbackSolverWakeupInterval);
          break;
        case FlightComputerAttitudeMode.Manual:
          break;
      }
    }

    // Axes not assigned to RCS get neither an impulse nor a key command, so RCS here never steers
    // an axis that TVC or nothing owns.
    if (ActiveControlSystem.X != AttitudeControlSystem.Rcs)
    {
      rotationalImpulseCmd.X = 0.0f;
      thrusterCommandFlags = thrusterCommandFlags.WithNoRoll();
    }
    if (ActiveControlSystem.Y != AttitudeControlSystem.Rcs)
    {
      rotationalImpulseCmd.Y = 0.0f;
      thrusterCommandFlags = thrusterCommandFlags.WithNoPitch();
    }
    if (ActiveControlSystem.Z != AttitudeControlSystem.Rcs)
    {
      rotationalImpulseCmd.Z = 0.0f;
      thrusterCommandFlags = thrusterCommandFlags.WithNoYaw();
    }

    // Turns the impulses and remaining flags into jet firings and reports when it needs to run
    // again.
    wakeupDeltaTime = SelectJetsToFire(nav.Time, rotationalImpulseCmd, linearImpulseCmd, thrusterCommandFlags, ref outputs);
    outputs.NextWakeupDeltaTime = Math.Min(outputs.NextWakeupDeltaTime, wakeupDeltaTime);
  }

  /// <summary>
  /// Computes one axis's TVC command, clamped to [-1, 1]; it is zero when the authority is nearly
  /// zero. The base term is the LQR angle-and-rate law when tracking an angle, and a rate-only law
  /// otherwise.
  /// </summary>
  private static void ComputeTvcControlAxis(float angleError, float rateError, double authority, bool trackAngle, out double cmd)
  {
    if (authority.IsNearlyZero())
    {
      cmd = 0.0;
      return;
    }

    var maxKa = GenerateSingleAxisTvcRateGains(BURN_WAKEUP_INTERVAL, authority);
    // Saturation weight from the rate error: 0 up to 0.125 degree per second, ramping to 1 at
    // 0.625. Example: 0.375 gives (0.375 - 0.125) / 0.5 = 0.5, which is squared to 0.25 below.
    var satAmount = Math.Min(Math.Max(Math.Abs(rateError) - 0.125 * Math.PI / 180.0, 0.0) / (0.5 * Math.PI / 180.0), 1.0);
    var satAmountSq = satAmount * satAmount;

    double kFilterCmd;
    if (trackAngle)
    {
      var gains = GenerateSingleAxisTvcTrackGains(BURN_WAKEUP_INTERVAL, authority);
      var tvcTrackAngleCmd = -gains.X * angleError;
      var tvcTrackRateCmd = -gains.Y * rateError;
      kFilterCmd = tvcTrackAngleCmd + tvcTrackRateCmd;
    }
    else
    {
      kFilterCmd = -maxKa * rateError;
    }

    // Blends in a rate term that drives the rate toward a parabolic braking curve computed at half
    // the authority, weighted by the squared saturation. Large rate errors therefore follow a
    // braking profile instead of the linear law alone.
    if (satAmountSq > 0.0)
    {
      var tvcSatSimAuthority = (float)(0.5 * authority);
      var tvcSatSimAngle = EvaluateParabolicPhaseLineInverse(rateError, tvcSatSimAuthority, 0.0f);
      var tvcSatSimAlpha = EvaluateParabolicPhaseLine(angleError, tvcSatSimAuthority, MathF.CopySign(tvcSatSimAngle, angleError));
      var tvcSatSimSigmaError = rateError - tvcSatSimAlpha;
      kFilterCmd = kFilterCmd + satAmountSq * -maxKa * tvcSatSimSigmaError;
    }

    cmd = (float)Math.Clamp(kFilterCmd, -1.0, 1.0);
  }

  /// <summary>
  /// With no burn it returns to Manual and reports zero throttle and an unbounded duration;
  /// otherwise it returns the planned throttle and the burn's duration.
  /// </summary>
  private float ComputeBurnControl(out float engineThrottle)
  {
    if (Burn == null)
    {
      BurnMode = FlightComputerBurnMode.Manual;
      engineThrottle = 0.0f;
      return float.PositiveInfinity;
    }
    engineThrottle = PlannedBurnThrottle;
    return Burn.BurnDuration;
  }

  /// <summary>
  /// Auto throttle is the lower of the g-load cap and the duration cap, raised to the engine's
  /// minimum throttle if below it. The duration cap is the throttle latched at ignition when there
  /// is one. Math.Clamp throws if the minimum throttle exceeds 1.
  /// </summary>
  private float SolveBurnThrottle(in FlightComputerOutput outputs)
  {
    var gLoadThrottleCap = SolveGLoadThrottleCap(in outputs);
    var durationThrottleCap = Burn?.Throttle ?? SolveMinimumDurationThrottleCap();
    return Math.Clamp(MathF.Min(gLoadThrottleCap, durationThrottleCap), ActiveEnginePerformanceMax.MinThrottle, 1.0f);
  }

  /// <summary>
  /// Largest throttle that keeps acceleration under GLOAD_MARGIN of MaxGLoad. Example: MaxGLoad 4
  /// and 10000 kg give a limit of 0.9 * 4 * 9.80665 * 10000 = 353039 N. With 500000 N at full
  /// throttle the first guess is 0.706. Each pass then rescales the guess by the limit over the
  /// thrust at that throttle, since thrust need not scale linearly with throttle.
  /// </summary>
  private float SolveGLoadThrottleCap(in FlightComputerOutput outputs)
  {
    var totalMass = TotalMassPropsBody.Mass;
    var gLoadLimit = GLOAD_MARGIN * MaxGLoad * 9.80665f;
    var maxThrust = ActiveEnginePerformanceMax.Thrust;
    // No cap applies when MaxGLoad, mass or thrust is zero or negative.
    if (gLoadLimit <= 0.0f || totalMass <= 0.0f || maxThrust <= 0.0f)
    {
      return 1.0f;
    }

    var thrustLimit = gLoadLimit * totalMass;
    if (maxThrust <= thrustLimit)
    {
      return 1.0f;
    }

    var minThrottle = Math.Clamp(ActiveEnginePerformanceMax.MinThrottle, 0.0f, 1.0f);
    var solvedThrottle = Math.Clamp(thrustLimit / maxThrust, minThrottle, 1.0f);
    for (int i = 0; i < GLOAD_THROTTLE_REFINEMENTS; i++)
    {
      var solvedThrust = ComputeActiveEnginePerformance(solvedThrottle, in outputs).Thrust;
      // A zero thrust reading would divide by zero, so the refinement stops with the current
      // guess.
      if (solvedThrust <= 0.0f)
      {
        break;
      }

      solvedThrottle = Math.Clamp(solvedThrottle * thrustLimit / solvedThrust, minThrottle, 1.0f);
    }

    return solvedThrottle;
  }

  /// <summary>
  /// Lowest throttle that keeps the burn long enough for the pointing transient. It combines the
  /// full-throttle duration for the whole target delta-v, the settle time for a diagonal error of
  /// AngleDeadband on both pitch and yaw, and a slew at half the weaker pitch/yaw TVC authority.
  /// </summary>
  private float SolveMinimumDurationThrottleCap()
  {
    if (Burn == null) return 1.0f;
    var burnDurationAtFullThrottle = ComputeBurnDuration(Burn.DeltaVTargetCci.Length(), in ActiveEnginePerformanceMax);

    var transientAuthority = MathF.Min(TvcTorqueAuthorityMax.Y, TvcTorqueAuthorityMax.Z);
    var pointingError = MathF.Sqrt(2.0f) * AngleDeadband;
    var transientSettleDuration = (float)ComputeTvcTrackSettleDuration(BURN_WAKEUP_INTERVAL, transientAuthority, pointingError, TVC_SETTLE_POINTING_TOLERANCE);
    var slewAngularAuthority = (float)(TVC_FEEDFORWARD_AUTHORITY_FRACTION * transientAuthority);

    return ComputeMinimumDurationThrottleCap(burnDurationAtFullThrottle, transientSettleDuration, pointingError, slewAngularAuthority);
  }

  /// <summary>
  /// Solves for throttle t such that the burn time D / t equals the slew time S scaled by 1 /
  /// sqrt(t) plus the budget B. With s = sqrt(t) this gives B s^2 + S s - D = 0, solved in the form
  /// without cancellation. Example: D = 4, S = 2, settle 3 so B = 6: s = 8 / (2 + 10) = 0.667 and t
  /// = 0.444. Check: 4 / 0.444 = 9 = 2 / 0.667 + 6.
  /// </summary>
  private static float ComputeMinimumDurationThrottleCap(float burnDurationAtFullThrottle, float transientSettleDuration, float pointingError, float slewAngularAuthority)
  {
    if (burnDurationAtFullThrottle <= 0.0f) return 1.0f;
    var transientBudget = transientSettleDuration / MAX_TRANSIENT_BURN_FRACTION;
    // Bang-bang slew time: accelerating through half the angle and braking through the other half
    // takes 2 * sqrt(angle / acceleration).
    var slewDuration = slewAngularAuthority > 0.0f && pointingError > 0.0f
      ? 2.0f * MathF.Sqrt(pointingError / slewAngularAuthority)
      : 0.0f;
    var transientDuration = slewDuration + transientBudget;
    // A burn already at least as long as the transient keeps full throttle.
    if (transientDuration <= 0.0f || burnDurationAtFullThrottle >= transientDuration)
    {
      return 1.0f;
    }

    var throttle = 2.0f * burnDurationAtFullThrottle / (slewDuration + MathF.Sqrt(slewDuration * slewDuration + 4.0f * transientBudget * burnDurationAtFullThrottle));
    return Math.Clamp(throttle * throttle, 0.0f, 1.0f);
  }

  /// <summary>
  /// Applies the rocket equation: the mass left after deltaV is m * exp(-deltaV / ve), and the burn
  /// time is the mass used over the flow rate. Example: 1000 kg with deltaV = ve * ln 2 uses 500
  /// kg, which takes 50 s at 10 kg/s. Returns 0 when the flow is nearly zero or ve is not positive.
  /// </summary>
  private float ComputeBurnDuration(float deltaV, in ActiveEnginePerformance performance)
  {
    var exhaustVelocity = performance.ExhaustVelocity;
    if (performance.MassFlowRate.IsNearlyZero() || exhaustVelocity <= 0.0f) return 0.0f;
    var totalMass = TotalMassPropsBody.Mass;
    var finalMass = totalMass * MathF.Exp(-deltaV / exhaustVelocity);
    return (totalMass - finalMass) / performance.MassFlowRate;
  }

  /// <summary>
  /// Full-throttle performance, read by the throttle solvers and the minimum-throttle clamps.
  /// </summary>
  private void UpdateActiveEnginePerformance(in FlightComputerOutput outputs)
    => ActiveEnginePerformanceMax = ComputeActiveEnginePerformance(1.0f, in outputs);

  /// <summary>
  /// Refreshes the loaded burn's throttle, duration, ignition time and burn frame; with nothing
  /// loaded it forces Manual.
  /// </summary>
  private void UpdateBurnTarget(in ManualControlInputs inputs, in FlightComputerOutput outputs)
  {
    if (Burn == null)
    {
      BurnMode = FlightComputerBurnMode.Manual;
      PlannedBurnThrottle = 1.0f;
      return;
    }

    var deltaVToGoMagnitude = Burn.DeltaVToGoCci.Length();
    // Auto mode solves for the throttle; Manual uses the player's throttle clamped to the engine's
    // range.
    PlannedBurnThrottle = BurnMode == FlightComputerBurnMode.Auto
      ? SolveBurnThrottle(in outputs)
      : Math.Clamp(inputs.EngineThrottle, ActiveEnginePerformanceMax.MinThrottle, 1.0f);
    // A zero planned throttle is replaced by full throttle for the estimate, so the duration stays
    // finite.
    var throttleForDuration = PlannedBurnThrottle > 0.0f ? PlannedBurnThrottle : 1.0f;
    var performanceForDuration = throttleForDuration >= 1.0f
      ? ActiveEnginePerformanceMax
      : ComputeActiveEnginePerformance(throttleForDuration, in outputs);
    Burn.BurnDuration = ComputeBurnDuration(deltaVToGoMagnitude, in performanceForDuration);
    // Centres ignition on the impulsive instant: a 60 s burn ignites 30 s before it.
    Burn.IgnitionTime = Burn.ImpulsiveInstant - 0.5 * Burn.BurnDuration;

    // A delta-v still to go that points against the target means the burn is complete or overshot.
    // Burn mode returns to Manual, and an Auto burn also ends in zero-rate hold in the burn frame.
    if (float3.Dot(Burn.DeltaVToGoCci, Burn.DeltaVTargetCci) <= 0.0f)
    {
      if (BurnMode == FlightComputerBurnMode.Auto)
      {
        SetNullRot(VehicleReferenceFrame.BurnBody);
      }
      BurnMode = FlightComputerBurnMode.Manual;
      return;
    }

    var deltaVTargetMagnitude = Burn.DeltaVTargetCci.Length();
    // Once the delta-v to go is under 5 % of the target, the burn frame stops following it and
    // keeps its last orientation for the tail of the burn.
    if (deltaVToGoMagnitude.IsNearlyZero() || deltaVToGoMagnitude / deltaVTargetMagnitude <= 0.05f)
    {
      return;
    }
    Burn.BurnBody2Cci = BurnTarget.ComputeBurnBody2Cci(Burn.BurnPositionCci.NormalizeOrZero().Pack(), Burn.DeltaVToGoCci / deltaVToGoMagnitude);
  }

  private void UpdateAttitudeTarget(in FlightComputerNavigation nav)
  {
    // A burn frame with no burn, or a dock frame with no target, falls back to inertial zero-rate
    // hold.
    if (AttitudeFrame == VehicleReferenceFrame.BurnBody && Burn == null) SetInertialNullRot();
    if (AttitudeFrame == VehicleReferenceFrame.Dock && !nav.Target.HasValue) SetInertialNullRot();

    // Rate hold: CustomAttitudeTarget is read as a rate vector in the control frame, rotated into
    // CCI and added to the frame's own rotation. The orientation target is unused and set to
    // identity.
    if (AttitudeTrackTarget == FlightComputerAttitudeTrackTarget.None)
    {
      var cmdRate = (
        CustomAttitudeTarget
        .Transform(doubleQuat.Concatenate(nav.Ctrl2Body, nav.Body2Cci))
        + VehicleReferenceFrameEx.GetFrameRatesCci(AttitudeFrame, in nav)
      );
      AttitudeTarget.Target2Cci = doubleQuat.Identity;
      AttitudeTarget.RatesCci = cmdRate;
      return;
    }

    // CustomAttitudeTarget holds Euler angles in AttitudeFrame. If the frame cannot be resolved,
    // the previous target is kept.
    if (AttitudeTrackTarget == FlightComputerAttitudeTrackTarget.Custom)
    {
      var frameRg = VehicleReferenceFrameEx.EulerAnglesToQuaternion(AttitudeFrame, CustomAttitudeTarget);

      // This is the frame of the custom angles -> track them
      var frame2Cci = VehicleReferenceFrameEx.GetFrame2Cci(AttitudeFrame, in nav, Burn);
      if (frame2Cci.HasValue)
      {
        AttitudeTarget.Target2Cci = doubleQuat.Concatenate(frameRg, frame2Cci.Value);
        AttitudeTarget.RatesCci = VehicleReferenceFrameEx.GetFrameRatesCci(AttitudeFrame, in nav);
      }

      return;
    }

    // Other track targets first select their navball frame; an unresolved target keeps the
    // previous one.
    AttitudeFrame = FlightComputerAttitudeTrackTargetEx.GetNavballReferenceFrame(AttitudeTrackTarget, AttitudeFrame);

    // Convert the track target into a frame and target
    var result = FlightComputerAttitudeTrackTargetEx.GetTarget(AttitudeTrackTarget, in nav, Burn);
    if (result.HasValue)
    {
      AttitudeTarget = result.Value;
    }
  }

  private static doubleQuat GetCtrl2Cci(in FlightComputerNavigation nav)
    => doubleQuat.Concatenate(nav.Ctrl2Body, nav.Body2Cci);

  /// <summary>
  /// Body rates expressed in the control frame.
  /// </summary>
  private static double3 GetCtrlRates(in FlightComputerNavigation nav)
    => nav.BodyRates.Transform(nav.Ctrl2Body.Inverse());

  /// <summary>
  /// True when any nozzle's rocket controller implements IActivate and is active.
  /// </summary>
  private static bool IsGimbalEngineActive(GimbalController controller)
  {
    foreach (var nozzle in controller.Data.Nozzles.AsSpan())
    {
      if (nozzle.Rocket?.Core.Controller is IActivate activator && activator.IsActive)
      {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Per-axis torque one gimbal can produce: the thrust point relative to the centre of mass,
  /// crossed with the full-thrust side force, projected on each control axis. An axis whose line
  /// through the centre of mass passes within TVC_MOMENT_ARM_ZERO_THRESHOLD of the thrust point
  /// gets zero; a gimbal on the roll axis, for example, gives no roll authority.
  /// </summary>
  private static double3 ComputeGimbalTorqueAuthority(
    GimbalController controller,
    float totalThrust,
    float3 centerOfMassAsmb,
    in CtrlAxesAsmb axes
  )
  {
    var gimbalThrustPos = (controller.Data.ThrustPosVehicleAsmb - centerOfMassAsmb).Unpack();
    var gimbalTorque = totalThrust * controller.Data.MaxSideComponentVehicleAsmb.Unpack();
    var gimbalTorquePerpendicular = double3.Cross(gimbalThrustPos, gimbalTorque);
    var gimbalAxisAuthority = double3.Zero;
    if (!ComputeOffAxisMomentArm(gimbalThrustPos, axes.X).IsNearlyZero(TVC_MOMENT_ARM_ZERO_THRESHOLD))
    {
      gimbalAxisAuthority.X = Math.Abs(double3.Dot(gimbalTorquePerpendicular, axes.X));
    }
    if (!ComputeOffAxisMomentArm(gimbalThrustPos, axes.Y).IsNearlyZero(TVC_MOMENT_ARM_ZERO_THRESHOLD))
    {
      gimbalAxisAuthority.Y = Math.Abs(double3.Dot(gimbalTorquePerpendicular, axes.Y));
    }
    if (!ComputeOffAxisMomentArm(gimbalThrustPos, axes.Z).IsNearlyZero(TVC_MOMENT_ARM_ZERO_THRESHOLD))
    {
      gimbalAxisAuthority.Z = Math.Abs(double3.Dot(gimbalTorquePerpendicular, axes.Z));
    }
    return gimbalAxisAuthority;
  }

  /// <summary>
  /// Distance from the point to the line along axisAsmb through the origin, found by removing the
  /// component along the axis; axisAsmb must be unit length.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static double ComputeOffAxisMomentArm(double3 momentArmAsmb, double3 axisAsmb)
    => (momentArmAsmb - double3.Dot(momentArmAsmb, axisAsmb) * axisAsmb).Length();

  /// <summary>
  /// Angular acceleration per axis: torque divided by the inertia about that axis.
  /// </summary>
  private static float3 ToAngularAuthority(double3 torqueAuthority, in double3 inertia)
    => new((float)(torqueAuthority.X / inertia.X), (float)(torqueAuthority.Y / inertia.Y), (float)(torqueAuthority.Z / inertia.Z));

  /// <summary>
  /// The control frame's unit axes expressed in assembly coordinates.
  /// </summary>
  private readonly struct CtrlAxesAsmb
  {
    public readonly double3 X;
    public readonly double3 Y;
    public readonly double3 Z;

    public CtrlAxesAsmb(doubleQuat ctrl2Asmb)
    {
      X = double3.UnitX.Transform(ctrl2Asmb);
      Y = double3.UnitY.Transform(ctrl2Asmb);
      Z = double3.UnitZ.Transform(ctrl2Asmb);
    }
  }

  private void UpdateRcsParams(
    in FlightComputerOutput outputs
  )
  {
    // With RCS not Enabled, every authority derived below starts from zero.
    var rotI2Asmb = RCSMode == FlightComputerRCSMode.Enabled ? outputs.Thrusters.GlobalState.Authority : ThrusterAuthority.Zero;

    // Inverse inertia along each control axis, taken as the quadratic form of the inverse inertia
    // tensor.
    var cmdI2Ctrl = new float3
    (
      ComputeCtrlInvInertia(float3.UnitX.Transform(Ctrl2AsmbF)),
      ComputeCtrlInvInertia(float3.UnitY.Transform(Ctrl2AsmbF)),
      ComputeCtrlInvInertia(float3.UnitZ.Transform(Ctrl2AsmbF))
    );

    // Element-wise product, giving the angular acceleration available on each control axis.
    RcsTorqueAuthority = rotI2Asmb.TotalTorque.Hadamard(cmdI2Ctrl);

    var (anglePosCurve, rateBitX) = ComputeFlipTimeAndRate(RcsTorqueAuthority.X);
    var (anglePosCurveY, rateBitY) = ComputeFlipTimeAndRate(RcsTorqueAuthority.Y);
    var (anglePosCurveZ, rateBitZ) = ComputeFlipTimeAndRate(RcsTorqueAuthority.Z);

    // NaN from ComputeFlipTimeAndRate is not finite, so axes with almost no authority are ignored;
    // with no usable axis the flip time is infinite.
    if (!float.IsFinite(anglePosCurve) && !float.IsFinite(anglePosCurveY) && !float.IsFinite(anglePosCurveZ))
    {
      ConservativeFlipTime = float.PositiveInfinity;
    }
    else
    {
      ConservativeFlipTime = 0.0f;
      ConservativeFlipTime = MathEx.MaxIfRhsFinite(ConservativeFlipTime, anglePosCurve);
      ConservativeFlipTime = MathEx.MaxIfRhsFinite(ConservativeFlipTime, anglePosCurveY);
      ConservativeFlipTime = MathEx.MaxIfRhsFinite(ConservativeFlipTime, anglePosCurveZ);
    }

    DetumbleRateLimit = float.PositiveInfinity;
    DetumbleRateLimit = MathEx.MinIfRhsFinite(DetumbleRateLimit, rateBitX);
    DetumbleRateLimit = MathEx.MinIfRhsFinite(DetumbleRateLimit, rateBitY);
    DetumbleRateLimit = MathEx.MinIfRhsFinite(DetumbleRateLimit, rateBitZ);

    // Rate change produced by the smallest rotational impulse. An axis whose smallest impulse is
    // nearly zero gets an infinite rate bit, which makes its rate deadband infinite below.
    RateBit = rotI2Asmb.MinRotationalImpulse.Hadamard(cmdI2Ctrl);
    if (rotI2Asmb.MinRotationalImpulse.X.IsNearlyZero())
    {
      RateBit.X = float.PositiveInfinity;
    }
    if (rotI2Asmb.MinRotationalImpulse.Y.IsNearlyZero())
    {
      RateBit.Y = float.PositiveInfinity;
    }
    if (rotI2Asmb.MinRotationalImpulse.Z.IsNearlyZero())
    {
      RateBit.Z = float.PositiveInfinity;
    }

    // The deadband widens with the commanded rate magnitude, so tracking a rotating frame
    // tolerates more rate error.
    var commandedRateMagnitude = (float)AttitudeTarget.RatesCci.Length();
    RateDeadband.X = RateBit.X + commandedRateMagnitude;
    RateDeadband.Y = RateBit.Y + commandedRateMagnitude;
    RateDeadband.Z = RateBit.Z + commandedRateMagnitude;

    // Floor on the angle deadband: the angle the rate bit covers in two sensor samples. Example:
    // 50 Hz gives 0.02 s, and a rate bit of 0.01 rad/s gives 0.0004 rad.
    var sensorSampleTime = 1.0f / GameSettings.Current.Simulation.MaxFlightComputerRate;
    var maxAngleDeadBand = 2 * sensorSampleTime * RateBit;

    // These raise AngleDeadband and RateLimit in place, so once a floor applies,
    // HasAttitudeProfile no longer matches the profile that set them.
    AngleDeadband = MathEx.MaxIfRhsFinite(AngleDeadband, maxAngleDeadBand.X);
    AngleDeadband = MathEx.MaxIfRhsFinite(AngleDeadband, maxAngleDeadBand.Y);
    AngleDeadband = MathEx.MaxIfRhsFinite(AngleDeadband, maxAngleDeadBand.Z);

    RateLimit = MathEx.MaxIfRhsFinite(RateLimit, RateDeadband.X);
    RateLimit = MathEx.MaxIfRhsFinite(RateLimit, RateDeadband.Y);
    RateLimit = MathEx.MaxIfRhsFinite(RateLimit, RateDeadband.Z);

    // Twice the braking angle from the rate deadband at full RCS acceleration, r^2 / a; r = 0.02
    // rad/s and a = 0.1 rad/s^2 give 0.004 rad.
    AngleTurnaround.X = 2.0f * EvaluateParabolicPhaseLineInverse(-RateDeadband.X, RcsTorqueAuthority.X, 0.0f);
    AngleTurnaround.Y = 2.0f * EvaluateParabolicPhaseLineInverse(-RateDeadband.Y, RcsTorqueAuthority.Y, 0.0f);
    AngleTurnaround.Z = 2.0f * EvaluateParabolicPhaseLineInverse(-RateDeadband.Z, RcsTorqueAuthority.Z, 0.0f);

    const float ANGLE_TURNAROUND_MODIFIER = 10.0f;
    // Then raised to at least 10 times the rate deadband's value, so the example above becomes
    // 0.2.
    AngleTurnaround.X = MathEx.MaxIfRhsFinite(AngleTurnaround.X, ANGLE_TURNAROUND_MODIFIER * RateDeadband.X);
    AngleTurnaround.Y = MathEx.MaxIfRhsFinite(AngleTurnaround.Y, ANGLE_TURNAROUND_MODIFIER * RateDeadband.Y);
    AngleTurnaround.Z = MathEx.MaxIfRhsFinite(AngleTurnaround.Z, ANGLE_TURNAROUND_MODIFIER * RateDeadband.Z);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void UpdateAttitudeError(
    in ManualControlInputs inputs,
    doubleQuat ctrl2Cci,
    double3 ctrlRates
  )
  {
    // In Auto, each axis gets rate or track errors, and a held rotation key on an axis then
    // replaces them with a rate command; Manual zeroes all errors.
    switch (AttitudeMode)
    {
      case FlightComputerAttitudeMode.Auto:
        if (AttitudeTrackTarget == FlightComputerAttitudeTrackTarget.None)
        {
          UpdateAttitudeRateError(ctrl2Cci, ctrlRates);
        }
        else
        {
          UpdateAttitudeTrackError(ctrl2Cci, ctrlRates);
        }

        var thrusterMask = inputs.ThrusterCommandFlags;
        // Commanded rates in the control frame, the base to which a held key's rate is added.
        var cmdRate = AttitudeTarget.RatesCci.Transform(ctrl2Cci.Inverse());
        ApplyManualRateCommand(thrusterMask, ctrlRates.X, cmdRate.X, ref ErrorAngles.X, ref ErrorRates.X, ThrusterMapFlags.RollRight, ThrusterMapFlags.RollLeft, GameSettings.GetRollSensitivity());
        ApplyManualRateCommand(thrusterMask, ctrlRates.Y, cmdRate.Y, ref ErrorAngles.Y, ref ErrorRates.Y, ThrusterMapFlags.PitchUp, ThrusterMapFlags.PitchDown);
        ApplyManualRateCommand(thrusterMask, ctrlRates.Z, cmdRate.Z, ref ErrorAngles.Z, ref ErrorRates.Z, ThrusterMapFlags.YawRight, ThrusterMapFlags.YawLeft);
        break;

      case FlightComputerAttitudeMode.Manual:
      default:
        ErrorRates = float3.Zero;
        ErrorAngles = float3.Zero;
        break;
    }
  }

  /// <summary>
  /// Rate-only error: control-frame rate minus target rate, with no angle error.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void UpdateAttitudeRateError(
    doubleQuat ctrl2Cci,
    double3 ctrlRates
  )
  {
    var cci2Ctrl = ctrl2Cci.Inverse();
    ErrorRates = (ctrlRates - AttitudeTarget.RatesCci.Transform(cci2Ctrl)).Pack();
    ErrorAngles = float3.Zero;
  }

  /// <summary>
  /// ErrorAngles holds the small rotation from the control frame to the target, and ErrorRates the
  /// rate difference. Pitch and yaw come from a pointing rotation; roll is added only near
  /// alignment and only when roll is coupled.
  /// </summary>
  private void UpdateAttitudeTrackError(
    doubleQuat ctrl2Cci,
    double3 ctrlRates
  )
  {
    var cci2Ctrl = ctrl2Cci.Inverse();
    var ctrl2Target = doubleQuat.Concatenate(AttitudeTarget.Target2Cci, cci2Ctrl);

    var targetRates = AttitudeTarget.RatesCci.Transform(cci2Ctrl);
    var decoupledRoll = RollMode.IsDecoupled();

    var ctrlXToTarget = double3.UnitX.Transform(ctrl2Target);
    // Pointing error of the control X axis: the angle between it and its image under ctrl2Target.
    var angleCmdX = MathEx.SafeAcos(double3.Dot(ctrlXToTarget, double3.UnitX));
    var shortestArcCtrl2Target = (ctrl2Target.Inverse()).ToShortestArc();
    var shortestArcAngle = Math.Abs(shortestArcCtrl2Target.GetAngle());

    doubleQuat cmdQuat;
    // With decoupled roll, or when the full rotation exceeds 1.2 times the pointing error (a large
    // roll part), only a pure pointing rotation is commanded, about the axis perpendicular to X
    // and its image. If those two are parallel the cross product vanishes, and the full rotation's
    // axis is used instead.
    if (decoupledRoll || shortestArcAngle > 1.2 * angleCmdX)
    {
      var axis = double3.Cross(ctrlXToTarget, double3.UnitX);
      if (Double3Ex.IsNearlyZero(axis))
      {
        axis = shortestArcCtrl2Target.GetAxis();
      }
      else
      {
        axis = axis.Normalized();
      }
      cmdQuat = (QuaternionEx.CreateFromAxisAngle(axis, angleCmdX)).ToShortestArc();
    }
    else
    {
      cmdQuat = shortestArcCtrl2Target;
    }
    // Angles above ctrlToTargetScale are clamped before conversion to XYZ angles and scaled back
    // afterwards by angle / ctrlToTargetScale. This keeps the conversion in its small-angle range
    // while preserving the magnitude; twice the limit gives a scale of 2.
    var angleCmdX2 = cmdQuat.GetAngle();
    var ctrlToTargetScale = 0.08726646259971647;
    var scale = 1.0;
    if (angleCmdX2 > ctrlToTargetScale)
    {
      scale = angleCmdX2 / ctrlToTargetScale;
    }
    cmdQuat = cmdQuat.ClampAngle(-ctrlToTargetScale, ctrlToTargetScale);
    var cmdQuatVector = cmdQuat.ToXyzRadians();

    // Slowly fade out to targetted roll direction.
    var spinCmd = 0.0;
    var maxRollRangeAngle = 0.2617993877991494;
    // Roll is steered only when pointing is within maxRollRangeAngle. The command is the roll
    // mode's angle, plus the roll of the control Z axis's image under ctrl2Target in the Y-Z
    // plane, plus the X part of the scaled rotation.
    if (!decoupledRoll && angleCmdX2 <= maxRollRangeAngle && angleCmdX2 < 0.5 * Math.PI)
    {
      var rotorTarget = (double3.UnitZ).Transform(ctrl2Target);
      spinCmd = RollMode.Angle();
      spinCmd += -Math.Atan2(-rotorTarget.Y, rotorTarget.Z);
      spinCmd += scale * cmdQuatVector.X;

      // Past AngleDeadband, the roll command fades linearly to zero at maxRollRangeAngle; halfway
      // between the two it is halved.
      var rollDeadband = Math.Max(0.0, maxRollRangeAngle - AngleDeadband);
      if (angleCmdX2 > AngleDeadband && !rollDeadband.IsNearlyZero())
      {
        var angleScalar = 1.0 - Math.Max(0.0, angleCmdX2 - AngleDeadband) / rollDeadband;
        spinCmd *= angleScalar;
      }
    }

    ErrorRates = (ctrlRates - targetRates).Pack();
    ErrorAngles.X = (float)MathEx.ToDeviationAngle(spinCmd);
    ErrorAngles.Y = (float)MathEx.ToDeviationAngle(scale * cmdQuatVector.Y);
    ErrorAngles.Z = (float)MathEx.ToDeviationAngle(scale * cmdQuatVector.Z);
  }

  /// <summary>
  /// Moment of inertia about a unit axis, a·I·a.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private float ComputeCtrlInertia(float3 axisAsmb)
    => float3.Dot(axisAsmb, axisAsmb.Transform(in TotalMassPropsBody.Inertia));

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private double ComputeCtrlInertia(double3 axisAsmb)
    => double3.Dot(axisAsmb, axisAsmb.Transform(in TotalMassPropsBody.Inertia));

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private float ComputeCtrlInvInertia(float3 axisAsmb)
    => float3.Dot(axisAsmb, axisAsmb.Transform(in TotalMassPropsInvBody.Inertia));

  /// <summary>
  /// Returns the earliest estimated time at which any RCS axis reaches a switching line. A total
  /// rate error above 1.5 times DetumbleRateLimit switches to pure rate damping until the error
  /// drops.
  /// </summary>
  private float ComputeRcsTrackControl(out float3 rotationalImpulseCmd)
  {
    var detumbleErrorAngleThreshold = 1.5f * DetumbleRateLimit;
    var errorRateMagnitude = ErrorRates.Length();
    if (errorRateMagnitude > detumbleErrorAngleThreshold)
    {
      return ComputeRcsRateControl(out rotationalImpulseCmd);
    }

    var minWakeupInterval = float.PositiveInfinity;
    rotationalImpulseCmd = float3.Zero;

    var cmdInertiaX = ComputeCtrlInertia(float3.UnitX.Transform(Ctrl2AsmbF));
    var cmdInertiaY = ComputeCtrlInertia(float3.UnitY.Transform(Ctrl2AsmbF));
    var cmdInertiaZ = ComputeCtrlInertia(float3.UnitZ.Transform(Ctrl2AsmbF));

    // Independent feedback control loops for each axis
    if (ActiveControlSystem.X == AttitudeControlSystem.Rcs)
    {
      ComputeRcsTrackAxis(ErrorAngles.X, ErrorRates.X, RateBit.X, RateDeadband.X, AngleTurnaround.X, cmdInertiaX, RcsTorqueAuthority.X, ref RateDeadbandStates[0], ref rotationalImpulseCmd.X, ref minWakeupInterval);
    }

    if (ActiveControlSystem.Y == AttitudeControlSystem.Rcs)
    {
      ComputeRcsTrackAxis(ErrorAngles.Y, ErrorRates.Y, RateBit.Y, RateDeadband.Y, AngleTurnaround.Y, cmdInertiaY, RcsTorqueAuthority.Y, ref RateDeadbandStates[1], ref rotationalImpulseCmd.Y, ref minWakeupInterval);
    }

    if (ActiveControlSystem.Z == AttitudeControlSystem.Rcs)
    {
      ComputeRcsTrackAxis(ErrorAngles.Z, ErrorRates.Z, RateBit.Z, RateDeadband.Z, AngleTurnaround.Z, cmdInertiaZ, RcsTorqueAuthority.Z, ref RateDeadbandStates[2], ref rotationalImpulseCmd.Z, ref minWakeupInterval);
    }

    return minWakeupInterval;
  }

  /// <summary>
  /// Rate damping on RCS axes. It asks to run again at once while any axis's rate error exceeds its
  /// rate deadband, and otherwise reports no wakeup.
  /// </summary>
  private float ComputeRcsRateControl(
    out float3 rotationalImpulseCmd
  )
  {
    rotationalImpulseCmd = float3.Zero;

    var rateErrorXLarge = MathF.Abs(ErrorRates.X) > RateDeadband.X;
    var rateErrorYLarge = MathF.Abs(ErrorRates.Y) > RateDeadband.Y;
    var rateErrorZLarge = MathF.Abs(ErrorRates.Z) > RateDeadband.Z;
    var cmdInertiaX = ComputeCtrlInertia(float3.UnitX.Transform(Ctrl2AsmbF));
    var cmdInertiaY = ComputeCtrlInertia(float3.UnitY.Transform(Ctrl2AsmbF));
    var cmdInertiaZ = ComputeCtrlInertia(float3.UnitZ.Transform(Ctrl2AsmbF));

    // Independent feedback control loops for each axis
    if (ActiveControlSystem.X == AttitudeControlSystem.Rcs)
    {
      // RateBit is passed as the threshold, so an axis fires once its rate error reaches 0.75 of
      // its rate bit.
      ComputeRcsRateAxis(ErrorRates.X, RateBit.X, cmdInertiaX, ref rotationalImpulseCmd.X);
    }

    if (ActiveControlSystem.Y == AttitudeControlSystem.Rcs)
    {
      ComputeRcsRateAxis(ErrorRates.Y, RateBit.Y, cmdInertiaY, ref rotationalImpulseCmd.Y);
    }

    if (ActiveControlSystem.Z == AttitudeControlSystem.Rcs)
    {
      ComputeRcsRateAxis(ErrorRates.Z, RateBit.Z, cmdInertiaZ, ref rotationalImpulseCmd.Z);
    }

    if (rateErrorXLarge || rateErrorYLarge || rateErrorZLarge)
    {
      return 0.0f;
    }
    return float.PositiveInfinity;
  }

  /// <summary>
  /// One axis of the phase-plane controller. The switching lines bound a coast region; crossing one
  /// starts a correction that lasts until the rate reaches the target line, or until the angle is
  /// near zero and the rate has turned back.
  /// </summary>
  private void ComputeRcsTrackAxis(
    float angle,
    float rate,
    float rateBit,
    float rateDeadband,
    float angleTurnaround,
    float inertia,
    float authority,
    ref DeadbandState deadbandState,
    ref float impulseCmd,
    ref float nextWakeupDeltaTime
  )
  {
    if (rate > 0.0f)
    {
      // Time until the state reaches the switching line at the current rate: the angle still to
      // cover divided by the rate. NaN (no crossing at this rate) becomes 0, which forces an early
      // recheck.
      var angleAtRateLimit = EvaluateUpperSwitchingLineViolationAngle(rate, rateDeadband, angleTurnaround, authority);
      var angleToGo = angleAtRateLimit - angle;
      var wakeup = angleToGo / rate;
      if (float.IsNaN(wakeup))
      {
        wakeup = 0.0f;
      }
      nextWakeupDeltaTime = float.Min(nextWakeupDeltaTime, wakeup);
    }
    else if (rate < 0.0f)
    {
      var angleAtRateLimit = EvaluateSwitchingLineViolationAngle(rate, rateDeadband, angleTurnaround, authority, SwitchingLine.Lower);
      var angleToGo = angleAtRateLimit - angle;
      var wakeup = angleToGo / rate;
      if (float.IsNaN(wakeup))
        wakeup = 0.0f;

      nextWakeupDeltaTime = float.Min(nextWakeupDeltaTime, (float)wakeup);
    }

    var y = EvaluateUpperSwitchingLine(angle, angleTurnaround, rateDeadband, authority);
    var b = EvaluateTargetLine(angle, angleTurnaround, rateBit, authority);
    var z = EvaluateLowerSwitchingLine(angle, angleTurnaround, rateDeadband, authority);
    // Extended angle band: half the deadband plus the turnaround.
    var ad = 0.5f * AngleDeadband + angleTurnaround;
    var ed = angle >= -ad && angle <= ad;

    // DETERMINE STATE 
    if (rate > y)
    {
      deadbandState = DeadbandState.Above;
    }
    else if (rate < z)
    {
      deadbandState = DeadbandState.Below;
    }

    // return to coast region based a logic table on the current state
    switch (deadbandState)
    {
      // Between the switching lines the state keeps its previous value, giving hysteresis. A
      // correction ends at the target line, or inside the extended band once the rate has
      // reversed.
      case DeadbandState.Above:
        if (rate <= b || (ed && rate < 0f))
        {
          deadbandState = DeadbandState.Inside;
        }
        break;
      case DeadbandState.Below:
        if (rate >= b || (ed && rate > 0f))
        {
          deadbandState = DeadbandState.Inside;
        }
        break;
    }

    // drive the rate toward the target line outside the deadband
    switch (deadbandState)
    {
      case DeadbandState.Above:
      case DeadbandState.Below:
        // An impulse of (b - rate) * inertia brings the rate to the target line in one step.
        impulseCmd += (b - rate) * inertia;
        break;
    }
  }

  /// <summary>
  /// Fires a full correction of -rate * inertia once |rate| reaches 0.75 of the threshold. Example:
  /// threshold 0.02 rad/s, rate 0.016 and inertia 100 give an impulse of -1.6.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static void ComputeRcsRateAxis(
    float rate,
    float rateDeadband,
    float inertia,
    ref float impulseCmd
  )
  {
    // BANG-BANG ATTITUDE RATE CONTROLLER
    // A scalar inertia is used for our directional control - this means 
    // the inertia is the inertia in the specific direction the input torque takes. 
    if (Math.Abs(rate) >= 0.75 * rateDeadband)
    {
      impulseCmd += -rate * inertia;
    }
  }

  /// <summary>
  /// Rate from which constant deceleration at authority stops exactly at angleOffset: -sign(d) *
  /// sqrt(2a|d|), with d the angle minus the offset. Example: a = 0.5 and d = 1 give -1.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public static float EvaluateParabolicPhaseLine(
    float angle,
    float authority,
    float angleOffset
  )
  {
    var angleDiff = angle - angleOffset;
    var phaseLine = 2.0f * Math.Abs(angleDiff) * authority;
    return -MathF.CopySign(MathF.Sqrt(phaseLine), angleDiff);
  }

  /// <summary>
  /// Inverse of the line above: -r|r| / (2a) + offset, so r = -1 and a = 0.5 give 1. Zero authority
  /// divides by zero.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public static float EvaluateParabolicPhaseLineInverse(
    float rate,
    float authority,
    float angleOffset
  )
  {
    var anglePhaseLine = -rate * Math.Abs(rate) / (2.0f * authority);
    return anglePhaseLine + angleOffset;
  }

  /// <summary>
  /// Target rate for a tracking correction. It is ±RateLimit far from zero, then follows a braking
  /// parabola ending at ±(AngleDeadband/2 + turnaround). Near zero it is a plateau of half the rate
  /// deadband with sign opposite to the angle, so a small error drifts back slowly.
  /// </summary>
  public float EvaluateTargetLine(
    float angle,
    float angleTurnaround,
    float rateDeadband,
    float authority
  )
  {
    var ad = 0.5f * AngleDeadband;
    var ad1 = ad + angleTurnaround;

    // Determine if we are on the upper or lower switching line
    var angle0 = EvaluateParabolicPhaseLineInverse(RateLimit, authority, -ad1);
    if (angle <= angle0)
    {
      return RateLimit;
    }

    var angle1 = EvaluateParabolicPhaseLineInverse(-RateLimit, authority, ad1);
    if (angle >= angle1)
    {
      return -RateLimit;
    }

    var rateDeadbandTarget = 0.5f * rateDeadband;

    var angle2 = EvaluateParabolicPhaseLineInverse(rateDeadbandTarget, authority, -ad1);
    if (angle <= angle2)
    {
      return EvaluateParabolicPhaseLine(angle, authority, -ad1);
    }

    var angle3 = EvaluateParabolicPhaseLineInverse(-rateDeadbandTarget, authority, ad1);
    if (angle >= angle3)
    {
      return EvaluateParabolicPhaseLine(angle, authority, ad1);
    }
    if (angle >= 0)
    {
      return -rateDeadbandTarget;
    }
    return rateDeadbandTarget;
  }

  /// <summary>
  /// Lower boundary of the coast region. It is RateLimit minus the rate deadband far on the
  /// negative side, then a braking parabola reaching zero at -(AngleDeadband/2 + turnaround), then
  /// zero until -AngleDeadband/2. After that it sits at -1.5 times the rate deadband until the
  /// parabola through zero angle falls below it.
  /// </summary>
  public float EvaluateLowerSwitchingLine(
    float angle,
    float angleTurnaround,
    float rateDeadband,
    float authority
  )
  {
    var limit = RateLimit - rateDeadband;
    var ad = -0.5f * AngleDeadband;
    var ad1 = ad - angleTurnaround;
    var angle0 = EvaluateParabolicPhaseLineInverse(limit, authority, ad1);
    if (angle <= angle0)
    {
      return limit;
    }

    var angle1 = EvaluateParabolicPhaseLineInverse(0.0f, authority, ad1);
    if (angle <= angle1)
    {
      return EvaluateParabolicPhaseLine(angle, authority, ad1);
    }

    if (angle < ad)
    {
      return 0.0f; // zero border
    }

    var rateDead = -1.5f * rateDeadband; // negative for lower half
    var angle2 = EvaluateParabolicPhaseLineInverse(rateDead, authority, 0.0f);
    if (angle < angle2)
    {
      return rateDead;
    }

    return EvaluateParabolicPhaseLine(angle, authority, 0.0f);
  }

  /// <summary>
  /// Upper boundary, the mirror image of EvaluateLowerSwitchingLine.
  /// </summary>
  public float EvaluateUpperSwitchingLine(
    float angle,
    float angleTurnaround,
    float rateDeadband,
    float authority
  )
  {
    var limit = -RateLimit + rateDeadband;
    var ad = 0.5f * AngleDeadband;
    var ad1 = ad + angleTurnaround;
    var angle0 = EvaluateParabolicPhaseLineInverse(limit, authority, ad1);
    if (angle >= angle0)
    {
      return limit;
    }

    var angle1 = EvaluateParabolicPhaseLineInverse(0.0f, authority, ad1);
    if (angle >= angle1)
    {
      return EvaluateParabolicPhaseLine(angle, authority, ad1);
    }

    if (angle > ad)
    {
      return 0.0f;
    }

    var rateDead = 1.5f * rateDeadband;
    var angle2 = EvaluateParabolicPhaseLineInverse(rateDead, authority, 0.0f);
    if (angle > angle2)
    {
      return rateDead;
    }

    return EvaluateParabolicPhaseLine(angle, authority, 0.0f);
  }

  /// <summary>
  /// Inverse of EvaluateLowerSwitchingLine: the angle at which the line reaches the given rate. It
  /// is NaN above the line's top limit, and rates on the flat segments map to -AngleDeadband/2.
  /// </summary>
  public float EvaluateLowerSwitchingLineViolationAngle(
    float rate,
    float rateDeadband,
    float angleTurnaround,
    float authority
  )
  {
    var limit = RateLimit - rateDeadband;
    if (rate > limit)
    {
      return float.NaN;
    }

    var ad = -0.5f * AngleDeadband;
    var ad1 = ad - angleTurnaround;
    if (rate > 0.0f)
    {
      return EvaluateParabolicPhaseLineInverse(rate, authority, ad1);
    }
    if (rate >= -1.5f * rateDeadband)
    {
      return ad;
    }
    return EvaluateParabolicPhaseLineInverse(rate, authority, 0.0f);
  }

  /// <summary>
  /// Mirror image of the lower inverse: NaN below the bottom limit, with flat segments mapping to
  /// +AngleDeadband/2.
  /// </summary>
  public float EvaluateUpperSwitchingLineViolationAngle(
    float rate,
    float rateDeadband,
    float angleTurnaround,
    float authority
  )
  {
    var limit = -RateLimit + rateDeadband;
    if (rate < limit)
    {
      return float.NaN;
    }

    var ad = 0.5f * AngleDeadband;
    var ad1 = ad + angleTurnaround;
    if (rate < 0.0f)
    {
      return EvaluateParabolicPhaseLineInverse(rate, authority, ad1);
    }
    else if (rate <= 1.5f * rateDeadband)
    {
      return ad;
    }
    return EvaluateParabolicPhaseLineInverse(rate, authority, 0.0f);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public float EvaluateSwitchingLine(float angle, float angleTurnaround, float rateDeadband, float authority, SwitchingLine line)
  {
    // An unrecognised line gives 0.
    return line switch
    {
      SwitchingLine.Lower => EvaluateLowerSwitchingLine(angle, angleTurnaround, rateDeadband, authority),
      SwitchingLine.Upper => EvaluateUpperSwitchingLine(angle, angleTurnaround, rateDeadband, authority),
      _ => 0.0f,
    };
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public float EvaluateSwitchingLineViolationAngle(float rate, float rateDeadband, float angleTurnaround, float authority, SwitchingLine line)
  {
    return line switch
    {
      SwitchingLine.Lower => EvaluateLowerSwitchingLineViolationAngle(rate, rateDeadband, angleTurnaround, authority),
      SwitchingLine.Upper => EvaluateUpperSwitchingLineViolationAngle(rate, rateDeadband, angleTurnaround, authority),
      _ => 0.0f,
    };
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public bool IsRateHolding(VehicleReferenceFrame frame)
  {
    // True only in Auto mode, in the given frame, with no track target: the state RateHold sets.
    var notAuto = AttitudeMode == FlightComputerAttitudeMode.Auto;
    var notFrame = AttitudeFrame == frame;
    var notTracking = AttitudeTrackTarget == FlightComputerAttitudeTrackTarget.None;
    return notAuto && notFrame && notTracking;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void RateHold(VehicleReferenceFrame frame)
  {
    AttitudeMode = FlightComputerAttitudeMode.Auto;
    SetNullRot(frame);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public bool IsTrackingTarget(FlightComputerAttitudeTrackTarget target)
  {
    var notAuto = AttitudeMode == FlightComputerAttitudeMode.Auto;
    var notTracking = AttitudeTrackTarget == target;
    return notAuto && notTracking;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void TrackTarget(FlightComputerAttitudeTrackTarget target)
  {
    // The frame is left as it is; UpdateAttitudeTarget selects the target's navball frame on the
    // next cycle.
    AttitudeMode = FlightComputerAttitudeMode.Auto;
    AttitudeTrackTarget = target;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public bool HasManualThrustMode(FlightComputerManualThrustMode mode)
  {
    return ManualThrustMode == mode;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void SetManualThrustMode(FlightComputerManualThrustMode mode)
  {
    ManualThrustMode = mode;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public bool HasAttitudeProfile(FlightComputerAttitudeProfile profile)
  {
    // Exact float comparison, so it fails once UpdateRcsParams has raised either value.
    var notDeadband = AngleDeadband == profile.GetDeadband();
    var notRateLimit = RateLimit == profile.GetRateLimit();
    return notDeadband && notRateLimit;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void SetAttitudeProfile(FlightComputerAttitudeProfile profile)
  {
    AngleDeadband = profile.GetDeadband();
    RateLimit = profile.GetRateLimit();
  }

  /// <summary>
  /// Computes the gain vector K [track angle, track rate] for a single axis track controller,
  /// solved as a linear quadratic regulator from the discrete algebraic Riccati equation.
  /// </summary>
  public static double2 GenerateSingleAxisTvcTrackGains(double controlPeriod, double authority)
  {
    // Models one axis as angle and rate under angular acceleration authority * u over one period
    // T: the rate gains a*T*u, and the angle gains T * rate plus a*T^2/2*u. The gains returned are
    // (R + B'PB)^-1 B'PA, with angle weight 50, rate weight 100 and input weight 1.
    var ca = controlPeriod * controlPeriod;
    var A = new double2x2
    (
      new double2(1.0, controlPeriod),
      new double2(0.0, 1.0)
    );
    
    var B = new double2(
      0.5 * authority * ca,
      authority * controlPeriod
    );
    
    var Q = new double2x2
      (
        new double2(50.0, 0.0),
        new double2(0.0, 100.0)
      );
      var R = 1.0;

      var Ps = SolveTvcTrackDare(A, B, Q, R);
      var detS = B.MultiplyAsRow(Ps);
      var cStat = detS.MultiplyAsRowWithColumn(B);
      return 1.0 / (R + cStat) * detS.MultiplyAsRow(A);
  }

  /// <summary>
  /// Settle time under the track gains: the closed-loop one-step matrix's largest eigenvalue
  /// magnitude, taken as sqrt(|det|) for a complex pair, gives the number of periods needed to
  /// shrink initialError to errorTolerance. Example: magnitude 0.5 with a 1/8 ratio gives 3
  /// periods, or 0.3 s at T = 0.1. It returns 0 when already within tolerance or when the period or
  /// tolerance is not positive.
  /// </summary>
  public static double ComputeTvcTrackSettleDuration(double controlPeriod, double authority, double initialError, double errorTolerance)
  {
    if (controlPeriod <= 0.0) return 0.0;
    if (!(initialError > errorTolerance) || !(errorTolerance > 0.0)) return 0.0;

    var settlingAuthority = authority > 0.0 ? authority : TVC_SETTLE_SATURATION_AUTHORITY;
    var K = GenerateSingleAxisTvcTrackGains(controlPeriod, settlingAuthority);

    var holdForce = 0.5 * settlingAuthority * controlPeriod * controlPeriod;
    var logisticForce = settlingAuthority * controlPeriod;
    var a00 = 1.0 - holdForce * K.X;
    var a01 = controlPeriod - holdForce * K.Y;
    var a10 = -logisticForce * K.X;
    var a11 = 1.0 - logisticForce * K.Y;

    var trace = a00 + a11;
    var determinant = a00 * a11 - a01 * a10;
    var discriminant = trace * trace - 4.0 * determinant;
    var magnitude = discriminant >= 0.0
      ? Math.Max(Math.Abs(0.5 * (trace + Math.Sqrt(discriminant))), Math.Abs(0.5 * (trace - Math.Sqrt(discriminant))))
      : Math.Sqrt(Math.Abs(determinant));

    // A loop that does not contract, including a NaN magnitude, never settles.
    if (!(magnitude > 0.0) || magnitude >= 1.0) return double.PositiveInfinity;

    return controlPeriod * Math.Log(errorTolerance / initialError) / Math.Log(magnitude);
  }

  /// <summary>
  /// Scalar rate-only design: one step adds authority * T * u to the rate. The solver receives 1000
  /// as its state weight and 1 as its input weight, and the gain is θP / (1 + θ^2 P).
  /// </summary>
  public static double GenerateSingleAxisTvcRateGains(double controlPeriod, double authority)
  {
    var theta = authority * controlPeriod;
    
    const double Q = 1.0;
    const double R = 1000.0;
    var theta2 = SolveTvcRateDare(1.0, theta, R, Q);
    
    var detS = theta * theta2;
    return 1.0 / (Q + detS * theta) * detS * 1.0;
  }

  /// <summary>
  /// Solves a discrete-time algebraic Riccati equation for the command tracking LQR controller.
  /// </summary>
  public static double2x2 SolveTvcTrackDare(double2x2 A, double2 B, double2x2 Q, double R)
  {
    // Doubling iteration: each pass roughly squares the transition matrix and accumulates the
    // input and cost terms, so the horizon doubles every pass. It stops when P changes by at most
    // 1e-6 of its Frobenius norm, or after 20 passes.
    var RForm = 1.0 / R;
    var Rt = B * RForm;
    var Rt2 = Rt.MultiplyAsColumnWithRow(B);
    
    double errorTol = 1e-06;
    double2x2 At = A;
    double2x2 Rt2Sum = Rt2;
    double2x2 Pt = Q;
    int maxIterations = 20;
    bool keepIterating;
    do
    {
      var matrixCombo = double2x2.Identity.Add(Rt2Sum.Multiply(Pt));
      matrixCombo.Invert(out var matrixComboInv);
      var matrixComboTranspose = matrixCombo.Transpose();
      matrixComboTranspose.Invert(out var matrixComboInvTranspose);

      var PXAt = matrixComboInv.Multiply(At);
      var RtXInvTranspose = Rt2Sum.Multiply(matrixComboInvTranspose);
      var AtTranspose = At.Transpose();
      var PXAtTranspose = PXAt.Transpose();
      var nextAt = At.Multiply(PXAt);
      var nextRt2Sum = Rt2Sum.Add(At.Multiply(RtXInvTranspose).Multiply(AtTranspose));
      var nextPt = Pt.Add(PXAtTranspose.Multiply(Pt).Multiply(At));

      // Convergence criteria check
      var thresholdMagnitude = errorTol * Pt.FrobeniusNorm();
      var convergenceMagnitude = Math.Abs(nextPt.Subtract(Pt).FrobeniusNorm());

      // set up recursion
      At = nextAt;
      Rt2Sum = nextRt2Sum;
      Pt = nextPt;
      keepIterating = convergenceMagnitude > thresholdMagnitude && --maxIterations > 0;
    } while (keepIterating);

    return Pt;
  }

  public static double SolveTvcRateDare(double A, double B, double Q, double R)
  {
    // Scalar form of SolveTvcTrackDare, with the same stopping rule.
    var RForm = 1.0 / R;
    var Rt = B * RForm;
    var Rt2 = Rt * B;
    
    double errorTol = 1e-06;
    double At = A;
    double Rt2Sum = Rt2;
    double Pt = Q;
    int maxIterations = 20;
    bool keepIterating;
    do
    {
      var matrixCombo = 1.0 + Rt2Sum * Pt;
      var matrixComboInv = 1.0 / matrixCombo;

      var PXAt = matrixComboInv * At;
      var RtXInv = Rt2Sum * matrixComboInv;
      var nextAt = At * PXAt;
      var nextRt2Sum = Rt2Sum + At * RtXInv * At;
      var nextPt = Pt + PXAt * Pt * At;

      // Convergence criteria check
      var thresholdMagnitude = errorTol * Math.Abs(Pt);
      var convergenceMagnitude = Math.Abs(nextPt - Pt);

      // set up recursion
      At = nextAt;
      Rt2Sum = nextRt2Sum;
      Pt = nextPt;
      keepIterating = convergenceMagnitude > thresholdMagnitude && --maxIterations > 0;
    } while (keepIterating);

    return Pt;
  }


  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void CalculateNewFlightPlans(
      FlightPlan vehicleFlightPlan,
      KeyHash idHash,
      List<FlightPlan> newFlightPlans
    )
    => BurnPlan.CalculateNewFlightPlansFromFlightComputerOnly(this, vehicleFlightPlan, idHash, newFlightPlans);

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void RemoveBurnAt(int index)
  {
    // Out-of-range indices and null burns are ignored.
    if (BurnPlan.TryGetBurn(index, out var burn) && burn != null) RemoveBurn(burn);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void RemoveBurn(Burn burn)
  {
    // Keeps Burn on the plan's first executable burn: it unloads when that burn is removed, then
    // loads whatever is first afterwards.
    if (BurnPlan.FindFirstExecutableBurn() == burn) UnloadBurn();
    BurnPlan.RemoveBurnFromFlightComputerOnly(burn);
    var firstBurn = BurnPlan.FindFirstExecutableBurn();
    if (firstBurn != null) LoadBurn(firstBurn);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void AddBurn(Burn burn)
  {
    BurnPlan.AddBurnFromFlightComputerOnly(burn);
    // A burn that becomes the first executable one replaces the loaded target, which LoadBurn
    // leaves in Manual burn mode.
    if (burn == BurnPlan.FindFirstExecutableBurn())
    {
      UnloadBurn();
      LoadBurn(burn);
    }
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void BurnUpdated(Burn burn)
  {
    // The loaded target is refreshed before the plan is told of the change.
    if (BurnPlan.FindFirstExecutableBurn() == burn) UpdateBurn(burn);
    BurnPlan.BurnUpdatedFromFlightComputerOnly(burn);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public bool DrawUi(Viewport inViewport, Astronomical.UiContext uiContext)
  {
    return BurnPlan.DrawUi(this, inViewport, uiContext);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void Handle(FlightComputerAction action)
  {
    switch (action)
    {
      case FlightComputerAction.None:
        break;
      case FlightComputerAction.DeleteNextBurn:
        var burn = BurnPlan.FindFirstExecutableBurn();
        if (burn == null) break;
        // Deletion is queued on InputEvents.BurnUpdateBuffer rather than done here.
        var updateData = new InputEvents.BurnUpdateData
        {
          Burn = burn,
          FlightComputer = this,
          DeleteBurn = true
        };
        InputEvents.BurnUpdateBuffer.Add(updateData);
        break;
      case FlightComputerAction.WarpToNextBurn:
        if (Burn == null) break;
        // Warps to ignition without the margin that ToggleAction passes.
        Universe.AutoWarpTo(Burn.IgnitionTime);
        break;
      default:
        throw new NotImplementedException($"Unhandled flight computer action {action}");
    }
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void ToggleThrustMode()
  {
    ManualThrustMode = ManualThrustMode == FlightComputerManualThrustMode.Direct
      ? FlightComputerManualThrustMode.Pulse
      : FlightComputerManualThrustMode.Direct;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void ToggleAttitudeMode()
  {
    AttitudeMode = (AttitudeMode == FlightComputerAttitudeMode.Auto)
      ? FlightComputerAttitudeMode.Manual
      : FlightComputerAttitudeMode.Auto;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void ToggleBurnMode()
  {
    BurnMode = (BurnMode == FlightComputerBurnMode.Auto)
      ? FlightComputerBurnMode.Manual
      : FlightComputerBurnMode.Auto;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void ToggleRCSMode()
  {
    RCSMode = RCSMode == FlightComputerRCSMode.Enabled ? FlightComputerRCSMode.Disabled : FlightComputerRCSMode.Enabled;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void ToggleAction(FlightComputerAction action)
  {
    switch (action)
    {
      case FlightComputerAction.WarpToNextBurn:
        if (Burn == null) break;
        // A second press stops an active warp aimed at this ignition; otherwise it warps with
        // IGNITION_TIME_AUTO_WARP_MARGIN.
        if (Universe.IsAutoWarpActive && Universe.AutoWarpTime == Burn.IgnitionTime)
        {
          Universe.AutoWarpStop(true);
        }
        else
        {
          Universe.AutoWarpTo(Burn.IgnitionTime, IGNITION_TIME_AUTO_WARP_MARGIN);
        }
        break;
    }
    
  }

  /// <summary>
  /// Time for a bang-bang rotation through π rad. When the peak rate stays within RateLimit,
  /// accelerating through π/2 and braking through π/2 each take sqrt(π/α). Otherwise it accelerates
  /// to RateLimit, coasts and brakes. The rate returned is the uncapped peak. Example: α = π gives
  /// 1 s per half, a peak of π rad/s and 2 s in total. With RateLimit 1, each ramp takes 0.318 s
  /// and covers 0.159 rad, leaving a 2.82 rad coast for 3.46 s in total.
  /// </summary>
  private (float time, float rate) ComputeFlipTimeAndRate(float angularAccel)
  {
    // Accelerations below 1e-6, including zero and negative ones, give NaN, which UpdateRcsParams
    // treats as no value.
    if (angularAccel < 1e-6f) return (float.NaN, float.NaN);
    var angle = MathF.Sqrt(MathF.PI / angularAccel);
    var rate = angle * angularAccel;
    if (rate <= RateLimit)
    {
      return (2.0f * angle, rate);
    }

    var ruCoast = RateLimit / angularAccel;
    var angleAccel = 0.5f * angularAccel * ruCoast * ruCoast;
    var angleCoast = MathF.Max(0.0f, MathF.PI - 2.0f * angleAccel);
    var timeCoast = angleCoast / RateLimit;
    return (2.0f * ruCoast + timeCoast, rate);
  }
}
