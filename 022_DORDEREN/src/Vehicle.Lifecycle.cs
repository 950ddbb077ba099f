using System;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;

namespace DORDEREN;

public partial class Vehicle
{
    #region CONSTRUCTION

    /// <summary>
    /// Builds a vehicle from one of three part sources, in this order: a part whose tree it takes
    /// over, a part instance to deserialize, or none (a save fills the parts in afterwards). Its
    /// starting orbit is, in the same way, the given orbit (copied, as callers hand in the orbit of
    /// the vehicle they split from), the situation's orbit around its celestial, or the surface at
    /// the situation's location, resting on the ground under the vehicle's bounds. A vehicle
    /// without parts or a place waits for DeserializeSave. With <paramref name="register"/> the
    /// vehicle joins its system and the audio sources at once.
    /// </summary>
    protected Vehicle(
        CelestialSystem system,
        doubleQuat? body2Cce,
        double3? bodyRates,
        IParentBody? parent,
        string id,
        PartInstance? rootPartInstance,
        Part? root,
        Orbit? orbit,
        SituationTemplate? situation,
        SoundEvent? windSound,
        bool register)
        : base(system, null, id, register)
    {
        _infoBoxId = "###VehicleInfobox" + id;
        ParentPatchIdHash = KeyHash.Make(id + "#ParentPatch");
        _vehicleEmitters = [];
        _windSound = windSound ?? DefaultWindSound;
        _navBallData = new NavBallData();
        _navBallMarkerData = new NavBallMarkerData();
        _terrainDebugVerticesCcf = [];
        _kinematicMeasurements = new KinematicMeasurements(0d);
        FlightComputer = new FlightComputer();
        FlightPlan = FlightPlan.CreateUninitialized(Hash);
        FlightBurnPlansExpiry = UniverseTime.EndOfTime;
        LaunchGameTime = Universe.GetElapsedTime();
        Body2Cce = body2Cce ?? doubleQuat.Identity;
        BodyRates = bodyRates ?? double3.Zero;
        _props = new VehicleProperties
        {
            Situation = Situation.Maneuvering,
            MotionlessTime = 0f,
            Draft = 0f,
            InertMassPropsAsmb = OffsetMassProperties.Default,
        };

        if (root != null)
            Parts = root.Tree ?? PartTree.CreateFromNewPartTree(root);
        else if (rootPartInstance != null)
            Parts = PartTree.Deserialize(rootPartInstance);
        else
            Parts = new PartTree();

        // Without parts there is nothing to configure or place: the save supplies both.
        if (Parts.Root == null)
            return;

        Control.StampAll(Parts, Id, true);
        UpdateVehicleConfiguration();
        SetControlPart(Control.FindWinning(Parts.Root)?.Parent);

        var startSituation = Situation.OnRails;
        var startOrbit = orbit != null ? Orbit.CreateFrom(orbit) : null;
        if (startOrbit == null && (situation?.GetTemplate() ?? situation) is { } template)
        {
            var body = !string.IsNullOrEmpty(template.CelestialId) ? system.Get(template.CelestialId) as IParentBody : null;
            body ??= parent;
            if (body != null && template.Orbit != null)
            {
                startOrbit = Orbit.Create(body, template.Orbit.Create(body), OrbitColor);
            }
            else if (body is Celestial celestial && !string.IsNullOrEmpty(template.LocationId)
                     && celestial.GetLocation(template.LocationId) is { } location)
            {
                var start = GetInitialKinematicStateForBounds(celestial, Universe.GetElapsedTime(),
                    location.Latitude.ToDegrees(), location.Longitude.ToDegrees());
                startOrbit = start.Orbit;
                Body2Cce = start.Body2Cce;
                BodyRates = start.BodyRates;
                startSituation = Situation.Landed;
            }
        }

        if (startOrbit == null)
            return;

        _props.Situation = startSituation;
        PlaceOnOrbit(startOrbit);
        if (register)
            GameAudio.Register(this);
    }

