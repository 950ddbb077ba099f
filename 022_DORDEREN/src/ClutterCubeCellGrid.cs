using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;

using DORDEREN.Rendering;
using DORDEREN.Rendering.Raytracing;

using System.Runtime.CompilerServices;

using static DORDEREN.RenderingExtensions;
using RenderCore.Utilities;

namespace DORDEREN;

/// <summary>
/// This contains the planet-related info needed for creating a cube-sphere grid for                   <para/>
/// terrestrial objects.
/// </summary>
public partial class ClutterCubeCellGrid : CubeCellGrid, IDisposable
{
    #region Internal
    private readonly Core.Renderer _renderer;
    private readonly PlanetRenderer _planetRenderer;
    private readonly Celestial _celestial;
    private readonly int _numClutterObjects;
    private readonly bool _snapToMesh;
    #endregion Internal

    #region Shared CellData

    #region Structs

    public struct CellData
    {
        public int CellBufferOffset;
        public int CellId;
        public int CellPositionX;
        public int CellPositionY;

        public int CellFaceId;
        public int IsRegenerating;

        public float Padding1;
        public float Padding2;

        #region High-precision cell anchor (for BVH queries)

        public float4 CellAnchorDirCcfHi;
        public float4 CellAnchorDirCcfLo;

        public float4 CellAnchorDirUvHi;
        public float4 CellAnchorDirUvLo;

        #endregion High-precision cell anchor (for BVH queries)
    };

    private uint[]? _cellObjectCounts;

    public struct ObjectData
    {
        public float3 MeshPosition;
        public float TerrainHeight;
        public float3 QuatRotation;
        public uint TerrainPrimitiveId;
        public uint ScaleId;
        public uint ObjectId;
        public uint SubCellId;
        private uint _spare;
        public float4 Color;
    };
    #endregion Structs

    #region Helpers

    public int GetBufferId(Cell cell)
            => LoadedCells[cell.FaceId].TryGetValue(cell, out var loadedCell) ? loadedCell.GetBufferId() : -1;

    public override void Init()
    {
        base.Init();
        for (var i = 0; i < NumCells; ++i)
            AvailableBufferBlockIDs.Push(i);
    }

    public readonly Stack<int> AvailableBufferBlockIDs = new();
    #endregion Helpers

    #endregion Shared CellData

    #region ClutterCubeCellGrid
    public bool SnapToMesh => _snapToMesh;
    public GroundClutterRenderer.GeneratePushConstData GeneratePushConstant = new();
    public GroundClutterRenderer.DeGeneratePushConstantData DeGeneratePushConstant = new();
    public GroundClutterRenderer.EvaluatePushConstantData EvaluatePushConstant = new();

    public int MaxInstanceCount => NumCells * THREAD_GROUP_SIZE_GENERATE * THREAD_GROUP_SIZE_DEGENERATE;

    private DescriptorPoolEx? _generateDescriptorPool;
    public VkDescriptorSet[] GenerateDescriptorSets = [];

    private DescriptorPoolEx? _prepareDescriptorPool;
    public VkDescriptorSet[] PrepareDescriptorSets = [];

    private VkSampler _linearRepeatSampler;

    private BufferEx[] _planetMatricesUbos = [];
    private BufferEx[] _generateCellDataBuffers = [];
    private BufferEx _generateCellsToUnloadBuffer;

    public BufferEx CellObjectCountsBuffer;
    public BufferEx OutCcfPositionsBuffer;
    public BufferEx ReadbackCcfPositionsBuffer;
    public BufferEx CcfDirectionsBuffer;
    public BufferEx HeightAndGradientsBuffer;

    public BufferEx OutEgoTransformsBuffer;
    public BufferEx OutInstanceColorsBuffer;
    public BufferEx LodFadeDataBuffer;
    public BufferEx LodParamsBuffer;

    public BufferEx ObjectBoundingSpheresBuffer;

