namespace DORDEREN;

/// <summary>
/// Main-engine actions a gauge button or key sends to <see cref="Vehicle"/>.
/// </summary>
public enum VehicleEngine
{
    MainIgnite,
    MainShutdown
}