    /// <summary>
    /// The resting state at a latitude and longitude for this vehicle's current bounds, about its
    /// centre of mass.
    /// </summary>
    private InitialKinematicState GetInitialKinematicStateForBounds(Celestial celestial, UniverseTime time, double latitude, double longitude)
    {
        var halfLengths = new double3(_props.BoundingBoxAsmb.HalfWidth, _props.BoundingBoxAsmb.HalfHeight, _props.BoundingBoxAsmb.HalfLength);
        var massToGeometry = MassToGeometryAsmb;
        return GetInitialKinematicStateForLocation(celestial, time, latitude, longitude,
            massToGeometry - halfLengths, massToGeometry + halfLengths, double3.Zero, OrbitColor);
    }

    /// <summary>
    /// Puts the vehicle on the orbit with fresh physics states: a CCI origin at the orbit's state,
    /// the vehicle at that origin at rest in it, turned by Body2Cce and spinning at BodyRates.
    /// </summary>
    private void PlaceOnOrbit(Orbit orbit)
    {
        SetFlightPlan(new FlightPlan(orbit, Hash));
        foreach (var patchedConic in FlightPlan.Patches)
            patchedConic.Orbit.UpdateCachedPoints(UpdateTaskUtils.GenerateSpacedPoints(patchedConic));

        var stateVectors = orbit.StateVectors;
        _bubbleOrigin = BubbleOrigin.CreateFrom(orbit.Parent, in stateVectors);
        var body2Cci = doubleQuat.Concatenate(Body2Cce, orbit.Parent.GetCce2Cci());
        _kinematicStates = new KinematicStates
        {
            PositionPhys = double3.Zero,
            Body2Phys = body2Cci,
            VelocityPhys = double3.Zero,
            AngularVelocityPhys = Double3Ex.Transform(BodyRates, body2Cci),
        };
        GetPhysicsStatesMutable().SetClosestParent(orbit.Parent);

        ResetFlightBurnPlanExpiry();
        UpdatePerFrameData();
    }

    #endregion

    #region CONFIGURATION

    /// <summary>
    /// Refreshes everything derived from the part tree: the inert mass (a solid box of the bounds
    /// when the parts carry none), the totals with the propellant held, the collision shape and
    /// bounds, the aerodynamic areas, the terrain patch size, the control part, the flight
    /// computer's view of the vehicle and the distant glint. The worker gets the new properties.
    /// No-op after Dispose.
    /// </summary>
    public void UpdateAfterPartTreeModification()
    {
        if (IsDisposed)
            return;

        var inert = Parts.ComputeInertMassPropertiesAsmb();
        if (!(inert.Props.Mass > 0f) || !float.IsFinite(inert.Props.Mass))
            inert = ComputeFallbackVehicleMassPropsAsmb();
        _props.InertMassPropsAsmb = inert.EnsureNonzero();
        _props.RecomputeMassProperties(Parts.SubstanceStores, Parts.Moles.States);

        UpdateCollisionGeometry();
        _props.RecomputeAerodynamicProperties();
        ResizeTerrainPatch();

        ValidateControlPart();
        if (ControlPart == null)
            SetControlPart(Control.FindWinning(Parts.Root)?.Parent);

        FlightComputer.ReadUpdatedVehicleConfiguration(this);
        UpdateDistantGlintCurves();

        _threadWorkerUpdateState.UpdateData.NewVehicleProperties = _props;
    }

    /// <summary>
    /// Gives the worker's terrain patch the resolution the vehicle's size asks for, with new patch
    /// shapes; the patch is then rebuilt on its next update.
    /// </summary>
    private void ResizeTerrainPatch()
    {
        var state = _threadWorkerUpdateState;
        var quadResolution = TerrainPatch.GetDesiredQuadResolution(_props.BoundingSphereRadiusBody);
        if (state.TerrainPatchState.QuadResolution == quadResolution)
            return;

        state.TerrainPatchState.Configure(quadResolution);
        TerrainPatch.Reset(state.TerrainPatchState);
        using (var unlock = ConstraintSim.UnlockShapes())
        {
            state.BepuHandles.DisposeTerrainShapes(in unlock);
            state.BepuHandles.CreateTerrainPatch(in unlock, quadResolution);
        }

        state.UpdateData.NewTerrainPatchVerticesCcf = new double3[TerrainPatch.GetVertexCount(quadResolution)];
    }

