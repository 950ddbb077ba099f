/*
 * Closed-form plume gas dynamics. The boundary radius follows r(x) = r0 + s·x + (4/3)·n·x^1.5, and
 * a negative curve coefficient n bends the cone toward a plateau at x = s²/(4n²) with extra radius
 * s³/(12n²). ComputeCoreLength combines a weighted template length with the station where density,
 * modelled as 2·r0²/r², falls to a threshold; it gets that station by solving a cubic in √x.
 * ExhaustPlumeBoundary bundles one profile, so the contact search can bisect on two plumes' summed
 * radii. Further helpers estimate shock-cell length, Mach disk size, shock visibility, and the
 * largest boundary radius reaching a target density.
 */
using System;
using System.Runtime.CompilerServices;

namespace DORDEREN;

/// <summary>
/// One plume profile whose radius is frozen beyond its plateau station, because RadiusAt clamps x
/// to ExpansionLength.
/// </summary>
public readonly struct ExhaustPlumeBoundary
{
    public readonly float NozzleRadius;
    public readonly float ExpansionSlope;
    public readonly float CurveCoeff;
    public readonly float ExpansionLength;
    public ExhaustPlumeBoundary(float nozzleRadius, float expansionSlope, float curveCoeff, float coreLength)
    {
        NozzleRadius = nozzleRadius;
        ExpansionSlope = expansionSlope;
        CurveCoeff = curveCoeff;
        ExpansionLength = ExhaustGasDynamics.ComputeCoreExpansionLength(coreLength, expansionSlope, curveCoeff);
    }

    public float RadiusAt(float x) => ExhaustGasDynamics.ComputePlumeRadius(
        MathF.Min(x, ExpansionLength), NozzleRadius, ExpansionSlope, CurveCoeff);
}

public static class ExhaustGasDynamics
{
    public static float ApproximatePrandtlMeyerInverse(float gamma, float angle)
    {
        // (π/2)(root−1) is the maximum Prandtl–Meyer angle for this gamma, so the result grows
        // without bound as the angle nears it.
        var root = float.Sqrt((gamma + 1f) / (gamma - 1f));
        return root * root / (MathF.PI / 2f * (root - 1f) - angle);
    }

    public static float GetMachDiskRadius(float npr, float shockCellLength, float nozzleRadius)
    {
        // Zero for a pressure ratio up to 3.9, then growing with the square root of the excess.
        return 0.36f * float.Sqrt(float.Max(npr - 3.9f, 0f)) * nozzleRadius;
    }

    public static float GetShockCellLengthUnderexpanded(float nozzleRadius, float fullyExpandedMach)
    {
        var lDisk = nozzleRadius * 2f;
        // Proportional to the nozzle diameter times √(M²−1); a subsonic Mach gives NaN.
        return 1.3065f * lDisk * float.Sqrt(fullyExpandedMach * fullyExpandedMach - 1f);
    }

