using System;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN
{
    public abstract partial class Orbit
    {
        public partial class Elliptical : Bound
        {
            // Tolerance for the Newton-Raphson iteration convergence.
            private const double TOLERANCE = 1e-10;


            public Elliptical(IParentBody primaryBody, OrbitData orbit, byte4 orbitLineColor) : base(primaryBody,
                orbit,
                orbitLineColor)
            {
            }

            /// <summary>
            /// Solves Kepler's equation M = E - e * sin(E) for the eccentric anomaly (E) with Newton-Raphson iteration.
            /// </summary>
            /// <param name="ma">The mean anomaly in radians (M). If NaN, returns EccentricAnomaly.NaN. Normalized to [0, 2π].</param>
            /// <param name="eccentricity">The orbital eccentricity (e), constrained to [0, 1) for closed orbits.</param>
            /// <param name="maxIter">Maximum allowed iterations to prevent infinite loops (default: 50).</param>
            /// <returns>The eccentric anomaly (E) in radians.</returns>
            [SkipLocalsInit]
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static EccentricAnomaly SolveKepler(MeanAnomaly ma, double eccentricity, int maxIter = 50)
            {
                // orbit angle mod to [0, 2π] for numerical stability.
                var mRad = MathEx.ToCompassAngle(ma.Value());

                // M was wrapped to [0, 2π] so the cube-root guess for e ≥ 0.8 never gets a
                // negative base, where Math.Pow returns NaN. A NaN M comes back as NaN.
                if (double.IsNaN(mRad))
                    return EccentricAnomaly.NaN;

                // initial eccentric anomaly guess
                var eAnomaly = eccentricity < 0.8
                    ? mRad + Math.Sign(Math.Sin(mRad)) * eccentricity * 0.85
                    : Math.Pow(6.0 * mRad * eccentricity, 1.0 / 3.0);

                // A starting delta of 1 forces at least one iteration.
                double delta = 1.0;
                // Stops at |delta| ≤ 1e-10 or after maxIter steps; an unconverged estimate is
                // returned without any signal.
                while (Math.Abs(delta) > TOLERANCE && maxIter-- > 0)
                {
                    delta = (mRad - (eAnomaly - eccentricity * Math.Sin(eAnomaly))) / (1.0 - eccentricity * Math.Cos(eAnomaly));
                    // Steps are capped at ±1 rad so Newton cannot jump far when 1 - e cos E is
                    // small, near periapsis at high e.
                    delta = Math.Clamp(delta, -1.0, 1.0);
                    eAnomaly += delta;
                }

                // Example: M = 1, e = 0.1 starts at 1.085 and settles at E ≈ 1.0886, since 1.0886
                // - 0.1·sin 1.0886 ≈ 1.
                return new EccentricAnomaly(eAnomaly);
            }

            /// Calculates the position vector of an orbiting body at a given mean anomaly.
            /// <param name="ma">The mean anomaly.</param>
            /// <returns>The local position of the object at the mean anomaly in the orbit frame.</returns>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override double3 GetPositionOrb(MeanAnomaly ma)
            {
                var ta = GetTrueAnomaly(ma);
                return GetPositionOrb(ta);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override double3 GetPositionOrb(UniverseTime timeSincePe)
            {
                var ta = GetTrueAnomaly(timeSincePe);
                return GetPositionOrb(ta);
            }
            
            /// <summary>
            /// Calculates the position vector of an orbiting body at a given eccentric anomaly.
            /// </summary>
            /// <param name="ea"> </param>
            /// <returns>The local position of the object at the eccentric anomaly in the orbit frame.</returns>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override double3 GetPositionOrb(EccentricAnomaly ea)
            {
                var ta = GetTrueAnomaly(ea);
                return GetPositionOrb(ta);
            }

            /// <summary>
            /// Predicts the TrueAnomaly at a given Radius given it's an elliptical orbit
            /// </summary>
            public override TrueAnomaly GetTrueAnomaly(Radius radius)
            {
                // cos ν = p / (r e) - 1/e with p = a(1 - e²). a = 1e7 m, e = 0.5, r = 7.5e6 m
                // gives 0, so ν = π/2.
                var radTA = SemiMajorAxis * (1.0 - Math.Pow(Eccentricity, 2)) / (radius.Value() * Eccentricity) - 1.0 / Eccentricity;
                // Radii outside the apsides clamp to the nearer apsis: ν = 0 below periapsis, π
                // above apoapsis.
                if (radTA < -1.0f) radTA = -1.0f; // safety clamp for radii outside the orbit
                if (radTA > 1.0f) radTA = 1.0f;
                var angle = MathEx.SafeAcos(radTA);
                angle = angle.ToOrbitAngle();
                return new TrueAnomaly(angle);
            }


            /// <summary>
            /// Determines if the orbital elements of this object are logically coherent for an elliptical orbit.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override bool IsCoherent()
            {
                if (this.IsParabolic())
                    return false;

                if (this.IsHyperbolic())
                    return false;

                return IsBound();
            }
            
            /// <summary>
            /// Calculates the orbital velocity at the time since perihelion.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override double3 GetVelocityOrb(UniverseTime timeSincePe)
            {
                var ta = GetTrueAnomaly(timeSincePe);
                return GetOrbitalVelocity(ta);
            }

            public override double3 GetVelocityOrb(TrueAnomaly ta) => GetOrbitalVelocity(ta);

            public double3 GetOrbitalVelocity(TrueAnomaly ta)
            {
                var trueAnomaly = ta.Value();
                var a = SemiMajorAxis;
                var p = a * (1.0 - Eccentricity * Eccentricity);
                // h here is sqrt(mu / p); a circular 7e6 m orbit around mu = 3.986e14 gives about
                // 7546 m/s along +Y at ν = 0.
                var h = Math.Sqrt(Mu / p);
                var x = -Math.Sin(trueAnomaly) * h;
                var y = (Math.Cos(trueAnomaly) + Eccentricity) * h;
                return new double3(x, y, 0f);
            }

            /// <summary>
            /// Calculates the true anomaly at a given eccentric anomaly.
            /// </summary>
            /// <remarks>True anomaly represents the angle in the orbital plane between the direction of periapsis 
            /// and the current position of the orbiter as seen from the focus.</remarks>
            public TrueAnomaly GetTrueAnomaly(EccentricAnomaly ea)
            {
                var eAnomaly = ea.Value();
                // Inverse of Bound.GetEccentricAnomaly; atan2 keeps the half angles in the right
                // quadrant.
                var dominant = 2.0 * Math.Atan2(Math.Sqrt(1.0 + Eccentricity) * Math.Sin(eAnomaly / 2.0),
                    Math.Sqrt(1.0 - Eccentricity) * Math.Cos(eAnomaly / 2.0));
                dominant = dominant.ToOrbitAngle();
                return new TrueAnomaly(dominant);
            }

            /// <summary>
            /// Predicts the true anomaly at a given mean anomaly around an orbit.
            /// </summary>
            /// <remarks>https://en.wikipedia.org/wiki/Orbital_eccentricity</remarks>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public TrueAnomaly GetTrueAnomaly(MeanAnomaly ma)
            {
                var eAnomaly = SolveKepler(ma, Eccentricity);
                return GetTrueAnomaly(eAnomaly);
            }
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override TrueAnomaly GetTrueAnomaly(UniverseTime timeSincePeriapsis)
            {
                var meanAnomalyRad = timeSincePeriapsis.Seconds() * GetMeanMotion();
                // Wrapping M to one turn maps any number of elapsed revolutions to the same point.
                meanAnomalyRad = MathEx.ToOrbitAngle(meanAnomalyRad);
                var meanAnomaly = new MeanAnomaly(meanAnomalyRad);
                // NaN comes from a NaN time or period and passes through as NaN.
                if (meanAnomaly.IsNaN)
                {
                    return TrueAnomaly.NaN;
                }
                return GetTrueAnomaly(meanAnomaly);
            }

            /// <summary>
            /// For a given target position in myOrbit calculates the time it would have taken to reach that point
            /// from the perigee. The universe time is returned.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override UniverseTime GetTimeFromPeTo(TrueAnomaly ta)
            {
                return GetTimeFromPeTo(ta, Eccentricity, Period);
            }

            public static UniverseTime GetTimeFromPeTo(TrueAnomaly ta, double eccentricity, double period)
            {
                var revolutionsCrossed = 0.0;
                // Whole turns beyond τ are counted and added back as full periods: ν = 7 rad
                // counts 1 revolution and continues with 0.717 rad.
                if (ta > double.Tau)
                {
                    revolutionsCrossed = Math.Floor(ta.Value() / double.Tau);
                    ta %= double.Tau;
                }

                // The mean anomaly is wrapped to one turn, so angles up to τ give a time within
                // one period.
                var meanAnomaly = GetMeanAnomaly(ta, eccentricity).Value(); // this is some local radian angle normalized to Two Pi.
                var radPerSecond = double.Tau / period;
                var timeFromPe = meanAnomaly / radPerSecond + revolutionsCrossed * period;
                return new UniverseTime(timeFromPe);
            }

            /// <summary>
            /// The mean anomaly is wrapped, so the result stays within one period after periapsis.
            /// </summary>
            public override UniverseTime GetTimeFromPeTo(EccentricAnomaly ea)
            {
                var meanAnomaly = GetMeanAnomaly(ea, Eccentricity).Value();
                var timeFromPe = meanAnomaly / GetMeanMotion();
                return new UniverseTime(timeFromPe);
            }

            /// <summary>
            /// Gets the x,y position at a true anomaly around the orbit in meters of this conic in the orbit frame.
            /// </summary>
            /// <remarks>Useful for finding the <see cref="Orbit"/> phase angle between orbits.</remarks>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override double3 GetPositionOrb(TrueAnomaly ta)
            {
                var trueAnomaly = ta.Value();
                // Periapsis lies on +X and motion is toward +Y.
                var semiLatusRectum = SemiMajorAxis * (1.0 - Eccentricity * Eccentricity);
                var cosNu = Math.Cos(trueAnomaly);
                var radius = semiLatusRectum / (1.0 + Eccentricity * cosNu);
                var x = cosNu * radius;
                var y = Math.Sin(trueAnomaly) * radius;
                return new double3(x, y, 0f);
            }
            public override double3 GetPeriapsisPositionOrb() => GetPositionOrb(new TrueAnomaly(0.0));
            public override double3 GetApoapsisPositionOrb() => GetPositionOrb(new TrueAnomaly(double.Pi));
            public override double SemiLatusRectum() => SemiMajorAxis * (1.0 - Eccentricity * Eccentricity); 
        }
    }
}
