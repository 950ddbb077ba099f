using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Gimbal command information.
/// </summary>
public struct GimbalControllerState
{
    public required float TotalThrust;
    public required float CommandY;
    public required float CommandZ;

    /// <summary>
    /// Returns a fresh value on each access.
    /// </summary>
    public static GimbalControllerState Zero => new()
    {
        TotalThrust = 0,
        CommandY = 0,
        CommandZ = 0,
    };

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsNonzero() => CommandY != 0f || CommandZ != 0f;
}

/// <summary>
/// Computed stable gimbal parameters.
/// </summary>
public struct GimbalControllerData
{
    /// <summary> Rocket nozzles supplied by the controlled gimbal. </summary>
    public required List<RocketNozzle> Nozzles;

    /// <summary> Rotation from vehicle asmb to the gimbal frame. </summary>
    public required floatQuat VehicleAsmb2Gimbal;

    /// <summary> Engine position combined from rocket nozzles, in vehicle asmb. </summary>
    public required float3 ThrustPosVehicleAsmb;

    /// <summary> Engine push direction combined from rocket nozzles, in vehicle asmb. </summary>
    public required float3 ThrustDirVehicleAsmb;

    /// <summary> Engine max side component direction. </summary>
    public required float3 MaxSideComponentVehicleAsmb;

    /// <summary> Total engine thrust. </summary>
    public required float MaximumThrust;

    /// <summary> Rotation from the gimbal frame to vehicle asmb (the inverse of VehicleAsmb2Gimbal). </summary>
    public required floatQuat Gimbal2VehicleAsmb;

    /// <summary> Gimbal pivot position, in vehicle asmb. </summary>
    public required float3 PivotPosVehicleAsmb;

    /// <summary> Undeflected push direction, in the gimbal frame. </summary>
    public required float3 InitialDirGimbal;

    /// <summary> Undeflected thrust position relative to the pivot, in the gimbal frame. </summary>
    public required float3 ThrustOffsetGimbal;

    [SetsRequiredMembers]
    public GimbalControllerData()
    {
        // Every field is assigned so the struct constructor is complete. Clear then applies the
        // real defaults.
        VehicleAsmb2Gimbal = default;
        ThrustPosVehicleAsmb = default;
        ThrustDirVehicleAsmb = default;
        MaxSideComponentVehicleAsmb = default;
        MaximumThrust = default;
        Gimbal2VehicleAsmb = default;
        PivotPosVehicleAsmb = default;
        InitialDirGimbal = default;
        ThrustOffsetGimbal = default;
        // The list is created once here; Clear empties it and reuses it.
        Nozzles = [];

        // Defaults are identity rotation, zero thrust, zero position and +X thrust direction.
        Clear();
    }

    public void Clear()
    {
        Nozzles.Clear();
        VehicleAsmb2Gimbal = floatQuat.Identity;
        ThrustPosVehicleAsmb = float3.Zero;
        ThrustDirVehicleAsmb = float3.UnitX;
        MaxSideComponentVehicleAsmb = float3.Zero;
        MaximumThrust = 0;
        Gimbal2VehicleAsmb = floatQuat.Identity;
        PivotPosVehicleAsmb = float3.Zero;
        InitialDirGimbal = float3.UnitX;
        ThrustOffsetGimbal = float3.Zero;
    }
}

