namespace Ellatix.Numerics;

/// <summary>
/// A rotation quaternion x i + y j + z k + w, laid out x, y, z, w (32 bytes).
/// </summary>
/// <remarks>
/// <c>a * b</c> is the Hamilton product: rotating by it rotates by <c>b</c> first, then by
/// <c>a</c>. <see cref="Concatenate"/>(a, b) is "a, then b", that is <c>b * a</c>. A vector is
/// rotated as q v q*, the same rotation that <see cref="double4x4.CreateFromQuaternion"/> gives
/// for a row vector.
/// </remarks>
public struct doubleQuat : IEquatable<doubleQuat>
{
    public double X;
    public double Y;
    public double Z;
    public double W;

    public doubleQuat(double x, double y, double z, double w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public static doubleQuat Identity => new(0.0, 0.0, 0.0, 1.0);
    public static doubleQuat Zero => default;

    public static doubleQuat operator *(doubleQuat a, doubleQuat b) => new(
        a.X * b.W + b.X * a.W + (a.Y * b.Z - a.Z * b.Y),
        a.Y * b.W + b.Y * a.W + (a.Z * b.X - a.X * b.Z),
        a.Z * b.W + b.Z * a.W + (a.X * b.Y - a.Y * b.X),
        a.W * b.W - (a.X * b.X + a.Y * b.Y + a.Z * b.Z));

    public static doubleQuat operator *(doubleQuat q, double s) => new(q.X * s, q.Y * s, q.Z * s, q.W * s);
    public static doubleQuat operator +(doubleQuat a, doubleQuat b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
    public static double3 operator *(doubleQuat q, double3 v) => double3.Transform(v, q);
    public static bool operator ==(doubleQuat a, doubleQuat b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
    public static bool operator !=(doubleQuat a, doubleQuat b) => !(a == b);

    public static explicit operator doubleQuat(floatQuat value) => new(value.X, value.Y, value.Z, value.W);

    public readonly double LengthSquared() => X * X + Y * Y + Z * Z + W * W;
    public readonly double Length() => Math.Sqrt(LengthSquared());

    public static doubleQuat Multiply(doubleQuat a, doubleQuat b) => a * b;
    public static doubleQuat Multiply(doubleQuat q, double s) => q * s;

    /// <summary>Rotation <paramref name="first"/>, then <paramref name="second"/>.</summary>
    public static doubleQuat Concatenate(doubleQuat first, doubleQuat second) => second * first;

    public static doubleQuat Conjugate(doubleQuat q) => new(-q.X, -q.Y, -q.Z, q.W);

    /// <summary>The conjugate divided by the squared length; for a unit quaternion the reverse rotation.</summary>
    public static doubleQuat Inverse(doubleQuat q) => Conjugate(q) * (1.0 / q.LengthSquared());

    /// <summary>The unit quaternion in the same direction; a zero quaternion stays zero.</summary>
    public static doubleQuat NormalizeOrZero(doubleQuat q)
    {
        var length = q.Length();
        return length > 0.0 ? q * (1.0 / length) : Zero;
    }

    /// <summary>Turn of <paramref name="angle"/> radians about a unit axis, counter-clockwise looking down the axis.</summary>
    public static doubleQuat CreateFromAxisAngle(double3 axis, double angle)
    {
        var half = angle * 0.5;
        var s = Math.Sin(half);
        return new doubleQuat(axis.X * s, axis.Y * s, axis.Z * s, Math.Cos(half));
    }

    /// <summary>Roll about Z, then pitch about X, then yaw about Y.</summary>
    public static doubleQuat CreateFromYawPitchRoll(double yaw, double pitch, double roll)
    {
        var (sr, cr) = Math.SinCos(roll * 0.5);
        var (sp, cp) = Math.SinCos(pitch * 0.5);
        var (sy, cy) = Math.SinCos(yaw * 0.5);
        return new doubleQuat(
            cy * sp * cr + sy * cp * sr,
            sy * cp * cr - cy * sp * sr,
            cy * cp * sr - sy * sp * cr,
            cy * cp * cr + sy * sp * sr);
    }

    /// <summary>The rotation of the upper-left 3x3 of a row-vector matrix (rows are the rotated axes).</summary>
    public static doubleQuat CreateFromRotationMatrix(in double4x4 m)
    {
        var trace = m.M11 + m.M22 + m.M33;
        if (trace > 0.0)
        {
            var s = Math.Sqrt(trace + 1.0);
            var inv = 0.5 / s;
            return new doubleQuat((m.M23 - m.M32) * inv, (m.M31 - m.M13) * inv, (m.M12 - m.M21) * inv, s * 0.5);
        }
        if (m.M11 >= m.M22 && m.M11 >= m.M33)
        {
            var s = Math.Sqrt(1.0 + m.M11 - m.M22 - m.M33);
            var inv = 0.5 / s;
            return new doubleQuat(0.5 * s, (m.M12 + m.M21) * inv, (m.M13 + m.M31) * inv, (m.M23 - m.M32) * inv);
        }
        if (m.M22 > m.M33)
        {
            var s = Math.Sqrt(1.0 + m.M22 - m.M11 - m.M33);
            var inv = 0.5 / s;
            return new doubleQuat((m.M21 + m.M12) * inv, 0.5 * s, (m.M32 + m.M23) * inv, (m.M31 - m.M13) * inv);
        }
        {
            var s = Math.Sqrt(1.0 + m.M33 - m.M11 - m.M22);
            var inv = 0.5 / s;
            return new doubleQuat((m.M31 + m.M13) * inv, (m.M32 + m.M23) * inv, 0.5 * s, (m.M12 - m.M21) * inv);
        }
    }

    /// <summary>Rotates the vector by this unit quaternion.</summary>
    public readonly double3 RotateRef(in double3 value) => double3.Transform(value, this);

    /// <summary>Widens a float quaternion to doubles (exact).</summary>
    public static doubleQuat Unpack(in floatQuat value) => (doubleQuat)value;

    /// <summary>Narrows to floats, each component rounded to the nearest float.</summary>
    public readonly floatQuat Pack() => (floatQuat)this;

    public readonly bool Equals(doubleQuat other) => this == other;
    public override readonly bool Equals(object obj) => obj is doubleQuat other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => $"{{X:{X} Y:{Y} Z:{Z} W:{W}}}";
}
