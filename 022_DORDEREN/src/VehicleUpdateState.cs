using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using Ellatix.Numerics;

namespace DORDEREN;

public sealed partial class VehicleUpdateState
{
    // The worker's copy of the kitten's ladder chain holds as many nodes as the kitten gathers.
    private const int LADDER_NODE_CAPACITY = 64;

    /// <summary>
    /// The worker state of a vehicle: its terrain patch sized for the vehicle's bounding sphere,
    /// the Bepu shapes of its body and patch, one disturbance accumulator, room for its ladder
    /// chain, and update data built from the vehicle's committed states.
    /// </summary>
    public VehicleUpdateState(Vehicle vehicle)
    {
        ReadOnlyVehicle = vehicle;
        IsKitten = vehicle is KittenEva;
        LadderNodes = new LadderNode[LADDER_NODE_CAPACITY];
        Disturbances = [new Disturbances()];
        ActiveNozzlesBuffer = MemoryOwner<ActiveNozzle>.Empty;
        ClusterLeader = -1;
        NextClusterFollower = -1;

        TerrainPatchState = new TerrainPatchState();
        TerrainPatchState.Configure(TerrainPatch.GetDesiredQuadResolution(vehicle.BoundingSphereRadiusBody));
        BepuHandles.Create(TerrainPatchState.QuadResolution);

        InitializeUpdateData();
    }

    /// <summary>
    /// The properties staged this step, or the vehicle's committed ones when none are.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ref readonly VehicleProperties GetReadOnlyProps()
    {
        if (UpdateData.NewVehicleProperties.HasValue)
            return ref CommunityToolkit.HighPerformance.NullableExtensions.DangerousGetValueOrNullReference(ref UpdateData.NewVehicleProperties);
        return ref ReadOnlyVehicle.Props;
    }

    /// <summary>
    /// The environment staged this step, or the vehicle's committed one when none is.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ref readonly PhysicsEnvironment GetReadOnlyEnvironment()
    {
        if (UpdateData.NewPhysicsEnvironment.HasValue)
            return ref CommunityToolkit.HighPerformance.NullableExtensions.DangerousGetValueOrNullReference(ref UpdateData.NewPhysicsEnvironment);
        return ref ReadOnlyVehicle.PhysicsEnvironment;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlyPhysicsStates GetReadOnlyStates() =>
        new(in Origin, in Kinematic, in GetReadOnlyProps(), in GetReadOnlyEnvironment());

    /// <summary>
    /// Writable states of this step; props and environment are staged on first use.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public PhysicsStates GetNewStates() => new()
    {
        Origin = ref Origin,
        Kinematic = ref Kinematic,
        Props = ref GetNewProps(),
        Environment = ref GetNewEnvironment(),
    };

    private bool AreAnyRocketNozzleStatisticsNonzero()
    {
        foreach (ref readonly var state in UpdateData.RocketNozzles.GetReadOnlyStates())
        {
            if (state.AverageThrustFraction != 0f || state.DutyCycle != 0f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Lists the nozzles still firing at this point of the step, with their thrust as a force and
    /// a torque about the centre of mass in body axes.
    /// </summary>
    public void UpdateActiveNozzles(double intraStepTime)
    {
        NumActiveNozzles = 0;
        var nozzles = UpdateData.RocketNozzles.Modules;
        var nozzleStates = UpdateData.RocketNozzles.GetReadOnlyStates();
        var centerOfMassAsmb = GetReadOnlyProps().CenterOfMassAsmb;
        for (var i = 0; i < nozzles.Length; i++)
        {
            ref readonly var state = ref nozzleStates[nozzles[i].StatesIdx];
            var thrust = state.Performance.TotalThrust;
            if (state.ThrustTime <= intraStepTime || thrust <= 0f)
                continue;

            var forceBody = state.ThrustDirectionVehicleAsmb * thrust;
            ActiveNozzlesBuffer.Span[NumActiveNozzles++] = new ActiveNozzle
            {
                ThrustTime = state.ThrustTime,
                ForceBody = forceBody,
                TorqueBody = float3.Cross(state.ThrustLocationVehicleAsmb - centerOfMassAsmb, forceBody),
                PropellantMassFlowRate = state.Performance.MassFlowRate,
                Core = nozzles[i].Rocket.Core,
            };
        }
    }
}
