/*
 * Keeps the physics side of one ground-clutter ecotype on a celestial body: simulation collider
 * shapes for every clutter object at 16 scale steps, and CPU copies of the per-cell instance
 * records that a GPU compute pass places on the terrain. The constructor builds the cell grid and
 * the collider shapes. Each frame, UpdateGroundClutter reads back the records held for this frame
 * slot, releases unloaded cells, grows the GPU buffers when the grid needs more cells, uploads
 * queued exclusion masks and then calls GenerateGroundClutter with the newly loaded cells.
 * Per-frame resources are indexed by frameIndex, so a slot's host-visible buffers are only touched
 * when that slot comes around again. Callers fetch a cell's instances with TryGetCellData, and
 * each instance's colliders and mass with GetColliders and GetMass, keyed by object id and scale
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN;
using DORDEREN.Rendering;
using RenderCore.Mesh;
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuUtilities.Memory;

namespace DORDEREN;

public partial class ClutterEcotypePhysicalData : IDisposable
{
    public const string Name = "Ground Clutter Collisions";

    /// <summary>
    /// Cell grid over the body's surface; each loaded cell holds a buffer id that indexes that
    /// cell's slice of the count, record and exclusion storage below.
    /// </summary>
    public readonly MultiCubeCellGrid VesselGrid;
    public readonly Celestial Celestial;
    public readonly ClutterEcotypeReference EcotypeReference;
    public readonly SimpleVkMeshAtlas MeshAtlas;
    public readonly GroundClutterPlacementData PlacementData;

    /// <summary>
    /// Indexed by objectId * 16 + scaleId; each entry names a run of _colliderPrimitives, which is
    /// empty when the object has no colliders or the ecotype's collision type is None.
    /// </summary>
    public ObjectColliderPrimitiveInfo[] PrimitiveData;
    /// <summary>
    /// Flat list of collider entries; a single-collider object adds one plain shape per scale step
    /// and a multi-collider object adds one compound per scale step.
    /// </summary>
    private ColliderPrimitiveData[] _colliderPrimitives;

    /// <summary>
    /// Shape handles added to the simulation, kept so Dispose can remove them; compounds are
    /// removed recursively there.
    /// </summary>
    private readonly List<TypedIndex> _primitiveShapes = [];
    private readonly List<TypedIndex> _compoundShapes = [];

    /// <summary>
    /// Range that GetScale interpolates; only the X components of the placement's scales are used,
    /// so scaling is uniform.
    /// </summary>
    private readonly double _minScale;
    private readonly double _maxScale;

    private readonly float[] _objectBoundingSphereRadii;

    private readonly Core.Renderer _renderer;
    private readonly PlanetRenderer _planetRenderer;

    /// <summary>
    /// Object count per cell buffer id, filled by ReadbackGroundClutter and set to zero on unload.
    /// </summary>
    public int[] EcotypeCountData;
    /// <summary>
    /// 256 (16 * 16) record slots per cell buffer id; only the first EcotypeCountData[id] slots of
    /// a cell are valid.
    /// </summary>
    public CollisionData[] EcotypeCollisionData;

    /// <summary>
    /// One entry per frame slot: -1 means that slot's readback and generate buffers match the
    /// current capacity, and any other value means ProcessPendingReallocations still has to rebuild
    /// them.
    /// </summary>
    private int[] _reallocationCellCounts;

    /// <summary>
    /// Per frame slot, the (cell, buffer id) pairs whose GPU results ReadbackGroundClutter copies
    /// out the next time that slot is updated; the id is kept so that a cell whose id has since
    /// changed is skipped.
    /// </summary>
    private HashSet<(CubeCellGrid.Cell, int)>[] _idsGeneratedThisFrame;

    public GroundClutterRenderer.GeneratePushConstData GeneratePushConstant;
    /// <summary>
    /// Arrays here hold one buffer per frame in flight; the single buffers below are shared by all
    /// slots and are replaced as a whole by Reallocate.
    /// </summary>
    private BufferEx[] _planetMatricesUbos;
    private BufferEx[] _generateCellDataBuffers;
    public BufferEx CellObjectCountsBuffer;
    public BufferEx OutCcfPositionsBuffer;
    public BufferEx ExclusionsBuffer;
    public BufferEx HeightAndGradientBuffer;
    public BufferEx CcfDirectionsBuffer;
    public BufferEx[] ReadbackCcfPositionsBuffers;
    public BufferEx[] ReadbackCountsBuffers;
    public BufferEx EcotypeInfoBuffer;

    public DescriptorPoolEx _generateDescriptorPool;
    public VkDescriptorSet[] GenerateDescriptorSets;
    public DescriptorSetLayoutEx GenerateDescriptorSetLayout;
    
    public MappedMemory[] ReadbackCcfPositionsMemory;
    public MappedMemory[] ReadbackObjectCountsMemory;
    public MappedMemory[] GenerateCellDataMemory;
    private MappedMemory[] _generateUboMemory;

    /// <summary>
    /// A set, so a cell that is queued several times before a flush is uploaded only once.
    /// </summary>
    private readonly HashSet<CubeCellGrid.Cell> _pendingExclusionUploads = [];

    // Queues an exclusion-buffer rewrite for a cell. Flushed by UploadPendingExclusions.
    public void QueueExclusionUpload(CubeCellGrid.Cell cell) {
        _pendingExclusionUploads.Add(cell);
    }

    // Writes the queued cells' exclusion masks into ExclusionsBuffer, then barriers for compute reads.
    public void UploadPendingExclusions(CommandBuffer commandBuffer) {
        // An empty queue records neither uploads nor a barrier.
        if (_pendingExclusionUploads.Count == 0) return;
        bool uploaded = false;
        foreach (CubeCellGrid.Cell cell in _pendingExclusionUploads) {
            int bufferId = VesselGrid.GetBufferId(cell);
            if (bufferId < 0) continue; // unloaded since queueing
            GroundClutterRenderer.UploadExclusionData(commandBuffer, ExclusionsBuffer, bufferId, PlacementData.GetExclusionData(cell));
            uploaded = true;
        }
        // The queue is cleared even when cells were skipped, so an unloaded cell is not retried.
        _pendingExclusionUploads.Clear();
        // The barrier is recorded only when at least one upload was recorded, so a queue that
        // holds only unloaded cells adds no pipeline work.
        if (uploaded) {
            GroundClutterRenderer.ExclusionUploadBarrier(commandBuffer, ExclusionsBuffer);
        }
    }

    /// <summary>
    /// Current cell capacity of the grid; the per-cell buffers and arrays are sized as multiples of
    /// it.
    /// </summary>
    public int NUM_CELLS => VesselGrid.NumCells;

    public ClutterEcotypePhysicalData(
        Core.Renderer renderer,
        PlanetRenderer planetRenderer,
        Celestial celestial,
        ClutterEcotypeReference ecotypeReference,
        SimpleVkMeshAtlas meshAtlas,
        float[] objectBoundingSphereRadii,
        double maxBoundingSphereRadius,
        GroundClutterPlacementData placementData
    ) {
        _objectBoundingSphereRadii = objectBoundingSphereRadii;
        _renderer = renderer;
        _planetRenderer = planetRenderer;
        Celestial = celestial;
        EcotypeReference = ecotypeReference;
        MeshAtlas = meshAtlas;
        PlacementData = placementData;

        _minScale = ecotypeReference.Placement.MinScale.ToDouble3().X;
        _maxScale = ecotypeReference.Placement.MaxScale.ToDouble3().X;

        double minDeltaAltitude = 0.5 * ecotypeReference.Placement.ObjectSeparation;

        VesselGrid = new MultiCubeCellGrid(
            celestial.MeanRadius,
            ecotypeReference.Placement.ObjectSeparation,
            maxBoundingSphereRadius + minDeltaAltitude
        );

        VesselGrid.Init();

        PopulateColliderPrimitives();
    }

    /// <summary>
    /// Builds collider entries for every (object, scale) pair while holding the simulation's shape
    /// lock. Example: 3 objects give 48 PrimitiveData entries; an object with two colliders adds
    /// one compound per scale step (16 compounds), while an object with one collider adds 16 scaled
    /// primitives.
    /// </summary>
    public void PopulateColliderPrimitives()
    {
        using ShapesUnlock shapesUnlock = ConstraintSim.UnlockShapes();

        var objects = EcotypeReference.ClutterObjects;
        const int scaleCount = 16;
        PrimitiveData = new ObjectColliderPrimitiveInfo[objects.Count * scaleCount];
        // Reset before the early return so that, for a non-collideable ecotype, every
        // PrimitiveData entry stays zero and GetColliders slices zero items from offset 0.
        _colliderPrimitives = [];

        // With no collision type the method stops here, so no shapes and no compound builder are
        // created.
        if (EcotypeReference.CollisionType.Type == ClutterEcotypePhysicalData.CollisionType.None) return;

        var shapes = shapesUnlock.Shapes;

        // The widest object sets the compound builder's capacity; if no object has more than one
        // collider, no builder is made.
        int largestShapeSize = 0;
        foreach (var obj in objects)
        {
            largestShapeSize = Math.Max(largestShapeSize, obj.Colliders.Count);
        }

        List<ColliderPrimitiveData> prims = [];

        // Left as default when unused; the Dispose below is guarded by the same test.
        CompoundBuilder compoundBuilder = largestShapeSize > 1 ? new(
            shapesUnlock.BufferPool, shapes, largestShapeSize
        ) : default;

        for (int i = 0; i < objects.Count; ++i)
        {
            List<ColliderTemplate> colliders = objects[i].Colliders;

            // Missing colliders or mass only produce a warning; the object still gets its
            // PrimitiveData entries, with empty runs when there are no colliders.
            if (colliders.Count == 0) {
                DefaultCategory.Log.Warning(
                    "Clutter object " + objects[i].Id
                    + " is within a collideable ecotype (" + EcotypeReference.Name
                    + ") but defines no colliders"
                );
            }

            if (objects[i].MassKg <= 0) {
                DefaultCategory.Log.Warning(
                    "Clutter object " + objects[i].Id
                    + " is within a collideable ecotype (" + EcotypeReference.Name
                    + ") but has no mass"
                );
            }

            // Colliders are built once for each scale step of the object.
            for (int scaleId = 0; scaleId < scaleCount; ++scaleId)
            {
                double scale = GetScale((uint) scaleId);
                // Taken before anything is added, so the run length stored below is what this
                // scale step appended: 1, or 0 for an object with no colliders.
                int firstCollider = prims.Count;

                // A lone collider stays a plain shape, and the entry carries its local pose.
                if (colliders.Count == 1)
                {
                    var collider = colliders[0];
                    var primitive = collider.CreateScaledShape(in shapesUnlock, scale);
                    _primitiveShapes.Add(primitive);
                    prims.Add(new ColliderPrimitiveData
                    {
                        Handle = primitive,
                        LocalPosition = ColliderPosition(collider, scale),
                        LocalRotation = QuaternionEx.CreateFromXyzRadians(collider.Collider2Asmb)
                    });
                }
                else if (colliders.Count > 1)
                {
                    // Several colliders are merged into one kinematic compound whose children
                    // carry the local poses, so the entry itself sits at the origin with identity
                    // rotation.
                    foreach (var collider in colliders)
                    {
                        var prim = collider.CreateScaledShape(in shapesUnlock, scale);
                        var pose = new RigidPose(ColliderPosition(collider, scale).ToBepu(), QuaternionEx.CreateFromXyzRadians(collider.Collider2Asmb).ToBepu());
                        compoundBuilder.AddForKinematic(prim, ref pose, 0f);
                    }

                    compoundBuilder.BuildKinematicCompound(out var children);
                    // Reset clears the builder for the next scale step or object; the children
                    // buffer produced by the build is handed to the new Compound.
                    compoundBuilder.Reset();
                    var compound = shapes.Add<Compound>(new(children));
                    _compoundShapes.Add(compound);
                    prims.Add(new ColliderPrimitiveData
                    {
                        Handle = compound,
                        LocalPosition = double3.Zero,
                        LocalRotation = doubleQuat.Identity
                    });
                }
                // Stored for every scale step, even when nothing was added.
                PrimitiveData[i * scaleCount + scaleId] = new()
                {
                    FirstCollider = firstCollider,
                    ColliderCount = prims.Count - firstCollider
                };
            }
        }

        if (largestShapeSize > 1) compoundBuilder.Dispose();

        // Copied into an array so that GetColliders can slice it as a span.
        _colliderPrimitives = [.. prims];
        DefaultCategory.Log.Info("Ecotype " + EcotypeReference.Name
            + ": built " + _primitiveShapes.Count + " collider shapes and "
            + _compoundShapes.Count + " compounds across "
            + objects.Count + " objects and " + scaleCount + " scales");
    }

    // Collider placement in assembly axes: its location plus its shape offset rotated into
    // assembly axes, scaled with the object.
    private static double3 ColliderPosition(ColliderTemplate collider, double scale)
    {
        var shapeOffset = collider.ShapeOffsetCollider;
        if (shapeOffset != double3.Zero)
            shapeOffset = shapeOffset.Transform(QuaternionEx.CreateFromXyzRadians(collider.Collider2Asmb));

        // Example: LocationAsmb (1, 0, 0) with a zero shape offset at scale 2 gives (2, 0, 0).
        return (collider.LocationAsmb.ToDouble3() + shapeOffset) * scale;
    }

    /// <summary>
    /// Maps scale ids 0..15 linearly onto [_minScale, _maxScale]; ids above 15 extrapolate because
    /// the interpolation is not clamped. Example: min 0.5, max 2, id 5 gives t = 1/3 and a scale of
    /// 0.5 + 1.5 / 3 = 1.0.
    /// </summary>
    public double GetScale(uint scaleId)
    {
        // this gets us [0,1]
        double scaleNormalized = scaleId / 15.0;
        return double.Lerp(_minScale, _maxScale, scaleNormalized);
    }

    public ReadOnlySpan<ColliderPrimitiveData> GetColliders(uint objectId, uint scaleId)
    {
        // Uses the same 16-per-object layout as PopulateColliderPrimitives; for example, object 2
        // at scale 3 reads entry 35.
        ref var info = ref PrimitiveData[objectId * 16 + scaleId];
        return _colliderPrimitives.AsSpan(info.FirstCollider, info.ColliderCount);
    }

    public double GetMass(uint objectId, uint scaleId)
    {
        // Mass comes from the ecotype reference at the interpolated scale, not from the colliders,
        // so an object with no colliders still reports a mass.
        return EcotypeReference.GetMass((int) objectId, GetScale(scaleId));
    }

    public bool TryGetCellData(CubeCellGrid.Cell cell, out ReadOnlySpan<CollisionData> instances)
    {
        // A negative id means the cell is not loaded; this is reported as false with an empty
        // span.
        int slickId = VesselGrid.GetBufferId(cell);
        if (slickId < 0) {
            instances = default;
            return false;
        }
        // Example: buffer id 3 holding 10 objects spans EcotypeCollisionData[768..777].
        instances = new(EcotypeCollisionData, slickId * 16 * 16, EcotypeCountData[slickId]);
        return true;
    }

    /// <summary>
    /// Upload ecotype info buffer
    /// </summary>
    public void PopulateEcotypeDataBuffer(
        StagingPool stagingPool,
        CommandBuffer commandBuffer
    ) {
        // Writes one EcotypeData through a mapped staging buffer, copies it into
        // EcotypeInfoBuffer, and orders the copy before compute-shader reads recorded later in
        // this command buffer.
        var buf = EcotypeInfoBuffer;
        var tempBuf = stagingPool.AddStagingBuffer(ByteSize.Of<ClutterCubeCellGrid.EcotypeData>());
        var mbuf = tempBuf.Map();
        mbuf.AsSpan<ClutterCubeCellGrid.EcotypeData>()[0] = PlacementData.BuildEcotypeData();

        commandBuffer.CopyBuffer(tempBuf.VkBuffer, buf.VkBuffer, new VkBufferCopy{
            SrcOffset = ByteSize.Zero,
            DstOffset = ByteSize.Zero,
            Size = ByteSize.Of<ClutterCubeCellGrid.EcotypeData>(),
        });

        var postUboBufferCopyBarrier = Rendering.Utils.CreateBarrier(
            buf.VkBuffer,
            VkAccessFlags.TransferWrite,
            VkAccessFlags.ShaderRead
        );

        // Transfer-to-compute barrier: compute shaders read EcotypeInfoBuffer only after the copy
        // has written it.
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.Transfer,
            VkPipelineStageFlags.ComputeShader,
            bufferMemoryBarriers: [postUboBufferCopyBarrier]
        );

        mbuf.Unmap();
    }
    
    /// <summary>
    /// Runs the ground-clutter update, then the collider debug draw when either static debug flag
    /// is set.
    /// </summary>
    public void OnFrame(Viewport viewport, int frameIndex, CommandBuffer commandBuffer, ReadOnlySpan<double3> planetDirs, ReadOnlySpan<double> bounds)
    {
        UpdateGroundClutter(
            viewport, frameIndex, commandBuffer, planetDirs, bounds
        );
        
        // Draw debug colliders
        if (DebugDrawColliders || DebugDrawBoundingSpheres)
            DrawColliders();
    }

    /// <summary>
    /// Order matters: readback must read this slot's host buffers before
    /// ProcessPendingReallocations replaces them, and the slot's id set is cleared only after
    /// readback and before generation runs for this frame.
    /// </summary>
    public void UpdateGroundClutter(
        Viewport viewport, int frameIndex, CommandBuffer commandBuffer, ReadOnlySpan<double3> planetDirs, ReadOnlySpan<double> bounds
    ) {
        // A non-collideable ecotype does no per-frame work: no readback, upload or generation.
        if (!EcotypeReference.Collideable) {
            return;
        }

        // If height content changed since clutter was last placed, drop all generated cells for
        // MaxFramesInFlight frames so they regenerate against the new surface.
        int heightContentVersion = _planetRenderer.TextureStreamer?.GetHeightContentVersion(Celestial) ?? 0;
        // Example with MaxFramesInFlight 2: a change seen in frame N sets the countdown to 2, and
        // frames N+1 and N+2 each drop every loaded cell. A version that changes every frame keeps
        // resetting the countdown, so invalidation waits until the version settles.
        if (heightContentVersion != _lastHeightContentVersion) {
            _lastHeightContentVersion = heightContentVersion;
            _heightContentResnapCountdown = _renderer.MaxFramesInFlight;
        } else if (_heightContentResnapCountdown > 0) {
            InvalidateGeneratedClutter();
            --_heightContentResnapCountdown;
        }

        // Update the loaded cell set; this may require larger buffers.
        bool requiresBufferResize = VesselGrid.Update(
            planetDirs, bounds,
            out var newCells,
            out var cellsToUnload,
            out int newCellCount
        );

        // Reading back the data:
        ReadbackGroundClutter(frameIndex);

        // Unload the unused resources
        UnloadGroundClutter(CollectionsMarshal.AsSpan(cellsToUnload));

        // Finish disposing anything that frame doesn't use anymore
        FlushPendingDisposals(frameIndex);

        // Example: a capacity of 64 with 150 cells needed doubles to 128, then to 256.
        if (requiresBufferResize) {
            // Double the cell count until it holds newCellCount
            int newNumCells = NUM_CELLS;
            while (newNumCells < newCellCount) newNumCells *= 2;
            Reallocate(frameIndex, commandBuffer, newNumCells);
            // The grid is queried again after growing, which replaces the new-cell and unload
            // lists that the first Update produced.
            VesselGrid.UpdateAfterResize(out newCells, out cellsToUnload);
        }

        // Also rebuilds this slot's buffers in the same frame that Reallocate ran, because
        // Reallocate marks every slot.
        ProcessPendingReallocations(frameIndex, commandBuffer);

        // Upload exclusion masks queued since the last frame.
        UploadPendingExclusions(commandBuffer);

        // Readback done, clear for this run
        _idsGeneratedThisFrame[frameIndex].Clear();
        
        GenerateGroundClutter(
            viewport, commandBuffer, frameIndex, CollectionsMarshal.AsSpan(newCells)
        );
    }

    /// <summary>
    /// Rebuilds a rotation from its x, y and z parts, as stored in CollisionData.RotationQuat.
    /// Example: (0, 0, 0.6) gives w = sqrt(1 - 0.36) = 0.8. The clamp keeps float rounding that
    /// pushes the sum above 1 from producing NaN.
    /// </summary>
    public static doubleQuat ReconstructQuat(float3 xyz)
    {
        // assume the quat is unit, and take the non negative w
        var sq = (double) xyz.X * xyz.X + (double) xyz.Y * xyz.Y + (double) xyz.Z * xyz.Z;
        var w = Math.Sqrt(Math.Max(1.0 - sq, 0.0));
        return QuaternionEx.NormalizedOrIdentity(new doubleQuat(xyz.X, xyz.Y, xyz.Z, w));
    }

    /// <summary>
    /// Drops every loaded cell: counts go to zero, buffer ids go back onto the grid's free stack,
    /// and the loaded set is emptied.
    /// </summary>
    public void InvalidateGeneratedClutter()
    {
        if (VesselGrid.loadedCells.Count == 0) return;
        // Copied to an array because UnloadGroundClutter takes a span and the set is cleared
        // afterwards.
        var cells = VesselGrid.loadedCells.ToArray();
        UnloadGroundClutter(cells);
        foreach (var cell in cells) {
            VesselGrid.AvailableBufferBlockIDs.Push(cell.GetBufferId());
        }
        VesselGrid.loadedCells.Clear();
    }

    // Which height-content version the loaded set was placed against (see UpdateGroundClutter).
    private int _lastHeightContentVersion;
    private int _heightContentResnapCountdown;

    /// <summary>
    /// Releases cells by zeroing their counts, so TryGetCellData yields an empty span for that id
    /// until new records are read back; the record slots still hold the old data.
    /// </summary>
    public void UnloadGroundClutter(ReadOnlySpan<CubeCellGrid.Cell> cellsToUnload)
    {
        for (int i = 0; i < cellsToUnload.Length; ++i)
        {
            CubeCellGrid.Cell cell = cellsToUnload[i];
            int bufferId = cell.GetBufferId();
            if (bufferId < 0)
                DefaultCategory.Log.Error("Attempted to unload a cell with an invalid buffer ID: " + cell.GetBufferId());

            int id = cell.GetBufferId();
            EcotypeCountData[id] = 0; // don't actually destroy/dealloc, because reallocation is a pain, so make count 0.
            _bufferIdsInUse.Remove(id);
        }
    }

    /// <summary>
    /// Copies the GPU results recorded for this slot into EcotypeCountData and EcotypeCollisionData
    /// cell by cell, using the same 256-slots-per-id layout on both sides.
    /// </summary>
    public void ReadbackGroundClutter(int frameIndex)
    {
        int readbackCount = _idsGeneratedThisFrame[frameIndex].Count;
        if (readbackCount == 0) return;

        var device = _renderer.Device;
        // Invalidate mapped memory so a host reader sees GPU writes from the previous use of this slot
        device.InvalidateMappedMemoryRanges(stackalloc VkMappedMemoryRange[]{
            new() { Memory = ReadbackCcfPositionsMemory[frameIndex].DeviceMemory, Offset = ByteSize.Zero, Size = VK.WHOLE_SIZE },
            new() { Memory = ReadbackObjectCountsMemory[frameIndex].DeviceMemory, Offset = ByteSize.Zero, Size = VK.WHOLE_SIZE },
        });

        foreach (var (cell, id) in _idsGeneratedThisFrame[frameIndex]) {
            if (VesselGrid.GetBufferId(cell) != id) {
                // pointless, buffer not even valid anymore
                continue;
            }
            
            // The read-back count sets how many records are copied; the rest of the cell's slots
            // are left as they were.
            int numObjects = ReadbackObjectCountsMemory[frameIndex].AsSpan<int>()[id];
            EcotypeCountData[id] = numObjects;
            
            // Source and destination use the same offset, id * 256, so each record keeps its slot
            // position.
            var readbackCcf = ReadbackCcfPositionsMemory[frameIndex].AsSpan<CollisionData>().Slice(id * 16 * 16, numObjects);
            var ecotypeCcfSpan = EcotypeCollisionData.AsSpan(id * 16 * 16, numObjects);
            readbackCcf.CopyTo(ecotypeCcfSpan);
        }
    }

    /// <summary>
    /// Create one buffer per frame in flight and optionally map its memory.
    /// Each copy is accessed by a different frame.
    /// </summary>
    public BufferEx[] CreateBuffers(Core.Renderer renderer, BufferEx.CreateInfo createInfo, ReadOnlySpan<byte> name, MappedMemory[] mappedMemories)
    {
        var bufs = new BufferEx[renderer.MaxFramesInFlight];
        for (var i = 0; i < renderer.MaxFramesInFlight; ++i) {
            bufs[i] = renderer.Allocator.CreateBuffer(createInfo);
            if (mappedMemories != null) {
                mappedMemories[i] = bufs[i].Map();
            }
        }
        return bufs;
    }

    // Resources scheduled for disposal, one list per frame in flight.
    private List<BufferEx>[] _buffersToDispose;

    /// <summary>
    /// Disposes the buffers that Reallocate queued under this slot when the slot is next updated,
    /// so no buffer is destroyed in the frame it was replaced.
    /// </summary>
    private void FlushPendingDisposals(int frameIndex)
    {
        var pendingDispose = _buffersToDispose[frameIndex];
        if (pendingDispose.Count == 0) return;
        foreach (var buffer in pendingDispose) buffer.Dispose();
        pendingDispose.Clear();
    }

    /// <summary>
    /// Grows every per-cell store to newCellCount cells. CPU arrays are resized and keep their
    /// data. The shared device-local buffers are recreated, counts are filled with zero and
    /// exclusions with -1, and a barrier orders those fills before compute-shader access. Per-slot
    /// buffers and descriptor sets are left to ProcessPendingReallocations.
    /// </summary>
    public void Reallocate(int frameIndex, CommandBuffer commandBuffer, int newCellCount)
    {
        DefaultCategory.Log.Info("Reallocating: " + newCellCount + " cells (was " + NUM_CELLS + ")");
        if (newCellCount > 4096) {
            DefaultCategory.Log.Warning("Ground clutter number of required cells is high!");
        }

        VesselGrid.Grow(newCellCount);

        // Array.Resize keeps existing entries, so loaded cells keep their read-back data across a
        // resize.
        Array.Resize(ref EcotypeCountData, newCellCount);
        Array.Resize(ref EcotypeCollisionData, newCellCount * 16 * 16);

        // Every slot is marked, because each slot's readback and generate buffers are rebuilt only
        // when that slot runs.
        for (int i = 0; i < _renderer.MaxFramesInFlight; ++i) {
            _reallocationCellCounts[i] = newCellCount;
        }

        // Commands already recorded may still use the old buffers, so they are queued under this
        // slot rather than disposed now.
        _buffersToDispose[frameIndex].Add(CellObjectCountsBuffer);
        _buffersToDispose[frameIndex].Add(OutCcfPositionsBuffer);
        _buffersToDispose[frameIndex].Add(ExclusionsBuffer);
        _buffersToDispose[frameIndex].Add(HeightAndGradientBuffer);
        _buffersToDispose[frameIndex].Add(CcfDirectionsBuffer);

        int numFrame = 5; // rounded up
        // Sizes per cell: one uint for the count, 256 records, 8 uints of exclusions, and numFrame
        // * 256 float4 for each of the height/gradient and direction buffers.
        CellObjectCountsBuffer = _renderer.Allocator.CreateBuffer(new()
        {
            Name = "Cell Object Counts Buffer",
            BufferUsage = VkBufferUsageFlags.TransferSrc | VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<uint>(newCellCount),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        OutCcfPositionsBuffer = _renderer.Allocator.CreateBuffer(new()
        {
            Name = "Cell Object CCF Positions Buffer",
            BufferUsage = VkBufferUsageFlags.TransferSrc | VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<CollisionData>(newCellCount * 16 * 16),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        ExclusionsBuffer = _renderer.Allocator.CreateBuffer(new()
        {
            Name = "Exclusions Buffer",
            BufferUsage = VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<uint>(8 * newCellCount),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        HeightAndGradientBuffer = _renderer.Allocator.CreateBuffer(new()
        {
            Name = "Height and Gradient Buffer",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<float4>(numFrame * newCellCount * 16 * 16),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        CcfDirectionsBuffer = _renderer.Allocator.CreateBuffer(new()
        {
            Name = "CCF Directions Buffer",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<float4>(numFrame * newCellCount * 16 * 16),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });

        // The fresh buffers hold no valid data until these fills run: every count becomes zero and
        // every exclusion word gets all bits set from -1.
        commandBuffer.FillBuffer(CellObjectCountsBuffer.VkBuffer, ByteSize.Zero, VK.WHOLE_SIZE, 0);
        commandBuffer.FillBuffer(ExclusionsBuffer.VkBuffer, ByteSize.Zero, VK.WHOLE_SIZE, -1);

        var cellObjectCountsBarrier = Rendering.Utils.CreateBarrier(
            CellObjectCountsBuffer.VkBuffer,
            VkAccessFlags.TransferWrite,
            VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite
        );

        var cellExclusionsBarrier = Rendering.Utils.CreateBarrier(
            ExclusionsBuffer.VkBuffer,
            VkAccessFlags.TransferWrite,
            VkAccessFlags.ShaderRead
        );

        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.Transfer,
            VkPipelineStageFlags.ComputeShader,
            bufferMemoryBarriers: [cellObjectCountsBarrier, cellExclusionsBarrier]
        );
    }
    
    /// <summary>
    /// Rebuilds this slot's host-visible buffers at the current capacity and points its descriptor
    /// set at the current shared buffers. Sizes come from NUM_CELLS and from the shared buffers'
    /// sizes; the stored count is only compared against -1.
    /// </summary>
    public unsafe void ProcessPendingReallocations(int frameIndex, CommandBuffer commandBuffer)
    {
        if (_reallocationCellCounts[frameIndex] == -1) return;

        var device = _renderer.Device;
        int numFrames = _renderer.MaxFramesInFlight;
        int numFrame = 5; // rounded up

        int newNumCells = NUM_CELLS;
        var newGenerateCellDataBuffer = _renderer.Allocator.CreateBuffer(new()
        {
            Name = "Generate Cell Data Buffer",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<ClutterCubeCellGrid.CellData>(newNumCells * numFrames),
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });

        // Each old buffer is unmapped before disposal, and its replacement's mapping goes into the
        // same slot of the memory array.
        GenerateCellDataMemory[frameIndex].Unmap();
        _generateCellDataBuffers[frameIndex].Dispose();
        _generateCellDataBuffers[frameIndex] = newGenerateCellDataBuffer;
        GenerateCellDataMemory[frameIndex] = newGenerateCellDataBuffer.Map();

        ReadbackCcfPositionsMemory[frameIndex].Unmap();
        ReadbackObjectCountsMemory[frameIndex].Unmap();
        ReadbackCcfPositionsBuffers[frameIndex].Dispose();
        ReadbackCountsBuffers[frameIndex].Dispose();
        // The readback buffers take their sizes from the current shared device buffers, so each
        // copy has room for the whole capacity.
        ReadbackCcfPositionsBuffers[frameIndex] = _renderer.Allocator.CreateBuffer(new(){
            Name = $"Readback CCF Positions Buffer {frameIndex}",
            BufferUsage = VkBufferUsageFlags.TransferDst,
            BufferSize = OutCcfPositionsBuffer.BufferSize,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        ReadbackCountsBuffers[frameIndex] = _renderer.Allocator.CreateBuffer(new(){
            Name = $"Readback Counts Buffer {frameIndex}",
            BufferUsage = VkBufferUsageFlags.TransferDst,
            BufferSize = CellObjectCountsBuffer.BufferSize,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        ReadbackCcfPositionsMemory[frameIndex] = ReadbackCcfPositionsBuffers[frameIndex].Map();
        ReadbackObjectCountsMemory[frameIndex] = ReadbackCountsBuffers[frameIndex].Map();

        // Six storage bindings are rewritten: 1 cell data, 3 exclusions, 4 output records, 5
        // counts, 6 directions, 7 height and gradient; the set's other bindings are not changed by
        // this call.
        Span<VkWriteDescriptorSet> descriptorUpdate = stackalloc VkWriteDescriptorSet[6];
        var descriptorCellDataUpdate = new VkDescriptorBufferInfo
        {
            Buffer = _generateCellDataBuffers[frameIndex].VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<ClutterCubeCellGrid.CellData>(newNumCells)
        };
        var descriptorExclusionUpdate = new VkDescriptorBufferInfo
        {
            Buffer = ExclusionsBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<uint>(8 * newNumCells)
        };
        var descriptorOutCcfPosUpdate = new VkDescriptorBufferInfo
        {
            Buffer = OutCcfPositionsBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<CollisionData>(newNumCells * 16 * 16)
        };
        var descriptorCountsUpdate = new VkDescriptorBufferInfo
        {
            Buffer = CellObjectCountsBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<uint>(newNumCells)
        };
        var descriptorCcfDirUpdate = new VkDescriptorBufferInfo
        {
            Buffer = CcfDirectionsBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<float4>(numFrame * newNumCells * 16 * 16)
        };
        var descriptorHeightAndGradientUpdate = new VkDescriptorBufferInfo
        {
            Buffer = HeightAndGradientBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<float4>(numFrame * newNumCells * 16 * 16),
        };
        descriptorUpdate[0] = new()
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 1,
            BufferInfo = &descriptorCellDataUpdate,
        };
        descriptorUpdate[1] = new()
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 3,
            BufferInfo = &descriptorExclusionUpdate,
        };
        descriptorUpdate[2] = new()
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 4,
            BufferInfo = &descriptorOutCcfPosUpdate,
        };
        descriptorUpdate[3] = new()
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 5,
            BufferInfo = &descriptorCountsUpdate,
        };
        descriptorUpdate[4] = new()
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 6,
            BufferInfo = &descriptorCcfDirUpdate,
        };
        descriptorUpdate[5] = new()
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = GenerateDescriptorSets[frameIndex],
            DstBinding = 7,
            BufferInfo = &descriptorHeightAndGradientUpdate,
        };
        device.UpdateDescriptorSets(descriptorUpdate, []);

        // Cleared last, so each slot is rebuilt once for each Reallocate.
        _reallocationCellCounts[frameIndex] = -1;
    }

    public void OnDrawUI()
    {
    }

    /// <summary>
    /// Buffer ids released by UnloadGroundClutter are removed from this set.
    /// </summary>
    private readonly HashSet<int> _bufferIdsInUse = [];

    /// <summary>
    /// Removes the collider shapes while holding the shape lock, then disposes any buffers still
    /// queued for disposal before the live ones. Compounds go through RecursivelyRemoveAndDispose,
    /// which releases their child shapes with them.
    /// </summary>
    public void Dispose()
    {
        using (ShapesUnlock shapesUnlock = ConstraintSim.UnlockShapes())
        {
            var shapes = shapesUnlock.Shapes;
            var bufferPool = shapesUnlock.BufferPool;
            foreach (var s in _compoundShapes) shapes.RecursivelyRemoveAndDispose(s, bufferPool);
            foreach (var s in _primitiveShapes) shapes.RemoveAndDispose(s, bufferPool);
        }
        _compoundShapes.Clear();
        _primitiveShapes.Clear();

        foreach (var pending in _buffersToDispose) {
            foreach (var buffer in pending) buffer.Dispose();
            pending.Clear();
        }

        // The per-slot UBO and cell-data mappings are released before their buffers are disposed
        // below.
        foreach (var mem in _generateUboMemory)
            mem.Unmap();
        foreach (var mem in GenerateCellDataMemory)
            mem.Unmap();
        OutCcfPositionsBuffer.Dispose();
        CellObjectCountsBuffer.Dispose();
        ExclusionsBuffer.Dispose();
        ReadbackCcfPositionsBuffers.Dispose();
        ReadbackCountsBuffers.Dispose();
        HeightAndGradientBuffer.Dispose();
        CcfDirectionsBuffer.Dispose();
        _planetMatricesUbos.Dispose();
        EcotypeInfoBuffer.Dispose();
        _generateCellDataBuffers.Dispose();
        _generateDescriptorPool.Dispose();
        GenerateDescriptorSetLayout.Dispose();
    }

    /// <summary>
    /// Simulation shape plus its pose in the object's assembly axes; compound entries keep the pose
    /// inside their children and carry an identity pose here.
    /// </summary>
    public struct ColliderPrimitiveData
    {
        public TypedIndex Handle;
        public double3 LocalPosition;
        public doubleQuat LocalRotation;
    }

    /// <summary>
    /// One placed instance in the layout the compute pass writes. Readback reinterprets raw buffer
    /// memory as this struct, so its field order and padding must match the shader's record.
    /// RotationQuat holds only x, y and z; see ReconstructQuat.
    /// </summary>
    public struct CollisionData
    {
        public float3 CcfDirDelta;
        public float TerrainAltitude;
        public float3 RotationQuat;
        private float _pad0;
        public uint ScaleId;
        public uint ObjectId;
        public uint SubCellId;
        private uint _spare;
        private uint4 _padding;
    }

    /// <summary>
    /// A run of _colliderPrimitives for one (object, scale) entry of PrimitiveData.
    /// </summary>
    public struct ObjectColliderPrimitiveInfo
    {
        public int FirstCollider;
        public int ColliderCount;
    }

    /// <summary>
    /// Only None is tested in this class; it skips collider building entirely.
    /// </summary>
    public enum CollisionType { None = 0, PrimitiveList, ConvexHullList }

    public enum ColliderPrimitiveType
    {
        Box,
        Sphere,
        Cylinder,
        Capsule,
    }

    /// <summary>
    /// Static, so setting either flag turns on the debug draw in every ecotype's OnFrame.
    /// </summary>
    public static bool DebugDrawColliders;
    public static bool DebugDrawBoundingSpheres;
    
    /// <summary>
    /// Draws one shape as gizmo lines at an ego-frame pose, recursing once into compound children
    /// with each child's pose composed onto the parent's.
    /// </summary>
    internal static void DrawColliderShape(TypedIndex handle, double3 positionEgo, doubleQuat shape2Ego, float4 color, int depth = 0) {
        var shapes = ConstraintSim.ReadOnlyShapes;
        var gizmos = Program.GizmosRenderer;
        // Both compound kinds expose their children the same way, so one loop handles either kind.
        if (handle.Type == Compound.TypeId || handle.Type == BigCompound.TypeId) {
            // One level of child colliders is expected; don't descend into nested compounds.
            if (depth > 0) {
                DefaultCategory.Log.Warning("Clutter collider debug draw: nested compound at depth " + depth + ", skipping");
                return;
            }
            Buffer<CompoundChild> children = handle.Type == Compound.TypeId
                ? shapes.GetShape<Compound>(handle.Index).Children
                : shapes.GetShape<BigCompound>(handle.Index).Children;
            for (int i = 0; i < children.Length; ++i) {
                ref var child = ref children[i];
                // The child's offset is rotated by the parent's orientation before it is added,
                // and the child's local orientation is composed with the parent's.
                double3 childPos = positionEgo + Double3Ex.FromBepu(child.LocalPosition).Transform(shape2Ego);
                doubleQuat childShape2Ego = QuaternionEx.Concatenate(DoubleQuatEx.FromBepu(child.LocalOrientation), shape2Ego);
                // Give each child its own hue.
                DrawColliderShape(child.ShapeIndex, childPos, childShape2Ego, ChildColliderColor(i, children.Length), depth + 1);
            }
            return;
        }
        if (handle.Type == ConvexHull.TypeId) {
            // Hulls have no wire primitive, so draw the edges of their faces.
            ref var hull = ref shapes.GetShape<ConvexHull>(handle.Index);
            DrawConvexHull(gizmos, in hull, positionEgo, shape2Ego, color);
        } else if (handle.Type == Box.TypeId) {
            ref var box = ref shapes.GetShape<Box>(handle.Index);
            // Box passes half-extents, sphere passes its radius in X, and cylinder and capsule
            // pass radius and half length.
            gizmos.DrawWirePrimitive(GizmosRenderer.PrimitiveType.Box, positionEgo, shape2Ego,
                new double3(box.HalfWidth, box.HalfHeight, box.HalfLength), color);
        } else if (handle.Type == Sphere.TypeId) {
            ref var sphere = ref shapes.GetShape<Sphere>(handle.Index);
            gizmos.DrawWirePrimitive(GizmosRenderer.PrimitiveType.Sphere, positionEgo, shape2Ego,
                new double3(sphere.Radius, 0, 0), color);
        } else if (handle.Type == Cylinder.TypeId) {
            ref var cylinder = ref shapes.GetShape<Cylinder>(handle.Index);
            gizmos.DrawWirePrimitive(GizmosRenderer.PrimitiveType.Cylinder, positionEgo, shape2Ego,
                new double3(cylinder.Radius, cylinder.HalfLength, 0), color);
        } else if (handle.Type == Capsule.TypeId) {
            ref var capsule = ref shapes.GetShape<Capsule>(handle.Index);
            gizmos.DrawWirePrimitive(GizmosRenderer.PrimitiveType.Capsule, positionEgo, shape2Ego,
                new double3(capsule.Radius, capsule.HalfLength, 0), color);
        }
        // Other shape types are not drawn.
    }

    /// <summary>
    /// Example: face indices [a, b, c] draw c→a, a→b, then b→c. An edge shared by two faces is
    /// drawn once for each face.
    /// </summary>
    private static void DrawConvexHull(GizmosRenderer gizmos, in ConvexHull hull, double3 positionEgo, doubleQuat hull2Ego, float4 color) {
        for (int f = 0; f < hull.FaceToVertexIndicesStart.Length; f++) {
            hull.GetVertexIndicesForFace(f, out var indices);
            // A face with fewer than two vertices has no edge to draw.
            if (indices.Length < 2) continue;
            // Faces are loops; connect consecutive (last back to first) vertices.
            hull.GetPoint(indices[indices.Length - 1], out var prev);
            double3 prevEgo = positionEgo + Double3Ex.FromBepu(prev).Transform(hull2Ego);
            for (int k = 0; k < indices.Length; k++) {
                hull.GetPoint(indices[k], out var p);
                double3 pEgo = positionEgo + Double3Ex.FromBepu(p).Transform(hull2Ego);
                gizmos.DrawLine(prevEgo, pEgo, color);
                prevEgo = pEgo;
            }
        }
    }

    // Per-index hue around the colour wheel. A single collider keeps the default collider colour.
    private static float4 ChildColliderColor(int childIndex, int childCount) {
        if (childCount <= 1) return GizmosRenderer.DebugColliderColor;
        // Example with 4 children: index 0 gives h = 0 and red (1, 0, 0); index 1 gives h = 1.5, x
        // = 0.5, sector 1 and (0.5, 1, 0); index 2 gives h = 3, x = 1 and cyan (0, 1, 1).
        float h = (float) childIndex / childCount * 6f; // [0, 6) hue sector
        float x = 1f - MathF.Abs(h % 2f - 1f); // ramp within the sector
        var rgb = (int) h switch {
            0 => new float3(1f, x, 0f),
            1 => new float3(x, 1f, 0f),
            2 => new float3(0f, 1f, x),
            3 => new float3(0f, x, 1f),
            4 => new float3(x, 0f, 1f),
            _ => new float3(1f, 0f, x),
        };
        return new float4(rgb.X, rgb.Y, rgb.Z, 1f);
    }
}
