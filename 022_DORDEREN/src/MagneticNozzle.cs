using System;

namespace DORDEREN;

/// <summary>
/// A nozzle for the antimatter ramjet. It has no throat: rather than expanding a hot
/// high-pressure gas, it ignores its inlet gas and just reports the drive the ram supply
/// can sustain — mass flow, and the thrust with its limiting exhaust velocity.
/// </summary>
public sealed class MagneticNozzle : RocketNozzle
{
    private float _fxExitRadius;

    public MagneticNozzle(string templateId, float fxExitRadius) : base(templateId)
    {
        _fxExitRadius = fxExitRadius;
    }

    public override void SetScale(in ScaleFactors scale)
    {
        // No geometry of its own: the nozzle is a virtual face sized by the template.
    }

    public override float FxExitRadius => _fxExitRadius;

    public override float ThroatArea => 0f;

    /// <summary>No expansion occurs, so the flow is by definition at Mach 1 "at the throat".</summary>
    public override float ComputeDesignMach(GasProperties gas) => 1f;

    public override NozzleConditions ComputeConditions(GasProperties gas, GasConditions upstreamConditions)
    {
        // The upstream state is passed through untouched.
        return new NozzleConditions { Gas = gas, Inlet = upstreamConditions, Stagnation = upstreamConditions };
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public override NozzlePerformance ComputePerformance(in NozzleConditions nozzleConditions, float ambientPressure)
    {
        var core = Rocket?.Core as AntimatterRamCore;
        if (core is null || !(nozzleConditions.Inlet.Pressure > 0f)) return NozzlePerformance.Zero;

        // The core's throttle is its chamber pressure fraction. Solve the drive from it.
        var drive = core.ComputeDrive(nozzleConditions.Inlet.Pressure / core.MaxChamberPressure);
        if (!(drive.CarriedMassFlowRate > 0.0)) return NozzlePerformance.Zero;

        // The drive is computed per core: split the mass flow across the rocket's nozzles.
        var divisor = Math.Max(Rocket.Nozzles.Length, 1);
        return new NozzlePerformance
        {
            MassFlowRate = (float)(drive.CarriedMassFlowRate / divisor),
            Exhaust = _coldExhaust,
            ExhaustArea = 0f,
            ActualExhaustVelocity = (float)(drive.Thrust / drive.CarriedMassFlowRate),
            AmbientPressure = ambientPressure,
            FlowSeparationSeverity = 0f,
        };
    }

    // The accelerated propellant stream leaves with no pressure; nothing is left to expand.
    private static readonly GasConditions _coldExhaust = new GasConditions { Pressure = 0f, Temperature = 1f };
}
