using System;
using System.Runtime.CompilerServices;
using DORDEREN;
using Ellatix.Numerics;

namespace DORDEREN
{
    public abstract partial class Orbit
    {
        /// <summary>
        /// Object following an open orbit (hyperbolic or parabolic).
        /// </summary>
        public abstract partial class Unbound : Orbit
        {
            private TrueAnomaly _directionAnomaly = TrueAnomaly.NaN;

            protected Unbound(IParentBody primaryBody, OrbitData orbit, byte4 orbitLineColor) : base(primaryBody,
                orbit, orbitLineColor)
            {
            }

            /// <summary>
            /// The max (radial)velocity of the object relative to the asymptotic parent.
            /// reference https://space.stackexchange.com/questions/24418/velocity-of-a-hyperbolic-trajectory-as-a-function-distance
            /// </summary>
            public override double GetAsymptoticVelocity()
            {
                // Excess speed at infinity: mu = 3.986e14 and a = -1e7 m give about 6313 m/s; a
                // parabola's infinite a gives 0.
                return Math.Sqrt(Mu / Math.Abs(SemiMajorAxis));
            }

            /// <summary>
            /// The asymptotic true anomaly of this orbiter, the "infinity" where it either extends to an infinite radius or to 
            /// a 180 degree arc of an infinite circle prior to occlusion.
            /// </summary>
            /// <returns></returns>
            public TrueAnomaly GetAsymptoticTrueAnomaly() => new TrueAnomaly(Math.PI - MathEx.SafeAcos(1.0 / Eccentricity));
            
            /// <summary>
            /// The along-track offset comes from the arc-length term cex at the scaled tan(ν/2) of
            /// chaser and target.
            /// </summary>
            public override double3 GetPositionLvc(UniverseTime time, double3 chaserPositionThisOrb)
            {
                var tA = new TrueAnomaly(Math.Atan2(chaserPositionThisOrb.Y, chaserPositionThisOrb.X));
                var timeSincePe = GetTimeSincePeriapsisThisOrbit(time);
                var timeSincePeTA = GetTrueAnomaly(timeSincePe);
                var posTarget = GetPositionOrb(timeSincePeTA);

                // Thankfully we don't care about the center of this orbit -- we just need the state of the target relative to the chaser.

                // compute semilatus rectum, consistent with SemiLatusRectum()
                var semiLatusRectum = SemiLatusRectum();
                // Axis normalization parameters
                double eccentricityPlus = Eccentricity + 1.0;
                double sqrtEccentricityPlus = Math.Sqrt(eccentricityPlus);

                // Y-axis scaling 
                double yb = sqrtEccentricityPlus / MathEx.RootTwo;
                // factor rescales the difference of cex terms into meters once multiplied by p.
                double factor = eccentricityPlus * yb;

                double u0 = yb * Math.Tan(0.5 * tA.Value());
                double u1 = yb * Math.Tan(0.5 * timeSincePeTA.Value());

                // difference of the arc-length terms of chaser and target
                double flipped = cex(u0) - cex(u1);

                // Output specific arc lengths along each respective axis
                var xDiff = semiLatusRectum * flipped / factor;
                // Out-of-plane offset of the chaser, negated.
                var zDiff = -chaserPositionThisOrb.Z;
                var yDiff = posTarget.XY.Length() - chaserPositionThisOrb.XY.Length(); 

                
                return new double3(xDiff, yDiff, zDiff);
            }

            /// <summary>
            /// Closed-form arc-length term u * sqrt(1 + u^2) + asinh(u).
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal static double cex(double u)
            {
                // Odd in u and zero at u = 0, so equal anomalies give zero along-track offset.
                return u * Math.Sqrt(1.0 + u * u) + Math.Asinh(u);
            }
        }
    }
}
