using System;
using System.Runtime.CompilerServices;
using BepuPhysics;
using Ellatix.Numerics;
using DORDEREN.Concurrency;

namespace DORDEREN;

public sealed partial class PhysicsBubble
{
    /// <summary>Seconds a vehicle resting on terrain must stay motionless before it goes to sleep on rails.</summary>
    private const double SURFACE_SLEEP_SECONDS = 1.0;

    /// <summary>Height above the terrain within which a vehicle in the surface frame is stepped with contacts.</summary>
    private const double CONTACT_ALTITUDE_MARGIN = 10.0;

    /// <summary>Seconds of travel ahead that count a vehicle as close to the terrain.</summary>
    private const double CONTACT_LOOKAHEAD_SECONDS = 2.0;

    #region Comparer and job pieces

    private sealed partial class DescendingMassComparer
    {
        /// <summary>
        /// Heavier first; equal masses by vehicle hash, so the order is the same on every run.
        /// </summary>
        public int Compare(VehicleUpdateState? x, VehicleUpdateState? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return 1;
            if (y is null) return -1;
            var byMass = y.GetReadOnlyProps().TotalMass.CompareTo(x.GetReadOnlyProps().TotalMass);
            return byMass != 0 ? byMass : x.ReadOnlyVehicle.Hash.CompareTo(y.ReadOnlyVehicle.Hash);
        }
    }

    private partial struct UnconstrainedVehicleStepJob
    {
        /// <summary>The origin the bubble moves to at the end of the substep.</summary>
        public readonly unsafe ref readonly BubbleOrigin NextOrigin => ref Unsafe.AsRef<BubbleOrigin>(_nextOrigin);
    }

    /// <summary>
    /// Runs one job per slot: on the vehicle worker pool once there are enough of them, inline
    /// otherwise.
    /// </summary>
    private void ForEachVehicleParallel<TJob>(Span<TJob> slots) where TJob : unmanaged, IBubbleJob<TJob>
    {
        if (slots.IsEmpty)
            return;

        if (slots.Length < PARALLEL_VEHICLE_THRESHOLD)
        {
            for (var i = 0; i < slots.Length; i++)
                TJob.ExecuteOnBubble(this, ref slots[i]);
            return;
        }

        using var batch = JobSystems.VehicleWorkerPool.ParallelBatch();
        batch.Execute<TJob, PhysicsBubble>(this, slots);
    }

    #endregion

    #region Bounds and leads

    /// <summary>
    /// The largest acceleration the vehicle's actuators may give it this step: the full-throttle
    /// thrust of its active engines while they are commanded (engine switch and throttle, an auto
    /// burn, or engines already firing) plus that of its active thrusters while they may fire
    /// (held keys, auto attitude with RCS, or firing), over its mass. Zero when nothing may push.
    /// </summary>
    private static double ComputeThrustAccelBound(VehicleUpdateState member)
    {
        var mass = member.GetReadOnlyProps().TotalMass;
        if (!(mass > 0f))
            return 0.0;

        var parts = member.ReadOnlyVehicle.Parts;
        var inputs = member.ManualControlInputs;
        var flightComputer = member.FlightComputer;
        var firing = member.AnyActuatorActive();
        var thrust = 0.0;

        var enginesCommanded = firing
                               || (inputs.EngineOn && inputs.EngineThrottle > 0f)
                               || flightComputer?.BurnMode == FlightComputerBurnMode.Auto;
        if (enginesCommanded)
        {
            foreach (var engine in parts.Modules.Get<EngineController>())
                if (engine.IsActive)
                    thrust += engine.VacuumData.ThrustMax.Length();
        }

        var thrustersCommanded = firing
                                 || inputs.ThrusterCommandFlags != ThrusterMapFlags.None
                                 || (flightComputer is { AttitudeMode: FlightComputerAttitudeMode.Auto, RCSMode: FlightComputerRCSMode.Enabled });
        if (thrustersCommanded)
        {
            var centerOfMass = member.GetReadOnlyProps().CenterOfMassAsmb;
            foreach (var thruster in parts.Modules.Get<ThrusterController>())
            {
                if (!thruster.IsActive)
                    continue;
                foreach (var core in thruster.Cores)
                {
                    if (core.Rocket == null)
                        continue;
                    var data = RocketControllerData.ComputeFromCores([core], centerOfMass, 0f, 1f);
                    thrust += data.ThrustMax.Length();
                }
            }
        }

        return thrust / mass;
    }

