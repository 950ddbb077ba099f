using Ellatix.Numerics;
using System;

namespace DORDEREN;

using SW = SpaceWeather;

/// <summary>
/// Computes basic non-impulsive coronal mass ejection travel.
/// </summary>
public static class CmeFlight
{
    /// <summary>
    /// The bulk drag-per-kilometer coefficient for a nominal-width CME of 1e12 kg.
    /// </summary>
    public const double MEDIAN_DRAG_PER_KILOMETER = 2e-8;

    /// <summary>
    /// The distance in stellar radii that the cme expansion is moving at a fixed rate
    /// before it starts to feel the effects of drag from initial kinetic mass.
    /// </summary>
    public const double DRAG_START_RADII = 20;

    // Bisection tolerance, in seconds.
    private const double ARRIVAL_TOLERANCE_SECONDS = 1e-3;

    /// <summary>
    /// Computes the drag-per-kilometer coefficient for the given erupted mass and width.
    /// </summary>
    public static double ComputeDragPerKilometer(in Eruption eruption)
    {
        // Width is scaled against a reference of pi/6 radians (30 degrees), so drag grows with the
        // square of the width ratio and falls inversely with mass; a 60-degree, 1e12 kg eruption
        // gives 4 times the median coefficient.
        double ratio = eruption.Width / 0.5235987755982988;
        return MEDIAN_DRAG_PER_KILOMETER * ratio * ratio * 1e12 / eruption.Mass;
    }

    /// <summary>
    /// Computes the coronal mass ejection distance from the star at the given absolute time.
    /// </summary>
    /// <returns>The radial distance of the front from the CME origin, in meters; zero when the time is at or before <see cref="Eruption.Seconds"/>.</returns>
    public static double GetFrontDistance(SW weather, in Eruption eruption, double starRadius, double seconds, out double speedKilometersPerSecond)
    {
        double initialSpeed = eruption.SpeedKilometersPerSecond;
        speedKilometersPerSecond = initialSpeed;

        // The negated comparison also sends a NaN time difference to the zero-distance branch.
        double dt = seconds - eruption.Seconds;
        if (!(dt > 0))
        {
            return 0;
        }
        // Reference values.
        double r0 = starRadius / 1000; // CME start distance (km)
        double r_t = DRAG_START_RADII * r0; // Transition radius (km)

        // Inner phase: constant speed.
        double t_enter_phase2 = (r_t - r0) / initialSpeed;
        // Below the transition the front coasts at the initial speed; at 20 radii the drag phase
        // starts from exactly r_t, so distance stays continuous.
        if (dt < t_enter_phase2)
        {
            double r = r0 + initialSpeed * dt;
            return r * 1000;
        }
        else
        {
            // Drag phase: v = w + (v0 - w) / (1 + γ |v0 - w| t),
            // γ = drag-per-kilometer coefficient, v0 = initial speed, w = wind speed.

            double t = dt - t_enter_phase2;
            double w = weather.WindSpeedKilometersPerSecond;
            double relativeSpeed = initialSpeed - w;
            double γ = ComputeDragPerKilometer(eruption);
            // The absolute value keeps the denominator at 1 or more for both fast and slow
            // eruptions, so speed relaxes toward the wind speed from either side.
            double den = 1.0 + γ * Math.Abs(relativeSpeed) * t;

            speedKilometersPerSecond = w + relativeSpeed / den;

            // This is the time integral of the drag-phase speed; the sign of the relative speed
            // makes a front slower than the wind lag behind pure wind travel.
            double r = (r_t +
                Math.Sign(relativeSpeed) * Math.Log(den) / γ +
                w * t);
            return r * 1000.0;
        }
    }

    /// <summary>
    /// Solves the time at which the CME reaches the given distance from the star.
    /// </summary>
    /// <returns>True if <paramref name="distance"/> lies beyond the star's radius.</returns>
    public static bool TryGetArrival(
        SW weather, in Eruption eruption, double starRadius, double distance, out double arrivalSeconds, out double arrivalSpeedKilometersPerSecond)
    {
        arrivalSeconds = double.NaN;
        arrivalSpeedKilometersPerSecond = double.NaN;

        // A distance at or inside the star's surface, or NaN, has no arrival time.
        if (!(distance > starRadius))
        {
            return false;
        }

        // Double the upper bound until the front passes the distance ...
        double min = 0;
        // The search starts with a one-day bracket and doubles it; min keeps the last bound known
        // to fall short, so the root stays between min and max.
        double max = 86400;
        for (; GetFrontDistance(weather, in eruption, starRadius, eruption.Seconds + max, out _) < distance; max *= 2)
        {
            min = max;
        }
        // ... and bisect them.
        while (max - min > ARRIVAL_TOLERANCE_SECONDS)
        {
            double mid = 0.5 * (min + max);
            double seconds = eruption.Seconds + mid;
            if (GetFrontDistance(weather, in eruption, starRadius, seconds, out _) < distance)
            {
                min = mid;
            }
            else
            {
                max = mid;
            }
        }
        // ... and update.
        arrivalSeconds = eruption.Seconds + max;
        GetFrontDistance(weather, in eruption, starRadius, arrivalSeconds, out arrivalSpeedKilometersPerSecond);

        return true;
    }

    /// <summary>
    /// Computes how far off-axis a body is, in eruption half-widths, at the current flight position.
    /// </summary>
    /// <param name="bodyFromStarEcl">
    /// Position of the body relative to the star, in ecliptic axes, meters. Not required to be normalized.
    /// </param>
    /// <returns>
    /// The angle between the body and the eruption axis, divided by
    /// half the eruption's <see cref="Eruption.Width"/>. Zero when the body lies directly on the
    /// eruption axis; 1.0 when the body is exactly at the half-width.
    /// </returns>
    public static double GetAimOffset(SW weather, in Eruption eruption, double3 bodyFromStarEcl)
    {
        double lengthMeters = bodyFromStarEcl.Length();
        // A zero-length or NaN position has no direction; it is treated as on-axis.
        if (!(lengthMeters > 0))
        {
            return 0;
        }

        double3 eruptionDirectionEcl = EruptionHistory.GetDirectionEcl(weather, eruption);
        double cosineOffAxis = double3.Dot(eruptionDirectionEcl, bodyFromStarEcl / lengthMeters);
        // The clamp keeps rounding in the dot product from sending Acos out of its domain and
        // returning NaN.
        double offAxisAngleRadians = Math.Acos(Math.Clamp(cosineOffAxis, -1.0, 1.0));

        return (2 * offAxisAngleRadians) / eruption.Width;
    }
}
