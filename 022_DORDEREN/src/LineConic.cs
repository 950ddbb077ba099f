using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Value-type wrapper around a conic orbit (<see cref="Orbit"/> subclass), its parent's EGO
/// position and a scale, plus the true anomalies of the sampled polyline. Default-constructed
/// values report <see cref="IsSet"/> = <c>false</c> and <see cref="TryPositionEgo"/> fails.
/// </summary>
public readonly ref struct LineConic
{
    private readonly Orbit _orbit;
    private readonly double3 _parentEgo;
    private readonly double _scale;
    private readonly ReadOnlySpan<double> _trueAnomalies;

    public LineConic(Orbit orbit, double3 parentEgo, double scale, ReadOnlySpan<double> trueAnomalies)
    {
        _orbit = orbit;
        _parentEgo = parentEgo;
        _scale = scale;
        _trueAnomalies = trueAnomalies;
    }

    public bool IsSet => _orbit != null;
    public double3 ParentEgo => _parentEgo * _scale;

    /// <summary>
    /// Computes the scaled EGO position between the samples <paramref name="segment"/> and
    /// <paramref name="segment"/> + 1, with <paramref name="fraction"/> ∈ [0,1] interpolating the
    /// eccentric anomaly for elliptical and hyperbolic orbits and the true anomaly otherwise.
    /// Returns false on default state, an out-of-range segment or a non-finite result.
    /// </summary>
    public bool TryPositionEgo(int segment, double fraction, out double3 positionEgo)
    {
        positionEgo = default;
        // A segment needs both its start sample and the next one, so the last usable segment is
        // Length - 2.
        if (_orbit == null || segment + 1 >= _trueAnomalies.Length)
        {
            return false;
        }

        var ta0 = new TrueAnomaly(_trueAnomalies[segment]);
        var ta1 = new TrueAnomaly(_trueAnomalies[segment + 1]);

        double3 positionCce;
        if (_orbit is Orbit.Elliptical || _orbit is Orbit.Hyperbolic)
        {
            var ea0 = _orbit.GetEccentricAnomaly(ta0).Value();
            var dEa = _orbit.GetEccentricAnomaly(ta1).Value() - ea0;

            if (!double.IsFinite(ea0) || !double.IsFinite(dEa))
            {
                return false;
            }

            if (_orbit is Orbit.Elliptical)
            {
                // For ellipses the eccentric-anomaly step is wrapped so that a segment crossing
                // periapsis interpolates the short way.
                dEa = MathEx.ToOrbitAngle(dEa);
            }
            positionCce = _orbit.GetPositionCce(new EccentricAnomaly(ea0 + fraction * dEa));
        }
        else
        {
            var ta0v = ta0.Value();
            // The true-anomaly step is wrapped for the same reason before interpolating.
            var dTa = MathEx.ToOrbitAngle(ta1.Value() - ta0v);

            if (!double.IsFinite(ta0v) || !double.IsFinite(dTa))
            {
                return false;
            }

            positionCce = _orbit.GetPositionCce(new TrueAnomaly(ta0v + fraction * dTa));
        }

        // The parent offset is added before scaling, matching ParentEgo.
        positionEgo = (_parentEgo + positionCce) * _scale;
        return double.IsFinite(positionEgo.X) && double.IsFinite(positionEgo.Y) && double.IsFinite(positionEgo.Z);
    }
}
