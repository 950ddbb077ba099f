using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using RenderCore;

namespace DORDEREN;

/// <summary>
/// Ground clutter of the camera's nearby celestial: one ClutterEcotypeRenderData per ecotype of the
/// body, built when the body comes near. Each frame the cells around the camera are generated on
/// the GPU (placement traced against the planet mesh), prepared into camera-relative transforms,
/// culled per view (camera, sun shadow cascades) into indirect draws, and drawn in the depth
/// pre-pass, the colour pass and the shadow cascades. Owns the shared material table, the
/// exclusions the player makes, and the layouts of the generate, prepare and cull passes.
/// </summary>
public class GroundClutterRenderer : IDisposable
{
    public const int MAX_MATERIALS = 1024;
    private const int MAX_CASCADES = 8;
    private const int CULL_THREAD_GROUP_SIZE = 64;

    /// <summary>
    /// A contiguous run of one object LOD's primitives in the ecotype's mesh atlas.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ObjectPrimitiveData
    {
        public uint FirstPrimitive;
        public uint PrimitiveCount;
    }

    /// <summary>
    /// One bit per sub-cell (16 × 16 = 256) of a cell; a set bit removes that instance.
    /// </summary>
    [InlineArray(ClutterCubeCellGrid.EXCLUSION_UINTS_PER_CELL)]
    public struct ExclusionData
    {
        private uint _word;

        public static ExclusionData AllIncluded => default;
    }

    /// <summary>
    /// A material's bindless texture ids; 0 is no texture. 32 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct GroundClutterGpuMaterial
    {
        public uint DiffuseId;
        public uint NormalId;
        public uint PbrId;
        public uint OpacityId;
        public uint ThicknessId;
        private uint _pad0, _pad1, _pad2;
    }

    /// <summary>
    /// What the cull pass tests instances against for one view and frame: the view's frustum (or
    /// every cascade's view-projection for the sun shadow view), the camera position and the pixel
    /// scale the LOD screen sizes are measured with.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ClutterCullingData
    {
        [InlineArray(MAX_CASCADES)]
        public struct CascadeMatrices
        {
            private float4x4 _value;
        }

        public float4x4 ViewProjection;
        public CascadeMatrices CascadeViewProjections;
        /// <summary>
        /// Camera position relative to itself is zero; w is the projection scale in pixels.
        /// </summary>
        public float4 CameraPositionEgoAndPixelScale;
        public int CascadeCount;
        public float DeltaTime;
        private float _pad0, _pad1;
    }

    /// <summary>
    /// Pushed to the generate pass: how many cells it generates this frame.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct GeneratePushConstData
    {
        public uint CellCount;
        public uint FrameIndex;
        private uint _pad0, _pad1;
    }

    /// <summary>
    /// Pushed to the pass that clears unloaded cells: how many are listed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct DeGeneratePushConstantData
    {
        public uint CellCount;
        private uint _pad0, _pad1, _pad2;
    }

    /// <summary>
    /// Pushed to the prepare and cull passes: the instance slots to evaluate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct EvaluatePushConstantData
    {
        public uint InstanceCount;
        public uint CascadeCount;
        private uint _pad0, _pad1;
    }

    /// <summary>
    /// Pushed to the colour and depth draws.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ClutterInstancingPushConstData
    {
        public uint ViewType;
        public uint TerrainBlending;
        private uint _pad0, _pad1;
    }

    /// <summary>
    /// Pushed to the shadow draws: the cascade drawn.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ClutterCSMPushConstData
    {
        public uint Cascade;
        private uint _pad0, _pad1, _pad2;
    }

    /// <summary>
    /// Collision data of each celestial's collideable ecotypes, by celestial hash.
    /// </summary>
    public readonly Dictionary<KeyHash, ClutterEcotypePhysicalData[]> PlanetPhysicalData = [];

