/*
 * Holds a transform as separate translation, rotation quaternion and scale. It converts to and
 * from a 4x4 matrix and blends two transforms. The parameterless constructor gives the identity
 * transform, which FromMatrix builds on before all three parts are overwritten.
 */
using System.Numerics;
using Ellatix.Numerics;

namespace RenderCore;

public struct TransformTRS
{
    public float3 Translation;
    public floatQuat Rotation;
    public float3 Scale;

    public TransformTRS()
    {
        Translation = float3.Zero;
        Rotation = floatQuat.Identity;
        Scale = float3.One;
    }

    public float4x4 CreateMatrix()
    {
        var result = float4x4.CreateFromQuaternion(Rotation);
        // Scales each axis row of the rotation matrix by its own factor. The translation is set
        // afterwards, so it is not scaled.
        result.X *= Scale.X;
        result.Y *= Scale.Y;
        result.Z *= Scale.Z;
        result.Translation = Translation;
        return result;
    }

    public static TransformTRS FromMatrix(float4x4 m)
    {
        var trs = new TransformTRS();
        float4x4.Decompose(m, out trs.Scale, out trs.Rotation, out trs.Translation);
        return trs;
    }

    public static TransformTRS Lerp(TransformTRS a, TransformTRS b, float t)
    {
        // Translation and scale are blended linearly and rotation spherically, so t = 0 gives a
        // and t = 1 gives b.
        return new TransformTRS()
        {
            Translation = float3.Lerp(a.Translation, b.Translation, t),
            Rotation = floatQuat.Slerp(a.Rotation, b.Rotation, t),
            Scale = float3.Lerp(a.Scale, b.Scale, t),
        };
    }
}
