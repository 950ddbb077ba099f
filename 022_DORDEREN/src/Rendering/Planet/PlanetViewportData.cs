/*
 * Holds one viewport's planet-rendering state. `OnPreRender` records the camera's nearby celestial
 * and altitude. When that body is billboarded, it also picks a mesh LOD, builds the mesh, rotation
 * and texture matrices in double precision, packs them to float, and fills the two push-constant
 * blocks. `UpdateMeshViewport` reads the exact rotation kept by `OnPreRender`, so it belongs after
 * it in a frame; it writes a view direction and cubemap anchor, split into hi/lo float pairs, into
 * the mapped UBO. `UpdateUvOffsets` writes per-biome, per-level UV offsets into staging memory at
 * a per-frame offset. `Dispose` unmaps and frees the GPU buffers, which are assigned from outside.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using System;

namespace DORDEREN.Rendering.Planet;

public class PlanetViewportData : IDisposable
{
    public PlanetViewportData(int shaderSlot)
    {
        ShaderSlot = shaderSlot;
        MeshPushConst = new();
        RenderPushConst = new();
    }

    public void OnPreRender(IViewport viewport)
    {
        // The flag is cleared first so it reports only a change in this frame. Altitude and the
        // nearby body are stored before the early returns, while the matrices keep their previous
        // values when no billboarded body is near.
        BillboardSnapThisFrame = false;
        var camera = viewport.GetCamera();
        var nearbyCelestial = camera.NearbyCelestial;
        NearbyCelestial = nearbyCelestial;
        AltitudeKm = Program.GetCurrentAltitudeKm(camera);

        if (nearbyCelestial is null)
        {
            return;
        }

        if (!nearbyCelestial.IsBillboarded())
        {
            return;
        }

        var renderData = nearbyCelestial.RenderData.Value;

        // The altitude is multiplied by 1000 from kilometres before `GetLodLevel` is called.
        _meshLodIndex = nearbyCelestial.GetLodLevel(AltitudeKm * 1000.0);
        var meshLod = nearbyCelestial.GetLodMesh(_meshLodIndex);
        var surfaceRadius = renderData.SurfaceRadius;
        // Scales from surface radius to mean radius. For example, a mean radius of 6371 and a
        // surface radius of 6400 give about 0.9955.
        var surface2Mean = double4x4.CreateScale(nearbyCelestial.MeanRadius / surfaceRadius);

        var relativePos = camera.GetPositionEgo(nearbyCelestial);
        var qCCE2CCF = nearbyCelestial.GetCce2Ccf();
        var relativePosCcf = relativePos.Transform(qCCE2CCF); // local relative planet pos
        var translation = double4x4.CreateTranslation(relativePos);

        // The previous forward vector is captured before `GetBillboardRotation` updates
        // `_lastBillboardFwd` by ref. Comparing afterwards detects a snap.
        var prevBillboardFwd = _lastBillboardFwd;
        double4x4 rotationMatrix = double4x4.Identity;
        // Without billboarding, the rotation stays identity and the snap flag stays false.
        if (meshLod.Billboard && BillboardEnabled)
        {
            rotationMatrix = PlanetRenderer.GetBillboardRotation(relativePosCcf, camera.GetUpEcl(), meshLod, renderData.SurfaceRadius,
                ref _billboardUpVector, ref _lastBillboardFwd);
            var eclToCcf = double4x4.CreateFromQuaternion(qCCE2CCF.Inverse());
            rotationMatrix = rotationMatrix * eclToCcf;

            if (prevBillboardFwd != _lastBillboardFwd)
            {
                BillboardSnapThisFrame = true;
            }
        }

        var localScale = double4x4.CreateScale(nearbyCelestial.MeanRadius);
        var tilt = double4x4.CreateTranslation(-new double3(0, 0, 1));

        // Composed in double precision, then packed to float once, so rounding is not built up
        // across factors.
        MeshMatrix = (tilt * localScale * rotationMatrix * translation).Pack();
        RotationMatrix = rotationMatrix.Pack();
        TextureRotation = float4x4.CreateFromQuaternion(qCCE2CCF.Pack());
        TextureMatrix = TextureRotation;

        var localMeshMatrix = surface2Mean * rotationMatrix;
        LocalMeshMatrix = localMeshMatrix.Pack();
        // An exact double copy is kept for `UpdateMeshViewport`, which needs more precision than
        // the packed float.
        _meshGenerationTextureRotationExact = rotationMatrix * double4x4.CreateFromQuaternion(qCCE2CCF);
        _meshGenerationTextureRotation = _meshGenerationTextureRotationExact.Pack();
        
        var localMeshRotation = double4x4.Identity;
        // This second call, independent of `meshLod.Billboard`, reads the up and forward state the
        // first call may have just updated.
        if (BillboardEnabled)
        {
            localMeshRotation = PlanetRenderer.GetBillboardRotation(relativePosCcf, camera.GetUpEcl(), meshLod, renderData.SurfaceRadius,
                ref _billboardUpVector, ref _lastBillboardFwd);
        }
        _localMeshRotationCcf = localMeshRotation;
        double4x4.Invert(localMeshRotation, out var invLocalMeshRotation);
        _localInverseMeshRotationCcf = invLocalMeshRotation.Pack();

        // The mesh pass gets the mesh-generation texture rotation, while the render pass gets the
        // plain CCE-to-CCF rotation.
        MeshPushConst.MeshMatrix = MeshMatrix;
        MeshPushConst.TextureMatrix = _meshGenerationTextureRotation;

        RenderPushConst.MeshMatrix = MeshMatrix;
        RenderPushConst.TextureMatrix = TextureRotation;
    }

    public void UpdateMeshViewport(int meshDynamicOffset, int vertexCount)
    {
        // Rotates -Z through the exact matrix to get the direction that picks the cubemap face and
        // anchor.
        var direction = PlanetRenderer.TransformAsShader(
            in _meshGenerationTextureRotationExact,
            new double3(0, 0, -1)).Normalized();
        var anchor = Celestial.DirectionToCubemap(direction, out var cubeFace);
        // Hi/lo split: hi is the float rounding of the double and lo is the packed remainder, so
        // hi plus lo keeps more precision than one float. For example, 1.0000000001 gives hi 1.0f
        // and lo about 1e-10.
        var dirHi = direction.Pack();
        var dirHiExact = dirHi.Unpack();
        var dirLo = (direction - dirHiExact).Pack();
        var anchorHi = anchor.Pack();
        var anchorLo = (anchor - double2.Unpack(anchorHi)).Pack();

        // The slot is at stride times `meshDynamicOffset`, so the offset must lie within the
        // mapped memory.
        ref var ubo =
            ref MeshViewportUboMemory
                .Offset(MeshViewportUboStride * meshDynamicOffset)
                .As<MeshViewport>();

        ubo.NumVertices = vertexCount;
        ubo.DirAnchorHi = new(dirHi, 0f);
        ubo.DirAnchorLo = new(dirLo, 0f);
        ubo.DirAnchorUvHi =
            new(anchorHi.X, anchorHi.Y, cubeFace, 0f);
        ubo.DirAnchorUvLo =
            new(anchorLo.X, anchorLo.Y, 0f, 0f);
    }

    public void UpdateUvOffsets(CommandBuffer commandBuffer, IViewport viewport, int frameIndex, Celestial celestial, int numBiomes)
    {
        var cameraPos = viewport.GetCamera().PositionEcl;
        var relativePos = celestial.GetPositionCce(cameraPos);
        var relativePosCcf = relativePos.Transform(celestial.GetCce2Ccf());

        var biomeMaterials = celestial.BodyTemplate.TerrainReference?.BiomeMaterials;
        var dynamicOffset = UvOffsetsBufferStride * frameIndex;

        for (var bi = 0; bi < numBiomes; bi++)
        {
            // `BiomeMaterials` must be non-null and hold at least `numBiomes` entries whenever
            // `numBiomes` is greater than 0.
            var biome = biomeMaterials!.Materials[bi];
            // A missing material falls back to a tiling of 1.
            var groundTiling = biome.GroundMaterial?.TextureTiling.Value ?? 1f;
            var slopeTiling = biome.SlopeMaterial?.TextureTiling.Value ?? 1f;

            for (var li = 0; li < 16; li++)
            {
                var distanceTilingFactor = GetDistanceTilingFactor(li);
                var groundUVScale = groundTiling * distanceTilingFactor;
                var slopeUVScale = slopeTiling * distanceTilingFactor;
                // Only the fractional part of position times scale is kept, so the values stay
                // small enough for float.
                var groundUVOffset = new double4(Utils.GetFractionalPart(relativePosCcf * groundUVScale), 0);
                var slopeUVOffset = new double4(Utils.GetFractionalPart(relativePosCcf * slopeUVScale), 0);

                // Each biome uses ground layer 2·bi and slope layer 2·bi+1, with 16 slots per
                // layer. For bi=1 and li=3, the ground slot is 35 and the slope slot is 51.
                var groundLayerIndex = bi * 2;
                var slopeLayerIndex = groundLayerIndex + 1;

                var stride = 16;
                var groundSlot = groundLayerIndex * stride + li;
                var slopeSlot = slopeLayerIndex * stride + li;

                var map = UvOffsetsStagingMemory.Offset(dynamicOffset);

                var uvOffsetsSpan = map.AsSpan<float4>();
                uvOffsetsSpan[groundSlot] = groundUVOffset.Pack();

                UvOffsetsStagingMemory.Offset(dynamicOffset)
                    .AsSpan<float4>()[slopeSlot] = slopeUVOffset.Pack();
            }
        }
    }
    
    /// <summary>
    /// Level runs from `MIN_LOD` (-1) upward, giving a factor of 3^-level. So li=0 gives 3, li=1
    /// gives 1, and li=2 gives 1/3.
    /// </summary>
    private double GetDistanceTilingFactor(int uvLevel)
    {
        var level = MIN_LOD + uvLevel;
        return double.Pow(3, -level);
    }

    public readonly int ShaderSlot;
    public double AltitudeKm { get; private set; } = double.PositiveInfinity;
    public Celestial? NearbyCelestial { get; private set; }

    /// <summary>
    /// One descriptor set per frame index for each celestial hash. The `MeshSet` overloads throw
    /// `KeyNotFoundException` for an unknown hash.
    /// </summary>
    public readonly Dictionary<KeyHash, VkDescriptorSet[]> MeshSets = new();

    public VkDescriptorSet MeshSet(Celestial celestial, int frameIndex) =>
        MeshSets[celestial.Hash][frameIndex];

    public VkDescriptorSet MeshSet(KeyHash celestial, int frameIndex) =>
        MeshSets[celestial][frameIndex];

    public BufferEx MeshViewportUbo;
    public MappedMemory MeshViewportUboMemory;
    public BufferEx UvOffsetsStagingBuffer;
    public MappedMemory UvOffsetsStagingMemory;

    public ByteSize MeshViewportUboStride;
    public ByteSize UvOffsetsBufferStride;

    public PushConstData MeshPushConst;
    public PushConstData RenderPushConst;

    public int MeshLodIndex => _meshLodIndex;

    public float4x4 MeshMatrix = float4x4.Identity;
    public float4x4 RotationMatrix = float4x4.Identity;
    public float4x4 TextureMatrix = float4x4.Identity;
    public float4x4 LocalMeshMatrix = float4x4.Identity;

    public double4x4 LocalMeshRotationCcf => _localMeshRotationCcf;
    public float4x4 LocalInverseMeshRotationCcf => _localInverseMeshRotationCcf;

    private int _meshLodIndex;
    private float4x4 _meshGenerationTextureRotation = float4x4.Identity;
    private double4x4 _meshGenerationTextureRotationExact = double4x4.Identity;
    public float4x4 TextureRotation = float4x4.Identity;
    private double4x4 _localMeshRotationCcf = double4x4.Identity;
    private float4x4 _localInverseMeshRotationCcf = float4x4.Identity;
    /// <summary>
    /// Carried across frames by ref through `GetBillboardRotation`.
    /// </summary>
    private double3? _billboardUpVector;
    private double3? _lastBillboardFwd;
    public bool BillboardEnabled = true;

    public bool BillboardSnapThisFrame;
    public bool MeshDataGenerated;
    public bool RenderedInPrePass;

    /// <summary>
    /// The int plus three padding floats make 16 bytes, so each `float4` that follows starts on a
    /// 16-byte offset. The struct is 80 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MeshViewport
    {
        public int NumVertices;
        private float _padding0;
        private float _padding1;
        private float _padding2;
        public float4 DirAnchorHi; // (dir.Hi.xyz, unused)
        public float4 DirAnchorLo; // (dir.Lo.xyz, unused)
        public float4 DirAnchorUvHi; // (anchor.Hi.xy, face, unused)
        public float4 DirAnchorUvLo; // (anchor.Lo.xy, unused, unused)
    }

    /// <summary>
    /// 128 bytes is exactly two 64-byte float 4×4 matrices.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 128)]
    public struct PushConstData
    {
        public float4x4 MeshMatrix;
        public float4x4 TextureMatrix;
    }

    #region IDisposable Implementation

    private const int MIN_LOD = -1;

    /// <summary>
    /// Clearing `MeshSets` only drops the references. Each mapping is unmapped before its buffer is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        MeshSets.Clear();

        UvOffsetsStagingMemory.Unmap();
        UvOffsetsStagingBuffer.Dispose();

        MeshViewportUboMemory.Unmap();
        MeshViewportUbo.Dispose();
    }

    #endregion
}
