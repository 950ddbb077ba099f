using System;
using System.Collections.Generic;
using Ellatix.Numerics;
using DORDEREN.Rendering;

namespace DORDEREN;

public partial class Orbit
{
    /// <summary>
    /// Half-open [start, end) index ranges into the cached points, rebuilt by UpdateCachedPoints.
    /// </summary>
    private List<(int rangeStart, int rangeEnd)>? _dangerPointRanges;
    private bool _allPointsInDanger;
    private List<(double3 position, UniverseTime time, bool isDangerStart)>? _dangerArcMarkers;
    /// <summary>
    /// Moves a point recorded at pointTime to where the parent's rotation has carried it by now.
    /// </summary>
    public double3 ProjectToCurrentRotationCce(double3 positionCce, UniverseTime pointTime,
        UniverseTime now, in doubleQuat cce2Cci, in doubleQuat cci2Cce)
    {
        // First transform from CCE to CCI (no rotation yet)
        var ccePosition = positionCce.Transform(cce2Cci);

        // For a celestial parent, rotate the point by the parent's spin over the elapsed time
        if (Parent is Celestial parent)
        {
            var deltaTime = now - pointTime;
            // Spin angle over the elapsed time: 7.29e-5 rad/s over 3600 s is about 0.26 rad,
            // roughly 15°.
            var timeDelta = parent.GetAngularVelocity() * deltaTime.Seconds();
            var (sine, cosine) = Math.SinCos(timeDelta);
            ccePosition = new double3(
                ccePosition.X * cosine - ccePosition.Y * sine,
                ccePosition.X * sine + ccePosition.Y * cosine,
                ccePosition.Z);

            return ccePosition.Transform(cci2Cce);
        }
        else
        {
            // Parents that are not Celestial use their fixed-frame orientation at both times
            // instead of a Z-axis spin.
            var cci = ccePosition.Transform(Parent.GetCcf2Cci(pointTime).Inverse());
            return cci.Transform(doubleQuat.Concatenate(Parent.GetCcf2Cci(now), cci2Cce));
        }
    }

    /// <summary>
    /// Maps a time since periapsis to an absolute time no earlier than minTime.
    /// </summary>
    public bool TryGetDangerPointTime(UniverseTime timeSincePe, UniverseTime minTime, out UniverseTime pointTime)
    {
        pointTime = TimeAtPeriapsis + timeSincePe;
        if (pointTime < minTime)
        {
            // Open orbits pass each point once, so a past point cannot be moved forward.
            if (!IsBound())
                return false;
            // Advances by whole periods: a point at 50 s, minTime 260 s and period 100 s adds 3
            // periods, giving 350 s.
            pointTime = pointTime + Math.Ceiling((minTime - pointTime).Seconds() / Period) * Period;
        }
        return true;
    }

    public void DrawLines(Viewport viewport, double3 currentPositionEgo, UniverseTime startTime, bool joinEnds = true, bool bypassVisibilityCheck = false, bool fadeOpacity = true)
        => DrawLines(viewport, currentPositionEgo, startTime, OrbitLineColor, TrueAnomaly.NaN, TrueAnomaly.NaN, joinEnds, bypassVisibilityCheck, fadeOpacity);

    /// <summary>
    /// Binary searches the cached points for the first stored point whose time since periapsis falls after <paramref name="currentTimeSincePe"/>
    /// (i.e. where the upcoming suffix [index..LineCount) begins). Caller guarantees <c>_cachedPoints != null &amp;&amp; LineCount &gt; 0</c>.
    /// </summary>
    private int FindPointIndexAfter(UniverseTime currentTimeSincePe)
    {
        var cachedPoints = _cachedPoints!.Span;
        var n = LineCount;
        // -1 means no cached point lies after the given time.
        var found = -1;
        if (currentTimeSincePe < cachedPoints[0].TimeSincePe)
        {
            // position is before cache start: search the wrapped region for the first non-positive time after currentTimeSincePe
            int lo = _wrapAroundIndex, hi = n - 1;
            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (cachedPoints[mid].TimeSincePe > 0.0)
                {
                    lo = mid + 1;
                }
                else if (cachedPoints[mid].TimeSincePe > currentTimeSincePe)
                {
                    found = mid;
                    hi = mid - 1;
                }
                else
                {
                    lo = mid + 1;
                }
            }
        }
        else
        {
            // Standard ramp: times increase monotonically from _wrapAroundIndex to the end
            int lo = _wrapAroundIndex, hi = n - 1;
            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (cachedPoints[mid].TimeSincePe > currentTimeSincePe) { found = mid; hi = mid - 1; }
                else lo = mid + 1;
            }
            // Edge: nothing found after the wrap - search the part before it [0, _wrapAroundIndex-1]
            if (_wrapAroundIndex > 0 && found == -1)
            {
                // With no hit after the wrap, the part before the wrap is searched too; it only
                // exists when _wrapAroundIndex > 0.
                lo = 0; hi = _wrapAroundIndex - 1;
                while (lo <= hi)
                {
                    int mid = lo + (hi - lo) / 2;
                    if (cachedPoints[mid].TimeSincePe > currentTimeSincePe) { found = mid; hi = mid - 1; }
                    else lo = mid + 1;
                }
            }
        }

        return found;
    }
}
