using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Structural limits of parts: a crash tolerance derived from bulk density when no authored value is given, and the
/// contact pressure measurements that are tested against it.
/// </summary>
public static class PartStructuralLimits
{
    /// <summary>The density, in kg/m³, at which the derived tolerance equals the base value.</summary>
    public const double ReferenceDensity = 330.0;

    /// <summary>The derived tolerance at the reference density, in pascals.</summary>
    public const double BaseStrength = 9.0e+6;

    /// <summary>The density term's floor, so an implausibly light part keeps a usable band.</summary>
    public const double DensityTermMin = 0.1;

    /// <summary>The density term's ceiling, so an implausibly dense part keeps a usable band.</summary>
    public const double DensityTermMax = 8.0;

    /// <summary>The inclusive lower bound of a derived tolerance.</summary>
    public const double MinPressure = 1.0e+5;

    /// <summary>The inclusive upper bound of a derived tolerance.</summary>
    public const double MaxPressure = 1.0e+8;

    /// <summary>The e-folding time of an accumulated contact after the last frame of contact.</summary>
    public const double ContactDecaySeconds = 0.5;

    /// <summary>The frame interval over which an accumulated per-area contact impulse is read as pressure.</summary>
    public const double ReferenceContactSeconds = 0.01;

    private const double MIN_VOLUME = 1e-6;
    private const int TANGENT_DOF_COUNT = 2;
    private const int TWIST_DOF_COUNT = 1;

    /// <summary>
    /// Derives a crash tolerance in pascals from a part's mass and volume: the base strength scaled by the part's
    /// density relative to the reference density. Degenerate input falls back to the base value alone.
    /// </summary>
    /// <param name="massKg">The part's mass in kilograms.</param>
    /// <param name="volumeCubicMetres">The part's volume in cubic metres.</param>
    public static double DeriveCrashTolerance(double massKg, double volumeCubicMetres)
    {
        if (!(massKg > 0.0) || !double.IsFinite(volumeCubicMetres) || volumeCubicMetres <= 0.0)
        {
            // The base value already lies within the bounds, so the fallback is 9 MPa.
            return Math.Clamp(BaseStrength, MinPressure, MaxPressure);
        }

        // The volume floor of 1e-6 m³ avoids division blow-up; e.g. 660 kg in 1 m³ gives a term of
        // 2 and a tolerance of 18 MPa.
        double densityTerm = Math.Clamp(massKg / Math.Max(volumeCubicMetres, MIN_VOLUME) / ReferenceDensity, DensityTermMin, DensityTermMax);
        return Math.Clamp(BaseStrength * densityTerm, MinPressure, MaxPressure);
    }

    /// <summary>
    /// The crash tolerance a part uses: its authored pascals when positive; otherwise
    /// <see cref="DeriveCrashTolerance(double, double)"/>.
    /// </summary>
    public static double ResolveCrashTolerance(double authoredPascals, double massKg, double volumeCubicMetres)
    {
        // NaN, zero and negative authored values all mean not authored.
        return !double.IsNaN(authoredPascals) && authoredPascals > 0.0
            ? authoredPascals
            : DeriveCrashTolerance(massKg, volumeCubicMetres);
    }

    /// <summary>The volume, in cubic metres, of an axis-aligned region's bounding box.</summary>
    public static double BoundingBoxVolume(double3 min, double3 max)
    {
        var size = max - min;
        return Math.Abs(size.X) * Math.Abs(size.Y) * Math.Abs(size.Z);
    }

    /// <summary>
    /// The projected area of a box's surface, in square metres, across a direction given in the box's own frame.
    /// </summary>
    public static double ProjectedBoxArea(double3 halfExtents, double3 unitNormalBoxLocal)
    {
        // Four half-extent products give each face's full area; summing weighted absolute normal
        // components counts one face of each opposite pair.
        return 4.0 * ((halfExtents.Y * halfExtents.Z * Math.Abs(unitNormalBoxLocal.X)) +
                      (halfExtents.X * halfExtents.Z * Math.Abs(unitNormalBoxLocal.Y)) +
                      (halfExtents.X * halfExtents.Y * Math.Abs(unitNormalBoxLocal.Z)));
    }

