namespace Ellatix.Numerics;

/// <summary>
/// The plane of points p with Dot(Normal, p) + D = 0 (32 bytes: normal x, y, z, then D).
/// </summary>
public struct doublePlane
{
    public double3 Normal;
    public double D;

    public doublePlane(double3 normal, double d)
    {
        Normal = normal;
        D = d;
    }

    public doublePlane(double a, double b, double c, double d) : this(new double3(a, b, c), d)
    {
    }

    /// <summary>The plane through three points; its normal follows the right hand from a to b to c.</summary>
    public static doublePlane CreateFromVertices(double3 a, double3 b, double3 c)
    {
        var normal = double3.Normalize(double3.Cross(b - a, c - a));
        return new doublePlane(normal, -double3.Dot(normal, a));
    }

    /// <summary>Scales so the normal has unit length; the result of <see cref="DotCoordinate"/> is then a distance.</summary>
    public static doublePlane Normalize(doublePlane plane)
    {
        var inverseLength = 1.0 / plane.Normal.Length();
        return new doublePlane(plane.Normal * inverseLength, plane.D * inverseLength);
    }

    /// <summary>Dot(Normal, point) + D: positive on the side the normal points to.</summary>
    public static double DotCoordinate(doublePlane plane, double3 point) => double3.Dot(plane.Normal, point) + plane.D;
}
