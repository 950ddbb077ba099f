using System;
using BepuPhysics;
using CommunityToolkit.HighPerformance.Buffers;
using Ellatix.Numerics;
using DORDEREN.Concurrency;

namespace DORDEREN;

public sealed partial class PhysicsBubble
{
    /// <summary>A remaining step shorter than this is folded into the substep before it.</summary>
    private const double STEP_TIME_EPSILON = 1e-9;

    /// <summary>Shortest substep of the free (unconstrained) integration.</summary>
    private const double MIN_FREE_SUBSTEP = 1e-3;

    /// <summary>Solver substeps per Bepu timestep, as the constraint sim's solve description sets.</summary>
    private const int BEPU_SOLVER_SUBSTEPS = 1;

    /// <summary>Reused per-substep motion snapshots for the constrained pass, one per vehicle.</summary>
    private MotionState[] _motionSnapshots = [];

    #region Frame

    /// <summary>
    /// Readies every vehicle for the frame: its surroundings, waking those physics is asked for,
    /// fresh nozzle statistics and measurement totals, the kittens' ladder parking and contact
    /// suppression, and a first flight computer pass, whose earliest requested wake-up is
    /// returned in <paramref name="currentValue"/>.
    /// </summary>
    private void FullPhysicsPreStep(out double currentValue)
    {
        UpdateOriginFrame();
        foreach (var vehicleState in _vehicleStates)
        {
            RecomputeEnvironment(vehicleState);
            WakeIfNeeded(vehicleState);
            vehicleState.ClearRocketNozzleStatistics();
            vehicleState.UpdateData.NewKinematicMeasurements = null;
        }

        RefreshLadderSuppressionPairs();
        UpdateLadderParkStates(_stepCurrentTime.Seconds());
        currentValue = RunFlightComputers();
    }

    /// <summary>
    /// Advances the frame until <paramref name="dt"/> seconds past its start, ending at
    /// <paramref name="targetTime"/>. Each substep is as long as the flight computers' next
    /// wake-up, the vehicles' own limits (spin, buoyancy) and, while contacts are possible, the
    /// contact rate allow. A substep runs the modules, gathers each vehicle's forces and moves
    /// the vehicles, through the constraint sim when contacts are possible and by free
    /// integration otherwise; then propellant is drawn and the flight computers run when due.
    /// </summary>
    private void FullPhysicsStepUntil(double dt, UniverseTime targetTime)
    {
        var minDt = MIN_FREE_SUBSTEP;
        while (dt - _intraStepTime > STEP_TIME_EPSILON && NumVehicles > 0)
        {
            var remaining = dt - _intraStepTime;
            var constrained = NeedsContacts();
            var subDt = constrained ? 1.0 / CONTACT_PHYSICS_RATE : remaining;
            if (_nextFlightComputerTime > _intraStepTime)
                subDt = Math.Min(subDt, _nextFlightComputerTime - _intraStepTime);
            foreach (var vehicleState in _vehicleStates)
                subDt = Math.Min(subDt, vehicleState.GetNewStates().ComputeTimestep(minDt, subDt));
            subDt = Math.Clamp(subDt, Math.Min(minDt, remaining), remaining);
            if (remaining - subDt < STEP_TIME_EPSILON)
                subDt = remaining;

            var last = subDt >= remaining;
            var subStep = new SimStep
            {
                PreviousTime = _stepCurrentTime,
                NextTime = last ? targetTime : _stepCurrentTime + subDt,
                DeltaTime = subDt,
            };

            UpdateVehicleModules(in subStep);
            foreach (var vehicleState in _vehicleStates)
                ComputeVehicleDisturbances(vehicleState, subDt);

            if (constrained)
            {
                FullPhysicsConstrainedStep(in subStep);
            }
            else
            {
                var context = new PhysicsContext(subStep)
                {
                    CurrentTime = _stepCurrentTime,
                    IntraStepTime = _intraStepTime,
                    TotalDeltaTime = dt,
                };
                FullPhysicsUnconstrainedStep(ref context, in subStep);
            }

            foreach (var vehicleState in _vehicleStates)
            {
                vehicleState.ConsumePropellantFromActiveNozzles(0.0, subDt);
                vehicleState.AccumulateRocketNozzleStepData((float)subDt);
                RecomputeEnvironment(vehicleState);
            }

            _intraStepTime += subDt;
            _stepCurrentTime = subStep.NextTime;
            PhysicsStepDiagnostics.Segments++;

            if (_intraStepTime + STEP_TIME_EPSILON >= _nextFlightComputerTime && dt - _intraStepTime > STEP_TIME_EPSILON)
            {
                var wake = RunFlightComputers();
                _nextFlightComputerTime = _intraStepTime + Math.Max(_minFlightComputerDeltaTime, wake);
            }
        }
    }

