/*
 * Segment between two points, tested against a double sphere by solving for the parameter t where
 * the segment meets the surface, with t 0 at the start and 1 at the end.
 */
using Ellatix.Numerics;

namespace DORDEREN
{
    public readonly struct Line
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly global::Ellatix.Numerics.double3 startPoint;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly global::Ellatix.Numerics.double3 endPoint;

        public Line(Ellatix.Numerics.double3 start, Ellatix.Numerics.double3 end)
        {
            startPoint = start;
            endPoint = end;
        }

        public bool Raycast(BoundingSphere3D inSphere, out double outT)
        {
            outT = double.NaN;

            var direction = endPoint - startPoint;
            var m = startPoint - inSphere.Position;

            var a = Ellatix.Numerics.double3.Dot(direction, direction);
            var b = 2 * Ellatix.Numerics.double3.Dot(direction, m);
            // Coefficients of |m + t·direction|² = r² rewritten as a·t² + b·t + c = 0.
            var c = Ellatix.Numerics.double3.Dot(m, m) - inSphere.RadiusSq;

            var discriminant = (b * b) - (4 * a * c);

            if (discriminant < 0)
            {
                return false; // No intersection
            }

            var sqrtDiscriminant = System.Math.Sqrt(discriminant);
            // t1 is the nearer root; e.g. start (0,0,0), end (10,0,0), centre (5,0,0), radius 1
            // gives a=100, b=-100, c=24, t1=0.4, t2=0.6.
            var t1 = (-b - sqrtDiscriminant) / (2 * a);
            var t2 = (-b + sqrtDiscriminant) / (2 * a);

            // Check for valid intersection in the ray's range (0 <= t <= 1)
            if (t1 >= 0 && t1 <= 1)
            {
                outT = t1;
                return true;
            }
            else if (t2 >= 0 && t2 <= 1)
            {
                outT = t2;
                return true;
            }

            return false;
        }
    }
}