    /// <summary>
    /// How far ahead of an impact on the patch the vehicle wakes: the lead its state on the patch
    /// gives now, cached while the patch's end stays the same.
    /// </summary>
    private double GetImpactWakeLead(VehicleUpdateState vehicleState, PatchedConic patch)
    {
        if (vehicleState.CachedImpactLeadEndTime is { } endTime && endTime == patch.EndTime)
            return vehicleState.CachedImpactLeadSeconds;

        var stateVectors = patch.Orbit.GetStateVectorsAt(SimStep.NextTime);
        var lead = GetStateWakeLead(vehicleState, stateVectors.PositionCci, stateVectors.VelocityCci);
        vehicleState.CachedImpactLeadEndTime = patch.EndTime;
        vehicleState.CachedImpactLeadSeconds = lead;
        return lead;
    }

    #endregion

    #region Origin and motion primitives

    /// <summary>
    /// The bubble moves to its propagated origin, and every vehicle still on the old one with it.
    /// </summary>
    private void UpdateToPropagatedOrigin(in BubbleOrigin nextOrigin)
    {
        for (var i = 0; i < _vehicleStates.Count; i++)
        {
            var vehicleState = _vehicleStates[i];
            if (vehicleState.Origin.Time != nextOrigin.Time || vehicleState.Origin.BubFrame != nextOrigin.BubFrame)
                vehicleState.UpdateToPropagatedOrigin(nextOrigin);
        }

        Origin = nextOrigin;
    }

    /// <summary>
    /// Puts a coasting vehicle where its orbit has it: its physics position and velocity are the
    /// orbit's state less the origin's, in the origin's frame, and the state goes to the orbit.
    /// The attitude is left to the rotation step.
    /// </summary>
    private static void ApplyFreefallMotion(VehicleUpdateState vehicleState, in BubbleOrigin nextOrigin, Orbit orbit, in StateVectors stateVectors)
    {
        double3 positionBub, velocityBub;
        if (nextOrigin.BubFrame.IsCcf())
        {
            VehicleReferenceFrameEx.CciStatesToCcf(nextOrigin.Parent, nextOrigin.Time, stateVectors.PositionCci, stateVectors.VelocityCci,
                out positionBub, out velocityBub);
        }
        else
        {
            positionBub = stateVectors.PositionCci;
            velocityBub = stateVectors.VelocityCci;
        }

        var body2Cce = PhysicsStates.GetBody2Cce(in vehicleState.Origin, in vehicleState.Kinematic);
        var bodyRates = vehicleState.GetReadOnlyStates().GetBodyRates();
        vehicleState.Origin = nextOrigin;
        ref var kinematic = ref vehicleState.Kinematic;
        kinematic.PositionPhys = positionBub - nextOrigin.PositionBub;
        kinematic.VelocityPhys = velocityBub - nextOrigin.VelocityBub;
        SetAttitude(vehicleState, body2Cce, bodyRates);
        ApplyStateVectors(vehicleState, in stateVectors);
    }

    /// <summary>
    /// Writes an attitude given against CCE and body rates into the physics states, in the
    /// origin's frame (relative to the spinning body in CCF).
    /// </summary>
    private static void SetAttitude(VehicleUpdateState vehicleState, doubleQuat body2Cce, double3 bodyRates)
    {
        ref readonly var origin = ref vehicleState.Origin;
        ref var kinematic = ref vehicleState.Kinematic;
        var body2Phys = doubleQuat.Concatenate(body2Cce, QuaternionEx.Inverse(origin.GetBub2Cce()));
        kinematic.Body2Phys = QuaternionEx.NormalizeOrIdentity(body2Phys);
        var angularVelocityPhys = Double3Ex.Transform(bodyRates, kinematic.Body2Phys);
        if (origin.BubFrame.IsCcf())
            angularVelocityPhys -= origin.Parent.GetAngularVelocityCci();
        kinematic.AngularVelocityPhys = angularVelocityPhys;
    }

