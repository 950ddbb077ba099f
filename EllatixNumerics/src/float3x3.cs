namespace Ellatix.Numerics;

/// <summary>
/// A 3x3 matrix of floats stored row by row (rows X, Y, Z; 36 bytes), for row vectors as
/// <see cref="float4x4"/>.
/// </summary>
public struct float3x3
{
    public float3 X;
    public float3 Y;
    public float3 Z;

    public float3x3(float3 x, float3 y, float3 z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}
