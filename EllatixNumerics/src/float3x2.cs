namespace Ellatix.Numerics;

/// <summary>
/// A 2D affine matrix of floats stored row by row (rows X, Y and the translation Z; 24 bytes),
/// for row vectors: see <see cref="float2.Transform(float2, in float3x2)"/>.
/// </summary>
public struct float3x2
{
    public float2 X;
    public float2 Y;
    public float2 Z;
}
