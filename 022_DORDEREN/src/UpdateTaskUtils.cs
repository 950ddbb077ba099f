/*
 * Samples an orbit into a fixed buffer of 2000 points in its parent's Cce frame, optionally
 * limited to one patched conic's span. The range is chosen in true anomaly: a full loop, the arc
 * above terrain before an impact, the patch's start and end, or, for hyperbolic orbits, the span
 * short of the asymptotes. Elliptical ranges are then converted to eccentric anomaly, and the
 * range is stepped evenly. Indices whose eccentric anomaly is not finite are left unwritten. The
 * caller owns the returned MemoryOwner.
 */
using System;
using BepuPhysics.Trees;
using BepuUtilities;
using CommunityToolkit.HighPerformance.Buffers;

namespace DORDEREN;

public static class UpdateTaskUtils
{
    /// <summary>
    /// Every sweep divides its span by NUM_SPACED_POINTS_MAX - 1 = 1999.
    /// </summary>
    private const int NUM_SPACED_POINTS_MAX = 2000;

    public static MemoryOwner<OrbitPointCce> GenerateSpacedPoints(Orbit o) => GenerateSpacedPoints(null, o);
    public static MemoryOwner<OrbitPointCce> GenerateSpacedPoints(PatchedConic patch) => GenerateSpacedPoints(patch, patch.Orbit);

    private static MemoryOwner<OrbitPointCce> GenerateSpacedPoints(PatchedConic? patch, Orbit o)
    {
        bool isElliptical = o is Orbit.Elliptical;

        var orb2Cce = o.GetOrb2ParentCce();
        int numPoints = NUM_SPACED_POINTS_MAX;

        var points = MemoryOwner<OrbitPointCce>.Allocate(numPoints);
        double trueAnomalyMin = -Math.PI;
        double trueAnomalyMax = Math.PI;

        if (!isElliptical) 
        {
            // HYP
            trueAnomalyMax = MathEx.SafeAcos(-1.0 / o.Eccentricity);
            trueAnomalyMin = -trueAnomalyMax;

            var e = o.GetEccentricAnomaly(new TrueAnomaly(trueAnomalyMin));
            // At the asymptote the eccentric anomaly is not finite, so the lower bound moves
            // inward by (max - min) / 1999 until it is; the upper bound then mirrors it.
            while (!double.IsFinite(e.Value()))
            {
                var distance = trueAnomalyMax - trueAnomalyMin;
                var step = distance / (numPoints - 1);
                trueAnomalyMin += step;
                e = o.GetEccentricAnomaly(new TrueAnomaly(trueAnomalyMin));
            }

            trueAnomalyMax = -trueAnomalyMin;
        }

        if (patch is { EndTransition: PatchTransition.Impact } && isElliptical)
        {
            // The arc between the impact anomaly and its mirror passes through apoapsis, where the
            // orbit stays above terrain. Example: impact at 2.5 gives 2.5 to 2π - 2.5 ≈ 3.78.
            var impactTrueAnomaly = o.GetTrueAnomaly(new Radius(patch.PrimaryBody.MinTerrainRadius)).Value();
            if (impactTrueAnomaly < Math.PI)
            {
                trueAnomalyMin = impactTrueAnomaly;
                trueAnomalyMax = (Math.PI * 2) - impactTrueAnomaly;
            }
        }
        else if (patch is { EndTransition: not PatchTransition.Impact } &&
                 (patch.StartTrueAnomaly.IsNotZero() || patch.StartTrueAnomaly.IsNotNegativePi()) && patch.EndTrueAnomaly.IsNotNaN())
        {
            if (patch.StartTrueAnomaly.IsNotNegativePi())
                trueAnomalyMin = patch.StartTrueAnomaly.Value();
            // Final patches keep the default upper bound, so drawing runs to the end of the range.
            if (patch.EndTransition is not PatchTransition.Final)
                trueAnomalyMax = patch.EndTrueAnomaly.Value();
            // Wraps an elliptical end that precedes the start. Example: min 2.0 and max -2.0
            // become 2.0 to ≈ 4.28.
            if (isElliptical && trueAnomalyMax < trueAnomalyMin)
                trueAnomalyMax += Math.PI * 2;
        }

        if (isElliptical && patch != null)
        {
            // A patch that outlasts one period is drawn as the whole ellipse.
            if (patch.EndTime - patch.StartTime > patch.Orbit.Period)
            {
                trueAnomalyMin = -Math.PI;
                trueAnomalyMax = Math.PI;
            }
        }

        // A radius of 0 when there is no patch turns off the underTerrain flag for every point.
        var minTerrainRadius = patch != null ? patch.PrimaryBody.GetNearSurfaceRadius() : 0.0;

        // Store the eccentric anomalies for the min and max true anomalies.
        var minEccentricAnomaly = trueAnomalyMin;
        // For hyperbolic orbits these stay true anomalies, and the loop steps in true anomaly.
        var maxEccentricAnomaly = trueAnomalyMax;

        if (isElliptical)
        {
            minEccentricAnomaly = o.GetEccentricAnomaly(new TrueAnomaly(MathEx.ToOrbitAngle(trueAnomalyMin))).Value();
            maxEccentricAnomaly = o.GetEccentricAnomaly(new TrueAnomaly(MathEx.ToOrbitAngle(trueAnomalyMax))).Value();

            // If conversion leaves max at or below min, for example both ends landing on the same
            // angle, 2π is added so the sweep runs forward.
            if (maxEccentricAnomaly <= minEccentricAnomaly)
                maxEccentricAnomaly += Math.PI * 2;
        }

        // Step = span / 1999, so index 0 lands on min and index 1999 on max.
        var incEccentricAnomaly = (maxEccentricAnomaly - minEccentricAnomaly) / (numPoints - 1);

        for (var i = 0; i < numPoints; ++i)
        {
            var currentEcc = minEccentricAnomaly + (i * incEccentricAnomaly);
            TrueAnomaly truAnom;
            EccentricAnomaly eccAnom;

            // Elliptical orbits step evenly in eccentric anomaly; hyperbolic ones step in true
            // anomaly and derive eccentric anomaly from it.
            if (isElliptical)
            {
                eccAnom = new EccentricAnomaly(currentEcc);
                truAnom = ((Orbit.Elliptical)o).GetTrueAnomaly(eccAnom);
            }
            else
            {
                truAnom = new TrueAnomaly(MathEx.ToOrbitAngle(currentEcc));
                eccAnom = o.GetEccentricAnomaly(truAnom);
            }

            // Points with a non-finite eccentric anomaly are skipped, and their slot is not
            // written.
            if (!double.IsFinite(eccAnom.Value()))
                continue;

            var timeFromPe = o.GetTimeFromPeTo(eccAnom);
            var timeToPe = o.GetRemainingTimeTo(eccAnom);
            var position = o.GetPositionOrb(eccAnom).Transform(orb2Cce);
            var underTerrain = minTerrainRadius > 0.0 && position.Length() < minTerrainRadius;

            points.Span[i] = new OrbitPointCce(position, timeFromPe, timeToPe, truAnom, underTerrain);
        }

        return points;
    }
}
