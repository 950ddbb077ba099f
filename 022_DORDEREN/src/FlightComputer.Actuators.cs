using System;
using System.Collections.Generic;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;

namespace DORDEREN;

public partial class FlightComputer
{
  /// <summary>
  /// A held manual thruster key fires its jets for this long; the flight computer runs again well
  /// before it ends, so the jets keep firing while the key is held.
  /// </summary>
  private const double MANUAL_THRUSTER_HOLD_TIME = 0.1;

  // TVC scratch: the gimbals under control this cycle, their thrusts, angles and solver workspace.
  private readonly List<GimbalController> _tvcGimbals = new();
  private float[] _tvcThrusts = [];
  private float2[] _tvcAngles = [];
  private TvcAllocation.Workspace _tvcWorkspace = new();

  /// <summary>
  /// TVC torque authority about each control axis in torque units, at the current and at full
  /// thrust; the angular versions are kept in <see cref="TvcTorqueAuthority"/> and
  /// <see cref="TvcTorqueAuthorityMax"/>.
  /// </summary>
  private double3 _tvcTorqueCtrl;

  /// <summary>
  /// The thrust, propellant flow and lowest holdable throttle of the active engines that have
  /// propellant, at <paramref name="throttle"/> and the current ambient pressure.
  /// </summary>
  private ActiveEnginePerformance ComputeActiveEnginePerformance(float throttle, in FlightComputerOutput outputs)
  {
    var performance = ActiveEnginePerformance.Zero;
    var engines = outputs.Engines;
    if (engines == null)
      return performance;

    var states = engines.GetReadOnlyStates();
    var anyEngine = false;
    foreach (var engine in engines.Modules)
    {
      var data = engine.ComputeActivePerformance(in states[engine.StatesIdx], CenterOfMassAsmb, AmbientPressure, throttle);
      var thrust = data.ThrustMax.Length();
      if (!(thrust > 0f))
        continue;

      performance.Thrust += thrust;
      performance.MassFlowRate += data.MassFlowRateMax;
      performance.MinThrottle = anyEngine ? MathF.Max(performance.MinThrottle, engine.MinimumThrottle) : engine.MinimumThrottle;
      anyEngine = true;
    }

    return performance;
  }

  /// <summary>
  /// The TVC authority of the gimbals whose engines are active: the torque full side deflection
  /// gives about each control axis, at the thrust the engines now give and at full thrust, and
  /// the same as angular accelerations for the vehicle's inertia about each axis.
  /// </summary>
  private void UpdateTvcParams(in FlightComputerOutput outputs)
  {
    var axes = new CtrlAxesAsmb(Ctrl2Asmb);
    var current = double3.Zero;
    var maximum = double3.Zero;
    var throttle = CurrentEngineThrottle(in outputs);
    foreach (var controller in VehicleConfig.Gimbals)
    {
      if (!IsGimbalEngineActive(controller) || !(controller.Data.MaximumThrust > 0f))
        continue;
      maximum += ComputeGimbalTorqueAuthority(controller, controller.Data.MaximumThrust, CenterOfMassAsmb, in axes);
      if (throttle > 0f)
        current += ComputeGimbalTorqueAuthority(controller, controller.Data.MaximumThrust * throttle, CenterOfMassAsmb, in axes);
    }

    var inertia = new double3(ComputeCtrlInertia(axes.X), ComputeCtrlInertia(axes.Y), ComputeCtrlInertia(axes.Z));
    _tvcTorqueCtrl = current;
    TvcTorqueAuthority = ToAngularAuthority(current, in inertia);
    TvcTorqueAuthorityMax = ToAngularAuthority(maximum, in inertia);
  }

  // The throttle the main engines currently run at: the highest command of an engine still burning.
  private static float CurrentEngineThrottle(in FlightComputerOutput outputs)
  {
    if (outputs.Engines == null)
      return 0f;
    var throttle = 0f;
    var states = outputs.Engines.GetReadOnlyStates();
    foreach (var engine in outputs.Engines.Modules)
    {
      ref readonly var state = ref states[engine.StatesIdx];
      if (engine.IsActive && state.IsNonzero())
        throttle = MathF.Max(throttle, state.CommandThrottle);
    }

    return throttle;
  }