/// <summary>
/// Controller for gimbal actuation.
/// </summary>
public class GimbalController :
    ModuleStateful<GimbalController, GimbalControllerState, EmptyStruct, EmptyStruct>
{
    public required Gimbal Gimbal;

    /// <summary>
    /// Data is a mutable struct held in a field, so calls through Data act on the field itself. A
    /// copied local would share Nozzles but not the other fields.
    /// </summary>
    public GimbalControllerData Data = new();

    public override void CreateStates(out GimbalControllerState state, out EmptyStruct fxState)
    {
        state = GimbalControllerState.Zero;
        fxState = default;
    }

    public void RecomputeStaticData()
    {
        // Reset first, so an early return below leaves the cleared defaults in place.
        Data.Clear();
        var matrixVehicleAsmb2Parent = float4x4.Pack(Gimbal.Parent.MatrixAsmb2VehicleAsmb);
        var parent2VehicleAsmb = floatQuat.Pack(Gimbal.Parent.Asmb2VehicleAsmb);

        // Sum thrust and thrust-weighted position over the parent's nozzles.
        var thrust = float3.Zero;
        var nozzles = Gimbal.Parent.Modules.Get<RocketNozzle>();
        for (var i = 0; i < nozzles.Length; i++)
        {
            var nozzle = nozzles[i];
            // Nozzles without a rocket are skipped and are not listed in Data.Nozzles.
            if (nozzle.Rocket is not { } rocket)
            {
                continue;
            }

            var massFraction = rocket.Core.ComputeConditions(2.0f);
            var performance = nozzle.ComputePerformance(in massFraction, 0f);
            var maxThrust = performance.GetTotalThrust();
            // Thrust points opposite the exhaust, weighted by the nozzle's maximum thrust.
            thrust += maxThrust * Float3Ex.Transform(-nozzle.ExhaustDirectionAsmb, parent2VehicleAsmb);
            Data.ThrustPosVehicleAsmb += maxThrust * Float3Ex.Transform(nozzle.LocationAsmb, matrixVehicleAsmb2Parent);
            Data.Nozzles.Add(nozzle);
        }

        // No usable nozzles, or thrusts that cancel, leave the defaults, including zero
        // MaximumThrust.
        if (Data.Nozzles.Count <= 0 || Float3Ex.IsNearlyZero(thrust))
        {
            return;
        }

        Data.MaximumThrust = thrust.Length();
        // Thrust-weighted mean position when all nozzles push the same way. Example: 100 N at x=1
        // and 100 N at x=3 give a sum of 400 over 200 N, which is x=2.
        Data.ThrustPosVehicleAsmb /= Data.MaximumThrust;
        Data.ThrustDirVehicleAsmb = thrust / Data.MaximumThrust;

        // Cache sub-Asmb2Gimbal rotation.
        var gimbal2Asmb = QuaternionEx.NormalizedOrIdentity(QuaternionEx.Concatenate(this.Gimbal.Gimbal2Asmb, this.Gimbal.Parent.Asmb2VehicleAsmb));
        var gimbal2Asmb32 = floatQuat.Pack(gimbal2Asmb);
        // Inverted after packing to float, so the vehicle-to-gimbal rotation matches the float
        // rotation used below.
        Data.VehicleAsmb2Gimbal = QuaternionEx.NormalizedOrIdentity(QuaternionEx.Inverse(gimbal2Asmb32));

        // The TVC allocation works about the pivot in the gimbal frame: the undeflected thrust
        // direction and the thrust point's offset from the pivot, turned into that frame.
        Data.Gimbal2VehicleAsmb = gimbal2Asmb32;
        Data.PivotPosVehicleAsmb = Float3Ex.Transform(float3.Pack(this.Gimbal.PositionAsmb), matrixVehicleAsmb2Parent);
        Data.InitialDirGimbal = Float3Ex.Transform(Data.ThrustDirVehicleAsmb, Data.VehicleAsmb2Gimbal);
        Data.ThrustOffsetGimbal = Float3Ex.Transform(Data.ThrustPosVehicleAsmb - Data.PivotPosVehicleAsmb, Data.VehicleAsmb2Gimbal);

        // The sine of each axis limit is the largest sideways share of a unit thrust on that axis.
        // X stays zero because it is the thrust axis. Example: 0.1 rad gives about 0.0998.
        var maxAngle = new float3(0,
            MathF.Sin(this.Gimbal.AxisY.MaxAngle),
            MathF.Sin(this.Gimbal.AxisZ.MaxAngle));

        Data.MaxSideComponentVehicleAsmb = Float3Ex.Transform(maxAngle, gimbal2Asmb32);
        // Only magnitudes are kept, as a per-axis bound in the vehicle frame.
        Data.MaxSideComponentVehicleAsmb.X = Math.Abs(Data.MaxSideComponentVehicleAsmb.X);
        Data.MaxSideComponentVehicleAsmb.Y = Math.Abs(Data.MaxSideComponentVehicleAsmb.Y);
        Data.MaxSideComponentVehicleAsmb.Z = Math.Abs(Data.MaxSideComponentVehicleAsmb.Z);
    }
}
