using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Static math helpers for the ladder-attach subsystem. Pure functions — no state, no allocation.
/// </summary>
public static class LadderMath
{
    /// <summary>
    /// Threshold below which a rail position is treated as sitting on a node when picking the segment
    /// for backward motion.
    /// </summary>
    public const float RAIL_END_EPSILON = 1e-3f;

    /// <summary>
    /// Absolute threshold (m) below which a ladder segment is treated as degenerate.
    /// </summary>
    private const float SEGMENT_LENGTH_EPSILON = 1e-4f;

    /// <summary>
    /// Advances the kitten's ladder rail position. Speed along the active segment is held constant
    /// (<c>climbSpeed</c> m/s) regardless of the segment's length.
    /// </summary>
    /// <param name="nodes">Ordered ladder rail. Indexed 0..<c>nodes.Length - 1</c>; topology is an open path.</param>
    /// <param name="railT">Current rail position. Integer values land exactly on a node; in-between on the segment.</param>
    /// <param name="climbInput">Forward/backward intent in [-1, 1]; magnitude scales speed, sign picks direction.</param>
    /// <param name="climbSpeed">Cruise speed in m/s. Identical for every segment.</param>
    /// <param name="dt">Frame delta time.</param>
    /// <returns>New <c>railT</c>, clamped to <c>[0, nodes.Length - 1]</c>.</returns>
    public static float AdvanceRailT(ReadOnlySpan<LadderNode> nodes, float railT, float climbInput, float climbSpeed, float dt)
    {
        // With fewer than two nodes or no input only a clamp is applied. An empty rail clamps to 0
        // through the Max.
        if (nodes.Length < 2 || climbInput == 0f)
        {
            return float.Clamp(railT, 0, float.Max(0, nodes.Length - 1));
        }

        var activeSegment = SegmentIndexFor(nodes, railT, climbInput);
        // Length is measured from the segment being driven, not from the segment under railT. This
        // matters when moving backward from a node.
        var segmentLength = (nodes[activeSegment + 1].PositionHostBody - nodes[activeSegment].PositionHostBody).Length();
        if (segmentLength < SEGMENT_LENGTH_EPSILON)
        {
            segmentLength = SEGMENT_LENGTH_EPSILON; // guard against zero-length segments from degenerate authoring
        }

        // Dividing by the length turns metres into rail units. Example: input 1, speed 0.5 m/s and
        // dt 0.02 s on a 2 m segment advance railT by 0.005.
        var advanced = railT + climbInput * climbSpeed * dt / segmentLength;
        return float.Clamp(advanced, 0, nodes.Length - 1);
    }

    /// <summary>
    /// Picks the segment that <paramref name="climbInput"/> should drive when the kitten is at <paramref name="railT"/>.
    /// When moving backward from a position on a node, the previous segment is chosen.
    /// </summary>
    private static int SegmentIndexFor(ReadOnlySpan<LadderNode> nodes, float railT, float climbInput)
    {
        // Example: railT 2.0 or 2.0005 moving backward drives segment 1; moving forward they drive
        // segment 2.
        var segment = (int)float.Floor(railT);
        if (climbInput < 0f && railT - segment < RAIL_END_EPSILON)
        {
            segment--;
        }

        // Keeps segment + 1 a valid node. At the last node moving forward, the floor is clamped
        // back to the final segment.
        return int.Clamp(segment, 0, nodes.Length - 2);
    }

    /// <summary>
    /// Arbitrary unit vector perpendicular to <paramref name="normal"/>, used as a tangent fallback
    /// when the rail is degenerate (single node, or tangent collinear with normal).
    /// </summary>
    private static float3 FallbackTangent(float3 normal)
    {
        // The helper axis is switched when the normal is nearly along Y, so the cross product does
        // not vanish. A zero normal still yields zero.
        var helper = float.Abs(normal.Y) > 0.99f ? new float3(1f, 0f, 0f) : new float3(0f, 1f, 0f);
        return float3.Cross(normal, helper).NormalizeOrZero();
    }

