using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// One explosion volume's look for this frame, evaluated from its template at its age: what the
/// volume shader shapes, colours and heats the segment with. 128 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct ExplosionShapeData
{
    /// <summary>
    /// Smoke albedo in rgb, density in w.
    /// </summary>
    public float4 ColorAndDensity;
    /// <summary>
    /// Core heat, rim heat, glow brightness, soot threshold.
    /// </summary>
    public float4 Heat;
    /// <summary>
    /// Hot core fraction, hollow core fraction, fade, erosion ramp in [0, 1].
    /// </summary>
    public float4 Core;
    /// <summary>
    /// Noise scale, edge sharpness, erosion depth, detail erosion.
    /// </summary>
    public float4 Noise;
    /// <summary>
    /// Noise expansion, roll travel, billow travel, billow drift.
    /// </summary>
    public float4 Motion;
    /// <summary>
    /// Billow count, billow radius, billow bulge, billow spread.
    /// </summary>
    public float4 Billows;
    /// <summary>
    /// Seed, profile advection, flow loop periods, noise smoothing.
    /// </summary>
    public float4 Flow;
    /// <summary>
    /// Gap glow, soot density boost, exterior soot, flame variation.
    /// </summary>
    public float4 Soot;
}
