/*
 * Widens a System.Numerics quaternion's four float components into a double-precision doubleQuat.
 */
namespace DORDEREN;

using Ellatix.Numerics;
using System.Runtime.CompilerServices;

public static class DoubleQuatEx
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat FromBepu(System.Numerics.Quaternion val) => new doubleQuat(val.X, val.Y, val.Z, val.W);
}
