using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace DORDEREN;

/// <summary>
/// A parachute that has taken its load.
/// </summary>
public struct ActiveChute
{
    /// <summary>
    /// These are required members, so every initialiser must set all five fields or the build
    /// fails.
    /// </summary>
    public required float3 AttachBody;

    public required float3 CanopyDirBody;

    public required float CdA;

    public required float QLocalScale;

    public required float AngularDampingNms;
}
