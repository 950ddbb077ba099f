namespace Ellatix.Numerics;

/// <summary>
/// A 4x4 matrix of floats stored row by row (rows X, Y, Z, W; 64 bytes).
/// </summary>
/// <remarks>
/// Conventions, as the callers use them: vectors are row vectors multiplied on the left
/// (<c>v * M</c>, see <see cref="float3.Transform(float3, in float4x4)"/>), so the translation is
/// in row W (M41, M42, M43) and <c>a * b</c> applies <c>a</c> first, then <c>b</c>. Rows read as
/// columns by a shader (GLSL's column-major <c>mat4</c>) give the same transform as
/// <c>M * v</c> there. Views are right-handed and look down -Z; projections map view depth
/// [-near, -far] to clip depth [0, 1] (Vulkan's range) with clip Y up: the renderer negates M22
/// itself for Vulkan's downward Y.
/// </remarks>
public struct float4x4
{
    public float4 X;
    public float4 Y;
    public float4 Z;
    public float4 W;

    public float4x4(float4 x, float4 y, float4 z, float4 w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public float4x4(
        float m00, float m01, float m02, float m03,
        float m10, float m11, float m12, float m13,
        float m20, float m21, float m22, float m23,
        float m30, float m31, float m32, float m33)
    {
        // Parameters are named m(row)(column) from zero: m00 is M11, m32 is M43.
        X = new float4(m00, m01, m02, m03);
        Y = new float4(m10, m11, m12, m13);
        Z = new float4(m20, m21, m22, m23);
        W = new float4(m30, m31, m32, m33);
    }

    public static float4x4 Identity => new(
        1f, 0f, 0f, 0f,
        0f, 1f, 0f, 0f,
        0f, 0f, 1f, 0f,
        0f, 0f, 0f, 1f);

    public float M11 { readonly get => X.X; set => X.X = value; }
    public float M12 { readonly get => X.Y; set => X.Y = value; }
    public float M13 { readonly get => X.Z; set => X.Z = value; }
    public float M14 { readonly get => X.W; set => X.W = value; }
    public float M21 { readonly get => Y.X; set => Y.X = value; }
    public float M22 { readonly get => Y.Y; set => Y.Y = value; }
    public float M23 { readonly get => Y.Z; set => Y.Z = value; }
    public float M24 { readonly get => Y.W; set => Y.W = value; }
    public float M31 { readonly get => Z.X; set => Z.X = value; }
    public float M32 { readonly get => Z.Y; set => Z.Y = value; }
    public float M33 { readonly get => Z.Z; set => Z.Z = value; }
    public float M34 { readonly get => Z.W; set => Z.W = value; }
    public float M41 { readonly get => W.X; set => W.X = value; }
    public float M42 { readonly get => W.Y; set => W.Y = value; }
    public float M43 { readonly get => W.Z; set => W.Z = value; }
    public float M44 { readonly get => W.W; set => W.W = value; }

    public float3 Translation { readonly get => W.XYZ; set => W.XYZ = value; }

    public float4 this[int row]
    {
        readonly get => row switch { 0 => X, 1 => Y, 2 => Z, 3 => W, _ => throw new ArgumentOutOfRangeException(nameof(row)) };
        set
        {
            switch (row)
            {
                case 0: X = value; break;
                case 1: Y = value; break;
                case 2: Z = value; break;
                case 3: W = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(row));
            }
        }
    }

    public float this[int row, int column]
    {
        readonly get => this[row][column];
        set
        {
            var r = this[row];
            r[column] = value;
            this[row] = r;
        }
    }

    public static float4x4 operator *(float4x4 a, float4x4 b) => new(
        Multiply(a.X, b), Multiply(a.Y, b), Multiply(a.Z, b), Multiply(a.W, b));

    /// <summary>The vector transformed by the matrix, as <see cref="float4.Transform"/>.</summary>
    public static float4 operator *(float4x4 m, float4 v) => float4.Transform(v, m);

