using System;
using System.Runtime.CompilerServices;
using DORDEREN;
using Ellatix.Numerics;

namespace DORDEREN
{
    public abstract partial class Orbit
    {
        public abstract partial class Bound : Orbit
        {
            private TrueAnomaly _directionAnomaly = TrueAnomaly.NaN;

            protected Bound(IParentBody primaryBody, OrbitData orbit, byte4 orbitLineColor) : base(primaryBody, orbit, orbitLineColor)
            {
            }

            public override double GetOrbitalSpeed(double radiusMeters)
            {
                // Vis-viva equation for the instantaneous speed.
                // Note: This can return NaN
                var a = SemiMajorAxis;
                // Vis-viva. The root is NaN when r > 2a: a = 1e7 m and r = 2.5e7 m make 2/r - 1/a
                // negative.
                return Math.Sqrt(Mu * (2.0 / radiusMeters - 1.0 / a));
            }

            public static double GetPeriod(double parentMass, double semiMajorAxis)
            {
                // Find the period of the orbit
                var period = double.Tau * Math.Sqrt(Math.Pow(semiMajorAxis, 3.0) / (MathEx.GRAVITATIONAL_CONSTANT * parentMass));
                // Uses G times the parent mass rather than Mu: a = 7e6 m around 5.972e24 kg gives
                // about 5828 s.
                return period;
            }
            
            public override EccentricAnomaly GetEccentricAnomaly(TrueAnomaly ta)
                => GetEccentricAnomaly(ta, Eccentricity);
            public static EccentricAnomaly GetEccentricAnomaly(TrueAnomaly ta, double eccentricity)
            {
                var trueAnomaly = ta.Value();
                // atan2 keeps the quadrant through ν = π, where tan(ν/2) is unbounded; e = 0 gives
                // E = ν.
                var tanOfHalfAngle =
                    2.0 * Math.Atan2(Math.Sqrt(1.0 - eccentricity) * Math.Sin(trueAnomaly / 2.0),
                        Math.Sqrt(1.0 + eccentricity) * Math.Cos(trueAnomaly / 2.0));
                
                tanOfHalfAngle = tanOfHalfAngle.ToOrbitAngle();

                return new EccentricAnomaly(tanOfHalfAngle);
            }
            
            public override MeanAnomaly GetMeanAnomaly(TrueAnomaly ta)
                => GetMeanAnomaly(GetEccentricAnomaly(ta), Eccentricity);
            public override MeanAnomaly GetMeanAnomaly(EccentricAnomaly ea)
                => GetMeanAnomaly(ea, Eccentricity);

            public static MeanAnomaly GetMeanAnomaly(TrueAnomaly ta, double eccentricity)
            {
                return GetMeanAnomaly(GetEccentricAnomaly(ta, eccentricity), eccentricity);
            }

            public static MeanAnomaly GetMeanAnomaly(EccentricAnomaly ea, double eccentricity)
            {
                // Kepler's equation, wrapped to one turn: E = π/2 with e = 0.1 gives M of about
                // 1.471.
                var value = ea.Value() - eccentricity * Math.Sin(ea.Value());
                value = MathEx.ToOrbitAngle(value);
                return new MeanAnomaly(value);
            }

            /// <summary>
            /// NaN when Period is NaN.
            /// </summary>
            public override double GetMeanMotion() => double.Tau / Period;
            public override double GetAsymptoticVelocity() =>
                Math.Sqrt(Mu / double.Abs(SemiMajorAxis));
            /// <summary>
            /// Returns (along-track, radial, normal) offsets of the target from the chaser in this
            /// orbit's frame.
            /// </summary>
            public override double3 GetPositionLvc(UniverseTime time, double3 chaserPositionThisOrb)
            {
                var tA = new TrueAnomaly(Math.Atan2(chaserPositionThisOrb.Y, chaserPositionThisOrb.X));
                var timeSincePe = GetTimeSincePeriapsisThisOrbit(time);
                var timeSincePeTA = GetTrueAnomaly(timeSincePe);
                var posTarget = GetPositionOrb(timeSincePeTA);

                // Thankfully we don't care about the center of this orbit -- we just need the state of the target relative to the chaser.
                // Solve for an eccentric anomaly phase angle for each vector, of which we can then solve for elliptic arc and subtract.
                // The function is f(x) = 1.5707963267948966 - x;
                var eaChaserPhase = GetEccentricAnomaly(tA).Value();
                var eaTargetPhase = GetEccentricAnomaly(timeSincePeTA).Value();

                var phaseChaser = Math.PI / 2.0 - eaChaserPhase;
                var phaseTarget = Math.PI / 2.0 - eaTargetPhase;
                // The along-track term is the difference of incomplete elliptic integrals at π/2 -
                // E, wrapped before scaling by a.
                var flipped = MathEx.ToDeviationAngle(MathEx.EllipEInc(phaseTarget, Eccentricity) - MathEx.EllipEInc(phaseChaser, Eccentricity));

                // Multiply by the semi major axis to convert the normalized difference in circumferences (eccentric anomalies) to meters.
                // Further adjust along orbital plane prograde.
                var progradeDiff = SemiMajorAxis * flipped;
                // The chaser's out-of-plane offset, negated.
                var normalDiff = -chaserPositionThisOrb.Z;
                // drop x; positive = up, negative = down.
                var upDiff = posTarget.XY.Length() - chaserPositionThisOrb.XY.Length();
                return new double3(progradeDiff, upDiff, normalDiff);
            }
            
            /// <summary>
            /// Perimeter 4aE(e); e = 0 gives E = π/2 and the circle 2πa.
            /// </summary>
            public double GetOrbitLength() => 4 * SemiMajorAxis * MathEx.EllipE(Eccentricity);
        }
    }
}