    public DescriptorSetLayoutEx CullDescriptorSetLayout { get; private set; }
    public DescriptorSetLayoutEx GenerateBvhDescriptorSetLayout { get; private set; }
    public DescriptorSetLayoutEx GenerateRayQueriesDescriptorSetLayout { get; private set; }
    public DescriptorSetLayoutEx PrepareDescriptorSetLayout { get; private set; }
    public BufferEx MaterialBuffer { get; private set; }

    private readonly Core.Renderer _renderer;
    private readonly PlanetRenderer _planetRenderer;
    private IRenderPassInfo _renderPassInfo;

    private readonly Dictionary<GroundClutterMaterialReference, uint> _materialIndices = [];
    private MappedMemory _materialMemory;

    private BufferEx[,] _cullingDataBuffers;
    private MappedMemory[,] _cullingDataMemory;

    private VkPipelineLayout _generateBvhLayout, _generateRayQueriesLayout, _prepareLayout, _cullLayout;
    private VkPipeline _generateBvhPipeline, _generateRayQueriesPipeline, _preparePipeline, _cullPipeline;

    private Celestial _celestial;
    private ClutterEcotypeRenderData[] _ecotypes = [];
    private readonly List<CubeCellGrid.Cell> _newCells = [];

    public GroundClutterRenderer(Core.Renderer renderer, PlanetRenderer planetRenderer, IRenderPassInfo renderPassInfo)
    {
        _renderer = renderer;
        _planetRenderer = planetRenderer;
        _renderPassInfo = renderPassInfo;
    }

