using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Atmosphere.Rendering.ShaderStructs;

/// <summary>
/// Per-frame data of the cloud upscaling passes, one slot per frame in a dynamic uniform buffer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct CloudUpscalingData
{
    /// <summary>
    /// Reprojection used where the clouds' own reprojection has no history.
    /// </summary>
    public float4x4 FallbackTemporalReprojectionMatrix;
    /// <summary>
    /// Planet centre relative to the camera.
    /// </summary>
    public float4 PlanetPosition;
    /// <summary>
    /// w is the number of completed passes over every pixel of an upscaling block.
    /// </summary>
    public int4 DitheringNoiseDimensionsAndCycleNumber;
    /// <summary>
    /// The pixel of each upscaling block that this frame renders.
    /// </summary>
    public float2 UpscalingPixelIndices;
    public float ReduceFlickeringDistance;
    public float MinCloudRadius;
    public float MaxCloudRadius;
    public float TopAtmosphereRadius;
    public float PlanetRadius;
    private float _pad0;
}
