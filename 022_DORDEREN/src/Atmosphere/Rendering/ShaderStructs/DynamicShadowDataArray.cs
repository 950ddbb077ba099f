using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Atmosphere.Rendering.ShaderStructs;

/// <summary>
/// One planet's per-frame cloud shadow block: one entry per shadowing layer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct DynamicShadowDataArray
{
    /// <summary>
    /// One block per shadowing cloud layer, held inline.
    /// </summary>
    [InlineArray(CloudShadowsRenderer.MAX_CLOUD_SHADOWS_PER_PLANET)]
    public struct LayerArray
    {
        private DynamicShadowLayerData _value;
    }

    public LayerArray DynamicLayerData;
}

/// <summary>
/// One shadowing cloud layer's rotation, detail frame and noise scroll for one frame. 160 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct DynamicShadowLayerData
{
    public float4x4 WorldToCloud;
    public DetailMapFrame DetailMapFrame;
    /// <summary>
    /// The scroll over the layer's average noise scale in xyz, kept in [0, 1).
    /// </summary>
    public float4 AverageNoiseOffset;
}