    public BufferEx EcotypeInfoBuffer;
    public BufferEx ExclusionsBuffer;
    public BufferEx[] CellAnchorEgoBuffers = [];
    private MappedMemory[] _cellAnchorEgoMemory = [];
    public BufferEx PrimitiveIdsBuffer;

    private MappedMemory?[] _generateUboMemory = [];
    public MappedMemory?[] GenerateCellDataMemory = [];
    public MappedMemory? GenerateCellsToUnloadMemory = null;

    public BoundingVolumeHierarchy? Bvh;

    private string Name => "Cube Sphere Grid";

    public bool RenderDataInitialized = false;

    /// <inheritdoc />
    public ClutterCubeCellGrid(Core.Renderer renderer, PlanetRenderer planetRenderer,
        Celestial celestial, ClutterEcotypeReference ecotypeReference, int numClutterObjects,
        double sphereRadius, double objectSeparation, double generationRange)
        : base(sphereRadius, objectSeparation, generationRange)
    {
        _renderer = renderer;
        _planetRenderer = planetRenderer;
        _celestial = celestial;
        _numClutterObjects = numClutterObjects;

        _snapToMesh = !ecotypeReference.Collideable;
    }

    /// <summary>
    /// Sets up descriptor set writes for the <see cref="SfsgShaderId.GroundClutterGenerateCellsCS"/> shader.
    /// </summary>
    private unsafe void CreateRayQueriesGenerateWrites(Core.Renderer renderer, Celestial celestial,
        CubeMesh celestialMesh, int frameIndex, ref Span<VkWriteDescriptorSet> generateWrites)
    {
        //
        // Binding 0, UBO for planet matrices for generate shader
        //
        var planetMatricesUboInfo = new VkDescriptorBufferInfo
        {
            Buffer = _planetMatricesUbos[frameIndex].VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<PlanetMatricesUbo>()
        };
        generateWrites[0] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.UniformBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 0,
            BufferInfo = &planetMatricesUboInfo,
        };