    /// <summary>
    /// A vehicle asleep on the surface turns with it: it keeps its place in the rotating frame and
    /// is at rest there, while the ground (or the water it floats on) holds up its weight, which
    /// is what its accelerometer reads.
    /// </summary>
    private void ApplySurfaceMotion(VehicleUpdateState vehicleState, in BubbleOrigin nextOrigin, ref KinematicMeasurements kinematicMeasurements, bool isFloating)
    {
        vehicleState.UpdateToPropagatedOrigin(nextOrigin);
        ref var kinematic = ref vehicleState.Kinematic;
        kinematic.VelocityPhys = double3.Zero;
        kinematic.AngularVelocityPhys = double3.Zero;

        var states = vehicleState.GetNewStates();
        states.UpdateActivity(kinematicMeasurements.DeltaTime);
        RecomputeEnvironment(vehicleState);

        // Floating on water keeps the vehicle's draft: it follows the ocean surface radially.
        ref readonly var environment = ref vehicleState.GetReadOnlyEnvironment();
        if (isFloating && environment.OceanRadius > 0.0)
        {
            var positionCcf = nextOrigin.PositionBub + kinematic.PositionPhys;
            var radius = positionCcf.Length();
            var draft = (double)vehicleState.GetReadOnlyProps().Draft;
            var target = environment.OceanRadius - draft;
            if (radius > 0.0 && double.IsFinite(target))
                kinematic.PositionPhys += positionCcf / radius * (target - radius);
        }

        var supportPhys = -environment.GravitationBub;
        var supportBody = supportPhys.Transform(kinematic.Body2Phys.Inverse());
        kinematicMeasurements.AccelerationBody += supportBody * kinematicMeasurements.DeltaTime;
    }

    /// <summary>
    /// A kitten parked on a ladder rides its host rigidly at the offset frozen when it parked.
    /// </summary>
    private void ApplyLadderParkedMotion(VehicleUpdateState kittenState)
    {
        if (!TryResolveLadderHost(kittenState, out var hostState))
            return;

        ref var hostKinematic = ref hostState.Kinematic;
        ref var kittenKinematic = ref kittenState.Kinematic;
        LadderPark.ApplyOffset(kittenState.LadderParkOffsetHostBody, kittenState.LadderParkKitten2HostBody,
            hostKinematic.PositionPhys, hostKinematic.Body2Phys, hostKinematic.VelocityPhys, hostKinematic.AngularVelocityPhys,
            out var positionPhys, out var body2Phys, out var velocityPhys, out var angularVelocityPhys);
        kittenKinematic.PositionPhys = positionPhys;
        kittenKinematic.Body2Phys = body2Phys;
        kittenKinematic.VelocityPhys = velocityPhys;
        kittenKinematic.AngularVelocityPhys = angularVelocityPhys;
    }

    #endregion

    #region Measurements and loads

    /// <summary>
    /// Adds a substep's velocity changes to the frame's totals and updates the structural loads:
    /// the load factor of the substep's non-gravitational acceleration, smoothed at the structure's
    /// response speed, and the dynamic pressure of the air (or water) the vehicle moves through.
    /// </summary>
    private static void IngestStepKinematicMeasurements(VehicleUpdateState vehicleState, ReadOnlyPhysicsStates states,
        ref KinematicMeasurements stepMeasurements, double dt)
    {
        if (dt <= 0.0)
            return;

        var total = vehicleState.UpdateData.NewKinematicMeasurements ?? new KinematicMeasurements(0.0);
        total.DeltaTime += dt;
        total.AccelerationBody += stepMeasurements.AccelerationBody;
        total.AngularAccelerationBody += stepMeasurements.AngularAccelerationBody;
        total.DeltaVelocityCci += stepMeasurements.DeltaVelocityCci;
        vehicleState.UpdateData.NewKinematicMeasurements = total;

        var loadFactor = VehicleStructuralLimits.ComputeLoadFactor(LadderFollowOwnsBody(vehicleState),
            stepMeasurements.AccelerationBody.Length() / dt);
        var response = 1.0 - Math.Exp(-VehicleStructuralLimits.StructuralResponseSpeed * dt);
        vehicleState.FilteredGLoad += (loadFactor - vehicleState.FilteredGLoad) * response;
        vehicleState.PeakGLoad = Math.Max(vehicleState.PeakGLoad, vehicleState.FilteredGLoad);

        var airVelocitySqr = states.Origin.BubFrame.IsCcf()
            ? (states.Origin.VelocityBub + states.Kinematic.VelocityPhys).LengthSquared()
            : 0.0;
        var immersed = states.Environment.OceanVolume > 0.0;
        var density = immersed ? states.Environment.OceanDensity : states.Environment.AtmosphericDensity;
        var dynamicPressure = 0.5 * density * airVelocitySqr;
        vehicleState.PeakDynamicPressure = Math.Max(vehicleState.PeakDynamicPressure, dynamicPressure);
    }

