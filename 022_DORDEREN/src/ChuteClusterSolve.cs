namespace DORDEREN;

using Ellatix.Logging;
using Ellatix.Numerics;
using Collections = Ellatix.Collections;

public static class ChuteClusterSolve
{
    public const int MaxChutes = 128;

    /// <summary>
    /// Parachute-on-parachute occlusion: the fraction of a downstream canopy covered by the
    /// widening wake of an upstream canopy, scaled by their relative sizes.
    /// </summary>
    private static float WakeOcclusion(
        float3 target,
        float3 blocker,
        float blockerRadius,
        float targetRadius,
        float3 wind
    )
    {
        float3 d = target - blocker;
        float downstream = float3.Dot(d, -wind);

        // Zero is returned when the target is level with or upwind of the blocker, or when the
        // blocker has no canopy.
        if (downstream <= 0f || blockerRadius <= 0f)
        {
            return 0f;
        }

        // Adding back the downstream part along the wind leaves only the sideways offset from the
        // wake axis; this assumes the wind is a unit vector.
        float lateral = (d + downstream * wind).Length();
        float blockerRadiusAtTarget
            = blockerRadius * (1f + 0.15f * downstream / float.Max(1f, blockerRadius));
        // Coverage is 1 when the target's centre is a full target radius inside the wake edge, and
        // 0 once the centre is at or beyond the edge. The 0.1 floor keeps tiny targets from
        // dividing by near zero.
        float coverage = 1f - float.Clamp((lateral - blockerRadiusAtTarget) / float.Max(0.1f, targetRadius) + 1f, 0f, 1f);
        float tiling = targetRadius > 0f
            ? float.Min(1f, blockerRadius * blockerRadius / (targetRadius * targetRadius))
            : 0f;

        // Occlusion never exceeds 0.8. For example, a blocker of radius 1 fully covering a target
        // of radius 2 gives 1*0.8*0.25=0.2.
        return coverage * 0.8f * tiling;
    }

    /// <summary>
    /// A stable unit vector orthogonal to <paramref name="dir"/>, from
    /// <see cref="Float3Ex.GetAnyOrthogonalDirection"/>; negated when <paramref name="index"/> is odd.
    /// </summary>
    private static float3 AlternatingOrthogonal(float3 dir, int index)
    {
        var perp = Float3Ex.GetAnyOrthogonalDirection(dir);
        // Alternating the sign with the index spreads neighbouring chutes to opposite sides of the
        // same axis.
        return (index & 1) == 0 ? perp : -perp;
    }
    
}
