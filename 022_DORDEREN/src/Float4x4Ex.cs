using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;


public static class Float4x4Ex
{
    /// <summary> Truncates a float4x4 to float3x3 by taking the upper left 3x3 part of the matrix. </summary>
    [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float3x3 TruncateToFloat3x3(this in float4x4 self)
    {
        // This keeps only the upper-left 3x3 and drops translation and the fourth row. ToFloat4x4
        // followed by this returns the original matrix.
        return new float3x3(
            new float3(self.X.X, self.X.Y, self.X.Z),
            new float3(self.Y.X, self.Y.Y, self.Y.Z),
            new float3(self.Z.X, self.Z.Y, self.Z.Z));
    }
}