  /// <summary>
  /// Sends the cycle's throttle and burn time to every active engine (clamped to its lowest
  /// throttle) and stops the ones that were burning when nothing is asked. An engine without
  /// propellant cannot be lit: <paramref name="ignitionDenied"/> reports it. Also records whether
  /// any engine is active and whether any of them has propellant. Returns whether an engine was
  /// commanded to burn.
  /// </summary>
  private bool CommandEngineThrottles(UniverseTime time, ref FlightComputerOutput outputs, out bool ignitionDenied)
  {
    ignitionDenied = false;
    var engines = outputs.Engines;
    if (engines == null)
      return false;

    var commanded = false;
    var anyActive = false;
    var anyPropellant = false;
    var wantsBurn = outputs.EngineBurnDuration > 0.0 && outputs.EngineThrottle > 0f;
    foreach (var engine in engines.Modules)
    {
      ref var state = ref engines.GetNewState(engine);
      if (!engine.IsActive)
      {
        if (state.WasActive)
          Stop(ref state);
        continue;
      }

      anyActive = true;
      anyPropellant |= state.IsPropellantAvailable;
      if (!wantsBurn)
      {
        if (state.WasActive)
          Stop(ref state);
        continue;
      }

      if (!state.IsPropellantAvailable)
      {
        ignitionDenied = true;
        if (state.WasActive)
          Stop(ref state);
        continue;
      }

      state.CommandThrottle = Math.Clamp(outputs.EngineThrottle, engine.MinimumThrottle, 1f);
      state.CommandBurnTime = outputs.EngineBurnDuration;
      state.CommandTime = time;
      state.WasActive = true;
      commanded = true;
    }

    engines.GlobalState.IsAnyActive = anyActive;
    engines.GlobalState.IsAnyPropellantAvailable = anyPropellant;
    outputs.AnyActuatorCommanded |= commanded;
    return commanded;

    void Stop(ref EngineControllerState state)
    {
      state.CommandThrottle = 0f;
      state.CommandBurnTime = 0d;
      state.CommandTime = time;
      state.WasActive = false;
    }
  }

  /// <summary>
  /// Picks the actuator of each control axis for the cycle: TVC while the engines are commanded
  /// to burn and it is fast enough, RCS where it has authority, none otherwise.
  /// </summary>
  private void UpdateActiveControlSystems(in FlightComputerOutput outputs)
  {
    var burning = outputs.EngineBurnDuration > 0.0 && outputs.EngineThrottle > 0f;
    var tvc = burning ? TvcTorqueAuthority : float3.Zero;
    UpdateActiveControlSystemSingleAxis(RcsTorqueAuthority.X, tvc.X, RCSMode, out ActiveControlSystem.X);
    UpdateActiveControlSystemSingleAxis(RcsTorqueAuthority.Y, tvc.Y, RCSMode, out ActiveControlSystem.Y);
    UpdateActiveControlSystemSingleAxis(RcsTorqueAuthority.Z, tvc.Z, RCSMode, out ActiveControlSystem.Z);
  }

