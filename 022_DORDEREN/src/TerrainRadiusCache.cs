using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Remembers the last terrain radius sampled in a simulation context, keyed by sample
/// direction, so a context can reuse it for a caller that lands within tolerance instead
/// of paying for another <see cref="Celestial.GetTerrainHeightFromDirCcf"/> sample.
/// </summary>
public struct TerrainRadiusCache
{
    /// <summary>
    /// Allowed positional drift between sample and request, in meters.
    /// </summary>
    public const double ToleranceMeters = 0.5d;

    /// <summary>
    /// Sample arc, in meters, used where the terrain has not been measured.
    /// </summary>
    public const double UnmeasuredSampleArcMeters = 0.25d;

    Celestial? _sampledBody;
    double3 _sampleDirCcf;
    double _sampleRadius;

    /// <summary>
    /// Largest arc a cached sample may drift before it is re-taken: the tolerance scaled by
    /// the footprint radius over the height span, capped at the footprint radius.
    /// </summary>
    public static double ComputeSampleArcMeters(double heightSpanMeters, double footprintRadiusMeters) =>
        Math.Min(ToleranceMeters * footprintRadiusMeters / heightSpanMeters, footprintRadiusMeters);

    /// <summary>
    /// Terrain radius at the given unit direction: reused while the held sample sits within
    /// <paramref name="maxSampleArcMeters"/> of the request, otherwise re-sampled and held.
    /// Bodies without a heightmap return the exact mean radius and are never cached.
    /// </summary>
    public double ComputeRadiusCcf(Celestial celestial, double3 terrainDirCcf, double maxSampleArcMeters)
    {
        // The arc is converted to a chord on the unit sphere, which for small arcs equals arc
        // divided by radius.
        var maxDirError = maxSampleArcMeters / celestial.MeanRadius;
        // A sample from a different body is never reused, even when the directions match.
        if (ReferenceEquals(_sampledBody, celestial))
        {
            var gap = terrainDirCcf - _sampleDirCcf;
            if (gap.LengthSquared() <= maxDirError * maxDirError)
            {
                return _sampleRadius;
            }
        }

        var radius = celestial.MeanRadius + celestial.GetTerrainHeightFromDirCcf(terrainDirCcf, true);
        // Without a heightmap there is nothing to cache, so any earlier held sample stays in
        // place.
        if (!celestial.HasTerrainHeightmap)
        {
            return radius;
        }

        _sampledBody = celestial;
        _sampleDirCcf = terrainDirCcf;
        _sampleRadius = radius;
        return radius;
    }
}
