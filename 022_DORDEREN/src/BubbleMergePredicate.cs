using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Closest-approach test behind the bubble merge/split predicates:
/// classifies a pair as Uncleared, Cleared (with a clear-until time), or Imminent.
/// </summary>
public static class BubbleMergePredicate
{
    public enum Verdict : byte
    {
        /// <summary>Insufficient evidence of separation; treated as a contact candidate.</summary>
        Uncleared = 0,

        /// <summary>Provably separating through a horizon.</summary>
        Cleared = 1,

        /// <summary>Close approach predicted within the frame.</summary>
        Imminent = 2,
    }

    /// <summary>
    /// Free-flight state of one vehicle at a common epoch.
    /// </summary>
    public struct BubbleState
    {
        /// <summary>CCI position at the common epoch.</summary>
        public double3 PositionCci;

        /// <summary>CCI velocity at the common epoch.</summary>
        public double3 VelocityCci;

        /// <summary>Bounding radius.</summary>
        public double EnvelopeRadius;

        /// <summary>Residual velocity spread.</summary>
        public double VelocitySpread;

        /// <summary>Maximum powered contribution to CCI acceleration over the horizon.</summary>
        public double ThrustAccelBound;

        /// <summary>Distance to the central body.</summary>
        public double ParentDistance;

        /// <summary>Whether the bubble currently coasts on rails (eligible for the analytic path).</summary>
        public bool IsRailsCoasting;

        /// <summary>Radial envelope shell minimum, for the both-coasting disjointness test.</summary>
        public double ShellMinRadius;

        /// <summary>Radial envelope shell maximum, for the both-coasting disjointness test.</summary>
        public double ShellMaxRadius;
    }

    /// <summary>Lookahead window for the analytic test, in frames.</summary>
    public const double AnalyticHorizonFrames = 4;

    /// <summary>Upper bound on sampled intervals of the analytic horizon search.</summary>
    private const int MaxAnalyticIntervals = 64;

    /// <summary>
    /// Merge gate: true when a close approach is predicted within the frame.
    /// </summary>
    public static bool ShouldMergeBy(
        UniverseTime time,
        double mu,
        in BubbleState a,
        in BubbleState b,
        Orbit? railsOrbitA,
        Orbit? railsOrbitB,
        UniverseTime frameStart,
        out UniverseTime clearUntil,
        out bool cacheClearance)
    {
        clearUntil = UniverseTime.BeginningOfTime;
        cacheClearance = false;
        // This is the number of seconds from frameStart to time, and every test below uses it as
        // the window length.
        var resolvedStart = (time - frameStart).Seconds();
        var verdict = EvaluateLinear(in a, in b, mu, resolvedStart, out var clearedFor);
        if (verdict == Verdict.Cleared)
        {
            // A linear clearance is reported but never cached; only the rails paths set
            // cacheClearance.
            clearUntil = frameStart + clearedFor;
        }

        // The rails tests run only when the linear test could not decide and both bubbles coast,
        // so a linear Imminent always stands.
        if (verdict == Verdict.Uncleared && a.IsRailsCoasting && b.IsRailsCoasting)
        {
            if (AreShellsDisjoint(in a, in b))
            {
                // Both on rails with disjoint radial envelope shells: no time-dependent event exists.
                verdict = Verdict.Cleared;
                clearUntil = UniverseTime.EndOfTime;
                cacheClearance = true;
            }
            else if (railsOrbitA is not null && railsOrbitB is not null)
            {
                // Both on rails: analytic scan over per-orbit intervals.
                verdict = EvaluateAnalytic(
                    railsOrbitA, railsOrbitB, a.EnvelopeRadius + b.EnvelopeRadius, frameStart, resolvedStart,
                    out clearUntil);
                cacheClearance = verdict == Verdict.Cleared;
            }
        }

        // Only Imminent requests a merge; Uncleared and Cleared both return false and differ only
        // in clearUntil.
        return verdict == Verdict.Imminent;
    }

    /// <summary>
    /// Linear closest-approach test over the window.
    /// </summary>
    public static Verdict EvaluateLinear(
        in BubbleState a,
        in BubbleState b,
        double mu,
        double windowDt,
        out double clearedForDt)
    {
        clearedForDt = 0;
        var relativePosition = b.PositionCci - a.PositionCci;
        var relativeVelocity = b.VelocityCci - a.VelocityCci;
        // The pair bounds are the sums of both bubbles' bounds.
        var envelopeRadius = a.EnvelopeRadius + b.EnvelopeRadius;
        var velocitySpread = a.VelocitySpread + b.VelocitySpread;
        var thrustAccelBound = a.ThrustAccelBound + b.ThrustAccelBound;

        var separation = relativePosition.Length();
        var closingSpeed = relativeVelocity.Length();

        var tidalAccelBound = thrustAccelBound +
                              PairFreeFlight.ComputeTidalAccelBound(mu, separation, a.ParentDistance,
                                  b.ParentDistance);
        PairFreeFlight.ComputeApproach(separation, envelopeRadius,
            closingSpeed + velocitySpread, tidalAccelBound, 0.0, false,
            out var entryTime, out var itPasses);
        if (itPasses)
        {
            return Verdict.Imminent;
        }

        // The closest-approach time is the instant minimizing separation distance along the
        // linear relative motion.
        var bracketT = closingSpeed > 0
            ? Math.Max(-double3.Dot(relativePosition, relativeVelocity) / (closingSpeed * closingSpeed), 0.0)
            : 0.0;
        var bracketDistance = (relativePosition + bracketT * relativeVelocity).Length();
        // The pair is Imminent if that minimum falls inside the window and comes within the
        // combined radius plus a 2.0 margin plus spread growth; for example, radii 5 and 3, spread
        // 0.1 and t* = 10 give 8 + 2 + 1 = 11.
        if (bracketT <= windowDt && bracketDistance <= envelopeRadius + 2.0 + velocitySpread * bracketT)
        {
            return Verdict.Imminent;
        }

        PairFreeFlight.ComputeApproach(bracketDistance, envelopeRadius, velocitySpread,
            tidalAccelBound, 0.0, false, out var bracketTime, out var bracketOverlap);
        // The pair is cleared when the later of the two approach times lies beyond the window, and
        // that later time becomes the clearance length.
        if (Math.Max(entryTime, bracketTime) > windowDt)
        {
            clearedForDt = Math.Max(entryTime, bracketTime);
            return Verdict.Cleared;
        }

        // With any thrust the pair is treated as Imminent; without thrust it stays Uncleared so
        // the rails tests may still clear it.
        return thrustAccelBound > 0 ? Verdict.Imminent : Verdict.Uncleared;
    }

