/*
 * Builds and combines 4x4 transforms in doubles, stored as four row vectors: translation, scale
 * and rotation from a quaternion, joined with * and undone by Invert. Points are row vectors
 * multiplied on the left, so in a product the left matrix acts first and translation sits in row
 * W. The M properties, Translation and the constructors all alias the same four fields, and
 * conversions to and from float4x4 go row by row.
 */
namespace Ellatix.Numerics;

/// <summary>
/// A 4x4 matrix of floats stored row by row (rows X, Y, Z, W; 128 bytes).
/// </summary>
/// <remarks>
/// The conventions of <see cref="float4x4"/>: row vectors times the matrix, translation in row W.
/// </remarks>
public struct double4x4
{
    public double4 X;
    public double4 Y;
    public double4 Z;
    public double4 W;

    public double4x4(double4 x, double4 y, double4 z, double4 w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public double4x4(
        double m00, double m01, double m02, double m03,
        double m10, double m11, double m12, double m13,
        double m20, double m21, double m22, double m23,
        double m30, double m31, double m32, double m33)
    {
        // Parameters are named m(row)(column) from zero: m00 is M11, m32 is M43.
        X = new double4(m00, m01, m02, m03);
        Y = new double4(m10, m11, m12, m13);
        Z = new double4(m20, m21, m22, m23);
        W = new double4(m30, m31, m32, m33);
    }

    public static double4x4 Identity => new(
        1.0, 0.0, 0.0, 0.0,
        0.0, 1.0, 0.0, 0.0,
        0.0, 0.0, 1.0, 0.0,
        0.0, 0.0, 0.0, 1.0);

    /// <summary>
    /// M(row)(column) counts from one: M12 is row X, column Y, and M41 to M43 are the same elements
    /// that Translation reads and writes.
    /// </summary>
    public double M11 { readonly get => X.X; set => X.X = value; }
    public double M12 { readonly get => X.Y; set => X.Y = value; }
    public double M13 { readonly get => X.Z; set => X.Z = value; }
    public double M14 { readonly get => X.W; set => X.W = value; }
    public double M21 { readonly get => Y.X; set => Y.X = value; }
    public double M22 { readonly get => Y.Y; set => Y.Y = value; }
    public double M23 { readonly get => Y.Z; set => Y.Z = value; }
    public double M24 { readonly get => Y.W; set => Y.W = value; }
    public double M31 { readonly get => Z.X; set => Z.X = value; }
    public double M32 { readonly get => Z.Y; set => Z.Y = value; }
    public double M33 { readonly get => Z.Z; set => Z.Z = value; }
    public double M34 { readonly get => Z.W; set => Z.W = value; }
    public double M41 { readonly get => W.X; set => W.X = value; }
    public double M42 { readonly get => W.Y; set => W.Y = value; }
    public double M43 { readonly get => W.Z; set => W.Z = value; }
    public double M44 { readonly get => W.W; set => W.W = value; }

    public double3 Translation { readonly get => W.XYZ; set => W.XYZ = value; }

    /// <summary>
    /// Each result row is that row of a times b, so a acts first: CreateTranslation(1, 0, 0) *
    /// CreateScale(2) has row W = (2, 0, 0, 1), moving the origin by one and then doubling it to
    /// (2, 0, 0).
    /// </summary>
    public static double4x4 operator *(double4x4 a, double4x4 b) => new(
        Multiply(a.X, b), Multiply(a.Y, b), Multiply(a.Z, b), Multiply(a.W, b));


    public static explicit operator double4x4(float4x4 m) => new((double4)m.X, (double4)m.Y, (double4)m.Z, (double4)m.W);

    /// <summary>
    /// Computes a row vector times m as a sum of m's rows, each weighted by one component: (x, y,
    /// z, w) gives x·m.X + y·m.Y + z·m.Z + w·m.W.
    /// </summary>
    private static double4 Multiply(double4 row, in double4x4 m) => row.X * m.X + row.Y * m.Y + row.Z * m.Z + row.W * m.W;

    public static double4x4 CreateTranslation(double3 position)
    {
        // Starts from Identity and replaces only row W, keeping M44 at 1: position (1, 2, 3) gives
        // row W = (1, 2, 3, 1).
        var result = Identity;
        result.W = new double4(position, 1.0);
        return result;
    }

    public static double4x4 CreateTranslation(double x, double y, double z) => CreateTranslation(new double3(x, y, z));

    /// <summary>
    /// The factors sit on the diagonal and M44 stays 1, so no translation is added; a zero factor
    /// gives a determinant of zero, which Invert rejects.
    /// </summary>
    public static double4x4 CreateScale(double3 scale) => new(
        scale.X, 0.0, 0.0, 0.0,
        0.0, scale.Y, 0.0, 0.0,
        0.0, 0.0, scale.Z, 0.0,
        0.0, 0.0, 0.0, 1.0);

    public static double4x4 CreateScale(double scale) => CreateScale(new double3(scale));

    public static double4x4 CreateScale(double x, double y, double z) => CreateScale(new double3(x, y, z));

    /// <summary>The same rotation as <see cref="double3.Transform(double3, doubleQuat)"/> for a unit quaternion.</summary>
    public static double4x4 CreateFromQuaternion(doubleQuat q)
    {
        // Each matrix row is where UnitX, UnitY or UnitZ goes. The diagonal uses 1 − 2(...) in
        // place of the squared norm, so the result is a pure rotation only for a unit q: q = (0,
        // 0, 0.7071, 0.7071) gives row X = (0, 1, 0, 0), sending UnitX to UnitY.
        var xx = q.X * q.X;
        var yy = q.Y * q.Y;
        var zz = q.Z * q.Z;
        var xy = q.X * q.Y;
        var wz = q.Z * q.W;
        var xz = q.Z * q.X;
        var wy = q.Y * q.W;
        var yz = q.Y * q.Z;
        var wx = q.X * q.W;
        return new double4x4(
            1.0 - 2.0 * (yy + zz), 2.0 * (xy + wz), 2.0 * (xz - wy), 0.0,
            2.0 * (xy - wz), 1.0 - 2.0 * (zz + xx), 2.0 * (yz + wx), 0.0,
            2.0 * (xz + wy), 2.0 * (yz - wx), 1.0 - 2.0 * (yy + xx), 0.0,
            0.0, 0.0, 0.0, 1.0);
    }

    /// <summary>
    /// Inverts by cofactors. A singular matrix (zero determinant) gives false and a result of NaN.
    /// </summary>
    public static bool Invert(in double4x4 matrix, out double4x4 result)
    {
        var (a, b, c, d) = (matrix.M11, matrix.M12, matrix.M13, matrix.M14);
        var (e, f, g, h) = (matrix.M21, matrix.M22, matrix.M23, matrix.M24);
        var (i, j, k, l) = (matrix.M31, matrix.M32, matrix.M33, matrix.M34);
        var (m, n, o, p) = (matrix.M41, matrix.M42, matrix.M43, matrix.M44);

        // These are 2x2 minors of rows Z and W, named after their factors (kp_lo is k·p − l·o);
        // several cofactors share each one.
        var kp_lo = k * p - l * o;
        var jp_ln = j * p - l * n;
        var jo_kn = j * o - k * n;
        var ip_lm = i * p - l * m;
        var io_km = i * o - k * m;
        var in_jm = i * n - j * m;

        // These are the cofactors of row X. They expand the determinant along that row, and since
        // the inverse is the transposed cofactor matrix over det, they also become the result's
        // first column.
        var a11 = f * kp_lo - g * jp_ln + h * jo_kn;
        var a12 = -(e * kp_lo - g * ip_lm + h * io_km);
        var a13 = e * jp_ln - f * ip_lm + h * in_jm;
        var a14 = -(e * jo_kn - f * io_km + g * in_jm);

        var det = a * a11 + b * a12 + c * a13 + d * a14;
        // Only an exact zero counts as singular; a nearly singular matrix still returns true, with
        // very large elements.
        if (det == 0.0)
        {
            result = new double4x4(new double4(double.NaN), new double4(double.NaN), new double4(double.NaN), new double4(double.NaN));
            return false;
        }

        var invDet = 1.0 / det;

        // These are minors of rows Y and W, used for the cofactors of row Z (the result's third
        // column); they are computed only once det is known to be nonzero.
        var gp_ho = g * p - h * o;
        var fp_hn = f * p - h * n;
        var fo_gn = f * o - g * n;
        var ep_hm = e * p - h * m;
        var eo_gm = e * o - g * m;
        var en_fm = e * n - f * m;

        // These are minors of rows Y and Z, used for the cofactors of row W (the result's fourth
        // column).
        var gl_hk = g * l - h * k;
        var fl_hj = f * l - h * j;
        var fk_gj = f * k - g * j;
        var el_hi = e * l - h * i;
        var ek_gi = e * k - g * i;
        var ej_fi = e * j - f * i;

        // Element (r, c) is the cofactor of element (c, r) times 1/det. Example: CreateScale(2)
        // has a11 = 2·2·1 = 4 and det = 2·4 = 8, so M11 becomes 0.5, the scale that undoes it.
        result = new double4x4(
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

    /// <summary>Widens a float matrix to doubles (exact).</summary>
    public static double4x4 Unpack(in float4x4 value) => (double4x4)value;

    /// <summary>Narrows to floats, each element rounded to the nearest float.</summary>
    public readonly float4x4 Pack() => (float4x4)this;

    /// <inheritdoc cref="Pack"/>
    public readonly float4x4 PackFloat4x4() => (float4x4)this;

    public override readonly string ToString() => $"{{ {X} {Y} {Z} {W} }}";
}
