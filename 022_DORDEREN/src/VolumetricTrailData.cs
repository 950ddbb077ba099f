using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// The per-frame parameters every volumetric trail pass reads from its uniform buffer (one slot
/// per frame, bound with a dynamic offset). Laid out std140-style: the matrix and vectors first,
/// then the per-cascade arrays, then the scalars in rows of four.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct VolumetricTrailData
{
    /// <summary>
    /// One float4 per shadow cascade, held inline.
    /// </summary>
    [InlineArray(VolumetricTrailShadowCascades.MAX_SHADOW_CASCADES)]
    public struct CascadeFloat4s
    {
        private float4 _value;
    }

    /// <summary>
    /// One int4 per shadow cascade, held inline.
    /// </summary>
    [InlineArray(VolumetricTrailShadowCascades.MAX_SHADOW_CASCADES)]
    public struct CascadeInt4s
    {
        private int4 _value;
    }

    public float4x4 CceToCcf;

    /// <summary>
    /// Each camera coordinate split into four floats that sum back to the double.
    /// </summary>
    public float4 precisionSplitCameraPositionX;
    public float4 precisionSplitCameraPositionY;
    public float4 precisionSplitCameraPositionZ;

    public float4 TrailColor;
    public int4 CoarseGridDimensions;
    public int4 VoxelGridDimensions;

    public int4 VolumeCacheLargeSlotDimensions;
    public int4 VolumeCacheSmallSlotDimensions;
    public int4 VolumeCacheTinySlotDimensions;

    public float4 ShadowLightRight;
    public float4 ShadowLightUp;
    public float4 ShadowLightDirection;

    /// <summary>
    /// Center in xyz, half width in w.
    /// </summary>
    public CascadeFloat4s ShadowCascadeCenters;
    public CascadeFloat4s ShadowCascadeDepthRanges;
    /// <summary>
    /// First segment in x, segment count in y.
    /// </summary>
    public CascadeInt4s ShadowCascadeSegmentRanges;
    public CascadeFloat4s ShadowCascadePreviousCenters;
    /// <summary>
    /// Depth range in xy, blend weight toward the current cascade in z.
    /// </summary>
    public CascadeFloat4s ShadowCascadePreviousDepthRanges;

    public int SegmentCount;
    public int MaxVoxelSegmentReferences;
    public int MaxCoarseSegmentReferences;
    public int SelfShadowStepCount;

    public float InverseSelfShadowStepCount;
    public float MaxDistance;
    public float VoxelDepthFirstSliceThickness;
    public float VoxelDepthGrowthFactor;

    public float MinStepSize;
    public float StepSizeDistanceScale;
    public float ErosionMaxDepth;
    public float ErosionEdgeSharpness;

    public float LightBrightness;
    public float SkyAmbientBrightness;
    public int VolumeCacheMinimumSegmentCount;
    public float VolumeCacheDistancePriorityBias;

    public int VolumeCacheSelectionBlockCount;
    public int VolumeCachePreferFarCells;
    public int VolumeCacheFallbackSegmentSampleCount;
    public int VolumeCacheFrontCellBoost;

    public float VolumeCacheFrontCellPriorityScale;
    public int VolumeCacheFrontCellBoostDepth;
    public int VolumeCacheFrontCellBoostFalloff;
    public int ShadowCascadeResolution;

    public float ShadowErosionNoiseBlur;
    public float ShadowMomentBias;
    public float ShadowBlurSigma;
    public int ShadowCascadeCount;

    /// <summary>
    /// A 4-bit cascade index per updated slot.
    /// </summary>
    public int ShadowCascadeUpdateList;
    public int ShadowCascadeUpdateCount;
    private int _pad0;
    private int _pad1;
}
