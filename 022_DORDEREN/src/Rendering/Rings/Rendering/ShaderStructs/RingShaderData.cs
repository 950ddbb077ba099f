using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Rings.Rendering.ShaderStructs;
/// <summary>
/// Scalars are grouped four to a 16-byte row. The whole struct is 1040 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct RingShaderData
{
    /// <summary>
    ///     Matrix used to transform directions from tangent space (L,R,N) of ring to world
    /// </summary>
    public float4x4 RingTangentFrameToWorld;

    public float4 Position;
    public float4 Normal;

    public float4 CameraCenteredTopPlane;
    public float4 CameraCenteredMidPlane;
    public float4 CameraCenteredBottomPlane;
    public float4 LightFacingPlane;

    /// <summary>
    ///     Parameters of meshes for this ring, in tangent space
    ///     XY translate Left, right
    ///     ZW scale Left, right
    /// </summary>
    public float4 MeshesWindowScrollAndSize;

    /// <summary>
    ///     Detail texture scales and offsets used for sampling textures based on ring plane positions world space
    /// </summary>
    public float4 TextureDetailScalesAndOffsets;

    public float InnerRadius;
    public float OuterRadius;
    public float InvRadiusDifference;
    public float VolumetricThickness;

    public float InvAbsNdotL;
    public float VolumetricsRenderDistance;
    public float MeshesDrawDistance;
    public int LodCount;

    public int VolumetricFadeToMeshes;
    public float RaymarchingStepSize;
    public float RaymarchingStepSizeScale;
    public float MeshCullingRadius;

    public int MeshDiffuseId;
    public int MeshNormalId;
    public int MeshPbrId;
    public int RepeatSamplerId;

    public float ChunkYOffset;
    public float ChunkZOffset;
    public float InnerRadiusLinearSpeed;
    public float OuterRadiusLinearSpeed;

    public float MeshThickness;
    /// <summary>
    /// The three pads complete MeshThickness's row, so PrecisionSplitSimTime starts at offset 288.
    /// </summary>
    private float padding0, padding1, padding2;

    public float4 PrecisionSplitSimTime;

    /// <summary>
    /// LodProperties starts at offset 304 and takes 96 bytes. RingChunkRowProperties follows at 400
    /// and takes 640 bytes.
    /// </summary>
    public LodPropertyArray LodProperties;

    public RingChunkPropertiesArray RingChunkRowProperties;
}