    /// <summary>
    /// Creates the material table, the per-view culling buffers and the compute passes.
    /// </summary>
    public void BuildFrameResources()
    {
        var device = _renderer.Device;
        int frames = _renderer.MaxFramesInFlight;

        MaterialBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "GroundClutterMaterials",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<GroundClutterGpuMaterial>(MAX_MATERIALS),
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
        });
        _materialMemory = MaterialBuffer.Map();
        // Indices handed out before a rebuild keep their slots.
        foreach (var (material, index) in _materialIndices)
            _materialMemory.AsSpan<GroundClutterGpuMaterial>()[(int)index] = material.ToGpuMaterial();

        int views = (int)ClutterViewType.Num;
        _cullingDataBuffers = new BufferEx[views, frames];
        _cullingDataMemory = new MappedMemory[views, frames];
        for (int view = 0; view < views; view++)
        {
            for (int frame = 0; frame < frames; frame++)
            {
                _cullingDataBuffers[view, frame] = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
                {
                    Name = $"GroundClutterCullingData[{(ClutterViewType)view}][{frame}]",
                    BufferUsage = VkBufferUsageFlags.UniformBuffer,
                    BufferSize = ByteSize.Of<ClutterCullingData>(),
                    AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
                });
                _cullingDataMemory[view, frame] = _cullingDataBuffers[view, frame].Map();
            }
        }

        // Layouts follow the bindings the grid and the view resources write.
        CullDescriptorSetLayout = CreateLayout(device, 11, binding => binding is 1 or 2 ? VkDescriptorType.UniformBuffer : VkDescriptorType.StorageBuffer);
        GenerateBvhDescriptorSetLayout = CreateLayout(device, 15, binding => binding is 0 or 2 ? VkDescriptorType.UniformBuffer : VkDescriptorType.StorageBuffer);
        GenerateRayQueriesDescriptorSetLayout = CreateLayout(device, 14, binding => binding switch
        {
            0 or 2 => VkDescriptorType.UniformBuffer,
            13 => VkDescriptorType.AccelerationStructureKHR,
            _ => VkDescriptorType.StorageBuffer,
        });
        PrepareDescriptorSetLayout = CreateLayout(device, 7, binding => binding is 1 or 6 ? VkDescriptorType.UniformBuffer : VkDescriptorType.StorageBuffer);

        _generateBvhLayout = CreatePipelineLayout(device, GenerateBvhDescriptorSetLayout, ByteSize.Of<GeneratePushConstData>());
        _prepareLayout = CreatePipelineLayout(device, PrepareDescriptorSetLayout, ByteSize.Of<EvaluatePushConstantData>());
        _cullLayout = CreatePipelineLayout(device, CullDescriptorSetLayout, ByteSize.Of<EvaluatePushConstantData>());
        _generateBvhPipeline = CreateComputePipeline(device, _generateBvhLayout, "GroundClutterGenerateCellsBvhCS");
        _preparePipeline = CreateComputePipeline(device, _prepareLayout, "GroundClutterPrepareRenderCS");
        _cullPipeline = CreateComputePipeline(device, _cullLayout, "GroundClutterCullCS");
        if (_renderer.RayQueriesSupported)
        {
            _generateRayQueriesLayout = CreatePipelineLayout(device, GenerateRayQueriesDescriptorSetLayout, ByteSize.Of<GeneratePushConstData>());
            _generateRayQueriesPipeline = CreateComputePipeline(device, _generateRayQueriesLayout, "GroundClutterGenerateCellsCS");
        }
    }

    /// <summary>
    /// Rebuilds the compute passes and every ecotype's pipelines, for a new device state or
    /// settings.
    /// </summary>
    public void RebuildFrameResources(DeviceEx device)
    {
        DestroyPipelines(device);
        _generateBvhPipeline = CreateComputePipeline(device, _generateBvhLayout, "GroundClutterGenerateCellsBvhCS");
        _preparePipeline = CreateComputePipeline(device, _prepareLayout, "GroundClutterPrepareRenderCS");
        _cullPipeline = CreateComputePipeline(device, _cullLayout, "GroundClutterCullCS");
        if (_renderer.RayQueriesSupported)
            _generateRayQueriesPipeline = CreateComputePipeline(device, _generateRayQueriesLayout, "GroundClutterGenerateCellsCS");
        foreach (var ecotype in _ecotypes)
            ecotype.RebuildFrameResources(device);
    }

    /// <summary>
    /// The index of the material in the shared table, added on first use.
    /// </summary>
    public uint GetMaterialIndex(GroundClutterMaterialReference material)
    {
        if (_materialIndices.TryGetValue(material, out uint index)) return index;
        if (_materialIndices.Count >= MAX_MATERIALS)
            throw new InvalidOperationException($"Ground clutter uses more than {MAX_MATERIALS} materials.");

        index = (uint)_materialIndices.Count;
        _materialIndices.Add(material, index);
        _materialMemory.AsSpan<GroundClutterGpuMaterial>()[(int)index] = material.ToGpuMaterial();
        return index;
    }

    public BufferEx GetCullingDataBuffer(ClutterViewType viewType, int frameIndex) => _cullingDataBuffers[(int)viewType, frameIndex];

    /// <summary>
    /// Removes one instance for good: its bit is set in the exclusions of its ecotype (indexed as
    /// in PlanetPhysicalData), and the cell is uploaded again to the collision data and to the
    /// render data placing from the same exclusions.
    /// </summary>
    public void ExcludeInstance(KeyHash celestialHash, int ecotypeIndex, CubeCellGrid.Cell cell, uint subCellId)
    {
        if (!PlanetPhysicalData.TryGetValue(celestialHash, out var physical) || ecotypeIndex >= physical.Length) return;

        var data = physical[ecotypeIndex];
        if (!data.PlacementData.Exclude(cell, subCellId)) return;
        data.QueueExclusionUpload(cell);
        foreach (var ecotype in _ecotypes)
        {
            if (ecotype.PlacementData == data.PlacementData) ecotype.QueueExclusionUpload(cell);
        }
    }

    public static void UploadExclusionData(CommandBuffer commandBuffer, BufferEx exclusionsBuffer, int bufferId, ExclusionData exclusionData)
    {
        Span<uint> words = exclusionData;
        commandBuffer.UpdateBuffer(exclusionsBuffer.VkBuffer, ByteSize.Of<uint>(bufferId * ClutterCubeCellGrid.EXCLUSION_UINTS_PER_CELL), MemoryMarshal.AsBytes(words));
    }

    /// <summary>
    /// Makes exclusion uploads visible to the compute passes that read them.
    /// </summary>
    public static void ExclusionUploadBarrier(CommandBuffer commandBuffer, BufferEx exclusionsBuffer)
    {
        var barrier = Utils.CreateBarrier(exclusionsBuffer.VkBuffer, VkAccessFlags.TransferWrite, VkAccessFlags.ShaderRead);
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.ComputeShader, bufferMemoryBarriers: [barrier]);
    }

    /// <summary>
    /// Follows the camera's nearby celestial: builds its ecotypes when it changes, moves each
    /// ecotype's cell grid under the camera, writes the frame's matrices and cell anchors, and
    /// generates the cells that came into range.
    /// </summary>
    public void OnFrame(Viewport viewport, int frameIndex, CommandBuffer commandBuffer, double4x4 localMeshRotationCcf, float4x4 localInverseMeshRotationCcf, bool billboardSnap)
    {
        var camera = viewport.GetCamera();
        var celestial = camera.NearbyCelestial;
        // Nothing is generated before BuildFrameResources has made the passes.
        if (!GameSettings.GenerateGroundClutter() || celestial is null || _cullPipeline.IsNull()) return;
        if (celestial != _celestial) SetCelestial(celestial, commandBuffer);
        if (_ecotypes.Length == 0) return;

        var ccf2Cce = celestial.GetCcf2Cce();
        var cce2Ccf = celestial.GetCce2Ccf();
        double3 celestialPositionEgo = camera.EclToEgo(celestial.GetPositionEcl());
        double3 cameraDirectionCcf = Double3Ex.NormalizeOrZero(Double3Ex.Transform(-celestialPositionEgo, cce2Ccf));
        double4x4 ccfToEgoRotation = double4x4.CreateFromQuaternion(ccf2Cce);
        double4x4 ccfToEgo = ccfToEgoRotation * double4x4.CreateTranslation(celestialPositionEgo);
        double4x4 cce2CcfMatrix = double4x4.CreateFromQuaternion(cce2Ccf);

        foreach (var ecotype in _ecotypes)
        {
            var grid = ecotype.CubeCellGrid;
            grid.EvaluateCells(cameraDirectionCcf, billboardSnap);
            WriteCellChanges(grid, frameIndex, out int unloadCount);
            grid.UpdateMatrices(in localMeshRotationCcf, in localInverseMeshRotationCcf,
                float4x4.Pack(ref ccfToEgoRotation), float4x4.Pack(ref ccfToEgo), float4x4.Pack(ref cce2CcfMatrix), frameIndex);
            grid.UpdateCellAnchors(celestial.MeanRadius, ccf2Cce, celestialPositionEgo, frameIndex);
            ecotype.UploadPendingExclusions(commandBuffer);

            if (_newCells.Count == 0 && unloadCount == 0) continue;
            bool rayQueries = _generateRayQueriesPipeline.IsNotNull() && grid.Bvh is null;
            var layout = rayQueries ? _generateRayQueriesLayout : _generateBvhLayout;
            commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, rayQueries ? _generateRayQueriesPipeline : _generateBvhPipeline);
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Compute, layout, 0, [grid.GenerateDescriptorSets[frameIndex]], []);
            grid.GeneratePushConstant = new GeneratePushConstData { CellCount = (uint)_newCells.Count, FrameIndex = (uint)frameIndex };
            commandBuffer.PushConstants(layout, VkShaderStageFlags.Compute, ByteSize.Zero, grid.GeneratePushConstant);
            // One 16 × 16 group per new cell; a frame with only unloads still runs one group to
            // clear their counts.
            commandBuffer.Dispatch(Math.Max(_newCells.Count, 1), 1, 1);
            ComputeBarrier(commandBuffer);
        }
    }

    /// <summary>
    /// Turns every generated instance into a camera-relative transform and colour for this frame.
    /// </summary>
    public void PrepareGroundClutter(Viewport viewport, CommandBuffer commandBuffer, int frameIndex)
    {
        if (_preparePipeline.IsNull()) return;
        foreach (var ecotype in _ecotypes)
        {
            var grid = ecotype.CubeCellGrid;
            commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _preparePipeline);
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Compute, _prepareLayout, 0, [grid.PrepareDescriptorSets[frameIndex]], []);
            commandBuffer.PushConstants(_prepareLayout, VkShaderStageFlags.Compute, ByteSize.Zero,
                new EvaluatePushConstantData { InstanceCount = (uint)grid.MaxInstanceCount });
            commandBuffer.Dispatch(Utils.GetComputeThreadGroups1D(grid.MaxInstanceCount, CULL_THREAD_GROUP_SIZE), 1, 1);
        }
        ComputeBarrier(commandBuffer);
    }

    /// <summary>
    /// Culls every instance against the view, then counts, orders and turns the survivors into the
    /// view's indirect draws (per cascade for the sun shadow view).
    /// </summary>
    public void CullGroundClutter(Viewport viewport, ClutterViewType viewType, CommandBuffer commandBuffer, int frameIndex)
    {
        if (_ecotypes.Length == 0) return;
        int cascadeCount = viewType == ClutterViewType.SunShadow ? Program.GetCSMSystem().CascadeCount : 1;
        WriteCullingData(viewport, viewType, frameIndex, cascadeCount);

        foreach (var ecotype in _ecotypes)
        {
            var view = ecotype.ViewResources[(int)viewType];
            int instances = ecotype.CubeCellGrid.MaxInstanceCount;
            commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _cullPipeline);
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Compute, _cullLayout, 0, [view.CullDescriptorSets[frameIndex]], []);
            commandBuffer.PushConstants(_cullLayout, VkShaderStageFlags.Compute, ByteSize.Zero,
                new EvaluatePushConstantData { InstanceCount = (uint)instances, CascadeCount = (uint)cascadeCount });
            commandBuffer.Dispatch(Utils.GetComputeThreadGroups1D(instances, CULL_THREAD_GROUP_SIZE), 1, 1);
            ComputeBarrier(commandBuffer);

            for (int cascade = 0; cascade < cascadeCount; cascade++)
            {
                view.BindPrefixSumPipeline(commandBuffer);
                view.PushPrefixSumConstant(commandBuffer, cascade);
                commandBuffer.Dispatch(1, 1, 1);
                ComputeBarrier(commandBuffer);

                view.BindReorderPipeline(commandBuffer);
                view.PushReorderConstant(commandBuffer, cascade);
                commandBuffer.Dispatch(Utils.GetComputeThreadGroups1D(instances, CULL_THREAD_GROUP_SIZE), 1, 1);
                ComputeBarrier(commandBuffer);

                view.BindIndirectDrawCommandsPipeline(commandBuffer);
                view.PushIndirectDrawConstant(commandBuffer, cascade);
                commandBuffer.Dispatch(Utils.GetComputeThreadGroups1D(ecotype.NumClutterPrimitives, CULL_THREAD_GROUP_SIZE), 1, 1);
            }
        }

        var indirectBarrier = new VkMemoryBarrier { SrcAccessMask = VkAccessFlags.ShaderWrite, DstAccessMask = VkAccessFlags.IndirectCommandRead | VkAccessFlags.VertexAttributeRead };
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.ComputeShader, VkPipelineStageFlags.DrawIndirect | VkPipelineStageFlags.VertexInput, memoryBarriers: [indirectBarrier]);
    }

    /// <summary>
    /// Draws the camera view's clutter into the depth pre-pass.
    /// </summary>
    public void RenderGroundClutterDepth(Viewport viewport, CommandBuffer commandBuffer, int frameIndex)
    {
        foreach (var ecotype in _ecotypes)
        {
            var view = ecotype.ViewResources[(int)ClutterViewType.Camera];
            ecotype.BindDepthPrepassDescriptorSets(viewport, commandBuffer, frameIndex, view);
            foreach (var draw in ecotype.GroundClutterDraws)
            {
                ecotype.BindDepthPrepassPipeline(viewport, commandBuffer, frameIndex, draw.PipelineId);
                ecotype.PushDepthConstants(commandBuffer, InstancingConstants(ClutterViewType.Camera));
                DrawIndirect(commandBuffer, view, draw, 0, ecotype.NumClutterPrimitives);
            }
        }
    }

    /// <summary>
    /// Draws the shadow-casting clutter into one sun shadow cascade.
    /// </summary>
    public void RenderShadows(Viewport viewport, CommandBuffer commandBuffer, int frameIndex, int cascade)
    {
        if (!GameSettings.GetGroundClutterShadowCasting()) return;
        foreach (var ecotype in _ecotypes)
        {
            var view = ecotype.ViewResources[(int)ClutterViewType.SunShadow];
            ecotype.BindCsmDescriptorSets(viewport, commandBuffer, frameIndex, view);
            foreach (var draw in ecotype.ShadowDraws)
            {
                ecotype.BindCsmDepthPipeline(viewport, commandBuffer, frameIndex, draw.PipelineId);
                ecotype.PushCsmConstants(commandBuffer, new ClutterCSMPushConstData { Cascade = (uint)cascade });
                DrawIndirect(commandBuffer, view, draw, cascade, ecotype.NumClutterPrimitives);
            }
        }
    }

    public void Dispose()
    {
        _renderer.Device.WaitIdle();
        ReleaseEcotypes();
        var device = _renderer.Device;
        DestroyPipelines(device);
        device.DestroyPipelineLayout(_generateBvhLayout);
        device.DestroyPipelineLayout(_prepareLayout);
        device.DestroyPipelineLayout(_cullLayout);
        if (_generateRayQueriesLayout.IsNotNull()) device.DestroyPipelineLayout(_generateRayQueriesLayout);
        CullDescriptorSetLayout.Dispose();
        GenerateBvhDescriptorSetLayout.Dispose();
        GenerateRayQueriesDescriptorSetLayout.Dispose();
        PrepareDescriptorSetLayout.Dispose();
        foreach (var memory in _cullingDataMemory) memory.Unmap();
        foreach (var buffer in _cullingDataBuffers) buffer.Dispose();
        _materialMemory.Unmap();
        MaterialBuffer.Dispose();
    }

    /// <summary>
    /// Drops the previous body's ecotypes and builds the new one's, uploading their static data
    /// through a staging pool that is waited on.
    /// </summary>
    private void SetCelestial(Celestial celestial, CommandBuffer commandBuffer)
    {
        ReleaseEcotypes();
        _celestial = celestial;
        var ecotypeReferences = celestial.BodyTemplate.GroundClutterReference?.Ecotypes;
        if (ecotypeReferences is null || ecotypeReferences.Count == 0) return;

        _ecotypes = new ClutterEcotypeRenderData[ecotypeReferences.Count];
        using StagingPool stagingPool = _renderer.Allocator.CreateStagingPool(_renderer.GraphicsAndCompute, 1);
        var uploadCommands = stagingPool.NextCommandBuffer();
        uploadCommands.Begin();
        for (int i = 0; i < ecotypeReferences.Count; i++)
        {
            var placement = new GroundClutterPlacementData(celestial, ecotypeReferences[i]);
            _ecotypes[i] = new ClutterEcotypeRenderData(_renderer, _planetRenderer, _renderPassInfo, celestial, ecotypeReferences[i], placement);
            _ecotypes[i].BuildRenderResources(stagingPool, uploadCommands);
        }
        uploadCommands.End();
        stagingPool.Submit().Wait();
    }

    private void ReleaseEcotypes()
    {
        if (_ecotypes.Length > 0) _renderer.Device.WaitIdle();
        foreach (var ecotype in _ecotypes) ecotype.Dispose();
        _ecotypes = [];
        _celestial = null;
    }

    /// <summary>
    /// Frees the ids of the cells the grid unloaded and lists them for the generate pass, then
    /// gives the cells it loaded ids and cell data. Leaves the loaded cells in _newCells.
    /// </summary>
    private void WriteCellChanges(ClutterCubeCellGrid grid, int frameIndex, out int unloadCount)
    {
        var unload = grid.GenerateCellsToUnloadMemory!.Value.AsSpan<uint>();
        unloadCount = 0;
        _newCells.Clear();
        for (int face = 0; face < CubeCellGrid.CUBE_FACE_COUNT; face++)
        {
            foreach (var cell in grid.CellsToUnload[face])
            {
                if (!grid.LoadedCells[cell.FaceId].TryGetValue(cell, out var loaded)) continue;
                grid.LoadedCells[cell.FaceId].Remove(loaded);
                grid.AvailableBufferBlockIDs.Push(loaded.GetBufferId());
                unload[unloadCount++] = (uint)loaded.GetBufferId();
            }
        }

        var cellData = grid.GenerateCellDataMemory[frameIndex]!.Value.AsSpan<ClutterCubeCellGrid.CellData>();
        for (int face = 0; face < CubeCellGrid.CUBE_FACE_COUNT; face++)
        {
            foreach (var cell in grid.CellsToLoad[face])
            {
                if (grid.LoadedCells[cell.FaceId].Contains(cell) || !grid.AvailableBufferBlockIDs.TryPop(out int bufferId)) continue;
                var loaded = cell;
                loaded.SetBufferId(bufferId);
                grid.LoadedCells[cell.FaceId].Add(loaded);

                double3 anchor = grid.GetCellAnchorDirection(cell);
                double2 anchorUv = grid.CellIndexToFaceUv(new int2(cell.X, cell.Y));
                cellData[_newCells.Count] = new ClutterCubeCellGrid.CellData
                {
                    CellBufferOffset = bufferId * grid.NumObjectsPerCell,
                    CellId = bufferId,
                    CellPositionX = cell.X,
                    CellPositionY = cell.Y,
                    CellFaceId = cell.FaceId,
                    // Hi carries the float part and Lo what rounding lost.
                    CellAnchorDirCcfHi = new float4((float3)anchor, 0f),
                    CellAnchorDirCcfLo = new float4((float3)(anchor - (double3)(float3)anchor), 0f),
                    CellAnchorDirUvHi = new float4((float)anchorUv.X, (float)anchorUv.Y, 0f, 0f),
                    CellAnchorDirUvLo = new float4((float)(anchorUv.X - (float)anchorUv.X), (float)(anchorUv.Y - (float)anchorUv.Y), 0f, 0f),
                };
                _newCells.Add(loaded);
            }
        }
    }

    private void WriteCullingData(Viewport viewport, ClutterViewType viewType, int frameIndex, int cascadeCount)
    {
        var camera = viewport.GetCamera();
        ref var data = ref _cullingDataMemory[(int)viewType, frameIndex].As<ClutterCullingData>();
        data.ViewProjection = camera.MVP.viewProjection;
        // Pixels per unit of size at unit distance: half the viewport height over tan(fov / 2).
        float pixelScale = (float)(viewport.Height * 0.5 / Math.Max(Math.Tan(camera.GetFieldOfView() * 0.5), 1e-6));
        data.CameraPositionEgoAndPixelScale = new float4(0f, 0f, 0f, pixelScale);
        data.CascadeCount = cascadeCount;
        data.DeltaTime = (float)Program.GetPlayerDeltaTime();
        if (viewType == ClutterViewType.SunShadow)
        {
            var cascades = Program.GetCSMSystem().CascadeData;
            for (int cascade = 0; cascade < Math.Min(cascadeCount, MAX_CASCADES); cascade++)
                data.CascadeViewProjections[cascade] = cascades[cascade].ViewProj;
        }
    }

    private ClutterInstancingPushConstData InstancingConstants(ClutterViewType viewType) => new()
    {
        ViewType = (uint)viewType,
        TerrainBlending = GameSettings.GetGroundClutterTerrainBlending() ? 1u : 0u,
    };

    /// <summary>
    /// A view holds one block of draw commands per cascade, each NumClutterPrimitives long.
    /// </summary>
    private static void DrawIndirect(CommandBuffer commandBuffer, ClutterViewResources view, ClutterEcotypeRenderData.ClutterDrawCommand draw, int cascade, int commandsPerCascade)
    {
        var stride = ByteSize.Of<VkDrawIndexedIndirectCommand>();
        commandBuffer.DrawIndexedIndirect(view.IndirectDrawBuffer.VkBuffer, stride * (cascade * commandsPerCascade + draw.DrawStart), draw.DrawCount, (ByteSize32)stride);
    }

    private static void ComputeBarrier(CommandBuffer commandBuffer)
    {
        var barrier = new VkMemoryBarrier { SrcAccessMask = VkAccessFlags.ShaderWrite, DstAccessMask = VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite };
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.ComputeShader, VkPipelineStageFlags.ComputeShader, memoryBarriers: [barrier]);
    }

    private static DescriptorSetLayoutEx CreateLayout(DeviceEx device, int bindingCount, Func<int, VkDescriptorType> typeOf)
    {
        Span<VkDescriptorSetLayoutBinding> bindings = stackalloc VkDescriptorSetLayoutBinding[bindingCount];
        for (int binding = 0; binding < bindingCount; binding++)
        {
            bindings[binding] = new VkDescriptorSetLayoutBinding
            {
                Binding = binding,
                DescriptorType = typeOf(binding),
                DescriptorCount = 1,
                StageFlags = VkShaderStageFlags.Compute,
            };
        }
        return device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = bindings });
    }

    private static VkPipelineLayout CreatePipelineLayout(DeviceEx device, DescriptorSetLayoutEx setLayout, ByteSize pushSize) =>
        device.CreatePipelineLayout([setLayout], [new VkPushConstantRange { StageFlags = VkShaderStageFlags.Compute, Offset = 0, Size = (ByteSize32)pushSize }]);

    private static unsafe VkPipeline CreateComputePipeline(DeviceEx device, VkPipelineLayout layout, string shaderName)
    {
        var shader = ModLibrary.Get<ShaderReference>(shaderName);
        VkComputePipelineCreateInfo info = new()
        {
            Layout = layout,
            Stage = new VkPipelineShaderStageCreateInfo { Name = "main"u8.AsPointer(), Module = shader.Shader.Value, Stage = shader.Stage },
        };
        Span<VkPipeline> pipelines = stackalloc VkPipeline[1];
        if (device.CreateComputePipelines(default, [info], null, pipelines) != VkResult.Success)
            throw new Exception($"Failed to create ground clutter compute pipeline '{shaderName}'");
        return pipelines[0];
    }

    private void DestroyPipelines(DeviceEx device)
    {
        device.DestroyPipeline(_generateBvhPipeline);
        device.DestroyPipeline(_preparePipeline);
        device.DestroyPipeline(_cullPipeline);
        if (_generateRayQueriesPipeline.IsNotNull()) device.DestroyPipeline(_generateRayQueriesPipeline);
    }
}
