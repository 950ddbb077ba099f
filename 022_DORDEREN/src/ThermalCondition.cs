namespace DORDEREN;

/// <summary>
/// One temperature sample of a phase's thermal properties, built by
/// <see cref="ThermalConditionTemplate.Create"/>.
/// </summary>
public struct ThermalCondition
{
    public required float Temperature;
    public required float HeatCapacityPerKgK;
    public required float ThermalConductivityPerMK;
    public required float Gamma;
}
