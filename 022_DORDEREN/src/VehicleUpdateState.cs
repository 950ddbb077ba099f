using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;
using Ellatix.Numerics;

namespace DORDEREN;

public sealed partial class VehicleUpdateState
{
    public PartFailureEvent? PartFailureEvent;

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
