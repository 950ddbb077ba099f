/*
 * Describes point and spot lights in double precision and converts them into the float-based
 * LightShaderData the GPU reads. The two factory methods set the near plane to 1% of the range and
 * start every light with no shadow slot; the spot factory also orders and clamps its cone angles
 * and normalises the direction. CreateLightData packs positions to float, turns the cone angles
 * into cosines, and reports shadow flags only once a shadow slot has been assigned.
 */
using Ellatix.Numerics;
using DORDEREN.Rendering.Lighting.ShaderStructs;

namespace DORDEREN.Rendering.Lighting;

public struct Light
{
    public ELightType Type;
    public ELightFlags Flags;
    public float NearPlane;
    /// <summary>
    /// A ShadowIndex equal to this means no shadow slot is assigned, and CreateLightData then emits
    /// no shadow flags.
    /// </summary>
    public const uint INVALID_SHADOW_INDEX = uint.MaxValue;
    public uint ShadowIndex;
    public uint ShadowTileSize;

    // all types
    public double3 Position;
    public float Range;

    // Lighting
    public float3 Color;
    public float Intensity;

    // Spot only
    public double3 Direction;
    public float InnerAngle;
    public float OuterAngle;

    /// <summary>
    /// Keeps the outer angle just below pi/2 radians, so its cosine stays above zero.
    /// </summary>
    const float MAX_OUTER_ANGLE = 0.5f * float.Pi - 0.001f;
    const float MIN_OUTER_ANGLE = 0.00001f;

    public static Light CreatePointLight(double3 inPosition, float inRange, float3 inColor, float inIntensity = 1f, ELightFlags inFlags = ELightFlags.None)
    {
        // For example, a range of 20 gives a near plane of 0.2.
        return new Light
        {
            Type = ELightType.Point,
            Flags = inFlags,
            NearPlane = inRange * 0.01f,
            ShadowIndex = INVALID_SHADOW_INDEX,
            ShadowTileSize = 0,
            Position = inPosition,
            Range = inRange,
            Color = inColor,
            Intensity = inIntensity
        };
    }

    public static Light CreateSpotLight(double3 inPosition, double3 inDirection, float inRange, float inOuterAngle, float inInnerAngle, float3 inColor, float inIntensity = 1f, ELightFlags inFlags = ELightFlags.None)
    {
        // Swap so that inner is not greater than outer, then clamp outer to [MIN, MAX] and inner
        // to [0, outer]. For example, outer 0.3 and inner 0.5 become outer 0.5 and inner 0.3, and
        // an outer of 2.0 is cut to about 1.5698.
        if (inInnerAngle > inOuterAngle)
            (inOuterAngle, inInnerAngle) = (inInnerAngle, inOuterAngle);
        inOuterAngle = float.Clamp(inOuterAngle, MIN_OUTER_ANGLE, MAX_OUTER_ANGLE);
        inInnerAngle = float.Clamp(inInnerAngle, 0, inOuterAngle);

        return new Light
        {
            Type = ELightType.Spot,
            Flags = inFlags,
            NearPlane = inRange * 0.01f,
            ShadowIndex = INVALID_SHADOW_INDEX,
            ShadowTileSize = 0,
            Position = inPosition,
            Direction = Double3Ex.Normalized(inDirection),
            Range = inRange,
            Color = inColor,
            Intensity = inIntensity,
            OuterAngle = inOuterAngle,
            InnerAngle = inInnerAngle
        };
    }

    public LightShaderData CreateLightData(bool inHardShadowsOnly = false)
    {
        // A light that asks for shadows but has no assigned slot is sent as unshadowed.
        bool hasValidShadow = (Flags & ELightFlags.CastsShadows) != 0 && ShadowIndex != INVALID_SHADOW_INDEX;

        ELightFlags outputFlags = ELightFlags.None;
        if (hasValidShadow)
        {
            outputFlags = ELightFlags.CastsShadows;
            // Soft shadows survive only if shadows are valid and the caller has not forced hard
            // shadows.
            if (!inHardShadowsOnly && (Flags & ELightFlags.SoftShadows) != 0)
                outputFlags |= ELightFlags.SoftShadows;
        }

        // Spot angles are sent as cosines, so a wider cone gives a smaller value. Non-spot lights
        // get UnitZ and zero in these fields.
        return new LightShaderData
        {
            Position = float3.Pack(Position),
            Range = Range,
            Direction = Type == ELightType.Spot ? float3.Pack(Direction) : float3.UnitZ,
            OuterAngle = Type == ELightType.Spot ? float.Cos(OuterAngle) : 0,
            Color = Color,
            Intensity = Intensity,
            InnerAngle = Type == ELightType.Spot ? float.Cos(InnerAngle) : 0,
            Type = (byte)Type,
            Flags = (uint)outputFlags,
            ShadowIndex = ShadowIndex
        };
    }
}
