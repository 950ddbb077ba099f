/*
 * Models orbits with eccentricity one. In this class EccentricAnomaly carries D = tan(ν/2), the
 * parabolic anomaly, and MeanAnomaly carries D + D³/3 from Barker's equation. A time since
 * periapsis becomes D through a Newton solve of Barker's equation, and then ν = 2·atan D. The
 * reverse path maps ν to D and scales D + D³/3 by sqrt(p³/μ)/2. The semi-latus rectum is always
 * twice the periapsis, and there is no mean motion.
 */
using System;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN
{
    public abstract partial class Orbit
    {
        public partial class Parabolic : Unbound
        {
            private const double TOLERANCE = 1e-8;
            public Parabolic(IParentBody primaryBody, OrbitData orbit, byte4 orbitLineColor) : base(primaryBody, orbit,
                orbitLineColor)
            {
            }

            public override double3 GetPositionOrb(EccentricAnomaly ea)
            {
                var eAnomaly = ea.Value();
                var sinTanHalfAngle = 2.0 * Math.Atan(eAnomaly);
                return GetPositionOrb(new TrueAnomaly(sinTanHalfAngle));
            }

            public override TrueAnomaly GetTrueAnomaly(Radius radius)
            {
                // From r = p/(1 + cos ν) with e = 1, cos ν = (p − r)/r. The value is clamped to
                // [−1, 1], and only the outbound solution in [0, π] is returned. Example: r equal
                // to periapsis gives (2·rp − rp)/rp = 1, so ν = 0.
                var radTA = (SemiLatusRectum() - radius.Value()) / radius.Value();
                if (radTA < -1.0f) radTA = -1.0f; // safety clamp for radii outside the orbit
                if (radTA > 1.0f) radTA = 1.0f;
                var angle = MathEx.SafeAcos(radTA);
                angle = angle.ToOrbitAngle();
                return new TrueAnomaly(angle);
            }

            /// <summary>
            /// Returns the time from periapsis to ν, not a time measured from the stored state as
            /// the base implementation does.
            /// </summary>
            public override UniverseTime GetRemainingTimeTo(TrueAnomaly ta) =>
                GetTimeFromPeTo(ta);

            public override EccentricAnomaly GetEccentricAnomaly(TrueAnomaly ta)
            {
                var value = Math.Tan(ta.Value() / 2);
                return new EccentricAnomaly(value);
            }

            public override bool IsCoherent() => this.IsParabolic();

            /// <summary>
            /// Gets the orbital speed at the given radius (escape speed for a parabolic orbit).
            /// </summary>
            /// <returns>The orbital speed at the given radius.</returns>
            /// <remarks>reference https://space.stackexchange.com/questions/24418/velocity-of-a-hyperbolic-trajectory-as-a-function-distance</remarks>
            public override double GetOrbitalSpeed(double radiusMeters) =>
                Math.Sqrt(Mu * 2.0 / radiusMeters);

            public override double3 GetPeriapsisPositionOrb() => GetPositionOrb(new TrueAnomaly(0.0));
            public override double3 GetApoapsisPositionOrb() => Double3Ex.NaN;
            public override double3 GetVelocityOrb(UniverseTime timeSincePe)
            {
                var ta = GetTrueAnomaly(timeSincePe);
                return GetOrbitalVelocity(ta);
            }
            public override double3 GetVelocityOrb(TrueAnomaly ta) => GetOrbitalVelocity(ta);
            
            /// <summary>
            /// Velocity from the radial component μ/h·sin ν and the transverse component μ/h·(1 + e
            /// cos ν), with h = sqrt(μp). The pair is then rotated by ν into the orbit frame.
            /// </summary>
            private double3 GetOrbitalVelocity(TrueAnomaly ta)
            {
                var trueAnomaly = ta.Value();
                var h = Math.Sqrt(Mu * SemiLatusRectum());
                var x = (Mu / h) * Math.Sin(trueAnomaly);
                var y = (Mu / h) * (1.0 + Eccentricity * Math.Cos(trueAnomaly));
                var result = new double3(x * Math.Cos(trueAnomaly) - y * Math.Sin(trueAnomaly),
                    x * Math.Sin(trueAnomaly) + y * Math.Cos(trueAnomaly), 0.0f);
                return result;
            }

            /// <summary>
            /// Logs and returns NaN, which propagates through any division by it. The base
            /// GetRemainingTimeTo(EccentricAnomaly) has a parabolic branch that avoids this call.
            /// </summary>
            public override double GetMeanMotion()
            {
                DefaultCategory.Log.Error("GetMeanMotion called on a parabolic orbit. Parabolic orbits do not have a defined mean motion.");
                return double.NaN;
            }

            public override double SemiLatusRectum() => 2.0 * Periapsis;

            /// <summary>
            /// D is solved from time, and ν = 2·atan D lies within (−π, π) before ToOrbitAngle
            /// wraps it.
            /// </summary>
            public override TrueAnomaly GetTrueAnomaly(UniverseTime timeSincePe)
            {
                var eAnomaly = SolveForTheta(timeSincePe.Seconds(), SemiLatusRectum(), Mu);
                var sinTanHalfAngle = 2.0 * Math.Atan(eAnomaly);
                sinTanHalfAngle = sinTanHalfAngle.ToOrbitAngle();
                return new TrueAnomaly(sinTanHalfAngle);
            }

            public override MeanAnomaly GetMeanAnomaly(TrueAnomaly ta)
            {
                var ea = GetEccentricAnomaly(ta);
                return GetMeanAnomaly(ea);
            }

            public override MeanAnomaly GetMeanAnomaly(EccentricAnomaly ea)
            {
                double value = ea.Value();
                // An infinite D (ν = ±π) maps to positive infinity whatever its sign.
                if (double.IsInfinity(value))
                    return new MeanAnomaly(double.PositiveInfinity);
                var cb = Math.Pow(value, 3.0);
                var value2 = cb / 3.0 + value;
                return new MeanAnomaly(value2);
            }

            public override UniverseTime GetTimeFromPeTo(TrueAnomaly ta)
            {
                return GetTimeFromPeTo(ta, this.SemiLatusRectum(), this.Mu);
            }

            /// <summary>
            /// t = ½·sqrt(p³/μ)·(D + D³/3). With p = 2·rp this equals sqrt(2·rp³/μ)·(D + D³/3), the
            /// form GetTimeFromPeTo(EccentricAnomaly) uses, so the two overloads agree.
            /// </summary>
            public static UniverseTime GetTimeFromPeTo(TrueAnomaly ta, double semiLatusRectum, double muMeter)
            {
                var trueAnomaly = ta.Value();
                var eAnomaly = Math.Tan(trueAnomaly / 2.0);
                var cb = Math.Pow(eAnomaly, 3.0);
                var t = Math.Sqrt(Math.Pow(semiLatusRectum, 3.0) / muMeter) * 0.5 * (eAnomaly + cb / 3.0);
                return new UniverseTime(t);
            }

            public override UniverseTime GetTimeFromPeTo(EccentricAnomaly ea)
            {
                var eAnomaly = ea.Value();
                var cb = Math.Pow(eAnomaly, 3.0);
                var tSince = Math.Sqrt(2.0 * Math.Pow(Periapsis, 3.0) / Mu) * (eAnomaly + cb / 3.0);
                return new UniverseTime(tSince);
            }

            /// <summary>
            /// From https://www.jstor.org/stable/2003471
            /// Solves Barker's equation with Newton-Raphson iteration for tan(ν/2) at a given time since periapsis.
            /// </summary>
            private double SolveForTheta(double t, double p, double mu)
            {
                // Solves D + D³/3 = k1, where k1 = 2·sqrt(μ/p³)·t, starting from D = k1. The left
                // side is strictly increasing with derivative 1 + D² ≥ 1, so there is a single
                // root and no step exceeds |f|. The loop stops when a step is under 1e-8 or after
                // 50 iterations, and returns the last estimate.
                var pCube = p * p * p;
                var k1 = 2.0 * Math.Sqrt(mu / pCube) * t;
                var theta = k1;

                int iterations = 50;
                for (int i = 0; i < iterations; i++)
                {
                    var sqr = theta * theta;
                    var d3 = sqr * theta;
                    var f = theta + d3 / 3.0 - k1;
                    var df = 1.0 + sqr;
                    var dTheta = f / df;
                    theta -= dTheta;
                    if (Math.Abs(dTheta) < TOLERANCE)
                    {
                        break;
                    }
                }

                return theta;
            }


            public override double3 GetPositionOrb(UniverseTime timeSincePe) => GetPositionOrb(GetTrueAnomaly(timeSincePe));

            public override double3 GetPositionOrb(TrueAnomaly ta)
            {
                var trueAnomaly = ta.Value();
                var semiLatusRectum = SemiLatusRectum();
                var cosNu = Math.Cos(trueAnomaly);
                // Conic equation with e = 1. At ν = ±π the denominator is zero and the radius is
                // infinite.
                var radius = semiLatusRectum / (1.0 + cosNu);
                var x = cosNu * radius;
                var y = Math.Sin(trueAnomaly) * radius;
                return new double3(x, y, 0f);
            }
        }
    }
}
