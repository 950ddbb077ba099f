using System;
using System.Linq;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering.Rings.Rendering.ShaderStructs;

namespace DORDEREN.Rendering.Rings.Rendering;

public partial class PlanetaryRingsRenderData
{
    /// <summary>
    /// Gravitational constant in SI units, as the chunk speeds use it.
    /// </summary>
    private const double GRAVITATIONAL_CONSTANT = 6.67430e-11;

    /// <summary>
    /// The ring's set follows the renderer's binding counts: the colour texture, the control
    /// texture and the detail texture at bindings 0 to 2, the per-frame RingShaderData block at
    /// binding 3 (bound at frameIndex * RingShaderDataStride) and the chunk instances at binding
    /// 4. The parts of the block that never change are written into every frame's slice here;
    /// UpdateData writes the rest each frame. The mesh window is 2 × the objects' render distance
    /// across, in CHUNKS_DIMENSION chunks per side, and its instance count comes from the density
    /// (objects per cubic kilometre).
    /// </summary>
    public PlanetaryRingsRenderData(Core.Renderer renderer, PlanetaryRingsReference reference, DescriptorSetLayoutEx descriptorSetLayout,
        Utils.BindingCounts bindingCounts, int frameCount, Celestial celestial, VkImageView detailView, GpuTextureSystem textureSystem)
    {
        _reference = reference;
        _descriptorSetLayout = descriptorSetLayout;
        var ringObjects = reference.RingObjects;
        _meshLods = ringObjects.Lods.Select(lod => lod.MeshFileReference!.Get().Mesh!).ToArray();
        _orb2ParentCci = ComputeOrb2ParentCci(reference, celestial);

        _meshAreaSize = 2.0 * ringObjects.RenderDistance;
        _meshChunkSize = _meshAreaSize / PlanetaryRingsRenderer.CHUNKS_DIMENSION;
        var objectsPerCubicMeter = ringObjects.Density / 1e9;
        _chunkInstanceCount = Math.Max(1, (int)Math.Round(objectsPerCubicMeter * _meshChunkSize * _meshChunkSize * _meshChunkSize));
        var extent = renderer.Extent;
        RingMeshesDistribution.ComputeViewableInstances(ringObjects.RenderDistance, ringObjects.Thickness, ringObjects.Size,
            (double)extent.Width / extent.Height, objectsPerCubicMeter,
            ringObjects.Lods.Count > 0 ? ringObjects.Lods.Min(lod => lod.MinScreenSizePixels) : 0,
            out _maxViewableMeshes, out _maxViewableImpostors);

        _dataBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = $"PlanetaryRingsRenderData.{celestial.Id}.Data",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            BufferSize = RingShaderDataStride * frameCount,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        _memory = _dataBuffer.Map();
        for (var frame = 0; frame < frameCount; frame++)
            WriteStaticData(ref _memory.Offset(frame * RingShaderDataStride).As<RingShaderData>(), celestial, textureSystem);

        _chunkInstanceBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = $"PlanetaryRingsRenderData.{celestial.Id}.ChunkInstances",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<float4x4>(_chunkInstanceCount),
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        _chunkInstanceMemory = _chunkInstanceBuffer.Map();
        GenerateChunkInstances();

        _descriptorPool = Utils.CreateDescriptorPool(renderer, [bindingCounts]);
        _descriptorSet = renderer.Device.AllocateDescriptorSet(_descriptorPool, _descriptorSetLayout);
        VkDescriptorBufferInfo dataInfo = new() { Buffer = _dataBuffer.VkBuffer, Range = ByteSize.Of<RingShaderData>() };
        VkDescriptorBufferInfo chunkInfo = new() { Buffer = _chunkInstanceBuffer.VkBuffer, Range = VK.WHOLE_SIZE };
        Utils.WriteDescriptorSets(_descriptorSet, default,
            [
                new VkDescriptorImageInfo { ImageView = (reference.Texture ?? TextureReference.EmptyWhite).Get().ImageView, Sampler = textureSystem.SamplerClamp, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal },
                new VkDescriptorImageInfo { ImageView = (reference.ControlTexture ?? TextureReference.EmptyWhite).Get().ImageView, Sampler = textureSystem.SamplerClamp, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal },
                new VkDescriptorImageInfo { ImageView = detailView, Sampler = textureSystem.SamplerRepeat, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal },
            ],
            default, new Span<VkDescriptorBufferInfo>(ref dataInfo), new Span<VkDescriptorBufferInfo>(ref chunkInfo), renderer);
    }

