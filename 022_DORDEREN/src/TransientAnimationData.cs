/*
 * Turns a transient's curves into fixed-size lookup data. Build walks 128 equal time steps and
 * integrates the velocity curve into a running distance. It also records the largest expansion
 * value it sampled.
 */
using System;
using System.Linq;

namespace DORDEREN;

/// <summary>
/// Precomputed transient animation data for performance.
/// </summary>
public class TransientAnimationData
{
    public const int TRANSIENT_DATA_DIMENSION = 128;
    /// <summary>
    /// Cumulative distance after each step, so index i holds the distance covered by the end of
    /// step i.
    /// </summary>
    double[] _distanceReachedOverLifetime = new double[TRANSIENT_DATA_DIMENSION];
    /// <summary>
    /// Stays 0 when every sampled expansion is negative, because the running maximum starts at 0.
    /// </summary>
    double _maxExpansionMultiplierOverLifetime = 0;
    public double[] DistanceReachedOverLifetime => _distanceReachedOverLifetime;
    /// <summary>
    /// Last element gives total physical distance.
    /// </summary>
    public double TotalPhysicalLength => _distanceReachedOverLifetime.Last();
    public double MaxExpansionMultiplierOverLifetime => _maxExpansionMultiplierOverLifetime;

    public void Build(Transient transient)
    {
        int len = TRANSIENT_DATA_DIMENSION;
        // Example: a 0.15 s duration gives 0.15 / 128 ≈ 0.00117 s per step; a zero duration makes
        // every distance 0.
        double timeStep = transient.Duration.GetSeconds() / len;
        double totalPhysicalLength = 0;
        _maxExpansionMultiplierOverLifetime = 0;
        for (int i = 0; i < len; i++)
        {
            // Sample at the midpoint of each step.
            double p = ((double)i + 0.5) / len;
            // The first sample is at p = 0.5 / 128 ≈ 0.0039 and the last at ≈ 0.9961, so the
            // curves are never read exactly at 0 or 1.
            double expansion = transient.ExpansionCurve.Evaluate(p);
            double velocity = transient.VelocityCurve.Evaluate(p);
            // Midpoint-rule integration: with a constant velocity v, the last element comes to v ×
            // duration.
            totalPhysicalLength += velocity * timeStep;
            _distanceReachedOverLifetime[i] = totalPhysicalLength;
            _maxExpansionMultiplierOverLifetime = Math.Max(_maxExpansionMultiplierOverLifetime, expansion);
        }
    }
}
