/*
 * Allocates the GPU state of the clutter cell grid. This covers per-frame host-mapped buffers for
 * generation input, one host buffer for cells to unload, and device-local buffers for the
 * generated instances. It also creates one generate and one prepare descriptor set per frame in
 * flight. Generation binds either the planet mesh's top-level acceleration structure or its BVH,
 * chosen once here, so the generate layout, the pool sizes and the write count all follow that
 * choice. RenderDataInitialized is set only after every set is written.
 */
using System;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

public partial class ClutterCubeCellGrid
{
    /// <summary>
    /// LOD levels per clutter object; LodSplitsData holds one screen size per level.
    /// </summary>
    public const int MaxLodSplits = 5;

    /// <summary>
    /// Creates the grid's GPU buffers for NumCells cells (per-frame ones mapped), and the generate
    /// and prepare descriptor sets, one per frame in flight, from the clutter renderer's layouts.
    /// Generation traces against the planet mesh's acceleration structure where ray queries are
    /// supported, else against its BVH.
    /// </summary>
    public void BuildFrameResources()
    {
        var device = _renderer.Device;
        // The per-frame arrays below all have this length and are indexed by frame index.
        int frames = _renderer.MaxFramesInFlight;
        int instances = MaxInstanceCount;
        // Placement samples per instance: 3 directions on the mesh, 5 on the terrain.
        int mapTypeId = _snapToMesh ? 3 : 5;

        _generateUboMemory = new MappedMemory?[frames];
        _planetMatricesUbos = CreateBuffers(_renderer, HostBuffer(ByteSize.Of<PlanetMatricesUbo>(), VkBufferUsageFlags.UniformBuffer), "PlanetMatricesUbo"u8, _generateUboMemory);
        GenerateCellDataMemory = new MappedMemory?[frames];
        _generateCellDataBuffers = CreateBuffers(_renderer, HostBuffer(ByteSize.Of<CellData>(NumCells), VkBufferUsageFlags.StorageBuffer), "GenerateCellData"u8, GenerateCellDataMemory);
        // CreateBuffers fills a nullable array; each entry is unwrapped into _cellAnchorEgoMemory,
        // and .Value throws if any frame's mapping is null.
        _cellAnchorEgoMemory = new MappedMemory[frames];
        var anchorMemory = new MappedMemory?[frames];
        CellAnchorEgoBuffers = CreateBuffers(_renderer, HostBuffer(ByteSize.Of<float4>(NumCells), VkBufferUsageFlags.StorageBuffer), "CellAnchorEgo"u8, anchorMemory);
        for (int i = 0; i < frames; i++) _cellAnchorEgoMemory[i] = anchorMemory[i]!.Value;

        // One buffer for the whole grid rather than one per frame, kept mapped.
        _generateCellsToUnloadBuffer = _renderer.Allocator.CreateBuffer(HostBuffer(ByteSize.Of<uint>(NumCells), VkBufferUsageFlags.StorageBuffer));
        GenerateCellsToUnloadMemory = _generateCellsToUnloadBuffer.Map();

        CellObjectCountsBuffer = DeviceBuffer("CellObjectCounts", ByteSize.Of<uint>(NumCells));
        OutCcfPositionsBuffer = DeviceBuffer("OutCcfPositions", ByteSize.Of<ObjectData>(instances));
        // Sized at mapTypeId entries per instance, so 1,000 instances on the terrain give 5,000
        // float4s, or 80,000 bytes.
        CcfDirectionsBuffer = DeviceBuffer("CcfDirections", ByteSize.Of<float4>(mapTypeId * instances));
        HeightAndGradientsBuffer = DeviceBuffer("HeightAndGradients", ByteSize.Of<float4>(mapTypeId * instances));
        OutEgoTransformsBuffer = DeviceBuffer("OutEgoTransforms", ByteSize.Of<float4x4>(instances));
        OutInstanceColorsBuffer = DeviceBuffer("OutInstanceColors", ByteSize.Of<uint>(instances));
        LodFadeDataBuffer = DeviceBuffer("LodFadeData", ByteSize.Of<LodFadeData>(instances));
        // One LodSplitsData per clutter object, each with up to MaxLodSplits screen sizes; the
        // bounding sphere buffer holds one float per object.
        LodParamsBuffer = DeviceBuffer("LodParams", ByteSize.Of<LodSplitsData>(_numClutterObjects));
        ObjectBoundingSpheresBuffer = DeviceBuffer("ObjectBoundingSpheres", ByteSize.Of<float>(_numClutterObjects));
        ExclusionsBuffer = DeviceBuffer("Exclusions", ByteSize.Of<uint>(EXCLUSION_UINTS_PER_CELL * NumCells));
        // Device-local with TransferDst, so it is filled by a copy rather than through a mapping.
        EcotypeInfoBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Clutter EcotypeInfo",
            BufferUsage = VkBufferUsageFlags.UniformBuffer | VkBufferUsageFlags.TransferDst,
            BufferSize = ByteSize.Of<EcotypeData>(),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
        });

        _linearRepeatSampler = device.CreateSampler(ref RenderingPresets.Sampler.LinearRepeat.Value);

        var clutterRenderer = _planetRenderer.GroundClutterRenderer;
        var celestialMesh = _planetRenderer.GetMesh(_celestial);
        // Ray queries need both device support and a top-level acceleration structure on the mesh;
        // otherwise the BVH path is used.
        bool useRayQueries = _renderer.RayQueriesSupported && celestialMesh.TopLevelAccelerationStructure.HasValue;
        // Kept on both paths.
        Bvh = celestialMesh.Bvh;

        // MaxSets is frames because exactly one generate set is allocated per frame, and every
        // descriptor count is the per-set count times frames. The third entry is an acceleration
        // structure on the ray-query path and an extra storage buffer on the BVH path.
        _generateDescriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
        {
            MaxSets = frames,
            PoolSizes =
            [
                new VkDescriptorPoolSize { Type = VkDescriptorType.UniformBuffer, DescriptorCount = 2 * frames },
                new VkDescriptorPoolSize { Type = VkDescriptorType.StorageBuffer, DescriptorCount = 12 * frames },
                new VkDescriptorPoolSize { Type = useRayQueries ? VkDescriptorType.AccelerationStructureKHR : VkDescriptorType.StorageBuffer, DescriptorCount = frames },
            ]
        });
        _prepareDescriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
        {
            MaxSets = frames,
            PoolSizes =
            [
                new VkDescriptorPoolSize { Type = VkDescriptorType.UniformBuffer, DescriptorCount = 2 * frames },
                new VkDescriptorPoolSize { Type = VkDescriptorType.StorageBuffer, DescriptorCount = 5 * frames },
            ]
        });

        GenerateDescriptorSets = new VkDescriptorSet[frames];
        PrepareDescriptorSets = new VkDescriptorSet[frames];
        // The ray-query path uses 14 writes and the BVH path 15; both spans are stack-allocated
        // once and reused for every frame.
        Span<VkWriteDescriptorSet> generateWrites = stackalloc VkWriteDescriptorSet[useRayQueries ? 14 : 15];
        Span<VkWriteDescriptorSet> prepareWrites = stackalloc VkWriteDescriptorSet[7];
        for (int i = 0; i < frames; i++)
        {
            // The set layout must match the path whose writes fill it.
            GenerateDescriptorSets[i] = device.AllocateDescriptorSet(_generateDescriptorPool,
                useRayQueries ? clutterRenderer.GenerateRayQueriesDescriptorSetLayout : clutterRenderer.GenerateBvhDescriptorSetLayout);
            if (useRayQueries)
                CreateRayQueriesGenerateWrites(_renderer, _celestial, celestialMesh, i, ref generateWrites);
            else
                CreateBvhGenerateWrites(_renderer, _celestial, celestialMesh, i, ref generateWrites);

            PrepareDescriptorSets[i] = device.AllocateDescriptorSet(_prepareDescriptorPool, clutterRenderer.PrepareDescriptorSetLayout);
            CreatePrepareWrites(_renderer, i, ref prepareWrites);
        }

        // Marks the grid ready only after every buffer and set above exists.
        RenderDataInitialized = true;
    }

    /// <summary>
    /// Host-visible and coherent, for buffers the CPU writes through a mapping without flushing.
    /// </summary>
    private static BufferEx.CreateInfo HostBuffer(ByteSize size, VkBufferUsageFlags usage) => new()
    {
        Name = "Clutter grid host buffer",
        BufferUsage = usage,
        BufferSize = size,
        AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
    };

    /// <summary>
    /// Storage buffers with transfer in both directions, so they can be filled by copies or copied
    /// out; the name gets the "Clutter " prefix.
    /// </summary>
    private BufferEx DeviceBuffer(string name, ByteSize size) => _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
    {
        Name = "Clutter " + name,
        BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.TransferSrc,
        BufferSize = size,
        AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
    });
}
