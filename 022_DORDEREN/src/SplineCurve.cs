using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Defines a <see href="https://en.wikipedia.org/wiki/Centripetal_Catmull%E2%80%93Rom_spline">cubic Catmull-Rom spline</see> whose segments use the centripetal Catmull-Rom interpolation formulation.
/// </summary>
/// <remarks>
/// <para>
/// The centripetal variant uses a non-uniform knot sequence t<sub>k+1</sub> = |p<sub>k+1</sub> - p<sub>k</sub>|<sup>1/2</sup> + t<sub>k</sub> instead of the uniform t<sub>i+1</sub> = t<sub>i</sub> + 1. For consecutive control points p0, p1, p2, p3, the knot intervals are computed as:
/// </para>
/// <list type="bullet">
/// <item><description>d01 = |p1 - p0|<sup>1/2</sup></description></item>
/// <item><description>d12 = |p2 - p1|<sup>1/2</sup></description></item>
/// <item><description>d23 = |p3 - p2|<sup>1/2</sup></description></item>
/// <item><description>d02 = d01 + d12</description></item>
/// <item><description>d13 = d12 + d23</description></item>
/// </list>
/// <para>
/// The implementation then constructs the two inner affine interpolation chains and combines them. Degenerate tangents from colocated control points are repaired, the reference frame can be transported between segments, and quaternion outputs are normalized.
/// </para>
/// </remarks>
public static class SplineCurve
{
    #region Polyline Resampling
    
    const int SamplesPerSegment = 16;

    const int MaxStackallocDenseSamples = 1024;

    // Guards against dividing by vanishing exponentiated spline distances.
    const float MinKnotDistance = 0.00001f;

    /// <summary>
    /// Implements the 4 knot parameterization cubic Catmull-Rom spline.
    /// </summary>
    /// <param name="p0">The 0-th point along the curve.</param>
    /// <param name="p1">The 1-st point along the curve.</param>
    /// <param name="p2">The 2-nd point along the curve.</param>
    /// <param name="p3">The 3-rd point along the curve.</param>
    /// <param name="t">The interpolation parameter.</param>
    static float3 CentripetalCatmullRom(float3 p0, float3 p1, float3 p2, float3 p3, float t)
    {
        // Knots are spaced by the square root of the point distances, so points 4 apart give an
        // interval of 2. The parameter t runs over the p1 to p2 span: t = 0 gives p1 and t = 1
        // gives p2.
        var t0 = 0f;
        var t1 = t0 + KnotInterval(p0, p1, 0.5f);
        var t2 = t1 + KnotInterval(p1, p2, 0.5f);
        var t3 = t2 + KnotInterval(p2, p3, 0.5f);
        var localT = t1 + t * (t2 - t1);

        // Three linear blends, then two, then one. Every division is by a knot difference, which
        // KnotInterval keeps above zero.
        var a1 = (p0 * (t1 - localT) + p1 * (localT - t0)) / (t1 - t0);
        var a2 = (p1 * (t2 - localT) + p2 * (localT - t1)) / (t2 - t1);
        var a3 = (p2 * (t3 - localT) + p3 * (localT - t2)) / (t3 - t2);
        var b1 = (a1 * (t2 - localT) + a2 * (localT - t0)) / (t2 - t0);
        var b2 = (a2 * (t3 - localT) + a3 * (localT - t1)) / (t3 - t1);

        return (b1 * (t2 - localT) + b2 * (localT - t1)) / (t2 - t1);
    }

    /// <summary>
    /// Calculates the centripetal knot interval between two points.
    /// </summary>
    /// <param name="a">The 0-th knot.</param>
    /// <param name="b">The knot whose interval is to be calculated.</param>
    /// <param name="alpha">The centripetal parameter.</param>
    static float KnotInterval(float3 a, float3 b, float alpha)
    {
        var distance = (b - a).Length();

        // Clamping before the power keeps coincident points from producing a zero interval. With
        // alpha 0.5 the smallest interval is about 0.00316.
        return MathF.Pow(MathF.Max(distance, MinKnotDistance), alpha);
    }
    
