using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A rocket engine gimbal's state.
/// </summary>
public struct GimbalState
{
    /// <summary>
    /// The rest pose: identity rotation and zero angles, matching zero commands.
    /// </summary>
    public static readonly GimbalState Default = new()
    {
        Gimbal2Asmb = doubleQuat.Identity,
        AngleY = 0,
        AngleZ = 0
    };

    /// <summary> Angle about the Y axis. </summary>
    public required float AngleY;

    /// <summary> Angle about the Z axis. </summary>
    public required float AngleZ;

    /// <summary> Total rotation of the gimbal from both axis angles. </summary>
    public required doubleQuat Gimbal2Asmb;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool NeedsUpdate(float2 commandAngles)
    {
        // Exact float comparison, so any difference from the command counts as needing an update.
        return AngleY != commandAngles.X || AngleZ != commandAngles.Y;
    }
}
