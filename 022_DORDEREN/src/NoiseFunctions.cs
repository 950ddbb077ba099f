using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// CPU noise used by the terrain modifiers, the trail wind and the effects: 3D simplex noise (with
/// its analytic gradient), fractal sums of it, Voronoi crater cells, directional erosion noise and
/// lattice hashes. Results with a gradient are float4(value, d/dx, d/dy, d/dz).
/// </summary>
public static class NoiseFunctions
{
    /// <summary>
    /// Cubic Hermite step, 0 at edge0 and 1 at edge1.
    /// </summary>
    public static float Smoothstep(float edge0, float edge1, float x)
    {
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Simplex noise in [-1, 1].
    /// </summary>
    public static float NoiseSimplex(float3 p) => (float)Simplex(p, out _);

    public static double NoiseSimplex(double3 p) => Simplex(p, out _);

    /// <summary>
    /// Simplex noise with its gradient.
    /// </summary>
    public static float4 DerivateNoise(float3 p)
    {
        double value = Simplex(p, out double3 gradient);
        return new float4((float)value, (float)gradient.X, (float)gradient.Y, (float)gradient.Z);
    }

    /// <summary>
    /// Octaves of simplex noise, each lacunarity times finer and persistence times weaker,
    /// normalised by the summed weights so the result stays in [-1, 1].
    /// </summary>
    public static float Fbm(float3 p, int octaves, float lacunarity = 2f, float persistence = 0.5f)
    {
        float sum = 0f, weight = 0f, amplitude = 1f, frequency = 1f;
        for (int octave = 0; octave < octaves; octave++)
        {
            sum += NoiseSimplex(p * frequency) * amplitude;
            weight += amplitude;
            amplitude *= persistence;
            frequency *= lacunarity;
        }
        return weight > 0f ? sum / weight : 0f;
    }

    /// <summary>
    /// Fbm on the z = 0 plane.
    /// </summary>
    public static float Fbm(float2 p, int octaves, float lacunarity = 2f, float persistence = 0.5f) => Fbm(new float3(p, 0f), octaves, lacunarity, persistence);

    /// <summary>
    /// Fbm with its gradient: each octave's gradient is scaled by its frequency.
    /// </summary>
    public static float4 DerivativeFbm(float3 p, int octaves, float lacunarity = 2f, float persistence = 0.5f)
    {
        float4 sum = new(0f);
        float weight = 0f, amplitude = 1f, frequency = 1f;
        for (int octave = 0; octave < octaves; octave++)
        {
            sum += DerivateNoise(p * frequency) * new float4(amplitude, amplitude * frequency, amplitude * frequency, amplitude * frequency);
            weight += amplitude;
            amplitude *= persistence;
            frequency *= lacunarity;
        }
        return weight > 0f ? sum * (1f / weight) : sum;
    }

    /// <summary>
    /// Distance to the nearest cell's feature point, divided by that cell's size ratio r (from 1 -
    /// sizeVariation up to 1), so bigger cells read nearer. Also gives the point, the cell's random
    /// seed in [0, 1) and r.
    /// </summary>
    public static float VoronoiNoise(float3 p, float sizeVariation, out float3 cellPosition, out float seedNoise, out float radiusRatio)
    {
        float4 nearest = VoronoiNoiseGrad(p, sizeVariation, out cellPosition, out _, out radiusRatio);
        seedNoise = CellHash(Floor(cellPosition)).W;
        return nearest.X;
    }

    /// <summary>
    /// VoronoiNoise with the gradient of the distance. softDerivatives is the same over a smooth
    /// minimum of all neighbouring cells, which has no creases at cell borders.
    /// </summary>
    public static float4 VoronoiNoiseGrad(float3 p, float sizeVariation, out float3 cellPosition, out float4 softDerivatives, out float radiusRatio)
    {
        const float softness = 32f;
        int3 cell = Floor(p);
        float4 nearest = new(float.MaxValue, 0f, 0f, 0f);
        cellPosition = p;
        radiusRatio = 1f;
        float softSum = 0f;
        float3 softGradient = new(0f, 0f, 0f);
        for (int x = -1; x <= 1; x++)
        for (int y = -1; y <= 1; y++)
        for (int z = -1; z <= 1; z++)
        {
            int3 neighbour = new(cell.X + x, cell.Y + y, cell.Z + z);
            float4 hash = CellHash(neighbour);
            float3 featurePoint = new float3(neighbour.X, neighbour.Y, neighbour.Z) + hash.XYZ;
            float ratio = 1f - sizeVariation * hash.W;
            float3 offset = p - featurePoint;
            float length = offset.Length();
            float distance = length / ratio;
            float3 gradient = length > 0f ? offset * (1f / (length * ratio)) : new float3(0f, 0f, 0f);
            if (distance < nearest.X)
            {
                nearest = WithGradient(distance, gradient);
                cellPosition = featurePoint;
                radiusRatio = ratio;
            }

            float weight = MathF.Exp(-softness * distance);
            softSum += weight;
            softGradient += gradient * weight;
        }

        softDerivatives = softSum > 0f
            ? WithGradient(-MathF.Log(softSum) / softness, softGradient * (1f / softSum))
            : nearest;
        return nearest;
    }

    /// <summary>
    /// Erosion noise: cosine waves running along direction from jittered lattice points, blended
    /// by a Gaussian of the distance to each; x is the value in [-1, 1], yzw its gradient.
    /// </summary>
    public static float4 Erosion(in float3 p, in float3 direction)
    {
        const float frequency = 2f * MathF.PI;
        int3 cell = Floor(p);
        float3 fraction = p - new float3(cell.X, cell.Y, cell.Z);
        float4 sum = new(0f);
        float weightSum = 0f;
        for (int x = -2; x <= 1; x++)
        for (int y = -2; y <= 1; y++)
        for (int z = -2; z <= 1; z++)
        {
            float3 offset = new(x, y, z);
            float3 jitter = CellHash(new int3(cell.X - x, cell.Y - y, cell.Z - z)).XYZ * 0.5f;
            float3 local = fraction + offset - jitter;
            float weight = MathF.Exp(-2f * local.LengthSquared());
            float phase = float3.Dot(local, direction) * frequency;
            sum += WithGradient(MathF.Cos(phase), direction * -MathF.Sin(phase)) * weight;
            weightSum += weight;
        }
        return sum * (1f / weightSum);
    }

    /// <summary>
    /// Four values in [0, 1) from a 2D lattice point.
    /// </summary>
    public static float4 Hash4(int2 p)
    {
        uint seed = Hash((uint)p.X * 1597334677u ^ (uint)p.Y * 3812015801u);
        return new float4(ToUnit(seed), ToUnit(Hash(seed + 1u)), ToUnit(Hash(seed + 2u)), ToUnit(Hash(seed + 3u)));
    }

    private static float4 CellHash(int3 p)
    {
        uint seed = Hash((uint)p.X * 1597334677u ^ (uint)p.Y * 3812015801u ^ (uint)p.Z * 2798796415u);
        return new float4(ToUnit(seed), ToUnit(Hash(seed + 1u)), ToUnit(Hash(seed + 2u)), ToUnit(Hash(seed + 3u)));
    }

    private static float4 WithGradient(float value, float3 gradient) => new(value, gradient.X, gradient.Y, gradient.Z);

    private static int3 Floor(float3 p) => new((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y), (int)MathF.Floor(p.Z));

    private static uint Hash(uint x)
    {
        x ^= x >> 16;
        x *= 0x7feb352du;
        x ^= x >> 15;
        x *= 0x846ca68bu;
        x ^= x >> 16;
        return x;
    }

    private static float ToUnit(uint x) => (x >> 8) * (1f / 16777216f);

    private static readonly double3[] Gradients =
    [
        new(1, 1, 0), new(-1, 1, 0), new(1, -1, 0), new(-1, -1, 0),
        new(1, 0, 1), new(-1, 0, 1), new(1, 0, -1), new(-1, 0, -1),
        new(0, 1, 1), new(0, -1, 1), new(0, 1, -1), new(0, -1, -1),
    ];

    /// <summary>
    /// 3D simplex noise: the four corners of the skewed-lattice simplex holding p each add
    /// (0.6 - r²)⁴ times their gradient's dot with the offset; scaled to [-1, 1].
    /// </summary>
    private static double Simplex(double3 p, out double3 gradient)
    {
        const double skew = 1.0 / 3.0;
        const double unskew = 1.0 / 6.0;
        double s = (p.X + p.Y + p.Z) * skew;
        int i = (int)Math.Floor(p.X + s), j = (int)Math.Floor(p.Y + s), k = (int)Math.Floor(p.Z + s);
        double t = (i + j + k) * unskew;
        double3 x0 = new(p.X - (i - t), p.Y - (j - t), p.Z - (k - t));

        // The middle corners follow the order of x0's components, largest first.
        int i1, j1, k1, i2, j2, k2;
        if (x0.X >= x0.Y)
        {
            if (x0.Y >= x0.Z) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
            else if (x0.X >= x0.Z) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 0; k2 = 1; }
            else { i1 = 0; j1 = 0; k1 = 1; i2 = 1; j2 = 0; k2 = 1; }
        }
        else
        {
            if (x0.Y < x0.Z) { i1 = 0; j1 = 0; k1 = 1; i2 = 0; j2 = 1; k2 = 1; }
            else if (x0.X < x0.Z) { i1 = 0; j1 = 1; k1 = 0; i2 = 0; j2 = 1; k2 = 1; }
            else { i1 = 0; j1 = 1; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
        }

        double value = 0.0;
        gradient = new double3(0, 0, 0);
        AddCorner(x0, i, j, k, ref value, ref gradient);
        AddCorner(new double3(x0.X - i1 + unskew, x0.Y - j1 + unskew, x0.Z - k1 + unskew), i + i1, j + j1, k + k1, ref value, ref gradient);
        AddCorner(new double3(x0.X - i2 + 2 * unskew, x0.Y - j2 + 2 * unskew, x0.Z - k2 + 2 * unskew), i + i2, j + j2, k + k2, ref value, ref gradient);
        AddCorner(new double3(x0.X - 1 + 3 * unskew, x0.Y - 1 + 3 * unskew, x0.Z - 1 + 3 * unskew), i + 1, j + 1, k + 1, ref value, ref gradient);

        const double scale = 32.0;
        gradient *= scale;
        return value * scale;
    }

    private static void AddCorner(double3 offset, int i, int j, int k, ref double value, ref double3 gradient)
    {
        double t = 0.6 - offset.LengthSquared();
        if (t <= 0.0) return;
        double3 g = Gradients[Hash((uint)i * 1597334677u ^ (uint)j * 3812015801u ^ (uint)k * 2798796415u) % 12u];
        double dot = double3.Dot(g, offset);
        double t2 = t * t;
        double t4 = t2 * t2;
        value += t4 * dot;
        // d/dp of t⁴ (g·x) = -8 t³ (g·x) x + t⁴ g.
        gradient += offset * (-8.0 * t2 * t * dot) + g * t4;
    }
}