    /// <summary>
    /// The worker's terrain patch, once it has been anchored on a surface.
    /// </summary>
    public bool TryGetTerrainPatch(out TerrainPatchState patch)
    {
        patch = _threadWorkerUpdateState.TerrainPatchState;
        return patch.Anchor.IsValid;
    }

    #endregion

    #region WORKER

    /// <summary>
    /// Hands the main thread's inputs to the worker for the step: the manual controls (the throttle
    /// moved by the held throttle keys), whether the player flies this vehicle, the committed states
    /// to step from (with the flight computer they start with) and the flight computer's navigation
    /// from those states.
    /// </summary>
    public virtual void PrepareWorker(SimStep simStep)
    {
        var throttleStep = MAIN_ENGINE_THROTTLE_SENSITIVITY * (float)Program.GetPlayerDeltaTime();
        if ((_engineFlags & EngineFlags.ThrottleUp) != 0)
            _manualControlInputs.EngineThrottle = float.Min(_manualControlInputs.EngineThrottle + throttleStep, 1f);
        if ((_engineFlags & EngineFlags.ThrottleDown) != 0)
            _manualControlInputs.EngineThrottle = float.Max(_manualControlInputs.EngineThrottle - throttleStep, 0f);

        var state = _threadWorkerUpdateState;
        state.ManualControlInputs = _manualControlInputs;
        state.IsControlled = Program.ControlledVehicle == this;
        state.IsKitten = this is KittenEva;
        state.UpdateData.Prepare(in _bubbleOrigin, in _kinematicStates, FlightComputer);

        if (FlightPlan.Patches.Count > 0 && _bubbleOrigin.Parent != null)
        {
            state.FlightComputerNavigation = FlightComputerNavigation.CreateFromPhysicsStates(
                _bubbleOrigin.Parent, GetPhysicsStates(), Ctrl2Body, CtrlOriginBody, Target, TargetPart);
        }
    }

    #endregion

    #region TELEPORT, SPLIT AND MERGE

    /// <summary>
    /// Moves the vehicle onto the orbit at once, optionally turned and spinning anew. It leaves its
    /// bubble (it joins one again as an orphan), drops surface contact and rails, and starts from
    /// fresh physics states at the orbit. Impact effects stay quiet for a moment afterwards.
    /// </summary>
    public void Teleport(Orbit orbit, doubleQuat? body2Cce = null, double3? bodyRates = null)
    {
        _lastTeleportTime = Program.GetPlayerTime();
        RemoveFromCurrentBubble();

        if (body2Cce is { } newBody2Cce)
            Body2Cce = newBody2Cce;
        if (bodyRates is { } newBodyRates)
            BodyRates = newBodyRates;

        _props.SetSurfaceContact(SurfaceContact.None);
        _props.SetOnRails(false);
        PlaceOnOrbit(orbit);
        _threadWorkerUpdateState.InitializeUpdateData();
    }

