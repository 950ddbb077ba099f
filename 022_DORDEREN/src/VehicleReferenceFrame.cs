namespace DORDEREN;

/// <summary>
/// The frames attitude and the navball are measured in: ecliptic, east-north-up, local
/// vertical/local horizontal, velocity-local, the active burn and the docking target.
/// </summary>
public enum VehicleReferenceFrame
{
    EclBody,
    EnuBody,
    Lvlh,
    VlfBody,
    BurnBody,
    Dock
}