    /// <summary>
    /// Turns the frame's velocity-change totals into accelerations over the frame, stages the
    /// structural load, and raises the vehicle's destruction when the load passed its limits.
    /// </summary>
    private void FinalizeFrameMeasurements(VehicleUpdateState vehicleState, double frameDt)
    {
        var total = vehicleState.UpdateData.NewKinematicMeasurements ?? new KinematicMeasurements(frameDt);
        var dt = total.DeltaTime > 0.0 ? total.DeltaTime : frameDt;
        if (dt > 0.0)
        {
            total.AccelerationBody /= dt;
            total.AngularAccelerationBody /= dt;
        }

        total.DeltaTime = frameDt;
        vehicleState.UpdateData.NewKinematicMeasurements = total;

        // A loaded burn counts the velocity change from its ignition on.
        if (vehicleState.FlightComputer?.Burn is { } burn && SimStep.NextTime >= burn.IgnitionTime)
            burn.DeltaVAccumCci += float3.Pack(total.DeltaVelocityCci);

        ref readonly var props = ref vehicleState.GetReadOnlyProps();
        ref readonly var environment = ref vehicleState.GetReadOnlyEnvironment();
        var hydrodynamic = environment.OceanVolume > 0.0;
        var maxGLoad = VehicleStructuralLimits.EffectiveMaxGLoad(props.BoundingSphereRadiusBody);
        vehicleState.UpdateData.NewStructuralLoad = new StructuralLoad
        {
            PeakGLoad = vehicleState.PeakGLoad,
            MaxGLoad = maxGLoad,
            PeakDynamicPressure = vehicleState.PeakDynamicPressure,
            MaxDynamicPressure = VehicleStructuralLimits.MaxDynamicPressure,
            IsPressureHydrodynamic = hydrodynamic,
        };

        if (vehicleState.DestructionEvent != null || props.Situation.IsOnRails())
            return;

        VehicleDestructionCause? cause = null;
        if (vehicleState.PeakGLoad > maxGLoad)
            cause = VehicleDestructionCause.ExcessiveGForce;
        else if (vehicleState.PeakDynamicPressure > VehicleStructuralLimits.MaxDynamicPressure)
            cause = hydrodynamic ? VehicleDestructionCause.HydrodynamicForces : VehicleDestructionCause.AerodynamicForces;

        if (cause is { } destructionCause)
        {
            vehicleState.DestructionEvent = new VehicleDestructionEvent
            {
                Cause = destructionCause,
                PeakGLoad = (float)vehicleState.PeakGLoad,
                PeakDynamicPressure = (float)vehicleState.PeakDynamicPressure,
            };
        }
    }

    #endregion

    #region Environment and rails

    /// <summary>
    /// The vehicle's surroundings at its current place: gravity always, and within the body's
    /// physics radius (in the surface frame) the atmosphere, terrain and ocean under it and how
    /// deep it sits in water. Ocean contact follows the immersion.
    /// </summary>
    private static void RecomputeEnvironment(VehicleUpdateState vehicleState)
    {
        var states = vehicleState.GetNewStates();
        ref var environment = ref states.Environment;
        ref readonly var origin = ref vehicleState.Origin;
        if (!ReferenceEquals(environment.ClosestParent, origin.Parent) && origin.Parent != null)
            environment.SetClosestParent(origin.Parent);
        if (environment.ClosestParent == null)
            return;

        PhysicsStates.GetStatesCcf(in origin, in vehicleState.Kinematic, out var positionCcf, out _, out _);
        if (origin.BubFrame.IsCcf() && positionCcf.Length() <= environment.PhysicsRadius)
        {
            environment.RecomputePositionalValues(origin.Time, origin.Parent, positionCcf, in states.Props);
        }
        else
        {
            PhysicsStates.GetStatesCci(in origin, in vehicleState.Kinematic, out var positionCci, out _, out _);
            environment.ResetPositionalEnvironmentValues(origin.Time, origin.Parent, positionCci,
                positionCcf.Length() <= environment.PhysicsRadius);
        }

        ref var props = ref states.Props;
        props.Situation = props.Situation.WithOceanContact(environment.OceanVolume > 0.0);
    }

