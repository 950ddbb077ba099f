using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Standalone helpers for <see cref="float2"/>
/// </summary>
public static class Float2Ex
{
    private const float EPSILON = 1e-6f;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Orient2D(float2 inA, float2 inB, float2 inC)
    {
        // Compute 2D cross product (orientation test)
        var ab = inB - inA;
        var ac = inC - inA;
        return ab.X * ac.Y - ab.Y * ac.X;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool InScreenTriangle(this float2 inPoint, float2 inA, float2 inB, float2 inC)
    {
        // Compute orientation tests
        var o1 = Orient2D(inA, inB, inPoint);
        var o2 = Orient2D(inB, inC, inPoint);
        var o3 = Orient2D(inC, inA, inPoint);

        // Determine if the point is on the negative side of any edge
        var inFrontOfAny =
            (o1 < -EPSILON) ||
            (o2 < -EPSILON) ||
            (o3 < -EPSILON);

        // Determine if the point is on the positive side of any edge
        var inBackOfAny =
            (o1 > EPSILON) ||
            (o2 > EPSILON) ||
            (o3 > EPSILON);

        // Point is outside the triangle if it's in front of one edge and in back of another
        return !(inFrontOfAny && inBackOfAny);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool InScreenQuad(this float2 inPoint, float2 inA, float2 inB, float2 inC, float2 inD)
    {
        // (A, B, C) counter-clockwise winding
        // (A, C, D) counter-clockwise winding
        return InScreenTriangle(inPoint, inA, inB, inC) || InScreenTriangle(inPoint, inA, inC, inD);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool InScreenRect(this float2 inPoint, float2 inMin, float2 inMax)
    {
        // Bounds are inclusive; if inMin exceeds inMax on either axis, no point passes.
        return (inPoint.X >= inMin.X && inPoint.Y >= inMin.Y && inPoint.X <= inMax.X && inPoint.Y <= inMax.Y);
    }
}