    /// <summary>
    /// Separates the vehicle at a connector: the side below the connector in the part tree leaves
    /// as a new vehicle (named Id_N), its root turned back to identity as the editor does. Both
    /// keep the orbit at their own new centres of mass, and the impulse pushes them apart along the
    /// line between those centres. Crew in the leaving seats move with it. Null when the connector
    /// joins no part or not along a tree edge. <paramref name="combinedToSplit"/> maps the combined
    /// vehicle's assembly frame onto the new vehicle's.
    /// </summary>
    public Vehicle? Split(Part.Connector connector, float impulse, out PoseChange combinedToSplit)
    {
        combinedToSplit = PoseChange.Identity;
        var part = connector.Parent.FullPart;
        var other = connector.Connection?.OtherPart(part);
        if (other == null || part.Tree != Parts || other.Tree != Parts)
            return null;

        Part leaving;
        if (other.TreeParent == part)
            leaving = other;
        else if (part.TreeParent == other)
            leaving = part;
        else
            return null;

        var stateVectors = Orbit.StateVectors;
        var asmb2Cci = GetAsmb2Cci();
        var combinedCenterOfMass = CenterOfMassAsmb;

        RemoveFromCurrentBubble();
        connector.Disconnect();
        if (!Parts.Split(leaving))
            return null;

        // The leaving tree is turned about its root so the root is unrotated, as in the editor.
        var rootPosition = leaving.PositionParentAsmb;
        var rotation = leaving.Tree.NormalizeRootRotation();
        var rotationBody = doubleQuat.Concatenate(rotation, Body2Cce);
        combinedToSplit = new PoseChange(rootPosition, rootPosition, rotation);

        Span<char> idBuffer = stackalloc char[Id.Length + 12];
        var newId = GenerateSplitId(idBuffer).ToString();
        var newVehicle = CreateVehicle(System, rotationBody, BodyRates, Parent, newId, leaving, Orbit);
        newVehicle.HasLaunched = HasLaunched;
        newVehicle.LaunchGameTime = LaunchGameTime;
        newVehicle._props.Situation = _props.Situation.WithOnRails(false);
        foreach (var seat in newVehicle.Crew)
            if (seat.AssignedKittenHash != KeyHash.Zero)
                Universe.KittenRoster.Find(seat.AssignedKittenHash)?.TransferToVehicle(newVehicle.Id);

        UpdateVehicleConfiguration();

        // Both centres of mass in the combined assembly frame; the leaving one is turned back.
        var leavingCenterOfMass = rootPosition + Double3Ex.Transform(newVehicle.CenterOfMassAsmb - rootPosition, doubleQuat.Inverse(rotation));
        var remainingCenterOfMass = CenterOfMassAsmb;
        var axisCci = Double3Ex.Transform(Double3Ex.NormalizeOrZero(leavingCenterOfMass - remainingCenterOfMass), asmb2Cci);
        var leavingMass = Math.Max(newVehicle.TotalMass, 1e-3f);
        var remainingMass = Math.Max(TotalMass, 1e-3f);

        var leavingOrbit = Orbit.CreateFromStateCci(Parent, stateVectors.StateTime,
            stateVectors.PositionCci + Double3Ex.Transform(leavingCenterOfMass - combinedCenterOfMass, asmb2Cci),
            stateVectors.VelocityCci + axisCci * (impulse / leavingMass), newVehicle.OrbitColor);
        var remainingOrbit = Orbit.CreateFromStateCci(Parent, stateVectors.StateTime,
            stateVectors.PositionCci + Double3Ex.Transform(remainingCenterOfMass - combinedCenterOfMass, asmb2Cci),
            stateVectors.VelocityCci - axisCci * (impulse / remainingMass), OrbitColor);

        newVehicle.Teleport(leavingOrbit, rotationBody, BodyRates);
        Teleport(remainingOrbit, Body2Cce, BodyRates);
        Parent.Children.Add(newVehicle);
        newVehicle.UpdatePerFrameData();
        return newVehicle;
    }

