namespace Ellatix.Maths;

using System;
using Ellatix.Numerics;

public static class RandomExtensions
{
    /// <summary>
    /// Generates a single-precision floating-point number in the range [0, maxValue).
    /// </summary>
    public static float NextSingle(this Random random, float maxValue)
    {
        // Zero is allowed and always yields 0. A NaN maxValue passes this check, because
        // comparisons with NaN are false, and the result is NaN.
        if (maxValue < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(maxValue), "maxValue must be greater than or equal to 0");
        }

        return random.NextSingle() * maxValue;
    }

    /// <summary>
    /// Generates a double-precision floating-point number in the range [0, maxValue).
    /// </summary>
    public static double NextDouble(this Random random, double maxValue)
    {
        // Zero is allowed and always yields 0.
        if (maxValue < 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(maxValue), "maxValue must be greater than or equal to 0");
        }

        return random.NextDouble() * maxValue;
    }

    /// <summary>
    /// Generates a single-precision floating-point number in the range [minValue, maxValue).
    /// </summary>
    public static float NextSingle(this Random random, float minValue, float maxValue)
    {
        // Equal bounds are allowed, and the result is then always minValue. The draw is scaled by
        // the width and then shifted. For example, with bounds 2 to 5 and u = 0.5, the result is
        // 0.5 * 3 + 2 = 3.5.
        if (minValue > maxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(minValue), "minValue must be less than or equal to maxValue");
        }

        // The subtraction can overflow to infinity when the bounds are near opposite ends of the
        // float range.
        return random.NextSingle() * (maxValue - minValue) + minValue;
    }

    /// <summary>
    /// Generates a double-precision floating-point number in the range [minValue, maxValue).
    /// </summary>
    public static double NextDouble(this Random random, double minValue, double maxValue)
    {
        // Equal bounds are allowed and always return minValue.
        if (minValue > maxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(minValue), "minValue must be less than or equal to maxValue");
        }

        return random.NextDouble() * (maxValue - minValue) + minValue;
    }

    // Point in XY geometry methods (Square, Rectangle)

    /// <summary>
    /// Returns a random 2D point within a square of the specified size.
    /// The square is defined with its bottom-left corner at the origin (0,0).<br/>
    /// Corners are at (0,0), (0,size), (size,0), and (size,size).
    /// </summary>
    /// <param name="xySize">The length of the square's side.</param>
    public static float2 NextSinglePointInSquare(this Random random, float xySize = 1.0f)
    {
        // Validation happens per axis inside the rectangle call, so a negative side throws there.
        return random.NextSinglePointInRectangle(xySize, xySize);
    }

    /// <inheritdoc cref="NextSinglePointInSquare"/>
    public static double2 NextDoublePointInSquare(this Random random, double xySize = 1.0)
    {
        return random.NextDoublePointInRectangle(xySize, xySize);
    }

    /// <summary>
    /// Returns a random 2D point within a rectangle of the specified dimensions.
    /// The rectangle is defined with its bottom-left corner at the origin (0,0).<br/>
    /// Corners are at (0,0), (0,ySize), (xSize,0), and (xSize,ySize).
    /// </summary>
    /// <param name="xSize">The x-axis length of the rectangle.</param>
    /// <param name="ySize">The y-axis length of the rectangle.</param>
    public static float2 NextSinglePointInRectangle(this Random random, float xSize, float ySize)
    {
        // Each axis is drawn on its own, so a negative size throws from NextSingle with the
        // parameter name maxValue, not xSize or ySize.
        return new float2(
            x: random.NextSingle(xSize),
            y: random.NextSingle(ySize)
        );
    }

    /// <inheritdoc cref="NextSinglePointInRectangle"/>
    public static double2 NextDoublePointInRectangle(this Random random, double xSize, double ySize)
    {
        return new double2(
            x: random.NextDouble(xSize),
            y: random.NextDouble(ySize)
        );
    }

    // Point in XYZ geometry methods (Box)

    /// <summary>
    /// Returns a random 3D point within a box of the specified size.
    /// The box is defined with its bottom-left-front corner at the origin (0,0,0).<br/>
    /// Corners range from (0,0,0) to (size,size,size).
    /// </summary>
    /// <param name="xyzSize">The length of the cube's side in all three dimensions.</param>
    public static float3 NextSinglePointInBox(this Random random, float xyzSize = 1.0f)
    {
        // A cube is the box overload with three equal sides.
        return random.NextSinglePointInBox(xyzSize, xyzSize, xyzSize);
    }

    /// <inheritdoc cref="NextSinglePointInBox"/>
    public static double3 NextDoublePointInBox(this Random random, double xyzSize = 1.0)
    {
        return random.NextDoublePointInBox(xyzSize, xyzSize, xyzSize);
    }

    /// <summary>
    /// Returns a random 3D point within a box of the specified dimensions.
    /// The box is defined with its bottom-left-front corner at the origin (0,0,0).<br/>
    /// Corners range from (0,0,0) to (xSize,ySize,zSize).
    /// </summary>
    /// <param name="xSize">The length along the X-axis.</param>
    /// <param name="ySize">The length along the Y-axis.</param>
    /// <param name="zSize">The length along the Z-axis.</param>
    public static float3 NextSinglePointInBox(this Random random, float xSize, float ySize, float zSize)
    {
        // The axes are drawn independently. A zero size pins that coordinate to 0, flattening the
        // box into a rectangle.
        return new float3(
            x: random.NextSingle(xSize),
            y: random.NextSingle(ySize),
            z: random.NextSingle(zSize)
        );
    }

    /// <inheritdoc cref="NextSinglePointInBox"/>
    public static double3 NextDoublePointInBox(this Random random, double xSize, double ySize, double zSize)
    {
        return new double3(
            x: random.NextDouble(xSize),
            y: random.NextDouble(ySize),
            z: random.NextDouble(zSize)
        );
    }

    // Point in circle geometry methods (circle)

    /// <summary>
    /// Returns a random 2D point uniformly distributed inside a circle of the specified radius.
    /// The circle is centered at the origin (0,0).<br/>
    /// Points are equally distributed in area (no clustering at the center or edges).
    /// </summary>
    public static float2 NextSinglePointInCircle(this Random random, float radius = 1.0f)
    {
        // A zero radius passes the check and always returns the origin.
        if (radius < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(radius), "radius must be greater than or equal to 0");
        }

        // Square root of the uniform draw keeps points even by area, since the area inside radius
        // r grows with r². For example, u = 0.25 gives r = 0.5 * radius, and that inner disc holds
        // a quarter of the area. Using u directly would crowd points toward the centre.
        var r = MathF.Sqrt(random.NextSingle()) * radius;
        return r * random.NextSingleUnit2();
    }

    /// <inheritdoc cref="NextSinglePointInCircle"/>
    public static double2 NextDoublePointInCircle(this Random random, double radius = 1.0)
    {
        if (radius < 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(radius), "radius must be greater than or equal to 0");
        }

        // Same area rule as the float version: the root of the draw keeps the density even.
        var r = Math.Sqrt(random.NextDouble()) * radius;
        return r * random.NextDoubleUnit2();
    }

    // Point in sphere geometry methods

    /// <summary>
    /// Returns a random 3D point uniformly distributed inside a sphere of the specified radius.
    /// The sphere is centered at the origin (0,0,0).<br/>
    /// Points are equally distributed in volume (no clustering at the center or surface).
    /// </summary>
    public static float3 NextSinglePointInSphere(this Random random, float radius = 1.0f)
    {
        if (radius < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(radius), "radius must be greater than or equal to 0");
        }

        // Cube root, not sqrt, because the volume inside radius r grows with r³; u = 0.125 gives r
        // = 0.5 * radius, holding one eighth of the volume.
        var r = MathF.Cbrt(random.NextSingle()) * radius;
        return r * random.NextSingleUnit3();
    }

    /// <inheritdoc cref="NextSinglePointInSphere"/>
    public static double3 NextDoublePointInSphere(this Random random, double radius = 1.0)
    {
        if (radius < 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(radius), "radius must be greater than or equal to 0");
        }

        // Same volume rule as the float version: the cube root of the draw keeps the density even.
        var r = Math.Cbrt(random.NextDouble()) * radius;
        return r * random.NextDoubleUnit3();
    }

    /// <summary>
    /// Returns a random 2D point on the unit circle (unit vector).
    /// </summary>
    public static float2 NextSingleUnit2(this Random random)
    {
        // A single angle in [0, τ) gives a direction. Cos and sin of one angle always form a
        // unit-length vector, within rounding.
        var angle = random.NextSingle(MathF.Tau);
        return new float2(MathF.Cos(angle), MathF.Sin(angle));
    }

    /// <inheritdoc cref="NextSingleUnit2"/>
    public static double2 NextDoubleUnit2(this Random random)
    {
        var angle = random.NextDouble(MathF.Tau);
        return new double2(Math.Cos(angle), Math.Sin(angle));
    }

    /// <summary>
    /// Returns a random 3D point on the unit sphere (unit vector).
    /// </summary>
    public static float3 NextSingleUnit3(this Random random)
    {
        // The azimuth only spans [0, τ); 2D and 3D directions share this convention.
        var theta = random.NextSingle(MathF.Tau);
        // Taking acos of a uniform cosine in [-1, 1) spreads directions evenly over the sphere. A
        // uniform phi would bunch them at the poles.
        var phi = MathF.Acos(random.NextSingle(-1f, 1f));
        return new float3(
            x: MathF.Sin(phi) * MathF.Cos(theta),
            y: MathF.Sin(phi) * MathF.Sin(theta),
            z: MathF.Cos(phi)
        );
    }

    /// <inheritdoc cref="NextSingleUnit3"/>
    public static double3 NextDoubleUnit3(this Random random)
    {
        var theta = random.NextDouble(Math.Tau);
        // Same mapping as the single-precision version: the cosine of phi is uniform, not phi
        // itself.
        var phi = Math.Acos(random.NextDouble(-1d, 1d));
        return new double3(
            x: Math.Sin(phi) * Math.Cos(theta),
            y: Math.Sin(phi) * Math.Sin(theta),
            z: Math.Cos(phi)
        );
    }
}
