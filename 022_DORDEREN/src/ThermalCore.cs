/*
 * Turns a throttle setting into rocket-core conditions: the throttle is clamped, scaled into a
 * chamber pressure, looked up in the reaction table at the fixed core temperature, and the result
 * goes through CombustorConfig.ComputeConditions with the thermal efficiency.
 */
using System;
using System.Runtime.CompilerServices;

namespace DORDEREN;

/// <summary>
/// <see cref="PlumbedCore"/> whose conditions come from a <see cref="ThermalReactionTable"/> lookup
/// at a fixed core temperature.
/// </summary>
public class ThermalCore : PlumbedCore
{
    /// <summary>Thermal performance configuration, deserialized at part construction.</summary>
    public required ThermalCoreConfig Config;

    public ThermalCore(string templateId) : base(templateId)
    { }

    public override float MaxChamberPressure => Config.ChamberPressureMax;

    public override RocketCoreConditions ComputeConditions(float throttle) => Config.ComputeConditions(throttle);

    /// <summary>
    /// Design conditions use full throttle, so the table is read at ChamberPressureMax.
    /// </summary>
    public override RocketCoreConditions ComputeDesignConditions() => Config.ComputeConditions(1);
}

public struct ThermalCoreConfig
{
    public required ThermalReactionTable Lut;
    public required float ChamberPressureMax;
    public required float CoreTemperature;
    public required float ThermalEfficiency;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly RocketCoreConditions ComputeConditions(float throttle)
    {
        // Clamping keeps the pressure within 0..ChamberPressureMax; throttle 1.3 gives full
        // pressure.
        throttle = Math.Clamp(throttle, 0, 1);
        RocketCoreConditions conditions;
        var pressure = throttle * ChamberPressureMax;

        // A throttle of zero, or a non-positive ChamberPressureMax, yields zero conditions without
        // a table lookup.
        if (pressure <= 0)
        {
            conditions = RocketCoreConditions.Zero;
            return conditions;
        }
        else
        {
            // Only pressure follows the throttle; throttle 0.5 with a maximum of 10 reads the
            // table at pressure 5.
            Lut.Lookup(CoreTemperature, pressure, out var properties, out var gasConditions);
            conditions = CombustorConfig.ComputeConditions(properties, gasConditions, ThermalEfficiency);
        }

        return conditions;
    }
}
