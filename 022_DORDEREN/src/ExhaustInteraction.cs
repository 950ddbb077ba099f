using System;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Pairwise plume interactions: axis alignment, spacing, exit-plane offset, atmosphere, coplanarity, circle
/// overlap and the visual merge derived from them.
/// </summary>
public static class ExhaustInteraction
{
    /// <summary>
    /// Dot products of unit axes below about 0.966 give no alignment.
    /// </summary>
    private static readonly float AlignZeroCos = MathF.Cos(0.2617994f); // cos(15 degrees)
    private const float AlignFullCos = 1f;                   // cos(0): parallel axes count as full alignment

    /// <summary>
    /// Inflation applied to the nozzle exit radius: the interaction radius never drops below one full nozzle
    /// diameter.
    /// </summary>
    private const float NOZZLE_INTERACTION_RADIUS_FACTOR = 2f;

    /// <summary>Unclamped form: the larger of the expansion radius and the inflated nozzle exit radius.</summary>
    public static float ComputeInteractionRadius(in PlumeData plume) =>
        MathF.Max(plume.ExpansionRadius, NOZZLE_INTERACTION_RADIUS_FACTOR * plume.NozzleExitRadius);

    /// <summary>1 for parallel axes, 0 once they diverge past 15 degrees.</summary>
    public static float ComputeAxisAlignment(float3 axisA, float3 axisB) =>
        NoiseFunctions.Smoothstep(AlignZeroCos, AlignFullCos, float3.Dot(axisA, axisB));

    /// <summary>Transverse distance between the exit origins, measured perpendicular to the summed axes: plume
    /// pairs overlap in the plane they share. Antiparallel axes fall back to the centre distance.</summary>
    public static float ComputeTransverseSpacing(float3 positionA, float3 positionB, float3 axisA, float3 axisB)
    {
        float3 offset = positionB - positionA;
        // The summed axes bisect the two directions, and antiparallel axes sum to zero, which
        // triggers the fallback.
        float3 normal = Float3Ex.NormalizeOrZero(axisA + axisB);
        // Example with both axes +Z, A at the origin and B at (3, 0, 4): the along-axis part of 4
        // is removed, leaving a spacing of 3.
        return Float3Ex.IsNearlyZero(normal) ? offset.Length() : (offset - float3.Dot(offset, normal) * normal).Length();
    }

    /// <summary>Along-thrust separation of the exit origins: how far apart the exit planes sit. Antiparallel
    /// axes fall back to the centre distance.</summary>
    public static float ComputeExitPlaneOffset(float3 positionA, float3 positionB, float3 axisA, float3 axisB)
    {
        float3 offset = positionB - positionA;
        float3 axis = Float3Ex.NormalizeOrZero(axisA + axisB);
        // Same example: the exit planes sit 4 apart.
        return Float3Ex.IsNearlyZero(axis) ? offset.Length() : MathF.Abs(float3.Dot(offset, axis));
    }

    /// <summary>0 in vacuum, 1 from an ambient pressure of 1 upward, taken from the lower of the two
    /// emitters' pressures.</summary>
    public static float ComputeAtmosphereFactor(float ambientPressureA, float ambientPressureB) =>
        NoiseFunctions.Smoothstep(0f, 1f, MathF.Min(ambientPressureA, ambientPressureB));

    /// <summary>1 while the exit planes sit within one smaller radius of each other, 0 once they are two
    /// smaller radii apart.</summary>
    public static float ComputeCoplanarity(float exitPlaneOffset, float radiusA, float radiusB)
    {
        // The 1e-6 floor keeps the ratio finite when a radius is zero.
        float radius = MathF.Max(MathF.Min(radiusA, radiusB), 1e-6f);
        // Example with radii 2 and 5 and an offset of 3: the ratio is 1.5, halfway through the
        // ramp, so coplanarity is 0.5.
        return 1f - NoiseFunctions.Smoothstep(1f, 2f, exitPlaneOffset / radius);
    }

    /// <summary>Overlap relative to the smaller silhouette's area: 1 when the smaller silhouette sits wholly
    /// inside the larger, 0 when tangent or apart.</summary>
    public static float ComputeOverlapStrength(float radiusA, float radiusB, float spacing)
    {
        float smaller = MathF.Min(radiusA, radiusB);
        // Same example: 1.228 / π gives an overlap strength of about 0.39.
        return ComputeCircleOverlapArea(radiusA, radiusB, spacing) / (MathF.PI * smaller * smaller);
    }

    /// <summary>Exact area of intersection of two circles, by the lens formula.</summary>
    public static float ComputeCircleOverlapArea(float radiusA, float radiusB, float spacing)
    {
        if (spacing >= radiusA + radiusB)
        {
            return 0f;
        }

        float smaller = MathF.Min(radiusA, radiusB);
        // A spacing of 0 always lands here, even for equal radii, so with non-negative radii the
        // lens formula below never divides by a zero spacing or radius.
        if (spacing <= MathF.Abs(radiusA - radiusB))
        {
            return MathF.PI * smaller * smaller;
        }

        float alphaCos = (spacing * spacing + radiusA * radiusA - radiusB * radiusB) / (2f * spacing * radiusA);
        float betaCos = (spacing * spacing + radiusB * radiusB - radiusA * radiusA) / (2f * spacing * radiusB);
        // Rounding can push the cosines just past ±1, where Acos returns NaN.
        float alpha = radiusA * radiusA * MathF.Acos(Math.Clamp(alphaCos, -1f, 1f));
        float beta = radiusB * radiusB * MathF.Acos(Math.Clamp(betaCos, -1f, 1f));
        float cross = (-spacing + radiusA + radiusB) * (spacing + radiusA - radiusB) * (spacing - radiusA + radiusB) * (spacing + radiusA + radiusB);
        // Example with both radii 1 and spacing 1: each Acos term is π/3 ≈ 1.047 and cross is 3,
        // so the area is 2.094 - 0.866 ≈ 1.228.
        return alpha + beta - 0.5f * MathF.Sqrt(MathF.Max(cross, 0f));
    }

    /// <summary>0 without interaction, 1 once the interaction strength reaches one half.</summary>
    public static float ComputeVisualMergeWeight(float interactionStrength) =>
        NoiseFunctions.Smoothstep(0f, 0.5f, interactionStrength);

    /// <summary>The full length when unmerged, blending by the merge weight toward the contact station, which
    /// is kept at least four nozzle radii out and no further than the length.</summary>
    public static float ComputeMergedContactStation(float length, float contactStation, float nozzleRadius, float mergeWeight) =>
        MathEx.Lerp(length, MathF.Min(length, MathF.Max(contactStation, 4f * nozzleRadius)), mergeWeight);
}
