using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Atmosphere.Rendering.ShaderStructs;

/// <summary>
/// One cloud layer's per-frame block, one slot per frame in a dynamic uniform buffer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct DynamicLayerData
{
    /// <summary>
    /// One float4 per cloud type of the layer, held inline.
    /// </summary>
    [InlineArray(CloudRenderer.MAX_LAYER_CLOUD_TYPES)]
    public struct CloudTypeFloat4s
    {
        private float4 _value;
    }

    public float4x4 WorldToCloud;
    public float4x4 WorldToPlanet;
    public float4x4 TemporalReprojectionMatrix;
    public DetailMapFrame DetailMapFrame;
    /// <summary>
    /// Each cloud type's noise scroll in xyz, in noise-texture units.
    /// </summary>
    public CloudTypeFloat4s CloudTypeNoiseOffsetArray;
    public float VolumetricFlowMapPhase;
    public float TwoDimensionalFlowMapPhase;
    private float _pad0;
    private float _pad1;
}