    /// <summary>
    /// Closes the frame: nozzle statistics over the frame, the frame's measurements, loads and
    /// destruction checks, quiet vehicles back on rails, the terrain patch for the main thread,
    /// and the origin snapped back onto its leader when it drifted.
    /// </summary>
    private void FullPhysicsEndFrame()
    {
        var frameDt = SimStep.DeltaTime;
        foreach (var vehicleState in _vehicleStates)
        {
            vehicleState.FinalizeRocketNozzleStatistics((float)frameDt);
            FinalizeFrameMeasurements(vehicleState, frameDt);
            TryPutOnRails(vehicleState);
            StageTerrainPatch(vehicleState);
        }

        if (NumVehicles > 0 && !_vehicleStates[0].Kinematic.IsAtOrigin())
            SnapOriginToLeader(_vehicleStates[0].GetReadOnlyStates());
        _terrainClearUntil = SimStep.NextTime;
    }

    #endregion

    #region Substep parts

    /// <summary>
    /// Whether this substep needs the constraint sim: a vehicle touching or near the terrain in
    /// the surface frame, a kitten the sim steers, or two vehicles that may touch within the
    /// substep.
    /// </summary>
    private bool NeedsContacts()
    {
        if (ConstraintSim is { IsAnyConstrained: true })
            return true;

        if (Origin.BubFrame.IsCcf())
        {
            foreach (var vehicleState in _vehicleStates)
            {
                ref readonly var props = ref vehicleState.GetReadOnlyProps();
                if (props.Situation.HasAnyContact() || LadderFollowOwnsBody(vehicleState))
                    return true;

                ref readonly var environment = ref vehicleState.GetReadOnlyEnvironment();
                if (!environment.InPhysicsRadius || environment.ClosestParent is not Celestial)
                    continue;

                PhysicsStates.GetStatesCcf(in vehicleState.Origin, in vehicleState.Kinematic, out var positionCcf, out var velocityCcf, out _);
                var altitude = positionCcf.Length() - Math.Max(environment.TerrainRadius, environment.OceanRadius) - props.BoundingSphereRadiusBody;
                if (altitude < Math.Max(CONTACT_ALTITUDE_MARGIN, velocityCcf.Length() * CONTACT_LOOKAHEAD_SECONDS))
                    return true;
            }
        }

        if (NumVehicles > 1)
        {
            ComputeBubbleUnconstrainedTime(1.0 / CONTACT_PHYSICS_RATE, out var anyPairNearContact);
            if (anyPairNearContact)
                return true;
        }

        return false;
    }

    /// <summary>
    /// One substep of every vehicle's modules (controllers, cores, nozzles, power, animations) and
    /// the nozzles that push during it.
    /// </summary>
    private void UpdateVehicleModules(in SimStep subStep)
    {
        var slots = PinnedBuffers.Get(ref _updateModulesJobBuffer, _vehicleStates.Count);
        for (var i = 0; i < slots.Length; i++)
            slots[i] = new UpdateModulesJob(subStep, 0.0, i);
        ForEachVehicleParallel(slots);
    }

