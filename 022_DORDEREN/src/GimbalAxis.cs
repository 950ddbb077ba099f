using System;
using System.Runtime.CompilerServices;

namespace DORDEREN;

/// <summary>
/// Controller for an axis of a gimbal.
/// </summary>
public struct GimbalAxis
{
    /// <summary> Maximum gimbal angle. </summary>
    public required float MaxAngle;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly void UpdateState(ref float angle, float angleCommand)
    {
        // MaxAngle must be non-negative. A negative value makes Math.Clamp throw, because the
        // minimum would exceed the maximum.
        angle = Math.Clamp(angleCommand, -MaxAngle, MaxAngle);
    }
}
