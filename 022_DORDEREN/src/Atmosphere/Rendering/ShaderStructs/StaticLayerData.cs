using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DORDEREN.Atmosphere.Rendering.ShaderStructs;

/// <summary>
/// One cloud layer's settings, written when the layer is created or its settings change. Textures
/// and samplers are bindless handles. The cloud type rows come first, then the scalars in rows of
/// four.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct StaticLayerData
{
    /// <summary>
    /// One palette row per cloud type of the layer, held inline.
    /// </summary>
    [InlineArray(CloudRenderer.MAX_LAYER_CLOUD_TYPES)]
    public struct CloudTypeDatas
    {
        private CloudTypeData _value;
    }

    public CloudTypeDatas CloudTypeDataArray;

    public float BottomRadius;
    public float TopRadius;
    public float InvDetailTextureScale;
    public float RaymarchingStepSize;

    public float RaymarchingStepSizeIncreaseFactor;
    public float RaymarchingMaxStepSize;
    public float LightRaymarchingDistance;
    public int LightRaymarchingSamples;

    public float TransitionStartAltitude;
    public float TransitionEndAltitude;
    /// <summary>
    /// Packed RGBA8 colours.
    /// </summary>
    public uint CloudColor;
    public uint TwoDimensionalCloudColor;

    public float VolumetricFlowMapDisplacement;
    public float TwoDimensionalFlowMapDisplacement;
    public int CloudTypesCount;
    public float TwoDimensionalCloudLambertian;

    public int TwoDimensionalColorMapAlphaOnly;
    public float MinInvNoiseScale;
    public float MaxInvNoiseScale;
    public int VolumetricTextureSingleChannel;

    public int TwoDimensionalColorSingleChannel;
    public int CloudColorTextureId;
    public int TwoDimensionalColorTextureId;
    public int CloudShapeLutTextureId;

    public int DetailMapTextureId;
    public int TerrainColorTextureId;
    public int VolumetricFlowMapTextureId;
    public int TwoDimensionalFlowMapTextureId;

    public int VolumetricColorMapTextureId;
    public int FlowMapNoiseTextureId;
    public int TwoDimensionalNormalMapTextureId;
    public int DetailSelectorTextureId;

    public int LinearRepeatSamplerId;
    public int LinearClampSamplerId;
    public int AnisotropicRepeatSamplerId;
    private int _pad0;
}
