using System;

namespace DORDEREN;

/// <summary>
/// Finds where a trajectory first meets a body's surface: the terrain, or the ocean where that is
/// higher.
/// </summary>
public static class TerrainImpactFinder
{
    private const int BISECTIONS = 40;

    /// <summary>
    /// Samples the trajectory every step seconds from start to end (both included) and reports
    /// the first time it comes within toleranceMeters of the surface, refined by bisection
    /// between the last clear sample and the first hit, with the CCF point there. An ocean
    /// radius of 0 means no ocean.
    /// </summary>
    public static bool TryFind<TTrajectory>(
        Celestial body,
        TTrajectory trajectory,
        UniverseTime start,
        UniverseTime end,
        double step,
        out UniverseTime impactTime,
        out double3 impactPositionCcf,
        double oceanRadius,
        double toleranceMeters)
        where TTrajectory : ITerrainTrajectory
    {
        impactTime = UniverseTime.EndOfTime;
        impactPositionCcf = double3.Zero;
        if (!(step > 0.0) || end < start)
            return false;

        var clear = start;
        var time = start;
        while (true)
        {
            if (Hits(body, trajectory, time, oceanRadius, toleranceMeters, out var positionCcf))
            {
                if (time == start)
                {
                    impactTime = time;
                    impactPositionCcf = positionCcf;
                    return true;
                }

                var hit = time;
                for (var i = 0; i < BISECTIONS; i++)
                {
                    var middle = clear + (hit - clear) / 2;
                    if (Hits(body, trajectory, middle, oceanRadius, toleranceMeters, out var middlePosition))
                    {
                        hit = middle;
                        positionCcf = middlePosition;
                    }
                    else
                        clear = middle;
                }

                impactTime = hit;
                impactPositionCcf = positionCcf;
                return true;
            }

            if (time >= end)
                return false;
            clear = time;
            time = UniverseTime.Min(time + step, end);
        }
    }

    private static bool Hits<TTrajectory>(Celestial body, TTrajectory trajectory, UniverseTime time, double oceanRadius, double toleranceMeters, out double3 positionCcf)
        where TTrajectory : ITerrainTrajectory
    {
        positionCcf = trajectory.PositionCcf(time);
        var radius = positionCcf.Length();
        if (!(radius > 0.0))
            return true;
        var surface = body.MeanRadius + body.GetTerrainHeightFromDirCcf(positionCcf / radius, true);
        return radius <= Math.Max(surface, oceanRadius) + toleranceMeters;
    }
}