    public static float4x4 operator *(float4x4 m, float s) => new(m.X * s, m.Y * s, m.Z * s, m.W * s);

    public static float4x4 operator +(float4x4 a, float4x4 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);

    public static explicit operator float4x4(double4x4 m) => new((float4)m.X, (float4)m.Y, (float4)m.Z, (float4)m.W);

    private static float4 Multiply(float4 row, in float4x4 m) => row.X * m.X + row.Y * m.Y + row.Z * m.Z + row.W * m.W;

    /// <inheritdoc cref="float4.Transform"/>
    public static float4 Transform(in float4x4 matrix, float4 value) => float4.Transform(value, matrix);

    public static float4x4 CreateTranslation(float3 position)
    {
        var result = Identity;
        result.W = new float4(position, 1f);
        return result;
    }

    public static float4x4 CreateTranslation(float x, float y, float z) => CreateTranslation(new float3(x, y, z));

    public static float4x4 CreateScale(float3 scale) => new(
        scale.X, 0f, 0f, 0f,
        0f, scale.Y, 0f, 0f,
        0f, 0f, scale.Z, 0f,
        0f, 0f, 0f, 1f);

    public static float4x4 CreateScale(float scale) => CreateScale(new float3(scale));

    public static float4x4 CreateScale(float x, float y, float z) => CreateScale(new float3(x, y, z));

    /// <summary>Counter-clockwise turn about X looking from +X towards the origin (Y towards Z).</summary>
    public static float4x4 CreateRotationX(float radians)
    {
        var (s, c) = MathF.SinCos(radians);
        return new float4x4(
            1f, 0f, 0f, 0f,
            0f, c, s, 0f,
            0f, -s, c, 0f,
            0f, 0f, 0f, 1f);
    }

    /// <summary>Counter-clockwise turn about Z looking from +Z towards the origin (X towards Y).</summary>
    public static float4x4 CreateRotationZ(float radians)
    {
        var (s, c) = MathF.SinCos(radians);
        return new float4x4(
            c, s, 0f, 0f,
            -s, c, 0f, 0f,
            0f, 0f, 1f, 0f,
            0f, 0f, 0f, 1f);
    }

    /// <summary>The same rotation as <see cref="float3.Transform(float3, floatQuat)"/> for a unit quaternion.</summary>
    public static float4x4 CreateFromQuaternion(floatQuat q)
    {
        var xx = q.X * q.X;
        var yy = q.Y * q.Y;
        var zz = q.Z * q.Z;
        var xy = q.X * q.Y;
        var wz = q.Z * q.W;
        var xz = q.Z * q.X;
        var wy = q.Y * q.W;
        var yz = q.Y * q.Z;
        var wx = q.X * q.W;
        return new float4x4(
            1f - 2f * (yy + zz), 2f * (xy + wz), 2f * (xz - wy), 0f,
            2f * (xy - wz), 1f - 2f * (zz + xx), 2f * (yz + wx), 0f,
            2f * (xz + wy), 2f * (yz - wx), 1f - 2f * (yy + xx), 0f,
            0f, 0f, 0f, 1f);
    }

    /// <summary>Right-handed view from <paramref name="position"/> looking along <paramref name="direction"/> (view -Z).</summary>
    public static float4x4 CreateLookTo(float3 position, float3 direction, float3 up)
    {
        var z = float3.Normalize(-direction);
        var x = float3.Normalize(float3.Cross(up, z));
        var y = float3.Cross(z, x);
        return new float4x4(
            x.X, y.X, z.X, 0f,
            x.Y, y.Y, z.Y, 0f,
            x.Z, y.Z, z.Z, 0f,
            -float3.Dot(x, position), -float3.Dot(y, position), -float3.Dot(z, position), 1f);
    }

    /// <inheritdoc cref="CreateLookTo"/>
    public static float4x4 CreateLookAt(float3 position, float3 target, float3 up) => CreateLookTo(position, target - position, up);