    /// <summary>
    /// The vehicle's forces for the substep: gravity and the frame's terms, air and water, and the
    /// thrust of its firing nozzles at their share of the substep.
    /// </summary>
    private static void ComputeVehicleDisturbances(VehicleUpdateState vehicleState, double dt)
    {
        ref var disturbances = ref vehicleState.Disturbances[0];
        disturbances = new Disturbances();
        var states = vehicleState.GetNewStates();
        states.ComputeEnvironmentDisturbances(ref disturbances, dt, vehicleState.ChuteCdA);

        foreach (var nozzle in vehicleState.GetActiveNozzles())
        {
            var share = nozzle.ComputeThrustMod(0.0, dt);
            if (share <= 0f)
                continue;
            disturbances.AddPrecomputedForceBody(nozzle.ForceBody * share, nozzle.TorqueBody * share);
            disturbances.TotalMassRate += nozzle.PropellantMassFlowRate * share;
        }
    }

    /// <summary>
    /// Runs the flight computer of every vehicle physics steps: navigation from its current
    /// states, its inputs, and the commands it leaves for the actuators. Returns the soonest
    /// wake-up any of them asked for; vehicles flown by hand ask for every pass.
    /// </summary>
    private double RunFlightComputers()
    {
        var wake = double.PositiveInfinity;
        foreach (var vehicleState in _vehicleStates)
        {
            if (vehicleState.GetReadOnlyProps().Situation.IsOnRails() || vehicleState.FlightComputer == null)
                continue;

            var vehicle = vehicleState.ReadOnlyVehicle;
            var ctrl2Body = vehicleState.FlightComputerNavigation.Ctrl2Body;
            if (ctrl2Body.LengthSquared() <= 0.0)
                ctrl2Body = doubleQuat.Identity;
            var parent = vehicleState.Origin.Parent;
            var nav = FlightComputerNavigation.CreateFromPhysicsStates(parent, vehicleState.GetReadOnlyStates(), ctrl2Body,
                vehicle.CtrlOriginBody, vehicle.Target, vehicle.TargetPart);
            vehicleState.FlightComputerNavigation = nav;

            var flightComputer = vehicleState.FlightComputer;
            ref readonly var props = ref vehicleState.GetReadOnlyProps();
            flightComputer.AmbientPressure = vehicleState.GetReadOnlyEnvironment().AtmosphericPressure;
            flightComputer.MaxGLoad = (float)VehicleStructuralLimits.EffectiveMaxGLoad(props.BoundingSphereRadiusBody);
            flightComputer.CenterOfMassAsmb = props.CenterOfMassAsmb;

            var inputs = FlightComputerInputsFor(vehicleState);
            vehicleState.FlightComputer.ComputeControl(in nav, in inputs, ref vehicleState.FlightComputerOutput);
            PhysicsStepDiagnostics.FlightComputerRuns++;

            var vehicleWake = vehicleState.FlightComputerOutput.NextWakeupDeltaTime;
            if (inputs.ThrusterCommandFlags != ThrusterMapFlags.None || vehicleState.IsKitten)
                vehicleWake = Math.Min(vehicleWake, _minFlightComputerDeltaTime);
            wake = Math.Min(wake, vehicleWake);
        }

        return double.IsFinite(wake) ? Math.Max(wake, 0.0) : double.PositiveInfinity;
    }

