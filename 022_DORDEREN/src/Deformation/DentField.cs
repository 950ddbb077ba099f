/*
 * Keeps a body's impact dents as a bounded list of spheres, each with a unit push direction and a
 * depth, and keeps those depths within slope and chord-error limits. A DentLimits list may sit
 * beside the dents, one entry per index; AddOrMerge requires it to be the same length when given
 * and keeps it in step. AddOrMerge caps a new dent's depth, then merges it into the first nearby
 * dent facing a similar way, appends it while there is room, or replaces the shallowest dent,
 * trimming each candidate with FitDepth. SafetyScale and EffectiveScale give one multiplier that
 * brings a whole dent set within the MaxSlope and chord bounds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Deformation;

/// <summary>
/// One impact dent.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32)]
public struct Dent
{
    /// <summary>
    /// Each float3 is followed by a float, so when float3 is three floats the fields fill the fixed
    /// 32-byte size exactly.
    /// </summary>
    public float3 Center;
    public float Radius;
    public float3 Direction;
    public float Depth;

    public Dent(float3 center,
        float3 direction,
        float radius,
        float depth)
    {
        Center = center;
        // Only the direction is normalized; radius and depth are stored as given.
        Direction = float3.Normalize(direction);
        Radius = radius;
        Depth = depth;
    }
}

/// <summary>
/// One instance's span of dents.
/// </summary>
public struct PerInstanceDent
{
    public int Range; // The start in the low 24 bits and the count above it

    /// <summary>
    /// Range zero means start 0 and count 0.
    /// </summary>
    public static PerInstanceDent Undented => default;

    /// <summary>
    /// For(5, 3) gives 5 | (3 &lt;&lt; 24) = 0x03000005; first is masked to 24 bits but count is
    /// not, so count has to fit in the top eight bits.
    /// </summary>
    public static PerInstanceDent For(int first, int count)
    {
        return new PerInstanceDent { Range = (first & 0x00FFFFFF) | (count << 24) };
    }
}

/// <summary>
/// Tunes how a field's dents read once they reach the renderer.
/// </summary>
public struct DentFieldParams
{
    /// <summary>
    /// SafetyScale holds the dent set's slope bound, times DepthScale, at or under this value.
    /// </summary>
    public float MaxSlope;

    /// <summary>
    /// Negative values are treated as zero by SafetyScale and EffectiveScale.
    /// </summary>
    public float DepthScale;

    /// <summary>
    /// Copied into each new dent's limits; zero or less turns the chord-error term off.
    /// </summary>
    public float ChordFactor;

    /// <summary>
    /// Zero or less becomes an infinite gap in DentLimits.
    /// </summary>
    public float MinGap;

    public float MinInwardComponent;

    public DentFieldParams()
    {
        MaxSlope = 0.6f; // About 31 degrees off the unperturbed normal
        DepthScale = 1f;
        ChordFactor = 0f;
        MinGap = 0f;
        MinInwardComponent = 0.6f;
    }

    /// <summary>
    /// With the default MaxSlope of 0.6 this is 0.5 × 0.4 = 0.2.
    /// </summary>
    public float GapFraction => 0.5f * (1f - MaxSlope);
}

/// <summary>
/// Limits applied to one dent, kept beside the dent.
/// </summary>
public struct DentLimits
{
    public float ChordFactor;
    public float Gap;

    /// <summary>
    /// NaN fails both comparisons, so it takes the same fallbacks as zero: chord factor 0 and an
    /// infinite gap.
    /// </summary>
    public static DentLimits FromParams(in DentFieldParams prm)
    {
        return new DentLimits
        {
            ChordFactor = prm.ChordFactor > 0f ? prm.ChordFactor : 0f,
            Gap = prm.MinGap > 0f ? prm.MinGap : float.PositiveInfinity
        };
    }

    /// <summary>
    /// True only when both limits are active, which FromParams with default parameters never gives.
    /// </summary>
    public bool Guards => ChordFactor > 0f && !float.IsPositiveInfinity(Gap) && Gap > 0f;
}

/// <summary>
/// One body's merged dent state.
/// </summary>
public static partial class DentField
{
    /// <summary>
    /// The most impacts one body retains at once.
    /// </summary>
    public const int MaxDentsPerBody = 10;

    /// <summary>
    /// Largest |d/dt (1 − t²)²| = 4t(1 − t²) over t in [0, 1], reached at t = 1/√3: 8/(3√3) ≈
    /// 1.5396.
    /// </summary>
    public const float FalloffMaxSlope = 1.5396f;

    /// <summary>
    /// Largest |second derivative| of the falloff over t in [0, 1]: −4 + 12t² reaches 8 at t = 1.
    /// </summary>
    public const float FalloffMaxCurvature = 8f;

    /// <summary>
    /// The squared falloff.
    /// </summary>
    public static float Falloff(float t2)
    {
        // Takes t² so callers need no square root; 1 at the centre and 0 at t² = 1, e.g. t² = 0.25
        // gives 0.5625. It is not clamped, so t² = 4 gives 9.
        return (1f - t2) * (1f - t2);
    }

    /// <summary>
    /// A falloff scaled by depth d and stretched over radius r has steepest gradient d × 1.5396 /
    /// r, so r = 2 gives 0.77 per unit depth; a radius of zero or less gives 0.
    /// </summary>
    public static float SlopePerDepth(float radius, in DentFieldParams prm)
    {
        if (radius <= 0f)
        {
            return 0f;
        }

        return FalloffMaxSlope / radius;
    }

    /// <summary>
    /// A depth of zero or less gives 0; depth 0.5 at radius 2 gives 0.385.
    /// </summary>
    public static float DentSlope(in Dent d, in DentFieldParams prm)
    {
        return d.Depth <= 0f ? 0f : d.Depth * SlopePerDepth(d.Radius, in prm);
    }

    /// <summary>
    /// The second derivative scales by 1/r², so r = 2 gives 8 / 4 = 2 per unit depth.
    /// </summary>
    public static float CurvaturePerDepth(float radius, in DentFieldParams prm)
    {
        if (radius <= 0f)
        {
            return 0f;
        }

        return FalloffMaxCurvature / (radius * radius);
    }

    /// <summary>
    /// Radius 2 with factor 0.1 gives min(2 × 0.1, 1) = 0.2.
    /// </summary>
    public static float ChordErrorPerDepth(float radius, float chordFactor, in DentFieldParams prm)
    {
        if (chordFactor <= 0f)
        {
            return 0f;
        }

        return MathF.Min(CurvaturePerDepth(radius, in prm) * chordFactor, 1f);
    }

    /// <summary>
    /// One dent's <see cref="ChordErrorPerDepth"/>, times depth and the dent's own limit.
    /// </summary>
    public static float DentChordError(in Dent d, in DentLimits limits, in DentFieldParams prm)
    {
        return d.Depth <= 0f ? 0f : d.Depth * ChordErrorPerDepth(d.Radius, limits.ChordFactor, in prm);
    }

    /// <summary>
    /// A span shorter than i + 1, such as the empty one used when no limits list exists, falls back
    /// to limits built from prm.
    /// </summary>
    private static DentLimits LimitsOf(ReadOnlySpan<DentLimits> limits, int i, in DentFieldParams prm)
    {
        return i < limits.Length ? limits[i] : DentLimits.FromParams(in prm);
    }

    /// <summary>
    /// Strict: spheres whose centre distance equals the summed radii do not count.
    /// </summary>
    private static bool Overlap(in Dent a, in Dent b)
    {
        var reach = a.Radius + b.Radius;
        return float3.DistanceSquared(a.Center, b.Center) < reach * reach;
    }

    /// <summary>
    /// Depth scale that keeps one body's dent set within its slope and chord bounds.
    /// </summary>
    public static float SafetyScale(ReadOnlySpan<Dent> dents, ReadOnlySpan<DentLimits> limits,
        in DentFieldParams prm)
    {
        // A negative DepthScale becomes 0, which zeroes both bounds and leaves the scale at 1.
        var unit = MathF.Max(prm.DepthScale, 0f);

        var slope = LipschitzBound(dents, in prm) * unit;
        // A bound of 1.2 against MaxSlope 0.6 gives 0.5; a bound at or under MaxSlope leaves 1.
        var scale = (slope > prm.MaxSlope && slope > 0f) ? prm.MaxSlope / slope : 1f;

        var chord = ChordErrorRatio(dents, limits, in prm) * unit;
        // A ratio above 1 means the chord bound is exceeded; the smaller of the two scales wins.
        if (chord > 1f)
        {
            scale = MathF.Min(scale, 1f / chord);
        }

        return scale;
    }

    /// <summary>
    /// The one multiplier an instance's copy of <paramref name="dents"/> is scaled by.
    /// </summary>
    public static float EffectiveScale(ReadOnlySpan<Dent> dents, ReadOnlySpan<DentLimits> limits,
        in DentFieldParams prm)
    {
        // DepthScale 2 with a safety scale of 0.25 gives 0.5.
        return MathF.Max(prm.DepthScale, 0f) * SafetyScale(dents, limits, in prm);
    }

    /// <summary>
    /// Tilts <paramref name="direction"/> toward <paramref name="inwardNormal"/> until its inward
    /// component reaches <paramref name="minInward"/>.
    /// </summary>
    public static float3 ClampDirection(float3 direction, float3 inwardNormal, float minInward)
    {
        var inward = float3.Dot(direction, inwardNormal);
        if (inward >= minInward)
        {
            return direction;
        }

        // The rebuilt vector has inward part minInward and tangent length √(1 − minInward²), so it
        // is unit length for a unit normal; minInward 0.6 gives tangent 0.8.
        var tangent = direction - inwardNormal * inward;
        var tangentLength = tangent.Length();
        // A direction parallel to the normal has no tangent to tilt along, so the normal itself is
        // returned.
        if (tangentLength < 1e-6f)
        {
            return inwardNormal;
        }

        // minInward above 1 clamps this to 0, leaving only the normalized inward normal.
        var tangentScale = MathF.Sqrt(MathF.Max(0f, 1f - minInward * minInward));
        return float3.Normalize(inwardNormal * minInward + tangent / tangentLength * tangentScale);
    }

    /// <summary>
    /// Merges <paramref name="dent"/> into a nearby dent of similar direction, adds it, or replaces the
    /// shallowest dent once the field is full.
    /// </summary>
    public static DentAddResult AddOrMerge(List<Dent> dents, List<DentLimits> limits, Dent dent, int maxDents,
        float maxDepth, in DentFieldParams prm, float mergeDistanceFraction = 0.5f, float mergeMinDot = 0.7f)
    {
        // A null limits list is allowed; a non-null one must match dents index for index.
        if (limits != null && limits.Count != dents.Count)
        {
            throw new ArgumentException("limits must be parallel to dents", nameof(limits));
        }

        // The cap comes first so the merge, append and replace paths all see the capped depth.
        dent.Depth = MathF.Min(dent.Depth, maxDepth);
        // The spans view the lists' current storage and are only read before either list grows.
        var dentSpan = CollectionsMarshal.AsSpan(dents);
        var limitSpan = limits != null ? CollectionsMarshal.AsSpan(limits) : default;
        var newLimits = DentLimits.FromParams(in prm);

        // The first matching dent takes the merge; no closer match is searched for.
        for (var i = 0; i < dents.Count; ++i)
        {
            var existing = dents[i];
            // Radii 1 and 2 with fraction 0.5 give 1: centres more than 1 apart, or directions
            // with a dot product under 0.7, are skipped.
            var mergeDistance = mergeDistanceFraction * MathF.Max(existing.Radius, dent.Radius);
            if (float3.DistanceSquared(existing.Center, dent.Center) > mergeDistance * mergeDistance
                || float3.Dot(existing.Direction, dent.Direction) < mergeMinDot)
            {
                continue;
            }

            // Deeper dents take less of the new impact's depth.
            var headroom = maxDepth > 0f ? 1f - existing.Depth / maxDepth : 0f;
            // With maxDepth 1, an existing depth of 0.6 leaves headroom 0.4, so a new depth of 0.5
            // adds 0.2 for 0.8.
            var depth = MathF.Min(maxDepth, existing.Depth + dent.Depth * MathF.Max(headroom, 0f));
            // The floor keeps the division finite when both depths are zero.
            var weightSum = MathF.Max(existing.Depth + dent.Depth, 1e-6f);

            var merged = existing;
            // Existing dent at x = 0 with depth 0.6 and new dent at x = 1 with depth 0.5 give x =
            // 0.5 / 1.1 ≈ 0.45.
            merged.Center = (existing.Center * existing.Depth + dent.Center * dent.Depth) / weightSum;
            merged.Direction = float3.NormalizeOrZero(existing.Direction * existing.Depth + dent.Direction * dent.Depth);
            merged.Depth = depth;

            var mergedLimits = LimitsOf(limitSpan, i, in prm);
            // FitDepth is given the slot the result will occupy: i here, −1 for an appended dent,
            // and the shallowest index for a replacement.
            var fitted = FitDepth(dentSpan, limitSpan, in merged, in mergedLimits, in prm, i);
            // The negated comparison also drops a NaN depth; a fit shallower than the existing
            // dent, or a zero merged direction, leaves both lists unchanged.
            if (!(fitted >= existing.Depth) || !(float3.Dot(merged.Direction, merged.Direction) > 0f))
            {
                return DentAddResult.Dropped;
            }

            merged.Depth = fitted;
            dents[i] = merged;
            if (limits != null)
            {
                limits[i] = mergedLimits;
            }

            return DentAddResult.Merged;
        }

        if (dents.Count < maxDents)
        {
            dent.Depth = FitDepth(dentSpan, limitSpan, in dent, in newLimits, in prm, -1);
            // The negated comparison drops NaN as well as depths of 1e-6 or less.
            if (!(dent.Depth > 1e-6f))
            {
                return DentAddResult.Dropped;
            }

            dents.Add(dent);
            limits?.Add(newLimits);
            return DentAddResult.Added;
        }

        // On equal depths the earliest index is kept.
        var shallowest = 0;
        for (var i = 1; i < dents.Count; ++i)
        {
            if (dents[i].Depth < dents[shallowest].Depth)
            {
                shallowest = i;
            }
        }

        // This check uses the capped depth before fitting; an equal depth is dropped.
        if (!(dent.Depth > dents[shallowest].Depth))
        {
            return DentAddResult.Dropped;
        }

        dent.Depth = FitDepth(dentSpan, limitSpan, in dent, in newLimits, in prm, shallowest);
        // The fitted depth must still beat the dent it would replace.
        if (!(dent.Depth > dents[shallowest].Depth))
        {
            return DentAddResult.Dropped;
        }

        dents[shallowest] = dent;
        if (limits != null)
        {
            limits[shallowest] = newLimits;
        }

        return DentAddResult.Replaced;
    }
}
