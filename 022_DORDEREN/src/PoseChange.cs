using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Transforms points and directions between two coordinate frames.
/// </summary>
public readonly struct PoseChange
{
    /// <summary>
    /// Start position in this frame.
    /// </summary>
    public readonly double3 PosStart;

    /// <summary>
    /// Ending position in this frame.
    /// </summary>
    public readonly double3 PosEnd;

    /// <summary>
    /// Rotation from start to end frame.
    /// </summary>
    public readonly doubleQuat Start2End;

    /// <summary>
    /// Constructs a transform between two coordinate frames.
    /// </summary>
    /// <param name="fromRef">Start position in this frame.</param>
    /// <param name="toRef">Ending position in this frame.</param>
    /// <param name="rotation">Rotation of frame B relatively to frame A.</param>
    public PoseChange(double3 fromRef, double3 toRef, doubleQuat rotation)
    {
        // Apply subtracts PosStart before rotating and adds PosEnd afterwards, so PosStart always
        // lands on PosEnd. With identity rotation, PosStart (1,0,0), PosEnd (0,0,5) and point
        // (3,0,0), the result is (2,0,5).
        PosStart = fromRef;
        PosEnd = toRef;
        // ApplyDirection uses only this rotation, so directions ignore both positions.
        Start2End = rotation;
    }

    /// <summary>
    /// Identity transform - moves nothing.
    /// </summary>
    public static PoseChange Identity => new(double3.Zero, double3.Zero, doubleQuat.Identity);

    /// <summary>
    /// Transforms a point from the start frame to the end frame.
    /// </summary>
    /// <param name="point">Point in start frame.</param>
    /// <returns>Point in end frame.</returns>
    public double3 Apply(double3 point) => PosEnd + (point - PosStart).Transform(Start2End);

    /// <summary>
    /// Rotates a direction from the start frame to the end frame.
    /// Does not translate - only rotates.
    /// </summary>
    /// <param name="direction">Direction in start frame.</param>
    /// <returns>Direction in end frame.</returns>
    public double3 ApplyDirection(double3 direction) => direction.Transform(Start2End);
}
