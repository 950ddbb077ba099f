using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A single uniform factor. Derived quantities grow with length to the power of 2, 3 and 5.
/// </summary>
public readonly struct ScaleFactors
{
    public readonly double Scale;

    public ScaleFactors(double scale) => Scale = scale;

    /// <summary>
    /// Non-uniform axes collapse to the largest one. For example, (1, 2, 3) gives Scale 3, Area 9,
    /// Volume 27 and Inertia 243.
    /// </summary>
    public ScaleFactors(double3 axes) : this(Math.Max(axes.X, Math.Max(axes.Y, axes.Z))) { }

    /// <summary>
    /// Gets a value indicating whether no scaling has been applied.
    /// </summary>
    public bool IsIdentity => Scale == 1.0;

    public double Area => Scale * Scale;

    public double Volume => Scale * Scale * Scale;

    public double Inertia => Volume * Area; // assumes a density of 1, so mass equals volume

    public float3 ScaleOffset(float3 offset) => new((float)(offset.X * Scale), (float)(offset.Y * Scale), (float)(offset.Z * Scale));

    public double3 ScaleOffset(double3 offset) => new((double)(offset.X * Scale), (double)(offset.Y * Scale), (double)(offset.Z * Scale));
}