    /// <summary>
    /// Docks <paramref name="consumed"/> onto this vehicle: its tree is turned and moved so the two
    /// connectors mate, then joins this tree. The combined vehicle keeps this one's attitude and
    /// rates, sits at the combined centre of mass and moves with the combined momentum. The
    /// consumed vehicle's crew transfer here, targets on it move here, and it is disposed without
    /// ending missions. False when the two orbit different bodies or the connectors do not mate.
    /// </summary>
    public bool MergeFrom(Part.Connector thisConnector, Vehicle consumed, Part.Connector consumedConnector, out PoseChange consumedToCombined)
    {
        consumedToCombined = PoseChange.Identity;
        if (consumed == this || consumed.IsDisposed || consumed.Parent != Parent)
            return false;

        var thisState = Orbit.StateVectors;
        var consumedState = consumed.Orbit.GetStateVectorsAt(thisState.StateTime);
        var asmb2Cci = GetAsmb2Cci();
        var oldCenterOfMass = CenterOfMassAsmb;
        var thisMass = (double)TotalMass;
        var consumedMass = (double)consumed.TotalMass;
        var crew = consumed.Crew.ToArray();

        if (!thisConnector.ConnectAndMerge(consumedConnector, out consumedToCombined))
            return false;

        RemoveFromCurrentBubble();
        consumed.RemoveFromCurrentBubble();
        UpdateVehicleConfiguration();

        var totalMass = Math.Max(thisMass + consumedMass, 1e-3);
        var velocityCci = (thisState.VelocityCci * thisMass + consumedState.VelocityCci * consumedMass) / totalMass;
        var positionCci = thisState.PositionCci + Double3Ex.Transform(CenterOfMassAsmb - oldCenterOfMass, asmb2Cci);
        Teleport(Orbit.CreateFromStateCci(Parent, thisState.StateTime, positionCci, velocityCci, OrbitColor), Body2Cce, BodyRates);

        foreach (var seat in crew)
            if (seat.AssignedKittenHash != KeyHash.Zero)
                Universe.KittenRoster.Find(seat.AssignedKittenHash)?.TransferToVehicle(Id);

        if (Target == consumed)
            SetTarget(null);
        if (System != null)
        {
            foreach (var astronomical in System.All.AsSpan())
                if (astronomical is Vehicle other && other != consumed && other.Target == consumed)
                    other.SetTarget(other == this ? null : this);
        }

        consumed.Dispose(false);
        return true;
    }

    #endregion

    #region NAVBALL

    /// <summary>
    /// Height above the parent's mean radius, the reference the atmosphere is measured from.
    /// </summary>
    public double GetBarometricAltitude() => Orbit.StateVectors.PositionCci.Length() - Parent.MeanRadius;

    /// <summary>
    /// The navball in its frame: the frame's orientation seen from the control frame, the
    /// attitude angles and rates against it, and the speed (over the surface in the surface frame,
    /// towards the target in the dock frame, orbital otherwise), altitude, the active sequence's
    /// delta-v and the thrust-to-weight of the active engines at local gravity. A frame that cannot
    /// be built (no burn, no target) falls back to the ecliptic one.
    /// </summary>
    private void UpdateNavballData()
    {
        var nav = FlightComputerNavigation.CreateFromAnalyticStates(Parent, Orbit.StateVectors, BodyRates, Body2Cce,
            Ctrl2Body, CtrlOriginBody, Target, TargetPart);
        var frame = _navBallData.Frame;
        var frame2Cci = frame.GetFrame2Cci(in nav, FlightComputer.Burn)
                        ?? VehicleReferenceFrame.EclBody.GetFrame2Cci(in nav, FlightComputer.Burn)
                        ?? doubleQuat.Identity;
        var ctrl2Cci = GetCtrl2Cci();

        _navBallData.Navball2Ctrl = doubleQuat.Concatenate(frame2Cci, doubleQuat.Inverse(ctrl2Cci));
        var ctrl2Frame = doubleQuat.Concatenate(ctrl2Cci, doubleQuat.Inverse(frame2Cci));
        _navBallData.AttitudeAngles = GetNavballAttitudeAngles(frame.QuaternionToEulerAngles(ctrl2Frame));

        var frameRatesCtrl = Double3Ex.Transform(frame.GetFrameRatesCci(in nav), doubleQuat.Inverse(ctrl2Cci));
        _navBallData.AttitudeRates = CtrlRates - frameRatesCtrl;

        _navBallData.Speed = frame switch
        {
            VehicleReferenceFrame.EnuBody => GetSurfaceSpeed(),
            VehicleReferenceFrame.Dock when Target != null =>
                (Target.GetVelocityEcl() - GetVelocityEcl()).Length(),
            _ => OrbitalSpeed,
        };
        _navBallData.Altitude = GetBarometricAltitude();
        _navBallData.DeltaV = Parts.PerformanceSequences.FindActiveSequenceDeltaV();

        var thrust = 0.0;
        foreach (var engine in Parts.Modules.Get<EngineController>())
            if (engine.IsActive)
                thrust += engine.VacuumData.ThrustMax.Length();
        var radius = Orbit.StateVectors.PositionCci.Length();
        var gravity = radius > 0.0 ? Parent.Mu / (radius * radius) : 0.0;
        var weight = TotalMass * gravity;
        _navBallData.ThrustWeightRatio = weight > 0.0 ? thrust / weight : 0.0;
    }

