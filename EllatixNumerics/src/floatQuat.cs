namespace Ellatix.Numerics;

/// <summary>
/// A rotation quaternion x i + y j + z k + w, laid out x, y, z, w (16 bytes).
/// </summary>
/// <remarks>
/// <c>a * b</c> is the Hamilton product: rotating by it rotates by <c>b</c> first, then by
/// <c>a</c>. <see cref="Concatenate"/>(a, b) is "a, then b", that is <c>b * a</c>. A vector is
/// rotated as q v q*, the same rotation that <see cref="float4x4.CreateFromQuaternion"/> gives
/// for a row vector.
/// </remarks>
public struct floatQuat : IEquatable<floatQuat>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public floatQuat(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public static floatQuat Identity => new(0f, 0f, 0f, 1f);
    public static floatQuat Zero => default;

    public static floatQuat operator *(floatQuat a, floatQuat b) => new(
        a.X * b.W + b.X * a.W + (a.Y * b.Z - a.Z * b.Y),
        a.Y * b.W + b.Y * a.W + (a.Z * b.X - a.X * b.Z),
        a.Z * b.W + b.Z * a.W + (a.X * b.Y - a.Y * b.X),
        a.W * b.W - (a.X * b.X + a.Y * b.Y + a.Z * b.Z));

    public static floatQuat operator *(floatQuat q, float s) => new(q.X * s, q.Y * s, q.Z * s, q.W * s);
    public static floatQuat operator +(floatQuat a, floatQuat b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
    public static floatQuat operator -(floatQuat q) => new(-q.X, -q.Y, -q.Z, -q.W);
    public static bool operator ==(floatQuat a, floatQuat b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
    public static bool operator !=(floatQuat a, floatQuat b) => !(a == b);

    public static explicit operator floatQuat(doubleQuat value) => new((float)value.X, (float)value.Y, (float)value.Z, (float)value.W);

    public readonly float LengthSquared() => X * X + Y * Y + Z * Z + W * W;
    public readonly float Length() => MathF.Sqrt(LengthSquared());

    public static float Dot(floatQuat a, floatQuat b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;

    public static floatQuat Multiply(floatQuat a, floatQuat b) => a * b;

    /// <summary>Rotation <paramref name="first"/>, then <paramref name="second"/>.</summary>
    public static floatQuat Concatenate(floatQuat first, floatQuat second) => second * first;

    public static floatQuat Conjugate(floatQuat q) => new(-q.X, -q.Y, -q.Z, q.W);

    /// <summary>The conjugate divided by the squared length; for a unit quaternion the reverse rotation.</summary>
    public static floatQuat Inverse(floatQuat q) => Conjugate(q) * (1f / q.LengthSquared());

    /// <summary>A zero quaternion gives NaN components.</summary>
    public static floatQuat Normalize(floatQuat q) => q * (1f / q.Length());

    /// <summary>Like <see cref="Normalize"/>, but a zero quaternion stays zero.</summary>
    public static floatQuat NormalizeOrZero(floatQuat q)
    {
        var length = q.Length();
        return length > 0f ? q * (1f / length) : Zero;
    }

    /// <summary>Turn of <paramref name="angle"/> radians about a unit axis, counter-clockwise looking down the axis.</summary>
    public static floatQuat CreateFromAxisAngle(float3 axis, float angle)
    {
        var half = angle * 0.5f;
        var s = MathF.Sin(half);
        return new floatQuat(axis.X * s, axis.Y * s, axis.Z * s, MathF.Cos(half));
    }

    /// <summary>Roll about Z, then pitch about X, then yaw about Y.</summary>
    public static floatQuat CreateFromYawPitchRoll(float yaw, float pitch, float roll)
    {
        var (sr, cr) = MathF.SinCos(roll * 0.5f);
        var (sp, cp) = MathF.SinCos(pitch * 0.5f);
        var (sy, cy) = MathF.SinCos(yaw * 0.5f);
        return new floatQuat(
            cy * sp * cr + sy * cp * sr,
            sy * cp * cr - cy * sp * sr,
            cy * cp * sr - sy * sp * cr,
            cy * cp * cr + sy * sp * sr);
    }

    /// <summary>The rotation of the upper-left 3x3 of a row-vector matrix (rows are the rotated axes).</summary>
    public static floatQuat CreateFromRotationMatrix(in float4x4 m)
    {
        var trace = m.M11 + m.M22 + m.M33;
        if (trace > 0f)
        {
            var s = MathF.Sqrt(trace + 1f);
            var inv = 0.5f / s;
            return new floatQuat((m.M23 - m.M32) * inv, (m.M31 - m.M13) * inv, (m.M12 - m.M21) * inv, s * 0.5f);
        }
        if (m.M11 >= m.M22 && m.M11 >= m.M33)
        {
            var s = MathF.Sqrt(1f + m.M11 - m.M22 - m.M33);
            var inv = 0.5f / s;
            return new floatQuat(0.5f * s, (m.M12 + m.M21) * inv, (m.M13 + m.M31) * inv, (m.M23 - m.M32) * inv);
        }
        if (m.M22 > m.M33)
        {
            var s = MathF.Sqrt(1f + m.M22 - m.M11 - m.M33);
            var inv = 0.5f / s;
            return new floatQuat((m.M21 + m.M12) * inv, 0.5f * s, (m.M32 + m.M23) * inv, (m.M31 - m.M13) * inv);
        }
        {
            var s = MathF.Sqrt(1f + m.M33 - m.M11 - m.M22);
            var inv = 0.5f / s;
            return new floatQuat((m.M31 + m.M13) * inv, (m.M32 + m.M23) * inv, 0.5f * s, (m.M12 - m.M21) * inv);
        }
    }

    /// <summary>Straight blend along the shorter way round, normalized.</summary>
    public static floatQuat Lerp(floatQuat a, floatQuat b, float t)
    {
        if (Dot(a, b) < 0f)
        {
            b = -b;
        }
        return Normalize(a * (1f - t) + b * t);
    }

    /// <summary>Constant-speed blend along the shorter arc; nearly equal inputs fall back to a straight blend.</summary>
    public static floatQuat Slerp(floatQuat a, floatQuat b, float t)
    {
        var cos = Dot(a, b);
        if (cos < 0f)
        {
            cos = -cos;
            b = -b;
        }

        float wa, wb;
        if (cos > 1f - 1e-6f)
        {
            wa = 1f - t;
            wb = t;
        }
        else
        {
            var angle = MathF.Acos(cos);
            var inv = 1f / MathF.Sin(angle);
            wa = MathF.Sin((1f - t) * angle) * inv;
            wb = MathF.Sin(t * angle) * inv;
        }
        return a * wa + b * wb;
    }

    /// <summary>Narrows a double quaternion to floats, each component rounded to the nearest float.</summary>
    public static floatQuat Pack(in doubleQuat value, Ellatix.Numerics.Pack.Float mode = Ellatix.Numerics.Pack.Float.None) => (floatQuat)value;

    /// <summary>Widens to doubles (exact).</summary>
    public readonly doubleQuat Unpack() => (doubleQuat)this;

    public readonly bool Equals(floatQuat other) => this == other;
    public override readonly bool Equals(object obj) => obj is floatQuat other && this == other;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => $"{{X:{X} Y:{Y} Z:{Z} W:{W}}}";
}
