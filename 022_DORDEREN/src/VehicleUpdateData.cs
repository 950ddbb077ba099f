/*
 * Holds the results of one vehicle update. The fields start from the vehicle's current origin,
 * kinematic states and flight computer, and the nullable "New" fields are filled as results are
 * computed. Prepare resets the instance for the next update. The typed module updaters and
 * substance stores are built once at construction, so the same instance can be reused across
 * updates.
 */
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// terrainPatchQuadResolution only sizes the vertex array below and is not kept.
/// </summary>
public sealed class VehicleUpdateData(Vehicle vehicle, int terrainPatchQuadResolution, ModuleStateUpdaters updaters)
{
    // The typed updaters below are made from the same updaters, which field initializers can only
    // reach as a constructor parameter.
    public VehicleUpdateData(Vehicle vehicle, int terrainPatchQuadResolution)
        : this(vehicle, terrainPatchQuadResolution, new ModuleStateUpdaters(vehicle.Parts.States)) { }

    public BubbleOrigin NewOrigin = vehicle.BubbleOrigin;
    public KinematicStates NewKinematicStates = vehicle.KinematicStates;
    public VehicleProperties? NewVehicleProperties;
    public PhysicsEnvironment? NewPhysicsEnvironment;
    public KinematicMeasurements? NewKinematicMeasurements;
    public StateVectors? NewStateVectors;
    public doubleQuat? NewBody2Cce;
    public double3? NewBodyRates;
    public double3 AccumulatedPosDeltaBubble;
    public double3 AccumulatedVelDeltaBubble;
    public StructuralLoad NewStructuralLoad;
    public LocomotionState? NewLocomotionState;
    public TerrainPatchAnchor NewTerrainPatchAnchor;
    /// <summary>
    /// Sized once from the resolution. Prepare neither clears nor resizes it, so vertices from the
    /// previous update stay until overwritten, as do the coarse-mode flag, guard extension and
    /// structural load.
    /// </summary>
    public double3[] NewTerrainPatchVerticesCcf = new double3[TerrainPatch.GetVertexCount(terrainPatchQuadResolution)];
    public bool NewTerrainCoarseMode;
    public double NewTerrainGuardExtension;
    public FlightPlan? NewFlightPlan;
    /// <summary>
    /// A separate copy of the vehicle's flight computer. Prepare refreshes it in place with
    /// CopyFrom, so the instance stays the same across updates.
    /// </summary>
    public FlightComputer NewFlightComputer = new(vehicle.FlightComputer);
    public List<FlightPlan> NewBurnFlightPlans = [];
    public UniverseTime? NewImpactSearchFrontier;
    public UniverseTime? NewEventVerifiedUntil;
    /// <summary>
    /// The updaters that the typed updaters below are built from.
    /// </summary>
    public ModuleStateUpdaters Updaters = updaters;
    /// <summary>
    /// Each typed updater is initialized from the same updaters instance held in Updaters.
    /// </summary>
    public ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.StateUpdater Moles = ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.InitializeHotPathUpdater(updaters);
    public ModuleStateful<GimbalController, GimbalControllerState, EmptyStruct, EmptyStruct>.StateUpdater GimbalControllers = ModuleStateful<GimbalController, GimbalControllerState, EmptyStruct, EmptyStruct>.InitializeHotPathUpdater(updaters);
    public ModuleStateful<ThrusterController, ThrusterControllerState, ThrusterControllerGlobalState, EmptyStruct>.StateUpdater ThrusterControllers = ModuleStateful<ThrusterController, ThrusterControllerState, ThrusterControllerGlobalState, EmptyStruct>.InitializeHotPathUpdater(updaters);
    public ModuleStateful<EngineController, EngineControllerState, EngineControllerGlobalState, EmptyStruct>.StateUpdater EngineControllers = ModuleStateful<EngineController, EngineControllerState, EngineControllerGlobalState, EmptyStruct>.InitializeHotPathUpdater(updaters);
    public ModuleStateful<RocketCore, RocketCoreState, RocketCoreGlobalState, EmptyStruct>.StateUpdater RocketCores = ModuleStateful<RocketCore, RocketCoreState, RocketCoreGlobalState, EmptyStruct>.InitializeHotPathUpdater(updaters);
    public ModuleStateful<RocketNozzle, RocketNozzleState, EmptyStruct, RocketNozzleFxState>.StateUpdater RocketNozzles = ModuleStateful<RocketNozzle, RocketNozzleState, EmptyStruct, RocketNozzleFxState>.InitializeHotPathUpdater(updaters);
    /// <summary>
    /// Collected once from the vehicle's modules at construction; Prepare does not collect them
    /// again.
    /// </summary>
    public ISubstanceStore[] SubstanceStores = PartTree.CollectSubstanceStores(vehicle.Parts.Modules);
    public void Prepare(in BubbleOrigin bubbleOrigin, in KinematicStates kinematicStates, FlightComputer flightComputer)
    {
        NewOrigin = bubbleOrigin;
        NewKinematicStates = kinematicStates;

        // The accumulated deltas restart at zero so each update sums only its own deltas.
        AccumulatedPosDeltaBubble = double3.Zero;
        AccumulatedVelDeltaBubble = double3.Zero;
        // Null marks a result that has not been computed yet in this update.
        NewVehicleProperties = null;
        NewPhysicsEnvironment = null;
        NewKinematicMeasurements = null;
        NewStateVectors = null;
        NewBody2Cce = null;
        NewBodyRates = null;
        NewLocomotionState = null;
        NewImpactSearchFrontier = null;
        NewEventVerifiedUntil = null;
        // The anchor is not nullable, so it resets to its default value instead.
        NewTerrainPatchAnchor = default;

        NewFlightComputer.CopyFrom(flightComputer);

        NewFlightPlan = null;
        // Clear empties the list but keeps the same list instance.
        NewBurnFlightPlans.Clear();

        Updaters.Prepare();
    }
}
