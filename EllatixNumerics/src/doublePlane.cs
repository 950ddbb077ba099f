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

    /// <summary>Dot(Normal, point) + D: positive on the side the normal points to.</summary>
    public static double DotCoordinate(doublePlane plane, double3 point) => double3.Dot(plane.Normal, point) + plane.D;
}
