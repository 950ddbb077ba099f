/*
 * Converts System.Numerics quaternions to floatQuat component by component and reports a
 * floatQuat's rotation angle as twice the arc cosine of W.
 */
namespace DORDEREN;

using Ellatix.Numerics;
using System.Runtime.CompilerServices;

public static class FloatQuatEx
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static floatQuat FromBepu(this System.Numerics.Quaternion val) => new floatQuat(val.X, val.Y, val.Z, val.W);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float GetAngle(this floatQuat q) => (float)(2 * MathEx.SafeAcos(q.W));
}