    /// <summary>
    /// The navball markers' CCI directions: velocity (over the surface in the surface frame),
    /// orbit normal, radial out, towards the target and along the burn's remaining delta-v. Each
    /// is valid only when it has a direction.
    /// </summary>
    private void UpdateNavBallMarkers()
    {
        var stateVectors = Orbit.StateVectors;
        var positionCci = stateVectors.PositionCci;
        var velocityCci = stateVectors.VelocityCci;
        if (_navBallData.Frame == VehicleReferenceFrame.EnuBody)
            velocityCci -= double3.Cross(Parent.GetAngularVelocityCci(), positionCci);

        SetMarker(ref _navBallMarkerData.VelocityDirCci, ref _navBallMarkerData.VelocityValid, velocityCci);
        SetMarker(ref _navBallMarkerData.NormalDirCci, ref _navBallMarkerData.NormalValid, double3.Cross(positionCci, stateVectors.VelocityCci));
        SetMarker(ref _navBallMarkerData.RadialOutDirCci, ref _navBallMarkerData.RadialValid, positionCci);

        if (Target != null)
        {
            var towardsTargetCci = Double3Ex.Transform(Target.GetPositionEcl() - GetPositionEcl(), Parent.GetCce2Cci());
            SetMarker(ref _navBallMarkerData.TargetDirCci, ref _navBallMarkerData.TargetValid, towardsTargetCci);
        }
        else
            _navBallMarkerData.TargetValid = false;

        if (FlightComputer.Burn is { } burn)
            SetMarker(ref _navBallMarkerData.BurnDirCci, ref _navBallMarkerData.BurnValid, burn.DeltaVToGoCci.Unpack());
        else
            _navBallMarkerData.BurnValid = false;

        static void SetMarker(ref double3 directionCci, ref bool valid, double3 vectorCci)
        {
            directionCci = Double3Ex.NormalizeOrZero(vectorCci);
            valid = !directionCci.IsExactlyZero();
        }
    }

    #endregion

    #region FLIGHT COMPUTER BUTTONS

    /// <summary>
    /// Whether a flight computer button's value holds: the mode it names is the current one, the
    /// frame is held or the target tracked, the engine is in that state, the action or kitten
    /// action is on.
    /// </summary>
    public bool IsSet(Enum enumValue, bool clicked) => enumValue switch
    {
        FlightComputerManualThrustMode mode => FlightComputer.HasManualThrustMode(mode),
        FlightComputerAttitudeMode mode => FlightComputer.AttitudeMode == mode,
        FlightComputerRollMode mode => FlightComputer.RollMode == mode,
        FlightComputerRCSMode mode => FlightComputer.RCSMode == mode,
        FlightComputerBurnMode mode => FlightComputer.BurnMode == mode,
        VehicleReferenceFrame frame => FlightComputer.IsRateHolding(frame),
        FlightComputerAttitudeTrackTarget target => FlightComputer.IsTrackingTarget(target),
        FlightComputerAttitudeProfile profile => FlightComputer.HasAttitudeProfile(profile),
        FlightComputerAction action => IsSet(action, clicked),
        VehicleEngine engine => IsEngine(engine),
        KittenEvaAction action => this is KittenEva kitten && kitten.IsKittenActionSet(action),
        _ => clicked,
    };

    /// <summary>
    /// Whether a flight computer button is greyed out. Burn modes need control, a burn and a
    /// burning engine for Auto.
    /// </summary>
    public bool IsFlightComputerDisabled(Enum enumValue) => enumValue switch
    {
        FlightComputerAction action => IsDisabled(action),
        VehicleReferenceFrame frame => IsDisabled(frame),
        VehicleEngine engine => IsDisabled(engine),
        FlightComputerAttitudeTrackTarget target => IsDisabled(target),
        FlightComputerBurnMode.Auto => !IsControllable || FlightComputer.Burn == null || !IsAnyEngineActive(),
        KittenEvaAction action => this is KittenEva kitten && kitten.IsKittenActionDisabled(action),
        _ => !IsControllable,
    };