    /// <summary>
    /// One substep through the constraint sim: the bodies take the vehicles' states and forces,
    /// kittens their locomotion servos, contacts are solved, and the vehicles take the bodies'
    /// states back, with the velocity changes contacts and forces gave and whether they still
    /// touch the terrain.
    /// </summary>
    private void FullPhysicsConstrainedStep(in SimStep subStep)
    {
        var sim = InitializeConstraintSim();
        _simLastNeededTime = subStep.NextTime;
        var dt = subStep.DeltaTime;
        var time = subStep.NextTime.Seconds();

        PopulateBepuStatesFromKinematic(dt, dt);

        foreach (var vehicleState in _vehicleStates)
        {
            if (!vehicleState.IsKitten)
                continue;

            AdvanceKittenLocomotion(vehicleState, sim, time, dt);
            ref readonly var props = ref vehicleState.GetReadOnlyProps();
            vehicleState.KittenServoPrecomp = KittenServoPrecomp.Compute(in vehicleState.LocomotionCommand, in vehicleState.LocomotionTuning,
                in vehicleState.LocomotionState, time, vehicleState.KittenServoImpulseBudget, props.TotalMass,
                (float)vehicleState.Disturbances[0].GravitationMagnitude, (float)dt, BEPU_SOLVER_SUBSTEPS);
            if (vehicleState.KittenServoPrecomp.LadderActive && TryResolveLadderHostState(vehicleState, sim, out var hostState))
                FillLadderFollowPrecomp(vehicleState, hostState, sim, (float)dt);
        }

        var snapshots = PinnedBuffers.Get(ref _motionSnapshots, _vehicleStates.Count);
        for (var i = 0; i < _vehicleStates.Count; i++)
            snapshots[i] = sim.SnapshotKinematics(_vehicleStates[i]);

        BeginCollisionAvoidancePass();
        sim.Simulate(_intraStepTime, in subStep);
        EndCollisionAvoidancePass();

        var nextOrigin = PropagateOrigin(subStep.NextTime);
        for (var i = 0; i < _vehicleStates.Count; i++)
        {
            var vehicleState = _vehicleStates[i];
            var bodyRef = sim.Simulation.Bodies[vehicleState.BepuHandles.Body];
            vehicleState.Kinematic.UpdateFromBepu(in bodyRef);

            var measurements = new KinematicMeasurements(dt);
            sim.AccumulateKinematicMeasurements(vehicleState, in snapshots[i], dt, ref measurements);

            var states = vehicleState.GetNewStates();
            if (!sim.BodyHasFreshTerrainContact.Contains(vehicleState.BepuHandles.Body.Value))
                states.Props.Situation = states.Props.Situation.WithTerrainContact(false);
            states.UpdateActivity(dt);
            IngestStepKinematicMeasurements(vehicleState, states.AsReadOnly(), ref measurements, dt);
            vehicleState.UpdateToPropagatedOrigin(nextOrigin);
        }

        UpdateToPropagatedOrigin(nextOrigin);
        sim.UpdateIsAnyConstrained();
        PhysicsStepDiagnostics.VerletSteps++;
        PhysicsStepDiagnostics.VerletSeconds += dt;
    }

    #endregion

    #region Free integration

