using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace DORDEREN;

public struct ExplosionContext
{
    /// <summary>
    /// The detonating vehicle.
    /// </summary>
    public Vehicle Vehicle;

    /// <summary>
    /// The defining part.
    /// </summary>
    public Part Part;

    public BubbleOrigin Anchor;

    /// <summary>
    /// The field suffixes give the units: joules, kilograms and pascals.
    /// </summary>
    public float IntensityJ;

    public float PropellantMassKg;

    /// <summary>
    /// The ambient back pressure at this point in space.
    /// </summary>
    public float AmbientPressurePa;

    public VehicleDestructionCause Cause;

    public string RoutedExplosionId;
}