    /// <summary>
    /// Computes the kitten's anchor pose at a fractional rail position: the anchor point, offset from the
    /// rail surface along the interpolated normal by <paramref name="standoff"/>, and the kitten's orientation
    /// in the host body basis built from the rail normal and tangent.
    /// </summary>
    /// <param name="nodes">Ordered ladder rail (must have at least one node).</param>
    /// <param name="railT">Fractional rail position in [0, nodes.Length - 1].</param>
    /// <param name="standoff">Distance of the anchor from the rail surface along the surface normal.</param>
    public static void ComputeAnchorPose(
        ReadOnlySpan<LadderNode> nodes,
        float railT,
        float standoff,
        out float3 anchorPositionHostBody,
        out floatQuat kitten2HostBody)
    {
        // An empty rail gives the origin and the identity rotation.
        if (nodes.Length == 0)
        {
            anchorPositionHostBody = float3.Zero;
            kitten2HostBody = floatQuat.Identity;
            return;
        }

        var lastIndex = nodes.Length - 1;
        railT = float.Clamp(railT, 0f, lastIndex);

        // With one node both indices are 0 and lerpT is 0. At the last node the index is last - 1
        // with lerpT 1, so lerpT stays in [0, 1].
        var managerIndex = int.Clamp((int)float.Floor(railT), 0, int.Max(0, nodes.Length - 2));
        var nodeIndex = int.Min(managerIndex + 1, lastIndex);
        var lerpT = railT - managerIndex;

        // Surface point on the rail: linear blend of the two anchor nodes.
        var surfacePoint = float3.Lerp(nodes[managerIndex].PositionHostBody, nodes[nodeIndex].PositionHostBody, lerpT);

        // Outward normal at rail position: blend and renormalize. Falls back to the first node's normal if
        // the blend is zero.
        var normal = float3.Lerp(nodes[managerIndex].NormalHostBody, nodes[nodeIndex].NormalHostBody, lerpT).NormalizeOrZero();
        if (normal.IsExactlyZero())
        {
            normal = nodes[managerIndex].NormalHostBody;
        }

        // Rail tangent: direction across the rail segment, projected onto the surface plane so the
        // body axes are perpendicular by construction.
        var tangent = nodes.Length >= 2
            ? (nodes[nodeIndex].PositionHostBody - nodes[managerIndex].PositionHostBody).NormalizeOrZero()
            : float3.Zero;
        if (tangent.IsExactlyZero())
        {
            tangent = FallbackTangent(normal);
        }

        // Removes the normal component from the tangent. A tangent parallel to the normal
        // collapses to zero and takes the fallback.
        tangent = (tangent - (normal * float3.Dot(tangent, normal))).NormalizeOrZero();
        if (tangent.IsExactlyZero())
        {
            tangent = FallbackTangent(normal);
        }

        // Anchor stands off the surface along the surface normal.
        anchorPositionHostBody = surfacePoint + (normal * standoff);

        // Rotation matrix rows: -normal, cross(-tangent, -normal), -tangent.
        var ladderOutward = -normal;
        var ladderTangent = -tangent;
        // With X = -normal and Z = -tangent, Y = tangent × normal gives X × Y = Z, so the rows
        // form a right-handed rotation.
        var ladderBodyY = float3.Cross(ladderTangent, ladderOutward);
        kitten2HostBody = floatQuat.CreateFromRotationMatrix(
            new float4x4(
                ladderOutward.X, ladderOutward.Y, ladderOutward.Z, 0f,
                ladderBodyY.X, ladderBodyY.Y, ladderBodyY.Z, 0f,
                ladderTangent.X, ladderTangent.Y, ladderTangent.Z, 0f,
                0f, 0f, 0f, 1f));
    }

    /// <summary>
    /// Returns the index of the position closest to <paramref name="targetPosition"/>, or -1 if
    /// <paramref name="positions"/> is empty.
    /// </summary>
    public static int NearestPositionIndex(ReadOnlySpan<double3> positions, double3 targetPosition)
    {
        // An empty span returns -1. On ties the earlier index is kept, because equal distances are
        // skipped.
        var bestIndex = -1;
        var bestDistanceSquared = double.MaxValue;
        for (var i = 0; i < positions.Length; i++)
        {
            var d = (positions[i] - targetPosition).LengthSquared();
            if (d >= bestDistanceSquared)
            {
                continue;
            }

            bestDistanceSquared = d;
            bestIndex = i;
        }

        return bestIndex;
    }

    /// <summary>
    /// Score one rail candidate relative to the kitten, with facing tempering applied. Lower is better.
    ///
    /// The distance is multiplied by `1 + bias * (1 - cos(angle))`, where angle is the kitten-to-node offset's
    /// angular distance from the kitten's forward axis. So:
    /// - Node ahead (angle ~0): multiplier ~`1`.
    /// - Node perpendicular (angle ~90): multiplier ~`1 + bias`.
    /// - Node behind (angle ~180): multiplier ~`1 + 2*bias`.
    ///
    /// Falls through to straight distance when bias is zero or the offset is zero-length.
    /// </summary>
    /// <param name="nodePosRel">Node position in the candidate body's basis, relative to kitten CoM.</param>
    /// <param name="kittenForward">Kitten's forward axis in the candidate body's basis (unit length).</param>
    /// <param name="facingBias">Tempering strength; 0 = pure distance, higher = steeper preference.</param>
    public static float ScoreGrabNode(float3 nodePosRel, float3 kittenForward, float facingBias)
    {
        var distance = nodePosRel.Length();
        // A zero offset or a non-positive bias returns plain distance, so a negative bias acts as
        // zero.
        if (distance <= 0f || facingBias <= 0f)
        {
            return distance;
        }

        // Example: distance 2 with bias 0.5 scores 2 straight ahead, 3 to the side and 4 behind.
        var cosAngle = float3.Dot(nodePosRel / distance, kittenForward);
        return distance * (1f + facingBias * (1f - cosAngle));
    }
}