    /// <summary>
    /// One vehicle's free substep: its rigid-body motion under the substep's forces, integrated
    /// with the eighth-order Dormand–Prince step against the frame's gravity (and rotating-frame
    /// terms) at every stage, with Euler's equations for its spin. The non-gravitational velocity
    /// changes go to its measurements, and it ends on the propagated origin. Ladder-parked kittens
    /// are moved with their hosts afterwards.
    /// </summary>
    private void RunUnconstrainedVehicleStep(in UnconstrainedVehicleStepJob job)
    {
        var vehicleState = _vehicleStates[job.VehicleIdx];
        if (IsLadderParked(vehicleState))
            return;

        var dt = job.SubStep.DeltaTime;
        ref readonly var nextOrigin = ref job.NextOrigin;
        if (vehicleState.IsKitten)
            AdvanceKittenLocomotion(vehicleState, null, job.SubStep.NextTime.Seconds(), dt);

        var states = vehicleState.GetNewStates();
        ref var kinematic = ref vehicleState.Kinematic;
        ref readonly var props = ref states.Props;
        var disturbances = vehicleState.Disturbances[0];
        var inverseMass = props.TotalMass > 0f ? 1.0 / props.TotalMass : 0.0;

        var derivative = new FreeBodyDerivative
        {
            Origin = vehicleState.Origin,
            ForceBody = disturbances.ForceBody,
            TorqueBody = disturbances.TorqueBody,
            InverseMass = inverseMass,
            Inertia = props.TotalMassPropsAsmb.Props.Inertia,
            InverseInertia = props.TotalMassPropsInvAsmb.Props.Inertia,
        };

        var start = new RigidBodyState
        {
            Position = kinematic.PositionPhys,
            Velocity = kinematic.VelocityPhys,
            Body2Phys = kinematic.Body2Phys,
            BodyRates = states.AsReadOnly().GetBodyRates(),
        };
        var end = DormandPrince8.Step(ref derivative, in start, 0.0, dt);

        kinematic.PositionPhys = end.Position;
        kinematic.VelocityPhys = end.Velocity;
        kinematic.Body2Phys = end.Body2Phys;
        var angularVelocityPhys = Double3Ex.Transform(end.BodyRates, end.Body2Phys);
        if (vehicleState.Origin.BubFrame.IsCcf())
            angularVelocityPhys -= vehicleState.Origin.Parent.GetAngularVelocityCci();
        kinematic.AngularVelocityPhys = angularVelocityPhys;
        kinematic.ClampVelocities();

        var deltaVelocityBody = disturbances.ForceBody * inverseMass * dt;
        var deltaVelocityPhys = Double3Ex.Transform(deltaVelocityBody, start.Body2Phys);
        var measurements = new KinematicMeasurements(dt)
        {
            AccelerationBody = deltaVelocityBody,
            AngularAccelerationBody = end.BodyRates - start.BodyRates,
            DeltaVelocityCci = Double3Ex.Transform(deltaVelocityPhys, vehicleState.Origin.GetBub2Cci()),
        };

        states.UpdateActivity(dt);
        IngestStepKinematicMeasurements(vehicleState, states.AsReadOnly(), ref measurements, dt);
        vehicleState.UpdateToPropagatedOrigin(nextOrigin);
        PhysicsStepDiagnostics.Rk8Steps++;
        PhysicsStepDiagnostics.Rk8Seconds += dt;
    }

    /// <summary>
    /// Rigid-body rates of a vehicle flying free in the bubble: the frame acceleration at the
    /// stage's position and velocity plus the body force turned into the physics frame, and
    /// Euler's equations for the spin under the body torque. In the rotating frame the
    /// orientation turns at the body's rate relative to that frame.
    /// </summary>
    private struct FreeBodyDerivative : DormandPrince8.IDerivative
    {
        public BubbleOrigin Origin;
        public double3 ForceBody;
        public double3 TorqueBody;
        public double InverseMass;
        public BepuUtilities.Symmetric3x3 Inertia;
        public BepuUtilities.Symmetric3x3 InverseInertia;

        public readonly RigidBodyRates Evaluate(double time, in RigidBodyState state)
        {
            var acceleration = Origin.GetGravitationPhys(state.Position)
                               + Double3Ex.Transform(ForceBody * InverseMass, state.Body2Phys);
            var orientationRates = state.BodyRates;
            if (Origin.BubFrame.IsCcf())
            {
                var omega = Origin.Parent.GetAngularVelocityCci();
                var positionCcf = Origin.PositionBub + state.Position;
                var velocityCcf = Origin.VelocityBub + state.Velocity;
                acceleration -= 2.0 * double3.Cross(omega, velocityCcf) + double3.Cross(omega, double3.Cross(omega, positionCcf));
                orientationRates -= Double3Ex.Transform(omega, QuaternionEx.Inverse(state.Body2Phys));
            }

            var momentum = Multiply(in Inertia, state.BodyRates);
            var angularAcceleration = Multiply(in InverseInertia, TorqueBody - double3.Cross(state.BodyRates, momentum));
            return new RigidBodyRates
            {
                Velocity = state.Velocity,
                Acceleration = acceleration,
                Body2PhysRate = DormandPrince8.ComputeBody2PhysRate(state.Body2Phys, orientationRates),
                BodyAngularAcceleration = angularAcceleration,
            };
        }

