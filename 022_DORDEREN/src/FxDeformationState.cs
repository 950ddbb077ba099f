using System.Runtime.CompilerServices;
using Ellatix.Numerics;
using DORDEREN.Deformation;

namespace DORDEREN;

/// <summary>
/// Per-part dent state handed to the shader: the live dent count, the field scale and room for
/// <see cref="FxDeformation.MaxDentsCeiling"/> dents of eight floats each
/// (centre, radius, direction, depth).
/// </summary>
public struct FxDeformationState
{
    public int Count;
    public float Scale;
    /// <summary>
    /// Ten dents of eight floats: MaxDentsCeiling times the per-dent stride used by Get and Set.
    /// </summary>
    public unsafe fixed float Data[80];

    public static FxDeformationState Empty => new() { Count = 0, Scale = 1f };

    /// <summary>
    /// No bounds check: i must be below MaxDentsCeiling or the pointer reads past Data.
    /// </summary>
    public unsafe Dent Get(int i)
    {
        fixed (float* p = Data)
        {
            float* d = p + i * 8;
            return new Dent
            {
                Center    = new float3(d[0], d[1], d[2]),
                Radius    = d[3],
                Direction = new float3(d[4], d[5], d[6]),
                Depth     = d[7],
            };
        }
    }

    /// <summary>
    /// Same layout as Get and the same rule that i must be below MaxDentsCeiling; changing the slot
    /// order must match the shader.
    /// </summary>
    public unsafe void Set(int i, in Dent d)
    {
        fixed (float* p = Data)
        {
            float* pd = p + i * 8;
            pd[0] = d.Center.X;    pd[1] = d.Center.Y;    pd[2] = d.Center.Z;
            pd[3] = d.Radius;
            pd[4] = d.Direction.X; pd[5] = d.Direction.Y; pd[6] = d.Direction.Z;
            pd[7] = d.Depth;
        }
    }

}