  /// <summary>
  /// Steers the axes under TVC: in auto each axis gets a normalized command from its attitude
  /// error (tracking the angle when a target is tracked, damping the rate otherwise), in manual
  /// the held rotation keys ask for full deflection. The torque this asks for is allocated over
  /// the active gimbals around their trim, and each gimbal is commanded to its share.
  /// </summary>
  private void ComputeTvcControl(in FlightComputerNavigation nav, in ManualControlInputs inputs, ref FlightComputerOutput outputs)
  {
    _tvcGimbals.Clear();
    foreach (var controller in VehicleConfig.Gimbals)
      if (IsGimbalEngineActive(controller) && controller.Data.MaximumThrust > 0f)
        _tvcGimbals.Add(controller);

    var gimbalStates = outputs.Gimbals;
    if (!HasActiveControlSystemAnyAxis(AttitudeControlSystem.Tvc) || _tvcGimbals.Count == 0)
    {
      if (gimbalStates != null)
        foreach (var controller in VehicleConfig.Gimbals)
          CommandGimbal(gimbalStates, controller, float2.Zero, 0f);
      return;
    }

    var trackAngle = AttitudeMode == FlightComputerAttitudeMode.Auto && AttitudeTrackTarget != FlightComputerAttitudeTrackTarget.None;
    var flags = inputs.ThrusterCommandFlags.WithCanceledOpposingCommands();
    var cmd = double3.Zero;
    for (var axis = 0; axis < 3; axis++)
    {
      var system = axis switch { 0 => ActiveControlSystem.X, 1 => ActiveControlSystem.Y, _ => ActiveControlSystem.Z };
      if (system != AttitudeControlSystem.Tvc)
        continue;

      double axisCmd;
      if (AttitudeMode == FlightComputerAttitudeMode.Auto)
      {
        var authority = axis switch { 0 => TvcTorqueAuthority.X, 1 => TvcTorqueAuthority.Y, _ => TvcTorqueAuthority.Z };
        var angle = axis switch { 0 => ErrorAngles.X, 1 => ErrorAngles.Y, _ => ErrorAngles.Z };
        var rate = axis switch { 0 => ErrorRates.X, 1 => ErrorRates.Y, _ => ErrorRates.Z };
        ComputeTvcControlAxis(angle, rate, authority, trackAngle, out axisCmd);
      }
      else
      {
        // Q/E roll with the roll sensitivity's share of the authority: half at 50 %, all of it from 100 %.
        axisCmd = axis switch
        {
          0 => (flags.IsSet(ThrusterMapFlags.RollRight) ? 1.0 : flags.IsSet(ThrusterMapFlags.RollLeft) ? -1.0 : 0.0) * Math.Min(GameSettings.GetRollSensitivity(), 1.0),
          1 => flags.IsSet(ThrusterMapFlags.PitchUp) ? 1.0 : flags.IsSet(ThrusterMapFlags.PitchDown) ? -1.0 : 0.0,
          _ => flags.IsSet(ThrusterMapFlags.YawRight) ? 1.0 : flags.IsSet(ThrusterMapFlags.YawLeft) ? -1.0 : 0.0,
        };
      }

      if (axis == 0) cmd.X = axisCmd; else if (axis == 1) cmd.Y = axisCmd; else cmd.Z = axisCmd;
    }

    // The normalized commands scale each axis' torque authority; the torque goes from the control
    // frame into the assembly frame.
    var axes = new CtrlAxesAsmb(Ctrl2Asmb);
    var desiredTorqueAsmb = float3.Pack(cmd.X * _tvcTorqueCtrl.X * axes.X + cmd.Y * _tvcTorqueCtrl.Y * axes.Y + cmd.Z * _tvcTorqueCtrl.Z * axes.Z);

    var count = _tvcGimbals.Count;
    if (_tvcThrusts.Length != count)
    {
      _tvcThrusts = new float[count];
      _tvcAngles = new float2[count];
    }

    _tvcWorkspace.Resize(count);
    var throttle = Math.Max(outputs.EngineThrottle, 0f);
    for (var i = 0; i < count; i++)
      _tvcThrusts[i] = _tvcGimbals[i].Data.MaximumThrust * throttle;

    var gimbals = _tvcGimbals.AsSpan();
    TvcAllocation.SolveTrim(gimbals, _tvcThrusts, CenterOfMassAsmb, _tvcAngles, in _tvcWorkspace);
    var trimTorque = TvcAllocation.ComputeTorqueAsmb(gimbals, _tvcThrusts, _tvcAngles, CenterOfMassAsmb);
    TvcAllocation.Solve(gimbals, _tvcThrusts, CenterOfMassAsmb, trimTorque + desiredTorqueAsmb, _tvcAngles, in _tvcWorkspace);

    if (gimbalStates == null)
      return;
    for (var i = 0; i < count; i++)
      CommandGimbal(gimbalStates, _tvcGimbals[i], _tvcAngles[i], _tvcThrusts[i]);
    outputs.AnyActuatorCommanded = true;
    _ = nav;
  }

