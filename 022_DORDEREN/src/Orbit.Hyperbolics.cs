/*
 * Models open orbits with eccentricity above one. It gives orbit-frame positions and velocities
 * from a true anomaly, a hyperbolic anomaly (carried in EccentricAnomaly), a mean anomaly or a
 * time since periapsis; periapsis lies on +X and motion stays in the XY plane. Time becomes mean
 * anomaly through the mean motion sqrt(μ/(−a)³). Mean anomaly becomes H by solving M = e·sinh H −
 * H with Newton steps and a bisection fallback, and H becomes ν through tan(ν/2) =
 * sqrt((e+1)/(e−1))·tanh(H/2). The reverse path runs ν → sinh H → M → time. SemiMajorAxis is
 * negative here, so several formulas negate it or take its absolute value.
 */
using System;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN
{
    public abstract partial class Orbit
    {
        public partial class Hyperbolic : Unbound
        {
            // Maximum iterations for the hyperbolic true anomaly solver.
            private const int MAX_ITERATIONS = 100;

            // Tolerance for hyperbolic true anomaly solver convergence.
            private const double TRUE_ANOMALY_TOLERANCE = 1e-8;

            public Hyperbolic(IParentBody primaryBody, OrbitData orbit, byte4 orbitLineColor) : base(primaryBody,
                orbit, orbitLineColor)
            {
            }

            public override double3 GetPositionOrb(MeanAnomaly meanAnomaly)
            {
                var trueAnomaly = GetTrueAnomaly(meanAnomaly);
                return GetPositionOrb(trueAnomaly);
            }
            /// <summary>
            /// ea carries the hyperbolic anomaly H, and ν = 2·atan(tanh(H/2)·sqrt((e+1)/(e−1))). An
            /// infinite H gives tanh = ±1, which lands exactly on the asymptote angle acos(−1/e).
            /// </summary>
            public override double3 GetPositionOrb(EccentricAnomaly ea)
            {
                // converts the hyperbolic anomaly to a true anomaly
                var eAnomaly = ea.Value();
                double e = Eccentricity;
                var psuedoTrueAnomaly = 2.0 * Math.Atan(Math.Tanh(eAnomaly / 2.0) * Math.Sqrt((e + 1.0) / (e - 1.0)));
                return GetPositionOrb(new TrueAnomaly(psuedoTrueAnomaly));
            }

            /// <summary>
            /// Predicts the TrueAnomaly at a given Radius given it's a hyperbolic orbit
            /// </summary>
            public override TrueAnomaly GetTrueAnomaly(Radius radius)
            {
                var rad = radius.Value();
                // latusRectum is a(1 − e²), which is positive because a is negative and e is above
                // one. Solving r = p/(1 + e cos ν) for cos ν gives (p/r − 1)/e. Only the acos
                // branch in [0, π] is returned, which is the outbound point; the inbound point is
                // its negation. Example: r equal to periapsis makes p/r = 1 + e, so cos ν = 1 and
                // ν = 0.
                var latusRectum = SemiMajorAxis * (1.0f - Eccentricity * Eccentricity);
                // Note: Constrain argument to [-1, 1] to prevent NaN
                var angle = MathEx.SafeAcos((latusRectum / rad - 1.0f) / Eccentricity);
                angle = angle.ToOrbitAngle();
                return new TrueAnomaly(angle);
            }

            public override EccentricAnomaly GetEccentricAnomaly(TrueAnomaly ta) => GetEccentricAnomaly(ta, Eccentricity);
            public static EccentricAnomaly GetEccentricAnomaly(TrueAnomaly ta, double eccentricity)
            {
                // u is tan(ν/2)·sqrt((e−1)/(e+1)), which equals tanh(H/2), so H = 2·artanh(u) =
                // ln((1+u)/(1−u)). |u| reaches 1 exactly at the asymptote. Values at or past it
                // therefore return ±infinity instead of the NaN the log would give.
                var u = (Math.Sqrt((eccentricity - 1) / (eccentricity + 1))
                        * Math.Sin(ta.Value() / 2.0))
                       / Math.Cos(ta.Value() / 2.0);

                // beyond the asymptote the hyperbolic anomaly is infinite
                if (u >= 1.0) return new EccentricAnomaly(double.PositiveInfinity);
                if (u <= -1.0) return new EccentricAnomaly(double.NegativeInfinity);
                var hyperbolicAnomaly = Math.Log((1 + u) / (1 - u));
                return new EccentricAnomaly(hyperbolicAnomaly);
            }

            /// <summary>
            /// Hyperbolic Kepler equation M = e·sinh H − H. It is not wrapped, because mean anomaly
            /// grows without bound on an open orbit.
            /// </summary>
            public static MeanAnomaly GetMeanAnomaly(EccentricAnomaly ea, double eccentricity)
            {
                var value = eccentricity * Math.Sinh(ea.Value()) - ea.Value();
                return new MeanAnomaly(value);
            }

            public override bool IsCoherent() => this.IsHyperbolic();

            /// <summary>
            /// Vis-viva with a negative a: v² = μ(2/r − 1/a) = μ(2/r + 1/|a|), so the speed never
            /// drops below the asymptotic speed sqrt(μ/|a|).
            /// </summary>
            public override double GetOrbitalSpeed(double radiusMeters)
            {
                var sMajorAbs = Math.Abs(SemiMajorAxis);
                return Math.Sqrt(Mu * (2.0 / radiusMeters + 1.0 / sMajorAbs));
            }

            public override double3 GetVelocityOrb(UniverseTime timeSincePe) => GetOrbitalVelocity(GetTrueAnomaly(timeSincePe));
            public override double3 GetVelocityOrb(TrueAnomaly ta) => GetOrbitalVelocity(ta);
            public override double3 GetPeriapsisPositionOrb() => GetPositionOrb(new TrueAnomaly(0.0));
            /// <summary>
            /// An open orbit has no apoapsis, so a NaN vector is returned.
            /// </summary>
            public override double3 GetApoapsisPositionOrb() => Double3Ex.NaN;
            /// <summary>
            /// p = −a(e² − 1), which is positive because a is negative.
            /// </summary>
            public override double SemiLatusRectum() => -SemiMajorAxis * (Eccentricity * Eccentricity - 1.0);
            /// <summary>
            /// Builds the radial (x) and transverse (y) velocity components, each scaled by
            /// sqrt(μ/p) with p = |a|(e² − 1). It then rotates that pair by ν from the local radial
            /// frame into the orbit frame. At ν = 0 the result is (0, sqrt(μ/p)·(1 + e), 0),
            /// pointing straight along +Y.
            /// </summary>
            public double3 GetOrbitalVelocity(TrueAnomaly ta)
            {
                var angle = ta.Value();
                var semiMajorAxis = SemiMajorAxis;
                var p = Math.Abs(semiMajorAxis) * (Eccentricity * Eccentricity - 1.0);
                var h = Math.Sqrt(Mu / p);
                var x = h * Eccentricity * Math.Sin(angle);
                var y = h * (1.0 + Eccentricity * Math.Cos(angle));
                var result = new double3(x * Math.Cos(angle) - y * Math.Sin(angle),
                    x * Math.Sin(angle) + y * Math.Cos(angle), 0f);
                return result;
            }

            /// <summary>
            /// Gets the mean motion of the hyperbolic orbit, sqrt(μ / (-a)^3). Mean Motion is the measure of how fast an orbiting object
            /// advances in mean anomaly over time.
            /// </summary>
            public override double GetMeanMotion() => Math.Sqrt(Mu / Math.Pow(-SemiMajorAxis, 3.0));

            public override double3 GetPositionOrb(UniverseTime T) => GetPositionOrb(GetTrueAnomaly(T));
            
            /// <summary>
            /// Unlike the elliptical path, the mean anomaly is not wrapped to one revolution. A NaN
            /// mean anomaly returns a NaN true anomaly before the solver runs.
            /// </summary>
            public override TrueAnomaly GetTrueAnomaly(UniverseTime timeSincePe)
            {
                var meanAnomaly = new MeanAnomaly(timeSincePe.Seconds() * GetMeanMotion());
                if (meanAnomaly.IsNaN)
                    return TrueAnomaly.NaN;
                return GetTrueAnomaly(meanAnomaly);
            }
            
            public override MeanAnomaly GetMeanAnomaly(TrueAnomaly ta)
            {
                return GetMeanAnomaly(ta, Eccentricity);
            }
            public static MeanAnomaly GetMeanAnomaly(TrueAnomaly ta, double eccentricity)
            {
                // Takes sinh H and H directly from ν through GetHyperbolicAnomaly, then applies M
                // = e·sinh H − H.
                double hyperbolicAnomalyResult = GetHyperbolicAnomaly(ta, eccentricity, out var sinhInverseResult);
                var value = eccentricity * sinhInverseResult - hyperbolicAnomalyResult;
                return new MeanAnomaly(value);
            }

            public override MeanAnomaly GetMeanAnomaly(EccentricAnomaly ea)
            {
                var value = Eccentricity * Math.Sinh(ea.Value()) - ea.Value();
                return new MeanAnomaly(value);
            }

            public override UniverseTime GetTimeFromPeTo(TrueAnomaly ta)
            {
                return GetTimeFromPeTo(ta, Eccentricity, SemiMajorAxis, Mu);
            }
            /// <summary>
            /// Time is M / n with n = sqrt(μ/(−a)³). semiMajorAxisMeter is expected to be negative;
            /// a positive value makes the radicand negative and the result NaN. The result is
            /// negative for points before periapsis.
            /// </summary>
            public static UniverseTime GetTimeFromPeTo(TrueAnomaly ta, double eccentricity, double semiMajorAxisMeter, double muMeter)
            {
                MeanAnomaly m = GetMeanAnomaly(ta, eccentricity);
                var value = m.Value() / Math.Sqrt(muMeter / Math.Pow(-semiMajorAxisMeter, 3.0));
                return new UniverseTime(value);
            }
            
            /// <summary>
            /// Returns the hyperbolic anomaly H and sinh(H) for the given true anomaly, used to compute the mean anomaly.
            /// </summary>
            private static double GetHyperbolicAnomaly(TrueAnomaly tA, double eccentricity, out double sinHOfH)
            {
                // sinh H = sin ν·sqrt(e² − 1)/(1 + e cos ν), so H carries the sign of sin ν for
                // points inside the asymptotes.
                sinHOfH = (Math.Sin(tA.Value()) * Math.Sqrt(eccentricity * eccentricity - 1.0)) /
                             (1.0 + eccentricity * Math.Cos(tA.Value()));
                return Math.Asinh(sinHOfH);
            }

            /// <summary>
            /// Uses the same M = e·sinh H − H as GetMeanAnomaly(EccentricAnomaly), divided by the
            /// mean motion. It is negative for inbound points.
            /// </summary>
            public override UniverseTime GetTimeFromPeTo(EccentricAnomaly ea)
            {
                var value = ea.Value();
                var meanAnomaly = Eccentricity * Math.Sinh(value) - value;
                var time = meanAnomaly / GetMeanMotion();
                return new UniverseTime(time);
            }

            /// <summary>
            /// Find the True Anomaly at a given Mean Anomaly along a hyperbolic orbit.
            /// </summary>
            /// <remarks>Note https://www.orbiter-forum.com/threads/hyperbolic-anomaly-from-mean-anomaly.43386/#post-549763</remarks>
            public TrueAnomaly GetTrueAnomaly(MeanAnomaly ma)
            {
                // The solver works on |M| and restores the sign at the end, because the equation
                // is odd in H. The first guess depends on size. Below 1 it uses a cubic series;
                // example: m = 0.5 gives h = 0.5 + 0.125/3 ≈ 0.542. Above 1 it uses logarithms,
                // since sinh grows exponentially.
                double m = Math.Abs(ma.Value());
                double h;
                // Initial guess for hyperbolic anomaly H
                // For small M, use series expansion approximation
                if (m < 1.0)
                {
                    h = m + m * m * m / 3.0;
                }
                // For moderately large M, use logarithmic approximation
                else if (m < 10.0)
                {
                    h = Math.Log(2.0 * m + 1.8);
                }
                // For very large M, use simpler approximation
                else
                {
                    h = Math.Log(2.0 * m);
                }

                // Newton-Raphson iteration to solve M = e*sinh(H) - H
                int i = 0;
                bool success = false;

                // Newton iteration. delta holds the next estimate, not the step, so convergence
                // compares it with h. The derivative is floored at 1e-5 so a near-zero e·cosh H −
                // 1 (e close to 1, H near 0) cannot blow up the step. The loop exits early with
                // success false on a non-finite estimate or when |H| exceeds 100.
                while (i < MAX_ITERATIONS)
                {
                    // f(H) = e*sinh(H) - H - M
                    double sinhH = Math.Sinh(h);
                    double coshH = Math.Cosh(h);
                    double f = Eccentricity * sinhH - h - m;

                    // f'(H) = e*cosh(H) - 1
                    double df = Eccentricity * coshH - 1.0;

                    // Avoid division by zero or very small numbers
                    df = Math.Max(df, 1e-05);

                    // Newton-Raphson step
                    double delta = h - f / df;

                    // Check for convergence
                    if (Math.Abs(delta - h) < TRUE_ANOMALY_TOLERANCE)
                    {
                        success = true;
                        break;
                    }

                    // Check for NaN or Infinity
                    if (double.IsInfinity(delta) || double.IsNaN(delta))
                    {
                        break;
                    }

                    // Check for divergence
                    if (Math.Abs(delta) > 100.0)
                    {
                        // Solution doesn't converge, try bisection method
                        break;
                    }

                    h = delta;
                    i++;
                }

                // If Newton-Raphson didn't converge, fall back to bisection method
                if (!success)
                {
                    // Because m is |M|, the bracket begins at [0, 10]. Both ends are doubled until
                    // f changes sign across the bracket; doubling leaves the zero end at zero.
                    double lowerBound = m < 0.0 ? -10.0 : 0.0;
                    double upperBound = m < 0.0 ? 0.0 : 10.0;

                    // Find bounds that contain the solution
                    while ((Eccentricity * Math.Sinh(lowerBound) - lowerBound - m) *
                           (Eccentricity * Math.Sinh(upperBound) - upperBound - m) >= 0.0)
                    {
                        lowerBound *= 2.0;
                        upperBound *= 2.0;
                    }

                    // Bisection method
                    i = 0;
                    while (i < MAX_ITERATIONS)
                    {
                        // Halves the bracket until |f| or the bracket width drops under the
                        // tolerance. From a width of 10 that takes about 30 halvings.
                        h = (lowerBound + upperBound) / 2.0;
                        double f = Eccentricity * Math.Sinh(h) - h - m;

                        if (Math.Abs(f) < TRUE_ANOMALY_TOLERANCE || upperBound - lowerBound < TRUE_ANOMALY_TOLERANCE)
                        {
                            break;
                        }

                        if (f > 0.0)
                            upperBound = h;
                        else
                            lowerBound = h;
                        i++;
                    }
                }

                // Convert hyperbolic anomaly to true anomaly
                if (i == MAX_ITERATIONS)
                {
                    // i equals MAX_ITERATIONS here only when bisection used its whole budget,
                    // because a failed Newton pass hands over to bisection, which resets i. The
                    // last midpoint is still converted and returned.
                    DefaultCategory.Log.Error("Max iterations reached in CalculateHyperbolicAnomaly");
                }

                // tan(ν/2) = sqrt((e+1)/(e−1))·tanh(H/2). The sign of M is then reapplied and the
                // angle wrapped by ToOrbitAngle.
                double trueAnomaly = Math.Sqrt((Eccentricity + 1.0) / (Eccentricity - 1.0)) * Math.Tanh(h / 2.0);

                trueAnomaly = 2.0 * Math.Atan(trueAnomaly);

                // Ensure the true anomaly has the same sign as the mean anomaly
                if (ma.Value() < 0.0)
                    trueAnomaly = -trueAnomaly;

                trueAnomaly = trueAnomaly.ToOrbitAngle();
                return new TrueAnomaly(trueAnomaly);
            }

            /// <summary>
            /// Conic equation r = |a|(e² − 1)/(1 + e cos ν). The denominator vanishes at the
            /// asymptote ν = ±acos(−1/e). Beyond it r is negative, which flips the point to the
            /// opposite side of the focus.
            /// </summary>
            public override double3 GetPositionOrb(TrueAnomaly ta)
            {
                var trueAnomaly = ta.Value();
                var cosNu = Math.Cos(trueAnomaly);
                var sinNu = Math.Sin(trueAnomaly);

                var radicand = Math.Abs(SemiMajorAxis) * (Eccentricity * Eccentricity - 1);
                var radius = radicand / (1.0 + Eccentricity * cosNu);
                var x = cosNu * radius;
                var y = sinNu * radius;
                return new double3(x, y, 0f);
            }
        }
    }
}
