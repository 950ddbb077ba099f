using System;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Water.Rendering;

/// <summary>
/// Gaussian random numbers for the ocean spectrum's noise texture.
/// </summary>
public static class GaussianNoiseUtils
{
    /// <summary>
    /// Two independent standard normal values (mean 0, deviation 1), by the Box–Muller transform.
    /// </summary>
    public static float2 RandomGaussianVector(Random random)
    {
        // 1 - NextDouble lies in (0, 1], so the logarithm stays finite.
        double radius = Math.Sqrt(-2.0 * Math.Log(1.0 - random.NextDouble()));
        double angle = 2.0 * Math.PI * random.NextDouble();
        return new float2((float)(radius * Math.Cos(angle)), (float)(radius * Math.Sin(angle)));
    }

    /// <summary>
    /// One normal value with the given mean and standard deviation.
    /// </summary>
    public static float RandomGaussianValue(Random random, float mean, float deviation) => mean + deviation * RandomGaussianVector(random).X;
}
