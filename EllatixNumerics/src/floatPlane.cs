namespace Ellatix.Numerics;

/// <summary>
/// The plane of points p with Dot(Normal, p) + D = 0 (16 bytes: normal x, y, z, then D).
/// </summary>
public struct floatPlane
{
    public float3 Normal;
    public float D;

    public floatPlane(float3 normal, float d)
    {
        Normal = normal;
        D = d;
    }

    public floatPlane(float a, float b, float c, float d) : this(new float3(a, b, c), d)
    {
    }

    /// <summary>The plane through three points; its normal follows the right hand from a to b to c.</summary>
    public static floatPlane CreateFromVertices(float3 a, float3 b, float3 c)
    {
        var normal = float3.Normalize(float3.Cross(b - a, c - a));
        return new floatPlane(normal, -float3.Dot(normal, a));
    }

    /// <summary>Scales so the normal has unit length; the result of <see cref="DotCoordinate"/> is then a distance.</summary>
    public static floatPlane Normalize(floatPlane plane)
    {
        var inverseLength = 1f / plane.Normal.Length();
        return new floatPlane(plane.Normal * inverseLength, plane.D * inverseLength);
    }

    /// <summary>Dot(Normal, point) + D: positive on the side the normal points to.</summary>
    public static float DotCoordinate(floatPlane plane, float3 point) => float3.Dot(plane.Normal, point) + plane.D;
}
