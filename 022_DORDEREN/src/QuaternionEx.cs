/*
 * Provides quaternion helpers for doubleQuat, with a few floatQuat counterparts: building
 * rotations from axis-angle, direction pairs, look directions and three Euler orders (ZXZ, XYZ,
 * XZY), decomposing them back into angles, normalising, clamping and converting to
 * System.Numerics. The methods are stateless and share no fields. ClampAngle and ToShortestArc are
 * built on GetAngle, GetAxis and AngleAxis, and FromToRotation uses AngleAxis for opposite
 * directions. All angles are radians.
 */
namespace DORDEREN;

using Ellatix.Numerics;
using System.Runtime.CompilerServices;

public static class QuaternionEx
{
    public static doubleQuat Identity => new doubleQuat(0, 0, 0, 1);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat Lerp(doubleQuat a, doubleQuat b, double t)
    {
        // Clamping t keeps the result between a and b. The blend is per component and is not
        // renormalised, so halfway from (0,0,0,1) to (0,0,1,0) gives (0,0,0.5,0.5), with length
        // about 0.707.
        t = Math.Clamp(t, 0.0, 1.0);
        return new doubleQuat(
            a.X + (b.X - a.X) * t,
            a.Y + (b.Y - a.Y) * t,
            a.Z + (b.Z - a.Z) * t,
            a.W + (b.W - a.W) * t);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat AngleAxis(double angle, double3 axis)
    {
        // A unit quaternion holds sin(angle/2) times the axis and cos(angle/2). The axis is not
        // normalised here, so only a unit axis gives a unit result. Example: π/2 about (0,0,1)
        // gives (0, 0, 0.7071, 0.7071).
        var halfAngle = angle * 0.5;
        var sinHalfAngle = Math.Sin(halfAngle);
        return new doubleQuat(
            axis.X * sinHalfAngle,
            axis.Y * sinHalfAngle,
            axis.Z * sinHalfAngle,
            Math.Cos(halfAngle));
    }

    /// <summary>
    /// Same as AngleAxis, with the axis argument first.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat CreateFromAxisAngle(double3 toVector3, double f) => AngleAxis(f, toVector3);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double GetAngle(this doubleQuat q) => 2 * q.W.SafeAcos();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 GetAxis(this doubleQuat q)
    {
        // For a unit quaternion, sqrt(1 − W²) is the magnitude of sin(angle/2), so dividing the
        // vector part by it recovers the unit axis.
        var sinHalfAngleSquared = Math.Sqrt(1.0 - q.W * q.W);
        // Near W = ±1 the angle is almost zero and the axis is undefined, so UnitY is returned
        // instead of dividing by a tiny number.
        return MathEx.IsNearlyZero(sinHalfAngleSquared) ? double3.UnitY : new double3(q.X / sinHalfAngleSquared, q.Y / sinHalfAngleSquared, q.Z / sinHalfAngleSquared);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static (double Angle, double3 Axis) ToAngleAxis(this doubleQuat q) => (q.GetAngle(), q.GetAxis());

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat GetTwistAboutAxis(this doubleQuat q, double3 axis)
    {
        // Projects the vector part onto a unit axis and keeps W, which leaves the part of the
        // rotation about that axis. Example: 90° about Z, (0,0,0.7071,0.7071), is unchanged for
        // axis Z. For axis X it becomes (0,0,0,0.7071), which normalises to identity.
        var projectionScalar = double3.Dot(new double3(q.X, q.Y, q.Z), axis);
        var twist = new doubleQuat(axis.X * projectionScalar, axis.Y * projectionScalar, axis.Z * projectionScalar, q.W);
        return NormalizeOrIdentity(twist);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 ToZxzRadians(this doubleQuat q)
    {
        var w = q.W;
        var x = q.X;
        var y = q.Y;
        var z = q.Z;
        var wSqr = w * w;
        var xSqr = x * x;
        var ySqr = y * y;
        var zSqr = z * z;
        // For a unit quaternion, w² + z² − x² − y² is the cosine of the middle ZXZ angle. Clamping
        // absorbs rounding just past ±1.
        var cosTheta = Math.Clamp(zSqr - ySqr - xSqr + wSqr, -1.0, 1.0);
        var theta = cosTheta.SafeAcos();

        // When the middle angle is 0 or π, the two Z turns share an axis and only their combined
        // angle can be recovered. That angle goes in X and Z is set to 0. Example: the identity
        // gives num = 0 and den = 1, so (0, 0, 0).
        if (Math.Abs(cosTheta) > 1.0 - 1e-10)
        {
            var num = 2 * w * z + 2 * x * y;
            var den = -zSqr - ySqr + xSqr + wSqr;
            var phi = cosTheta > 0.0 ? Math.Atan2(num, den) : Math.Atan2(-num, den);
            return new double3(phi, theta, 0);
        }
        else
        {
            var psi = Math.Atan2(2 * x * z - 2 * w * y, 2 * y * z + 2 * w * x);
            var phi = Math.Atan2(2 * x * z + 2 * w * y, 2 * w * x - 2 * y * z);
            return new double3(psi, theta, phi);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 ToXyzRadians(this doubleQuat q)
    {
        var w = q.W;
        var x = q.X;
        var y = q.Y;
        var z = q.Z;
        var wSqr = w * w;
        var xSqr = x * x;
        var ySqr = y * y;
        var zSqr = z * z;
        // For a unit quaternion, 2(wy − xz) is the sine of the middle (Y) angle, and the clamp
        // keeps asin inside its domain.
        var sinTheta = Math.Clamp(2 * w * y - 2 * x * z, -1.0, 1.0);
        var theta = sinTheta.SafeAsin();

        // Near ±90° about Y, the X and Z turns share an axis (gimbal lock), so X is set to 0 and
        // the combined angle is reported in Z.
        if (Math.Abs(sinTheta) > 1 - 1e-10)
        {
            var num = 2 * y * z - 2 * w * x;
            var den = -zSqr + ySqr - xSqr + wSqr;
            var psi = sinTheta > 0.0 ? Math.Atan2(num, den) : Math.Atan2(-num, den);
            return new double3(0, theta, psi);
        }
        else
        {
            // Example: 90° about Z, q = (0,0,0.7071,0.7071), gives sinTheta = 0, psi = atan2(0, 1)
            // = 0 and phi = atan2(1, 0) = π/2. The result is (0, 0, π/2), which
            // CreateFromXyzRadians turns back into q.
            var psi = Math.Atan2(2 * y * z + 2 * w * x, zSqr - ySqr - xSqr + wSqr);
            var phi = Math.Atan2(2 * w * z + 2 * x * y, -zSqr - ySqr + xSqr + wSqr);
            return new double3(psi, theta, phi);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 ToXzyRadians(this doubleQuat q)
    {
        var w = q.W;
        var x = q.X;
        var y = q.Y;
        var z = q.Z;
        var wSqr = w * w;
        var xSqr = x * x;
        var ySqr = y * y;
        var zSqr = z * z;
        // Here the middle angle is about Z, from 2(wz + xy), and it is returned in the Z slot.
        var sinTheta = Math.Clamp(2 * w * z + 2 * x * y, -1.0, 1.0);
        var theta = sinTheta.SafeAsin();

        // At this singularity X is set to 0 and the combined angle goes in Y. Unlike the ZXZ and
        // XYZ cases, num is used without a sign test.
        if (Math.Abs(sinTheta) > 1 - 1e-10)
        {
            var num = 2 * x * z + 2 * w * y;
            var den = zSqr - ySqr - xSqr + wSqr;
            var psi = Math.Atan2(num, den);
            return new double3(0, psi, theta);
        }
        else
        {
            var psi = Math.Atan2(2 * w * x - 2 * y * z, -zSqr + ySqr - xSqr + wSqr);
            var phi = Math.Atan2(2 * w * y - 2 * x * z, -zSqr - ySqr + xSqr + wSqr);
            return new double3(psi, phi, theta);
        }
    }

    /// <summary>
    /// Spin-nutation-precession is ZXZ, roll-pitch-yaw is XYZ and roll-yaw-pitch is XZY, so each
    /// alias follows its underlying method.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 ToSpinNutationPrecessionRadians(this doubleQuat q) => q.ToZxzRadians();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 ToRollPitchYawRadians(this doubleQuat q) => q.ToXyzRadians();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 ToRollYawPitchRadians(this doubleQuat q) => q.ToXzyRadians();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat CreateFromZxzRadians(double3 angles)
    {
        // Every factor uses half the angle: X is the first Z turn, Y the X turn and Z the second Z
        // turn. Zero angles give w = 1, the identity.
        var cosZ = Math.Cos(angles.X / 2);
        var cosX = Math.Cos(angles.Y / 2);
        var cosZSecond = Math.Cos(angles.Z / 2);
        var sinZ = Math.Sin(angles.X / 2);
        var sinX = Math.Sin(angles.Y / 2);
        var sinZSecond = Math.Sin(angles.Z / 2);
        var w = cosZ * cosX * cosZSecond - sinZ * cosX * sinZSecond;
        var x = cosZ * cosZSecond * sinX + sinZ * sinX * sinZSecond;
        var y = cosZ * sinX * sinZSecond - sinZ * cosZSecond * sinX;
        var z = cosZ * cosX * sinZSecond + cosX * cosZSecond * sinZ;
        return new doubleQuat(x, y, z, w);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat CreateFromXyzRadians(double3 angles)
    {
        // Example: angles (0, 0, π/2) give cosZ = sinZ = 0.7071 and the other sines 0, so w = z =
        // 0.7071, a quarter turn about Z.
        var cosX = Math.Cos(angles.X / 2);
        var cosY = Math.Cos(angles.Y / 2);
        var cosZ = Math.Cos(angles.Z / 2);
        var sinX = Math.Sin(angles.X / 2);
        var sinY = Math.Sin(angles.Y / 2);
        var sinZ = Math.Sin(angles.Z / 2);
        var w = cosX * cosY * cosZ + sinX * sinY * sinZ;
        var x = -cosX * sinY * sinZ + cosY * cosZ * sinX;
        var y = cosX * cosZ * sinY + sinX * cosY * sinZ;
        var z = cosX * cosY * sinZ - sinX * cosZ * sinY;
        return new doubleQuat(x, y, z, w);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat CreateFromXzyRadians(double3 angles)
    {
        // These are the same half-angle products as the XYZ builder, but the X-Z-Y order flips the
        // signs of the second terms in w and x.
        var cosX = Math.Cos(angles.X / 2);
        var cosZ = Math.Cos(angles.Z / 2);
        var cosY = Math.Cos(angles.Y / 2);
        var sinX = Math.Sin(angles.X / 2);
        var sinZ = Math.Sin(angles.Z / 2);
        var sinY = Math.Sin(angles.Y / 2);
        var w = cosX * cosZ * cosY - sinX * sinZ * sinY;
        var x = cosX * sinZ * sinY + cosZ * cosY * sinX;
        var y = cosX * cosZ * sinY + sinX * cosY * sinZ;
        var z = cosX * cosY * sinZ - sinX * cosZ * sinY;
        return new doubleQuat(x, y, z, w);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat CreateFromSpinNutationPrecessionRadians(double3 angles) => CreateFromZxzRadians(angles);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat CreateFromRollPitchYawRadians(double3 angles) => CreateFromXyzRadians(angles);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat CreateFromRollYawPitchRadians(double3 angles) => CreateFromXzyRadians(angles);

    /// <summary>
    /// Rotation taking fromDirection onto toDirection. The dot test and the general-case cross
    /// product use normalised copies of the inputs.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat FromToRotation(
        double3 fromDirection,
        double3 toDirection,
        QuaternionFallbackAxis fallbackAxis1 = QuaternionFallbackAxis.X,
        QuaternionFallbackAxis fallbackAxis2 = QuaternionFallbackAxis.Z)
    {
        // The inputs are normalised copies, so the input lengths don't affect the dot test.
        var dot = double3.Dot(fromDirection.Normalized(), toDirection.Normalized());

        // Directions within about 0.08° of each other count as equal and give identity.
        if (dot > 0.999999)
        {
            return QuaternionEx.Identity;
        }
        else if (dot < -0.999999)
        {
            // For opposite directions, any axis perpendicular to fromDirection works, so the cross
            // product with the first fallback axis is tried.
            var axis = fallbackAxis1 switch
            {
                QuaternionFallbackAxis.X => double3.Cross(new double3(1, 0, 0), fromDirection),
                QuaternionFallbackAxis.Y => double3.Cross(new double3(0, 1, 0), fromDirection),
                _ => double3.Cross(new double3(0, 0, 1), fromDirection),
            };
            // The cross product vanishes when fromDirection lies along the fallback axis. Example:
            // from (1,0,0), fallback X gives (0,0,0), while fallback Z gives (0,1,0).
            // fromDirection is not normalised here, so the 1e-6 threshold scales with its squared
            // length.
            if (axis.LengthSquared() < 1e-6)
            {
                axis = fallbackAxis2 switch
                {
                    QuaternionFallbackAxis.X => double3.Cross(new double3(1, 0, 0), fromDirection),
                    QuaternionFallbackAxis.Y => double3.Cross(new double3(0, 1, 0), fromDirection),
                    _ => double3.Cross(new double3(0, 0, 1), fromDirection),
                };
            }
            // A half turn about any perpendicular axis maps fromDirection onto its opposite.
            return AngleAxis(Math.PI, axis.Normalized());
        }
        else
        {
            // The cross product of unit vectors is sin θ times the axis, and 1 + cos θ is
            // 2cos(θ/2) times cos(θ/2), so normalising gives the half-angle form. Example: (1,0,0)
            // to (0,1,0) gives (0,0,1,1), which normalises to (0,0,0.7071,0.7071).
            var axis = double3.Cross(fromDirection.Normalized(), toDirection.Normalized());
            var result = new doubleQuat(axis.X, axis.Y, axis.Z, 1.0 + dot);
            return result.Normalized();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat Concatenate(this doubleQuat self, doubleQuat other) => doubleQuat.Concatenate(self, other);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat Normalize(doubleQuat q)
    {
        // A zero quaternion divides 0 by 0 and gives NaN components. NormalizeOrIdentity avoids
        // that.
        var rn = Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
        return new doubleQuat(q.X / rn, q.Y / rn, q.Z / rn, q.W / rn);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat Normalized(this doubleQuat q) => QuaternionEx.Normalize(q);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat NormalizedOrZero(this doubleQuat q) => doubleQuat.NormalizeOrZero(q);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat NormalizedOrIdentity(this doubleQuat q) => q.NormalizeOrIdentity();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double SqrMagnitude(doubleQuat a) => a.X * a.X + a.Y * a.Y + a.Z * a.Z + a.W * a.W;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Magnitude(doubleQuat a) => Math.Sqrt(SqrMagnitude(a));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Dot(doubleQuat a, doubleQuat b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat Inverse(this doubleQuat rotation) => doubleQuat.Inverse(rotation);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat DivideScalar(this doubleQuat inQuat, double divisor) => new doubleQuat(inQuat.X / divisor, inQuat.Y / divisor, inQuat.Z / divisor, inQuat.W / divisor);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat NormalizeOrIdentity(this doubleQuat inQuat)
    {
        // Only an exactly zero squared length returns identity. A tiny nonzero length is still
        // divided out.
        var length = inQuat.LengthSquared();
        if (length.Equals(0.0))
            return doubleQuat.Identity;
        return inQuat.DivideScalar(double.Sqrt(length));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat ClampAngle(this doubleQuat q, double minAngle, double maxAngle)
    {
        // An angle outside [minAngle, maxAngle] is rebuilt about the same axis. Example: 90° about
        // Z with maxAngle π/4 gives AngleAxis(π/4, Z). A near-identity q reports axis UnitY, so a
        // positive minAngle turns it about Y.
        var angle = GetAngle(q);
        if (angle > maxAngle)
        {
            return CreateFromAxisAngle(GetAxis(q), maxAngle);
        }
        if (angle < minAngle)
        {
            return CreateFromAxisAngle(GetAxis(q), minAngle);
        }

        return q;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat ToShortestArc(this doubleQuat q)
    {
        // An angle above π becomes the same orientation turned the other way: the axis is negated
        // and the angle becomes 2π minus it. Example: 3π/2 about Z becomes π/2 about −Z.
        var angle = GetAngle(q);
        if (angle > Math.PI)
        {
            return CreateFromAxisAngle(-GetAxis(q), (2 * Math.PI) - (angle % (2 * Math.PI)));
        }
        if (angle < -Math.PI)
        {
            return CreateFromAxisAngle(-GetAxis(q), (-2 * Math.PI) - (angle % (2 * Math.PI)));
        }

        return q;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat OrIdentity(this doubleQuat? inQuat) => inQuat ?? doubleQuat.Identity;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNaN(this doubleQuat v) => double.IsNaN(v.X) || double.IsNaN(v.Y) || double.IsNaN(v.Z) || double.IsNaN(v.W);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat LookToRotation(double3 inForwardEcl, double3 inUpEcl)
    {
        // z is the normalised forward, x is perpendicular to forward and up, and y is recomputed
        // so it is exactly perpendicular even when up is not. Forward and up must not be parallel,
        // because x comes from their cross product.
        var z = double3.Normalize(inForwardEcl);
        var x = Double3Ex.Normalized(double3.Cross(z, inUpEcl));
        var y = Double3Ex.Normalized(double3.Cross(x, z));

        // Right hand version
        //         x.X, y.X, -z.X, 0
        //         x.Y, y.Y, -z.Y, 0
        //         x.Z, y.Z, -z.Z, 0
        //         0,   0,   0,    1

        var quaternion = doubleQuat.CreateFromRotationMatrix(new double4x4(
            m00: x.X,
            m10: x.Y,
            m20: x.Z,
            m30: 0,

            m01: y.X,
            m11: y.Y,
            m21: y.Z,
            m31: 0,

            m02: -z.X,
            m12: -z.Y,
            m22: -z.Z,
            m32: 0,

            m03: 0,
            m13: 0,
            m23: 0,
            m33: 1));

        // The columns are x, y and −z, so the rotation maps −Z onto forward. Example: forward
        // (0,0,−1) with up (0,1,0) gives the identity matrix, and so the identity quaternion.
        return quaternion;
    }

    /// <summary>
    /// Narrowing each double to float drops precision beyond float.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static System.Numerics.Quaternion ToBepu(this doubleQuat self) => new System.Numerics.Quaternion((float)self.X, (float)self.Y, (float)self.Z, (float)self.W);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static System.Numerics.Quaternion ToBepu(this floatQuat self) => new System.Numerics.Quaternion(self.X, self.Y, self.Z, self.W);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static floatQuat Concatenate(this floatQuat self, floatQuat other) => floatQuat.Concatenate(self, other);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static floatQuat Inverse(this floatQuat rotation) => floatQuat.Inverse(rotation);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static floatQuat DivideScalar(this floatQuat inQuat, float divisor) => new floatQuat(inQuat.X / divisor, inQuat.Y / divisor, inQuat.Z / divisor, inQuat.W / divisor);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static floatQuat NormalizeOrIdentity(this floatQuat inQuat)
    {
        // Like the double version, this returns identity only for an exactly zero squared length.
        var length = inQuat.LengthSquared();
        if (length.Equals(0f))
            return floatQuat.Identity;
        return inQuat.DivideScalar(float.Sqrt(length));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static floatQuat NormalizedOrIdentity(this floatQuat q) => q.NormalizeOrIdentity();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNaN(this floatQuat v) => float.IsNaN(v.X) || float.IsNaN(v.Y) || float.IsNaN(v.Z) || float.IsNaN(v.W);

    /// <summary>
    /// Chooses the reference axis that FromToRotation crosses with fromDirection for opposite
    /// directions. Any value other than X or Y falls through to Z.
    /// </summary>
    public enum QuaternionFallbackAxis
    {
        X,
        Y,
        Z
    }
}
