/*
 * Four floats describing one cloud type row, laid out in order with no padding, so the struct is
 * exactly 16 bytes.
 */
using Ellatix.Numerics;
using Ellatix.VulkanApi.Abstractions;
using System.Runtime.InteropServices;

namespace DORDEREN.Atmosphere.Rendering.ShaderStructs;

// Data per Cloud Type Palette row. Not a UBO.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct CloudTypeData
{
    public float density;
    public float invNoiseScale;
    public float edgeSharpness;
    public float multipleScatteringBrightness;

    /// <summary>
    /// Copies the four arguments into the fields in declaration order.
    /// </summary>
    public CloudTypeData(float inDensity, float inInvNoiseScale, float inEdgeSharpness, float inMultipleScatteringBrightness)
    {
        density = inDensity;
        invNoiseScale = inInvNoiseScale;
        edgeSharpness = inEdgeSharpness;
        multipleScatteringBrightness = inMultipleScatteringBrightness;
    }
}
