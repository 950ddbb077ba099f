/*
 * A flyable craft in the celestial system. It holds a flight plan of patched conics, a part tree,
 * crew seats, player control inputs and physics state, and connects them. Each update task's
 * results arrive in UpdateFromTaskResultsUnsynchronized, which copies them in and only records
 * work that touches other objects' lists; UpdateFromTaskResultsSynchronized then does that
 * deferred work. UpdatePerFrameData turns the orbit's state vectors into cached CCE and ECL
 * values, which the untimed getters return until the next call. Key events become queued input
 * events that ProcessInput applies later, and SerializeSave and DeserializeSave convert to and
 * from VehicleData.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuPhysics.Trees;
using BepuUtilities;
using BepuUtilities.Memory;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Localization;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using DORDEREN.Rendering.Particles;
using RenderCore.Input;

namespace DORDEREN;

public partial class Vehicle : Astronomical, IRenderer, IDisposable, IPatchedConics, IOrbiter, IFollowable, IObjectId, IPosition, IVelocity, IOrientation, IRadius, IPerFrameCache, ICursorHoverable, ICursorTarget, IAudio
{
    /// <summary>
    /// These four are cached by the last UpdatePerFrameData call. The CCE pair is the state
    /// relative to the parent in its CCE frame; the ECL pair adds the parent's own ECL state. The
    /// untimed getters return these cached values and do not evaluate the orbit again.
    /// </summary>
    protected double3 _positionCce;
    protected double3 _velocityCce;
    protected double3 _positionEcl;
    protected double3 _velocityEcl;
    /// <summary>
    /// Null until the first UpdatePerFrameData. That first frame credits the crew with zero
    /// travelled distance, instead of the distance from the ECL origin.
    /// </summary>
    private double3? _lastTravelPositionEcl;

    /// <summary>
    /// Refreshed in UpdatePerFrameData from the orbit at its state time. Each holds EndOfTime when
    /// the event does not occur.
    /// </summary>
    private UniverseTime _nextPeriapsisTime, _nextApoapsisTime, _nextPatchEventTime;

    private bool _showOrbit = true;
    
    private GroundTrackWindow? _groundTrackWindow;
    private TargetTrackWindow? _targetTrackWindow;

    /// <summary>
    /// Per-vehicle state handed to the physics bubble. The first UpdateVehicleConfiguration creates
    /// it and later calls only reinitialise it. Many members read it without a null check, so that
    /// first configuration call must come before them.
    /// </summary>
    private VehicleUpdateState _threadWorkerUpdateState;

    /// <summary>
    /// Particle emitters tied to this vehicle. They are shifted whenever the bubble origin moves,
    /// and dropped from the list once their handle no longer resolves.
    /// </summary>
    private List<ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle> _vehicleEmitters;

    /// <summary>
    /// Set from each task result. The nearby vehicles are copied into a list this object owns, not
    /// kept as the caller's span.
    /// </summary>
    private Vehicle? _bubbleLeader;
    private readonly List<Vehicle> _nearbyVehicles = [];

    /// <summary>
    /// Together with _kinematicStates, _props and _environment this forms the view that
    /// GetPhysicsStates returns. Task results replace each of the four as a whole.
    /// </summary>
    private BubbleOrigin _bubbleOrigin;

    private KinematicStates _kinematicStates;

    private VehicleProperties _props;
    private PhysicsEnvironment _environment;

    private KinematicMeasurements _kinematicMeasurements;

    private StructuralLoad _structuralLoad;

    private TerrainPatchAnchor _terrainDebugAnchor;
    /// <summary>
    /// Copy of the terrain patch vertices in CCF, used by the debug overlay. It is indexed through
    /// the anchor's row and column offsets and is reallocated only when the incoming vertex count
    /// changes.
    /// </summary>
    private double3[] _terrainDebugVerticesCcf;
    private bool _terrainDebugCoarseMode;
    private double _terrainDebugGuardExtension;
    /// <summary>
    /// Player-time seconds of the last teleport; IsImpactFxSuppressed measures from this value.
    /// </summary>
    private double _lastTeleportTime;
    /// <summary>
    /// Metres by which debug terrain vertices are lifted along their radial direction before they
    /// are drawn.
    /// </summary>
    private const double TerrainDebugNormalOffset = 0.1;

    /// <summary>
    /// The situation seen in the first properties update. If a later update shows a different
    /// situation before launch, that change counts as the launch and schedules the crew missions.
    /// </summary>
    private Situation? _initialSituation;
    /// <summary>
    /// Orbiters that currently target this vehicle. IsTarget is true while the list is not empty;
    /// SetTargetOf and RemoveTargetOf maintain it.
    /// </summary>
    private List<IOrbiter> _targetOf = [];

    /// <summary>
    /// The part under the cursor. UpdateHighlight keeps it current and OnMouseButton marks it
    /// clicked.
    /// </summary>
    public Part? Highlighted;

    public UniverseTime LaunchGameTime;
    /// <summary>
    /// The wind sound given to every vehicle loaded through DeserializeSave.
    /// </summary>
    public static SoundEvent DefaultWindSound = new SoundEvent()
                                                {
                                                    SoundId = "AtmosphericMovement"
                                                };
    
    /// <summary>
    /// Raised when a new flight plan starts under a different parent body. The next task result
    /// marks the burn flight plans out of date and clears the flag.
    /// </summary>
    bool _parentChanged = false;

    /// <summary>
    /// HandleWindSound does nothing while this is null.
    /// </summary>
    private SoundEvent? _windSound;

    /// <summary>
    /// Engine on/off, throttle and held thruster flags set by the player. SerializeSave stores only
    /// the engine state and throttle, and loading always starts with no thruster flags.
    /// </summary>
    private ManualControlInputs _manualControlInputs;
    /// <summary>
    /// Throttle-up and throttle-down keys currently held, set and cleared in ProcessInput.
    /// </summary>
    private EngineFlags _engineFlags;

    private static bool _useSmaTeleport;
    private static bool _useAbsoluteTeleport;
    private static bool _teleportIgnoreSafety;

    private readonly string _infoBoxId;

    public const float MAIN_ENGINE_THROTTLE_SENSITIVITY = 0.7f;
    /// <summary>
    /// Manual controls are locked out when the simulation speed is above this factor of 30.
    /// </summary>
    private const double CONTROLS_LOCK_WARP_FACTOR = 30d;

    private NavBallData _navBallData;
    private NavBallMarkerData _navBallMarkerData;

    /// <summary>
    /// Marker labels stay forced for this many seconds of player time after the flight computer
    /// reports a new thrust time.
    /// </summary>
    private const double THRUST_LABEL_LINGER_SECONDS = 3d;
    private UniverseTime _lastSeenThrustTime;
    private double _lastThrustPlayerSeconds;

    /// <summary>
    /// Mass per unit of box volume, used by ComputeFallbackVehicleMassPropsAsmb.
    /// </summary>
    private const float FallbackVehicleDensity = 100f;

    private const int PATCH_WINDOW_ID_CHARS = 128;
    private const int PATCH_WINDOW_VALUE_CHARS = 128;
    private static readonly float2 PATCH_WINDOW_SIZE = new(460f, 620f);

    /// <summary>
    /// Set by the unsynchronized update when launch is detected. The synchronized update then
    /// starts the crew missions and clears it.
    /// </summary>
    private bool _startCrewMissionsPending;

    /// <summary>
    /// A landed vehicle on the home body can be recovered only while its surface speed is below
    /// this value in metres per second.
    /// </summary>
    private const double MAX_RECOVERABLE_SURFACE_SPEED = 0.5;
    /// <summary>
    /// Seconds the killed-in-action warning stays on screen.
    /// </summary>
    private const double KIA_ALERT_SECONDS = 10d;

    /// <summary>
    /// Vehicles less than one pixel across on screen get no world matrix and are not rendered.
    /// </summary>
    private const double MIN_RENDER_APPARENT_DIAMETER_PX = 1d;

    private PartTree _parts;

    public const double MINIMUM_EVENT_TIME = 60d;

    private double _inputAbsHeight;
    private double _inputEcc;
    private double _inputInc;
    private double _inputTsP;
    private double _inputLaN;
    private double _inputAoP;

    public const ImGuiInputTextFlags INFOBOX_INPUT_FLAGS = ImGuiInputTextFlags.CharsDecimal;

    private static TransferObject _setOrbitObject = new(-1);

    public readonly KeyHash ParentPatchIdHash;

    /// <summary>
    /// Set only through SetFlightPlanUnsynchronized. Both callers handle moving the vehicle between
    /// parents' child lists.
    /// </summary>
    public FlightPlan FlightPlan { get; private set; }

    public UniverseTime FlightBurnPlansExpiry;

    /// <summary>
    /// The combined expiry is the earliest of the flight plan's and the burn plan's expiry times.
    /// Starting from EndOfTime means a plan with no limit imposes none.
    /// </summary>
    public void ResetFlightBurnPlanExpiry()
    {
        FlightBurnPlansExpiry = UniverseTime.EndOfTime;
        this.FlightBurnPlansExpiry = UniverseTime.Min(this.FlightBurnPlansExpiry, this.FlightPlan.ExpiryGameTime);
        this.FlightBurnPlansExpiry = UniverseTime.Min(this.FlightBurnPlansExpiry, this.BurnPlan.GetExpiryGameTime());
    }

    /// <summary>
    /// Sets the flight plan, `newFlightPlan`, and updates the FlightPlan.ImpactClearanceMargin 
    /// </summary>
    /// <param name="newFlightPlan"></param>
    public void SetFlightPlan(FlightPlan newFlightPlan)
    {
        // Moves the vehicle between parents' child lists straight away. The task-result path
        // instead stores the old parent and applies it later in UpdateFromTaskResultsSynchronized.
        _pendingParentChildrenFix = SetFlightPlanUnsynchronized(newFlightPlan);
        ApplyPendingParentChildrenFix();
    }

    private IParentBody? SetFlightPlanUnsynchronized(FlightPlan newFlightPlan)
    {
        // A plan must hold at least one patch, because Patch, Orbit and Parent all read
        // Patches[0].
        if (!(newFlightPlan.Patches.Count > 0))
            throw new Exception("Attempted to set empty flight plan on " + Id);

        // The bounding sphere radius is copied into the plan as its impact clearance margin before
        // the plan is installed.
        newFlightPlan.ImpactClearanceMargin = BoundingSphereRadiusBody;

        _parentChanged = false;

        // Only a replacement whose first patch orbits a different parent returns the old parent.
        // The first plan ever set is installed while Patches is still empty, so it never returns
        // one.
        IParentBody? pendingOldParent = null;
        if (this.FlightPlan.Patches.Count > 0 && this.Parent != newFlightPlan.Patches[0].Orbit.Parent)
        {
            _parentChanged = true;
            pendingOldParent = this.Parent;
        }

        this.FlightPlan = newFlightPlan;
        return pendingOldParent;
    }
    
    // supports vehicles' parent changes
    private IParentBody? _pendingParentChildrenFix;

    public override OrbitUiMode OrbitLineMode => OrbitUiMode.Always;
    public override OrbitUiMode OrbitNameMode => OrbitUiMode.Always;

    /// <summary>
    /// Returned by reference so that callers can write the flag directly.
    /// </summary>
    public ref bool ShowOrbit => ref _showOrbit;

    public byte4 OrbitColor => FlightPlan.FirstPatchColor;

    public bool TargetOfControlledVehicle => Program.ControlledVehicle?.Target == this;

    /// <summary>
    /// Hides the base member. True while any orbiter has registered this vehicle as its target.
    /// </summary>
    public new bool IsTarget => _targetOf.Count > 0;

    public bool ShowDebugVelocityArrow { get; set; }
    
    public bool IsEditedVehicle => Program.Editor?.ExistingVehicle == this;

    public override bool IsMoon() => false;
    public override bool IsStar() => false;
    public override bool HasOrbit() => true;
    
    #region OBRITER_INTERFACE

    /// <summary>
    /// Vehicles have no sphere of influence, so this is NaN.
    /// </summary>
    public double SphereOfInfluence => double.NaN;

    public virtual KeyHash? DistantGlintHash => Hash;

    /// <summary>
    /// Patch, Orbit and Parent are all read from the first flight plan patch, so they follow every
    /// newly installed plan immediately.
    /// </summary>
    public PatchedConic Patch => FlightPlan.Patches[0];
    public Orbit Orbit => Patch.Orbit;

    public IParentBody Parent => Orbit.Parent;

    public UniverseTime NextPeriapsisTime => _nextPeriapsisTime;

    public UniverseTime NextApoapsisTime => _nextApoapsisTime;

    public UniverseTime NextPatchEventTime => _nextPatchEventTime;

    /// <summary>
    /// Return the position at the last call of FinalizePerFrame
    /// </summary>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override double3 GetPositionEcl() => _positionEcl;

    /// <summary>
    /// Return the position at the last call of FinalizePerFrame
    /// </summary>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override double3 GetVelocityEcl() => _velocityEcl;

    /// <summary>
    /// Velocity in the ECL frame. Note the velocity in ECL frame is a combination of the local body's velocity
    /// and all ancestors in time.
    /// </summary>
    /// <param name="gameTime"></param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetVelocityEcl(UniverseTime gameTime)
    {
        // Sums this level's velocity with each orbiting ancestor's velocity at the same time. At a
        // parent that does not orbit anything, the sum stops with no further term.
        var velocityCce = GetVelocityCce(gameTime);
        if (Parent is IOrbiter parentOrbiter) 
        {
            velocityCce += parentOrbiter.GetVelocityEcl(gameTime);
        }
        return velocityCce;
    }

    public void CloneOrbit(Vehicle source)
    {
        // Builds a fresh orbit from the source's state vectors, parent and colour. It then copies
        // the source's kinematic state, attitude and rates, so both vehicles match before the
        // per-frame caches are refreshed.
        Orbit newOrbit = Orbit.CreateFrom(source.Parent, source.Orbit, source.Orbit.StateVectors, source.OrbitColor);
        FlightPlan newFlightPlan = new(newOrbit, source.Hash);
        SetFlightPlan(newFlightPlan);
        
        _kinematicStates = source._kinematicStates;
        Body2Cce = source.Body2Cce;
        BodyRates = source.BodyRates;
        UpdatePerFrameData();
    }

    public void DeserializeSave(VehicleData vehicleData)
    {
        // A new flight computer is created first, because its DeserializeSave call further down
        // needs an instance.
        FlightComputer = new FlightComputer();

        var parentBody = vehicleData.ParentBody.Get();
        // Loading stops unless the saved parent id resolves to a body that can be orbited.
        if (parentBody is not IParentBody parent) 
            throw new InvalidOperationException($"cannot deserialize '{vehicleData.Id}' as parent is not an orbitable body");

        var analyticState = vehicleData.AnalyticState;
        var kinematicState = vehicleData.KinematicState;
        var positionCci = (double3)analyticState.PositionCci;
        var velocityCci = (double3)analyticState.VelocityCci;

        var universeTime = (UniverseTime)analyticState.LastUpdateTime;
        var kinemTime = (UniverseTime)kinematicState.LastUpdateTime;
        
        // The analytic state is stored in the parent's CCI frame. The orbit is rebuilt from it at
        // its saved time, and cached points are regenerated for every patch of the new plan.
        var newOrbit = Orbit.CreateFromStateCci(parent, universeTime, positionCci, velocityCci, OrbitColor);
        FlightPlan newFlightPlan = new(newOrbit, vehicleData.IdHash);
        SetFlightPlan(newFlightPlan);
        foreach (var patchedConic in FlightPlan.Patches)
        {
            patchedConic.Orbit.UpdateCachedPoints(UpdateTaskUtils.GenerateSpacedPoints(patchedConic));
        }

        _windSound = DefaultWindSound;
        
        LaunchGameTime = (UniverseTime)vehicleData.LaunchGameTime;
        
        if (vehicleData.RootPartInstance != null)
            Parts = PartTree.Deserialize(vehicleData.RootPartInstance);

        // The bubble origin sits at the parent's centre with zero offset and velocity. This is the
        // origin SerializeSave measured PositionPhys and VelocityPhys against when it added the
        // old origin's offset.
        _bubbleOrigin = new BubbleOrigin()
        {
            Time = kinemTime,
            Parent = parent,
            BubFrame = vehicleData.KinematicState.BubFrame,
            PositionBub = double3.Zero,
            VelocityBub = double3.Zero
        };

        _kinematicStates = new KinematicStates()
        {
            PositionPhys = (double3)vehicleData.KinematicState.PositionPhys,
            Body2Phys = QuaternionEx.CreateFromXyzRadians((double3)vehicleData.KinematicState.Body2Phys),
            VelocityPhys = (double3)vehicleData.KinematicState.VelocityPhys,
            AngularVelocityPhys = (double3)vehicleData.KinematicState.BodyRates,
        };

        _props = new VehicleProperties()
        {
            InertMassPropsAsmb = OffsetMassProperties.Default,
            Situation = vehicleData.KinematicState.Situation,
            MotionlessTime = (float)vehicleData.KinematicState.MotionlessTime.GetSeconds(),
            Draft = (float)(double)vehicleData.KinematicState.Draft,
        };

        _kinematicMeasurements = new KinematicMeasurements()
        {
            DeltaTime = (float)vehicleData.KinematicMeasurements.DeltaTime.GetSeconds(),
            AccelerationBody = (double3)vehicleData.KinematicMeasurements.AccelerationBody,
            AngularAccelerationBody = (double3)vehicleData.KinematicMeasurements.AngularAccelerationBody,
            DeltaVelocityCci = (double3)vehicleData.KinematicMeasurements.DeltaVelocityCci,
        };
        
        GetPhysicsStatesMutable().SetClosestParent(parent);

        Body2Cce = QuaternionEx.CreateFromXyzRadians((double3)analyticState.Body2Cce);
        BodyRates = (double3)analyticState.BodyRates;
        _manualControlInputs.EngineOn = (bool)vehicleData.EngineOn;
        _manualControlInputs.EngineThrottle = (float)(double)vehicleData.EngineThrottle;
        // Held thruster commands are not saved, so a loaded vehicle always starts with none.
        _manualControlInputs.ThrusterCommandFlags = ThrusterMapFlags.None;
        LightsOn = (bool)vehicleData.LightsOn;
        HasLaunched = vehicleData.HasLaunched;
        _navBallData.Frame = vehicleData.NavBallFrame;
        FlightComputer.DeserializeSave(vehicleData.FlightComputerData, this);
        // The plan expiry is recomputed once the flight computer and its burn plan are restored.
        ResetFlightBurnPlanExpiry();

        OrbitView.DeserializeSave(vehicleData.OrbitCameraViewData);
        
        VehicleRegion = vehicleData.VehicleRegion;

        // Sequence, environment and fuel-link data are applied only after the part tree exists.
        // Derived values and per-frame caches are rebuilt after that.
        Parts.SequenceList.SetActiveSequence(vehicleData.ActiveSequence);
        Parts.SequenceList.ApplyEnvironments(vehicleData.SequenceEnvironments);
        Parts.FuelLinks.ApplySaveData(vehicleData.FuelLinks, vehicleData.RootPartInstance);
        
        UpdateVehicleConfiguration();
        UpdatePerFrameData();
        ApplyDistantGlintSaveData(vehicleData);
    }

    private void ApplyDistantGlintSaveData(VehicleData vehicleData)
    {
        // Skipped for vehicles without a glint hash, and for saves that carry no glint curve at
        // all.
        if (!DistantGlintHash.HasValue) return;
        
        if (vehicleData.DistantGlintShapeIrregularity == null &&
            vehicleData.DistantGlintAutoIrregularity == null &&
            vehicleData.DistantGlintSpecular == null)
        {
            return;
        }

        var hash = DistantGlintHash.Value;
        var glint = StaticCelestialDistanceRendering.DistantGlints.Find(hash);
        // A glint missing from the registry is created under this vehicle's id and registered
        // before the saved curves are applied.
        if (glint == null)
        {
            glint = new DistantGlintReference { Id = Id };
            glint.SetHash();
            StaticCelestialDistanceRendering.DistantGlints.Register(glint);
        }

        // Each curve is replaced only when the save carries it. The two flags below are always
        // taken from the save.
        if (vehicleData.DistantGlintShapeIrregularity != null)
            glint.ShapeIrregularityCurve = DistantGlintReference.CloneCurve(vehicleData.DistantGlintShapeIrregularity);
        if (vehicleData.DistantGlintAutoIrregularity != null)
            glint.AutoIrregularityCurve = DistantGlintReference.CloneCurve(vehicleData.DistantGlintAutoIrregularity);
        if (vehicleData.DistantGlintSpecular != null)
            glint.SpecularCurve = DistantGlintReference.CloneCurve(vehicleData.DistantGlintSpecular);
        glint.UseAutoIrregularityCurve = vehicleData.DistantGlintUseAutoIrregularity;
        glint.UsePresetSpecularCurve = vehicleData.DistantGlintUsePresetSpecular;
    }

    public VehicleData SerializeSave()
    {
        // Saving needs a parent, because the analytic state and the parent id are both written
        // relative to it.
        if (Parent == null) 
            throw new InvalidOperationException($"cannot serialize '{Id}' as parent is null");

        var partSaveData = Parts.Serialize();
        
        // Id is copied into a new string. IdHash is recomputed from it, and SerializeLocalIdData
        // matches entries by that hash.
        var data = new VehicleData
        {
            Id = new string(Id),
            IdHash = KeyHash.Make(Id),
            ParentBody = new AstronomicalData(Parent.Id),
            LaunchGameTime = new UniverseTimeReference(LaunchGameTime),
            AnalyticState = new AnalyticStateData()
            {
                LastUpdateTime = new UniverseTimeReference(this.Orbit.StateVectors.StateTime),
                PositionCci = new Vector3Reference(this.Orbit.StateVectors.PositionCci), // position in Celestial frame
                VelocityCci = new Vector3Reference(Orbit.StateVectors.VelocityCci), // velocity in Celestial frame
                Body2Cce = new Vector3Reference(QuaternionEx.ToXyzRadians(Body2Cce)),
                BodyRates = new Vector3Reference(BodyRates),

            },

            KinematicState = new KinematicStateData()
            {
                LastUpdateTime = new UniverseTimeReference(this._bubbleOrigin.Time),
                Situation = this._props.Situation,
                BubFrame = this._bubbleOrigin.BubFrame,
                // Against an origin at the body's centre, the one DeserializeSave reads them from.
                PositionPhys = new Vector3Reference(this._kinematicStates.PositionPhys + this._bubbleOrigin.PositionBub),
                VelocityPhys = new Vector3Reference(this._kinematicStates.VelocityPhys + this._bubbleOrigin.VelocityBub),
                Body2Phys = new Vector3Reference(QuaternionEx.ToXyzRadians(this._kinematicStates.Body2Phys)),
                BodyRates = new Vector3Reference(this._kinematicStates.AngularVelocityPhys),
                MotionlessTime = new TimeSpanReference(this._props.MotionlessTime),
                Draft = new DoubleReference((double)_props.Draft),
            },

            KinematicMeasurements = new KinematicMeasurementData()
            {
                DeltaTime = TimeSpanReference.FromSeconds(this.KinematicMeasurements.DeltaTime),
                AccelerationBody = new Vector3Reference(this.KinematicMeasurements.AccelerationBody),
                AngularAccelerationBody = new Vector3Reference(this.KinematicMeasurements.AngularAccelerationBody),
                DeltaVelocityCci = new Vector3Reference(this.KinematicMeasurements.DeltaVelocityCci),
            },
            
            EngineOn = new BoolReference(_manualControlInputs.EngineOn),
            EngineThrottle = new DoubleReference((double)_manualControlInputs.EngineThrottle),
            LightsOn = new BoolReference(LightsOn),
            HasLaunched = this.HasLaunched,
            NavBallFrame = this._navBallData.Frame,
            FlightComputerData = FlightComputer.SerializeSave(),
            OrbitCameraViewData = this.OrbitView.SerializeSave(),
            VehicleRegion = this.VehicleRegion,
            TargetId = this.Target?.Id ?? string.Empty,
            RootPartInstance = partSaveData.Root,
            ActiveSequence = Parts.SequenceList.ActiveSequence,
            SequenceEnvironments = partSaveData.SequenceEnvironments,
            FuelLinks = partSaveData.FuelLinks,
        };

        PopulateDistantGlintSaveData(data);
        return data;
    }

    private void PopulateDistantGlintSaveData(VehicleData data)
    {
        if (!DistantGlintHash.HasValue) return;

        // Glint data is written only when a glint for this hash is registered; otherwise the
        // fields stay unset.
        var glint = StaticCelestialDistanceRendering.DistantGlints.Find(DistantGlintHash.Value);
        if (glint == null) return;

        data.DistantGlintShapeIrregularity = DistantGlintReference.CloneCurve(glint.ShapeIrregularityCurve);
        data.DistantGlintAutoIrregularity = DistantGlintReference.CloneCurve(glint.AutoIrregularityCurve);
        data.DistantGlintSpecular = DistantGlintReference.CloneCurve(glint.SpecularCurve);
        data.DistantGlintUseAutoIrregularity = glint.UseAutoIrregularityCurve;
        data.DistantGlintUsePresetSpecular = glint.UsePresetSpecularCurve;
    }

    /// <summary>
    /// Writes target-part and control-part references as saved LocalInstanceId values. It needs the
    /// full list of every vehicle's data, because the target part is looked up in another vehicle's
    /// entry.
    /// </summary>
    public virtual void SerializeLocalIdData(List<VehicleData> dataVehicles)
    {
        var hash = KeyHash.Make(Id);
        var thisData = dataVehicles.Find(v => v.IdHash == hash);
        
        if (TargetPart != null && thisData != null)
        {
            var found = false;
            foreach (var dataVehicle in dataVehicles)
            {
                // Skips this vehicle's own entry and entries without a part tree.
                if (dataVehicle.IdHash == hash || dataVehicle.RootPartInstance == null)
                    continue;

                var vehicle = Universe.CurrentSystem?.Get(dataVehicle.Id) as Vehicle;
                if (vehicle != null)
                {
                    var liveNodes = new PartTreeIterator(vehicle.Parts.Root);
                    var dataNodes = new PartInstanceTreeIterator(dataVehicle.RootPartInstance);
                    // Walks the live tree and the saved tree in step, pairing the n-th live part
                    // with the n-th saved part. This depends on both iterators visiting parts in
                    // the same order, and the walk stops when either tree ends.
                    while (liveNodes.GetNextNode() is { } livePart && dataNodes.GetNextNode() is { } dataPart)
                    {
                        if (livePart.InstanceId == TargetPart.InstanceId)
                        {
                            thisData.TargetPartId = dataPart.LocalInstanceId;
                            found = true;
                            break;
                        }
                    }
                }

                if (found)
                    break;
            }
        }

        // The control part is found the same way, but in this vehicle's own saved tree. The
        // connector is stored by id, or as an empty string when none is set.
        if (ControlPart != null && thisData?.RootPartInstance != null)
        {
            var liveNodes = new PartTreeIterator(Parts.Root);
            var dataNodes = new PartInstanceTreeIterator(thisData.RootPartInstance);
            while (liveNodes.GetNextNode() is { } livePart && dataNodes.GetNextNode() is { } dataPart)
            {
                if (livePart.InstanceId == ControlPart.InstanceId)
                {
                    thisData.ControlPartId = dataPart.LocalInstanceId;
                    thisData.ControlConnectorId = ControlConnector?.Id ?? string.Empty;
                    break;
                }
            }
        }
    }

    #endregion // OBRITER_INTERFACE

    #region VEHICLE_INTERFACE_METHODS

    public override string Class => "Vehicle";

    /// <summary>
    /// The window exists only while it is shown. Setting true creates it once; setting false
    /// disposes it and drops the reference.
    /// </summary>
    public bool ShowGroundTrack
    {
        get => _groundTrackWindow != null;
        set
        {
            if (value && _groundTrackWindow == null)
                _groundTrackWindow = GroundTrackWindow.CreateFor(this);
            else if (!value && _groundTrackWindow != null)
            {
                _groundTrackWindow.Dispose();
                _groundTrackWindow = null;
            }
        }
    }

    /// <summary>
    /// Same lifetime rule as ShowGroundTrack, applied to the target track window.
    /// </summary>
    public bool ShowTargetTrack
    {
        get => _targetTrackWindow != null;
        set
        {
            if (value && _targetTrackWindow == null)
                _targetTrackWindow = TargetTrackWindow.CreateFor(this);
            else if (!value && _targetTrackWindow != null)
            {
                _targetTrackWindow.Dispose();
                _targetTrackWindow = null;
            }
        }
    }

    public float GetManualThrottle() => _manualControlInputs.EngineThrottle;

    public float GetMinThrottle() => Parts.EngineThrottleMin;

    public FlightComputer FlightComputer 
    { 
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get; 
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private set; 
    }

    public double3 MassToGeometryAsmb => MassToGeometryAsmbF.Unpack();

    public doubleQuat Body2Cce { 
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private set;
    }

    /// <summary>
    /// Body2Ego, Asmb2Cce and Asmb2Ego all return Body2Cce. Body and assembly axes share one
    /// orientation; they differ only by the centre-of-mass offset that the position conversions
    /// below apply.
    /// </summary>
    public doubleQuat Body2Ego
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Body2Cce;
    }

    public doubleQuat Asmb2Cce
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Body2Cce;
    }

    public doubleQuat Asmb2Ego
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Body2Cce;
    }

    public double3 BodyRates { 
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get; 
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private set; 
    }

    public VehicleRegion VehicleRegion { 
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private set;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double4x4 GetMatrixAsmb2Ego(Camera camera) =>
        GetMatrixAsmb2Ego(camera.GetPositionEgo(this));

    /// <summary>
    /// The body origin is the centre of mass, so the assembly origin is found by stepping back
    /// along the rotated centre-of-mass offset. Example: centre of mass at (0,2,0) in assembly,
    /// identity rotation and body at (10,0,0) in ego put the assembly origin at (10,-2,0). The
    /// matrix rotates first, then translates.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double4x4 GetMatrixAsmb2Ego(double3 bodyPositionEgo)
    {
        var asmb2Ego = Asmb2Ego;
        var asmbPositionEgo = bodyPositionEgo - Double3Ex.Transform(CenterOfMassAsmb, asmb2Ego);

        return double4x4.CreateFromQuaternion(asmb2Ego) * 
               double4x4.CreateTranslation(asmbPositionEgo);
    }
    
    /// <summary>
    /// Assembly and body coordinates differ only by the centre-of-mass offset. These convert
    /// points; directions need no change.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 PosAsmbToBody(double3 posAsmb) => posAsmb - CenterOfMassAsmb;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float3 PosAsmbToBody(float3 posAsmb) => posAsmb - CenterOfMassAsmbF;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 PosBodyToAsmb(double3 posBody) => posBody + CenterOfMassAsmb;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float3 PosBodyToAsmb(float3 posBody) => posBody + CenterOfMassAsmbF;

    public float BoundingSphereRadiusBody => _props.BoundingSphereRadiusBody;
    public float3 BoundingBoxHalfExtentsAsmb => new(
                                                    _props.BoundingBoxAsmb.HalfWidth,
                                                    _props.BoundingBoxAsmb.HalfHeight,
                                                    _props.BoundingBoxAsmb.HalfLength);

    public float3 MassToGeometryAsmbF => _props.MassToGeometryAsmb;

    /// <summary>
    /// The vehicle's mean radius is its bounding sphere radius, which also drives pixel-size
    /// culling in rendering.
    /// </summary>
    public override double MeanRadius => BoundingSphereRadiusBody;

    public override doubleQuat GetBodyFixed2Ecl() => Body2Cce;

    public override double3 GetBodyRates() => BodyRates;

    public Situation Situation => _props.Situation;

    /// <summary>
    /// Returns true when the vehicle has no surface contact
    /// </summary>
    public bool HasMeaningfulOrbit => !Situation.HasAnyContact();

    /// <summary>
    /// Labels are forced only for the controlled vehicle. They are forced for
    /// THRUST_LABEL_LINGER_SECONDS after a new thrust time appears, and otherwise whenever the
    /// vehicle is off rails in an atmosphere with nonzero density.
    /// </summary>
    public bool ShouldForceMarkerLabels()
    {
        if (Program.ControlledVehicle != this)
            return false;

        // A change in the flight computer's last thrust time restarts the linger timer, which runs
        // on the player clock.
        if (!FlightComputer.LastThrustTime.Equals(_lastSeenThrustTime))
        {
            _lastSeenThrustTime = FlightComputer.LastThrustTime;
            _lastThrustPlayerSeconds = Program.GetPlayerTime();
        }

        var timeSinceThrust = Program.GetPlayerTime() - _lastThrustPlayerSeconds;
        if (timeSinceThrust <= THRUST_LABEL_LINGER_SECONDS)
            return true;

        return !Situation.IsOnRails() && PhysicsEnvironment.AtmosphericDensity > 0;
    }

    public BurnPlan BurnPlan => FlightComputer.BurnPlan;

    public float3 CenterOfMassAsmbF => TotalMassPropsAsmb.Offset;
    public float TotalMass => _props.TotalMassPropsAsmb.Props.Mass;
    public float InertMass => _props.InertMassPropsAsmb.Props.Mass;
    public float PropellantMass => _props.TotalPropellantMass;

    public double3 AccelerationBody => KinematicMeasurements.AccelerationBody;
    public double3 AngularAccelerationBody => KinematicMeasurements.AngularAccelerationBody;

    public IOrbiter? Target { get; private set; }
    public Part? TargetPart { get; private set; }
    public Part? ControlPart { get; private set; }
    public Part.Connector? ControlConnector { get; private set; }

    /// <summary>
    /// Uses the control connector's orientation if set, then the control part's, and otherwise
    /// identity.
    /// </summary>
    public doubleQuat Ctrl2Body => ControlConnector?.Asmb2VehicleAsmb ?? ControlPart?.Asmb2VehicleAsmb ?? doubleQuat.Identity;

    /// <summary>
    /// Origin of the control frame relative to the centre of mass; zero when there is no control
    /// part.
    /// </summary>
    public double3 CtrlOriginBody => ControlPart == null
        ? double3.Zero
        : (ControlConnector?.PositionVehicleAsmb ?? ControlPart.PositionVehicleAsmb) - CenterOfMassAsmb;

    public void OpenPatchWindow() => ShowPatchWindow = true;
    public void TogglePatchWindow() => ShowPatchWindow = !ShowPatchWindow;
    public void OpenResourceWindow() => Parts.ShowResourceWindow = true;
    public void ToggleResourceWindow() => Parts.ShowResourceWindow = !Parts.ShowResourceWindow;

    /// <summary>
    /// A vehicle is controllable when the static debug override is set, or when its parts hold at
    /// least one Control module.
    /// </summary>
    public virtual bool IsControllable => _overrideIsControllable || (Parts.Controls.NumModules > 0);
    public bool ShowPatchWindow;
    public bool LightsOn;

    /// <summary>
    /// Every part's light switch is set to the new value instead of being toggled one by one, so
    /// parts that disagreed end up in the same state.
    /// </summary>
    public void ToggleLights()
    {
        LightsOn = !LightsOn;
        foreach(var part in Parts.Parts)
        {
            if (part.LightSwitch != null)
                part.LightSwitch.LightIsActive = LightsOn;
        }
    }

    #endregion // Vehicle interface methods

    #region CREATION

    public static Vehicle CreateVehicleFromSaveGameData(CelestialSystem system, VehicleData vehicleData)
    {
        // The vehicle is built empty and filled by DeserializeSave. Control modules that already
        // carry a saved vehicle name keep it; only empty ones take this id.
        var vehicle = new Vehicle(system, default(doubleQuat?), default(double3?), null, vehicleData.Id, null, null, null, null, null, false);
        vehicle.DeserializeSave(vehicleData);
        Control.StampAll(vehicle.Parts, vehicle.Id, true);
        system.Register(vehicle);
        GameAudio.Register(vehicle);
        return vehicle;
    }

    /// <summary>
    /// Template attitude is stored as XYZ radians.
    /// </summary>
    public static Vehicle CreateVehicle(CelestialSystem system, VehicleTemplate template, IParentBody parent, string id) =>
        new Vehicle(
            system,
            QuaternionEx.CreateFromXyzRadians((double3)template.Body2Cce),
            (double3)template.BodyRates,
            parent,
            id,
            template.RootPartInstance,
            null,
            null,
            template.Situation,
            template.WindSound,
            true);

    public static Vehicle CreateVehicle(CelestialSystem system, doubleQuat body2Cce, double3 bodyRates, IParentBody parent, string id, Part root, Orbit orbit) =>
        new Vehicle(system, body2Cce, bodyRates, parent, id, null, root, orbit, null, null, true);

    /// <summary>
    /// Fails with no change if any astronomical object in the current system already uses the name.
    /// Otherwise the id, the hash and every Control module's stored name are overwritten.
    /// </summary>
    public bool SetName(string name)
    {
        if (Universe.CurrentSystem.All.TryGet(name, out Astronomical _))
            return false;

        Id = name;
        Hash = KeyHash.Make(Id);
        Control.StampAll(Parts, Id, false);
        return true;
    }

    /// <summary>
    /// Writes the first free id of the form Id_N into idBuffer, counting N up from 1, and returns
    /// that slice. Example: with Ship_1 taken and Ship_2 free it returns Ship_2. The result shares
    /// the caller's buffer, so it must be copied before the buffer is reused.
    /// </summary>
    public Span<char> GenerateSplitId(Span<char> idBuffer)
    {
        var builder = new Core.SpanBuilder(idBuffer);
        builder.Append(Id.AsSpan());
        builder.Append('_');
        var prefixLength = builder.Length;

        Span<char> splitId;
        var suffix = 1;
        while (true)
        {
            // Each attempt overwrites only the digits after the fixed prefix.
            suffix.TryFormat(idBuffer.Slice(prefixLength), out var written);
            splitId = idBuffer.Slice(0, prefixLength + written);
            if (!Universe.CurrentSystem.All.TryGet((ReadOnlySpan<char>)splitId, out Astronomical _))
                break;

            suffix++;
        }

        return splitId;
    }

    public void UpdateVehicleConfiguration()
    {
        // Does nothing after disposal, because Dispose has already released the part tree and the
        // worker state.
        if (IsDisposed)
            return;

        Parts.ReinitializeDerivedValues();

        // The worker state is created on the first call and only reinitialised on later calls.
        if (_threadWorkerUpdateState == null)
            _threadWorkerUpdateState = new VehicleUpdateState(this);
        else
            _threadWorkerUpdateState.InitializeUpdateData();

        UpdateAfterPartTreeModification();
    }

    #endregion

    #region COLLISION_GEOMETRY

    private (double3, double3) ComputeBoundingBoxAsmb() => Parts.ComputeBoundingBoxAsmb();

    private OffsetMassProperties ComputeFallbackVehicleMassPropsAsmb()
    {
        var (boundsMin, boundsMax) = ComputeBoundingBoxAsmb();
        var sizeX = (float)(boundsMax.X - boundsMin.X);
        var sizeY = (float)(boundsMax.Y - boundsMin.Y);
        var sizeZ = (float)(boundsMax.Z - boundsMin.Z);

        // A box with any side that is not positive, NaN included, is replaced by a unit cube at
        // the origin. This keeps mass and inertia finite and positive.
        if (!(sizeX > 0f && sizeY > 0f && sizeZ > 0f))
        {
            boundsMin = new double3(-0.5);
            boundsMax = new double3(0.5);
            sizeX = sizeY = sizeZ = 1f;
        }

        var geometry = MassGeometry.ComputeSolidCuboid(sizeX, sizeY, sizeZ);
        // Mass is density times the cuboid volume. If that volume is 2, as for a 2×1×1 box, the
        // mass is 200.
        var mass = FallbackVehicleDensity * geometry.Volume;
        var centerAsmb = 0.5 * (boundsMin + boundsMax);
        // The inertia is the per-mass diagonal scaled by the mass.
        var inertiaPerMass = Symmetric3x3Ex.CreateFromDiagonal(geometry.MassSpecificPmi);

        return new OffsetMassProperties
        {
            Offset = float3.Pack(centerAsmb),
            Props = new MassProperties
            {
                Mass = mass,
                Inertia = Symmetric3x3Ex.Scale(in inertiaPerMass, mass)
            }
        };
    }

    /// <summary>
    /// Rebuilds the collision shape and the bounding box, geometric centre and bounding sphere
    /// stored in _props. It writes into the worker state's Bepu handles, so that state must already
    /// exist.
    /// </summary>
    private void UpdateCollisionGeometry()
    {
        // The shape lock is held for the whole method and covers every shape read, write and
        // removal below.
        using var unlock = ConstraintSim.UnlockShapes();
        var pool = unlock.BufferPool;
        var shapes = unlock.Shapes;
        ref var handles = ref _threadWorkerUpdateState.BepuHandles;

        if (Module<ColliderModule>.TryGetFrom(Parts.Modules, out var colliders) && colliders.NumModules > 0)
        {
            // With colliders present, the compound is laid out around the centre of mass, and the
            // box bounds are read back from Bepu at that pose.
            CreateOrUpdateColliderCompound(in unlock, colliders.Modules, ref handles, Float3Ex.ToBepu(_props.CenterOfMassAsmb));

            var pose = new RigidPose(Float3Ex.ToBepu(_props.CenterOfMassAsmb));
            shapes.UpdateBounds(pose, handles.CollisionGeomBody, out var bounds);

            _props.BoundingBoxAsmb = new Box(
                bounds.Max.X - bounds.Min.X,
                bounds.Max.Y - bounds.Min.Y,
                bounds.Max.Z - bounds.Min.Z);
            // The geometric centre is the midpoint of the Bepu bounds.
            _props.GeometricCenterAsmb = Float3Ex.FromBepu(0.5f * (bounds.Min + bounds.Max));
            _props.BoundingSphereRadiusBody = _props.ComputeBoundingSphereRadiusBody();
        }
        else
        {
            // Without colliders the parts' bounding box is used. A box with both corners at the
            // origin becomes a cube from -1 to 1, so the bounds are never empty.
            var (boundsMin, boundsMax) = ComputeBoundingBoxAsmb();
            if (boundsMin.LengthSquared().Equals(0d) && boundsMax.LengthSquared().Equals(0d))
            {
                boundsMin = new double3(-1d);
                boundsMax = new double3(1d);
            }

            _props.GeometricCenterAsmb = float3.Pack(0.5 * (boundsMin + boundsMax));
            _props.BoundingBoxAsmb = new Box(
                (float)(boundsMax.X - boundsMin.X),
                (float)(boundsMax.Y - boundsMin.Y),
                (float)(boundsMax.Z - boundsMin.Z));
            _props.BoundingSphereRadiusBody = _props.ComputeBoundingSphereRadiusBody();

            // An existing single-box compound only needs its box resized in place and its child
            // moved to the new mass-to-geometry offset, so this path returns early.
            if (handles.CollisionGeomBody.Type == Compound.TypeId)
            {
                shapes.GetShape<Box>(handles.BoundingBoxAsmb.Index) = _props.BoundingBoxAsmb;
                ref var compound = ref shapes.GetShape<Compound>(handles.CollisionGeomBody.Index);
                compound.GetChild(0).LocalPosition = Float3Ex.ToBepu(_props.MassToGeometryAsmb);
                return;
            }

            // Otherwise the existing shape is disposed and replaced by a compound with one
            // kinematic child: the resized box, placed at the mass-to-geometry offset.
            shapes.RemoveAndDispose(handles.CollisionGeomBody, pool);
            shapes.GetShape<Box>(handles.BoundingBoxAsmb.Index) = _props.BoundingBoxAsmb;

            var builder = new CompoundBuilder(pool, shapes, 1);
            // The builder is disposed in finally, so its buffers are released even if building
            // throws.
            try
            {
                var boxIndex = handles.BoundingBoxAsmb;
                var childPose = (RigidPose)Float3Ex.ToBepu(_props.MassToGeometryAsmb);
                builder.AddForKinematic(boxIndex, ref childPose, 0f);
                builder.BuildKinematicCompound(out var children);
                var newCompound = new Compound(children);
                handles.CollisionGeomBody = shapes.Add(ref newCompound);
            }
            finally
            {
                builder.Dispose();
            }
        }

        handles.CenterOfMassAsmb = CenterOfMassAsmbF;
    }

    /// <summary>
    /// Registers a glint with flat curves for this vehicle if none exists. Only its auto
    /// irregularity curve is then rebuilt from the current vehicle.
    /// </summary>
    private void UpdateDistantGlintCurves()
    {
        if (!DistantGlintHash.HasValue) return;

        var glint = StaticCelestialDistanceRendering.DistantGlints.Find(DistantGlintHash.Value);
        if (glint == null)
        {
            glint = new DistantGlintReference
            {
                Id = Id,
                ShapeIrregularityCurve = CubicHermiteSpline.FlatZero(),
                AutoIrregularityCurve = CubicHermiteSpline.FlatZero(),
                SpecularCurve = CubicHermiteSpline.FlatZero()
            };
            glint.SetHash();
            StaticCelestialDistanceRendering.DistantGlints.Register(glint);
        }

        glint.AutoIrregularityCurve = DistantGlintReference.BuildIrregularityCurve(this);
    }

    /// <summary>
    /// Compounds of at most two children use the Node0 bounds writer, larger ones the tree writer.
    /// The tree is refit afterwards so the node bounds match the moved leaves.
    /// </summary>
    public static void UpdateColliderCompound(ref BigCompound compound, Span<Part> colliderParts, ReadOnlySpan<ColliderModule> colliders, System.Numerics.Vector3 centerOfMassAsmb)
    {
        if (compound.ChildCount <= 2)
            UpdateColliderCompoundLeaves<Node0LeafBoundsWriter>(ref compound, colliderParts, colliders, centerOfMassAsmb);
        else
            UpdateColliderCompoundLeaves<TreeLeafBoundsWriter>(ref compound, colliderParts, colliders, centerOfMassAsmb);

        compound.Tree.Refit();
    }

    /// <summary>
    /// Moves every child, and both child bounds of every tree node, by the same delta. A
    /// centre-of-mass shift therefore needs no rebuild or refit. Example: a delta of (0,0.5,0)
    /// raises every child and every node bound by 0.5.
    /// </summary>
    public static void ShiftColliderCompound(ref BigCompound compound, System.Numerics.Vector3 centerOfMassDeltaAsmb)
    {
        for (var i = 0; i < compound.Children.Length; i++)
        {
            ref var child = ref compound.Children[i];
            child.LocalPosition += centerOfMassDeltaAsmb;
        }

        for (var i = 0; i < compound.Tree.NodeCount; i++)
        {
            ref var node = ref compound.Tree.Nodes[i];
            node.A.Min += centerOfMassDeltaAsmb;
            node.A.Max += centerOfMassDeltaAsmb;
            node.B.Min += centerOfMassDeltaAsmb;
            node.B.Max += centerOfMassDeltaAsmb;
        }
    }

    /// <summary>
    /// An existing BigCompound is updated in place when its child count still equals the collider
    /// count. Otherwise the old shape is disposed and a new compound is created.
    /// </summary>
    public static void CreateOrUpdateColliderCompound(in ShapesUnlock unlock, ReadOnlySpan<ColliderModule> colliders, ref BepuHandles handles, System.Numerics.Vector3 centerOfMassAsmb)
    {
        var pool = unlock.BufferPool;
        var shapes = unlock.Shapes;

        if (handles.CollisionGeomBody.Type == BigCompound.TypeId)
        {
            ref var compound = ref shapes.GetShape<BigCompound>(handles.CollisionGeomBody.Index);
            if (compound.ChildCount == colliders.Length)
            {
                UpdateColliderCompound(ref compound, handles.ColliderParts, colliders, centerOfMassAsmb);
                return;
            }
        }

        shapes.RemoveAndDispose(handles.CollisionGeomBody, pool);
        CreateColliderCompound(in unlock, ref handles, colliders, centerOfMassAsmb);
    }

    #endregion

    /// <summary>
    /// Speed relative to the parent, measured in its CCI frame.
    /// </summary>
    public double OrbitalSpeed => GetVelocityCci().Length();

    /// <summary>
    /// Gets velocity from ellipse calculation
    /// Supposed to be the most accurate way to get velocity given time since last calculation
    /// </summary>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetVelocityCce() => _velocityCce;

    /// <summary>
    /// The timed overloads convert game time into time since periapsis on the current orbit before
    /// evaluating the orbit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetVelocityCce(UniverseTime gameTime) => Orbit.GetVelocityCce(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetVelocityCci() => Orbit.GetVelocityCci();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetVelocityCci(UniverseTime gameTime) => Orbit.GetVelocityCci(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetVelocityOrb() => Orbit.GetVelocityOrb();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetVelocityOrb(UniverseTime gameTime) => Orbit.GetVelocityOrb(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));

    public StateVectors GetStateVectorsAt(UniverseTime gameTime) => Orbit.GetStateVectorsAt(gameTime);

    /// <summary>
    /// Gets relative ECL position (Orbits in the ECL frame)
    /// </summary>
    /// <param name="gameTime"></param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetPositionEcl(UniverseTime gameTime)
    {
        var positionCCE = GetPositionCce(gameTime);

        // An orbiting parent adds its own ECL position at the same time. Otherwise the parent
        // itself maps the CCE position into ECL.
        if (Parent is IOrbiter parentOrbiter)
        {
            return parentOrbiter.GetPositionEcl(gameTime) + positionCCE;
        }

        return Parent.GetPositionEclFromCce(positionCCE); // Star offset
    }

    /// <summary>
    /// Return the position at the last call of FinalizePerFrame
    /// </summary>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetPositionCce() => _positionCce;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetPositionCce(UniverseTime gameTime) => Orbit.GetPositionCce(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetPositionCci() => Orbit.GetPositionCci();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetPositionCci(UniverseTime gameTime) => Orbit.GetPositionCci(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetPositionOrb() => Orbit.GetPositionOrb();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetPositionOrb(UniverseTime gameTime) => Orbit.GetPositionOrb(Orbit.GetTimeSincePeriapsisThisOrbit(gameTime));

    /// <summary>
    /// Time since last periapsis.
    /// </summary>
    public UniverseTime TimeSincePeriapsis => Orbit.GetElapsedTimeSincePeriapsis();

    /// <summary>
    /// Periapsis from radius of CCI parent
    /// </summary>
    public double Periapsis => Orbit.Periapsis;

    /// <summary>
    /// Apoapsis from radius of CCI parent
    /// </summary>
    public double Apoapsis => Orbit.Apoapsis;
    public doubleQuat Orb2ParentCci => Orbit.Orb2ParentCci;

    /// <summary>
    /// Rotates the orbit's CCI state vectors into the parent's CCE frame and adds the parent's ECL
    /// state. Every later untimed GetPositionEcl or GetVelocityEcl call returns these cached
    /// values.
    /// </summary>
    public override void UpdatePerFrameData()
    {
        var parentCci2Cce = Parent.GetCci2Cce();
        _positionCce = this.Orbit.StateVectors.PositionCci.Transform(parentCci2Cce);
        _velocityCce = this.Orbit.StateVectors.VelocityCci.Transform(parentCci2Cce);
        _positionEcl = Parent.GetPositionEcl() + _positionCce;
        _velocityEcl = Parent.GetVelocityEcl() + _velocityCce;

        var oldTravelPositionEcl = _lastTravelPositionEcl ?? double3.Zero;
        var travelDistanceMeters = _lastTravelPositionEcl.HasValue
            ? double3.Distance(_positionEcl, oldTravelPositionEcl)
            : 0.0;

        // The crew are credited with the straight-line distance moved since the previous call and
        // with the current ECL speed.
        CreditCrewTravelStats(travelDistanceMeters, _velocityEcl.Length());

        _lastTravelPositionEcl = _positionEcl;

        // those three values need to be handled after positioning is updated
        _nextPeriapsisTime = Orbit.GetNextPeriapsisTime(this.Orbit.StateVectors.StateTime) ?? UniverseTime.EndOfTime;
        _nextApoapsisTime = Orbit.GetNextApoapsisTime(this.Orbit.StateVectors.StateTime) ?? UniverseTime.EndOfTime;
        // A patch event time exists only when the first patch ends in an escape or an encounter.
        _nextPatchEventTime = FlightPlan.Patches.Count > 0 &&
                              (FlightPlan.Patches[0].EndTransition == PatchTransition.Escape ||
                               FlightPlan.Patches[0].EndTransition == PatchTransition.Encounter)
            ? FlightPlan.Patches[0].EndTime
            : UniverseTime.EndOfTime;

        UpdateNavballData();
        UpdateNavBallMarkers();
        UpdateVehicleRegion();
    }

    /// <summary>
    /// Surface speed is orbital velocity minus the ground velocity ω×r of a point rotating with the
    /// parent. Example: ω along Z and position (R,0,0) give a ground velocity of (0,ωR,0).
    /// </summary>
    public double GetSurfaceSpeed()
    {
        var navV = double3.Cross(
            Orbit.Parent.GetAngularVelocityCci(),
            this.Orbit.StateVectors.PositionCci);
        return (Orbit.StateVectors.VelocityCci - navV).Length();
    }

    /// <summary>
    /// Recovery needs the home body as parent, surface contact, and a surface speed below
    /// MAX_RECOVERABLE_SURFACE_SPEED.
    /// </summary>
    public bool CanRecover => Parent == Universe.CurrentSystem?.HomeBody
                              && Situation.HasAnyContact()
                              && GetSurfaceSpeed() < MAX_RECOVERABLE_SURFACE_SPEED;

    public void Recover()
    {
        // Crew of a launched vehicle end their mission; crew of a vehicle not yet launched only
        // lose the vehicle link.
        foreach (var seat in Crew)
        {
            if (seat.AssignedKittenHash == KeyHash.Zero) continue;
            var kitten = Universe.KittenRoster.Find(seat.AssignedKittenHash);
            if (kitten == null) continue;
            if (HasLaunched) kitten.EndMission();
            else             kitten.AssignedVehicleId = string.Empty;
        }

        // Destruction is not done here; it is queued as an input event flagged as a recovery.
        InputEvents.VehicleDestroyBuffer.Add(new InputEvents.VehicleDestroyData
        {
            Vehicle = this,
            Recovered = true
        });
        
        TimedAlert.Create("Vehicle Recovered", Color.Green, 3.0);
    }

    public void KillCrew()
    {
        // Names are gathered in a 1024-char stack buffer so that a single alert can list them all.
        var killedNames = new Core.SpanBuilder(stackalloc char[1024]);
        var killedCount = 0;

        var seats = Crew;
        for (var i = 0; i < seats.Length; i++)
        {
            var seat = seats[i];
            if (seat.AssignedKittenHash == KeyHash.Zero)
                continue;

            TryKillCrewMember(Universe.KittenRoster.Find(seat.AssignedKittenHash), ref killedNames, ref killedCount);
        }

        // An EVA vehicle is itself a kitten, looked up in the roster by the vehicle id.
        if (this is KittenEva)
        {
            TryKillCrewMember(Universe.KittenRoster.Find(Id), ref killedNames, ref killedCount);
        }

        if (killedCount <= 0)
            return;

        // A single death names the kitten; several deaths list every name.
        TimedAlert.CreateWarning(killedCount == 1
                ? $"{killedNames.Written} was killed in action!"
                : $"Crew killed in action: {killedNames.Written}",
            KIA_ALERT_SECONDS);
    }

    private void TryKillCrewMember(KittenRosterEntryData? kitten, ref Core.SpanBuilder names, ref int killedCount)
    {
        // Missing kittens and kittens already killed are skipped and not counted.
        if (kitten == null || kitten.Kia)
            return;

        kitten.Kill(HasLaunched);

        // The post-increment adds a separator before every name after the first, giving "A", then
        // "A, B".
        if (killedCount++ > 0)
            names.Append(", ");

        names.Append(kitten.Name);
    }

    /// <summary>
    /// Each seated kitten found in the roster gets distance and speed credit, and so does an EVA
    /// vehicle's own kitten.
    /// </summary>
    private void CreditCrewTravelStats(double distanceMeters, double speedMetersPerSecond)
    {
        var seats = Crew;

        for (var i = 0; i < seats.Length; i++)
        {
            var seat = seats[i];
            if (seat.AssignedKittenHash == KeyHash.Zero)
                continue;

            var entry = Universe.KittenRoster.Find(seat.AssignedKittenHash);
            if (entry == null)
                continue;

            entry.AddTravelledMeters(distanceMeters);
            entry.CreditSpeed(speedMetersPerSecond);
        }

        if (this is KittenEva && Universe.KittenRoster.Find(Id) is { } evaEntry)
        {
            evaEntry.AddTravelledMeters(distanceMeters);
            evaEntry.CreditSpeed(speedMetersPerSecond);
        }
    }

    /// <summary>
    /// Height above the terrain, or above the ocean surface where that is higher. Falls back to
    /// barometric altitude when the parent is not a Celestial or the vehicle sits at its centre.
    /// Example: radius 6,371,500, mean radius 6,371,000 and terrain 200 give 300.
    /// </summary>
    public double GetRadarAltitude()
    {
        if (Orbit.Parent is not Celestial celestial)
            return GetBarometricAltitude();

        var p = Orbit.StateVectors.PositionCci;
        var r = p.Length();
        if (MathEx.IsNearlyZero(r))
            return GetBarometricAltitude();

        var dirCci = p / r;
        var groundR = celestial.GetTerrainHeightFromDirCci(dirCci, true);
        // Ocean height is sampled in the body-fixed frame, so the CCI direction is first rotated
        // into CCF.
        if (celestial.BodyTemplate.OceanReference != null
            && Program.GetOceanRenderer() is { } oceanForBathymetry)
        {
            var dirCcf = Double3Ex.Transform(dirCci, celestial.GetCci2Ccf());
            var oceanElevation = oceanForBathymetry.GetOceanHeightAtPositionCcf(celestial, dirCcf);
            groundR = Math.Max(groundR, oceanElevation);
        }
        return r - (celestial.MeanRadius + groundR);
    }

    /// <summary>
    /// Picks the vehicle's region from its radius, periapsis and apoapsis. The nav ball and orbit
    /// camera frames follow the change only while they were on the old region's default frames.
    /// </summary>
    private void UpdateVehicleRegion()
    {
        var parent = Orbit.Parent;
        var p = Orbit.StateVectors.PositionCci;
        var parentR = Orbit.Parent.MeanRadius;
        
        var r = p.Length();

        var periapsis = Orbit.Periapsis;

        var apoapsis = Orbit.Apoapsis;

        // A negative apoapsis is replaced with infinity, which makes the angular diameter below
        // zero.
        if (apoapsis < 0.0)
        {
            apoapsis = double.PositiveInfinity;
        }

        // Apparent size of the parent as seen from apoapsis. The 55° threshold is reached at an
        // apoapsis of about 1.92 parent radii, since 2·atan(1/1.92) ≈ 55°.
        var angularDiameterRad = 2.0 * Math.Atan(parentR / apoapsis);

        const double highOrbitThresholdRad = 0.9599310885968813; // 55 deg
        var atmosphereHeight = parent.GetAtmosphereReference()?.Physical.Height;
        var atmHeight = atmosphereHeight != null ? (double)atmosphereHeight : 0.0;

        // Being inside the atmosphere shell counts as Surface. So does being below the
        // near-surface radius on an orbit whose periapsis lies under the mean radius. Any other
        // case is split between the two orbit regions by the angular-diameter threshold.
        var vehicleInSurface = r < parentR + atmHeight;
        var vehicleOnSurface = r < parent.GetNearSurfaceRadius();
        var vehicleScalesPastPeakSurface = periapsis < parentR;
        var vehicleHasHighOrbit = angularDiameterRad >= highOrbitThresholdRad;

        VehicleRegion newRegion;
        if (vehicleInSurface)
        {
            newRegion = VehicleRegion.Surface;
        }
        else if (vehicleOnSurface && vehicleScalesPastPeakSurface)
        {
            newRegion = VehicleRegion.Surface;
        }
        else if (vehicleHasHighOrbit)
        {
            newRegion = VehicleRegion.LowOrbit;
        }
        else
        {
            newRegion = VehicleRegion.HighOrbit;
        }
        
        if (newRegion != VehicleRegion)
        {
            // Frames still on the old region's default follow the change; a frame the player
            // picked is left alone.
            if (_navBallData.Frame == this.VehicleRegion.GetVehicleReferenceFrame())
            {
                this._navBallData.Frame = newRegion.GetVehicleReferenceFrame();
            }

            if (OrbitView.ReferenceFrame == this.VehicleRegion.GetCameraReferenceFrame())
            {
                OrbitView.ReferenceFrame = newRegion.GetCameraReferenceFrame();
            }
            
            this.VehicleRegion = newRegion;
        }
    }

    #region CREW

    /// <summary>
    /// Fails if the kitten already sits in any seat or if no seat is free. Otherwise it takes the
    /// first empty seat; the scan still visits every seat so that the duplicate check is complete.
    /// </summary>
    public bool AddCrewToFirstAvailableSeat(KeyHash kittenHash)
    {
        IVASeat? targetSeat = null;

        foreach (var seat in Crew)
        {
            if (seat.AssignedKittenHash == kittenHash)
                return false;

            if (targetSeat == null && seat.AssignedKittenHash == KeyHash.Zero)
                targetSeat = seat;
        }

        if (targetSeat == null)
            return false;

        AssignCrewToSeat(targetSeat, kittenHash);
        return true;
    }

    /// <summary>
    /// Converts the seat's current assigned kitten into a mission (or transfers the
    /// roster entry's vehicle association to this vehicle before launch), then records
    /// the new assignment.
    /// </summary>
    public static void SetSeatCrew(IVASeat targetSeat, KeyHash kittenHash, string vehicleId, bool hasLaunched)
    {
        // Never deposit a kitten that's already KIA into a seat.
        var assignedKitten = kittenHash != KeyHash.Zero
            ? Universe.KittenRoster.Find(kittenHash)
            : null;
        if (assignedKitten?.Kia == true)
            return;

        // A different kitten already in the seat is displaced. On a launched vehicle its mission
        // ends; before launch its vehicle link is cleared.
        if (targetSeat.AssignedKittenHash != KeyHash.Zero
            && targetSeat.AssignedKittenHash != kittenHash)
        {
            var displaced = Universe.KittenRoster.Find(targetSeat.AssignedKittenHash);
            if (displaced != null)
            {
                if (hasLaunched) displaced.EndMission();
                else             displaced.AssignedVehicleId = string.Empty;
            }
        }

        // The seat is written even when the hash is zero, which empties it.
        targetSeat.AssignedKittenHash = kittenHash;

        if (kittenHash == KeyHash.Zero)
            return;

        var kitten = Universe.KittenRoster.Find(kittenHash);
        if (kitten == null)
            return;

        // Kittens already tied to a vehicle, and kittens joining a vehicle not yet launched, are
        // transferred. A kitten with no vehicle joining a launched vehicle starts a mission.
        if (kitten.AssignedToVehicle || !hasLaunched)
            kitten.TransferToVehicle(vehicleId);
        else
            kitten.StartMission(vehicleId);
    }

    /// <summary>
    /// Looks up the seat by part id and seat template id. Fails when that seat is missing or
    /// occupied, or when the kitten is found already seated.
    /// </summary>
    public bool AddCrew(KeyHash kittenHash, string partId, string seatId)
    {
        IVASeat? targetSeat = null;

        foreach (var seat in Crew)
        {
            if (seat.AssignedKittenHash == kittenHash)
                return false;

            if (seat.Parent.FullPart.Id == partId && seat.TemplateId == seatId)
            {
                targetSeat = seat;
                break;
            }
        }

        if (targetSeat == null || targetSeat.AssignedKittenHash != KeyHash.Zero)
            return false;

        AssignCrewToSeat(targetSeat, kittenHash);
        return true;
    }

    public bool HasLaunched { get; private set; }

    public void MarkLaunched() => HasLaunched = true;

    /// <summary>
    /// Seats the kitten through SetSeatCrew using this vehicle's id and launch state.
    /// </summary>
    private void AssignCrewToSeat(IVASeat targetSeat, KeyHash kittenHash) =>
        SetSeatCrew(targetSeat, kittenHash, Id, HasLaunched);

    /// <summary>
    /// Marks the vehicle launched and starts a mission for every seated kitten found in the roster.
    /// </summary>
    private void StartCrewMissions()
    {
        HasLaunched = true;

        var seats = Crew;
        
        for (var i = 0; i < seats.Length; i++)
        {
            var seat = seats[i];
            
            if (seat.AssignedKittenHash == KeyHash.Zero)
                continue;

            var entry = Universe.KittenRoster.Find(seat.AssignedKittenHash);
            entry?.StartMission(Id);
        }
    }

    public IVASeat? GetFirstOccupiedSeat()
    {
        var seats = Crew;
        for (var i = 0; i < seats.Length; i++)
        {
            var seat = seats[i];
            if (seat.AssignedKittenHash != KeyHash.Zero)
                return seat;
        }
        return null;
    }

    public IVASeat? GetFirstAvailableSeat()
    {
        var seats = Crew;
        for (var i = 0; i < seats.Length; i++)
        {
            var seat = seats[i];
            if (seat.AssignedKittenHash == KeyHash.Zero)
                return seat;
        }
        return null;
    }

    /// <summary>
    /// Every IVASeat module in the part tree, in module order.
    /// </summary>
    public ReadOnlySpan<IVASeat> Crew => Parts.Modules.Get<IVASeat>();

    /// <summary>
    /// Clears only the first seat holding the kitten and leaves its roster entry unchanged.
    /// </summary>
    public bool RemoveCrew(KeyHash kittenHash)
    {
        var seats = Crew;
        for (var i = 0; i < seats.Length; i++)
        {
            var seat = seats[i];
            if (seat.AssignedKittenHash != kittenHash)
                continue;

            seat.AssignedKittenHash = KeyHash.Zero;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Empties every seat. Missions end if the vehicle has launched; before launch, vehicle links
    /// are cleared instead.
    /// </summary>
    public void EndAllCrewMissions()
    {
        var seats = Crew;
        for (var i = 0; i < seats.Length; i++)
        {
            var seat = seats[i];
            if (seat.AssignedKittenHash == KeyHash.Zero)
                continue;

            var entry = Universe.KittenRoster.Find(seat.AssignedKittenHash);
            if (entry != null)
            {
                if (HasLaunched) entry.EndMission();
                else entry.AssignedVehicleId = string.Empty;
            }

            seat.AssignedKittenHash = KeyHash.Zero;
        }
    }

    /// <summary>
    /// An EVA vehicle counts as one seat, the kitten itself.
    /// </summary>
    public int SeatCount => this is KittenEva ? 1 : Parts.Modules.Get<IVASeat>().Length;

    #endregion

    #region PHSYICS_INTERFACE

    /// <summary>
    /// Passes the four state structs by reference into a read-only view.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlyPhysicsStates GetPhysicsStates() => new(
        in _bubbleOrigin,
        in _kinematicStates,
        in _props,
        in _environment);

    public Vehicle? BubbleLeader => _bubbleLeader;
    public Span<Vehicle> NearbyVehicles => _nearbyVehicles.AsSpan();

    /// <summary>
    /// True while the worker state is still assigned to a bubble.
    /// </summary>
    public bool HasPhysicsBubble => _threadWorkerUpdateState.Bubble != null;
    
    public ReadOnlySpan<ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle> VehicleEmitters => _vehicleEmitters.AsSpan();

    public void AddEmitter(ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle emitter) => _vehicleEmitters.Add(emitter);
    public void RemoveEmitter(ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle emitter) => _vehicleEmitters.Remove(emitter);

    #region INITIAL ASSIGNMENT (BUT POSSIBLE REUSE) 
    /// <summary>
    /// The kinematic origin is reset before the worker state leaves the bubble.
    /// </summary>
    public void RemoveFromBubble(PhysicsBubble bubble)
    {
        ResetKinematicOrigin();
        bubble.RemoveVehicle(_threadWorkerUpdateState);
    }

    /// <summary>
    /// Hands this vehicle's worker state to the caller for reuse.
    /// No-op (returns null) if still bubble-assigned.
    /// </summary>
    public VehicleUpdateState? TakeUpdateStateIfOrphaned()
    {
        if (HasPhysicsBubble)
            return null;
        return _threadWorkerUpdateState;
    }

    private void RemoveFromCurrentBubble()
    {
        var bubble = _threadWorkerUpdateState.Bubble;
        if (bubble != null)
        {
            RemoveFromBubble(bubble);
        }
    }

    /// <summary>
    /// True when both vehicles share a bubble, and also when both are in none. A null other vehicle
    /// matches only a vehicle that has no bubble.
    /// </summary>
    private bool IsInSameBubbleAs(Vehicle? otherVehicle)
        => _threadWorkerUpdateState.Bubble == otherVehicle?._threadWorkerUpdateState.Bubble;

    /// <summary>
    /// Live emitters are shifted by the resulting position and velocity deltas only when the
    /// physics states accept the new origin.
    /// </summary>
    private void UpdateKinematicOrigin(in BubbleOrigin newOrigin)
    {
        var physicsStates = GetPhysicsStatesMutable();
        if (!physicsStates.TryUpdateKinematicOrigin(in newOrigin, Id, out var posDelta, out var velDelta))
            return;

        foreach (var emitter in _vehicleEmitters)
        {
            emitter.TryGet()?.UpdateParticles(posDelta, velDelta);
        }
    }

    protected void PrepareCharacterWorkerState(in CharacterControlInputs characterControlInputs, in KittenLocomotionTuning locomotionTuning)
    {
        _threadWorkerUpdateState.PrepareCharacterFromVehicle(in characterControlInputs, in locomotionTuning);
    }

    protected void PrepareLadderWorkerState(in LadderWorkerInputs ladderWorkerInputs, ReadOnlySpan<LadderNode> currentChainNodes)
    {
        _threadWorkerUpdateState.PrepareLadderFromVehicle(in ladderWorkerInputs, currentChainNodes);
    }
    #endregion

    /// <summary>
    /// Copies one update task's results into this vehicle. Optional results arrive as nullable
    /// values and are applied only when present. Changes to other objects' lists, such as the
    /// parent's children and the crew roster, are only recorded here for
    /// UpdateFromTaskResultsSynchronized.
    /// </summary>
    public virtual void UpdateFromTaskResultsUnsynchronized(
        in VehicleUpdateData updateData,
        in BubbleOrigin bubbleOrigin,
        Vehicle? bubbleLeader,
        ReadOnlySpan<Vehicle> nearbyVehicles)
    {
        _bubbleLeader = bubbleLeader;
        // The neighbours are copied into the owned list, so nothing refers back to the caller's
        // span.
        _nearbyVehicles.Clear();
        _nearbyVehicles.AddRange(nearbyVehicles);

        _bubbleOrigin = bubbleOrigin;
        _kinematicStates = updateData.NewKinematicStates;
        // Only update vehicle properties when explicitly sent.
        if (updateData.NewVehicleProperties is { } newProps)
        {
            _props = updateData.NewVehicleProperties.Value;
            // The first properties ever received fix the reference situation. A later, different
            // situation on a vehicle that has not launched flags the crew missions to start.
            _initialSituation ??= _props.Situation;
            if (!HasLaunched && _props.Situation != _initialSituation.GetValueOrDefault())
                _startCrewMissionsPending = true;
        }

        if (updateData.NewPhysicsEnvironment is { } newEnv)
            _environment = updateData.NewPhysicsEnvironment.Value;
        // The controlled vehicle's delta-v from its active sequence on, at the pressure it flies in
        // and with the propellant it has left.
        if (Program.ControlledVehicle == this)
            Parts.PerformanceSequences.RecomputeForFlight(_environment.AtmosphericPressure);

        // Installs a new plan but only records the old parent; the child lists are moved in the
        // synchronized step.
        if (updateData.NewFlightPlan != null) _pendingParentChildrenFix = SetFlightPlanUnsynchronized(updateData.NewFlightPlan);
        if (updateData.NewStateVectors != null) Orbit.UpdatePosition(updateData.NewStateVectors.Value);

        FlightComputer.BurnPlan.UpdateBurnPlan(updateData.NewBurnFlightPlans);
        
        // A parent change makes the burn flight plans out of date; the flag is consumed here.
        if(_parentChanged)
        {
            BurnPlan.FlightPlansOutOfDate = true;
            _parentChanged = false;
        }
        
        // Remove burns flagged as invalid. Runs every step so any flagged burn,
        // in either manual or auto mode, is cleared.
        FlightComputer.BurnPlan.DeleteInvalidBurns();

        // A new flight plan or any new burn plan predictions both mean
        // the cached validity window predates the current data.
        if (updateData.NewFlightPlan != null || updateData.NewBurnFlightPlans.Count > 0)
            ResetFlightBurnPlanExpiry();

        // Advances of the impact frontier and of event verification apply only to the existing
        // plan, and are skipped whenever a new plan has arrived.
        if (updateData.NewFlightPlan == null)
        {
            if (updateData.NewImpactSearchFrontier is { } frontier)
                FlightPlan.AdvanceImpactSearchFrontier(frontier);
            if (updateData.NewEventVerifiedUntil is { } verifiedUntil)
                FlightPlan.AdvanceEventVerification(verifiedUntil);
        }

        // Attitude is normalised on arrival.
        if (updateData.NewBody2Cce != null) Body2Cce = QuaternionEx.NormalizedOrZero(updateData.NewBody2Cce.Value);
        if (updateData.NewBodyRates != null) BodyRates = updateData.NewBodyRates.Value;

        _terrainDebugAnchor = updateData.NewTerrainPatchAnchor;
        _terrainDebugCoarseMode = updateData.NewTerrainCoarseMode;
        _terrainDebugGuardExtension = updateData.NewTerrainGuardExtension;
        // Vertices are copied only for a valid anchor, and the buffer is reallocated only when the
        // vertex count changes.
        if (_terrainDebugAnchor.IsValid)
        {
            if (_terrainDebugVerticesCcf.Length != updateData.NewTerrainPatchVerticesCcf.Length)
            {
                _terrainDebugVerticesCcf = new double3[updateData.NewTerrainPatchVerticesCcf.Length];
            }

            Array.Copy(updateData.NewTerrainPatchVerticesCcf, _terrainDebugVerticesCcf, updateData.NewTerrainPatchVerticesCcf.Length);
        }

        if (updateData.NewKinematicMeasurements != null)
        {
            _kinematicMeasurements = updateData.NewKinematicMeasurements.Value;
        }

        _structuralLoad = updateData.NewStructuralLoad;

        // The flight computer and the part tree each take their own share of the result.
        FlightComputer.CopyFrom(updateData.NewFlightComputer);
        Parts.UpdateFromTaskResults(in updateData);
        
        // Drop dead emitters and shift the live ones by the accumulated bubble deltas.
        for (var i = _vehicleEmitters.Count - 1; i >= 0; i--)
        {
            // Iterating backwards lets RemoveAt drop an entry without skipping the next one.
            var emitterRef = _vehicleEmitters[i];
            var emitter = emitterRef.TryGet();
            if (emitter == null)
            {
                _vehicleEmitters.RemoveAt(i);
                continue;
            }

            emitter.UpdateParticles(updateData.AccumulatedPosDeltaBubble, updateData.AccumulatedVelDeltaBubble);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void UpdateFromTaskResultsSynchronized()
    {
        // Does the work the unsynchronized pass deferred. First the vehicle is moved between
        // parents' child lists, then crew missions start once if launch was detected.
        ApplyPendingParentChildrenFix();
        if (_startCrewMissionsPending)
        {
            StartCrewMissions();
            _startCrewMissionsPending = false;
        }
    }

    /// <summary>
    /// The vehicle leaves the old parent's Children and joins the current parent's. The pending
    /// value is cleared so each change is applied only once.
    /// </summary>
    private void ApplyPendingParentChildrenFix()
    {
        var oldParent = _pendingParentChildrenFix;
        if (oldParent == null)
            return;

        oldParent.Children.Remove(this);
        Parent.Children.Add(this);
        _pendingParentChildrenFix = null;
    }
    #endregion

    #region ControlledVehicle/Wind Sound
    public static bool ShowTerrainDebug => _showTerrain;
    public IChannel? AtmosphericWindChannel;

    /// <summary>
    /// 128 × 1024 = 131,072 units of distance from the audio camera.
    /// </summary>
    private const double DefaultAudibleDistance = 128.0 * 1024.0;

    public double AudibleDistance => DefaultAudibleDistance;

    private bool _audibleLastFrame;

    /// <summary>
    /// Audible while within AudibleDistance of the audio camera.
    /// </summary>
    public bool IsAudible() => GameAudio.GetAudioCamera().GetPositionEgo(this).Length() <= AudibleDistance;

    /// <summary>
    /// Wind plays only while dynamic pressure is above 1 and the vehicle is audible. A channel that
    /// stopped and is not virtual is dropped, then recreated with the current surface speed and
    /// pressure. Otherwise the sound is stopped.
    /// </summary>
    private void HandleWindSound()
    {
        if (_windSound != null)
        {
            var camera = GameAudio.GetAudioCamera();

            var cameraVelocityEgo = camera.GetVelocityEgo(this);
            float dynamicPressure = (float)PhysicalAtmosphereReference.GetDynamicPressure(this);
            var cameraPositionEgo = camera.GetPositionEgo(this);
            var spatialAudio = new SpatialAudio(cameraPositionEgo, cameraVelocityEgo);
            var isAudible = IsAudible();

            if (dynamicPressure > 1f && isAudible)
            {
                // Check if the existing wind channel is still playing, if not, clean it up
                if (AtmosphericWindChannel != null)
                {
                    var isCurrentlyPlaying = AtmosphericWindChannel.IsPlaying();
                    var isVirtual = AtmosphericWindChannel.IsVirtual();
                    if (!isCurrentlyPlaying)
                    {
                        // A virtual channel can report not playing while still alive
                        if (!isVirtual)
                        {
                            // Not actually playing and not virtual — truly done
                            AtmosphericWindChannel.Stop();
                            AtmosphericWindChannel = null;
                        }
                    }
                }

                // (Re)create the channel if it was cleaned up above
                if (AtmosphericWindChannel == null)
                {
                    GameAudio.PlaySound(_windSound, spatialAudio, out AtmosphericWindChannel, this);
                    AtmosphericWindChannel?.SetParameter(SurfaceVelocityHash, (float)GetSurfaceSpeed());
                    AtmosphericWindChannel?.SetParameter(DynamicPressureHash, dynamicPressure);
                    AtmosphericWindChannel?.SetPaused(false);
                }
            }
            else
            {
                // Stopping keeps the reference. The check below clears it once the channel reports
                // that it is no longer playing.
                AtmosphericWindChannel?.Stop();
            }

            // Drop channels that stopped playing and are not virtual
            if (AtmosphericWindChannel != null)
            {
                var isCurrentlyPlaying = AtmosphericWindChannel.IsPlaying();
                var isVirtual = AtmosphericWindChannel.IsVirtual();
                if (!isCurrentlyPlaying)
                {
                    if (!isVirtual)
                        AtmosphericWindChannel = null;
                }
                // Listener-relative position and velocity are refreshed on every call.
                AtmosphericWindChannel?.SetSpatialAudio(spatialAudio);
            }

            AtmosphericWindChannel?.SetParameter(SurfaceVelocityHash, (float)GetSurfaceSpeed());
            AtmosphericWindChannel?.SetParameter(DynamicPressureHash, dynamicPressure);
        }
    }

    public void OnIsAudible(bool isAudible)
    {
    }

    public List<ClusterChannelWrapper> ClusterChannels { get; } = [];

    /// <summary>
    /// Returns the first channel for the sound hash that is not already stopping.
    /// </summary>
    public ClusterChannelWrapper? GetPlayingClusterChannel(KeyHash hash)
    {
        foreach (var channel in ClusterChannels)
        {
            if (channel.IsStopping) continue;
            if (channel.Sound.Hash == hash)
                return channel;
        }

        return null;
    }
    #endregion

    /// <summary>
    /// Dispatches on the enum's runtime type. Burn mode toggling goes through SetEnum, so its
    /// control check and nav ball change apply there too.
    /// </summary>
    public void ToggleEnum(Enum enumValue)
    {
        switch (enumValue)
        {
            case FlightComputerManualThrustMode:
                FlightComputer.ToggleThrustMode();
                return;
            case FlightComputerAttitudeMode:
                FlightComputer.ToggleAttitudeMode();
                return;
            case FlightComputerBurnMode:
                // Auto becomes Manual, Manual becomes Auto, and any other mode falls back to
                // Manual.
                var newAutoMode = FlightComputer.BurnMode switch
                {
                    FlightComputerBurnMode.Auto => FlightComputerBurnMode.Manual,
                    FlightComputerBurnMode.Manual => FlightComputerBurnMode.Auto,
                    _ => FlightComputerBurnMode.Manual
                };
                SetEnum(newAutoMode);
                return;
            case FlightComputerRCSMode:
                FlightComputer.ToggleRCSMode();
                return;
            case FlightComputerAction action:
                // Warping to the next burn is refused with an alert when the vehicle has no
                // control module.
                if (action == FlightComputerAction.WarpToNextBurn && Vehicle.ControlsLockout.Create(Universe.GetSimulationSpeed(), FlightComputer.AttitudeMode, FlightComputer.BurnMode, IsControllable).AlertIfNoControl("warp to burn"))
                    return;
                FlightComputer.ToggleAction(action);
                return;
            case KittenEvaAction action:
                HandleKittenAction(action);
                break;
        }
    }

    /// <summary>
    /// Applies an enum value to the flight computer, the nav ball or the engine inputs, depending
    /// on its type. Types with no case are ignored.
    /// </summary>
    public void SetEnum(Enum enumValue)
    {
        switch (enumValue)
        {
            case FlightComputerManualThrustMode manualThrustMode:
                FlightComputer.SetManualThrustMode(manualThrustMode);
                return;
            case FlightComputerAttitudeMode attitudeMode:
                FlightComputer.AttitudeMode = attitudeMode;
                return;
            case FlightComputerRollMode rollMode:
                FlightComputer.RollMode = rollMode;
                return;
            case FlightComputerRCSMode rcsMode:
                FlightComputer.RCSMode = rcsMode;
                return;
            case FlightComputerBurnMode burnMode:
            {
                // Auto-burn engages engines. Block if the vehicle has no control.
                if (burnMode == FlightComputerBurnMode.Auto
                    && Vehicle.ControlsLockout.Create(Universe.GetSimulationSpeed(), FlightComputer.AttitudeMode, FlightComputer.BurnMode, IsControllable).AlertIfNoControl("auto burn"))
                    return;
                // Auto burn shows the nav ball in the burn frame; any other burn mode restores the
                // current region's default frame.
                if (burnMode == FlightComputerBurnMode.Auto)
                {
                    _navBallData.Frame = VehicleReferenceFrame.BurnBody;
                }
                else
                {
                    _navBallData.Frame = VehicleRegion.GetVehicleReferenceFrame();
                }
                FlightComputer.BurnMode = burnMode;
                return;
            }
            // Holding rate in a frame also switches the nav ball to that frame.
            case VehicleReferenceFrame rateHold:
                FlightComputer.RateHold(rateHold);
                _navBallData.Frame = rateHold;
                return;
            case FlightComputerAttitudeTrackTarget trackTarget:
                FlightComputer.TrackTarget(trackTarget);
                // The track target chooses its nav ball frame, given the current one.
                _navBallData.Frame = trackTarget.GetNavballReferenceFrame(_navBallData.Frame);
                return;
            case FlightComputerAttitudeProfile profile:
                FlightComputer.SetAttitudeProfile(profile);
                return;
            case FlightComputerAction action:
                // Block if the vehicle has no control.
                if (action == FlightComputerAction.WarpToNextBurn
                    && Vehicle.ControlsLockout.Create(Universe.GetSimulationSpeed(), FlightComputer.AttitudeMode, FlightComputer.BurnMode, IsControllable).AlertIfNoControl("warp to burn"))
                    return;
                FlightComputer.Handle(action);
                return;
            case VehicleEngine engineAction:
                SetAction(engineAction);
                return;
            case KittenEvaAction action:
                HandleKittenAction(action);
                break;
        }
    }

    /// <summary>
    /// Only ignite and shutdown change the engine state; any other value keeps it.
    /// </summary>
    private void SetAction(VehicleEngine engineAction)
    {
        _manualControlInputs.EngineOn = engineAction switch
        {
            VehicleEngine.MainIgnite => true,
            VehicleEngine.MainShutdown => false,
            _ => _manualControlInputs.EngineOn
        };
    }

    protected virtual void HandleKittenAction(KittenEvaAction action) { }

    /// <summary>
    /// True when the engine state already matches the action: ignite while on, shutdown while off.
    /// </summary>
    private bool IsEngine(VehicleEngine engineAction)
    {
        if (engineAction is var eng and (VehicleEngine.MainIgnite or VehicleEngine.MainShutdown))
        {
            return eng switch
            {
                VehicleEngine.MainIgnite => _manualControlInputs.EngineOn,
                VehicleEngine.MainShutdown => !_manualControlInputs.EngineOn,
                _ => false
            };
        }

        return false;
    }
    
    /// <summary>
    /// WarpToNextBurn counts as set while auto warp is heading for the next burn's ignition time.
    /// Actions without a case throw.
    /// </summary>
    private bool IsSet(FlightComputerAction action, bool clicked) => action switch
    {
        FlightComputerAction.None => clicked,
        FlightComputerAction.DeleteNextBurn => clicked,
        FlightComputerAction.WarpToNextBurn => Universe.IsAutoWarpActive && Universe.AutoWarpTime == FlightComputer.Burn?.IgnitionTime,
        _ => throw new NotImplementedException($"Action {action} not implemented"),
    };
    /// <summary>
    /// WarpToNextBurn is disabled without control or without a burn, and also once the ignition
    /// time has been reached. Short-circuiting means Burn is read only when it is not null.
    /// </summary>
    private bool IsDisabled(FlightComputerAction value) => value switch {
        FlightComputerAction.WarpToNextBurn => !(IsControllable && FlightComputer.Burn != null) || FlightComputer.Burn.IgnitionTime <= Universe.GetElapsedTime(),
        FlightComputerAction.DeleteNextBurn => !IsControllable || FlightComputer.Burn == null,
        _ => false,
    };

    /// <summary>
    /// Holding the burn frame needs a burn, and holding the dock frame needs a target; &amp;&amp;
    /// binds tighter than ||.
    /// </summary>
    private bool IsDisabled(VehicleReferenceFrame frame) => !IsControllable || frame == VehicleReferenceFrame.BurnBody && FlightComputer.Burn == null || frame == VehicleReferenceFrame.Dock && Target == null;
    /// <summary>
    /// Ignite needs an active engine. Shutdown stays available while the engines are switched on or
    /// any engine is active.
    /// </summary>
    private bool IsDisabled(VehicleEngine action)
    {
        if (!IsControllable)
            return true;

        return action switch
        {
            VehicleEngine.MainIgnite => !IsAnyEngineActive(),
            VehicleEngine.MainShutdown => !_manualControlInputs.EngineOn && !IsAnyEngineActive(),
            _ => false
        };
    }

    /// <summary>
    /// False when the part tree has no engine controller states.
    /// </summary>
    public bool IsAnyEngineActive()
    {
        if (!ModuleStateful<EngineController, EngineControllerState, EngineControllerGlobalState, EmptyStruct>.TryGetFrom(Parts.States, out var engStates))
            return false;
        return engStates.GlobalState.IsAnyActive;
    }

    /// <summary>
    /// True when the controlled vehicle, which the player is following, has its engines
    /// switched on but no engine module is currently active.
    /// </summary>
    public static bool AreAllEnginesInactive()
    {
        // Reports nothing while the player follows a vehicle other than the one being controlled.
        if (NotControllingFollowed()) return false;
        var controlledVehicle = Program.ControlledVehicle;
        if (controlledVehicle == null) return false;

        if (!controlledVehicle._manualControlInputs.EngineOn) return false;

        return !controlledVehicle.IsAnyEngineActive();
    }

    /// <summary>
    /// True when the followed vehicle is not the one being controlled.
    /// </summary>
    public static bool NotControllingFollowed()
    {
        // False when the camera is not following a vehicle. Under the map controller, the map
        // controller decides; otherwise any controlled vehicle that differs from the followed one
        // counts.
        if (Program.GetCamera().Following is not Vehicle followedVehicle) return false;
        var mapController = Program.GetMapController();

        return Program.GetController() == mapController
            ? !Program.GetMapController().IsControlling(followedVehicle)
            : Program.ControlledVehicle != null && Program.ControlledVehicle != followedVehicle;
    }

    /// <summary>True when engines active and out of propellant</summary>
    public static bool IsOutOfNeededPropellant()
    {
        // True only while the engines are switched on, at least one is active, and none has
        // propellant.
        if (NotControllingFollowed()) return false;
        var controlledVehicle = Program.ControlledVehicle;
        if (controlledVehicle == null) return false;
        if (!controlledVehicle._manualControlInputs.EngineOn) return false;

        if (!controlledVehicle.IsAnyEngineActive()) return false;

        return !controlledVehicle.IsAnyEnginePropellantAvailable();
    }

    public static StructuralLoad? GetControlledStructuralLoad()
    {
        if (NotControllingFollowed()) return null;
        var controlled = Program.ControlledVehicle;
        return controlled?.StructuralLoad;
    }

    /// <summary>True when any fuel transfer link is blocked by a drive part with no power on its electrical network.</summary>
    public static bool IsFuelTransferUnpowered()
    {
        // Both transfer checks look only at the controlled vehicle, whatever vehicle is being
        // followed.
        var controlled = Program.ControlledVehicle;
        if (controlled == null) return false;
        return DORDEREN.Tank.IsTransferBlockedOnPower(controlled.Parts);
    }

    /// <summary>True when any fuel transfer link is blocked because the donor side tanks are disabled.</summary>
    public static bool IsFuelTransferDonorDisabled()
    {
        var controlled = Program.ControlledVehicle;
        if (controlled == null) return false;
        return DORDEREN.Tank.IsTransferBlockedOnDisabledDonor(controlled.Parts);
    }

    public bool IsAnyEnginePropellantAvailable()
    {
        if (!ModuleStateful<EngineController, EngineControllerState, EngineControllerGlobalState, EmptyStruct>.TryGetFrom(Parts.States, out var engStates))
            return false;
        return engStates.GlobalState.IsAnyPropellantAvailable;
    }

    /// <summary>
    /// Delta-v targets need a burn and target-relative modes need a target. Every other target is
    /// enabled whenever the vehicle is controllable.
    /// </summary>
    private bool IsDisabled(FlightComputerAttitudeTrackTarget trackTarget)
    {
        if (!IsControllable) return true;

        return trackTarget switch
        {
            FlightComputerAttitudeTrackTarget.PositiveDv or
            FlightComputerAttitudeTrackTarget.NegativeDv => FlightComputer.Burn == null,
            FlightComputerAttitudeTrackTarget.Toward or
            FlightComputerAttitudeTrackTarget.Away or
            FlightComputerAttitudeTrackTarget.Align or
            FlightComputerAttitudeTrackTarget.Antivel => Target == null,
            _ => false
        };
    }

    /// <summary>
    /// Tooltip order: lack of control first, then no active engine.
    /// </summary>
    private void Hovered(VehicleEngine requestedMode)
    {
        if (!IsControllable)
        {
            ImGuiHelper.DrawTooltip(LStrings.FlightComputerTooltipNoControl, ImColor8.Red);
            return;
        }

        switch (requestedMode)
        {
            case VehicleEngine.MainShutdown:
            case VehicleEngine.MainIgnite:
                if (!IsAnyEngineActive()) ImGuiHelper.DrawTooltip(LStrings.FlightComputerTooltipNoEngine, ImColor8.Red);
                break;
        }
    }

    /// <summary>
    /// Shows the no-target tooltip only when a burn-relative or target-relative mode lacks its burn
    /// or target. Other modes return without a tooltip.
    /// </summary>
    private void Hovered(FlightComputerAttitudeTrackTarget trackTarget)
    {
        if (!IsControllable)
        {
            ImGuiHelper.DrawTooltip(LStrings.FlightComputerTooltipNoControl, ImColor8.Red);
            return;
        }

        switch (trackTarget)
        {
            case FlightComputerAttitudeTrackTarget.PositiveDv:
            case FlightComputerAttitudeTrackTarget.NegativeDv:
                if (FlightComputer.Burn != null) return;
                break;
                    
            case FlightComputerAttitudeTrackTarget.Toward:
            case FlightComputerAttitudeTrackTarget.Away:
            case FlightComputerAttitudeTrackTarget.Align:
            case FlightComputerAttitudeTrackTarget.Antivel:
                if (Target != null) return;
                break;

            default:
                return;
        }

        ImGuiHelper.DrawTooltip(LStrings.FlightComputerTooltipNoTarget, ImColor8.Red);
    }

    /// <summary>
    /// Tells apart burns that exist but none of which can be executed from having no burn at all.
    /// </summary>
    private LString NoBurnTooltip() =>
        FlightComputer.BurnPlan.HasActiveBurns && FlightComputer.BurnPlan.FindFirstExecutableBurn() == null
            ? LStrings.FlightComputerTooltipBurnNotTransferred  
            : LStrings.FlightComputerTooltipNoBurn;

    private void Hovered(FlightComputerAction action)
    {
        switch (action)
        {
            case FlightComputerAction.WarpToNextBurn:
            case FlightComputerAction.DeleteNextBurn:
                if (!IsControllable)
                    ImGuiHelper.DrawTooltip(LStrings.FlightComputerTooltipNoControl, ImColor8.Red);
                else if (FlightComputer.Burn == null)
                    ImGuiHelper.DrawTooltip(NoBurnTooltip(), ImColor8.Red);
                break;
        }
    }

    /// <summary>
    /// Checks, in order, control, a burn, an active engine, and a positive burn duration. Only the
    /// first failing reason is shown.
    /// </summary>
    private void Hovered(FlightComputerBurnMode requestedMode)
    {
        if (requestedMode != FlightComputerBurnMode.Auto) return;
        // Show tooltips for why auto-burn can't engage so the player knows what's missing.
        if (!IsControllable)
        {
            ImGuiHelper.DrawTooltip(LStrings.FlightComputerTooltipNoControl, ImColor8.Red);
            return;
        }
        if (FlightComputer.Burn == null)
        {
            ImGuiHelper.DrawTooltip(NoBurnTooltip(), ImColor8.Red);
            return;
        }
        if (!IsAnyEngineActive())
        {
            ImGuiHelper.DrawTooltip(LStrings.FlightComputerTooltipNoEngine, ImColor8.Red);
            return;
        }
        if (FlightComputer.Burn?.BurnDuration <= 0f)
        {
            ImGuiHelper.DrawTooltip(LStrings.FlightComputerTooltipBurnEmpty, ImColor8.Red);
            return;
        }
    }

    public void ProcessGroundTrackMap(
        CommandBuffer commandBuffer,
        Celestial nearbyCelestial,
        Viewport viewport,
        int frameIndex)
    {
        _groundTrackWindow?.RenderGroundTrackMap(commandBuffer, nearbyCelestial, viewport, frameIndex);
    }

    public void OnDrawSelectedUi(Viewport viewport)
    {
        _groundTrackWindow?.OnDrawUi(viewport);
        _targetTrackWindow?.OnDrawUi(viewport);
    }
    
    public double OrbitingUiClickTime { get; set; } = 0; 

    public void DrawResourceWindow(Viewport inViewPort)
    {
        Parts?.DrawResourceWindow(inViewPort, GetMatrixAsmb2Ego(inViewPort.GetCamera()));
    }

    /// <summary>
    /// Searches the flight plan, then every burn's flight plan. A burn index that cannot be read
    /// ends the search with false.
    /// </summary>
    public bool ContainsPatch(PatchedConic patch)
    {
        if (FlightPlan.Patches.Contains(patch))
            return true;

        var burnPlan = FlightComputer.BurnPlan;
        for (int burnIndex = 0; burnIndex < burnPlan.BurnCount; burnIndex++)
        {
            if (!burnPlan.TryGetBurn(burnIndex, out var burn))
                return false;

            if (burn!.FlightPlan.Patches.Contains(patch))
                return true;
        }
        return false;
    }

    public void RemoveTargetOf(IOrbiter targetOf) => _targetOf.Remove(targetOf);
    /// <summary>
    /// Adds each orbiter only once, so repeated targeting keeps a single entry.
    /// </summary>
    public void SetTargetOf(IOrbiter targetOf)
    {
        if (!_targetOf.Contains(targetOf))
            _targetOf.Add(targetOf);
    }

    /// <summary>
    /// Targeting itself or one of its own parts is ignored. The old target is told it lost this
    /// vehicle, the target part is kept only if it belongs to the new target, and target nodes are
    /// recomputed on both the flight plan and the burn plan.
    /// </summary>
    public void SetTarget(IOrbiter? target, Part? targetPart = null)
    {
        if (target == this) return;
        if(targetPart?.Tree.OwningVehicle == this) return;
        if(Target != null && Target != target) Target.RemoveTargetOf(this);
        Target = target;
        TargetPart = targetPart != null && targetPart.Tree.OwningVehicle == target ? targetPart : null;
        target?.SetTargetOf(this);
        FlightPlan.CalculateTargetNodes(target, true);
        BurnPlan.CalculateTargetNodes(target);
    }

    /// <summary>
    /// Clears the control first, so any failed check leaves none set. A connector is accepted only
    /// if a docking port in the part's subtree owns it; without a connector, the subtree must
    /// contain a Control module.
    /// </summary>
    public void SetControlPart(Part? part, Part.Connector? connector = null)
    {
        ControlPart = null;
        ControlConnector = null;

        if (part == null || part.Tree.OwningVehicle != this) return;

        if (connector != null)
        {
            foreach (var dock in part.SubtreeModules.Get<DockingPort>())
            {
                if (dock.Connector != connector) continue;
                ControlPart = part;
                ControlConnector = connector;
                return;
            }
        }
        else if (part.SubtreeModules.Get<Control>().Length > 0)
        {
            ControlPart = part;
        }
    }

    /// <summary>
    /// Drops the control part once it belongs to another vehicle's tree.
    /// </summary>
    public void ValidateControlPart()
    {
        if (ControlPart == null) return;
        if (ControlPart.Tree.OwningVehicle != this)
            SetControlPart(null);
    }
    
    /// <summary>
    /// Body to CCI goes through CCE: Body2Cce, then the parent's CCE-to-CCI rotation.
    /// </summary>
    public doubleQuat GetBody2Cci() => doubleQuat.Concatenate(Body2Cce, Orbit.Parent.GetCce2Cci());
    /// <summary>
    /// This is the Ctrl to world space rotation if the vehicle were on the pad
    /// </summary>
    public doubleQuat GetCtrl2Cce() => doubleQuat.Concatenate(Ctrl2Body, Body2Cce);
    public doubleQuat GetCtrl2Cci() => doubleQuat.Concatenate(Ctrl2Body, GetBody2Cci());
    /// <summary>
    /// Body rates expressed in the control frame by applying the inverse control rotation.
    /// </summary>
    public double3 CtrlRates => Double3Ex.Transform(BodyRates, QuaternionEx.Inverse(Ctrl2Body));
    
    public doubleQuat GetAsmb2Cci() => GetBody2Cci();

    public doubleQuat? GetLvlh2Cce() => ComputeLvlh2Cce(GetPositionCce(), GetVelocityCce());

    /// <summary>
    /// The LVLH basis rows are along-track, cross-track, and an axis pointing from the vehicle
    /// toward the parent's centre. Returns null when position or velocity is near zero or the two
    /// are exactly parallel.
    /// </summary>
    public static doubleQuat? ComputeLvlh2Cce(
        double3 positionCce,
        double3 velocityCce)
    {
        if (Double3Ex.IsNearlyZero(velocityCce) || Double3Ex.IsNearlyZero(positionCce))
            return null;

        var velocityDir = double3.NormalizeOrZero(velocityCce);
        var positionDir = double3.NormalizeOrZero(positionCce);

        if (Math.Abs(double3.Dot(velocityDir, positionDir)) >= 1.0)
            return null;

        var upVec = -positionDir;
        var crossTrackVec = Double3Ex.NormalizeOrZero(double3.Cross(upVec, velocityDir));
        // Along-track is rebuilt from the other two axes, so the basis stays orthogonal even when
        // the velocity is not horizontal.
        var alongTrackVec = Double3Ex.NormalizeOrZero(double3.Cross(crossTrackVec, upVec));
        var lvlh2Cce = doubleQuat.CreateFromRotationMatrix(new double4x4(
            alongTrackVec.X, alongTrackVec.Y, alongTrackVec.Z, 0,
            crossTrackVec.X, crossTrackVec.Y, crossTrackVec.Z, 0,
            upVec.X, upVec.Y, upVec.Z, 0,
            0, 0, 0, 1));
        return lvlh2Cce;
    }

    public doubleQuat? GetEnu2Cce() => ComputeEnu2Cce(
        Double3Ex.Transform(GetPositionCci(), Orbit.Parent.GetCci2Cce()),
        Orbit.Parent.GetCci2Cce());

    /// <summary>
    /// East is pole × position and north is up × east. Example: pole along Z and position along X
    /// give east along Y and north along Z. Returns null at the centre or above a pole, where east
    /// vanishes.
    /// </summary>
    public static doubleQuat? ComputeEnu2Cce(
        double3 positionCce,
        doubleQuat cci2Cce)
    {
        var upLength = positionCce.Length();
        if (MathEx.IsNearlyZero(upLength))
        {
            return null;
        }

        var upVec = positionCce / upLength;
        var northPole = Double3Ex.Transform(double3.UnitZ, cci2Cce);
        var eastVecRaw = double3.Cross(northPole, positionCce);

        var eastLength = eastVecRaw.Length();
        if (MathEx.IsNearlyZero(eastLength))
        {
            return null;
        }

        var eastVec = eastVecRaw / eastLength;
        var northVec = Double3Ex.Normalized(double3.Cross(upVec, eastVec));

        return doubleQuat.CreateFromRotationMatrix(
            new double4x4(
                eastVec.X, eastVec.Y, eastVec.Z, 0,
                northVec.X, northVec.Y, northVec.Z, 0,
                upVec.X, upVec.Y, upVec.Z, 0,
                0, 0, 0, 1));
    }

    /// <summary>
    /// Matrix rows are forward, the normalised forward × up, and the negated up. Forward and up are
    /// used as given, so they must be unit length and perpendicular.
    /// </summary>
    public static doubleQuat ComputeBody2Cce(
        double3 forwardCce,
        double3 upCce)
    {
        var rightCce = Double3Ex.NormalizeOrZero(double3.Cross(forwardCce, upCce));
        return doubleQuat.CreateFromRotationMatrix(new double4x4
        {
            M11 = forwardCce.X, M12 = forwardCce.Y, M13 = forwardCce.Z, M14 = 0,
            M21 = rightCce.X, M22 = rightCce.Y, M23 = rightCce.Z, M24 = 0,
            M31 = -upCce.X, M32 = -upCce.Y, M33 = -upCce.Z, M34 = 0,
            M41 = 0, M42 = 0, M43 = 0, M44 = 1,
        });
    }

    /// <summary>
    /// Refill every consumable substance store and propagate resulting mass.
    /// </summary>
    public void RefillConsumables()
    {
        // Mass properties are recomputed after the stores change, and then the flight computer
        // rereads the configuration; the order matters.
        Parts.RefillConsumables();
        _props.RecomputeMassProperties(Parts.SubstanceStores, Parts.Moles.States);
        FlightComputer!.ReadUpdatedVehicleConfiguration(this);
    }

    /// <summary>
    /// Drain every consumable substance store and propagate resulting mass.
    /// </summary>
    public void DepleteConsumables()
    {
        // Same order as RefillConsumables, after every tank has been drained.
        ResourceManager.DepleteAllTanks(Parts);
        _props.RecomputeMassProperties(Parts.SubstanceStores, Parts.Moles.States);
        FlightComputer!.ReadUpdatedVehicleConfiguration(this);
    }
    /// <summary>
    /// Shows the static key reference, then the current situation, target and target part.
    /// </summary>
    public void OnDrawStats()
    {
        ImGuiHelper.DrawTextWidget("Rotate",   "W S A D Q E"); 
        ImGuiHelper.DrawTextWidget("Translate", "H N J L I K");
        ImGuiHelper.DrawTextWidget("Engine On/Off", "Z X");
        ImGuiHelper.DrawTextWidget("Throttle Up/Down", "Shift Ctrl");
        ImGuiHelper.DrawTextWidget("Toggle SAS", "T");
        ImGui.Separator();
        ImGuiHelper.DrawTextWidget("Situation", _props.Situation.ToString()); ImGui.Separator();
        ImGuiHelper.DrawTextWidget("Target", Target != null ? Target.Id : "None");
        ImGuiHelper.DrawTextWidget("Target Part", TargetPart != null ? TargetPart.InstanceId.ToString() : "None"); ImGui.Separator();
    }
    #region INPUT

    /// <summary>
    /// Queues a press event and returns true when the key maps to the flag's action and no lockout
    /// for that kind of thruster applies. A lockout shows its alert and returns false.
    /// </summary>
    private bool AddThrusterFlag(ControlsLockout lockout, GlfwKey key, GlfwModifier mods, ThrusterMapFlags flag)
    {
        var action = ThrusterLookup.Get(flag);

        if (!Input.Matches(key, mods, action))
            return false;

        // A flag can be a translation, a rotation, or both; each kind checks its own lockout.
        if (flag.HasTranslate() && lockout.AlertIfTranslateThrusterLockedOut())
            return false;

        if (flag.HasRotate() && lockout.AlertIfRotateThrusterLockedOut())
            return false;

        var data = new InputEvents.VehicleInputData
        {
            Vehicle = this,
            Action = action,
            KeyAction = GlfwKeyAction.Press,
            Modifiers = mods
        };

        InputEvents.VehicleInputBuffer.Add(data);

        return true;
    }

    /// <summary>
    /// Releases are queued without lockout checks, so a key let go during a lockout still clears
    /// its flag.
    /// </summary>
    private bool ClearThrusterFlag(GlfwKey key, GlfwModifier mods, ThrusterMapFlags flag)
    {
        var action = ThrusterLookup.Get(flag);

        if (!Input.Matches(key, mods, action))
            return false;

        var data = new InputEvents.VehicleInputData
        {
            Vehicle = this,
            Action = action,
            KeyAction = GlfwKeyAction.Release,
            Modifiers = mods
        };

        InputEvents.VehicleInputBuffer.Add(data);

        return true;
    }
    /// <summary>
    /// The reasons manual input is blocked, captured at one moment. Each AlertIf method shows a
    /// one-second red alert for the first reason that applies and reports whether input is blocked.
    /// </summary>
    public struct ControlsLockout
    {
        public required bool IsLockedOutTimeWarp;
        public required bool IsLockedOutAutoBurn;
        public required bool IsLockedOutNoControl;

        /// <summary>
        /// Warp strictly above 30x locks controls out, so exactly 30x does not. Auto burn mode and
        /// a missing control module each lock out too.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ControlsLockout Create(double simulationSpeed, FlightComputerAttitudeMode attitudeMode, FlightComputerBurnMode burnMode, bool isControllable) =>
        new()
        {
            IsLockedOutTimeWarp = simulationSpeed > CONTROLS_LOCK_WARP_FACTOR,
            IsLockedOutAutoBurn = burnMode == FlightComputerBurnMode.Auto,
            IsLockedOutNoControl = !isControllable
        };

        /// <summary>
        /// Engines check auto burn, then warp, then control, stopping at the first alert. Throttle
        /// and rotation skip the auto-burn check; translation includes it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool AlertIfEngineLockedOut()
        {
            if (AlertIfLockedOutAutoBurn("engine")) return true;
            if (AlertIfLockedOutTimeWarp("engine")) return true;
            if (AlertIfNoControl("engine")) return true;
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool AlertIfNoControl(string type)
        {
            if (IsLockedOutNoControl)
            {
                TimedAlert.Create($"Manual {type} controls disabled due to no control module!", Color.Red, 1.0);
                return true;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool AlertIfThrottleLockedOut()
        {
            if (AlertIfLockedOutTimeWarp("throttle")) return true;
            if (AlertIfNoControl("throttle")) return true;
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool AlertIfRotateThrusterLockedOut()
        {
            if (AlertIfLockedOutTimeWarp("rotate thruster")) return true;
            if (AlertIfNoControl("rotate thruster")) return true;
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool AlertIfTranslateThrusterLockedOut()
        {
            if (AlertIfLockedOutAutoBurn("translate thruster")) return true;
            if (AlertIfLockedOutTimeWarp("translate thruster")) return true;
            if (AlertIfNoControl("translate thruster")) return true;
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool AlertIfLockedOutTimeWarp(string type)
        {
            if (IsLockedOutTimeWarp)
            {
                TimedAlert.Create($"Manual {type} controls disabled above {(int)CONTROLS_LOCK_WARP_FACTOR}x warp!", Color.Red, 1.0);
                return true;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool AlertIfLockedOutAutoBurn(string type)
        {
            if (IsLockedOutAutoBurn)
            {
                TimedAlert.Create($"Manual {type} controls disabled when auto burn is active!", Color.Red, 1.0);
                return true;
            }
            return false;
        }
    }
    /// <summary>
    /// The burn plan sees every key first. With no control module, keys are ignored without any
    /// alert. Releases clear held flags and finish throttle or staging; presses set thruster flags
    /// and queue engine and mode actions; repeats are ignored.
    /// </summary>
    public virtual bool OnKey(GlfwKeyEvent keyEvent)
    {
        var (window, action, key, mods) = keyEvent;
        
        if (BurnPlan.OnKey(keyEvent)) 
            return true;

        var lockout = Vehicle.ControlsLockout.Create(Universe.GetSimulationSpeed(), FlightComputer.AttitudeMode, FlightComputer.BurnMode, IsControllable);
        if (lockout.IsLockedOutNoControl)
            return false;

        switch (action)
        {
            case GlfwKeyAction.Release:

                if (ClearThrusterFlag(key, mods, ThrusterMapFlags.PitchDown)) return true;
                if (ClearThrusterFlag(key, mods, ThrusterMapFlags.PitchUp)) return true;
                if (ClearThrusterFlag(key, mods, ThrusterMapFlags.YawLeft)) return true;
                if (ClearThrusterFlag(key, mods, ThrusterMapFlags.YawRight)) return true;
                if (ClearThrusterFlag(key, mods, ThrusterMapFlags.RollLeft)) return true;
                if (ClearThrusterFlag(key, mods, ThrusterMapFlags.RollRight)) return true;

                if (ClearThrusterFlag(key, mods, ThrusterMapFlags.TranslateForward)) return true;
                if (ClearThrusterFlag(key, mods, ThrusterMapFlags.TranslateBackward)) return true;
                if (ClearThrusterFlag(key, mods, ThrusterMapFlags.TranslateDown)) return true;
                if (ClearThrusterFlag(key, mods, ThrusterMapFlags.TranslateUp)) return true;
                if (ClearThrusterFlag(key, mods, ThrusterMapFlags.TranslateLeft)) return true;
                if (ClearThrusterFlag(key, mods, ThrusterMapFlags.TranslateRight)) return true;

                if (Input.Contains(key, mods, InputAction.MainEngineThrottleUp))
                {
                    var data = new InputEvents.VehicleInputData
                    {
                        Vehicle = this,
                        Action = InputAction.MainEngineThrottleUp,
                        KeyAction = action,
                        Modifiers = mods
                    };

                    InputEvents.VehicleInputBuffer.Add(data);
                    return true;
                }
                if (Input.Contains(key, mods, InputAction.MainEngineThrottleDown))
                {
                    var data = new InputEvents.VehicleInputData
                    {
                        Vehicle = this,
                        Action = InputAction.MainEngineThrottleDown,
                        KeyAction = action,
                        Modifiers = mods
                    };
                    InputEvents.VehicleInputBuffer.Add(data);
                    return true;
                }
                // Releasing the CameraUp binding is the staging key; ProcessInput activates the
                // next sequence on that release.
                if (Input.Matches(keyEvent, InputAction.CameraUp))
                {
                    if (lockout.AlertIfNoControl("staging"))
                        return false;
                    var data = new InputEvents.VehicleInputData
                    {
                        Vehicle = this,
                        Action = InputAction.CameraUp,
                        KeyAction = action,
                        Modifiers = mods
                    };
                    InputEvents.VehicleInputBuffer.Add(data);
                    return true;
                }
                break;
            case GlfwKeyAction.Press:
                if (AddThrusterFlag(lockout,key, mods, ThrusterMapFlags.PitchDown)) return true;
                if (AddThrusterFlag(lockout,key, mods, ThrusterMapFlags.PitchUp)) return true;
                if (AddThrusterFlag(lockout,key, mods, ThrusterMapFlags.YawLeft)) return true;
                if (AddThrusterFlag(lockout, key, mods, ThrusterMapFlags.YawRight)) return true;
                if (AddThrusterFlag(lockout, key, mods, ThrusterMapFlags.RollLeft)) return true;
                if (AddThrusterFlag(lockout, key, mods, ThrusterMapFlags.RollRight)) return true;

                if (AddThrusterFlag(lockout,key, mods, ThrusterMapFlags.TranslateForward)) return true;
                if (AddThrusterFlag(lockout, key, mods, ThrusterMapFlags.TranslateBackward)) return true;
                if (AddThrusterFlag(lockout, key, mods, ThrusterMapFlags.TranslateDown)) return true;
                if (AddThrusterFlag(lockout, key, mods, ThrusterMapFlags.TranslateUp)) return true;
                if (AddThrusterFlag(lockout, key, mods, ThrusterMapFlags.TranslateLeft)) return true;
                if (AddThrusterFlag(lockout, key, mods, ThrusterMapFlags.TranslateRight)) return true;

                if (Input.Matches(key, mods, InputAction.MainEngineStartup))
                {
                    if (lockout.AlertIfEngineLockedOut())
                        return false;

                    var data = new InputEvents.VehicleInputData
                    {
                        Vehicle = this,
                        Action = InputAction.MainEngineStartup,
                        KeyAction = action,
                        Modifiers = mods
                    };
                    InputEvents.VehicleInputBuffer.Add(data);
                    return true;
                }
                if (Input.Contains(key, mods, InputAction.MainEngineThrottleUp))
                {
                    if (lockout.AlertIfThrottleLockedOut())
                        return false;
                    var data = new InputEvents.VehicleInputData
                    {
                        Vehicle = this,
                        Action = InputAction.MainEngineThrottleUp,
                        KeyAction = action,
                        Modifiers = mods
                    };
                    InputEvents.VehicleInputBuffer.Add(data);
                    return true;
                }
                if (Input.Contains(key, mods, InputAction.MainEngineThrottleDown))
                {
                    var data = new InputEvents.VehicleInputData
                    {
                        Vehicle = this,
                        Action = InputAction.MainEngineThrottleDown,
                        KeyAction = action,
                        Modifiers = mods
                    };
                    InputEvents.VehicleInputBuffer.Add(data);
                    return true;
                }
                // Shutdown also queues a switch of the burn mode to Manual.
                if (Input.Matches(key, mods, InputAction.MainEngineShutdown))
                {
                    var data = new InputEvents.VehicleInputData
                    {
                        Vehicle = this,
                        Action = InputAction.MainEngineShutdown,
                        KeyAction = action,
                        Modifiers = mods
                    };
                    InputEvents.VehicleInputBuffer.Add(data);
                    var cdata = new InputEvents.FlightComputerInputData
                    {
                        Vehicle = this,
                        Toggle = false,
                        EnumValue = FlightComputerBurnMode.Manual,
                    };
                    InputEvents.FlightComputerInputBuffer.Add(cdata);

                    return true;
                }
                if (Input.Matches(key, mods, InputAction.ToggleStabilization))
                {
                    var data = new InputEvents.VehicleInputData
                    {
                        Vehicle = this,
                        Action = InputAction.ToggleStabilization,
                        KeyAction = action,
                        Modifiers = mods
                    };
                    InputEvents.VehicleInputBuffer.Add(data);
                    return true;
                }
                if (Input.Matches(key, mods, InputAction.ToggleManualThrustMode))
                {
                    var data = new InputEvents.VehicleInputData
                    {
                        Vehicle = this,
                        Action = InputAction.ToggleManualThrustMode,
                        KeyAction = action,
                        Modifiers = mods
                    };
                    InputEvents.VehicleInputBuffer.Add(data);
                    return true;
                }
                if (Input.Matches(key, mods, InputAction.ToggleRCS))
                {
                    var data = new InputEvents.VehicleInputData
                    {
                        Vehicle = this,
                        Action = InputAction.ToggleRCS,
                        KeyAction = action,
                        Modifiers = mods
                    };
                    InputEvents.VehicleInputBuffer.Add(data);
                    return true;
                }
                break;

            case GlfwKeyAction.Repeat:
                break;
            default:
                // Any other key action value throws.
                throw new ArgumentOutOfRangeException(nameof(action), action, null);
        }

        return false;
    }

    /// <summary>
    /// Applies queued inputs. Throttle keys set or clear held flags, staging fires on release,
    /// engine and mode toggles act on press, and thruster actions set or clear their flag through
    /// ThrusterActionLookup.
    /// </summary>
    public virtual void ProcessInput(InputAction action, GlfwKeyAction keyAction, GlfwModifier modifiers)
    {
        if (action == InputAction.MainEngineThrottleUp)
        {
            if (keyAction == GlfwKeyAction.Release)
            {
                _engineFlags &= ~EngineFlags.ThrottleUp;
            }
            else if (keyAction == GlfwKeyAction.Press)
            {
                _engineFlags |= EngineFlags.ThrottleUp;
            }
        }
        if (action == InputAction.MainEngineThrottleDown)
        {
            if (keyAction == GlfwKeyAction.Release)
            {
                _engineFlags &= ~EngineFlags.ThrottleDown;
            }
            else if (keyAction == GlfwKeyAction.Press)
            {
                _engineFlags |= EngineFlags.ThrottleDown;
            }
        }

        if (action == InputAction.CameraUp)
        {
            if (keyAction == GlfwKeyAction.Release)
            {
                Parts.SequenceList.ActivateNextSequence(this);
            }
        }
        if (action == InputAction.MainEngineStartup)
        {
            if (keyAction == GlfwKeyAction.Press)
            {
                _manualControlInputs.EngineOn = true;
            }
        }
        if (action == InputAction.MainEngineShutdown)
        {
            if (keyAction == GlfwKeyAction.Press)
            {
                _manualControlInputs.EngineOn = false;
            }
        }
        if (action == InputAction.ToggleStabilization)
        {
            if (keyAction == GlfwKeyAction.Press)
            {
                ToggleStabilization();
            }
        }
        if (action == InputAction.ToggleManualThrustMode)
        {
            if (keyAction == GlfwKeyAction.Press)
            {
                ToggleManualThrustMode();
            }
        }
        if (action == InputAction.ToggleRCS)
        {
            if (keyAction == GlfwKeyAction.Press)
            {
                FlightComputer.ToggleRCSMode();
            }
        }

        // Rotation and translation inputs
        if (action is InputAction.Forward
                   or InputAction.Backward
                   or InputAction.Left
                   or InputAction.Right
                   or InputAction.RollLeft
                   or InputAction.RollRight
                   or InputAction.TranslateForward
                   or InputAction.TranslateBackward
                   or InputAction.TranslateDown
                   or InputAction.TranslateUp
                   or InputAction.TranslateLeft
                   or InputAction.TranslateRight)
        {
            if (keyAction == GlfwKeyAction.Press)
            {
                var flag = ThrusterActionLookup.Get(action);
                _manualControlInputs.ThrusterCommandFlags |= flag;
            }
            else if (keyAction == GlfwKeyAction.Release)
            {
                var flag = ThrusterActionLookup.Get(action);
                _manualControlInputs.ThrusterCommandFlags &= ~flag;
            }
        }
    }

    /// <summary>
    /// In Manual mode, or with a track target active, this switches to rate hold in the nav ball's
    /// frame. In any other mode it returns to Manual.
    /// </summary>
    public void ToggleStabilization()
    {
        if (FlightComputer.AttitudeMode == FlightComputerAttitudeMode.Manual || FlightComputer.AttitudeTrackTarget != FlightComputerAttitudeTrackTarget.None)
        {
            SetStabilization(true);
        }
        else
        {
            SetStabilization(false);
        }
    }
    

    public void SetStabilization(bool active)
    {
        if (active)
        {
            FlightComputer.RateHold(NavBallData.Frame);
        }
        else
        {
            FlightComputer.AttitudeMode = FlightComputerAttitudeMode.Manual;
        }
    }

    /// <summary>
    /// Only Auto counts as on.
    /// </summary>
    public bool IsStabilizationOn() => FlightComputer.AttitudeMode switch
    {
        FlightComputerAttitudeMode.Manual => false,
        FlightComputerAttitudeMode.Auto => true,
        _ => false,
    };

    public void ToggleManualThrustMode()
    {
        // Pulse and Direct swap; any other mode becomes Pulse.
        FlightComputer.ManualThrustMode = FlightComputer.ManualThrustMode switch
        {
            FlightComputerManualThrustMode.Pulse => FlightComputerManualThrustMode.Direct,
            FlightComputerManualThrustMode.Direct => FlightComputerManualThrustMode.Pulse,
            _ => FlightComputerManualThrustMode.Pulse,
        };
    }
    
    /// <summary>
    /// On right-button release, marks the highlighted part as clicked unless a mouse drag is in progress.
    /// </summary>
    /// <param name="window"></param>
    /// <param name="button"></param>
    /// <param name="action"></param>
    /// <param name="mods"></param>
    public bool OnMouseButton(GlfwWindow window, GlfwMouseButton button, GlfwButtonAction action, GlfwModifier mods)
    {
        if (button is GlfwMouseButton.Right && action is GlfwButtonAction.Release)
        {
            // A drag in progress ends without a click. Otherwise the drag is cancelled before the
            // highlighted part is marked clicked.
            var controller = Program.HoveredViewport.GetActiveController(); // get vp active controller
            if (controller.IsMouseDrag())
            {
                return false;
            }

            controller.CancelMouseDrag();
            
            if (Highlighted != null)
            {
                Highlighted.PartClicked = true;
                return true;
            }
        }

        // Other buttons, and releases with no highlighted part, go to the burn plan.
        if (BurnPlan.OnMouseButton(this, window, button, action, mods)) return true;
        return false;
    }
    
    #endregion
    
    #region RENDERING
    public override void PrepareTechniques(Viewport inViewport)
    {
    }

    /// <summary>
    /// Returns null for vehicles under one pixel across. Otherwise it rotates by Body2Cce, then
    /// translates to the ego position, in single precision.
    /// </summary>
    public float4x4? GetWorldMatrix(Camera camera)
    {
        var positionEgo = camera.GetPositionEgo(this);
        var diameter = camera.GetObjectDiameterPixels(2 * MeanRadius, positionEgo.Length());
        if (diameter < MIN_RENDER_APPARENT_DIAMETER_PX) return null;
        var t = float4x4.CreateTranslation(float3.Pack(positionEgo));
        var r = float4x4.CreateFromQuaternion(floatQuat.Pack(Body2Cce));
        return r * t;
    }

    public PartTree Parts
    {
        get => _parts;
        // Assigning a tree also makes this vehicle its owner, which SetTarget and SetControlPart
        // check.
        set
        {
            _parts = value;
            value.OwningVehicle = this;
        }
    }

    /// <summary>
    /// Culls vehicles under one pixel. It then draws the parts with the assembly matrix and the
    /// seated crew. The terrain overlay is added in the main viewport when physics debug and
    /// terrain display are on and this vehicle shares the controlled vehicle's bubble.
    /// </summary>
    public virtual void UpdateRenderData(Viewport viewport, int inFrameIndex)
    {
        var camera = viewport.GetCamera();
        var positionEgo = camera.GetPositionEgo(this);
        var diameter = camera.GetObjectDiameterPixels(2 * MeanRadius, positionEgo.Length());
        if (diameter < MIN_RENDER_APPARENT_DIAMETER_PX) return;
        var asmb2Ego = GetMatrixAsmb2Ego(camera);

        Parts.UpdateRenderData(in asmb2Ego, IsEditedVehicle, viewport, inFrameIndex);
        UpdateSeatedCrewRenderData(viewport, inFrameIndex);

        if (viewport == Program.MainViewport &&
            Program.ShowPhysicsDebug &&
            IsInSameBubbleAs(Program.ControlledVehicle) &&
            _showTerrain)
        {
            SubmitTerrainDebugOverlay(viewport);
        }
    }

    public void UpdateSeatedCrewRenderData(Viewport viewport, int inFrameIndex)
    {
        // Seated crew are drawn only for the controlled vehicle.
        if (this != Program.ControlledVehicle)
            return;

        var asmb2Ego = GetMatrixAsmb2Ego(viewport.GetCamera());
        var deltaTime = Program.GetPlayerDeltaTime();
        
        var seats = Crew;
        for (var i = 0; i < seats.Length; ++i)
        {
            var seat = seats[i];
            seat.UpdateSeatedRenderable(viewport, inFrameIndex, deltaTime, in asmb2Ego);
        }
    }

    public void RebuildFrameResources() { }
    #endregion

    #region DISPOSE

    public bool IsDisposed { get; private set; }

    public void Dispose() => Dispose(true);
    /// <summary>
    /// Runs only once. An EVA vehicle ends its kitten's mission only when endMission is true.
    /// Deregistration and bubble removal happen before the worker state is disposed, because
    /// leaving the bubble still uses that state.
    /// </summary>
    public void Dispose(bool endMission)
    {
        if (IsDisposed)
            return;

        IsDisposed = true;

        if (endMission && this is KittenEva)
        {
            var kitten = Universe.KittenRoster.Find(Id);
            if (kitten != null)
                kitten.EndMission();
        }

        GameAudio.Deregister(this);
        Universe.CurrentSystem?.Deregister(this);
        RemoveFromCurrentBubble();
        _threadWorkerUpdateState.Dispose();
        _groundTrackWindow?.Dispose();
        _targetTrackWindow?.Dispose();
        Parts.Dispose();

        GC.SuppressFinalize(this);
    }


    #endregion // DISPOSE

    public override void DrawAxes(Viewport viewport)
    {
        if (!ShowAxes)
            return;

        var camera = viewport.GetCamera();
        var positionEgo = camera.GetPositionEgo(this);
        var originEgo = float3.Pack(positionEgo);
        // Axis lines are 1.5 mean radii long and rotated by Body2Cce.
        var length = (float)(this.MeanRadius * 1.5);
        var rotation = floatQuat.Pack(Body2Cce);

        // red, green, blue -> x, y, z
        OrbitLinePass.AddLineVertex(viewport, originEgo, Color.Red);
        OrbitLinePass.AddLineVertex(viewport, originEgo + float3.Transform(length * float3.UnitX, rotation), Color.Red);
        OrbitLinePass.AddLineEnd(viewport);

        OrbitLinePass.AddLineVertex(viewport, originEgo, Color.Green);
        OrbitLinePass.AddLineVertex(viewport, originEgo + float3.Transform(length * float3.UnitY, rotation), Color.Green);
        OrbitLinePass.AddLineEnd(viewport);

        OrbitLinePass.AddLineVertex(viewport, originEgo, Color.Blue);
        OrbitLinePass.AddLineVertex(viewport, originEgo + float3.Transform(length * float3.UnitZ, rotation), Color.Blue);
        OrbitLinePass.AddLineEnd(viewport);
    }

    public override void ToConsole()
    {
        var myNode = TreeString.Node($"Vehicle '{Id}'");
        var parentNode = TreeString.Node($"Orbiting '{Parent.Id}'", myNode);

        AppendAttributesTo(myNode);
        AppendOrbitTo(parentNode);

        myNode.ToConsole();
    }

    public override TableString.Row ToRow()
    {
        return TableString.Row.Create(Id, "Vehicle", Parent.Id);
    }

    protected override void AppendAttributesTo(TreeString tree)
    {
        // Width of the label column: "LongitudeOfAscendingNode" has 24 characters, so the width is
        // 25.
        var maxLabelLen = "LongitudeOfAscendingNode".Length + 1;
        tree.Add("OrbitLines", Orbit.LineCount.ToString(), maxLabelLen);
    }

    protected void AppendOrbitTo(TreeString tree) => Orbit.AppendOrbitTo(this, tree);

    public override AstronomicalTemplate BodyTemplate { get; }

    /// <summary>
    /// A matrix with diagonal (1,-1,-1) is a half turn about X. That rotation is its own inverse,
    /// so UPFRAME2BODY returns the same value.
    /// </summary>
    public static readonly doubleQuat BODY2UPFRAME = doubleQuat.CreateFromRotationMatrix(new double4x4(
        1, 0, 0, 0,
        0, -1, 0, 0,
        0, 0, -1, 0,
        0, 0, 0, 1
    ));

    public static doubleQuat UPFRAME2BODY => BODY2UPFRAME;
    
    /// <summary>
    /// Debug switch shared by every vehicle; it makes all vehicles controllable.
    /// </summary>
    private static bool _overrideIsControllable = false;

    /// <summary>
    /// Debug display toggles shared by every vehicle.
    /// </summary>
    static bool _showBoundingBox = false;
    static bool _showBoundingSphere = false;
    static bool _showColliders = false;
    static bool _showActionSphere = false;
    static bool _showMasses = false;
    static bool _showGrabRails = false;
    static volatile bool _showTerrain = false;

    private static readonly GenericImGuiViewport _mapDisplay = new();
    private static Celestial? _selectedCelestial;
    private static float2 _mapPoiPosUv = float2.One * 0.5f;

    private static bool _showTeleportMapWindow = false;

    private bool _showGimbalDebug;
    private ulong _engineDebugHoveredNozzleId;

    /// <summary>
    /// Lists engine and thruster controllers together with their rocket cores.
    /// </summary>
    private void DrawEngineDebugWindow()
    {
        // Reset each frame; only hovering a collapsed controller entry sets it, to the first
        // nozzle id of that controller's first core.
        _engineDebugHoveredNozzleId = 0;

        var size = new float2(640, 480);
        ImGui.SetNextWindowSize(size, ImGuiCond.Appearing);
        ImGui.Begin("Engine Debug"u8, ref Program.ShowEngineDebug, ImGuiWindowFlags.NoFocusOnAppearing);

        ImGuiHelper.BeginColumns(2, false);
        ImGuiHelper.DrawCheckbox("Show Gimbals", ref _showGimbalDebug, false);
        ImGuiHelper.EndColumns();

        // ---------------------------
        // ENGINES
        // ---------------------------
        if (ImGui.TreeNode("Engines"u8))
        {
            var controllers = Parts.Modules.Get<EngineController>();

            for (int i = 0; i < controllers.Length; i++)
            {
                var controller = controllers[i];

                var label = $"{controller.Parent.InstanceId}: {controller.Parent.DisplayName}/{controller.TemplateId}";

                if (ImGui.TreeNode((ImString)label))
                {
                    var isHovered = ImGuiDorderenEx.IsItemHovered();
                    
                    foreach (var item in Parts.RocketCores.GetModulesAndStates(controller.Cores))
                    {
                        DrawRocketCoreDebugTree(item, isHovered);
                    }

                    ImGui.TreePop();
                }
                else
                {
                    if (ImGuiDorderenEx.IsItemHovered())
                    {
                        _engineDebugHoveredNozzleId = controller.Cores[0].Rocket.Nozzles[0].InstanceId;
                    }
                }
            }

            ImGui.TreePop();
        }

        // ---------------------------
        // THRUSTERS
        // ---------------------------
        if (ImGui.TreeNode("Thrusters"u8))
        {
            var controllers = Parts.Modules.Get<ThrusterController>();

            for (int i = 0; i < controllers.Length; i++)
            {
                var controller = controllers[i];

                var label = $"{controller.Parent.InstanceId}: {controller.Parent.DisplayName}/{controller.TemplateId}";

                if (ImGui.TreeNode((ImString)label))
                {
                    var isHovered = ImGuiDorderenEx.IsItemHovered();
                    foreach (var item in Parts.RocketCores.GetModulesAndStates(controller.Cores))
                    {
                        DrawRocketCoreDebugTree(item, isHovered);
                    }

                    ImGui.TreePop();
                }
                else
                {
                    if (ImGuiDorderenEx.IsItemHovered())
                    {
                        _engineDebugHoveredNozzleId = controller.Cores[0].Rocket.Nozzles[0].InstanceId;
                    }
                }
            }

            ImGui.TreePop();
        }

        ImGui.End();
    }

    private static IParentBody? _setOrbitBody => _setOrbitObject.Body as IParentBody;

    /// <summary>
    /// Adds the near-surface radius to a height above it, and caps the result at 99% of the sphere
    /// of influence.
    /// </summary>
    private static double Relative2AbsoluteHeight(double height, IParentBody celestial)
    {
        var r = celestial.GetNearSurfaceRadius();
        height += r;
        return Math.Min(height, celestial.SphereOfInfluence * 0.99);
    }
    
    /// <summary>
    /// Subtracts the near-surface radius; the result gets the same 99% cap.
    /// </summary>
    private static double Absolute2RelativeHeight(double height, IParentBody celestial)
    {
        var r = celestial.GetNearSurfaceRadius();
        height -= r;
        return Math.Min(height, celestial.SphereOfInfluence * 0.99);
    }

    /// <summary>
    /// Periapsis radius a(1−e). Example: a of 7,000 km and e of 0.1 give 6,300 km.
    /// </summary>
    private static double SmaToPeriapsis(double sma, double ecc)
    {
        return sma * (1 - ecc);
    }

    /// <summary>
    /// Inverse of SmaToPeriapsis: 6,300 km at e 0.1 gives 7,000 km.
    /// </summary>
    private static double PeriapsisToSma(double periapsisHeight, double ecc)
    {
        return periapsisHeight / (1 - ecc);
    }

    /// <summary>
    /// Orbit lines are drawn only without surface contact, while burn plan lines are always drawn.
    /// </summary>
    public override void AddLineInstances(Viewport inViewport)
    {
        var isCurrentCameraFollowing = Program.MainViewport.BaseCamera.Following == this;

        if (HasMeaningfulOrbit)
        {
            this.FlightPlan.AddLineInstances(
                inViewport,
                this,
                isCurrentCameraFollowing,
                true,
                TrueAnomaly.NaN,
                TrueAnomaly.NaN,
                true,
                false);
        }

        FlightComputer.BurnPlan.AddLineInstances(this, inViewport, isCurrentCameraFollowing);
    }

    public void SetNavBallFrame(VehicleReferenceFrame frame) => _navBallData.Frame = frame;

    /// <summary>
    /// Impact effects stay suppressed for 5 seconds of player time after a teleport.
    /// </summary>
    public bool IsImpactFxSuppressed()
    {
        var sinceTeleportSeconds = Program.GetPlayerTime() - _lastTeleportTime;
        return sinceTeleportSeconds < 5.0;
    }

    /// <summary>
    /// Drives tank debris particles from temperature and speed. At or above zero, ice emitters
    /// finish spawning and are dropped. Below zero, volumetric ice spawns only at 5 m/s or slower
    /// and solid ice only faster, both scaled by how cold it is. Insulation debris moves only above
    /// 25 m/s.
    /// </summary>
    public void UpdateIceDebrisParticles(Tank tank, float temperature, float deltaTime)
    {
        if (temperature >= 0)
        {
            if (tank.IceEmittersSpawned)
            {
                // Backward loops let RemoveAt run without skipping entries.
                for (var i = tank.VolumetricIceEmitters.Count - 1; i >= 0; i--)
                {
                    if (!tank.VolumetricIceEmitters[i].Handle.IsValid)
                        continue;

                    tank.VolumetricIceEmitters[i].Handle.TryGet()?.ForceSpawningComplete();
                    tank.VolumetricIceEmitters.RemoveAt(i);
                }

                for (var i = tank.SolidIceEmitters.Count - 1; i >= 0; i--)
                {
                    if (!tank.SolidIceEmitters[i].Handle.IsValid)
                        continue;

                    tank.SolidIceEmitters[i].Handle.TryGet()?.ForceSpawningComplete();
                    tank.SolidIceEmitters.RemoveAt(i);
                }

                tank.IceEmittersSpawned = false;
            }
        }
        else if (tank.IceEmittersSpawned)
        {
            for (var i = tank.VolumetricIceEmitters.Count - 1; i >= 0; i--)
            {
                if (!tank.VolumetricIceEmitters[i].Handle.IsValid)
                {
                    tank.VolumetricIceEmitters.RemoveAt(i);
                    continue;
                }

                var emitterRef = tank.VolumetricIceEmitters[i];
                if (emitterRef.Handle.TryGet() is not { } emitter)
                    continue;

                // Speed is the magnitude of the physics-frame velocity. Spawn rate scales by
                // clamp(−temperature, 0, 1), so −0.5 gives half the base rate and −2 gives the
                // full rate.
                var speed = (float)_kinematicStates.VelocityPhys.Length();
                if (speed > 5)
                    emitter.SpawnRate = 0;
                else
                    emitter.SpawnRate = emitterRef.BaseSpawnRate * float.Clamp(-temperature, 0, 1);
            }

            for (var i = tank.SolidIceEmitters.Count - 1; i >= 0; i--)
            {
                if (!tank.SolidIceEmitters[i].Handle.IsValid)
                {
                    tank.SolidIceEmitters.RemoveAt(i);
                    continue;
                }

                var emitterRef = tank.SolidIceEmitters[i];
                if (emitterRef.Handle.TryGet() is not { } emitter)
                    continue;

                var speed = (float)_kinematicStates.VelocityPhys.Length();
                if (speed > 5)
                {
                    emitter.SpawnRate = emitterRef.BaseSpawnRate * float.Clamp(-temperature, 0, 1);
                    // Solid ice particle size is half the base size at full cold, a quarter at
                    // −0.5.
                    emitter.ParticleInfo.Size = emitterRef.BaseSize * float.Clamp(-temperature, 0, 1) / 2f;
                }
                else
                    emitter.SpawnRate = 0;
            }
        }

        if (tank.InsulationEmittersSpawned)
        {
            for (var i = tank.InsulationEmitters.Count - 1; i >= 0; i--)
            {
                if (!tank.InsulationEmitters[i].Handle.IsValid)
                {
                    tank.InsulationEmitters.RemoveAt(i);
                    continue;
                }

                var emitterRef = tank.InsulationEmitters[i];
                if (emitterRef.Handle.TryGet() is not { } emitter)
                    continue;

                var speed = (float)_kinematicStates.VelocityPhys.Length();
                if (speed > 25)
                {
                    // Above 25 m/s particles age and Extra.W is set to 0.1; at lower speeds their
                    // age is frozen and Extra.W is zeroed.
                    emitter.Extra.W = 0.1f;
                    emitter.FreezeAge = false;
                }
                else
                {
                    emitter.Extra.W = 0;
                    emitter.FreezeAge = true;
                }
            }
        }
    }

    private void SpawnIceDebris(string emitterId, Tank tank, bool isSolid)
    {
        // Scales emitters by tank storage volume × 0.005. A tank with volume under 30 (a ratio
        // under 0.15) spawns nothing. Example: volume 100 gives 0.5, halving the particle count
        // (keeping at least 1) and the size.
        var massRatio = tank.StorageVolume * 0.005f;
        if (massRatio < 0.15f) return;
        if (!Program.Instance.ParticleSystem.GetAndInitializeEmitters(emitterId, out var emitters))
        {
            return;
        }

        foreach (var emitterHandle in emitters)
        {
            var emitter = emitterHandle.TryGet();
            if (emitter == null)
            {
                continue;
            }

            emitter.Context.Astronomical = this;
            emitter.Context.Vehicle = this;
            emitter.Context.Part = tank.Parent;
            emitter.Context.PrecomputedSpawnTransforms = tank.ParticleSpawnTransforms;
            emitter.MaximumParticleCount = int.Max(1, (int)(emitter.MaximumParticleCount * massRatio));
            // Spawn rate gets a random factor in [0.5, 1) as well as the ratio.
            emitter.SpawnRate *= (Random.Shared.NextSingle() + 1) / 2 * massRatio;
            emitter.ParticleInfo.Size *= massRatio;

            if (isSolid) tank.SolidIceEmitters.Add(new Tank.EmitterRef(emitter));
            else tank.VolumetricIceEmitters.Add(new Tank.EmitterRef(emitter));

            // Each emitter starts at the current bubble origin and is registered, so later origin
            // shifts move it.
            emitter.Origin = _bubbleOrigin;
            AddEmitter(emitterHandle);
        }
    }

    private void SpawnInsulationDebris(string emitterId, Tank tank)
    {
        // Same scaling, with no minimum volume. The size factor is capped at 1, so particles never
        // grow.
        var massRatio = tank.StorageVolume * 0.005f;
        if (!Program.Instance.ParticleSystem.GetAndInitializeEmitters(emitterId, out var emitters))
        {
            return;
        }

        foreach (var emitterHandle in emitters)
        {
            var emitter = emitterHandle.TryGet();
            if (emitter == null)
            {
                continue;
            }

            emitter.Context.Astronomical = this;
            emitter.Context.Vehicle = this;
            emitter.Context.Part = tank.Parent;
            emitter.Context.PrecomputedSpawnTransforms = tank.ParticleSpawnTransforms;
            emitter.MaximumParticleCount = int.Max(1, (int)(emitter.MaximumParticleCount * massRatio));
            emitter.SpawnRate *= massRatio;
            emitter.ParticleInfo.Size *= float.Min(1, massRatio);

            tank.InsulationEmitters.Add(new Tank.EmitterRef(emitter));

            emitter.Origin = _bubbleOrigin;
            AddEmitter(emitterHandle);
        }
    }

    /// <summary>
    /// Draws a filled circle of the sphere's apparent size at a CCE offset from the parent, in
    /// white with every channel divided by 4.
    /// </summary>
    private void DrawActionSphere(Camera camera, float2 viewportPos, double3 positionCce, double radius)
    {
        var asmbPosEgo = camera.GetPositionEgo(Parent) + positionCce;
        var sphereDiameter = camera.GetObjectDiameterWholePixels(2 * radius, asmbPosEgo.Length());
        var sphereRadius = sphereDiameter / 2u;
        var asmbPosScreen = viewportPos + camera.EgoToScreen(asmbPosEgo, true);
        var drawList = ImGui.GetForegroundDrawList(default);
        var color = Color.White.AsByte4 / (byte)4;
        drawList.AddCircleFilled(asmbPosScreen, (float)sphereRadius, color, 0);
    }

    #region TERRAIN_DEBUG

    /// <summary>
    /// Draws the fine terrain patch as line strips: every row, every column, one diagonal per quad,
    /// then the guard quads. A line-break vertex separates strips. Capacity: rows and columns need
    /// 2·v·(v+1), diagonals 3·q², and the guards 48.
    /// </summary>
    private void SubmitTerrainDebugFine(Viewport viewport, double3 positionParentEgo, doubleQuat bub2Cce, int quadResolution, int vertexResolution, float3 lineBreakPosition, byte4 lineBreakColor)
    {
        var gridColor = DORDERENColor.Xkcd.LightMagenta.AsByte4;
        var guardColor = DORDERENColor.Xkcd.LightOrange.AsByte4;
        var capacity = 2 * vertexResolution * (vertexResolution + 1) + 3 * quadResolution * quadResolution + 48;

        using var positionsOwner = SpanOwner<float3>.Allocate(capacity);
        using var colorsOwner = SpanOwner<byte4>.Allocate(capacity);
        var positions = positionsOwner.Span;
        var colors = colorsOwner.Span;
        var count = 0;

        for (var row = 0; row < vertexResolution; row++)
        {
            for (var column = 0; column < vertexResolution; column++)
            {
                positions[count] = GetTerrainDebugVertexEgo(row, column, vertexResolution, positionParentEgo, bub2Cce);
                colors[count] = gridColor;
                count++;
            }

            positions[count] = lineBreakPosition;
            colors[count] = lineBreakColor;
            count++;
        }

        for (var column = 0; column < vertexResolution; column++)
        {
            for (var row = 0; row < vertexResolution; row++)
            {
                positions[count] = GetTerrainDebugVertexEgo(row, column, vertexResolution, positionParentEgo, bub2Cce);
                colors[count] = gridColor;
                count++;
            }

            positions[count] = lineBreakPosition;
            colors[count] = lineBreakColor;
            count++;
        }

        for (var row = 0; row < quadResolution; row++)
        {
            for (var column = 0; column < quadResolution; column++)
            {
                positions[count] = GetTerrainDebugVertexEgo(row, column + 1, vertexResolution, positionParentEgo, bub2Cce);
                colors[count] = gridColor;
                count++;
                positions[count] = GetTerrainDebugVertexEgo(row + 1, column, vertexResolution, positionParentEgo, bub2Cce);
                colors[count] = gridColor;
                count++;
                positions[count] = lineBreakPosition;
                colors[count] = lineBreakColor;
                count++;
            }
        }

        AppendGuardQuadDebug(ref count, positions, colors, guardColor, lineBreakPosition, lineBreakColor, positionParentEgo, bub2Cce);
        OrbitLinePass.AddLineVertices(viewport, positions.Slice(0, count), colors.Slice(0, count));
    }

    /// <summary>
    /// Coarse mode draws only the patch outline, as a closed strip of 5 corners plus a break, then
    /// the guard quads: 6 + 8·6 = 54 vertices.
    /// </summary>
    private void SubmitTerrainDebugCoarse(Viewport viewport, double3 positionParentEgo, doubleQuat bub2Cce, int quadResolution, float3 lineBreakPosition, byte4 lineBreakColor)
    {
        var outlineColor = DORDERENColor.Xkcd.LightYellow.AsByte4;
        var guardColor = DORDERENColor.Xkcd.LightOrange.AsByte4;
        const int capacity = 54;

        using var positionsOwner = SpanOwner<float3>.Allocate(capacity);
        using var colorsOwner = SpanOwner<byte4>.Allocate(capacity);
        var positions = positionsOwner.Span;
        var colors = colorsOwner.Span;
        var count = 0;

        var vertexResolution = TerrainPatch.GetVertexResolution(quadResolution);
        var corner00 = GetTerrainDebugVertexEgo(0, 0, vertexResolution, positionParentEgo, bub2Cce);
        var corner01 = GetTerrainDebugVertexEgo(0, quadResolution, vertexResolution, positionParentEgo, bub2Cce);
        var corner10 = GetTerrainDebugVertexEgo(quadResolution, 0, vertexResolution, positionParentEgo, bub2Cce);
        var corner11 = GetTerrainDebugVertexEgo(quadResolution, quadResolution, vertexResolution, positionParentEgo, bub2Cce);

        positions[count] = corner00;
        colors[count] = outlineColor;
        count++;
        positions[count] = corner01;
        colors[count] = outlineColor;
        count++;
        positions[count] = corner11;
        colors[count] = outlineColor;
        count++;
        positions[count] = corner10;
        colors[count] = outlineColor;
        count++;
        positions[count] = corner00;
        colors[count] = outlineColor;
        count++;
        positions[count] = lineBreakPosition;
        colors[count] = lineBreakColor;
        count++;

        AppendGuardQuadDebug(ref count, positions, colors, guardColor, lineBreakPosition, lineBreakColor, positionParentEgo, bub2Cce);
        OrbitLinePass.AddLineVertices(viewport, positions.Slice(0, count), colors.Slice(0, count));
    }

    /// <summary>
    /// Eight guard quads, each a closed strip of five corners and a break, so six vertices per
    /// quad.
    /// </summary>
    private void AppendGuardQuadDebug(ref int count, Span<float3> positions, Span<byte4> colors, byte4 guardColor, float3 lineBreakPosition, byte4 lineBreakColor, double3 positionParentEgo, doubleQuat bub2Cce)
    {
        Span<(double, double, double, double)> guardBounds = stackalloc (double, double, double, double)[8];
        TerrainPatch.GetGuardQuadGridBounds(in _terrainDebugAnchor, _terrainDebugGuardExtension, guardBounds);

        for (var i = 0; i < 8; i++)
        {
            var (minX, minY, maxX, maxY) = guardBounds[i];
            var cornerA = GetTerrainDebugGridVertexEgo(minX, minY, positionParentEgo, bub2Cce);
            var cornerB = GetTerrainDebugGridVertexEgo(maxX, minY, positionParentEgo, bub2Cce);
            var cornerC = GetTerrainDebugGridVertexEgo(maxX, maxY, positionParentEgo, bub2Cce);
            var cornerD = GetTerrainDebugGridVertexEgo(minX, maxY, positionParentEgo, bub2Cce);

            positions[count] = cornerA;
            colors[count] = guardColor;
            count++;
            positions[count] = cornerB;
            colors[count] = guardColor;
            count++;
            positions[count] = cornerC;
            colors[count] = guardColor;
            count++;
            positions[count] = cornerD;
            colors[count] = guardColor;
            count++;
            positions[count] = cornerA;
            colors[count] = guardColor;
            count++;
            positions[count] = lineBreakPosition;
            colors[count] = lineBreakColor;
            count++;
        }
    }

    /// <summary>
    /// Grid coordinates become a CCF vertex, which is lifted along its radial direction by
    /// TerrainDebugNormalOffset, rotated by bub2Cce and placed relative to the parent.
    /// </summary>
    private float3 GetTerrainDebugGridVertexEgo(double gridX, double gridY, double3 positionParentEgo, doubleQuat bub2Cce)
    {
        var physicsStates = GetPhysicsStates();
        var vertexCcf = TerrainPatch.GetTerrainVertexFromGrid(in physicsStates, in _terrainDebugAnchor, gridX, gridY);
        var normalCcf = Double3Ex.NormalizeOrZero(vertexCcf);
        var offsetVertexCcf = vertexCcf + TerrainDebugNormalOffset * normalCcf;
        var positionEgo = positionParentEgo + Double3Ex.Transform(offsetVertexCcf, bub2Cce);
        return float3.Pack(positionEgo);
    }

    /// <summary>
    /// Local indices are shifted by the anchor's offsets and wrapped, because the vertex array is
    /// addressed as a ring.
    /// </summary>
    private float3 GetTerrainDebugVertexEgo(int localRow, int localColumn, int vertexResolution, double3 positionParentEgo, doubleQuat bub2Cce)
    {
        var row = TerrainPatch.WrapIndex(localRow + _terrainDebugAnchor.RowOffset, vertexResolution);
        var column = TerrainPatch.WrapIndex(localColumn + _terrainDebugAnchor.ColumnOffset, vertexResolution);
        var vertexCcf = _terrainDebugVerticesCcf[TerrainPatch.GetVertexIndex(row, column, vertexResolution)];
        var normalCcf = Double3Ex.NormalizeOrZero(vertexCcf);
        var offsetVertexCcf = vertexCcf + TerrainDebugNormalOffset * normalCcf;
        var positionEgo = positionParentEgo + Double3Ex.Transform(offsetVertexCcf, bub2Cce);
        return float3.Pack(positionEgo);
    }

    #endregion
    
    public ThrusterMapFlags GetThrusterFlags() => _manualControlInputs.ThrusterCommandFlags;

    /// <summary>
    /// Drops every held thruster, sprint, grab and throttle input at once.
    /// </summary>
    public void ClearHeldPlayerInput()
    {
        _manualControlInputs.ThrusterCommandFlags = ThrusterMapFlags.None;
        _manualControlInputs.Sprint = false;
        _manualControlInputs.GrabHeld = false;
        _engineFlags = EngineFlags.None;
    }

    public bool GetSprintInput() => _manualControlInputs.Sprint;
    /// <summary>
    /// True while any horizontal translation flag is held; up and down are not counted.
    /// </summary>
    public bool GetTranslateInput() =>
        (_manualControlInputs.ThrusterCommandFlags & 
         (ThrusterMapFlags.TranslateForward | 
          ThrusterMapFlags.TranslateBackward | 
          ThrusterMapFlags.TranslateRight | 
          ThrusterMapFlags.TranslateLeft)) != 0; 
          
    protected void SetSprintInput(bool held) => _manualControlInputs.Sprint = held;
    protected void SetGrabInput(bool held) => _manualControlInputs.GrabHeld = held;

    /// <summary>
    /// Places a body-frame point on screen through the overlay context.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float2 GetTerrainOverlayPosition(double3 bodyPos, ref TerrainOverlayContext ctx)
    {
        var positionEgo = ctx.positionBodyEgo + Double3Ex.Transform(bodyPos, ctx.asmb2Ego);
        return ctx.viewportPos + ctx.camera.EgoToScreen(positionEgo, true);
    }

    /// <summary>
    /// The radius in pixels is half the apparent diameter at the centre's distance.
    /// </summary>
    private static void DrawTerrainOverlayCircle(double3 centerBody, double radius, byte4 color, float thickness, ref TerrainOverlayContext ctx)
    {
        var anchorEgo = ctx.positionBodyEgo + Double3Ex.Transform(centerBody, ctx.asmb2Ego);
        var anchorOverlay = ctx.viewportPos + ctx.camera.EgoToScreen(anchorEgo, true);
        var radiusPixels = (float)(ctx.camera.GetObjectDiameterPixels(2 * radius, anchorEgo.Length()) / 2.0);
        ImGuiHelper.DrawCircle(ctx.drawList, anchorOverlay, radiusPixels, color, thickness);
    }

    /// <summary>
    /// Draws a capsule outline: rings at both cap centres and four silhouette lines along ±X and ±Z
    /// of the collider. When hemisphereCaps is set, it also draws two half-circle arcs at each end.
    /// </summary>
    private static void DrawTerrainOverlayCapsule(double3 centerBody, doubleQuat collider2Asmb,
        double radius, double halfLength, bool hemisphereCaps, byte4 color, float thickness,
        ref TerrainOverlayContext ctx)
    {
        var capsuleOverlayData = new TerrainOverlayCapsuleData
        {
            color = color,
            thickness = thickness
        };

        var radialX = radius * Double3Ex.Transform(new double3(1, 0, 0), collider2Asmb);
        var axis = Double3Ex.Transform(new double3(0, 1, 0), collider2Asmb);
        var crossSection = radius * Double3Ex.Transform(new double3(0, 0, 1), collider2Asmb);
        
        // The cap centres sit halfLength along the collider's Y axis on either side of the centre.
        capsuleOverlayData.capA = centerBody + halfLength * axis;
        capsuleOverlayData.capB = centerBody - halfLength * axis;
        var hemisphereOffset = radius * axis;

        DrawTerrainOverlayCircleWarp(capsuleOverlayData.capA, radialX, crossSection, capsuleOverlayData.color, capsuleOverlayData.thickness, ref ctx);
        DrawTerrainOverlayCircleWarp(capsuleOverlayData.capB, radialX, crossSection, capsuleOverlayData.color, capsuleOverlayData.thickness, ref ctx);

        DrawTerrainOverlayCapsuleSilhouette(radialX, ref ctx, ref capsuleOverlayData);
        DrawTerrainOverlayCapsuleSilhouette(-radialX, ref ctx, ref capsuleOverlayData);
        DrawTerrainOverlayCapsuleSilhouette(crossSection, ref ctx, ref capsuleOverlayData);
        DrawTerrainOverlayCapsuleSilhouette(-crossSection, ref ctx, ref capsuleOverlayData);

        if (hemisphereCaps)
        {
            DrawTerrainOverlayHeimsphere(capsuleOverlayData.capA, radialX, hemisphereOffset, capsuleOverlayData.color, capsuleOverlayData.thickness, ref ctx);
            DrawTerrainOverlayHeimsphere(capsuleOverlayData.capA, crossSection, hemisphereOffset, capsuleOverlayData.color, capsuleOverlayData.thickness, ref ctx);
            DrawTerrainOverlayHeimsphere(capsuleOverlayData.capB, radialX, -hemisphereOffset, capsuleOverlayData.color, capsuleOverlayData.thickness, ref ctx);
            DrawTerrainOverlayHeimsphere(capsuleOverlayData.capB, crossSection, -hemisphereOffset, capsuleOverlayData.color, capsuleOverlayData.thickness, ref ctx);
        }
    }

    private static void DrawTerrainOverlayCapsuleSilhouette(double3 offset, ref TerrainOverlayContext ctx, ref TerrainOverlayCapsuleData capsuleOverlayData)
    {
        var positionA = GetTerrainOverlayPosition(capsuleOverlayData.capA + offset, ref ctx);
        var positionB = GetTerrainOverlayPosition(capsuleOverlayData.capB + offset, ref ctx);
        // A segment with a NaN end is skipped.
        if (!float.IsNaN(positionA.X) && !float.IsNaN(positionB.X))
            ImGuiHelper.DrawLine(ctx.drawList, positionA, positionB, capsuleOverlayData.color, capsuleOverlayData.thickness);
    }

    /// <summary>
    /// A closed ring of 24 segments: center + cos·axisCos + sin·axisSin for angles from 0 to 345°.
    /// </summary>
    private static void DrawTerrainOverlayCircleWarp(double3 center, double3 axisCos, double3 axisSin, byte4 color, float thickness, ref TerrainOverlayContext ctx)
    {
        Span<float2> vertices = stackalloc float2[24];
        const double angleStep = 2.0 * Math.PI / 24;
        for (var i = 0; i < vertices.Length; i++)
        {
            var angle = i * angleStep;
            vertices[i] = GetTerrainOverlayPosition(center + Math.Cos(angle) * axisCos + Math.Sin(angle) * axisSin, ref ctx);
        }

        ImGuiHelper.DrawPolyline(ctx.drawList, vertices, color, thickness, true);
    }

    /// <summary>
    /// An open half-circle of 13 points from 0 to 180° in 15° steps.
    /// </summary>
    private static void DrawTerrainOverlayHeimsphere(double3 center, double3 axisCos, double3 axisSin, byte4 color, float thickness, ref TerrainOverlayContext ctx)
    {
        Span<float2> vertices = stackalloc float2[13];
        const double angleStep = Math.PI / 12;
        for (var i = 0; i < vertices.Length; i++)
        {
            var angle = i * angleStep;
            vertices[i] = GetTerrainOverlayPosition(center + Math.Cos(angle) * axisCos + Math.Sin(angle) * axisSin, ref ctx);
        }

        ImGuiHelper.DrawPolyline(ctx.drawList, vertices, color, thickness, false);
    }

    /// <summary>
    /// Phase-plane debug plot for one axis, with error angle on X and rate on Y. It shows the
    /// deadband box, the switching lines, the target line, and the current point clamped into the
    /// bounds.
    /// </summary>
    private void DrawTerrainOverlayTrace(ImDrawListPtr drawList, ImString axis, double angle, double rate, float angleTurnaround, float rateBit,
            float rateDeadband, float authority, float2 angleBounds, float2 rateBounds,
            DeadbandState deadbandState, ref TerrainOverlayPhaseContext ctx)
    {
        var gridSpec = new TerrainOverlayPhaseGridSpec
        {
            angleBounds = angleBounds,
            rateBounds = rateBounds
        };

        var clampedAngle = (float)MathEx.ToDeviationAngle(angle);
        var clampedRate = (float)rate;
        clampedAngle = Math.Clamp(clampedAngle, gridSpec.angleBounds.X, gridSpec.angleBounds.Y);
        clampedRate = Math.Clamp(clampedRate, gridSpec.rateBounds.X, gridSpec.rateBounds.Y);

        gridSpec.angleRange = gridSpec.angleBounds.Y - gridSpec.angleBounds.X;
        gridSpec.rateRange = gridSpec.rateBounds.Y - gridSpec.rateBounds.X;
        
        ImGui.Text(axis);
        ImGuiHelper.DrawTextWidget("Error Angle", (angle * Constants.RADIANS_TO_DEGREES).ToString("F3"));
        ImGuiHelper.DrawTextWidget("Rate", (rate * Constants.RADIANS_TO_DEGREES).ToString("F6"));
        ImGuiHelper.DrawTextWidget("Deadband", deadbandState.ToString());
    
        ImGui.NextColumn();

        const float plotHeight = 200f;
        var plotW = ImGui.GetColumnWidth() - 20;
        gridSpec.plotSize = new float2(plotW, plotHeight);

        // Ensure space is reserved for the plot
        gridSpec.plotMin = ImGui.GetCursorScreenPos();
        var plotMax = gridSpec.plotMin + gridSpec.plotSize;

        // Plot background
        drawList.AddRectFilled(gridSpec.plotMin, plotMax, ctx.plotBackgroundColor);
        // Moves the cursor below the plot so that later widgets do not overlap it.
        ImGui.SetCursorScreenPos(gridSpec.plotMin with {Y = plotMax.Y});
        ImGui.Spacing();

        // clip rendering to only our given widget
        drawList.PushClipRect(gridSpec.plotMin, plotMax, true);

        // Chart Lines
        {
            var xTop = gridSpec.plotMin with { X = gridSpec.plotMin.X + 0.5f * gridSpec.plotSize.X };
            var xBot = plotMax with { X = gridSpec.plotMin.X + 0.5f * gridSpec.plotSize.X };
            var yLeft = gridSpec.plotMin with { Y = gridSpec.plotMin.Y + 0.5f * gridSpec.plotSize.Y };
            var yRight = plotMax with { Y = gridSpec.plotMin.Y + 0.5f * gridSpec.plotSize.Y };
            
            drawList.AddLine(xBot, xTop, ctx.plotGridLineColor); // vertical axis
            drawList.AddLine(yLeft, yRight, ctx.plotGridLineColor); // horizontal axis
            
            var deadbandDelta = this.FlightComputer.AngleDeadband;

            // center box
            var minPixelBucket = DataToPixel(new float2(-deadbandDelta / 2, rateBit / 2), ref gridSpec);
            var maxPixelBucket = DataToPixel(new float2(deadbandDelta / 2, -rateBit / 2), ref gridSpec);
            drawList.AddRect(minPixelBucket, maxPixelBucket, ctx.plotGridLineColor);

            // Switching lines
            int resolution = 100;
            foreach (SwitchingLine line in new[] { SwitchingLine.Lower, SwitchingLine.Upper }) 
            {
                var color = line switch
                {
                    SwitchingLine.Lower => ctx.plotSwitchingLineColor,
                    SwitchingLine.Upper => ctx.plotSwitchingLineColor,
                };

                var switchMin = (float)FlightComputer.EvaluateSwitchingLine(0, angleTurnaround, rateDeadband, authority, line);
                var switchMax = (float)FlightComputer.EvaluateSwitchingLine(0, angleTurnaround, rateDeadband, authority, line);

                var lastMinPixelBucket = DataToPixel(new float2(0, switchMin), ref gridSpec);
                var lastMaxPixelBucket = DataToPixel(new float2(0, switchMax), ref gridSpec);

                for (var resolutionStep = 1; resolutionStep <= resolution; resolutionStep++)
                {
                    // 100 steps cover half the angle range on each side of zero. Example: a range
                    // of 2 gives x from 0.01 to 1, mirrored to −x.
                    var x = resolutionStep * gridSpec.angleRange / (2 * resolution);

                    var minData = (float)FlightComputer.EvaluateSwitchingLine(x, angleTurnaround, rateDeadband, authority, line);
                    var maxData = (float)FlightComputer.EvaluateSwitchingLine(-x, angleTurnaround, rateDeadband, authority, line);

                    var newMinPixelBucket = DataToPixel(new float2(x, minData), ref gridSpec);
                    var newMaxPixelBucket = DataToPixel(new float2(-x, maxData), ref gridSpec);

                    drawList.AddLine(lastMinPixelBucket, newMinPixelBucket, color);
                    drawList.AddLine(lastMaxPixelBucket, newMaxPixelBucket, color);

                    lastMinPixelBucket = newMinPixelBucket;
                    lastMaxPixelBucket = newMaxPixelBucket;
                }
            }

            // target line
            var targetColor = ctx.plotTargetLineColor;
            var targetMin = (float)FlightComputer.EvaluateTargetLine(0, angleTurnaround, rateBit, authority);
            var targetMax = (float)FlightComputer.EvaluateTargetLine(0, angleTurnaround, rateBit, authority);
            
            var initialTargetMinPixelBucket = DataToPixel(new float2(0, targetMin), ref gridSpec);
            var initialTargetMaxPixelBucket = DataToPixel(new float2(0, targetMax), ref gridSpec);
            
            for (var resolutionStep = 1; resolutionStep <= resolution; resolutionStep++)
            {
                var x = resolutionStep * gridSpec.angleRange / (2 * resolution);

                var targetMinData = (float)FlightComputer.EvaluateTargetLine(x, angleTurnaround, rateBit, authority);
                var targetMaxData = (float)FlightComputer.EvaluateTargetLine(-x, angleTurnaround, rateBit, authority);

                var newTargetMinPixelBucket = DataToPixel(new float2(x, targetMinData), ref gridSpec);
                var newTargetMaxPixelBucket = DataToPixel(new float2(-x, targetMaxData), ref gridSpec);

                drawList.AddLine(initialTargetMinPixelBucket, newTargetMinPixelBucket, targetColor);
                drawList.AddLine(initialTargetMaxPixelBucket, newTargetMaxPixelBucket, targetColor);

                initialTargetMinPixelBucket = newTargetMinPixelBucket;
                initialTargetMaxPixelBucket = newTargetMaxPixelBucket;
            }
            
            // The live point is drawn at the clamped values so it stays on the plot.
            var pixelPoint = DataToPixel(new float2(clampedAngle, clampedRate), ref gridSpec);
            drawList.AddCircleFilled(pixelPoint, 5, ctx.plotPointColor);
            // end clip
            drawList.PopClipRect();
        }

        ImGui.NextColumn();
    }

    /// <summary>
    /// Maps data to pixels, negating the rate so positive rates plot upward. Example: angle bounds
    /// (−1,1) and x 0 give 0.5 of the width; rate bounds (−2,2) and rate 1 give 0.25 of the height.
    /// </summary>
    private static float2 DataToPixel(float2 dataPoint, ref TerrainOverlayPhaseGridSpec gridSpec)
    {
        var relative = new float2(
            (dataPoint.X - gridSpec.angleBounds.X) / gridSpec.angleRange,
            (-dataPoint.Y - gridSpec.rateBounds.X) / gridSpec.rateRange
        );
        return gridSpec.plotMin + relative * gridSpec.plotSize;
    }

    /// <summary>
    /// Draws one tick at tickPos·barScale, from half the bar's height up to its middle line,
    /// rotated by rot about center.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void AddNavballDebugBar(float tickPos, ref NavballDebugBarContext ctx)
    {
        var tickStart = new float2(tickPos * ctx.barScale, -ctx.barSize.Y / 2);
        var tickEnd = new float2(tickPos * ctx.barScale, 0);

        ctx.drawList.AddLine(
            ctx.center + float2.Transform(tickStart, ctx.rot),
            ctx.center + float2.Transform(tickEnd, ctx.rot), 
            ctx.foregroundColor);
    }

    /// <summary>
    /// Marks one mass element with a dot whose radius is its share of the total mass times the
    /// reference diameter, and at least 2 pixels. Example: 25% of the mass and 40 px give 10 px.
    /// </summary>
    private void DrawSingleMassDebugOverlay(Camera camera, in OffsetMassProperties massLocalAsmb, float3 positionVehicleAsmb,
        floatQuat localAsmb2VehicleAsmb, byte4 color)
    {
        var drawList = ImGui.GetForegroundDrawList(default);
        var viewportPos = ImGui.GetMainViewport().Pos;

        var positionBodyEgo = camera.GetPositionEgo(this);
        var originToBodyEgo = massLocalAsmb.Transform(localAsmb2VehicleAsmb);
        originToBodyEgo.Offset += PosAsmbToBody(positionVehicleAsmb);
        var particlePositionEgo = Double3Ex.Transform(originToBodyEgo.Offset.Unpack(), Body2Cce) + positionBodyEgo;
        var overlayPosition = viewportPos + camera.EgoToScreen(particlePositionEgo, true);

        var physBallDiameter = camera.GetObjectDiameterWholePixels(TerrainDebugNormalOffset * MeanRadius, positionBodyEgo.Length());

        var subRadiusMin = 2.0f; // min ball size
        var subRadiusScale = float.Max(subRadiusMin, massLocalAsmb.Props.Mass / TotalMass * (float)physBallDiameter);
        
        drawList.AddCircleFilled(overlayPosition, subRadiusScale, color);
    }

    public void UpdateBurnNodes(Viewport inViewport, double inDeltaTime)
    {
        BurnPlan.UpdateBurnNodes(FlightComputer, inViewport, inDeltaTime);
    }

    /// <summary>
    /// Prepares techniques, then orbit lines, then axes.
    /// </summary>
    public override void OnPreRender(Viewport inViewport)
    {
        PrepareTechniques(inViewport);
        AddLineInstances(inViewport);
        DrawAxes(inViewport);
    }
    
    /// <summary>
    /// In any viewport, draws the info box, the flight plan and the flight computer UI. Flow
    /// managers are drawn only for the controlled vehicle, and parts only until one reports that it
    /// handled input. Highlighting and debug windows run only in the main viewport.
    /// </summary>
    public override bool OnDrawUi(Viewport inViewport)
    {
        var camera = inViewport.GetCamera();
        var controlledPositionEgo = camera.GetPositionEgo(this);

        var handled = IOrbiter.OnDrawUi(this, inViewport, _infoBoxId,
            ImGuiWindowFlags.NoDecoration |
            ImGuiWindowFlags.NoMove |
            ImGuiWindowFlags.AlwaysAutoResize |
            ImGuiWindowFlags.NoBackground |
            ImGuiWindowFlags.NoSavedSettings |
            ImGuiWindowFlags.NoInputs |
            ImGuiWindowFlags.NoFocusOnAppearing |
            ImGuiWindowFlags.NoBringToFrontOnFocus);
        
        // draw the FlightPlan
        var bodyParams = new UiContext(
            inViewport,
            this,
            Color.Green,
            TrueAnomaly.Zero,
            new TrueAnomaly(2.0 * Math.PI),
            Target);

        // Marker hover is cleared before the plan redraws, so it is set again only while a marker
        // is actually hovered.
        FlightPlan.HoveredMarker = false;
        handled |= FlightPlan.DrawUi(
            inViewport,
            bodyParams, 
            true,
            ShouldForceMarkerLabels(),
            false,
            FlightComputer.BurnPlan.FindFinalNontrivialBurnIndex() < 0);
        
        handled |= FlightComputer.DrawUi(inViewport, bodyParams);

        // Flow managers and parts draw with the assembly-to-ego matrix taken from the camera's
        // view of this vehicle.
        var asmb2Ego = GetMatrixAsmb2Ego(controlledPositionEgo);
        var isControllingCurrent = this == Program.ControlledVehicle;

        if (isControllingCurrent)
        {
            var flowManagers = Parts.Modules.GetUsing<IFlowManagerHost>();
            foreach (var flowManager in flowManagers)
            {
                flowManager.OnDrawUi(inViewport, in asmb2Ego);
            }
        }

        var parts = Parts.Parts;
        // Stops at the first part whose UI reports that it handled input.
        foreach (var part in parts)
        {
            if (part.OnDrawUi(this, Program.ControlledVehicle, camera, inViewport, in asmb2Ego))
                break;
        }

        // Secondary viewports stop here.
        if (inViewport != Program.MainViewport)
            return handled;

        UpdateHighlight(inViewport);
        
        if (Program.ControlledVehicle == this && Program.ShowPhysicsDebug)
        {
            DrawPhysicsDebugWindow();
        }

        if (Program.ControlledVehicle == this && Program.ShowEngineDebug)
        {
            DrawEngineDebugWindow();
        }

        if (Program.ControlledVehicle == this && Program.ShowSetOrbitDebugWindow)
        {
            DrawSetOrbitDebugWindow(camera);
        }

        if (Program.ControlledVehicle == this && Program.ShowFlightComputerDebug)
        {
            DrawFlightComputerDebugWindow(camera);
        }

        if (ShowPatchWindow)
        {
            if (ImGui.Begin($"{Id} Patches", ref ShowPatchWindow, ImGuiWindowFlags.NoFocusOnAppearing))
            {
                FlightPlan.DrawPatchInfo();
                BurnPlan.DrawBurnPatchWindows(FlightComputer, false);
            }
            ImGui.End();
        }

        if (Program.ShowEngineDebug   && Program.ControlledVehicle == this)
        {
            DrawEngineDebugOverlay(inViewport);
        }

        if (Program.ShowPhysicsDebug && IsInSameBubbleAs(Program.ControlledVehicle))
        {
            DrawPhysicsDebugOverlay(camera);
        }

        return handled;
    }

    protected virtual void UpdateHighlight(Viewport inViewport)
    {
        // The highlight is cleared outside the normal cursor and the orbit camera, and while a
        // modal is open.
        if (Program.GetCursorMode() != GlfwCursorMode.Normal || inViewport.Mode != CameraMode.Orbit || Program.IsModalOpen())
        {
            if (Highlighted != null)
            {
                Highlighted.Selected = false;
                Highlighted = null;
            }

            return;
        }

        // Each part is ray-cast from the camera through the cursor. A hit counts only if it is
        // nearer than the closest hovered distance stored on the viewport, and it then lowers that
        // distance, so the nearest hit recorded in that viewport wins.
        var camera = inViewport.GetCamera();
        var cameraToCursorRay = camera.ScreenToEgoRay(Cursor.ScreenPosition);
        cameraToCursorRay.Direction = cameraToCursorRay.Direction.NormalizeOrZero();

        Part? hoveredPart = null;
        Part? newHighlightedPart = null;
        
        var parts = Parts.Parts;

        foreach (var part in parts)
        {
            if (!part.RayCastEgo(
                    GetMatrixAsmb2Ego(camera),
                    cameraToCursorRay, 
                    out var distance, 
                    out _, 
                    out _, 
                    out _, 
                    out _, 
                    out _, 
                    out var hitPart, 
                    out _))
            {
                continue;
            }
            
            if (inViewport.ClosestHoveredPartDistance <= distance)
                continue;

            hoveredPart = hitPart;
            inViewport.ClosestHoveredPartDistance = distance;
            // The highlighted part is the hit part's PartParent.
            newHighlightedPart = hoveredPart?.PartParent;
            inViewport.ClosestHoveredPart = newHighlightedPart;
        }

        // The highlighted part is the selected one its models draw into PartSelectedRenderer's
        // mask, outlined in the hover highlight colour.
        if (Highlighted != newHighlightedPart)
        {
            if (Highlighted != null)
                Highlighted.Selected = false;
            if (newHighlightedPart != null)
                newHighlightedPart.Selected = true;
        }

        Highlighted = newHighlightedPart;
    }

    /// <summary>
    /// Converts angles to whole degrees from 0 to 359; values within tolerance of π are snapped to
    /// 0 first. Example: 359.6° rounds to 360, and the modulo turns that into 0.
    /// </summary>
    private static int3 GetNavballAttitudeAngles(double3 angles)
    {
        angles.X = MathEx.ToCompassAngle(angles.X);
        angles.Y = MathEx.ToCompassAngle(angles.Y);
        angles.Z = MathEx.ToCompassAngle(angles.Z);

        if (MathEx.IsNearlyZero(Math.PI - angles.X)) angles.X = 0;
        if (MathEx.IsNearlyZero(Math.PI - angles.Y)) angles.Y = 0;
        if (MathEx.IsNearlyZero(Math.PI - angles.Z)) angles.Z = 0;
        
        return new int3((int)Math.Round(angles.X * Constants.RADIANS_TO_DEGREES) % 360,  
                     (int)Math.Round(angles.Y * Constants.RADIANS_TO_DEGREES) % 360,  
                     (int)Math.Round(angles.Z * Constants.RADIANS_TO_DEGREES) % 360);
    }

    /// <summary>
    /// Orbit and attitude for placing a vehicle at a surface location.
    /// </summary>
    public struct InitialKinematicState
    {
        public required Orbit Orbit;
        public required doubleQuat Body2Cce;
        public required double3 BodyRates;
    }

    /// <summary>
    /// alt/lat/long are for the center of mass of the vehicle AT THE TIME (Positions and velocities are derived from here)
    /// Vehicle rotation is based on body node up-direction and gravity up-direction
    /// boundsMinAsmb/Max are in vehicle center-of-mass-relative space
    /// </summary>
    public static InitialKinematicState GetInitialKinematicStateForLocation(
        Celestial celestial,
        UniverseTime time,
        double latitude,
        double longitude,
        double3 boundsMinAsmb,
        double3 boundsMaxAsmb,
        double3 centerMassAsmb,
        byte4 orbitLineColor)
    {
        // Body X maps to the local radial direction. Traced with the pole along Z and the site
        // along X, body Y points east and body Z north. The vehicle is placed resting on the
        // highest terrain under its lowest face.
        var cci2Ccf = celestial.GetCcf2Cci(time);
        var cce2nCci = celestial.GetCci2Cce();
        var angularVelocityCci = ((IParentBody)celestial).GetAngularVelocityCci();

        var directionCcf = celestial.GetDirCcfFromLatLon(latitude, longitude);
        var cpPoleCce = Double3Ex.Transform(double3.UnitZ, cce2nCci);
        var cpAngularVelocityCce = Double3Ex.Transform(angularVelocityCci, cce2nCci);

        var cce2Ccf = doubleQuat.Concatenate(cci2Ccf, cce2nCci);
        var directionCce = Double3Ex.Transform(directionCcf, cce2Ccf);

        var cpCrossCce = double3.Cross(cpPoleCce, directionCce);
        var rightCce = Double3Ex.Normalized(double3.Cross(cpCrossCce, directionCce));
        var body2Cce = ComputeBody2Cce(directionCce, rightCce);
        // The parent's spin is expressed in body axes, so the vehicle turns with the surface.
        var bodyRates = Double3Ex.Transform(cpAngularVelocityCce, QuaternionEx.Inverse(body2Cce));
        var body2Ccf = doubleQuat.Concatenate(body2Cce, doubleQuat.Inverse(cce2Ccf));

        // sample the terrain under the bounds corners for the lowest positioning bound
        var maxRadius = double.NegativeInfinity;
        for (var y = 0; y < 2; y++)
        {
            for (var z = 0; z < 2; z++)
            {
                var cornerAsmb = new double3(boundsMinAsmb.X, y == 0 ? boundsMinAsmb.Y : boundsMaxAsmb.Y,
                    z == 0 ? boundsMinAsmb.Z : boundsMaxAsmb.Z) - centerMassAsmb;
                var cornerDirCcf = Double3Ex.Normalized(celestial.MeanRadius * directionCcf + Double3Ex.Transform(cornerAsmb, body2Ccf));
                
                maxRadius = double.Max(maxRadius, celestial.GetTerrainHeightFromDirCcf(cornerDirCcf, true));
            }
        }

        // Altitude of the centre of mass: its height above the box bottom, plus the mean radius,
        // the highest corner terrain and any launch pad height. Example: 3 above the bottom,
        // radius 600,000, terrain 100 and no pad give 600,103.
        var comRelativeOffset = centerMassAsmb.X - boundsMinAsmb.X;
        var comAltitude = comRelativeOffset + celestial.MeanRadius + maxRadius + GetLaunchPadHeightAtDirCcf(celestial, directionCcf);
        
        var positionCci = Double3Ex.Transform(comAltitude * directionCcf, cci2Ccf);
        // A ground velocity of ω × r makes the initial orbit move with the surface.
        var velocityCci = double3.Cross(angularVelocityCci, positionCci);

        var newOrbit = DORDEREN.Orbit.CreateFromStateCci(celestial, time, positionCci, velocityCci, orbitLineColor);
        return new InitialKinematicState
        {
            Orbit = newOrbit,
            Body2Cce = body2Cce,
            BodyRates = bodyRates
        };
    }

    /// <summary>
    /// Returns the height offset (meters) of a launch pad whose footprint covers the given direction,
    /// so the vehicle rests on the pad surface rather than the underlying terrain.
    /// Returns 0 when no launch pad covers the direction.
    /// </summary>
    private static double GetLaunchPadHeightAtDirCcf(Celestial celestial, double3 dirCcf)
    {
        // Returns the ground offset plus surface height of the first launch pad whose footprint
        // radius exceeds the chord distance, which is the difference of unit directions times the
        // mean radius.
        var template = celestial.BodyTemplate;
        if (template == null) return 0.0;

        foreach (var ref_ in template.Locations)
        {
            if (ref_ is not LandmarkReference { IsLaunchPad: true } lpRef) continue;

            var so = lpRef.GetStaticObject();
            if (so == null) continue;

            var dist = (lpRef.ForwardCcf - dirCcf).Length() * celestial.MeanRadius;
            if (dist < so.FootprintRadius)
                return so.GroundOffset + so.SurfaceHeight;
        }

        return 0.0;
    }
    public void TeleportToLocation(Celestial celestial, double lat, double lon)
    {
        // The bounds are built around the mass-to-geometry offset, with the centre of mass passed
        // as zero, so they are relative to the centre of mass. The placement uses the next
        // simulation step's time and is queued as a teleport event.
        var asmbHalfLengths = new double3(
            _props.BoundingBoxAsmb.HalfWidth, 
            _props.BoundingBoxAsmb.HalfHeight,
            _props.BoundingBoxAsmb.HalfLength);
        var asmbMassCenter = MassToGeometryAsmb;
        var bndsMin = asmbMassCenter - asmbHalfLengths;
        var bndsMax = asmbMassCenter + asmbHalfLengths;

        var initialState = GetInitialKinematicStateForLocation(
            celestial, 
            Universe.GetNextSimStep().NextTime, 
            lat,
            lon,
            bndsMin,
            bndsMax,
            double3.Zero,
            this.Orbit.OrbitLineColor);

        var teleportData = new InputEvents.TeleportInputData
        {
            Vehicle = this,
            Orbit = initialState.Orbit,
            Body2Cce = initialState.Body2Cce,
            BodyRates = initialState.BodyRates
        };

        InputEvents.TeleportInputBuffer.Add(teleportData);
    }

    private void TeleportToLocationById(Celestial celestial, string locationId)
    {
        var location = celestial.GetLocation(locationId);
        if (location == null) return;

        // Location angles are converted to degrees before being passed on as latitude and
        // longitude.
        var lat = location.Latitude.ToDegrees();
        var lon = location.Longitude.ToDegrees();
        TeleportToLocation(celestial, lat, lon);
    }

    /// <summary>
    /// Maps each thruster flag to its input action. ThrusterActionLookup is the exact reverse, so
    /// both tables must list the same pairs.
    /// </summary>
    private static readonly EnumLookup<ThrusterMapFlags, InputAction> ThrusterLookup = new([
        new(ThrusterMapFlags.PitchDown, InputAction.Forward),
        new(ThrusterMapFlags.PitchUp, InputAction.Backward),
        new(ThrusterMapFlags.YawLeft, InputAction.Left),
        new(ThrusterMapFlags.YawRight, InputAction.Right),
        new(ThrusterMapFlags.RollLeft, InputAction.RollLeft),
        new(ThrusterMapFlags.RollRight, InputAction.RollRight),

        new(ThrusterMapFlags.TranslateForward, InputAction.TranslateForward),
        new(ThrusterMapFlags.TranslateBackward, InputAction.TranslateBackward),
        new(ThrusterMapFlags.TranslateDown, InputAction.TranslateDown),
        new(ThrusterMapFlags.TranslateUp, InputAction.TranslateUp),
        new(ThrusterMapFlags.TranslateLeft, InputAction.TranslateLeft),
        new(ThrusterMapFlags.TranslateRight, InputAction.TranslateRight),
    ]);

    private static readonly EnumLookup<InputAction, ThrusterMapFlags> ThrusterActionLookup = new([
        new(InputAction.Forward, ThrusterMapFlags.PitchDown),
        new(InputAction.Backward, ThrusterMapFlags.PitchUp),
        new(InputAction.Left, ThrusterMapFlags.YawLeft),
        new(InputAction.Right, ThrusterMapFlags.YawRight),
        new(InputAction.RollLeft, ThrusterMapFlags.RollLeft),
        new(InputAction.RollRight, ThrusterMapFlags.RollRight),

        new(InputAction.TranslateForward, ThrusterMapFlags.TranslateForward),
        new(InputAction.TranslateBackward, ThrusterMapFlags.TranslateBackward),
        new(InputAction.TranslateDown, ThrusterMapFlags.TranslateDown),
        new(InputAction.TranslateUp, ThrusterMapFlags.TranslateUp),
        new(InputAction.TranslateLeft, ThrusterMapFlags.TranslateLeft),
        new(InputAction.TranslateRight, ThrusterMapFlags.TranslateRight),
    ]);

    /// <summary>
    /// Audio parameter names; SurfaceVelocity and DynamicPressure drive the wind channel.
    /// </summary>
    private static readonly KeyHash ThrottleHash          = KeyHash.Make("Throttle");
    private static readonly KeyHash SurfaceVelocityHash   = KeyHash.Make("SurfaceVelocity");
    private static readonly KeyHash DynamicPressureHash   = KeyHash.Make("DynamicPressure");
    private static readonly KeyHash PressureHash          = KeyHash.Make("Pressure");
    private static readonly KeyHash DistanceHash          = KeyHash.Make("Distance");
    private static readonly KeyHash IvaHash               = KeyHash.Make("Iva");

    /// <summary>
    /// Per-draw state shared by the terrain overlay helpers for projecting body-frame points.
    /// </summary>
    private struct TerrainOverlayContext
    {
        public float2 viewportPos;
        public Camera camera;
        public double3 positionBodyEgo;
        public doubleQuat asmb2Ego;
        public ImDrawListPtr drawList;
    }

    private struct TerrainOverlayCapsuleData
    {
        public double3 capA;
        public double3 capB;
        public byte4 color;
        public float thickness;
    }

    private struct TerrainOverlayPhaseContext
    {
        public ImColor8 plotBackgroundColor;
        public ImColor8 plotGridLineColor;
        public ImColor8 plotSwitchingLineColor;
        public ImColor8 plotTargetLineColor;
        public ImColor8 plotPointColor;
    }

    /// <summary>
    /// Plot mapping for DrawTerrainOverlayTrace: the ranges are the widths of the bounds, and
    /// plotMin and plotSize give the screen rectangle.
    /// </summary>
    private struct TerrainOverlayPhaseGridSpec
    {
        public float2 angleBounds;
        public float angleRange;
        public float2 rateBounds;
        public float rateRange;
        public float2 plotMin;
        public float2 plotSize;
    }

    /// <summary>
    /// State for the ticks drawn by AddNavballDebugBar.
    /// </summary>
    private struct NavballDebugBarContext
    {
        public float barScale;
        public float2 barSize;
        public ImDrawListPtr drawList;
        public float2 center;
        public float3x2 rot;
        public byte4 foregroundColor;
    }

    private enum RateBugLocation
    {
        Bottom,
        Right,
        Top,
    }
}