    /// <summary>
    /// Reflects a reference vector across the bisector plane between two tangent directions.
    /// </summary>
    /// <remarks>
    /// For endpoints and coincident control points, finite-difference tangents can become zero. The orientation
    /// pass then transports the reference frame into the next segment with this reflection so the emitted frame
    /// remains continuous instead of falling back to arbitrary world axes. This is the two-reflection chord-frame
    /// mapping used by parallel-transport curve and frame-interpolation code.
    /// </remarks>
    static float3 TransportReference(float3 x0, float3 x1, float3 t0, float3 t1, float3 r0)
    {
        // The first reflection, across the plane normal to the chord, carries x0 onto x1. The
        // second, normal to t1 minus the reflected t0, turns that tangent onto t1. Two reflections
        // compose into a rotation, so handedness is kept.
        var chord = x1 - x0;
        var chordLenSq = float3.Dot(chord, chord);

        // Coincident points leave no chord to reflect across, so the reference passes through
        // unchanged.
        if (chordLenSq <= 1.1920929e-07f) return r0;

        var reflectedReference = r0 - chord * (2f / chordLenSq * float3.Dot(chord, r0));
        var reflectedTangent = t0 - chord * (2f / chordLenSq * float3.Dot(chord, t0));
        var n = t1 - reflectedTangent;
        var nLenSq = float3.Dot(n, n);

        // The reflected tangent already matches t1, so the second reflection is skipped.
        if (nLenSq <= 1.1920929e-07f) return reflectedReference;

        return reflectedReference - n * (2f / nLenSq * float3.Dot(n, reflectedReference));
    }

    /// <summary>
    /// Repairs degenerate tangent samples.
    /// </summary>
    /// <remarks>
    /// If successive control points are colocated, the tangent can collapse to zero. Hold the nearest valid
    /// along-curve direction through the degenerate span; if the input itself has no usable direction, fall back
    /// to a stable axis.
    /// </remarks>
    static void FixTangents(Span<float3> tangents)
    {
        var count = tangents.Length;

        var haveValid = false;

        // This pass only checks whether any tangent is usable.
        for (var i = 0; i < count; i++)
        {
            if (tangents[i].IsNearlyZero(1.1920929e-07f))
            {
                continue;
            }

            haveValid = true;

            break;
        }

        // No usable direction anywhere, so every tangent becomes UnitZ.
        if (!haveValid)
        {
            for (var i = 0; i < count; i++)
            {
                tangents[i] = float3.UnitZ;
            }

            return;
        }

        var last = float3.Zero;
        var haveLast = false;

        // Forward fill copies the last valid tangent over later zero ones. For example, [0, a, 0,
        // 0, b] becomes [0, a, a, a, b].
        for (var i = 0; i < count; i++)
        {
            if (!tangents[i].IsNearlyZero(1.1920929e-07f))
            {
                last = tangents[i];
                haveLast = true;
            }
            else if (haveLast)
            {
                tangents[i] = last;
            }
        }

        // Backward fill covers only the leading zeros, copying the next tangent, which is already
        // valid. For example, [0, 0, a] becomes [a, a, a].
        for (var i = count - 1; i >= 0; i--)
        {
            if (!tangents[i].IsNearlyZero(1.1920929e-07f)) continue;

            tangents[i] = i + 1 < count ? tangents[i + 1] : float3.UnitZ;
        }
    }

    /// <summary>
    /// Builds a normalized quaternion from right, up, and look-style basis vectors.
    /// </summary>
    static floatQuat QuatFromBasis(float3 x, float3 y, float3 z)
    {
        // The basis vectors x, y and z form the matrix rows.
        var m00 = x.X;
        var m01 = x.Y;
        var m02 = x.Z;
        var m10 = y.X;
        var m11 = y.Y;
        var m12 = y.Z;
        var m20 = z.X;
        var m21 = z.Y;
        var m22 = z.Z;
        var trace = m00 + m11 + m22;

        float qw;
        float qx;
        float qy;
        float qz;

        // Each branch divides by the largest available term, so s stays away from zero. When the
        // trace is positive, s is above 2.
        if (trace > 0f)
        {
            var s = MathF.Sqrt(trace + 1f) * 2f;
            qw = 0.25f * s;
            qx = (m12 - m21) / s;
            qy = (m20 - m02) / s;
            qz = (m01 - m10) / s;
        }
        else if (m00 > m11 && m00 > m22)
        {
            var s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
            qw = (m12 - m21) / s;
            qx = 0.25f * s;
            qy = (m10 + m01) / s;
            qz = (m20 + m02) / s;
        }
        else if (m11 > m22)
        {
            var s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
            qw = (m20 - m02) / s;
            qx = (m10 + m01) / s;
            qy = 0.25f * s;
            qz = (m21 + m12) / s;
        }
        else
        {
            var s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            qw = (m01 - m10) / s;
            qx = (m20 + m02) / s;
            qy = (m21 + m12) / s;
            qz = 0.25f * s;
        }

        // Normalising absorbs rounding and bases that are not exactly orthonormal.
        return new floatQuat(qx, qy, qz, qw).NormalizedOrIdentity();
    }

