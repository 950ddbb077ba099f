using System;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Baked silhouette of a combined exhaust group: the union of the member circles in the plane perpendicular to
/// the axis, its extent per direction as a truncated Fourier series sampled into a lookup table, and a peak
/// weight toward its outermost direction.
/// </summary>
public static partial class ExhaustLobes
{
    public const int LUT_SIZE = 128;

    /// <summary>Constant term plus eight harmonics of the per-direction extent.</summary>
    private const int HARMONIC_COUNT = 9;

    // The directional part of each basis function depends only on (harmonic, sample), never on the circles,
    // so its cos/sin pair is computed once and the per-direction bake is multiply-adds only.
    private static readonly float[] BasisCos = new float[HARMONIC_COUNT * LUT_SIZE];
    private static readonly float[] BasisSin = new float[HARMONIC_COUNT * LUT_SIZE];

    static ExhaustLobes()
    {
        for (int harmonic = 0; harmonic < HARMONIC_COUNT; harmonic++)
        {
            for (int sample = 0; sample < LUT_SIZE; sample++)
            {
                // Sample k sits at angle -π + 2πk/128: sample 0 at -π, sample 64 at 0, and the
                // last one step short of +π, so the circle wraps without a repeated sample.
                float angle = harmonic * (-MathF.PI + 2f * MathF.PI * sample / LUT_SIZE);
                BasisCos[harmonic * LUT_SIZE + sample] = MathF.Cos(angle);
                BasisSin[harmonic * LUT_SIZE + sample] = MathF.Sin(angle);
            }
        }
    }

    /// <summary>
    /// Orthonormal tangent basis perpendicular to an axis.
    /// </summary>
    public static void ComputeTangentFrame(float3 axis, out float3 tangent, out float3 bitangent)
    {
        // Crossing with a reference nearly parallel to the axis would give a near-zero vector, so
        // axes near ±Z switch to X.
        float3 reference = MathF.Abs(axis.Z) < 0.999f ? float3.UnitZ : float3.UnitX;
        tangent = float3.Normalize(float3.Cross(reference, axis));
        // This is already unit length when the axis is unit, since the tangent is perpendicular to
        // it.
        bitangent = float3.Cross(axis, tangent);
    }

    /// <summary>
    /// Writes table[k] = {extent, peak}. The members' circles are collected around the center, their union's
    /// extent per direction is smoothed into a truncated Fourier series, and the extent is stored relative to
    /// the outermost direction. Peak is 1 at the outermost direction and falls to 0 at the innermost.
    /// </summary>
    public static void Bake(ReadOnlySpan<ExhaustCombiner.Member> members, float3 center, float3 axis, float inflation, float peakStrength, float peakSharpness, Span<float2> table)
    {
        int circleCount = members.Length;
        // Stack use grows with the member count.
        Span<float> circleX = stackalloc float[circleCount];
        Span<float> circleY = stackalloc float[circleCount];
        Span<float> circleRadius = stackalloc float[circleCount];
        // Only the first circles entries are read afterwards. With no circles every direction
        // reaches 0, so the envelope is flat and the table comes out all zeros.
        int circles = CollectCircles(members, center, axis, inflation, circleX, circleY, circleRadius);

        Span<float> cosWeights = stackalloc float[HARMONIC_COUNT];
        Span<float> sinWeights = stackalloc float[HARMONIC_COUNT];
        cosWeights.Clear();
        sinWeights.Clear();
        for (int k = 0; k < LUT_SIZE; k++)
        {
            // The first-harmonic row holds the cosine and sine of each sample's own angle, so it
            // doubles as the unit direction for the union query.
            float u = ComputeUnionRadius(circleX, circleY, circleRadius, circles,
                BasisCos[LUT_SIZE + k], BasisSin[LUT_SIZE + k]);
            for (int harmonic = 0; harmonic < HARMONIC_COUNT; harmonic++)
            {
                cosWeights[harmonic] += u * BasisCos[harmonic * LUT_SIZE + k];
                sinWeights[harmonic] += u * BasisSin[harmonic * LUT_SIZE + k];
            }
        }

        // The mean term divides by the sample count, while the other harmonics take their 2/N
        // inside the damping below.
        cosWeights[0] /= LUT_SIZE;
        for (int harmonic = 1; harmonic < HARMONIC_COUNT; harmonic++)
        {
            // Sigma factors damp the ringing of the truncated series; the mean term keeps its exact value.
            float angle = MathF.PI * harmonic / HARMONIC_COUNT;
            // Example: harmonic 1 keeps sin(π/9)/(π/9) ≈ 0.98 of its weight, but harmonic 8 keeps
            // only about 0.12.
            float damping = (2f / LUT_SIZE) * (MathF.Sin(angle) / angle);
            cosWeights[harmonic] *= damping;
            sinWeights[harmonic] *= damping;
        }

        float minimum = float.MaxValue;
        float maximum = float.MinValue;
        for (int k = 0; k < LUT_SIZE; k++)
        {
            float sum = 0f;
            for (int harmonic = 0; harmonic < HARMONIC_COUNT; harmonic++)
            {
                sum += cosWeights[harmonic] * BasisCos[harmonic * LUT_SIZE + k]
                    + sinWeights[harmonic] * BasisSin[harmonic * LUT_SIZE + k];
            }
            // table must hold at least LUT_SIZE entries, and the Y component is filled in by the
            // next pass.
            table[k] = new float2(sum, 0f);
            minimum = MathF.Min(minimum, sum);
            maximum = MathF.Max(maximum, sum);
        }

        // A flat envelope has no outermost direction and gets no peak.
        float span = minimum - maximum;
        for (int k = 0; k < LUT_SIZE; k++)
        {
            float lobe = table[k].X - maximum;
            // lobe is at most 0 and is zero at the outermost direction. Example with extents from
            // 3 to 5: a direction at 4 has lobe -1, so 1 - lobe/span is 0.5, and a sharpness of 2
            // gives a peak of 0.25 before peakStrength.
            float peak = span < 0f ? MathF.Pow(Math.Clamp(1f - lobe / span, 0f, 1f), peakSharpness) : 0f;
            table[k] = new float2(lobe, peakStrength * peak);
        }
    }

    /// <summary>
    /// Furthest boundary distance of the union of circles along the unit direction given by the basis pair,
    /// measured from the origin: the largest root over all circles. Directions that miss every circle give 0.
    /// </summary>
    private static float ComputeUnionRadius(ReadOnlySpan<float> centerX, ReadOnlySpan<float> centerY, ReadOnlySpan<float> radius, int circleCount, float directionCos, float directionSin)
    {
        // Starting at 0 drops roots behind the origin: a circle of radius 1 at (2, 0) reaches 3
        // along +X, but the -1 along -X is ignored.
        float reach = 0f;
        for (int circle = 0; circle < circleCount; circle++)
        {
            // Largest root of (r*cosT - x)^2 + (r*sinT - y)^2 = R^2.
            float along = centerX[circle] * directionCos + centerY[circle] * directionSin;
            float disc = along * along - (centerX[circle] * centerX[circle] + centerY[circle] * centerY[circle] - radius[circle] * radius[circle]);
            if (disc < 0f)
            {
                continue; // the direction misses this circle entirely
            }

            float extent = along + MathF.Sqrt(disc);
            if (extent > reach)
            {
                reach = extent;
            }
        }
        return reach;
    }
}