    /// <summary>
    /// The child's share of a pair's summed penetration depth; none when the pair's depth is not positive.
    /// </summary>
    public static double DepthShare(double childSummedDepth, double pairSummedDepth)
    {
        return pairSummedDepth > 0.0 ? childSummedDepth / pairSummedDepth : 0.0;
    }

    /// <summary>A strip's depth weight: its summed normal impulse less what body weight alone delivered to it this frame.</summary>
    public static double StripWeight(double summedPairImpulse, double totalMassKg, double gravitationMagnitude, double frameSeconds)
    {
        // Subtracting at most the impulse itself keeps the weight from going negative when resting
        // weight exceeds the contact impulse.
        return summedPairImpulse - Math.Min(summedPairImpulse, totalMassKg * gravitationMagnitude * frameSeconds);
    }

    /// <summary>One pair's share of a strip's summed impulse.</summary>
    public static double PairShare(double pairImpulse, double summedPairImpulse)
    {
        return summedPairImpulse > 0.0 ? pairImpulse / summedPairImpulse : 0.0;
    }

    /// <summary>Pressure: an impulse arriving over a frame, spread over an area. Degenerate geometry reads as none.</summary>
    public static double ContactPressure(double impactImpulse, double depthShare, double areaSquareMetres, double frameSeconds)
    {
        return areaSquareMetres > 0.0 && frameSeconds > 0.0 ? impactImpulse * depthShare / (areaSquareMetres * frameSeconds) : 0.0;
    }

    /// <summary>A part's contact pressure from its children's summed depth shares and areas.</summary>
    public static double AggregatePartPressure(double impactImpulse, ReadOnlySpan<double> childDepthShares, ReadOnlySpan<double> childAreas, double frameSeconds)
    {
        var totalDepthShare = 0.0;
        for (var i = 0; i < childDepthShares.Length; i++)
        {
            totalDepthShare += childDepthShares[i];
        }

        var totalArea = 0.0;
        for (var i = 0; i < childAreas.Length; i++)
        {
            totalArea += childAreas[i];
        }

        return ContactPressure(impactImpulse, totalDepthShare, totalArea, frameSeconds);
    }

    /// <summary>
    /// The smoothing step toward a frame's part pressure, with a time constant of the part radius over 200; one when that
    /// time constant is not positive.
    /// </summary>
    public static double FilterAlpha(double partRadius, double frameSeconds)
    {
        var period = partRadius / 200.0;
        // A part of radius 2 m has a period of 0.01 s, so a 0.01 s frame closes about 63% of the
        // gap.
        return period > 0.0 ? 1.0 - Math.Exp(-frameSeconds / period) : 1.0;
    }

    /// <summary>One frame's step toward the measured pressure, closing the given share of the gap.</summary>
    public static double AdvanceFilter(double filtered, double pressure, double alpha)
    {
        return filtered + ((pressure - filtered) * alpha);
    }

    /// <summary>One part's summed penetration impulse magnitudes from its geometry's accumulated impulses.</summary>
    public static double SumPenetrationImpulses(ReadOnlySpan<float> accumulatedImpulses)
    {
        // Fewer entries than the two tangent, one twist and one penetration term leave no
        // penetration terms to sum.
        if (accumulatedImpulses.Length < TANGENT_DOF_COUNT + TWIST_DOF_COUNT + 1)
        {
            return 0.0;
        }

        var sum = 0.0;
        // The loop skips the two tangent entries at the front and the twist entry at the end.
        for (var i = TANGENT_DOF_COUNT; i < accumulatedImpulses.Length - 1; i++)
        {
            sum += Math.Abs(accumulatedImpulses[i]);
        }

        return sum;
    }

    /// <summary>
    /// The number of penetration terms a geometry's accumulated impulses carry; never negative.
    /// </summary>
    public static int PenetrationImpulseCount(int accumulatedImpulseCount)
    {
        return Math.Max(0, accumulatedImpulseCount - TANGENT_DOF_COUNT - TWIST_DOF_COUNT);
    }

    /// <summary>A child's share of its strip's depth-weighted contact impulse per unit area.</summary>
    public static double ContactImpulsePerArea(double impactImpulse, double depthShare, double areaSquareMetres)
    {
        return areaSquareMetres > 0.0 ? impactImpulse * depthShare / areaSquareMetres : 0.0;
    }