    /// <summary>
    /// Right-handed perspective, depth [0, 1] from near to far. The angle is the full vertical
    /// field of view; the callers pass it in radians (the parameter keeps the name they use).
    /// </summary>
    public static float4x4 CreatePerspectiveFieldOfView(float degrees, float aspectRatio, float nearPlane, float farPlane)
    {
        var yScale = 1f / MathF.Tan(degrees * 0.5f);
        var range = farPlane / (nearPlane - farPlane);
        return new float4x4(
            yScale / aspectRatio, 0f, 0f, 0f,
            0f, yScale, 0f, 0f,
            0f, 0f, range, -1f,
            0f, 0f, nearPlane * range, 0f);
    }

    /// <summary>Right-handed orthographic box centred on the view axis, depth [0, 1] from near to far.</summary>
    public static float4x4 CreateOrthographic(float width, float height, float nearPlane, float farPlane) =>
        CreateOrthographicOffCenter(-width * 0.5f, width * 0.5f, -height * 0.5f, height * 0.5f, nearPlane, farPlane);

    /// <summary>Right-handed orthographic box, depth [0, 1] from near to far.</summary>
    public static float4x4 CreateOrthographicOffCenter(float left, float right, float bottom, float top, float nearPlane, float farPlane)
    {
        var range = 1f / (nearPlane - farPlane);
        return new float4x4(
            2f / (right - left), 0f, 0f, 0f,
            0f, 2f / (top - bottom), 0f, 0f,
            0f, 0f, range, 0f,
            (left + right) / (left - right), (top + bottom) / (bottom - top), nearPlane * range, 1f);
    }

    public static float4x4 Transpose(in float4x4 m) => new(
        m.M11, m.M21, m.M31, m.M41,
        m.M12, m.M22, m.M32, m.M42,
        m.M13, m.M23, m.M33, m.M43,
        m.M14, m.M24, m.M34, m.M44);

    public readonly float GetDeterminant()
    {
        var (a, b, c, d) = (M11, M12, M13, M14);
        var (e, f, g, h) = (M21, M22, M23, M24);
        var (i, j, k, l) = (M31, M32, M33, M34);
        var (m, n, o, p) = (M41, M42, M43, M44);
        var kp_lo = k * p - l * o;
        var jp_ln = j * p - l * n;
        var jo_kn = j * o - k * n;
        var ip_lm = i * p - l * m;
        var io_km = i * o - k * m;
        var in_jm = i * n - j * m;
        return a * (f * kp_lo - g * jp_ln + h * jo_kn)
             - b * (e * kp_lo - g * ip_lm + h * io_km)
             + c * (e * jp_ln - f * ip_lm + h * in_jm)
             - d * (e * jo_kn - f * io_km + g * in_jm);
    }