    /// <summary>
    /// Samples the centripetal Catmull-Rom curve through <paramref name="points"/> at
    /// <paramref name="dst"/>.Length positions evenly spaced by arc length, from the first point
    /// to the last. Each sample's rotation carries local Z along the curve and local X along a
    /// reference transported from sample to sample, so the frame does not twist. The end segments
    /// use phantom points mirrored through the end points.
    /// </summary>
    public static void BuildSamples(ReadOnlySpan<float3> points, Span<SplineRenderer.TRSComponents> dst)
    {
        var count = dst.Length;
        if (count == 0) return;

        if (points.Length < 2)
        {
            var only = points.IsEmpty ? float3.Zero : points[0];
            for (var i = 0; i < count; i++)
                dst[i] = new SplineRenderer.TRSComponents { Position = only, Rotation = floatQuat.Identity };
            return;
        }

        // Dense pass: SamplesPerSegment points per segment plus the final point.
        var segments = points.Length - 1;
        var denseCount = segments * SamplesPerSegment + 1;
        Span<float3> dense = denseCount <= MaxStackallocDenseSamples
            ? stackalloc float3[denseCount]
            : new float3[denseCount];
        for (var segment = 0; segment < segments; segment++)
        {
            var p1 = points[segment];
            var p2 = points[segment + 1];
            var p0 = segment > 0 ? points[segment - 1] : p1 * 2f - p2;
            var p3 = segment + 2 < points.Length ? points[segment + 2] : p2 * 2f - p1;
            for (var k = 0; k < SamplesPerSegment; k++)
                dense[segment * SamplesPerSegment + k] = CentripetalCatmullRom(p0, p1, p2, p3, k / (float)SamplesPerSegment);
        }
        dense[denseCount - 1] = points[^1];

        // Resample by arc length along the dense polyline.
        var total = 0f;
        for (var i = 1; i < denseCount; i++)
            total += (dense[i] - dense[i - 1]).Length();

        var walked = 0f;
        var cursor = 1;
        for (var i = 0; i < count; i++)
        {
            var target = count > 1 ? total * i / (count - 1) : 0f;
            while (cursor < denseCount - 1 && walked + (dense[cursor] - dense[cursor - 1]).Length() < target)
            {
                walked += (dense[cursor] - dense[cursor - 1]).Length();
                cursor++;
            }

            var step = (dense[cursor] - dense[cursor - 1]).Length();
            var f = step > 0f ? Math.Clamp((target - walked) / step, 0f, 1f) : 0f;
            dst[i].Position = dense[cursor - 1] + (dense[cursor] - dense[cursor - 1]) * f;
        }
        dst[count - 1].Position = points[^1];

        // Tangents by differences of the resampled positions, repaired where points coincide.
        Span<float3> tangents = count <= MaxStackallocDenseSamples ? stackalloc float3[count] : new float3[count];
        for (var i = 0; i < count; i++)
        {
            var before = dst[Math.Max(i - 1, 0)].Position;
            var after = dst[Math.Min(i + 1, count - 1)].Position;
            tangents[i] = after - before;
        }
        if (count == 1)
            tangents[0] = points[^1] - points[0];
        FixTangents(tangents);
        for (var i = 0; i < count; i++)
            tangents[i] = float3.Normalize(tangents[i]);

        // The first reference is any axis square to the first tangent; later ones are carried
        // along by the chord reflections.
        var axis = MathF.Abs(tangents[0].Y) < 0.9f ? float3.UnitY : float3.UnitX;
        var reference = float3.Normalize(axis - tangents[0] * float3.Dot(axis, tangents[0]));
        for (var i = 0; i < count; i++)
        {
            var tangent = tangents[i];
            if (i > 0)
            {
                var carried = TransportReference(dst[i - 1].Position, dst[i].Position, tangents[i - 1], tangent, reference);
                carried -= tangent * float3.Dot(carried, tangent);
                if (!carried.IsNearlyZero(1.1920929e-07f))
                    reference = float3.Normalize(carried);
                else
                {
                    axis = MathF.Abs(tangent.Y) < 0.9f ? float3.UnitY : float3.UnitX;
                    reference = float3.Normalize(axis - tangent * float3.Dot(axis, tangent));
                }
            }

            dst[i].Rotation = QuatFromBasis(reference, float3.Cross(tangent, reference), tangent);
        }
    }
    #endregion
}
