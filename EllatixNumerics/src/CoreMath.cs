namespace Ellatix.Numerics;

/// <summary>
/// Angle constants in double precision.
/// </summary>
public static class CoreMath
{
    public const double Pi = Math.PI;

    /// <summary>Multiply degrees by this to get radians.</summary>
    public const double Deg2Rad = Math.PI / 180.0;
}