    /// <summary>
    /// Inverts by cofactors. A singular matrix (zero determinant) gives false and a result of NaN.
    /// </summary>
    public static bool Invert(in float4x4 matrix, out float4x4 result)
    {
        var (a, b, c, d) = (matrix.M11, matrix.M12, matrix.M13, matrix.M14);
        var (e, f, g, h) = (matrix.M21, matrix.M22, matrix.M23, matrix.M24);
        var (i, j, k, l) = (matrix.M31, matrix.M32, matrix.M33, matrix.M34);
        var (m, n, o, p) = (matrix.M41, matrix.M42, matrix.M43, matrix.M44);

        var kp_lo = k * p - l * o;
        var jp_ln = j * p - l * n;
        var jo_kn = j * o - k * n;
        var ip_lm = i * p - l * m;
        var io_km = i * o - k * m;
        var in_jm = i * n - j * m;

        var a11 = f * kp_lo - g * jp_ln + h * jo_kn;
        var a12 = -(e * kp_lo - g * ip_lm + h * io_km);
        var a13 = e * jp_ln - f * ip_lm + h * in_jm;
        var a14 = -(e * jo_kn - f * io_km + g * in_jm);

        var det = a * a11 + b * a12 + c * a13 + d * a14;
        if (det == 0f)
        {
            result = new float4x4(new float4(float.NaN), new float4(float.NaN), new float4(float.NaN), new float4(float.NaN));
            return false;
        }

        var invDet = 1f / det;

        var gp_ho = g * p - h * o;
        var fp_hn = f * p - h * n;
        var fo_gn = f * o - g * n;
        var ep_hm = e * p - h * m;
        var eo_gm = e * o - g * m;
        var en_fm = e * n - f * m;

        var gl_hk = g * l - h * k;
        var fl_hj = f * l - h * j;
        var fk_gj = f * k - g * j;
        var el_hi = e * l - h * i;
        var ek_gi = e * k - g * i;
        var ej_fi = e * j - f * i;

        result = new float4x4(
            a11 * invDet,
            -(b * kp_lo - c * jp_ln + d * jo_kn) * invDet,
            (b * gp_ho - c * fp_hn + d * fo_gn) * invDet,
            -(b * gl_hk - c * fl_hj + d * fk_gj) * invDet,
            a12 * invDet,
            (a * kp_lo - c * ip_lm + d * io_km) * invDet,
            -(a * gp_ho - c * ep_hm + d * eo_gm) * invDet,
            (a * gl_hk - c * el_hi + d * ek_gi) * invDet,
            a13 * invDet,
            -(a * jp_ln - b * ip_lm + d * in_jm) * invDet,
            (a * fp_hn - b * ep_hm + d * en_fm) * invDet,
            -(a * fl_hj - b * el_hi + d * ej_fi) * invDet,
            a14 * invDet,
            (a * jo_kn - b * io_km + c * in_jm) * invDet,
            -(a * fo_gn - b * eo_gm + c * en_fm) * invDet,
            (a * fk_gj - b * ek_gi + c * ej_fi) * invDet);
        return true;
    }

    /// <summary>
    /// Splits a scale, then rotate, then translate matrix into its parts. The scale is the length
    /// of each of the rows X, Y, Z (X negated when the matrix mirrors); a zero scale gives false
    /// with an identity rotation.
    /// </summary>
    public static bool Decompose(in float4x4 matrix, out float3 scale, out floatQuat rotation, out float3 translation)
    {
        translation = matrix.Translation;
        scale = new float3(matrix.X.XYZ.Length(), matrix.Y.XYZ.Length(), matrix.Z.XYZ.Length());
        if (matrix.GetDeterminant() < 0f)
        {
            scale.X = -scale.X;
        }

        if (scale.X == 0f || scale.Y == 0f || scale.Z == 0f)
        {
            rotation = floatQuat.Identity;
            return false;
        }

        var rotationMatrix = Identity;
        rotationMatrix.X = new float4(matrix.X.XYZ / scale.X, 0f);
        rotationMatrix.Y = new float4(matrix.Y.XYZ / scale.Y, 0f);
        rotationMatrix.Z = new float4(matrix.Z.XYZ / scale.Z, 0f);
        rotation = floatQuat.CreateFromRotationMatrix(rotationMatrix);
        return true;
    }

    /// <inheritdoc cref="Decompose(in float4x4, out float3, out floatQuat, out float3)"/>
    public readonly bool Decompose(out float3 scale, out floatQuat rotation, out float3 translation) =>
        Decompose(this, out scale, out rotation, out translation);

    /// <summary>Narrows a double matrix to floats, each element rounded to the nearest float.</summary>
    public static float4x4 Pack(in double4x4 value, Ellatix.Numerics.Pack.Float mode = Ellatix.Numerics.Pack.Float.None) => (float4x4)value;

    /// <summary>Widens to doubles (exact).</summary>
    public readonly double4x4 Unpack() => (double4x4)this;

    public override readonly string ToString() => $"{{ {X} {Y} {Z} {W} }}";
}