        //
        // Binding 1 (SSBO): cell data for generation pass
        //
        var cellsInfo = new VkDescriptorBufferInfo
        {
            Buffer = _generateCellDataBuffers[frameIndex].VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<CellData>(NumCells),
        };
        generateWrites[1] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 1,
            BufferInfo = &cellsInfo,
        };

        //
        // Binding 2: ecotype info for generate shader
        //
        var ecotypeInfo = new VkDescriptorBufferInfo
        {
            Buffer = EcotypeInfoBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<EcotypeData>(),
        };
        generateWrites[2] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.UniformBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 2,
            BufferInfo = &ecotypeInfo,
        };

        //
        // Binding 3, exclusions, SSBO
        //
        var exclusionsInfo = new VkDescriptorBufferInfo
        {
            Buffer = ExclusionsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<uint>(8 * NumCells),
        };
        generateWrites[3] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 3,
            BufferInfo = &exclusionsInfo,
        };

        //
        // Binding 4: final output positions
        //
        var outputPositionsInfo = new VkDescriptorBufferInfo
        {
            Buffer = OutCcfPositionsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<ObjectData>(NumCells * THREAD_GROUP_SIZE_GENERATE * THREAD_GROUP_SIZE_DEGENERATE),
        };
        generateWrites[4] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 4,
            BufferInfo = &outputPositionsInfo,
        };

        //
        // Binding 5, object counts, SSBO
        //
        var countsInfo = new VkDescriptorBufferInfo
        {
            Buffer = CellObjectCountsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<uint>(NumCells),
        };
        generateWrites[5] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 5,
            BufferInfo = &countsInfo,
        };

        //
        // Binding 6: lod fade data
        //
        var lodFadeDataInfo = new VkDescriptorBufferInfo
        {
            Buffer = LodFadeDataBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<LodFadeData>(NumCells * THREAD_GROUP_SIZE_GENERATE * THREAD_GROUP_SIZE_DEGENERATE),
        };
        generateWrites[6] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 6,
            BufferInfo = &lodFadeDataInfo,
        };

        //
        // Binding 7: Celestial mesh vertices
        //
        var celestialMeshVerticesInfo = new VkDescriptorBufferInfo
        {
            Buffer = celestialMesh.Mesh!.GetVertexBuffer(RenderCore.MeshAttribute.Position),
            Offset = 0,
            Range = ByteSize.Of<float4>(celestialMesh.Mesh!.VertexCount),
        };
        generateWrites[7] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 7,
            BufferInfo = &celestialMeshVerticesInfo,
        };

        //
        // Binding 8: Celestial mesh normal
        //
        var celestialMeshNormalsInfo = new VkDescriptorBufferInfo
        {
            Buffer = _planetRenderer.GetRenderableNormalBuffer(frameIndex).VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<float4>(celestialMesh.Mesh!.VertexCount),
        };
        generateWrites[8] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 8,
            BufferInfo = &celestialMeshNormalsInfo,
        };

        //
        // Binding 9: Celestial mesh indices
        //
        var celestialMeshIndicesInfo = new VkDescriptorBufferInfo
        {
            Buffer = celestialMesh.Mesh!.IndexBuffer,
            Offset = 0,
            Range = ByteSize.Of<uint>(celestialMesh.Mesh!.IndexCount),
        };
        generateWrites[9] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 9,
            BufferInfo = &celestialMeshIndicesInfo,
        };

        //
        // Binding 10, cells to unload
        //
        var cellsToUnloadInfo = new VkDescriptorBufferInfo
        {
            Buffer = _generateCellsToUnloadBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<uint>(NumCells),
        };
        generateWrites[10] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 10,
            BufferInfo = &cellsToUnloadInfo,
        };

        //
        // Binding 11: emit direction output.
        //
        var mapTypeId = _snapToMesh ? 3 : 5;
        var roleBufferInfo = new VkDescriptorBufferInfo
        {
            Buffer = CcfDirectionsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<float4>(NumCells * mapTypeId * THREAD_GROUP_SIZE_GENERATE * THREAD_GROUP_SIZE_DEGENERATE),
        };
        generateWrites[11] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 11,
            BufferInfo = &roleBufferInfo,
        };
        var heightGradientsInfo = new VkDescriptorBufferInfo
        {
            Buffer = HeightAndGradientsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<float4>(mapTypeId * NumCells * THREAD_GROUP_SIZE_GENERATE * THREAD_GROUP_SIZE_DEGENERATE),
        };
        generateWrites[12] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 12,
            BufferInfo = &heightGradientsInfo,
        };

        //
        // Binding 13: Celestial mesh TLAS top-level acceleration structure
        //
        if (!celestialMesh.TopLevelAccelerationStructure.HasValue)
        {
            throw new Exception("Celestial mesh missing TLAS for ground clutter generation.");
        }
        var celestialMeshTopLevelAccelerationStructure =
            celestialMesh.TopLevelAccelerationStructure!.Value.Handle;
        var tlasDescriptorInfo = new VkWriteDescriptorSetAccelerationStructureKHR
        {
            AccelerationStructureCount = 1,
            AccelerationStructures = &celestialMeshTopLevelAccelerationStructure
        };
        generateWrites[13] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.AccelerationStructureKHR,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 13,
            Next = &tlasDescriptorInfo
        };

        // Update generate descriptor sets
        renderer.Device.UpdateDescriptorSets(generateWrites);
    }

    /// <summary>
    /// Sets up descriptor set writes for the
    /// <see cref="SfsgShaderId.GroundClutterGenerateCellsBvhCS"/> generate shader (the BVH
    /// traversal path). This mirrors <see cref="CreateRayQueriesGenerateWrites"/> but
    /// replaces the TLAS binding (13) with the mesh's BVH buffers (13, 14).
    /// </summary>
    private unsafe void CreateBvhGenerateWrites(Core.Renderer renderer, Celestial celestial,
        CubeMesh celestialMesh, int frameIndex, ref Span<VkWriteDescriptorSet> generateWrites)
    {
        //
        // Binding 0, UBO for planet matrices for generate shader
        //
        var planetMatricesUboInfo = new VkDescriptorBufferInfo
        {
            Buffer = _planetMatricesUbos[frameIndex].VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<PlanetMatricesUbo>()
        };
        generateWrites[0] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.UniformBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 0,
            BufferInfo = &planetMatricesUboInfo,
        };

        //
        // Binding 1 (SSBO): cell data for generation pass
        //
        var cellsInfo = new VkDescriptorBufferInfo
        {
            Buffer = _generateCellDataBuffers[frameIndex].VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<CellData>(NumCells),
        };
        generateWrites[1] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 1,
            BufferInfo = &cellsInfo,
        };

        //
        // Binding 2: ecotype info for generate shader
        //
        var ecotypeInfo = new VkDescriptorBufferInfo
        {
            Buffer = EcotypeInfoBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<EcotypeData>(),
        };
        generateWrites[2] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.UniformBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 2,
            BufferInfo = &ecotypeInfo,
        };

        //
        // Binding 3, exclusions, SSBO
        //
        var exclusionsInfo = new VkDescriptorBufferInfo
        {
            Buffer = ExclusionsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<uint>(8 * NumCells),
        };
        generateWrites[3] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 3,
            BufferInfo = &exclusionsInfo,
        };

        //
        // Binding 4: final output positions
        //
        var outputPositionsInfo = new VkDescriptorBufferInfo
        {
            Buffer = OutCcfPositionsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<ObjectData>(NumCells * THREAD_GROUP_SIZE_GENERATE * THREAD_GROUP_SIZE_DEGENERATE),
        };
        generateWrites[4] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 4,
            BufferInfo = &outputPositionsInfo,
        };

        //
        // Binding 5, object counts, SSBO
        //
        var countsInfo = new VkDescriptorBufferInfo
        {
            Buffer = CellObjectCountsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<uint>(NumCells),
        };
        generateWrites[5] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 5,
            BufferInfo = &countsInfo,
        };

        //
        // Binding 6: lod fade data
        //
        var lodFadeDataInfo = new VkDescriptorBufferInfo
        {
            Buffer = LodFadeDataBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<LodFadeData>(NumCells * THREAD_GROUP_SIZE_GENERATE * THREAD_GROUP_SIZE_DEGENERATE),
        };
        generateWrites[6] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 6,
            BufferInfo = &lodFadeDataInfo,
        };

        //
        // Binding 7: Celestial mesh vertices (positions) — same as the ray-query path
        //
        var celestialMeshVerticesInfo = new VkDescriptorBufferInfo
        {
            Buffer = celestialMesh.Mesh!.GetVertexBuffer(RenderCore.MeshAttribute.Position),
            Offset = 0,
            Range = ByteSize.Of<float4>(celestialMesh.Mesh.VertexCount),
        };
        generateWrites[7] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 7,
            BufferInfo = &celestialMeshVerticesInfo,
        };

        //
        // Binding 8: Celestial mesh normal — same as the ray-query path
        //
        var celestialMeshNormalsInfo = new VkDescriptorBufferInfo
        {
            Buffer = _planetRenderer.GetRenderableNormalBuffer(frameIndex).VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<float4>(celestialMesh.Mesh.VertexCount),
        };
        generateWrites[8] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 8,
            BufferInfo = &celestialMeshNormalsInfo,
        };

        //
        // Binding 9: Celestial mesh indices — same as the ray-query path
        //
        var celestialMeshIndicesInfo = new VkDescriptorBufferInfo
        {
            Buffer = celestialMesh.Mesh.IndexBuffer,
            Offset = 0,
            Range = ByteSize.Of<uint>(celestialMesh.Mesh.IndexCount),
        };
        generateWrites[9] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 9,
            BufferInfo = &celestialMeshIndicesInfo,
        };

        //
        // Binding 10, cells to unload
        //
        var cellsToUnloadInfo = new VkDescriptorBufferInfo
        {
            Buffer = _generateCellsToUnloadBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<uint>(NumCells),
        };
        generateWrites[10] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 10,
            BufferInfo = &cellsToUnloadInfo,
        };

        //
        // Binding 11: emit direction output.
        //
        var mapTypeId = _snapToMesh ? 3 : 5;
        var roleBufferInfo = new VkDescriptorBufferInfo
        {
            Buffer = CcfDirectionsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<float4>(NumCells * mapTypeId * THREAD_GROUP_SIZE_GENERATE * THREAD_GROUP_SIZE_DEGENERATE),
        };
        generateWrites[11] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 11,
            BufferInfo = &roleBufferInfo,
        };
        var heightGradientsInfo = new VkDescriptorBufferInfo
        {
            Buffer = HeightAndGradientsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<float4>(mapTypeId * NumCells * THREAD_GROUP_SIZE_GENERATE * THREAD_GROUP_SIZE_DEGENERATE),
        };
        generateWrites[12] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 12,
            BufferInfo = &heightGradientsInfo,
        };

        //
        // Binding 13: Celestial mesh BVH triangle-index buffer (uint32[]).
        //
        var celestialMeshBvhTrianglesInfo = new VkDescriptorBufferInfo
        {
            Buffer = celestialMesh.Bvh.TrianglesBuffer!.Value.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<uint>(celestialMesh.Bvh.ReorderedIndices.Length),
        };
        generateWrites[13] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 13,
            BufferInfo = &celestialMeshBvhTrianglesInfo,
        };

        //
        // Binding 14: Celestial mesh BVH node buffer (BvhNode[]).
        //
        var celestialMeshBvhNodesInfo = new VkDescriptorBufferInfo
        {
            Buffer = celestialMesh.Bvh.NodesBuffer!.Value.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<BoundingVolumeHierarchy.BvhNode>(celestialMesh.Bvh.BvhNodes.Count),
        };
        generateWrites[14] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 14,
            BufferInfo = &celestialMeshBvhNodesInfo,
        };

        // Update generate descriptor sets
        renderer.Device.UpdateDescriptorSets(generateWrites);
    }

    /// <summary>
    /// Sets up descriptor set writes for the <see cref="SfsgShaderId.GroundClutterPrepareRenderCS"/> shader.
    /// </summary>
    private unsafe void CreatePrepareWrites(Core.Renderer renderer, int frameIndex, ref Span<VkWriteDescriptorSet> prepareWrites)
    {
        var prepareOutputPositionsInfo = new VkDescriptorBufferInfo
        {
            Buffer = OutCcfPositionsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<ObjectData>(MaxInstanceCount),
        };
        prepareWrites[0] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = PrepareDescriptorSets[frameIndex],
            DstBinding = 0,
            BufferInfo = &prepareOutputPositionsInfo,
        };

        var planetMatricesUboInfo = new VkDescriptorBufferInfo
        {
            Buffer = _planetMatricesUbos[frameIndex].VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<PlanetMatricesUbo>()
        };
        prepareWrites[1] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.UniformBuffer,
            DescriptorCount = 1,
            DstSet = PrepareDescriptorSets[frameIndex],
            DstBinding = 1,
            BufferInfo = &planetMatricesUboInfo,
        };

        var countsInfo = new VkDescriptorBufferInfo
        {
            Buffer = CellObjectCountsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<uint>(NumCells),
        };
        prepareWrites[2] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = PrepareDescriptorSets[frameIndex],
            DstBinding = 2,
            BufferInfo = &countsInfo,
        };

        var outEgoTransformsInfo = new VkDescriptorBufferInfo
        {
            Buffer = OutEgoTransformsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<float4x4>(MaxInstanceCount),
        };
        prepareWrites[3] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = PrepareDescriptorSets[frameIndex],
            DstBinding = 3,
            BufferInfo = &outEgoTransformsInfo,
        };

        var outInstanceColorsInfo = new VkDescriptorBufferInfo
        {
            Buffer = OutInstanceColorsBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<uint>(MaxInstanceCount),
        };
        prepareWrites[4] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = PrepareDescriptorSets[frameIndex],
            DstBinding = 4,
            BufferInfo = &outInstanceColorsInfo,
        };


        var cellAnchorEgoInfo = new VkDescriptorBufferInfo
        {
            Buffer = CellAnchorEgoBuffers[frameIndex]!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<float4>(NumCells),
        };
        prepareWrites[5] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = PrepareDescriptorSets[frameIndex],
            DstBinding = 5,
            BufferInfo = &cellAnchorEgoInfo,
        };

        var ecotypeInfoBufferInfo = new VkDescriptorBufferInfo
        {
            Buffer = EcotypeInfoBuffer!.VkBuffer,
            Offset = 0,
            Range = ByteSize.Of<EcotypeData>(),
        };
        prepareWrites[6] = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.UniformBuffer,
            DescriptorCount = 1,
            DstSet = PrepareDescriptorSets[frameIndex],
            DstBinding = 6,
            BufferInfo = &ecotypeInfoBufferInfo,
        };

        renderer.Device.UpdateDescriptorSets(prepareWrites);
    }

    /// <summary>
    /// Writes the planet matrices for the given frame into the generate UBO.
    /// </summary>
    public void UpdateMatrices(in double4x4 localMeshRotationCcf,
        in float4x4 localInverseMeshRotationCcf, in float4x4 ccfToEgoRotation,
        in float4x4 ccfToEgoMatrix, in float4x4 cce2CcfMatrix,
        int frameIndex)
    {
        ref var planetMatrices = ref _generateUboMemory[frameIndex]!.Value.As<PlanetMatricesUbo>();

        // Write to UBO
        planetMatrices.MeshRotationCcf = float4x4.Pack(localMeshRotationCcf);
        planetMatrices.InverseMeshRotationCcf = localInverseMeshRotationCcf;
        planetMatrices.CcfToEgoRotation = ccfToEgoRotation;
        planetMatrices.CcfToEgoMatrix = ccfToEgoMatrix;
        planetMatrices.Cce2CcfMatrix = cce2CcfMatrix;

        // High/low split of the mesh anchor direction in CCF, so hi + lo approximates the fp64 value.
        var meshAnchorDirCcf = double3.Normalize(PlanetRenderer.RotateAsShader(in localMeshRotationCcf, PlanetRenderer.MESH_TO_CCF));
        var hi = (float3)meshAnchorDirCcf;
        planetMatrices.MeshAnchorDirCcfHi = new float4(hi, 0.0f);
        planetMatrices.MeshAnchorDirCcfLo = new float4((float3)(meshAnchorDirCcf - (double3)hi), 0.0f);
    }

    /// <summary>
    /// Updates the per-cell anchor positions relative to the ego origin for the given frame.
    /// </summary>
    public void UpdateCellAnchors(double surfaceRadius, doubleQuat ccf2Cce, double3 positionEgo, int frameIndex)
    {
        var anchorSpan = _cellAnchorEgoMemory[frameIndex].AsSpan<float4>();
        for (var face = 0; face < 6; face++)
        {
            foreach (var cell in LoadedCells[face])
            {
                var bufferId = cell.GetBufferId();
                if (bufferId < 0) continue;
                var dirCce = GetCellAnchorDirection(cell) * surfaceRadius;
                var posCcf = ((dirCce.Transform(ccf2Cce)) + positionEgo);
                var posCcfF = (float3)posCcf;
                anchorSpan[bufferId] = new float4(posCcfF.X, posCcfF.Y, posCcfF.Z, 0);
            }
        }
    }

    public BufferEx[] CreateBuffers(Core.Renderer renderer,
        BufferEx.CreateInfo createInfo, ReadOnlySpan<byte> name, MappedMemory?[]? mappedMemories)
    {
        var buffers = new BufferEx[renderer.MaxFramesInFlight];
        for (var i = 0; i < renderer.MaxFramesInFlight; i++)
        {
            buffers[i] = renderer.Allocator.CreateBuffer(createInfo);
#if DEBUG
            buffers[i].SetName(name);
#endif
            if (mappedMemories != null!)
            {
                mappedMemories[i] = buffers[i]!.Map();
            }
        }
        return buffers;
    }

    /// <summary>
    /// Get approximate VRAM usage in bytes for all GPU resources owned by this cell grid.
    /// </summary>
    public ByteSize GetVramUsageBytes()
    {
        ByteSize total = ByteSize.Zero;
        foreach (var buffer in _planetMatricesUbos)
            if (buffer.IsNotNull()) total += buffer.BufferSize;
        foreach (var buffer in _generateCellDataBuffers)
            if (buffer.IsNotNull()) total += buffer.BufferSize;
        if (_generateCellsToUnloadBuffer.IsNotNull()) total += _generateCellsToUnloadBuffer.BufferSize;
        if (CellObjectCountsBuffer.IsNotNull()) total += CellObjectCountsBuffer.BufferSize;
        if (OutCcfPositionsBuffer.IsNotNull()) total += OutCcfPositionsBuffer.BufferSize;
        if (CcfDirectionsBuffer.IsNotNull()) total += CcfDirectionsBuffer.BufferSize;
        if (HeightAndGradientsBuffer.IsNotNull()) total += HeightAndGradientsBuffer.BufferSize;
        if (OutEgoTransformsBuffer.IsNotNull()) total += OutEgoTransformsBuffer.BufferSize;
        if (OutInstanceColorsBuffer.IsNotNull()) total += OutInstanceColorsBuffer.BufferSize;
        if (LodParamsBuffer.IsNotNull()) total += LodParamsBuffer.BufferSize;
        if (ObjectBoundingSpheresBuffer.IsNotNull()) total += ObjectBoundingSpheresBuffer.BufferSize;
        if (EcotypeInfoBuffer.IsNotNull()) total += EcotypeInfoBuffer.BufferSize;
        if (LodFadeDataBuffer.IsNotNull()) total += LodFadeDataBuffer.BufferSize;
        if (ExclusionsBuffer.IsNotNull()) total += ExclusionsBuffer.BufferSize;
        return total;
    }

    public void DestroyFrameResources()
    {
        if (!RenderDataInitialized) return;

        foreach (var generateUboMemory in _generateUboMemory) generateUboMemory!.Value.Unmap();
        foreach (var generateCellsMemory in GenerateCellDataMemory) generateCellsMemory!.Value.Unmap();
        GenerateCellsToUnloadMemory!.Value.Unmap();
        OutCcfPositionsBuffer!.Dispose();
        CcfDirectionsBuffer!.Dispose();
        HeightAndGradientsBuffer!.Dispose();
        OutEgoTransformsBuffer!.Dispose();
        OutInstanceColorsBuffer!.Dispose();
        CellObjectCountsBuffer!.Dispose();
        _planetMatricesUbos.Dispose();
        LodParamsBuffer!.Dispose();
        ObjectBoundingSpheresBuffer!.Dispose();
        EcotypeInfoBuffer!.Dispose();
        LodFadeDataBuffer!.Dispose();
        ExclusionsBuffer!.Dispose();
        _generateCellDataBuffers.Dispose();
        _generateCellsToUnloadBuffer!.Dispose();
        CellAnchorEgoBuffers.Dispose();

        var device = _renderer.Device;
        _generateDescriptorPool!.Dispose();
        _prepareDescriptorPool!.Dispose();

        device.DestroySampler(_linearRepeatSampler);
        RenderDataInitialized = false;
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        DestroyFrameResources();
    }

    #endregion SGCG
}