        private static double3 Multiply(in BepuUtilities.Symmetric3x3 m, double3 v) => new(
            m.XX * v.X + m.YX * v.Y + m.ZX * v.Z,
            m.YX * v.X + m.YY * v.Y + m.ZY * v.Z,
            m.ZX * v.X + m.ZY * v.Y + m.ZZ * v.Z);
    }

    #endregion

    #region Kittens

    /// <summary>
    /// What the kitten's locomotion needs to know this tick: its speed and the part along the
    /// ground, the local up and ground normal, how upright or face-down it lies, the gravity it
    /// stands in, how much of its weight the ground carries, whether it touches the terrain and
    /// whether its RCS may fire.
    /// </summary>
    private static LocomotionFacts BuildKittenLocomotionFacts(VehicleUpdateState vehicleState, ConstraintSim constraintSim, double time, double deltaTime)
    {
        var states = vehicleState.GetReadOnlyStates();
        ref readonly var origin = ref states.Origin;
        ref readonly var kinematic = ref states.Kinematic;

        var positionParent = origin.PositionBub + kinematic.PositionPhys;
        var upPhys = Double3Ex.NormalizeOrZero(positionParent);
        var velocityPhys = states.Origin.BubFrame.IsCcf()
            ? origin.VelocityBub + kinematic.VelocityPhys
            : kinematic.VelocityPhys;
        var tangential = velocityPhys - upPhys * double3.Dot(velocityPhys, upPhys);

        var groundNormalPhys = upPhys;
        if (vehicleState.TerrainContactNormalCount > 0)
        {
            var mean = vehicleState.TerrainContactNormalSumPhys / vehicleState.TerrainContactNormalCount;
            var normal = Double3Ex.NormalizeOrZero(-double3.Unpack(in mean));
            if (!normal.IsExactlyZero())
                groundNormalPhys = normal;
        }

        var bodyUpPhys = Double3Ex.Transform(-double3.UnitZ, kinematic.Body2Phys);
        var bodyForwardPhys = Double3Ex.Transform(double3.UnitX, kinematic.Body2Phys);
        var gravity = states.Environment.GravitationBub.Length();
        if (gravity <= 0.0)
            gravity = origin.GetGravitationPhys(kinematic.PositionPhys).Length();

        var terrainContact = states.Props.Situation.HasTerrainContact();
        var supportRatio = 0f;
        if (constraintSim != null)
        {
            var handle = vehicleState.BepuHandles.Body;
            terrainContact |= constraintSim.BodyHasFreshTerrainContact.Contains(handle.Value);
            var weightImpulse = states.Props.TotalMass * gravity * deltaTime;
            if (weightImpulse > 0.0)
                supportRatio = (float)(constraintSim.BodyTerrainAccumulatedImpulse[handle] / weightImpulse);
        }

        return new LocomotionFacts
        {
            SpeedPhys = (float)velocityPhys.Length(),
            TangentialSpeedPhys = (float)tangential.Length(),
            RcsEnabled = vehicleState.FlightComputer?.RCSMode == FlightComputerRCSMode.Enabled,
            TerrainContact = terrainContact,
            Time = time,
            DeltaTime = (float)deltaTime,
            UpDirPhys = float3.Pack(upPhys),
            GroundNormalPhys = float3.Pack(groundNormalPhys),
            UprightAlignment = (float)double3.Dot(bodyUpPhys, upPhys),
            FaceDownAlignment = (float)double3.Dot(bodyForwardPhys, -upPhys),
            GravityMagnitude = (float)gravity,
            SupportRatio = supportRatio,
            Cce2Phys = floatQuat.Pack(QuaternionEx.Inverse(origin.GetBub2Cce())),
        };
    }

    #endregion
}