  // Writes a gimbal's angles as commands normalized by its axis limits.
  private static void CommandGimbal(ModuleStateful<GimbalController, GimbalControllerState, EmptyStruct, EmptyStruct>.StateUpdater gimbalStates,
    GimbalController controller, float2 angles, float thrust)
  {
    ref var state = ref gimbalStates.GetNewState(controller);
    var maxY = controller.Gimbal.AxisY.MaxAngle;
    var maxZ = controller.Gimbal.AxisZ.MaxAngle;
    state.CommandY = maxY > 0f ? Math.Clamp(angles.X / maxY, -1f, 1f) : 0f;
    state.CommandZ = maxZ > 0f ? Math.Clamp(angles.Y / maxZ, -1f, 1f) : 0f;
    state.TotalThrust = thrust;
  }

  /// <summary>
  /// Pulse mode: each held rotation key asks for the smallest angular impulse the jets can give
  /// about its axis, and each held translation key for the smallest linear impulse along its
  /// axis (returned in <paramref name="linearImpulseCmd"/>).
  /// </summary>
  private void ComputeRcsPulseControl(ThrusterMapFlags flags, out float3 rotationalImpulseCmd, out float3 linearImpulseCmd, in FlightComputerOutput outputs)
  {
    rotationalImpulseCmd = float3.Zero;
    linearImpulseCmd = float3.Zero;
    if (outputs.Thrusters == null)
      return;

    var authority = outputs.Thrusters.GlobalState.Authority;
    rotationalImpulseCmd.X = Signed(flags, ThrusterMapFlags.RollRight, ThrusterMapFlags.RollLeft) * authority.MinRotationalImpulse.X;
    rotationalImpulseCmd.Y = Signed(flags, ThrusterMapFlags.PitchUp, ThrusterMapFlags.PitchDown) * authority.MinRotationalImpulse.Y;
    rotationalImpulseCmd.Z = Signed(flags, ThrusterMapFlags.YawRight, ThrusterMapFlags.YawLeft) * authority.MinRotationalImpulse.Z;
    linearImpulseCmd.X = Signed(flags, ThrusterMapFlags.TranslateForward, ThrusterMapFlags.TranslateBackward) * authority.MinLinearImpulse.X;
    linearImpulseCmd.Y = Signed(flags, ThrusterMapFlags.TranslateRight, ThrusterMapFlags.TranslateLeft) * authority.MinLinearImpulse.Y;
    linearImpulseCmd.Z = Signed(flags, ThrusterMapFlags.TranslateDown, ThrusterMapFlags.TranslateUp) * authority.MinLinearImpulse.Z;

    static float Signed(ThrusterMapFlags flags, ThrusterMapFlags positive, ThrusterMapFlags negative)
      => flags.IsSet(positive) ? 1f : flags.IsSet(negative) ? -1f : 0f;
  }