    /// <summary>Adds a frame's contact impulse per area to an accumulation that decays over the contact decay time.</summary>
    public static double AccumulateContact(double accumulated, double impulsePerArea, double frameSeconds)
    {
        // The accumulation decays by e^(-frame/0.5) per step, e.g. about 0.98 for a 0.01 s frame,
        // before the new impulse is added.
        return (accumulated * Math.Exp(-frameSeconds / ContactDecaySeconds)) + impulsePerArea;
    }

    /// <summary>An accumulated impulse per area converted to pressure over the reference contact interval.</summary>
    public static double AccumulatedPressure(double accumulated)
    {
        return accumulated / ReferenceContactSeconds;
    }

    /// <summary>
    /// A body's velocity change in the physics frame less what the given acceleration delivered over the frame.
    /// </summary>
    public static double3 NonGravitationalVelocityChange(double3 deltaVelocityPhys, double3 disturbanceAccelPhys, double frameSeconds)
    {
        return deltaVelocityPhys - (frameSeconds * disturbanceAccelPhys);
    }

    /// <summary>
    /// A contact point's own velocity change from its body's centre-of-mass velocity change and
    /// angular velocity change in the physics frame: the centre's change plus the angular change's
    /// cross product with the contact's offset from the centre of mass.
    /// </summary>
    public static double3 ContactPointVelocityChange(double3 centreVelocityChange, double3 angularVelocityChange, double3 contactOffsetPhys)
    {
        return centreVelocityChange + double3.Cross(angularVelocityChange, contactOffsetPhys);
    }

    /// <summary>A point's impact speed change in the physics frame: the magnitude of its gravity-free velocity change.</summary>
    public static double ImpactSpeedChange(double3 deltaVelocityPhys, double3 disturbanceAccelPhys, double frameSeconds)
    {
        return NonGravitationalVelocityChange(deltaVelocityPhys, disturbanceAccelPhys, frameSeconds).Length();
    }

    /// <summary>
    /// A contact's impulse clamped to what the total mass decelerating at the given speed change could have delivered.
    /// </summary>
    public static double ArrestingImpulse(double contactImpulse, double totalMassKg, double speedChange)
    {
        return Math.Min(contactImpulse, totalMassKg * Math.Max(0.0, speedChange));
    }

    /// <summary>
    /// The impulse a touchdown could still deposit: the total mass decelerated at its touchdown speed change, less what
    /// was already deposited; never negative.
    /// </summary>
    public static double RemainingTouchdownImpulse(double touchdownSpeedChange, double totalMassKg, double alreadyDeposited)
    {
        return Math.Max(0.0, (totalMassKg * Math.Max(0.0, touchdownSpeedChange)) - alreadyDeposited);
    }

    /// <summary>
    /// Renumbers owners onto dense indices in first-seen order, writing each entry's index with -1 for absent owners. Returns the number of distinct owners.
    /// </summary>
    public static int BuildDenseOwnerIndex<T>(ReadOnlySpan<T> owners, Span<int> ownerIndices, Span<T> distinctOwners) where T : class
    {
        var distinctCount = 0;
        for (var i = 0; i < owners.Length; i++)
        {
            var owner = owners[i];
            if (owner == null)
            {
                ownerIndices[i] = -1;
                continue;
            }

            var denseIndex = -1;
            for (var j = 0; j < distinctCount; j++)
            {
                // Owners are matched by reference, so equal but distinct objects get separate
                // indices; the scan is quadratic in the number of distinct owners.
                if (ReferenceEquals(distinctOwners[j], owner))
                {
                    denseIndex = j;
                    break;
                }
            }

            if (denseIndex < 0)
            {
                denseIndex = distinctCount++;
                // Both output spans must be at least as long as the owner span.
                distinctOwners[denseIndex] = owner;
            }

            ownerIndices[i] = denseIndex;
        }

        return distinctCount;
    }

    /// <summary>
    /// The crash predicate: peak pressure reaching a positive crash tolerance.
    /// </summary>
    public static bool HasFailed(double peakPressure, double crashTolerance)
    {
        // A non-positive tolerance never fails, so zero disables crashing.
        return crashTolerance > 0.0 && peakPressure >= crashTolerance;
    }
}