    /// <summary>
    /// The tooltip explaining a hovered flight computer button's state, where it has one.
    /// </summary>
    public void HoveredEnum(Enum enumValue)
    {
        switch (enumValue)
        {
            case VehicleEngine engine:
                Hovered(engine);
                break;
            case FlightComputerAttitudeTrackTarget target:
                Hovered(target);
                break;
            case FlightComputerAction action:
                Hovered(action);
                break;
            case FlightComputerBurnMode mode:
                Hovered(mode);
                break;
            case VehicleReferenceFrame frame when IsDisabled(frame):
                ImGuiHelper.DrawTooltip(!IsControllable
                    ? LStrings.FlightComputerTooltipNoControl
                    : frame == VehicleReferenceFrame.BurnBody ? NoBurnTooltip() : LStrings.FlightComputerTooltipNoTarget, ImColor8.Red);
                break;
        }
    }

    #endregion

    #region ORBIT VIEW AND AUDIO

    /// <summary>
    /// The vehicle's entry in the orbit view list; a middle click makes the hovered camera follow
    /// it. Vehicles have no children to list.
    /// </summary>
    public override void DrawOrbitView()
    {
        ImGui.MenuItem(Id);
        if (ImGuiDorderenEx.IsItemHovered() && ImGui.IsMouseClicked(ImGuiMouseButton.Middle))
        {
            Ellatix.Logging.DefaultCategory.Log.Info($"following vehicle '{Id}'");
            Program.GetHoveredCamera()?.SetFollow(this, ImGuiDorderenEx.IsModKey(ImGuiKey.ModCtrl), true);
        }
    }

    /// <summary>
    /// The frame's sounds: audibility changes are reported, the wind follows the dynamic pressure,
    /// and each nozzle plays its sound while it fires and the vehicle is audible, placed at the
    /// audio camera.
    /// </summary>
    public void UpdateAudio()
    {
        var isAudible = IsAudible();
        if (isAudible != _audibleLastFrame)
        {
            _audibleLastFrame = isAudible;
            OnIsAudible(isAudible);
        }

        HandleWindSound();

        var nozzles = Parts.RocketNozzles;
        if (nozzles == null)
            return;

        var camera = GameAudio.GetAudioCamera();
        var spatialAudio = new SpatialAudio(camera.GetPositionEgo(this), camera.GetVelocityEgo(this));
        foreach (var item in nozzles.ModulesAndAllStates)
        {
            ref var fxState = ref item.FxState;
            var firing = item.State.ThrustFraction > 0f;
            if (firing && isAudible && fxState.SoundEvent != null)
            {
                if (fxState.SoundChannel == null || !GameAudio.IsStillActive(fxState.SoundChannel))
                    GameAudio.PlaySound(fxState.SoundEvent, spatialAudio, out fxState.SoundChannel, this);
                fxState.SoundChannel?.SetSpatialAudio(spatialAudio);
                fxState.SoundChannel?.SetParameter(ThrottleHash, item.State.ThrustFraction);
            }
            else if (fxState.SoundChannel != null)
            {
                fxState.SoundChannel.Stop();
                fxState.SoundChannel = null;
            }
        }
    }

    /// <summary>
    /// Stops the wind, the nozzle sounds and the vehicle's clusters.
    /// </summary>
    public void StopAudio(bool immediate)
    {
        AtmosphericWindChannel?.Stop();
        AtmosphericWindChannel = null;

        if (Parts?.RocketNozzles is { } nozzles)
        {
            foreach (var item in nozzles.ModulesAndAllStates)
            {
                ref var fxState = ref item.FxState;
                fxState.SoundChannel?.Stop();
                fxState.SoundChannel = null;
            }
        }

        foreach (var cluster in ClusterChannels)
            cluster.Stop();
        if (immediate)
            ClusterChannels.Clear();
        _audibleLastFrame = false;
    }

    #endregion
}