  /// <summary>
  /// Turns the cycle's demands into jet pulses. Held keys fire every jet mapped to them for a
  /// short hold; an angular impulse about an axis fires the jets torquing that way long enough
  /// to deliver it together, and a linear impulse the jets pushing that way; every pulse lasts
  /// at least its jet's minimum. Jets asked for nothing are stopped. Returns the time until the
  /// shortest pulse ends, or infinity when nothing fires.
  /// </summary>
  private float SelectJetsToFire(UniverseTime time, float3 rotationalImpulseCmd, float3 linearImpulseCmd, ThrusterMapFlags flags, ref FlightComputerOutput outputs)
  {
    var thrusters = outputs.Thrusters;
    if (thrusters == null)
      return float.PositiveInfinity;

    var states = thrusters.GetReadOnlyStates();
    // Total torque and force of the jets that would answer each demand, per axis and sign.
    var torqueTotal = float3.Zero;
    var forceTotal = float3.Zero;
    foreach (var thruster in thrusters.Modules)
    {
      ref readonly var state = ref states[thruster.StatesIdx];
      if (!thruster.IsActive || !state.IsPropellantAvailable)
        continue;
      torqueTotal += Matching(state.IntendedTorque, rotationalImpulseCmd);
      forceTotal += Matching(state.IntendedForce, linearImpulseCmd);
    }

    var pulseTorque = Duration(rotationalImpulseCmd, torqueTotal);
    var pulseForce = Duration(linearImpulseCmd, forceTotal);
    var shortest = float.PositiveInfinity;
    var anyFired = false;
    var translationFired = false;
    foreach (var thruster in thrusters.Modules)
    {
      ref var state = ref thrusters.GetNewState(thruster);
      if (!thruster.IsActive || !state.IsPropellantAvailable)
      {
        if (state.WasActive)
          Stop(ref state);
        continue;
      }

      var pulse = 0.0;
      var manual = flags & state.ControlMap;
      if (manual != ThrusterMapFlags.None)
      {
        pulse = MANUAL_THRUSTER_HOLD_TIME;
        translationFired |= ThrusterMapFlagsEx.HasTranslate(manual);
      }

      pulse = Math.Max(pulse, PulseFor(state.IntendedTorque, rotationalImpulseCmd, pulseTorque));
      var forcePulse = PulseFor(state.IntendedForce, linearImpulseCmd, pulseForce);
      translationFired |= forcePulse > 0.0;
      pulse = Math.Max(pulse, forcePulse);

      if (pulse <= 0.0)
      {
        if (state.WasActive)
          Stop(ref state);
        state.TorqueFraction = float3.Zero;
        state.ForceFraction = float3.Zero;
        continue;
      }

      pulse = Math.Max(pulse, thruster.MinimumPulseTime);
      state.CommandPulseTime = pulse;
      state.CommandTime = time;
      state.WasActive = true;
      state.TorqueFraction = Fraction(state.IntendedTorque, rotationalImpulseCmd);
      state.ForceFraction = Fraction(state.IntendedForce, linearImpulseCmd);
      shortest = MathF.Min(shortest, (float)pulse);
      anyFired = true;
    }

    outputs.AnyActuatorCommanded |= anyFired;
    outputs.ManualTranslationFired |= translationFired;
    return shortest;

    void Stop(ref ThrusterControllerState state)
    {
      state.CommandPulseTime = 0.0;
      state.CommandTime = time;
      state.WasActive = false;
    }

    // The components of a jet's effect that point the way the demand asks.
    static float3 Matching(float3 effect, float3 demand) => new(
      demand.X != 0f && MathF.Sign(effect.X) == MathF.Sign(demand.X) ? MathF.Abs(effect.X) : 0f,
      demand.Y != 0f && MathF.Sign(effect.Y) == MathF.Sign(demand.Y) ? MathF.Abs(effect.Y) : 0f,
      demand.Z != 0f && MathF.Sign(effect.Z) == MathF.Sign(demand.Z) ? MathF.Abs(effect.Z) : 0f);

    // Per axis, how long the matching jets together must fire to deliver the demand.
    static float3 Duration(float3 demand, float3 total) => new(
      total.X > 0f ? MathF.Abs(demand.X) / total.X : 0f,
      total.Y > 0f ? MathF.Abs(demand.Y) / total.Y : 0f,
      total.Z > 0f ? MathF.Abs(demand.Z) / total.Z : 0f);

    // The longest pulse any axis asks of this jet.
    static double PulseFor(float3 effect, float3 demand, float3 duration)
    {
      var matching = Matching(effect, demand);
      var pulse = 0.0;
      if (matching.X > 0f) pulse = Math.Max(pulse, duration.X);
      if (matching.Y > 0f) pulse = Math.Max(pulse, duration.Y);
      if (matching.Z > 0f) pulse = Math.Max(pulse, duration.Z);
      return pulse;
    }

    // Which axes this jet answers, as 1 per answering axis.
    static float3 Fraction(float3 effect, float3 demand)
    {
      var matching = Matching(effect, demand);
      return new float3(matching.X > 0f ? 1f : 0f, matching.Y > 0f ? 1f : 0f, matching.Z > 0f ? 1f : 0f);
    }
  }
}