    /// <summary>
    /// Equatorial rings give their node and inclination in the parent's CCI frame directly;
    /// orbital ones give them against the CCE frame, so they are carried through the parent's
    /// CCE-to-CCI rotation, as PlanetaryRingsRenderer.ComputeRingNormal does.
    /// </summary>
    private static doubleQuat ComputeOrb2ParentCci(PlanetaryRingsReference reference, Celestial celestial)
    {
        var orb2Reference = Orbit.CreateOrb2ParentCci(reference.LongitudeOfAscendingNode, reference.Inclination, 0.0);
        if (reference.DefinitionFrame == OrbitDefinitionFrame.Equatorial)
            return orb2Reference;

        Orbit.GetPlaneAnglesFromOrb2Reference(doubleQuat.Concatenate(orb2Reference, celestial.Parent.GetCce2Cci()),
            out var ascendingNode, out var inclination, out _);
        return Orbit.CreateOrb2ParentCci(ascendingNode, inclination, 0.0);
    }

    /// <summary>
    /// The block's constant part: radii, distances and counts of the reference, the object
    /// material's bindless textures, one row per LOD (its minimum screen size and mesh radius) and
    /// the two detail-texture scales, the second four times finer.
    /// </summary>
    private void WriteStaticData(ref RingShaderData data, Celestial celestial, GpuTextureSystem textureSystem)
    {
        var ringObjects = _reference.RingObjects;
        data.InnerRadius = (float)(double)_reference.InnerRadius;
        data.OuterRadius = (float)(double)_reference.OuterRadius;
        data.InvRadiusDifference = 1f / (data.OuterRadius - data.InnerRadius);
        data.MeshesDrawDistance = (float)(double)ringObjects.RenderDistance;
        data.LodCount = ringObjects.NumLods;
        data.VolumetricFadeToMeshes = _reference.Volume.FadeToMeshes.Value ? 1 : 0;
        data.RaymarchingStepSizeScale = _reference.Volume.Step.Scale;
        data.MeshCullingRadius = (float)(double)ringObjects.Size;
        data.MeshThickness = (float)(double)ringObjects.Thickness;
        data.InnerRadiusLinearSpeed = (float)Math.Sqrt(GRAVITATIONAL_CONSTANT * celestial.Mass / _reference.InnerRadius);
        data.OuterRadiusLinearSpeed = (float)Math.Sqrt(GRAVITATIONAL_CONSTANT * celestial.Mass / _reference.OuterRadius);

        var material = ringObjects.MaterialReference;
        data.MeshDiffuseId = material.DiffuseReference?.Get().BindlessHandle ?? 0;
        data.MeshNormalId = material.NormalReference?.Get().BindlessHandle ?? 0;
        data.MeshPbrId = material.PBRMap?.Get().BindlessHandle ?? 0;
        data.RepeatSamplerId = textureSystem.SamplerRepeatHandle;

        for (var i = 0; i < Math.Min(_meshLods.Length, PlanetaryRingsRenderer.RING_MESHES_MAX_LODS); i++)
            data.LodProperties[i] = new float4(ringObjects.Lods[i].MinScreenSizePixels, (float)_meshLods[i].BoundsRadius, 0f, 0f);

        var detailScale = (float)_reference.DetailScale.Value;
        data.TextureDetailScalesAndOffsets = new float4(detailScale, detailScale * 4f, 0f, 0f);
    }
}
