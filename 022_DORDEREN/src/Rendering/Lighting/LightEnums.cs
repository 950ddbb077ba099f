/*
 * Light flags are combinable bits (CastsShadows is 1, SoftShadows is 2). The light type is
 * byte-backed, and further enums list spawn patterns, color modes and spot directions.
 */
namespace DORDEREN.Rendering.Lighting;

[Flags]
public enum ELightFlags : uint
{
    None = 0,
    CastsShadows = 1 << 0,
    SoftShadows = 1 << 1,
}

public enum ELightType : byte
{
    Point,
    Spot,
}

public enum ESpawnPattern
{
    Sphere,
    Hemisphere,
    Ring,
    Grid,
}

public enum EColorMode
{
    Random,
    Uniform,
    Rainbow,
    Temperature,
}

public enum ESpotDirection
{
    Inward,
    Outward,
    Custom,
}