    /// <summary>
    /// Whether anything asks the vehicle to be stepped by physics this frame: its actuators, a
    /// kitten's input, a collision last frame, air or water around it, an attitude hold, or the
    /// global switch.
    /// </summary>
    private static bool WantsPhysics(VehicleUpdateState vehicleState)
    {
        ref readonly var environment = ref vehicleState.GetReadOnlyEnvironment();
        ref readonly var props = ref vehicleState.GetReadOnlyProps();
        return _forceOffRails
               || ComputeThrustAccelBound(vehicleState) > 0.0
               || KittenWantsWake(vehicleState)
               || vehicleState.HadVehicleContactThisFrame
               || vehicleState.FlightComputer?.AttitudeMode == FlightComputerAttitudeMode.Auto
               || (!props.Situation.HasAnyContact() && environment.AtmosphericDensity > 0f);
    }

    /// <summary>
    /// A vehicle on rails that physics is asked for leaves the rails before the step.
    /// </summary>
    private static void WakeIfNeeded(VehicleUpdateState vehicleState)
    {
        if (vehicleState.GetReadOnlyProps().Situation.IsOnRails() && !IsLadderParked(vehicleState) && WantsPhysics(vehicleState))
            vehicleState.GetNewProps().SetOnRails(false);
    }

    /// <summary>
    /// After a physics frame a quiet vehicle goes back on rails: asleep on the terrain once it has
    /// rested long enough, or coasting when it is alone, out of the air and its orbit stays above
    /// the terrain band. A coast that is not yet clear is checked again a little later.
    /// </summary>
    private void TryPutOnRails(VehicleUpdateState vehicleState)
    {
        ref readonly var props = ref vehicleState.GetReadOnlyProps();
        if (props.Situation.IsOnRails() || WantsPhysics(vehicleState) || IsLadderParked(vehicleState))
            return;

        if (props.Situation.HasTerrainContact())
        {
            if (props.MotionlessTime >= SURFACE_SLEEP_SECONDS)
                vehicleState.GetNewProps().SetOnRails(true);
            return;
        }

        if (props.Situation.HasAnyContact() || NumVehicles > 1 || SimStep.NextTime < vehicleState.NextCoastRailCheckTime)
            return;

        ref readonly var environment = ref vehicleState.GetReadOnlyEnvironment();
        var orbit = vehicleState.CurrentOrbit;
        var clear = orbit.Periapsis > environment.PhysicsRadius + props.BoundingSphereRadiusBody;
        if (clear)
            vehicleState.GetNewProps().SetOnRails(true);
        else
            vehicleState.NextCoastRailCheckTime = SimStep.NextTime + CoastRailRecheckSeconds;
    }

    #endregion

    #region Single vehicle

