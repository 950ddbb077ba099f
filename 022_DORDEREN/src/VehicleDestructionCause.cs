namespace DORDEREN;

/// <summary>
/// Why a vehicle was destroyed. Each wreckage alert in <see cref="FixedAlert"/> pairs with one cause.
/// </summary>
public enum VehicleDestructionCause
{
    GroundImpact,
    OceanImpact,
    Collision,
    ExcessiveGForce,
    AerodynamicForces,
    HydrodynamicForces,
    Overpressure,
    Overheat
}
