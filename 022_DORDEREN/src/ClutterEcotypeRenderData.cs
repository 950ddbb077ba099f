/*
 * Builds and owns the GPU resources for drawing one clutter ecotype. The constructor flattens
 * every object's LODs, meshes and primitives into one mesh atlas and a per-object LOD slot table,
 * computes each object's bounding radius and LOD screen-size thresholds, and creates the cube cell
 * grid. BuildRenderResources must then run once with a staging pool and command buffer. It creates
 * one color, depth-prepass and shadow pipeline per distinct material flag set, sorts primitives by
 * pipeline, LOD and material, derives the draw runs, uploads the lookup tables and builds two view
 * resource sets. At draw time, callers bind descriptor sets and vertex buffers once per pass, then
 * bind each run's pipeline by its PipelineId. DestroyFrameResources releases it all, and
 * DisposeImmediate first waits for the device to go idle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Ellatix;
using Ellatix.Memory;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

using CommunityToolkit.HighPerformance;

using DORDEREN.Atmosphere.Rendering;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;


using Ellatix.Logging;
using Ellatix.Numerics;

using RenderCore;
using RenderCore.Mesh;
using RenderCore.Pipelines;

using Ellatix.ShaderCApi;

namespace DORDEREN;

/// <summary>
/// Per-ecotype GPU data: clutter objects, CSM.
/// </summary>
public class ClutterEcotypeRenderData : IDisposable
{
    /// <summary>
    /// One draw run over a contiguous range of sorted primitive slots that all share a pipeline.
    /// DrawStart and DrawCount index the sorted order built by SortMaterialIds, not the original
    /// mesh order.
    /// </summary>
    public struct ClutterDrawCommand
    {
        public int PipelineId;
        public int DrawStart;
        public int DrawCount;
    }

    /// <summary>
    /// Created in the constructor and initialised there. Its frame buffers only exist after
    /// BuildRenderResources calls BuildFrameResources, and every pipeline binds those buffers.
    /// </summary>
    public readonly ClutterCubeCellGrid CubeCellGrid;
    public readonly GroundClutterPlacementData PlacementData;

    /// <summary>
    /// Total primitive count across every object, LOD and mesh. It sizes the indirection, material
    /// id and draw template arrays, so all of them share one slot index space.
    /// </summary>
    readonly int _numClutterPrimitives = 0;

    public string EcotypeName => _ecotypeReference.Name;
    public int NumClutterObjects => _ecotypeReference.NumClutterObjects;
    public int NumClutterPrimitives => _numClutterPrimitives;

    /// <summary>
    /// The generation range is also the base of maxSpawnDist in the constructor, which adds half a
    /// cell diagonal to it.
    /// </summary>
    public double RenderDistance => _ecotypeReference.Placement.GenerationRange;


    readonly Core.Renderer _renderer;
    readonly PlanetRenderer _planetRenderer;
    readonly Celestial _celestial;
    readonly ClutterEcotypeReference _ecotypeReference;

    private string Name => "ClutterEcotypeRenderData";

    /// <summary>
    /// Holds every primitive of the ecotype in the original flattening order. Sub-mesh index i of
    /// the atlas is original primitive i.
    /// </summary>
    SimpleVkMeshAtlas _ecotypeMeshAtlas;
    public SimpleVkMeshAtlas EcotypeMeshAtlas => _ecotypeMeshAtlas;

    IRenderPassInfo _renderPassInfo;

    /// <summary>
    /// One entry per clutter object, holding the minimum screen size in pixels for each LOD split.
    /// Splits past an object's LOD count stay at their default value.
    /// </summary>
    ClutterCubeCellGrid.LodSplitsData[] _lodSplitSizes;
    /// <summary>
    /// Per-object maximum bounding radius over all primitives of all its LODs. It is uploaded to
    /// ObjectBoundingSpheresBuffer.
    /// </summary>
    float[] _boundingSphereRadii;

    public float[] ObjectBoundingSphereRadii => _boundingSphereRadii;

    /// <summary>
    /// Indexed by object * MaxLodSplits + lod. Each entry gives the first original primitive index
    /// and the primitive count of that LOD, and unused LOD slots stay zeroed.
    /// </summary>
    GroundClutterRenderer.ObjectPrimitiveData[] _objectPrimitiveData;
    /// <summary>
    /// At first this is the identity. After SortMaterialIds it maps an original primitive index to
    /// its sorted slot, and it is uploaded to the GPU in that form.
    /// </summary>
    uint[] _primitiveIndirection;
    /// <summary>
    /// Inverse of the sorted indirection: it maps a sorted slot back to the original primitive, and
    /// so to the atlas sub-mesh index.
    /// </summary>
    int[] _primitiveSlotToOriginalId;
    /// <summary>
    /// Material index per sorted slot into the renderer's shared material buffer. This is the
    /// content of MaterialIdsBuffer.
    /// </summary>
    uint[] _primitiveMaterialIds;
    /// <summary>
    /// Pipeline id per sorted slot. Equal ids are contiguous after sorting, which the draw-run
    /// builders rely on.
    /// </summary>
    int[] _primitivePipelineIds;
    /// <summary>
    /// True for a sorted slot only when both the material and the LOD cast shadows.
    /// </summary>
    bool[] _primitiveCastShadows;

    // Create pipelines for all materials in our ecotype.
    readonly List<SimpleGraphicsPipeline> _opaqueColorRenderers = [];
    readonly List<SimpleGraphicsPipeline> _opaqueDepthPrePassRenderers = [];
    readonly List<SimpleGraphicsPipeline> _opaqueShadowDepthRenderers = [];

    /// <summary>
    /// Maps a color pipeline flag set to the shared index of its three pipelines. All three lists
    /// grow together, so one id addresses the same flag set in each.
    /// </summary>
    readonly Dictionary<GroundClutterMaterialReference.PipelineFlags, int> _pipelineIdLookup = [];

    /// <summary>
    /// Sized for three pipelines per material. This covers the case where every material has
    /// distinct flags.
    /// </summary>
    DescriptorPoolEx _descriptorPool;

    /// <summary>
    /// Filled by BuildRenderResources with runs of equal pipeline id over all sorted primitives.
    /// </summary>
    public List<ClutterDrawCommand> GroundClutterDraws = [];
    public List<ClutterDrawCommand> ShadowDraws = [];

    BufferEx _primitiveDataBuffer;
    BufferEx _primitiveIndirectionBuffer;
    public BufferEx MaterialIdsBuffer;

    /// <summary>
    /// Two per-view resource sets, one per ClutterViewType value 0 and 1. Entries stay null until
    /// BuildRenderResources fills them.
    /// </summary>
    public readonly ClutterViewResources[] ViewResources = new ClutterViewResources[2];

    /// <summary>
    /// Created in BuildRenderResources before any pipeline is built, because every pipeline binds
    /// it at binding 4.
    /// </summary>
    VkSampler _linearRepeatAnisoSampler;

    /// <summary>
    /// A set, so queuing the same cell twice before a flush uploads its exclusion data only once.
    /// </summary>
    readonly HashSet<CubeCellGrid.Cell> _pendingExclusionUploads = [];

    /// <summary>
    /// Read again in RebuildFrameResources, so a change to the prepass alpha-to-coverage setting
    /// reaches the prepass pipelines on rebuild.
    /// </summary>
    static bool HasPrePassColorAttachment => Program.DepthOnlyPrePass.HasAlphaToCoverage;

    // Create pipeline creation settings for depth blend and raster (copied from SimpleDevice).
    readonly PtrOwner<VkPipelineColorBlendAttachmentState> _depthBlendState =
           new PtrOwner<VkPipelineColorBlendAttachmentState>(
               new VkPipelineColorBlendAttachmentState
               {
                   ColorWriteMask = VkColorComponentFlags.None,

                   BlendEnable = false
               }
               );

    readonly PtrOwner<VkPipelineRasterizationStateCreateInfo> _shadowDepthRasterizationState =
        new PtrOwner<VkPipelineRasterizationStateCreateInfo>(
            new VkPipelineRasterizationStateCreateInfo
            {
                RasterizerDiscardEnable = false,
                PolygonMode = VkPolygonMode.Fill,
                CullMode = VkCullModeFlags.None,
                FrontFace = VkFrontFace.CounterClockwise,
                DepthBiasEnable = true,
                DepthBiasConstantFactor = 0f,
                DepthBiasClamp = 0f,
                DepthBiasSlopeFactor = 0f,
                DepthClampEnable = true,
                LineWidth = 1f
            }
        );

    /// <summary>
    /// Does only CPU-side work plus the mesh atlas upload and cube cell grid setup. Pipelines,
    /// descriptor pools and most GPU buffers wait for BuildRenderResources.
    /// </summary>
    public ClutterEcotypeRenderData(
        Core.Renderer renderer,
        PlanetRenderer planetRenderer,
        IRenderPassInfo renderPassInfo,
        Celestial celestial,
        ClutterEcotypeReference ecotypeReference,
        GroundClutterPlacementData placementData)
    {
        _renderer = renderer;
        _planetRenderer = planetRenderer;

        _ecotypeReference = ecotypeReference;
        _celestial = celestial;
        PlacementData = placementData;

        _renderPassInfo = renderPassInfo;

        int numClutterObjects = ecotypeReference.NumClutterObjects;

        // Every object reserves MaxLodSplits slots in the prefix sum, so the product must fit in
        // 256 entries. For example, 60 objects need 60 * MaxLodSplits slots at most 256.
        if ((numClutterObjects * ClutterCubeCellGrid.MaxLodSplits) > 256)
        {
            throw new Exception("PrefixSum can't run - number of object types * number of LODs exceeds prefix sum workgroup size. Tell Robin to increase the size or implement a better prefix sum.");
        }

        List<MeshAsset> meshes = [];

        int numClutterObjects2 = ecotypeReference.NumClutterObjects;
        _numClutterPrimitives = ecotypeReference.GetNumMeshPrimitives();

        // Fixed stride of MaxLodSplits slots per object. Object 2, LOD 1 lands at 2 * MaxLodSplits
        // + 1 whether or not earlier objects use all their LODs.
        _objectPrimitiveData = new GroundClutterRenderer.ObjectPrimitiveData[numClutterObjects2 * ClutterCubeCellGrid.MaxLodSplits];
        _primitiveIndirection = new uint[_numClutterPrimitives];

        // currentPrimitiveSlot and dataIndex both advance once per primitive in the same order. So
        // FirstPrimitive values match positions in the meshes list and in the atlas.
        int currentPrimitiveSlot = 0;
        int dataIndex = 0;

        for (int i = 0; i < ecotypeReference.ClutterObjects.Count; i++)
        {
            ClutterObjectTemplate clutterObject = ecotypeReference.ClutterObjects[i];
            for (int lodIndex = 0; lodIndex < clutterObject.Lods.Count; lodIndex++)
            {
                GroundClutterLodReference lod = clutterObject.Lods[lodIndex];

                // Slot index in the per-object LOD table, using the fixed MaxLodSplits stride.
                int lodSlot = (i * ClutterCubeCellGrid.MaxLodSplits) + lodIndex;

                _objectPrimitiveData[lodSlot].FirstPrimitive = (uint)currentPrimitiveSlot;
                _objectPrimitiveData[lodSlot].PrimitiveCount = 0;

                int numMeshes = lod.Meshes.Count;

                // A LOD with no meshes would leave an empty primitive range, so construction stops
                // with an exception instead.
                if (numMeshes == 0)
                {
                    // Mesh failed to load....
                    throw new Exception("Mesh count is 0");
                }

                for (int meshIndex = 0; meshIndex < lod.Meshes.Count; meshIndex++)
                {
                    MeshReference mesh = lod.Meshes[meshIndex];

                    // A LOD's count sums every mesh's primitives, so one LOD range can span
                    // several meshes laid out back to back.
                    _objectPrimitiveData[lodSlot].PrimitiveCount += (uint)mesh.PrimitiveCount;

                    for (int primIndex = 0; primIndex < mesh.PrimitiveCount; primIndex++)
                    {
                        MeshAsset hostMesh = mesh.HostPrimitives[primIndex];

                        meshes.Add(hostMesh);
                        // Identity for now. SortMaterialIds later rewrites each entry to the
                        // primitive's sorted slot.
                        _primitiveIndirection[dataIndex] = (uint)dataIndex;
                        dataIndex++;
                    }

                    currentPrimitiveSlot += mesh.PrimitiveCount;
                }
            }
        }

        // The staging pool is disposed right after the atlas is built. The atlas constructor has
        // to finish its own upload with it inside this block.
        using (StagingPool stagingPool = StagingPoolExtensions.CreateStagingPool(_renderer.Allocator, _renderer.GraphicsAndCompute, 1, VkCommandBufferLevel.Primary))
        {
            _ecotypeMeshAtlas = new SimpleVkMeshAtlas(_renderer, stagingPool, meshes);
        }

        // Now the mesh atlas is built, populate the bounding radius data.
        _lodSplitSizes = new ClutterCubeCellGrid.LodSplitsData[ecotypeReference.NumClutterObjects];
        _boundingSphereRadii = new float[ecotypeReference.NumClutterObjects];

        // Runs after the atlas exists, because the radii come from the atlas's per-sub-mesh
        // bounding spheres.
        for (int i = 0; i < ecotypeReference.NumClutterObjects; i++)
        {
            // Calculate the bounding sphere radius of our object.
            double boundingSphereRadius = 0;
            // Scans every LOD slot of the object. Unused slots have PrimitiveCount 0 and add
            // nothing, so the radius is the largest over all real LODs.
            for (int lodSlot = 0; lodSlot < ClutterCubeCellGrid.MaxLodSplits; lodSlot++)
            {
                GroundClutterRenderer.ObjectPrimitiveData primData = _objectPrimitiveData[(i * ClutterCubeCellGrid.MaxLodSplits) + lodSlot];
                for (uint primId = 0; primId < primData.PrimitiveCount; primId++)
                {
                    double primRadius = _ecotypeMeshAtlas.GetBoundingSphereRadius((int)(primData.FirstPrimitive + primId));
                    boundingSphereRadius = Math.Max(boundingSphereRadius, primRadius);
                }
            }

            // Stays 0 only if the object had no primitives. The mesh count check above throws for
            // any LOD without meshes.
            _boundingSphereRadii[i] = (float)boundingSphereRadius;

            ClutterObjectTemplate clutterObject = ecotypeReference.ClutterObjects[i];
            // MinScreenSizePixels is read for each LOD the object defines, up to MaxLodSplits.
            // Splits beyond the object's Lods list keep their default value.
            for (int lodIndex = 0; lodIndex < Math.Min(ClutterCubeCellGrid.MaxLodSplits, clutterObject.Lods.Count); lodIndex++)
            {
                GroundClutterLodReference lod = clutterObject.Lods[lodIndex];

                // Writes through a ref into the array element, so the struct stored in
                // _lodSplitSizes changes in place rather than a copy.
                ref float screenSizes = ref _lodSplitSizes[i][lodIndex];

                screenSizes = lod.MinScreenSizePixels;
            }
        }

        // How big is the cube cell grid? We want a bigger cube cell for more efficient GPU caching results (don't want
        // to destroy and recreate the par list every frame.)

        double cellWidth = DORDEREN.CubeCellGrid.GetCellWidth(_celestial.MeanRadius, (float)ecotypeReference.Placement.ObjectSeparation);
        // Adds half a square cell's diagonal, w * sqrt(2) / 2, to the generation range. For a cell
        // width of 10, that adds about 7.07.
        double maxSpawnDist = (double)ecotypeReference.Placement.GenerationRange + (double)Math.Sqrt(2 * cellWidth * cellWidth) / 2;

        // The grid gets the planet mean radius, object separation and extended spawn distance.
        // Init must run before BuildRenderResources uses its buffers.
        CubeCellGrid = new ClutterCubeCellGrid(_renderer, _planetRenderer, _celestial, ecotypeReference, NumClutterObjects, _celestial.MeanRadius, (float)ecotypeReference.Placement.ObjectSeparation, maxSpawnDist);
        CubeCellGrid.Init();
    }

    /// <summary>
    /// Records all uploads into the given command buffer. The barriers target compute shader reads,
    /// so the buffer must execute before any culling dispatch. The call order inside is required:
    /// each step uses what the previous ones created.
    /// </summary>
    public void BuildRenderResources(StagingPool stagingPool, CommandBuffer commandBuffer)
    {
        // Must exist before CreatePipelinesFromMaterials, because every pipeline binds this
        // sampler.
        _linearRepeatAnisoSampler = _renderer.Device.CreateSampler(ref RenderingPresets.Sampler.LinearRepeatAniso8.Value);

        // Creates the grid buffers (transforms, instance colors, exclusions and the like) that the
        // pipelines and views bind below.
        CubeCellGrid.BuildFrameResources();

        // Runs before the view loop, while ViewResources is still all null. It therefore counts
        // only the grid and the atlas.
        ByteSize vramUsage = GetVramUsageBytes();
        DefaultCategory.Log.Info($"Ecotype: {_ecotypeReference.Name} VRAM Usage: {vramUsage.Megabytes} Mb.");

        // One uint per sorted primitive slot. It must exist before the pipelines are built, since
        // they bind it at binding 2.
        MaterialIdsBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "MaterialIdsBuffer",
            BufferUsage = VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<uint>(_numClutterPrimitives),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });

        // Build pipelines for every unique material in the ecotype
        List<GroundClutterMaterialReference> materials = _ecotypeReference.MaterialReferences;
        uint numMaterials = (uint)materials.Count;
        // Three pipelines per material in the worst case where no two materials share flags.
        // Storage buffers are four per set, matching bindings 0 to 3 of the color and prepass
        // pipelines.
        int numDescriptors = 3 * (int)numMaterials;

        DescriptorPoolEx.CreateInfo descriptorPoolInfo = new DescriptorPoolEx.CreateInfo
        {
            MaxSets = numDescriptors,
            PoolSizes =
            [
                new VkDescriptorPoolSize { Type = VkDescriptorType.StorageBuffer, DescriptorCount = 4 * numDescriptors },
                new VkDescriptorPoolSize { Type = VkDescriptorType.Sampler, DescriptorCount = numDescriptors },
            ]

        };

        _descriptorPool = _renderer.Device.CreateDescriptorPool(descriptorPoolInfo);

        // Needs the descriptor pool, sampler, MaterialIdsBuffer and grid buffers from the steps
        // above.
        CreatePipelinesFromMaterials(materials);

        // Needs _pipelineIdLookup from the previous call. Everything after it works on the sorted
        // slot order.
        SortMaterialIds();

        // Both lists are appended to, not cleared. Calling BuildRenderResources twice would
        // duplicate the draw runs.
        PopulateColorDrawCommands(ref GroundClutterDraws);
        PopulateShadowDrawCommands(ref ShadowDraws);

        // Each Populate call adds a staging buffer and records a copy plus a transfer-to-compute
        // barrier into the same command buffer.
        PopulateEcotypeDataBuffer(stagingPool, commandBuffer);
        PopulateLodSplitsBuffer(stagingPool, commandBuffer);
        PopulateBoundingSpheresBuffer(stagingPool, commandBuffer);
        PopulateMaterialIdsBuffer(stagingPool, commandBuffer);
        SetupBuildInstancingCommandsBuffers(stagingPool, commandBuffer);

        GroundClutterRenderer renderer = _planetRenderer.GroundClutterRenderer;

        // Built from the sorted order, so template entry i matches sorted slot i and the material
        // id at index i.
        VkDrawIndexedIndirectCommand[] template = BuildIndirectDrawTemplate();

        // Each view gets its own buffers, cull descriptor sets, pipelines and indirect draw
        // buffer. The primitive data and indirection buffers created above are shared between both
        // views.
        for (int idx = 0; idx < 2; idx++)
        {
            ClutterViewResources view = new(_renderer, (ClutterViewType)idx, $"{Name}_{EcotypeName}");
            view.CreateBuffers(
                slotCapacity: CubeCellGrid.MaxInstanceCount,
                numClutterObjects: NumClutterObjects,
                numClutterPrimitives: _numClutterPrimitives);
            view.CreateCullDescriptorSets(renderer, CubeCellGrid);
            // Uses _primitiveDataBuffer and _primitiveIndirectionBuffer, which
            // SetupBuildInstancingCommandsBuffers created just above.
            view.CreatePipelines(CubeCellGrid, _primitiveDataBuffer, _primitiveIndirectionBuffer);
            view.BuildIndirectDrawBuffer(template, stagingPool, commandBuffer);

            ViewResources[idx] = view;
        }
    }

    /// <summary>
    /// Materials whose flag sets match share one pipeline id. For example, three materials with
    /// flags A, B and A produce ids 0, 1 and 0, and only two sets of three pipelines.
    /// </summary>
    public void CreatePipelinesFromMaterials(List<GroundClutterMaterialReference> materials)
    {
        foreach (GroundClutterMaterialReference material in materials)
        {
            GroundClutterMaterialReference.PipelineFlags flags = material.ColorPipelineFlags;

            // The first material seen with a flag set decides how that set's pipelines are
            // compiled, since later duplicates are skipped.
            if (!_pipelineIdLookup.ContainsKey(flags))
            {
                // Taken before the Add calls, so the id equals the index the new pipelines receive
                // in all three lists.
                int pipelineId = _opaqueColorRenderers.Count;

                _pipelineIdLookup.Add(flags, pipelineId);
                _opaqueColorRenderers.Add(CreateColorRenderer(material, _renderer));
                _opaqueDepthPrePassRenderers.Add(CreateDepthPrePassRenderer(material, _renderer));
                _opaqueShadowDepthRenderers.Add(CreateShadowDepthRenderer(material, _renderer));
            }
        }
    }

    /// <summary>
    /// Walks the primitives in the same order as the constructor, so primitiveSlot here is the
    /// original primitive index. It then sorts them and builds the sorted per-slot arrays and both
    /// direction maps.
    /// </summary>
    public void SortMaterialIds()
    {
        int count = _numClutterPrimitives;

        _primitiveMaterialIds = new uint[count];
        _primitivePipelineIds = new int[count];
        _primitiveCastShadows = new bool[count];

        // Raw arrays are indexed by original primitive. The fields filled at the end are indexed
        // by sorted slot.
        uint[] rawMaterialIds = new uint[count];
        int[] rawPipelineIds = new int[count];
        bool[] rawCastShadows = new bool[count];
        int[] rawLodIds = new int[count];

        int primitiveSlot = 0;

        for (int i = 0; i < _ecotypeReference.ClutterObjects.Count; i++)
        {
            ClutterObjectTemplate clutterObject = _ecotypeReference.ClutterObjects[i];

            for (int lodIndex = 0; lodIndex < clutterObject.Lods.Count; lodIndex++)
            {
                GroundClutterLodReference lod = clutterObject.Lods[lodIndex];

                for (int meshIndex = 0; meshIndex < lod.Meshes.Count; meshIndex++)
                {
                    MeshReference mesh = lod.Meshes[meshIndex];

                    for (int primIndex = 0; primIndex < mesh.PrimitiveCount; primIndex++)
                    {
                        // Resolves the primitive's material through its LOD, so the same mesh can
                        // get different materials in different LODs.
                        GroundClutterMaterialReference material = lod.ResolveMaterial(mesh.PrimitiveMaterialIds[primIndex]).Get();

                        // Refer to this material's entry in the packed pipeline data for material params.
                        uint materialIndex = _planetRenderer.GroundClutterRenderer.GetMaterialIndex(material);
                        // Throws if a material's flags were not registered by
                        // CreatePipelinesFromMaterials.
                        int pipelineId = _pipelineIdLookup[material.ColorPipelineFlags];

                        rawMaterialIds[primitiveSlot] = materialIndex;
                        rawPipelineIds[primitiveSlot] = pipelineId;
                        // A primitive casts shadows only if both its material and its LOD allow
                        // it.
                        rawCastShadows[primitiveSlot] = material.CastShadows && lod.CastShadows;
                        rawLodIds[primitiveSlot] = lodIndex;

                        primitiveSlot++;
                    }
                }
            }
        }

        // Sorts indices instead of the data, so all raw arrays can be permuted with one ordering.
        int[] permutation = new int[count];
        for (int i=0; i<count; i++)
            permutation[i] = i;

        // Orders by pipeline, then LOD, then material. Pipeline runs become contiguous for the
        // draw-run builders, and within a pipeline the primitives of one LOD stay together.
        Array.Sort(permutation, (a, b) =>
        {
            int c = rawPipelineIds[a].CompareTo(rawPipelineIds[b]);
            if (c != 0)
                return c;

            c = rawLodIds[a].CompareTo(rawLodIds[b]);
            if (c != 0)
                return c;

            c = rawMaterialIds[a].CompareTo(rawMaterialIds[b]);
            if (c != 0)
                return c;

            // Array.Sort is not stable, so the original index breaks the last tie. This keeps the
            // order deterministic.
            return a.CompareTo(b);
        });

        // Example: pipeline ids [1, 0, 1] with LODs [0, 0, 1] sort to permutation [1, 0, 2]. So
        // slot-to-original is [1, 0, 2], and the indirection becomes [1, 0, 2] as well.
        _primitiveSlotToOriginalId = new int[count];

        for (int newSlot = 0; newSlot < count; newSlot++)
        {
            int oldIdx = permutation[newSlot];

            _primitiveSlotToOriginalId[newSlot] = oldIdx;
            // Overwrites the identity mapping from the constructor. Entry oldIdx now holds the
            // sorted slot, the inverse of _primitiveSlotToOriginalId.
            _primitiveIndirection[oldIdx] = (uint)newSlot;
            _primitiveMaterialIds[newSlot] = rawMaterialIds[oldIdx];
            _primitivePipelineIds[newSlot] = rawPipelineIds[oldIdx];
            _primitiveCastShadows[newSlot] = rawCastShadows[oldIdx];
        }
    }

    /// <summary>
    /// Emits one command per run of equal pipeline ids in sorted order. For example, ids [0, 0, 1,
    /// 1, 1, 2] give (0, start 0, count 2), (1, 2, 3) and (2, 5, 1).
    /// </summary>
    public void PopulateColorDrawCommands(ref List<ClutterDrawCommand> commands)
    {
        // With no primitives there is nothing to draw, and reading index 0 below would throw.
        if (_numClutterPrimitives == 0)
            return;

        int drawStart = 0;
        int pipelineId = _primitivePipelineIds[0];

        // Loops one past the last slot so the final run is flushed by the i == count test, without
        // a separate step after the loop.
        for (int i = 1; i <= _numClutterPrimitives; i++)
        {
            // Flush a draw command when we have looked through contiguous primitives
            // or reached the end of the list.

            bool flush = (i == _numClutterPrimitives) || (_primitivePipelineIds[i] != pipelineId);

            if (!flush)
                continue;

            commands.Add(new ClutterDrawCommand
            {
                PipelineId = pipelineId,
                DrawStart = drawStart,
                DrawCount = i - drawStart
            });

            // Only starts a new run when a slot remains. At i == count, indexing
            // _primitivePipelineIds would go out of range.
            if (i < _numClutterPrimitives)
            {
                drawStart = i;
                pipelineId = _primitivePipelineIds[i];
            }
        }
    }
    /// <summary>
    /// Like the color runs, but also splits where the shadow flag changes and drops runs that cast
    /// none. For example, pipelines [0, 0, 1] with casts [yes, no, yes] give (0, 0, 1) and (1, 2,
    /// 1).
    /// </summary>
    public void PopulateShadowDrawCommands(ref List<ClutterDrawCommand> commands)
    {
        if (_numClutterPrimitives == 0)
            return;

        int drawStart = 0;
        int pipelineId = _primitivePipelineIds[0];
        bool castsShadows = _primitiveCastShadows[0];

        for (int i = 1; i <= _numClutterPrimitives; i++)
        {
            // The shadow flag is not a sort key, so casting and non-casting slots can alternate
            // within one pipeline run and cause extra splits.
            bool flush = (i == _numClutterPrimitives)
                || (_primitivePipelineIds[i] != pipelineId)
                || (_primitiveCastShadows[i] != castsShadows);

            if (!flush)
                continue;

            // Non-casting runs still move drawStart forward, so their slots are skipped rather
            // than merged into the next run.
            if (castsShadows)
            {
                commands.Add(new ClutterDrawCommand
                {
                    PipelineId = pipelineId,
                    DrawStart = drawStart,
                    DrawCount = i - drawStart
                });
            }

            if (i < _numClutterPrimitives)
            {
                drawStart = i;
                pipelineId = _primitivePipelineIds[i];
                castsShadows = _primitiveCastShadows[i];
            }
        }
    }

    /// <summary>
    /// Color pipeline for one material flag set. It tests depth for equality and does not write
    /// depth, so it shades only fragments whose depth matches what the depth prepass wrote.
    /// </summary>
    SimpleGraphicsPipeline CreateColorRenderer(GroundClutterMaterialReference material, Core.Renderer renderer)
    {
        var device = renderer.Device;

        SimpleGraphicsPipeline instancingShader = new(device);

        var compileOptions = ShaderModuleUtils.CloneDefaultCompileOptions();
        material.PopulateShaderMacros(ref compileOptions);
        instancingShader.CompileOptions = compileOptions;

        // Loads the vertex and fragment stages, compiled with the macros set from the material.
        Utils.SetShaderFromMod(instancingShader, device, "ClutterSolidVert", true);
        Utils.SetShaderFromMod(instancingShader, device, "ClutterSolidFrag", true);
        int shadowFilter = (int)GameSettings.GetCascadedShadowMapFilter();
        instancingShader.SetSpecializationConstant(VkShaderStageFlags.Fragment, 10, ref shadowFilter);

        // Bindings 0 to 4 in the pipeline's own set: grid transforms, instance colors, per-slot
        // material ids, the shared material buffer and the sampler.
        instancingShader.SetBuffer(0, CubeCellGrid.OutEgoTransformsBuffer.VkBuffer, VK.WHOLE_SIZE, ByteSize.Zero);
        instancingShader.SetBuffer(1, CubeCellGrid.OutInstanceColorsBuffer.VkBuffer, VK.WHOLE_SIZE, ByteSize.Zero);
        instancingShader.SetBuffer(2, MaterialIdsBuffer.VkBuffer, VK.WHOLE_SIZE, ByteSize.Zero);
        instancingShader.SetBuffer(3, _planetRenderer.GroundClutterRenderer.MaterialBuffer.VkBuffer, VK.WHOLE_SIZE, ByteSize.Zero);
        instancingShader.SetSampler(4, _linearRepeatAnisoSampler);

        // Five vertex bindings. Bindings 0 and 1 step per instance with a uint and a float from
        // the view's reordered buffers. Bindings 2 to 4 step per vertex with the atlas positions,
        // normals and UV0.
        instancingShader.CreateVertexInput(5, 5)
            .AddAttributeBinding<uint>(0, 0, VkVertexInputRate.Instance)
            .AddAttributeBinding<float>(1, 1, VkVertexInputRate.Instance)
            .AddAttributeBinding<float3>(2, 2, VkVertexInputRate.Vertex)
            .AddAttributeBinding<float3>(3, 3, VkVertexInputRate.Vertex)
            .AddAttributeBinding<float2>(4, 4, VkVertexInputRate.Vertex);

        // The same push constant type and stages as the prepass, so PushInstancingConstants can
        // push through pipeline 0's layout.
        instancingShader.SetPushConstant<GroundClutterRenderer.ClutterInstancingPushConstData>(VkShaderStageFlags.Fragment | VkShaderStageFlags.Vertex);

        CascadedShadowSystem csmSystem = Program.GetCSMSystem();

        SunShadowTechnique sunShadowTechnique = _planetRenderer.GetSunShadowRenderer();

        // This order must match the descriptor set list in BindInstancingDescriptorSets, which
        // binds these layouts starting at set 1.
        instancingShader.ExternalSets =
        [
            GlobalShaderBindings.DescriptorSetLayout,
            _planetRenderer.GetRenderDescriptorSetLayout(),
            _planetRenderer.GetCloudShadowsRendererDescriptorSetLayout(),
            _planetRenderer.TextureSystem.Layout,
            sunShadowTechnique.TerrainShadowMap.MainSetLayout,
            csmSystem.DescriptorSetLayout
        ];

        GroundClutterMaterialReference.PipelineFlags pipelineFlags = material.CreatePipelineFlags();

        instancingShader.CreationSettings.DepthStencilState.Value.DepthCompareOp = VkCompareOp.Equal;
        instancingShader.CreationSettings.DepthStencilState.Value.DepthWriteEnable = false;
        // Double-sided materials turn off culling. All others cull back faces.
        instancingShader.CreationSettings.RasterizationState.Value.CullMode = EnumEx.IsSet((int)pipelineFlags, (int)GroundClutterMaterialReference.PipelineFlags.DoubleSided) ? VkCullModeFlags.None : VkCullModeFlags.Back;
        // Viewport and scissor are dynamic, so the pipeline does not depend on a fixed render
        // target size.
        instancingShader.CreationSettings.DynamicStates = [VkDynamicState.Viewport, VkDynamicState.Scissor];

        // Each call takes one set from _descriptorPool. That is why the pool is sized at three
        // sets per material.
        instancingShader.CreateLayoutsAndSets(_descriptorPool);
        instancingShader.RecreatePipeline(_renderPassInfo, null);

        return instancingShader;
    }

    /// <summary>
    /// Depth prepass pipeline for one material flag set. It fills the depth buffer that the color
    /// pipeline later compares against with Equal.
    /// </summary>
    unsafe SimpleGraphicsPipeline CreateDepthPrePassRenderer(GroundClutterMaterialReference material, Core.Renderer renderer)
    {
        var device = renderer.Device;

        SimpleGraphicsPipeline depthPipeline = new(device);

        bool hasColorAttachment = HasPrePassColorAttachment;

        GroundClutterMaterialReference.PipelineFlags pipelineFlags = material.CreatePipelineFlags();

        // Alpha-to-coverage is used only when the material uses an opacity texture and the prepass
        // has a color attachment.
        bool hasAlphaToCoverage = EnumEx.IsSet((int)pipelineFlags, (int)GroundClutterMaterialReference.PipelineFlags.UseOpacityTexture);
        hasAlphaToCoverage &= hasColorAttachment; // Only use a2c when there's somewhere for it to write to.

        var compileOptions = ShaderModuleUtils.CloneDefaultCompileOptions();
        GroundClutterMaterialReference.PopulateShaderMacrosFromFlags(
            ref compileOptions, pipelineFlags, hasAlphaToCoverage: hasAlphaToCoverage);
        depthPipeline.CompileOptions = compileOptions;

        Utils.SetShaderFromMod(depthPipeline, device, "ClutterDepthPassSolid", true);
        Utils.SetShaderFromMod(depthPipeline, device, "ClutterDepthPassSolidFrag", true);

        depthPipeline.SetBuffer(0, CubeCellGrid.OutEgoTransformsBuffer.VkBuffer, VK.WHOLE_SIZE, ByteSize.Zero);
        depthPipeline.SetBuffer(1, CubeCellGrid.OutInstanceColorsBuffer.VkBuffer, VK.WHOLE_SIZE, ByteSize.Zero);
        depthPipeline.SetBuffer(2, MaterialIdsBuffer.VkBuffer, VK.WHOLE_SIZE, ByteSize.Zero);
        depthPipeline.SetBuffer(3, _planetRenderer.GroundClutterRenderer.MaterialBuffer.VkBuffer, VK.WHOLE_SIZE, ByteSize.Zero);
        depthPipeline.SetSampler(4, _linearRepeatAnisoSampler);

        depthPipeline.CreateVertexInput(5, 5)
            .AddAttributeBinding<uint>(0, 0, VkVertexInputRate.Instance)
            .AddAttributeBinding<float>(1, 1, VkVertexInputRate.Instance)
            .AddAttributeBinding<float3>(2, 2, VkVertexInputRate.Vertex)
            .AddAttributeBinding<float3>(3, 3, VkVertexInputRate.Vertex)
            .AddAttributeBinding<float2>(4, 4, VkVertexInputRate.Vertex);

        depthPipeline.SetPushConstant<GroundClutterRenderer.ClutterInstancingPushConstData>(VkShaderStageFlags.Fragment | VkShaderStageFlags.Vertex);

        CascadedShadowSystem csmSystem = Program.GetCSMSystem();

        SunShadowTechnique sunShadowTechnique = _planetRenderer.GetSunShadowRenderer();

        depthPipeline.ExternalSets =
        [
            GlobalShaderBindings.DescriptorSetLayout,
            _planetRenderer.GetRenderDescriptorSetLayout(),
            _planetRenderer.GetCloudShadowsRendererDescriptorSetLayout(),
            _planetRenderer.TextureSystem.Layout,
            sunShadowTechnique.TerrainShadowMap.MainSetLayout,
            csmSystem.DescriptorSetLayout
        ];

        // Must match the hasAlphaToCoverage value given to the shader macros above, so the shader
        // and the fixed-function state agree.
        depthPipeline.CreationSettings.AlphaToCoverageEnable = hasAlphaToCoverage;
        depthPipeline.CreationSettings.DepthStencilState.Value.DepthCompareOp = VkCompareOp.GreaterOrEqual;
        // With no color attachment the blend state has zero attachments and a null attachment
        // pointer. Otherwise it uses the single no-write state in _depthBlendState.
        depthPipeline.CreationSettings.ColorBlendState.Value.AttachmentCount = hasColorAttachment ? 1 : 0;
        depthPipeline.CreationSettings.ColorBlendState.Value.LogicOpEnable = false;
        depthPipeline.CreationSettings.ColorBlendState.Value.LogicOp = VkLogicOp.Copy;
        depthPipeline.CreationSettings.ColorBlendState.Value.BlendConstants = new float4(0, 0, 0, 0);
        depthPipeline.CreationSettings.ColorBlendState.Value.Flags = VkPipelineColorBlendStateCreateFlags.None;
        depthPipeline.CreationSettings.ColorBlendState.Value.Attachments = hasColorAttachment ? _depthBlendState : null;
        depthPipeline.CreationSettings.RasterizationState.Value.CullMode = EnumEx.IsSet((int)pipelineFlags, (int)GroundClutterMaterialReference.PipelineFlags.DoubleSided) ? VkCullModeFlags.None : VkCullModeFlags.Back;
        depthPipeline.CreationSettings.DynamicStates = [VkDynamicState.Viewport, VkDynamicState.Scissor];

        depthPipeline.CreateLayoutsAndSets(_descriptorPool);
        // Built against the depth-only prepass render pass, not the main pass the color pipeline
        // uses.
        depthPipeline.RecreatePipeline(Program.DepthOnlyPrePass.PassInfo, null);

        return depthPipeline;
    }

    /// <summary>
    /// Uploads one EcotypeData struct built from the placement data into the grid's ecotype info
    /// buffer.
    /// </summary>
    public void PopulateEcotypeDataBuffer(StagingPool stagingPool, CommandBuffer commandBuffer)
    {
        BufferEx ecotypeInfoBuffer = CubeCellGrid.EcotypeInfoBuffer;
        BufferEx stagingBuffer = stagingPool.AddStagingBuffer(ByteSize.Of<ClutterCubeCellGrid.EcotypeData>());

        var mappedMemory = stagingBuffer.Map();
        Span<ClutterCubeCellGrid.EcotypeData> data = mappedMemory.AsSpan<ClutterCubeCellGrid.EcotypeData>();

        // The staging buffer holds exactly one struct, so only index 0 is written.
        data[0] = PlacementData.BuildEcotypeData();

        commandBuffer.CopyBuffer(stagingBuffer.VkBuffer, ecotypeInfoBuffer.VkBuffer, new VkBufferCopy
        {
            SrcOffset = ByteSize.Zero,
            DstOffset = ByteSize.Zero,
            Size = ByteSize.Of<ClutterCubeCellGrid.EcotypeData>(),
        });

        // Makes the transfer write visible to compute shader reads before any later dispatch reads
        // the buffer.
        VkBufferMemoryBarrier barrier = Utils.CreateBarrier(ecotypeInfoBuffer.VkBuffer, VkAccessFlags.TransferWrite, VkAccessFlags.ShaderRead);
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.ComputeShader, bufferMemoryBarriers: new ReadOnlySpan<VkBufferMemoryBarrier>(in barrier));

        // Unmap only ends host access. The recorded copy reads the staging buffer when the command
        // buffer executes.
        mappedMemory.Unmap();
    }

    /// <summary>
    /// Copies the per-object LOD screen-size splits into the grid's LOD parameter buffer, one
    /// LodSplitsData per object.
    /// </summary>
    void PopulateLodSplitsBuffer(StagingPool stagingPool, CommandBuffer commandBuffer)
    {
        BufferEx lodParamsBuffer = CubeCellGrid.LodParamsBuffer;

        BufferEx stagingBuffer = stagingPool.AddStagingBuffer(NumClutterObjects * ByteSize.Of<ClutterCubeCellGrid.LodSplitsData>());

        var mappedMemory = stagingBuffer.Map();
        Span<ClutterCubeCellGrid.LodSplitsData> data = mappedMemory.AsSpan<ClutterCubeCellGrid.LodSplitsData>();

        // _lodSplitSizes has exactly NumClutterObjects entries, so it fills the staging span that
        // was sized from the same count.
        _lodSplitSizes.CopyTo(data);

        commandBuffer.CopyBuffer(stagingBuffer.VkBuffer, lodParamsBuffer.VkBuffer, new VkBufferCopy
        {
            SrcOffset = ByteSize.Zero,
            DstOffset = ByteSize.Zero,
            Size = NumClutterObjects * ByteSize.Of<ClutterCubeCellGrid.LodSplitsData>(),
        });

        VkBufferMemoryBarrier barrier = Utils.CreateBarrier(lodParamsBuffer.VkBuffer, VkAccessFlags.TransferWrite, VkAccessFlags.ShaderRead);
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.ComputeShader, bufferMemoryBarriers: new ReadOnlySpan<VkBufferMemoryBarrier>(in barrier));

        mappedMemory.Unmap();
    }

    /// <summary>
    /// Uploads one float radius per object, in object order, for the grid's object bounding sphere
    /// buffer.
    /// </summary>
    void PopulateBoundingSpheresBuffer(StagingPool stagingPool, CommandBuffer commandBuffer)
    {
        BufferEx boundingSpheresBuffer = CubeCellGrid.ObjectBoundingSpheresBuffer;

        BufferEx stagingBuffer = stagingPool.AddStagingBuffer(NumClutterObjects * ByteSize.Of<float>());

        var mappedMemory = stagingBuffer.Map();
        Span<float> data = mappedMemory.AsSpan<float>();

        _boundingSphereRadii.CopyTo(data);

        commandBuffer.CopyBuffer(stagingBuffer.VkBuffer, boundingSpheresBuffer.VkBuffer, new VkBufferCopy
        {
            SrcOffset = ByteSize.Zero,
            DstOffset = ByteSize.Zero,
            Size = NumClutterObjects * ByteSize.Of<float>(),
        });

        VkBufferMemoryBarrier barrier = Utils.CreateBarrier(boundingSpheresBuffer.VkBuffer, VkAccessFlags.TransferWrite, VkAccessFlags.ShaderRead);
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.ComputeShader, bufferMemoryBarriers: new ReadOnlySpan<VkBufferMemoryBarrier>(in barrier));

        mappedMemory.Unmap();
    }

    /// <summary>
    /// Uploads the per-sorted-slot material indices. The shaders read the material id at the slot
    /// index rather than at the original primitive index.
    /// </summary>
    void PopulateMaterialIdsBuffer(StagingPool stagingPool, CommandBuffer commandBuffer)
    {
        // Sized from the device buffer itself, NumClutterPrimitives uints, so the staging copy and
        // the copy region match exactly.
        BufferEx stagingBuffer = stagingPool.AddStagingBuffer(MaterialIdsBuffer.BufferSize);

        var mappedMemory = stagingBuffer.Map();
        Span<uint> data = mappedMemory.AsSpan<uint>();

        _primitiveMaterialIds.CopyTo(data);

        commandBuffer.CopyBuffer(stagingBuffer.VkBuffer, MaterialIdsBuffer.VkBuffer, new VkBufferCopy
        {
            SrcOffset = ByteSize.Zero,
            DstOffset = ByteSize.Zero,
            Size = MaterialIdsBuffer.BufferSize,
        });

        VkBufferMemoryBarrier barrier = Utils.CreateBarrier(MaterialIdsBuffer.VkBuffer, VkAccessFlags.TransferWrite, VkAccessFlags.ShaderRead);
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.ComputeShader, bufferMemoryBarriers: new ReadOnlySpan<VkBufferMemoryBarrier>(in barrier));

        mappedMemory.Unmap();
    }

    /// <summary>
    /// Creates and fills the two device buffers that map objects to primitives: per-LOD primitive
    /// ranges and original-to-sorted slot indirection. ClutterViewResources.CreatePipelines binds
    /// both.
    /// </summary>
    void SetupBuildInstancingCommandsBuffers(StagingPool stagingPool, CommandBuffer commandBuffer)
    {
        // Create object data primitive buffer.
        _primitiveDataBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = $"SubmeshOffsetsBuffer",
            BufferUsage = VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<GroundClutterRenderer.ObjectPrimitiveData>(NumClutterObjects * 5),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
        });

        // Create indirection buffer for primitive offsets and material ids.
        _primitiveIndirectionBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = $"SubmeshIndirectionBuffer",
            BufferUsage = VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<uint>(NumClutterPrimitives),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
        });

        // The staging size uses NumClutterObjects * MaxLodSplits entries, the length of
        // _objectPrimitiveData.
        BufferEx stagingObjectDataBuffer = stagingPool.AddStagingBuffer(ByteSize.Of<GroundClutterRenderer.ObjectPrimitiveData>(NumClutterObjects * ClutterCubeCellGrid.MaxLodSplits));
        BufferEx stagingPrimitiveIndirectionBuffer = stagingPool.AddStagingBuffer(ByteSize.Of<uint>(NumClutterPrimitives));

        var objectMappedMemory = stagingObjectDataBuffer.Map();
        var indirectionMappedMemory = stagingPrimitiveIndirectionBuffer.Map();

        Span<GroundClutterRenderer.ObjectPrimitiveData> primitiveDataSpan = objectMappedMemory.AsSpan<GroundClutterRenderer.ObjectPrimitiveData>();
        Span<uint> indirectionSpan = indirectionMappedMemory.AsSpan<uint>();

        // Uploads FirstPrimitive values in original order, together with the indirection that
        // turns those original indices into sorted slots.
        _objectPrimitiveData.CopyTo(primitiveDataSpan);
        _primitiveIndirection.CopyTo(indirectionSpan);

        // Commit to device.

        commandBuffer.CopyBuffer(stagingObjectDataBuffer.VkBuffer, _primitiveDataBuffer.VkBuffer, new VkBufferCopy
        {
            SrcOffset = ByteSize.Zero,
            DstOffset = ByteSize.Zero,
            Size = ByteSize.Of<GroundClutterRenderer.ObjectPrimitiveData>(NumClutterObjects * ClutterCubeCellGrid.MaxLodSplits)
        });

        commandBuffer.CopyBuffer(stagingPrimitiveIndirectionBuffer.VkBuffer, _primitiveIndirectionBuffer.VkBuffer, new VkBufferCopy
        {
            SrcOffset = ByteSize.Zero,
            DstOffset = ByteSize.Zero,
            Size = ByteSize.Of<uint>(NumClutterPrimitives)
        });

        VkBufferMemoryBarrier objectDataBarrier = Utils.CreateBarrier(_primitiveDataBuffer.VkBuffer, VkAccessFlags.TransferWrite, VkAccessFlags.ShaderRead);
        VkBufferMemoryBarrier indirectionBarrier = Utils.CreateBarrier(_primitiveIndirectionBuffer.VkBuffer, VkAccessFlags.TransferWrite, VkAccessFlags.ShaderRead);
        // Both barriers go into one pipeline barrier call after both copies, so the two copies are
        // not serialised against each other.
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.ComputeShader, bufferMemoryBarriers: [objectDataBarrier, indirectionBarrier]);

        objectMappedMemory.Unmap();
        indirectionMappedMemory.Unmap();
    }

    /// <summary>
    /// Method builds the primitive draw parameters ready to become a vkdrawindirect commands, where we lose the instance count field.
    /// The ordering of the primitives within the draw is the same as the color shading loop.
    /// </summary>
    VkDrawIndexedIndirectCommand[] BuildIndirectDrawTemplate()
    {
        // One indexed draw per sorted primitive slot.
        VkDrawIndexedIndirectCommand[] template = new VkDrawIndexedIndirectCommand[_numClutterPrimitives];

        for (int i = 0; i < _numClutterPrimitives; i++)
        {
            // The atlas is indexed by original primitive, so each sorted slot is mapped back
            // first.
            int primSlot = _primitiveSlotToOriginalId[i];

            // InstanceCount and FirstInstance stay zero here. Only the index range and vertex
            // offset come from the atlas.
            template[i] = new VkDrawIndexedIndirectCommand
            {
                IndexCount = _ecotypeMeshAtlas.GetIndexCount(primSlot),
                InstanceCount = 0,
                FirstIndex = _ecotypeMeshAtlas.GetIndexOffset(primSlot),
                VertexOffset = _ecotypeMeshAtlas.GetVertexOffset(primSlot),
                FirstInstance = 0
            };
        }

        return template;
    }

    /// <summary>
    /// Marks a cell as needing its clutter exclusion parameters re-uploaded.
    /// </summary>
    public void QueueExclusionUpload(CubeCellGrid.Cell cell)
    {
        // Cells are only recorded here. The GPU write happens on the next UploadPendingExclusions.
        _pendingExclusionUploads.Add(cell);
    }

    /// <summary>
    /// Flushes all queued exclusion cell uploads.
    /// </summary>
    public void UploadPendingExclusions(CommandBuffer commandBuffer)
    {
        // An empty queue returns early, with no uploads and no barrier.
        if (_pendingExclusionUploads.Count == 0)
            return;

        bool anyUploaded = false;

        foreach (CubeCellGrid.Cell cell in _pendingExclusionUploads)
        {
            int bufferId = CubeCellGrid.GetBufferId(cell);

            // A negative buffer id means the grid gives the cell no buffer slot. The cell is
            // skipped, and the Clear below still drops it from the queue.
            if (bufferId < 0)
                continue;

            GroundClutterRenderer.UploadExclusionData(commandBuffer, CubeCellGrid.ExclusionsBuffer, bufferId, PlacementData.GetExclusionData(cell));
            anyUploaded = true;
        }

        // Cleared even for skipped cells. A cell with no buffer id would have to be queued again
        // to be retried.
        _pendingExclusionUploads.Clear();

        // A single barrier covers all uploads in this flush, and it is recorded only if something
        // was written.
        if (anyUploaded)
            GroundClutterRenderer.ExclusionUploadBarrier(commandBuffer, CubeCellGrid.ExclusionsBuffer);
    }

    /// <summary>
    /// Binds everything the color pass shares across draw runs. Afterwards only
    /// BindInstancingPipeline and the draw calls change per run.
    /// </summary>
    public void BindInstancingDescriptorSets(Viewport viewport, CommandBuffer commandBuffer, int frameIndex, ClutterViewResources viewResources)
    {
        Celestial nearbyCelestial = viewport.GetCamera().NearbyCelestial;

        SunShadowTechnique sunShadowTechnique = _planetRenderer.GetSunShadowRenderer();
        CascadedShadowSystem csmSystem = Program.GetCSMSystem();

        // Picks this frame's block of per-celestial uniform slots and then the nearby celestial's
        // slot. For example, 3 celestials, frame 1 and slot 2 give (3 * 1 + 2) * PlanetUboStride.
        ByteSize renderDynamicOffset = ((_planetRenderer.NumCelestials * frameIndex) + _planetRenderer.RenderUboSlot(nearbyCelestial)) * _planetRenderer.PlanetUboStride;
        ByteSize uvDynamicOffset = _planetRenderer.UvOffsetsBufferStride * frameIndex;

        // Uses pipeline 0's layout for every pipeline, which works because all color pipelines
        // share the same external set layouts. Vulkan reads the dynamic offsets in set order, so
        // the two lists must be reordered together.
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _opaqueColorRenderers[0].PipelineLayout, 1,
        [
            GlobalShaderBindings.DescriptorSet,
            nearbyCelestial.TextureSet,
            _planetRenderer.GetCloudShadowsRendererDescriptorSet(nearbyCelestial),
            _planetRenderer.TextureSystem.DescriptorSet,
            sunShadowTechnique.TerrainShadowMap.MainSet,
            csmSystem.DescriptorSet
        ],
        [
            GlobalShaderBindings.DynamicOffset(viewport.Index),
            renderDynamicOffset,
            uvDynamicOffset,
            frameIndex * CloudShadowRenderData.DynamicUboStride,
            sunShadowTechnique.TerrainMainDynamicOffset,
            csmSystem.DescriptorDynamicOffset.Value,
        ]);

        // One index buffer holds every primitive's indices. Each draw selects its range through
        // FirstIndex and VertexOffset from the template.
        commandBuffer.BindIndexBuffer(_ecotypeMeshAtlas.IndexBuffer, ByteSize.Zero, _ecotypeMeshAtlas.IndexBufferType);

        // Bind provided initial instance buffer.
        commandBuffer.BindVertexBuffer(0, viewResources.ReorderedTransformsIndicesBuffer);
        // Bindings 0 and 1 are the view's per-instance buffers. They change with the view passed
        // in, while the mesh bindings come from the atlas.
        commandBuffer.BindVertexBuffer(1, viewResources.ReorderedLodFadeProgressBuffer);

        commandBuffer.BindVertexBuffer(2, _ecotypeMeshAtlas.GetVertexBuffer(MeshAttribute.Position));
        commandBuffer.BindVertexBuffer(3, _ecotypeMeshAtlas.GetVertexBuffer(MeshAttribute.Normal));
        commandBuffer.BindVertexBuffer(4, _ecotypeMeshAtlas.GetVertexBuffer(MeshAttribute.Uv0));
    }

    /// <summary>
    /// pipelineId comes from a ClutterDrawCommand and indexes the same slot as _pipelineIdLookup.
    /// </summary>
    public void BindInstancingPipeline(CommandBuffer commandBuffer, int pipelineId)
    {
        _opaqueColorRenderers[pipelineId].BindToCommandBuffer(commandBuffer);
    }

    /// <summary>
    /// Pushes instancing rendering's push constants with the provided instancing data.
    /// </summary>
    public void PushInstancingConstants(CommandBuffer commandBuffer, GroundClutterRenderer.ClutterInstancingPushConstData instancingPushConstData)
    {
        // Pushed through pipeline 0's layout. Every color pipeline declares the same push constant
        // type and stages.
        commandBuffer.PushConstants(_opaqueColorRenderers[0].PipelineLayout, VkShaderStageFlags.Fragment | VkShaderStageFlags.Vertex, ByteSize.Zero, instancingPushConstData);
    }

    public void PushDepthConstants(CommandBuffer commandBuffer, GroundClutterRenderer.ClutterInstancingPushConstData instancingPushConstData)
    {
        // Same rule as the color push, but against the prepass layouts.
        commandBuffer.PushConstants(_opaqueDepthPrePassRenderers[0].PipelineLayout, VkShaderStageFlags.Fragment | VkShaderStageFlags.Vertex, ByteSize.Zero, instancingPushConstData);
    }

    public void PushCsmConstants(CommandBuffer commandBuffer, GroundClutterRenderer.ClutterCSMPushConstData csmPushConstData)
    {
        // The shadow pipelines declare the CSM push constant type instead of the instancing one.
        commandBuffer.PushConstants(_opaqueShadowDepthRenderers[0].PipelineLayout, VkShaderStageFlags.Fragment | VkShaderStageFlags.Vertex, ByteSize.Zero, csmPushConstData);
    }

    /// <summary>
    /// Same descriptor sets, offsets and vertex bindings as the color pass, bound against the
    /// prepass pipeline layout.
    /// </summary>
    public void BindDepthPrepassDescriptorSets(Viewport viewport, CommandBuffer commandBuffer, int frameIndex, ClutterViewResources viewResources)
    {
        Celestial nearbyCelestial = viewport.GetCamera().NearbyCelestial;

        SunShadowTechnique sunShadowTechnique = _planetRenderer.GetSunShadowRenderer();
        CascadedShadowSystem csmSystem = Program.GetCSMSystem();

        ByteSize renderDynamicOffset = ((_planetRenderer.NumCelestials * frameIndex) + _planetRenderer.RenderUboSlot(nearbyCelestial)) * _planetRenderer.PlanetUboStride;
        ByteSize uvDynamicOffset = _planetRenderer.UvOffsetsBufferStride * frameIndex;

        // The set list and offsets must stay in step with BindInstancingDescriptorSets and with
        // the ExternalSets order in CreateDepthPrePassRenderer.
        commandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Graphics,
            _opaqueDepthPrePassRenderers[0].PipelineLayout,
            1,
                [
                    GlobalShaderBindings.DescriptorSet,
                    nearbyCelestial.TextureSet,
                    _planetRenderer.GetCloudShadowsRendererDescriptorSet(nearbyCelestial),
                    _planetRenderer.TextureSystem.DescriptorSet,
                    sunShadowTechnique.TerrainShadowMap.MainSet,
                    csmSystem.DescriptorSet
                ],
                [
                    GlobalShaderBindings.DynamicOffset(viewport.Index),
                    renderDynamicOffset,
                    uvDynamicOffset,
                    frameIndex * CloudShadowRenderData.DynamicUboStride,
                    sunShadowTechnique.TerrainMainDynamicOffset,
                    csmSystem.DescriptorDynamicOffset.Value,
                ]);

        commandBuffer.BindIndexBuffer(_ecotypeMeshAtlas.IndexBuffer, ByteSize.Zero, _ecotypeMeshAtlas.IndexBufferType);

        commandBuffer.BindVertexBuffer(0, viewResources.ReorderedTransformsIndicesBuffer);
        commandBuffer.BindVertexBuffer(1, viewResources.ReorderedLodFadeProgressBuffer);

        commandBuffer.BindVertexBuffer(2, _ecotypeMeshAtlas.GetVertexBuffer(MeshAttribute.Position));
        commandBuffer.BindVertexBuffer(3, _ecotypeMeshAtlas.GetVertexBuffer(MeshAttribute.Normal));
        commandBuffer.BindVertexBuffer(4, _ecotypeMeshAtlas.GetVertexBuffer(MeshAttribute.Uv0));
    }

    /// <summary>
    /// Only pipelineId is used. The viewport and frame index do not change which pipeline is bound.
    /// </summary>
    public void BindDepthPrepassPipeline(Viewport viewport, CommandBuffer commandBuffer, int frameIndex, int pipelineId)
    {
        _opaqueDepthPrePassRenderers[pipelineId].BindToCommandBuffer(commandBuffer);
    }

    /// <summary>
    /// Binds the shadow pass's three external sets, sets the depth bias and binds only the vertex
    /// streams the shadow pass uses.
    /// </summary>
    public void BindCsmDescriptorSets(Viewport viewport, CommandBuffer commandBuffer, int frameIndex, ClutterViewResources viewResources)
    {
        CascadedShadowSystem csmSystem = Program.GetCSMSystem();

        // Uses the pipeline with Globals (0), CSM (1), Textures (2)
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _opaqueShadowDepthRenderers[0].PipelineLayout, 1,
        [
            GlobalShaderBindings.DescriptorSet,
            csmSystem.DescriptorSet,
            _planetRenderer.TextureSystem.DescriptorSet,
        ],
        [
            GlobalShaderBindings.DynamicOffset(viewport.Index),
            csmSystem.DescriptorDynamicOffset.Value,
        ]);

        // Depth bias is a dynamic state in the shadow pipelines, so it must be set before drawing.
        // Here the same CSM value is used as both the constant and the slope factor, with a clamp
        // of 0.
        commandBuffer.SetDepthBias(csmSystem.CurrentSettings.VkDepthBias, 0, csmSystem.CurrentSettings.VkDepthBias);

        commandBuffer.BindIndexBuffer(_ecotypeMeshAtlas.IndexBuffer, ByteSize.Zero, _ecotypeMeshAtlas.IndexBufferType);

        // Only bindings 0, 2 and 4 are bound: instance transform indices, positions and UV0.
        commandBuffer.BindVertexBuffer(0, viewResources.ReorderedTransformsIndicesBuffer);

        commandBuffer.BindVertexBuffer(2, _ecotypeMeshAtlas.GetVertexBuffer(MeshAttribute.Position));
        commandBuffer.BindVertexBuffer(4, _ecotypeMeshAtlas.GetVertexBuffer(MeshAttribute.Uv0));
    }

    /// <summary>
    /// As with the other pipeline binders, only pipelineId chooses what is bound.
    /// </summary>
    public void BindCsmDepthPipeline(Viewport viewport, CommandBuffer commandBuffer, int frameIndex, int pipelineId)
    {
        _opaqueShadowDepthRenderers[pipelineId].BindToCommandBuffer(commandBuffer);
    }

    /// <summary>
    /// Shadow caster pipeline for one flag set, rendered into the cascaded shadow system's pass. It
    /// uses the smaller external set list and the CSM push constants.
    /// </summary>
    SimpleGraphicsPipeline CreateShadowDepthRenderer(GroundClutterMaterialReference material, Core.Renderer renderer)
    {
        var device = renderer.Device;

        var depthPipeline = new SimpleGraphicsPipeline(device);

        GroundClutterMaterialReference.PipelineFlags pipelineFlags = material.CreatePipelineFlags();

        var compileOptions = ShaderModuleUtils.CloneDefaultCompileOptions();
        // The third argument turns alpha-to-coverage off in the macros, which matches
        // AlphaToCoverageEnable being false below.
        GroundClutterMaterialReference.PopulateShaderMacrosFromFlags(ref compileOptions, pipelineFlags, false);
        depthPipeline.CompileOptions = compileOptions;

        Utils.SetShaderFromMod(depthPipeline, device, "ClutterShadowPassSolid", true);
        Utils.SetShaderFromMod(depthPipeline, device, "ClutterShadowPassFrag", true);

        // Only the transform buffer and the sampler are bound in the pipeline's own set.
        depthPipeline.SetBuffer(0, CubeCellGrid.OutEgoTransformsBuffer.VkBuffer, VK.WHOLE_SIZE, ByteSize.Zero);
        depthPipeline.SetSampler(4, _linearRepeatAnisoSampler);

        depthPipeline.CreateVertexInput(5, 5)
            .AddAttributeBinding<uint>(0, 0, VkVertexInputRate.Instance)
            .AddAttributeBinding<float>(1, 1, VkVertexInputRate.Instance)
            .AddAttributeBinding<float3>(2, 2, VkVertexInputRate.Vertex)
            .AddAttributeBinding<float3>(3, 3, VkVertexInputRate.Vertex)
            .AddAttributeBinding<float2>(4, 4, VkVertexInputRate.Vertex);

        depthPipeline.SetPushConstant<GroundClutterRenderer.ClutterCSMPushConstData>(VkShaderStageFlags.Fragment | VkShaderStageFlags.Vertex);

        CascadedShadowSystem csmSystem = Program.GetCSMSystem();

        // This order must match the set list in BindCsmDescriptorSets.
        VkDescriptorSetLayout[] csmSetLayouts =
        [
            GlobalShaderBindings.DescriptorSetLayout,
            csmSystem.DescriptorSetLayout,
            _planetRenderer.TextureSystem.Layout
        ];

        depthPipeline.ExternalSets = csmSetLayouts;

        depthPipeline.CreationSettings.AlphaToCoverageEnable = false;
        // Unlike the prepass's GreaterOrEqual, the shadow pass tests with Less.
        depthPipeline.CreationSettings.DepthStencilState.Value.DepthCompareOp = VkCompareOp.Less;
        depthPipeline.CreationSettings.RasterizationState.Value.CullMode = EnumEx.IsSet((int)pipelineFlags, (int)GroundClutterMaterialReference.PipelineFlags.DoubleSided) ? VkCullModeFlags.None : VkCullModeFlags.Back;
        // The bias values come from the CSM settings, set in BindCsmDescriptorSets.
        depthPipeline.CreationSettings.RasterizationState.Value.DepthBiasEnable = true;
        // Adding DepthBias to the dynamic states is why BindCsmDescriptorSets must call
        // SetDepthBias before drawing.
        depthPipeline.CreationSettings.DynamicStates = [VkDynamicState.Viewport, VkDynamicState.Scissor, VkDynamicState.DepthBias];

        depthPipeline.CreateLayoutsAndSets(_descriptorPool);
        // Built against the cascaded shadow system as its pass info.
        depthPipeline.RecreatePipeline(csmSystem, null);

        return depthPipeline;
    }

    /// <summary>
    /// Call when the vk device lost or swap chain is invalidated.
    /// </summary>
    public unsafe void RebuildFrameResources(DeviceEx device)
    {
        // Reconfigures and recreates all three pipelines of each flag set in place. The pipeline
        // objects and their ids stay the same, so existing draw commands remain valid.
        foreach (var kvp in _pipelineIdLookup)
        {
            GroundClutterMaterialReference.PipelineFlags pipelineFlags = kvp.Key;
            int pipelineId = kvp.Value;

            // Read again on each rebuild, so a prepass that gained or lost its color attachment
            // changes the blend and alpha-to-coverage state here.
            bool hasColorAttachment = HasPrePassColorAttachment;

            bool hasAlphaToCoverage = EnumEx.IsSet((int)pipelineFlags, (int)GroundClutterMaterialReference.PipelineFlags.UseOpacityTexture);
            hasAlphaToCoverage &= hasColorAttachment; // Only use a2c when there's somewhere for it to write to.

            SimpleGraphicsPipeline colorRenderer = _opaqueColorRenderers[pipelineId];
            SimpleGraphicsPipeline depthPrePassRenderer = _opaqueDepthPrePassRenderers[pipelineId];
            SimpleGraphicsPipeline shadowDepthRenderer = _opaqueShadowDepthRenderers[pipelineId];

            // Must agree with the hasAlphaToCoverage macro passed to the prepass shaders below.
            depthPrePassRenderer.CreationSettings.AlphaToCoverageEnable = hasAlphaToCoverage;
            depthPrePassRenderer.CreationSettings.ColorBlendState.Value.AttachmentCount = hasColorAttachment ? 1 : 0;
            depthPrePassRenderer.CreationSettings.ColorBlendState.Value.Attachments = hasColorAttachment ? _depthBlendState : null;

            // The shadow pass never uses alpha-to-coverage.
            shadowDepthRenderer.CreationSettings.AlphaToCoverageEnable = false;

            var compileOptions = ShaderModuleUtils.CloneDefaultCompileOptions();
            GroundClutterMaterialReference.PopulateShaderMacrosFromFlags(ref compileOptions, pipelineFlags);
            colorRenderer.CompileOptions = compileOptions;

            Utils.SetShaderFromMod(colorRenderer, device, "ClutterSolidVert", true);
            Utils.SetShaderFromMod(colorRenderer, device, "ClutterSolidFrag", true);

            // Cleared before being set again, so the shadow filter setting is read fresh and only
            // the current value is applied.
            colorRenderer.ClearSpecializationConstants();
            int shadowFilter = (int)GameSettings.GetCascadedShadowMapFilter();
            colorRenderer.SetSpecializationConstant(VkShaderStageFlags.Fragment, 10, ref shadowFilter);

            var depthCompileOptions = ShaderModuleUtils.CloneDefaultCompileOptions();
            GroundClutterMaterialReference.PopulateShaderMacrosFromFlags(ref depthCompileOptions, pipelineFlags, hasAlphaToCoverage: hasAlphaToCoverage);
            depthPrePassRenderer.CompileOptions = depthCompileOptions;

            Utils.SetShaderFromMod(depthPrePassRenderer, device, "ClutterDepthPassSolid", true);
            Utils.SetShaderFromMod(depthPrePassRenderer, device, "ClutterDepthPassSolidFrag", true);

            // Reuses the color compile options, which were built without the alpha-to-coverage
            // argument.
            shadowDepthRenderer.CompileOptions = compileOptions;

            Utils.SetShaderFromMod(shadowDepthRenderer, device, "ClutterShadowPassSolid", true);
            Utils.SetShaderFromMod(shadowDepthRenderer, device, "ClutterShadowPassFrag", true);

            // Each pipeline is recreated against its own pass: the main pass, the depth-only
            // prepass, or the cascaded shadow system.
            colorRenderer.RecreatePipeline(_renderPassInfo, null);
            depthPrePassRenderer.RecreatePipeline(Program.DepthOnlyPrePass.PassInfo, null);
            shadowDepthRenderer.RecreatePipeline(Program.Instance.CascadedShadowSystem, null);
        }
    }

    /// <summary>
    /// Gets the bounding sphere radius for a sub-mesh at a specific index
    /// </summary>
    public double GetBoundingSphereRadius(int subMeshIndex)
    {
        // The index is an atlas sub-mesh index, which is the original primitive order, not a
        // sorted slot.
        return _ecotypeMeshAtlas.GetBoundingSphereRadius(subMeshIndex);
    }

    /// <summary>
    /// Finds the maximum bounding sphere radius among all sub-meshes in the ecotype.
    /// This represents the exact radius needed to enclose any primitive of the object.
    /// </summary>
    /// <returns>The maximum radius</returns>
    public double GetMaxBoundingSphereRadius(bool applyScale)
    {
        // Scans every sub-mesh, so the result is the largest over all objects and LODs, not per
        // object as in ObjectBoundingSphereRadii.
        int subMeshCount = _ecotypeMeshAtlas.SubMeshCount;

        double maxRadius = 0;

        for (int i = 0; i < subMeshCount; i++)
        {
            maxRadius = Math.Max(maxRadius, _ecotypeMeshAtlas.GetBoundingSphereRadius(i));
        }

        // Scales by the largest axis of the placement maximum scale. For example, a max scale of
        // (1, 2, 1.5) doubles the radius.
        if (applyScale)
        {
            double3 maxScale = _ecotypeReference.Placement.MaxScale.ToDouble3();
            maxRadius *= double.Max(maxScale.X, double.Max(maxScale.Y, maxScale.Z));
        }

        return maxRadius;
    }

    /// <summary>
    /// Returns approximate vram usage of clutter renderer stuff
    /// </summary>
    public ByteSize GetVramUsageBytes()
    {
        ByteSize bytesAllocated = ByteSize.Zero;

        // Entries are null before BuildRenderResources finishes, so they are skipped rather than
        // counted.
        foreach (var viewResource in ViewResources)
        {
            if (viewResource != null)
                bytesAllocated += viewResource.GetVramUsageBytes();
        }

        bytesAllocated += CubeCellGrid.GetVramUsageBytes();
        bytesAllocated += _ecotypeMeshAtlas.GetVramUsageBytes();

        return bytesAllocated;
    }

    /// <summary>
    /// Pipelines are released before the descriptor pool they took sets from, and before the
    /// sampler and buffers they reference. It does not wait for the GPU; DisposeImmediate does that
    /// first.
    /// </summary>
    public void DestroyFrameResources()
    {
        foreach (SimpleGraphicsPipeline pipeline in _opaqueColorRenderers)
            pipeline.Dispose();

        foreach (SimpleGraphicsPipeline pipeline in _opaqueDepthPrePassRenderers)
            pipeline.Dispose();

        foreach (SimpleGraphicsPipeline pipeline in _opaqueShadowDepthRenderers)
            pipeline.Dispose();

        foreach (ClutterViewResources view in ViewResources)
        {
            if (view == null)
            {
                continue;
            }

            view.Dispose();
        }

        // These buffers and MaterialIdsBuffer only exist after BuildRenderResources, which must
        // have run before this is called.
        _primitiveDataBuffer.Dispose();
        _primitiveIndirectionBuffer.Dispose();

        CubeCellGrid.Dispose();

        _descriptorPool.Dispose();
 
        MaterialIdsBuffer.Dispose();

        // The sampler is a raw Vulkan handle, so it is destroyed through the device rather than
        // disposed.
        _renderer.Device.DestroySampler(_linearRepeatAnisoSampler);

        _ecotypeMeshAtlas.Dispose();
    }

    public void DisposeImmediate()
    {
        // Ensure all command lists are done executing to avoid deleting critical state
        _renderer.Device.WaitIdle();
        DestroyFrameResources();
    }

    public void Dispose()
    {
        // Unlike DisposeImmediate, this does not wait for the device. The caller must make sure no
        // submitted work still uses these resources.
        DestroyFrameResources();
    }
}
