/*
 * Estimates how soon two bodies could touch under constant closing speed and acceleration, and
 * bounds the acceleration that two distant masses induce.
 */
namespace DORDEREN;

public static class PairFreeFlight
{
    public const double ContactMarginMeters = 2.0;
    public const double NearContactRadiusFactor = 4.0;
    public const double TidalSafetyFactor = 2.0;

    public static void ComputeApproach(
        double centerDistance,
        double combinedRadius,
        double closingSpeed,
        double relativeAccel,
        double contactDt,
        bool contactsSuppressed,
        out double freeFlightTime,
        out bool nearContact)
    {
        // Surface gap minus a 2 m margin, floored at zero.
        var separation = Math.Max(centerDistance - combinedRadius - ContactMarginMeters, 0.0);

        nearContact = separation <= Math.Max(NearContactRadiusFactor * combinedRadius, closingSpeed * contactDt);

        freeFlightTime = double.PositiveInfinity;
        if (contactsSuppressed) return;

        // Root of s = v t + a t²/2, written without dividing by a. For example, s=100, v=10, a=0
        // gives tau 20 and t 10 s. A NaN or non-positive tau keeps infinity.
        var tau = closingSpeed + Math.Sqrt((closingSpeed * closingSpeed) + (2.0 * relativeAccel * separation));
        if (tau > 0.0) freeFlightTime = (2.0 * separation) / tau;
    }

    public static double ComputeTidalAccelBound(
        double mu,
        double centerDistance,
        double parentDistanceA,
        double parentDistanceB)
    {
        var tidalParent = Math.Max(Math.Min(parentDistanceA, parentDistanceB), 1.0);
        var tidal = (4.0 * mu * centerDistance) / (tidalParent * tidalParent * tidalParent);
        var selfMu = (mu / (parentDistanceA * parentDistanceA)) + (mu / (parentDistanceB * parentDistanceB));
        // For example, mu 8, distance 1, parents at 2 and 4: tidal 4, selfMu 2.5, so the result is
        // 2.5.
        return Math.Min(tidal, selfMu);
    }
}