    /// <summary>
    /// A lone vehicle: asleep on the surface it turns with the body (its origin first taking the
    /// frame its place asks for, the rotating one near the surface), coasting on rails it follows
    /// its orbit and spins torque-free, and otherwise it is stepped by physics like a crowded
    /// bubble.
    /// </summary>
    private void ApplySingleVehicleMotion(VehicleUpdateState vehicleState)
    {
        if (SimStep.DeltaTime <= 0.0)
            return;

        RecomputeEnvironment(vehicleState);
        WakeIfNeeded(vehicleState);
        var situation = vehicleState.GetReadOnlyProps().Situation;
        if (!situation.IsOnRails())
        {
            ApplyFullPhysics();
            return;
        }

        var dt = SimStep.DeltaTime;
        vehicleState.UpdateModules(SimStep);
        if (situation.HasAnyContact())
        {
            UpdateOriginFrame();
            var measurements = new KinematicMeasurements(dt);
            ApplySingleSurfaceMotion(SimStep.NextTime, vehicleState, ref measurements, situation.IsFreeInOcean());
            IngestStepKinematicMeasurements(vehicleState, vehicleState.GetReadOnlyStates(), ref measurements, dt);
        }
        else
        {
            ApplyCoastingRotation(vehicleState);
            var body2Cce = vehicleState.UpdateData.NewBody2Cce;
            var bodyRates = vehicleState.UpdateData.NewBodyRates;
            ApplySingleFreefallMotion(SimStep.NextTime, vehicleState);
            if (body2Cce is { } attitude)
                SetAttitude(vehicleState, attitude, bodyRates ?? double3.Zero);
            RecomputeEnvironment(vehicleState);
            var measurements = new KinematicMeasurements(dt);
            IngestStepKinematicMeasurements(vehicleState, vehicleState.GetReadOnlyStates(), ref measurements, dt);
        }

        FinalizeFrameMeasurements(vehicleState, dt);
        StageTerrainPatch(vehicleState);
    }

    /// <summary>
    /// Torque-free rotation over the step, by the shape of the vehicle's inertia: uniform spin,
    /// the axisymmetric precession, or the asymmetric closed form. Nothing turns without rates.
    /// </summary>
    private void ApplyCoastingRotation(VehicleUpdateState vehicleState)
    {
        var states = vehicleState.GetReadOnlyStates();
        var bodyRates = states.GetBodyRates();
        if (bodyRates.IsExactlyZero() || bodyRates.IsNaN())
        {
            vehicleState.UpdateData.NewBody2Cce = states.GetBody2Cce();
            vehicleState.UpdateData.NewBodyRates = bodyRates;
            return;
        }

        var axes = VehiclePropertiesEx.SolvePrincipalAxes(states.Props.TotalMassPropsAsmb.Props.Inertia);
        var axisX = Double3Ex.Transform(double3.UnitX, axes.Paf2Body);
        var axisY = Double3Ex.Transform(double3.UnitY, axes.Paf2Body);
        var axisZ = Double3Ex.Transform(double3.UnitZ, axes.Paf2Body);
        switch (axes.InertiaType)
        {
            case InertiaType.Axisymmetric:
                // The solver puts the distinct moment on Z; the rotation wants it on X.
                ApplyEulerPoinsotRotationAxisymmetric(SimStep.NextTime, vehicleState, states,
                    AxesToQuat(axisZ, axisX, axisY), new double3(axes.InertiaPaf.Z, axes.InertiaPaf.X, axes.InertiaPaf.Y));
                break;
            case InertiaType.Asymmetric:
                // Smallest, largest, then the middle moment; the middle axis is flipped to stay
                // right-handed.
                ApplyEulerPoinsotRotationAsymmetric(SimStep.NextTime, vehicleState, states,
                    AxesToQuat(axisX, axisZ, -axisY), new double3(axes.InertiaPaf.X, axes.InertiaPaf.Z, axes.InertiaPaf.Y));
                break;
            default:
                ApplyEulerPoinsotRotationIsoinertial(SimStep.NextTime, vehicleState, states);
                break;
        }

        // A degenerate solve falls back to spinning on at the current rates.
        if (vehicleState.UpdateData.NewBody2Cce is not { } attitude || attitude.IsNaN()
            || vehicleState.UpdateData.NewBodyRates is not { } rates || rates.IsNaN())
        {
            vehicleState.UpdateData.NewBody2Cce = ConstantRotation(SimStep.DeltaTime, bodyRates, states.GetBody2Cce());
            vehicleState.UpdateData.NewBodyRates = bodyRates;
        }

        static doubleQuat AxesToQuat(double3 x, double3 y, double3 z) => doubleQuat.CreateFromRotationMatrix(new double4x4(
            x.X, x.Y, x.Z, 0,
            y.X, y.Y, y.Z, 0,
            z.X, z.Y, z.Z, 0,
            0, 0, 0, 1));
    }

    #endregion

    #region Post work