    public static float GetShockCellLengthGeneralized(float expandedRadius, float fullyExpandedMach)
    {
        var lDisk = expandedRadius * 2f;
        return 1.3065f * lDisk * float.Sqrt(fullyExpandedMach * fullyExpandedMach - 1f);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputePlumeCurveCoeff(float nozzleRadius, float expansionRadius, float expansionSlope, float vacuumInterp)
    {
        // A fully vacuum-like plume, or one that does not change radius, gets a straight cone
        // (coefficient 0).
        if (vacuumInterp >= 1f)
        {
            return 0f;
        }

        var radius = expansionRadius - nozzleRadius;
        if (radius == 0f)
        {
            return 0f;
        }

        // The square-root slope factor uses |slope|, and the radius difference is made positive
        // as well.
        var s = MathF.Sqrt(MathF.Abs(expansionSlope));
        if (radius < 0f)
        {
            radius = -radius;
        }

        // The result has the opposite sign to the slope, so a widening cone curves toward a
        // plateau; the (1−vacuumInterp) factor fades the curve out. Values within 0.001 of zero
        // snap to exactly 0, which later code treats as a straight cone.
        var curveCoeff = -float.Clamp(1f - vacuumInterp, 0f, 1f) * s * expansionSlope / (2f * MathF.Sqrt(3f) * MathF.Sqrt(radius));
        return MathEx.IsNearlyZero(curveCoeff, 0.001f) ? 0f : curveCoeff;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputePlumeRadius(float x, float nozzleRadius, float expansionSlope, float curveCoeff)
    {
        // dr/dx = s + 2n√x, which is zero at the plateau.
        return curveCoeff * 4f / 3f * MathF.Sqrt(x) * x + expansionSlope * x + nozzleRadius;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputePlumeExpansionLength(float expansionSlope, float curveCoeff)
    {
        // The station where dr/dx is zero; for s=0.2 and n=−0.05, this gives 0.04/0.01 = 4.
        return expansionSlope * expansionSlope / (4f * curveCoeff * curveCoeff);
    }

    /// Station where a curved plume reaches its straight-cone plateau; equal to the full length for a straight plume.
    public static float ComputeCoreExpansionLength(float coreLength, float expansionSlope, float curveCoeff)
    {
        return curveCoeff == 0f ? coreLength : Math.Min(coreLength, ComputePlumeExpansionLength(expansionSlope, curveCoeff));
    }

    /// Station where two parallel stages' plumes first reach `spacing` separation, 0 when they already do at the nozzles.
    public static float ComputeBoundaryContactStation(in ExhaustPlumeBoundary a, in ExhaustPlumeBoundary b, float spacing)
    {
        // Plumes that already touch at the nozzles give 0.
        if (a.RadiusAt(0f) + b.RadiusAt(0f) >= spacing)
        {
            return 0f;
        }

        var limit = MathF.Max(a.ExpansionLength, b.ExpansionLength);
        // Beyond the larger plateau station both radii stay constant, so if they fall short there,
        // they never touch and the result is NaN.
        if (a.RadiusAt(limit) + b.RadiusAt(limit) < spacing)
        {
            return float.NaN;
        }

        var near = 0f;
        var far = limit;
        // 24 halvings shrink the bracket by 2^24. Returning far gives the first station at or past
        // contact.
        for (var iteration = 0; iteration < 24; iteration++)
        {
            var mid = 0.5f * (near + far);
            if (a.RadiusAt(mid) + b.RadiusAt(mid) < spacing)
            {
                near = mid;
            }
            else
            {
                far = mid;
            }
        }

        return far;
    }

    public static float ComputePlumeLengthForDensity(float targetDensityRatio, float nozzleRadius, float expansionSlope, float curveCoeff)
    {
        // Returns 0 for non-positive inputs, and +∞ for ratios above 1, non-widening slopes or a
        // positive curve.
        if (targetDensityRatio <= 0f || nozzleRadius <= 0f)
        {
            return 0f;
        }

        if (targetDensityRatio > 1f)
        {
            return float.PositiveInfinity;
        }

        if (expansionSlope <= 0f || curveCoeff > 0f)
        {
            return float.PositiveInfinity;
        }

        if (curveCoeff == 0f)
        {
            return ComputeVacuumPlumeLengthForDensity(targetDensityRatio, nozzleRadius, expansionSlope);
        }

        var slopeCube = expansionSlope * expansionSlope * expansionSlope;
        var curveCoeffSq = curveCoeff * curveCoeff;
        // Plateau radius r0 + s³/(12n²). Densities below 2·r0²/rmax² are never reached, so they
        // return +∞.
        var throatRadius = nozzleRadius + slopeCube / (12f * curveCoeffSq);
        var minimumReachableRadiusRatio = 2f * nozzleRadius * nozzleRadius / (throatRadius * throatRadius);
        if (targetDensityRatio < minimumReachableRadiusRatio)
        {
            return float.PositiveInfinity;
        }

        if (MathEx.IsApprox(targetDensityRatio, minimumReachableRadiusRatio, 0.000001f))
        {
            // Exactly at the limit, the answer is the plateau station.
            return ComputePlumeExpansionLength(expansionSlope, curveCoeff);
        }

        var plumeLength = float.PositiveInfinity;
        // Trigonometric roots of the cubic in u=√x. Keeping the smallest positive branch gives the
        // first crossing, which is squared back to x; with no positive root, the result stays +∞.
        for (var branch = 0; branch < 3; branch++)
        {
            var slopeOverCurve = expansionSlope / curveCoeff;
            var densityCoeff = 24f * curveCoeffSq * nozzleRadius / slopeCube;
            var coshValue = MathF.Sqrt(2f / targetDensityRatio) - 1f;
            var theta = (float)MathEx.SafeAcos(1f - densityCoeff * coshValue);
            var expansionRadialPosition = -0.5f * slopeOverCurve * MathF.Cos((theta + 2f * MathF.PI * branch) / 3f) - 0.25f * slopeOverCurve;
            if (expansionRadialPosition > 0f)
            {
                plumeLength = MathF.Min(plumeLength, expansionRadialPosition);
            }
        }

        return plumeLength * plumeLength;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputeVacuumPlumeLengthForDensity(
        float targetDensityRatio,
        float nozzleRadius,
        float expansionSlope)
    {
        if (targetDensityRatio <= 0f || nozzleRadius <= 0f || expansionSlope <= 0f)
        {
            return 0f;
        }
        // Inverts a straight cone: r0=1, s=0.1 and a target of 0.5 give (√4−1)/0.1 = 10, where r=2
        // and 2/4=0.5.
        return nozzleRadius / expansionSlope * (MathF.Sqrt(2f / targetDensityRatio) - 1f);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputePlumeRadiusForDensity(
        float nozzleRadius,
        float expansionSlope,
        float curveCoeff,
        float machAngle,
        float gamma,
        float targetDensityRatio,
        float maxExpansionLength)
    {
        var r0 = nozzleRadius;
        var s = expansionSlope;
        var n = curveCoeff;
        var muC = machAngle;
        var rhoT = targetDensityRatio;
        var sCubed = s*s*s;
        var nSquared = n*n;

        var gammaP1 = gamma + 1f;
        var gammaM1 = gamma - 1f;
        var term = gammaP1 / gammaM1;
        var sqrtTerm = MathF.Sqrt(term);
        // The maximum Prandtl–Meyer angle, as in ApproximatePrandtlMeyerInverse; d is its margin
        // over the Mach angle.
        var yF = (MathF.PI / 2f) * (sqrtTerm - 1f);
        var d = yF - muC;
        var n0 = term - 1f;
        var beta = 0.5f * gammaM1;
        var m0 = n0 / d;

        // The radius cap: the cone radius at maxExpansionLength for a straight or outward curve,
        // otherwise the plateau radius. Any non-finite or oversized boundary returns this cap.
        var h_limit = n >= 0 ? r0 + s * maxExpansionLength : r0 + sCubed / (12f * nSquared);
        var rMax = r0;

        var boundaryMaxNoMinimum = ComputeBoundaryRadius(1, r0, s, gammaM1, rhoT, m0, n0, d, beta);
        if (!float.IsFinite(boundaryMaxNoMinimum) || boundaryMaxNoMinimum > h_limit)
        {
            return h_limit;
        }

        var boundaryMaxAssumingMinimum = ComputeBoundaryRadius(0, r0, s, gammaM1, rhoT, m0, n0, d, beta);
        if (!float.IsFinite(boundaryMaxAssumingMinimum) || boundaryMaxAssumingMinimum > h_limit)
        {
            return h_limit;
        }
        rMax = float.Max(rMax, float.Max(boundaryMaxAssumingMinimum, boundaryMaxNoMinimum));

        // Both ends of h in [0,1] are checked first, then BrentMin searches that range on the
        // negated radius. Non-finite samples score +∞, so the minimum found is the largest finite
        // radius. The result is never below r0.
        var h0 = (float)MathEx.BrentMin(h =>
        {
            var boundary = ComputeBoundaryRadius((float)h, r0, s, gammaM1, rhoT, m0, n0, d, beta);
            return float.IsFinite(boundary) ? -boundary : double.PositiveInfinity;
        }, 0d, 1d, 0.01f, 50);

        if (float.IsFinite(h0))
        {
            h0 = float.Clamp(h0, 0f, 1f);
            var boundaryMax = ComputeBoundaryRadius(h0, r0, s, gammaM1, rhoT, m0, n0, d, beta);
            if (!float.IsFinite(boundaryMax) || boundaryMax > h_limit)
            {
                return h_limit;
            }
            rMax = float.Max(rMax, boundaryMax);
        }
        return rMax;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputeExpansionLengthLowerBoundUnchecked(float radius, float nozzleRadius, float expansionSlope, float curveCoeff)
    {
        // A near-zero slope returns 0. A straight cone is inverted exactly as Δr/s; otherwise the
        // closed form is NaN when s² < 2·(16n²/(3s))·Δr.
        if (MathEx.IsNearlyZero(expansionSlope, 1.1920929e-07f))
        {
            return 0f;
        }

        var deltaR = radius - nozzleRadius;
        if (curveCoeff == 0f)
        {
            return deltaR / expansionSlope;
        }

        var s = expansionSlope;
        var sSq = s*s;
        var nSq = curveCoeff * curveCoeff;
        var nSqTimesSOverFour = 16f * nSq / (3f * s);

        var numerator = s - MathF.Sqrt(sSq - 2f * nSqTimesSOverFour * deltaR);
        var denominator = nSqTimesSOverFour;

        return numerator / denominator;
    }

    public static float ComputeTemplateLength(in PlumeData plumeData, in ExhaustBlendedTemplateValues templateValues)
    {
        // log(1+x) keeps ratios of zero at zero and damps large ratios. The length is the
        // radius-weighted sum of the three weighted terms.
        var npr = float.LogP1(plumeData.NozzlePressureRatio);
        var er = float.LogP1(plumeData.JetExpansionRatio);
        return templateValues.LengthRadiusWeight * plumeData.NozzleExitRadius
            * (templateValues.LengthNozzlePressureWeight * npr + templateValues.LengthJetExpansionWeight * er
               + templateValues.LengthExitMachWeight * plumeData.MachNumber);
    }

    /// Visible core length: the smaller of the template length and the density-target station.
    public static float ComputeCoreLength(
        in PlumeData plumeData,
        in ExhaustBlendedTemplateValues templateValues,
        out float expansionSlope,
        out float curveCoeff)
    {
        // Template length target.
        var templateLengthTarget = ComputeTemplateLength(in plumeData, in templateValues);

        // Compute curve coefficient.
        var outOfRangeAmount = plumeData.Exhaust.Pressure / 1e-4f;
        // vacuumInterp lies in [0,1], reaching 1 when the cube root reaches 1 and 0 when it is 0.
        // A ratio of 0.125 gives cube root 0.5 and √0.5≈0.707.
        var vacuumInterp = MathF.Sqrt(1f - float.Clamp(1f - MathF.Cbrt(plumeData.JetExpansionRatio / outOfRangeAmount), 0f, 1f));
        expansionSlope = float.Tan(plumeData.ExpansionAngle);
        curveCoeff = ExhaustGasDynamics.ComputePlumeCurveCoeff(
            plumeData.NozzleExitRadius,
            plumeData.ExpansionRadius,
            expansionSlope,
            vacuumInterp);

        // Length target for target density.
        var densityLengthTarget = ComputePlumeLengthForDensity(
            plumeData.DensityThreshold / plumeData.Density,
            plumeData.NozzleExitRadius,
            expansionSlope,
            curveCoeff);

        // The density target can be +∞, leaving the template length alone.
        return Math.Min(templateLengthTarget, densityLengthTarget);
    }

    /// Visibility of the shock-cell oscillation from the deviation of the expanded flow from its design condition.
    public static float ComputeShockCellVisibility(in PlumeData plumeData, out float atmosphereVisibility)
    {

        var gamma = plumeData.Gas.Gamma;
        var designMachSq = plumeData.DesignMach * plumeData.DesignMach;
        // Up to 25, the deviation's magnitude clamped to [0,1] is the visibility. Above 25, both
        // outputs fade linearly to 0 at 50; for example, 37.5 gives 0.5.
        var designDeviation = 0.5f * gamma / (1f + 0.5f * (gamma - 1f) * designMachSq)
            * (plumeData.FullyExpandedMach * plumeData.FullyExpandedMach - designMachSq);
        atmosphereVisibility = 1f;
        if (designDeviation > 25f)
        {
            atmosphereVisibility = 1f - float.Clamp(designDeviation / 25f - 1f, 0f, 1f);
            return atmosphereVisibility;
        }
        return float.Clamp(float.Abs(designDeviation), 0f, 1f);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static float ComputeBoundaryRadius(float h, float r0, float s, float gammaM1, float rhoT, float m0, float n, float d, float beta)
    {
        // When the root is real, h=0 gives r0 and h=1 gives r0·√(ratio/rhoT). A negative root
        // argument yields NaN, which callers treat as non-finite.
        var mach = ComputeIsentropicDensityRatio(h, s, gammaM1, m0, n, d, beta);
        var sqVal = 2f * r0 * r0 * mach / rhoT;
        var sqZ = MathF.Sqrt((1f + h * h) * sqVal - (1f - h) * (1f - h) * r0 * r0);
        var z = (1f - h) * r0 + h * sqZ;
        var den = 1f + h * h;
        return z / den;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static float ComputeIsentropicDensityRatio(float h, float s, float gammaM1, float m0, float n, float d, float beta)
    {
        var muH = ApproximateMachAtSlope(h, s, n, d);
        var term1 = 1f + beta * m0 * m0;
        var term2 = 1f + beta * muH * muH;

        // Isentropic form (1+β·m0²)/(1+β·μ²) raised to 1/(γ−1), with β=(γ−1)/2.
        return MathF.Pow(term1 / term2, 1f / gammaM1);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static float ApproximateMachAtSlope(float h, float s, float n, float d)
    {
        // The value grows as atan(s·h) approaches d and changes sign past it.
        var arg = d - MathF.Atan(s * h);
        return n / arg;
    }
}