    /// <summary>
    /// Radial envelope-shell disjointness.
    /// </summary>
    public static bool AreShellsDisjoint(in BubbleState a, in BubbleState b)
    {
        // Shells are disjoint when one ends more than the combined radii plus 2.0 below the other;
        // for example, shells [7000,7010] and [7020,7030] with radii 3 and 2 give 7010 + 7 = 7017
        // < 7020.
        var margin = a.EnvelopeRadius + b.EnvelopeRadius + 2.0;
        return a.ShellMaxRadius + margin < b.ShellMinRadius ||
               b.ShellMaxRadius + margin < a.ShellMinRadius;
    }

    /// <summary>
    /// Analytic closest-approach scan over per-orbit sampling intervals up to the horizon,
    /// clamped at MaxAnalyticIntervals.
    /// </summary>
    private static Verdict EvaluateAnalytic(
        Orbit orbitA,
        Orbit orbitB,
        double combinedRadius,
        UniverseTime frameStart,
        double windowDt,
        out UniverseTime clearUntil)
    {
        clearUntil = UniverseTime.BeginningOfTime;
        // The scan covers AnalyticHorizonFrames windows, and any separation below standoff (four
        // times the combined radius plus 2.0) prevents a full-horizon clearance.
        var horizon = AnalyticHorizonFrames * windowDt;
        var standoff = 4 * combinedRadius + 2.0;
        // Intervals are at most half the shorter period. A non-finite or non-positive period, or
        // more than MaxAnalyticIntervals intervals, falls back to horizon / 64; for example,
        // periods of 0.1 s and a 4 s horizon would need 80 intervals, so 0.0625 s is used instead
        // of 0.05 s.
        var maxInterval = 0.5 * Math.Min(orbitA.Period, orbitB.Period);
        if (double.IsFinite(maxInterval) is false || maxInterval <= 0 || horizon / maxInterval > MaxAnalyticIntervals)
        {
            maxInterval = horizon / MaxAnalyticIntervals;
        }

        var minSeparation = SeparationAt(orbitA, orbitB, frameStart);
        var minTime = frameStart;
        var elapsed = 0.0;
        // With windowDt = 0 the horizon is 0 and the loop does not run, so only the frameStart
        // separation is judged.
        while (elapsed < horizon)
        {
            var intervalEnd = Math.Min(elapsed + maxInterval, horizon);
            var startTime = frameStart + elapsed;
            var endTime = frameStart + intervalEnd;
            var interval = new PatchCalcData
            {
                FirstOrbit = orbitA,
                SecondOrbit = orbitB,
                StartTime = startTime,
                EndTime = endTime,
                ClosestTime = frameStart + 0.5 * (elapsed + intervalEnd),
                StartDelta = (endTime - startTime) / 2,
                Threshold = 1e-4,
                MaxIterations = 100,
            };

            var approach = PatchedConic.FindClosestApproach(interval, out var approachSeparation);
            // The solver may return no time, and its result is taken only when it lowers the
            // minimum.
            if (approach.HasValue && approachSeparation < minSeparation)
            {
                minSeparation = approachSeparation;
                minTime = approach.GetValueOrDefault();
            }

            var sweepSeparation = SeparationAt(orbitA, orbitB, endTime);
            if (sweepSeparation < minSeparation)
            {
                // Exact interval endpoint; captures minima the solver did not return.
                minSeparation = sweepSeparation;
                minTime = endTime;
            }

            elapsed = intervalEnd;
        }

        // No sample came within standoff, so the pair is clear through the whole horizon.
        if (minSeparation >= standoff)
        {
            clearUntil = frameStart + horizon;
            return Verdict.Cleared;
        }

        if (minTime <= frameStart + windowDt)
        {
            return Verdict.Imminent;
        }

        // Otherwise the pair is clear until one window before the predicted minimum, but never
        // before the frame's end; for example, windowDt 0.1 and a minimum 0.35 s in give
        // frameStart + 0.25.
        clearUntil = UniverseTime.Max(frameStart + windowDt, minTime - windowDt);
        return Verdict.Cleared;
    }

    private static double SeparationAt(Orbit orbitA, Orbit orbitB, UniverseTime time) =>
        (orbitA.GetStateVectorsAt(time).PositionCci - orbitB.GetStateVectorsAt(time).PositionCci).Length();
}