    /// <summary>
    /// After the step: the vehicle's orbit, flight plan and burn plans follow what happened. A
    /// vehicle that coasted on its orbit keeps it and only has its plan's impact search and
    /// encounter scan advanced; a vehicle moved by physics gets the orbit of its new state (with
    /// a rebuilt plan while it flies free). Burn plans are predicted again when out of date. The
    /// attitude of a physics-driven vehicle is staged from its states. With time stopped only the
    /// burn plans edited meanwhile are predicted again.
    /// </summary>
    private void RunVehiclePostWorkInner(VehicleUpdateState vehicleState)
    {
        if (SimStep.DeltaTime <= 0.0)
        {
            if (vehicleState.FlightComputer.BurnPlan is { HasActiveBurns: true, FlightPlansOutOfDate: true })
                vehicleState.RecalculateBurnPlan();
            return;
        }

        var hash = vehicleState.ReadOnlyVehicle.Hash;
        ref readonly var props = ref vehicleState.GetReadOnlyProps();
        var coasted = vehicleState.UpdateData.NewStateVectors != null && vehicleState.UpdateData.NewFlightPlan == null;
        var replanned = false;
        if (coasted)
        {
            if (TickPlanVerification(vehicleState))
            {
                vehicleState.RecalculateFlightPlan(true);
                replanned = true;
            }
        }
        else if (vehicleState.UpdateData.NewFlightPlan == null)
        {
            var states = vehicleState.GetReadOnlyStates();
            var orbit = PhysicsStates.ComputeOrbit(in states.Origin, in states.Kinematic, vehicleState.CurrentOrbit.OrbitLineColor);
            var flying = !props.Situation.HasAnyContact();
            vehicleState.SetCurrentOrbit(orbit, hash, flying);
            if (flying)
                vehicleState.RecalculateFlightPlan(false);
            replanned = true;

            if (!props.Situation.IsOnRails() || vehicleState.UpdateData.NewBody2Cce == null)
            {
                vehicleState.UpdateData.NewBody2Cce = states.GetBody2Cce();
                vehicleState.UpdateData.NewBodyRates = states.GetBodyRates();
            }
        }

        var burnPlan = vehicleState.FlightComputer.BurnPlan;
        if (burnPlan.HasActiveBurns && (burnPlan.FlightPlansOutOfDate || replanned))
            vehicleState.RecalculateBurnPlan();
    }

    /// <summary>
    /// Hands the worker's terrain patch to the main thread for its debug view.
    /// </summary>
    private static void StageTerrainPatch(VehicleUpdateState vehicleState)
    {
        var patch = vehicleState.TerrainPatchState;
        var updateData = vehicleState.UpdateData;
        updateData.NewTerrainPatchAnchor = patch.Anchor;
        updateData.NewTerrainCoarseMode = patch.IsCoarseMode;
        updateData.NewTerrainGuardExtension = patch.GuardExtensionDistance;
        if (!patch.Anchor.IsValid)
            return;
        if (updateData.NewTerrainPatchVerticesCcf.Length != patch.VertexPositionsCcf.Length)
            updateData.NewTerrainPatchVerticesCcf = new double3[patch.VertexPositionsCcf.Length];
        Array.Copy(patch.VertexPositionsCcf, updateData.NewTerrainPatchVerticesCcf, patch.VertexPositionsCcf.Length);
    }

    #endregion

    #region Step frames

    /// <summary>Opens a physics frame for a bubble stepped in segments.</summary>
    public void BeginStepFrame()
    {
        IsResultsReady = false;
        if (SimStep.DeltaTime > 0.0 && NumVehicles > 0)
            FullPhysicsBeginFrame();
    }

    /// <summary>Steps the open frame up to <paramref name="targetTime"/>.</summary>
    public void StepFrameTo(UniverseTime targetTime)
    {
        if (SimStep.DeltaTime <= 0.0 || NumVehicles <= 0)
            return;
        var frameTime = Math.Min((targetTime - SimStep.PreviousTime).Seconds(), SimStep.DeltaTime);
        FullPhysicsStepUntil(frameTime, targetTime);
    }

    /// <summary>Closes the frame opened by <see cref="BeginStepFrame"/>.</summary>
    public void EndStepFrame()
    {
        if (SimStep.DeltaTime > 0.0 && NumVehicles > 0)
            FullPhysicsEndFrame();
    }

    #endregion
}
