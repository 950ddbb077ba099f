/*
 * Keeps the orbit-averaged belt dose and field modifiers from the last TryGet call and reuses them
 * while later inputs stay close. The magnetosphere must be the same instance and the orbital
 * elements exactly equal, while the sun direction and field state may drift within tolerances. Any
 * miss first stores the new inputs, then calls Radiation.ComputeOrbitAverage once and increments
 * Rebuilds.
 */
using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Most-recent-orbit cache of the time-averaged belt/field modifiers.
/// The average is recomputed only when the orbit, the magnetosphere, the sun direction or the field state
/// moves past its tolerance.
/// </summary>
public class OrbitDoseAverageCache {
    /// <summary>
    /// _magnetosphere starts null, so a first call given a magnetosphere fails the reference check
    /// and rebuilds before the other stored fields are compared.
    /// </summary>
    private MagnetosphereReference? _magnetosphere;
    private double _mu;
    private double _semiMajorAxis;
    private double _eccentricity;
    private double _inclination;
    private double _longitudeOfAscendingNode;
    private double _argumentOfPeriapsis;
    private double3 _sunDirectionCci;
    private FieldState _field;
    private OrbitDoseAverage _average;

    /// <summary>Integrals performed since construction.</summary>
    public int Rebuilds { get; private set; }

    /// <summary>
    /// Returns the cached average when the inputs still match, else rebuilds it.
    /// False for orbits that are not elliptical.
    /// </summary>
    public bool TryGet(Orbit orbit, MagnetosphereReference magnetosphere, double bodyRadius,
        double3 sunDirectionCci, in FieldState field, out OrbitDoseAverage average) {
        // Non-elliptical orbits return before the cache is read or written, so they leave the
        // stored average and Rebuilds unchanged.
        if (!orbit.IsElliptical()) {
            average = default;
            return false;
        }

        if (!IsCached(orbit, magnetosphere, sunDirectionCci, in field)) {
            _magnetosphere             = magnetosphere;
            _mu                        = orbit.Mu;
            _semiMajorAxis             = orbit.SemiMajorAxis;
            _eccentricity              = orbit.Eccentricity;
            _inclination               = orbit.Inclination;
            _longitudeOfAscendingNode  = orbit.LongitudeOfAscendingNode;
            _argumentOfPeriapsis       = orbit.ArgumentOfPeriapsis;
            _sunDirectionCci           = sunDirectionCci;
            _field                     = field;
            // bodyRadius is passed to the computation but is not stored or compared, so a changed
            // radius alone does not trigger a rebuild.
            _average                   = Radiation.ComputeOrbitAverage(
                orbit, magnetosphere, bodyRadius, sunDirectionCci, in field);
            Rebuilds++;
        }

        average = _average;
        return true;
    }

    private bool IsCached(Orbit orbit, MagnetosphereReference magnetosphere,
        double3 sunDirectionCci, in FieldState field) {
        // This is an identity check, not value equality: an equal but distinct magnetosphere
        // instance forces a rebuild.
        if (!ReferenceEquals(magnetosphere, _magnetosphere))                return false;
        // The orbital elements use exact equality, so any change, however small, rebuilds, and a
        // NaN element never matches.
        if (orbit.Mu != _mu || orbit.SemiMajorAxis != _semiMajorAxis
            || orbit.Eccentricity != _eccentricity || orbit.Inclination != _inclination
            || orbit.LongitudeOfAscendingNode != _longitudeOfAscendingNode
            || orbit.ArgumentOfPeriapsis != _argumentOfPeriapsis)           return false;

        // The exact-equality test skips the dot product for an unchanged vector. For unit vectors
        // the dot is the cosine of the angle between the old and new sun directions, and the
        // average is kept while it is at least ORBIT_AVERAGE_SUN_TOLERANCE_COS.
        if (sunDirectionCci != _sunDirectionCci
            && double3.Dot(sunDirectionCci, _sunDirectionCci) < Radiation.ORBIT_AVERAGE_SUN_TOLERANCE_COS)
            return false;

        // This is a relative tolerance of 1%. With a stored magnetopause L of 10, values from 9.9
        // to 10.1 keep the cache.
        if (Math.Abs(field.MagnetopauseL - _field.MagnetopauseL) > 0.01 * _field.MagnetopauseL)       return false;
        // The cutoff shift uses a fixed absolute tolerance rather than a relative one.
        if (Math.Abs(field.CutoffShift - _field.CutoffShift) > 0.004363323129985824)                    return false;
        // The outer belt scale is compared by absolute log ratio, so growth and shrinkage by the
        // same factor count alike. For example, 2.0 against a stored 1.0 gives |ln 2| ≈ 0.69, the
        // same as 0.5 against 1.0.
        return Math.Abs(Math.Log(field.OuterBeltScale / _field.OuterBeltScale)) <= Radiation.ORBIT_AVERAGE_OUTER_BELT_TOLERANCE;
    }
}
