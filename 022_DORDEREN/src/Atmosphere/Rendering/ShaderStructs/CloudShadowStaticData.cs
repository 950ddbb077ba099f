using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DORDEREN.Atmosphere.Rendering.ShaderStructs;

/// <summary>
/// One planet's cloud shadow settings: the layer count, quality and shadow altitude, then one block
/// per shadowing layer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct CloudShadowStaticData
{
    /// <summary>
    /// One block per shadowing cloud layer, held inline.
    /// </summary>
    [InlineArray(CloudShadowsRenderer.MAX_CLOUD_SHADOWS_PER_PLANET)]
    public struct LayerArray
    {
        private StaticShadowLayerData _value;
    }

    public int LayerCount;
    public int QualityLevel;
    public float MaxAltitude;
    private int _pad0;
    public LayerArray StaticShadowDataArray;
}

/// <summary>
/// One shadowing cloud layer's shell, noise scales and bindless textures. 64 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct StaticShadowLayerData
{
    public float bottomRadius;
    public float middleRadius;
    public float InvDetailTextureScale;
    public float InvAverageNoiseScale;

    public int VolumetricTextureSingleChannel;
    public int VolumetricTextureCubeMap;
    public int DetailSelectorTextureCubeMap;
    public int DetailTextureCubeMap;

    public int CloudColorTextureId;
    public int DetailSelectorTextureId;
    public int DetailMapTextureId;
    public int ShadowDensityLutTextureId;

    public int LinearRepeatSamplerId;
    public int LinearClampSamplerId;
    public float TransitionStartAltitude;
    public float TransitionEndAltitude;
}
