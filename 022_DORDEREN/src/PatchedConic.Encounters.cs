using System;

namespace DORDEREN;

public partial class PatchedConic
{
    public IOrbiter ClosestApproachBody => ClosestApproach?.Body;

    /// <summary>
    /// Local minimum of the separation of the two orbits near ClosestTime: a pattern search that
    /// starts StartDelta either side and halves its step until neither neighbour is closer by
    /// more than Threshold meters. It stays inside StartTime..EndTime when an end is given.
    /// Null when the separation cannot be computed.
    /// </summary>
    public static UniverseTime? FindClosestApproach(PatchCalcData data, out double closestDistance)
    {
        closestDistance = double.NaN;
        var first = data.FirstOrbit;
        var second = data.SecondOrbit;
        if (first == null || second == null)
            return null;

        var start = data.StartTime;
        var end = data.EndTime > start ? data.EndTime : UniverseTime.EndOfTime;
        var time = UniverseTime.Min(UniverseTime.Max(data.ClosestTime, start), end);
        var step = Math.Abs(data.StartDelta.Seconds());
        if (!(step > 0.0) || !double.IsFinite(step))
            step = 1.0;

        var distance = Separation(first, second, time);
        for (var i = 0; i < data.MaxIterations && !double.IsNaN(distance); i++)
        {
            var earlier = UniverseTime.Max(time - step, start);
            var later = UniverseTime.Min(time + step, end);
            var earlierDistance = Separation(first, second, earlier);
            var laterDistance = Separation(first, second, later);
            if (earlierDistance < distance && earlierDistance <= laterDistance)
            {
                time = earlier;
                distance = earlierDistance;
            }
            else if (laterDistance < distance)
            {
                time = later;
                distance = laterDistance;
            }
            else
            {
                // Neither side is closer: converged once both sides are within the threshold.
                if (Math.Min(earlierDistance, laterDistance) - distance < data.Threshold)
                    break;
                step *= 0.5;
            }
        }

        if (double.IsNaN(distance))
            return null;
        closestDistance = distance;
        return time;
    }

    private static double Separation(Orbit first, Orbit second, UniverseTime time)
        => (first.GetStateVectorsAt(time).PositionCci - second.GetStateVectorsAt(time).PositionCci).Length();

    /// <summary>
    /// The time this patch's orbit enters the sphere of influence of data.SecondBody before the
    /// closest approach at data.ClosestTime: found by stepping back from the approach until
    /// outside, then bisecting. A patch that starts inside enters at its start. False when the
    /// approach stays outside the sphere.
    /// </summary>
    private bool FindSoiBoundary(PatchCalcData data, out double searchRadius, out UniverseTime soiEncounterEpoch)
    {
        soiEncounterEpoch = UniverseTime.EndOfTime;
        searchRadius = data.SecondBody.SphereOfInfluence;
        if (data.SecondBody is not IOrbiter body)
            return false;

        var radius = searchRadius;
        double Distance(UniverseTime t) => Separation(Orbit, body.Orbit, t);

        var inside = data.ClosestTime;
        if (!(Distance(inside) <= radius))
            return false;
        if (Distance(StartTime) <= radius)
        {
            soiEncounterEpoch = StartTime;
            return true;
        }

        // Steps of a tenth of the time to cross the sphere at the approach speed.
        var relativeSpeed = (Orbit.GetStateVectorsAt(inside).VelocityCci - body.Orbit.GetStateVectorsAt(inside).VelocityCci).Length();
        var step = 0.1 * radius / Math.Max(relativeSpeed, 1e-3);
        var outside = inside;
        while (true)
        {
            outside = UniverseTime.Max(outside - step, StartTime);
            if (Distance(outside) > radius)
                break;
            inside = outside;
            if (outside <= StartTime)
            {
                soiEncounterEpoch = StartTime;
                return true;
            }
        }

        for (var i = 0; i < MAX_ITERATIONS && (inside - outside).Seconds() > 1e-6; i++)
        {
            var middle = outside + (inside - outside) / 2;
            if (Distance(middle) > radius)
                outside = middle;
            else
                inside = middle;
        }

        soiEncounterEpoch = inside;
        return true;
    }

    /// <summary>
    /// Adds this patch's closest approaches to the target, one per revolution of a closed orbit
    /// (or one per window of an open one), from the patch start to its end; an open-ended patch is
    /// searched for one synodic period, or the escape time of an open orbit, after which the
    /// answer may change and expiryGameTime is lowered to that point.
    /// </summary>
    private void FindClosestApproaches(Span<Encounter> approaches, ref int count, IOrbiter target, ref UniverseTime expiryGameTime)
    {
        var orbit = Orbit;
        var targetOrbit = target.Orbit;
        double window;
        if (!EndTime.IsEndOfTime())
            window = (EndTime - StartTime).Seconds();
        else
        {
            window = orbit.IsBound() && targetOrbit.IsBound()
                ? CalculateSynodicPeriod(orbit, targetOrbit)
                : CalculateHyperbolicTimeLimit(orbit, targetOrbit);
            // Identical periods never repeat their geometry; one revolution of each covers it.
            if (!double.IsFinite(window))
                window = Math.Max(orbit.Period, targetOrbit.Period);
            if (!double.IsFinite(window))
                return;
            expiryGameTime = UniverseTime.Min(expiryGameTime, StartTime + window);
        }

        if (!(window > 0.0))
            return;

        var chunk = orbit.IsBound() ? Math.Min(orbit.Period, window) : window;
        Span<CatchCandidate> candidates = stackalloc CatchCandidate[1];
        for (var begin = 0.0; begin < window && count < approaches.Length; begin += chunk)
        {
            var found = 0;
            ConjunctionAssessment.CatchViaClosestApproach(candidates, ref found, orbit, targetOrbit, StartTime + begin, Math.Min(chunk, window - begin));
            if (found == 0)
                continue;

            var candidate = candidates[0];
            var trueAnomaly = orbit.GetTrueAnomaly(orbit.GetTimeSincePeriapsisThisOrbit(candidate.GameTime));
            approaches[count++] = new Encounter(target, candidate.GameTime, candidate.Distance, trueAnomaly);
        }
    }
}
