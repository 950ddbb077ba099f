using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuUtilities;
using BepuUtilities.Memory;

namespace DORDEREN;

/// <summary>
/// Partial-bubble terrain blocks.
///
/// The terrain height field is cut into a 4x4-quad tile grid. A tile owns a BigCompound of 32 triangles
/// covering its 5x5 vertex set and one static collidable, both created on first request. Only the tiles
/// whose footprint is requested are built, and tiles nobody has requested lately are retired, returning
/// their shapes to a pool.
///
/// Blocks are grid local and anchored to the bubble basis frame via the static pose, so they move with the
/// snapped origin by description rewrite alone — no vertex rewrite, no BVH rebuild.
/// </summary>
public sealed partial class BubbleTerrainBlocks {
    /// <summary>Feature switch for the terrain blocks.</summary>
    public static bool Enabled = true;

    /// <summary>Quads per tile edge.</summary>
    public const int BlockQuads = 4;

    /// <summary>Vertices per tile edge.</summary>
    public const int BlockVertexResolution = BlockQuads + 1;

    /// <summary>Steps a tile stays alive after its last request, so a path that grazes a tile boundary does
    /// not tear the tile down and rebuild it every step.</summary>
    public static int RetainSteps = 60;

    public static bool DebugDraw = false;

    /// <summary>Triangles per tile: two per quad.</summary>
    public const int BlockTriangleCount = BlockQuads * BlockQuads * 2;

    /// <summary>Request-count cap per step, so a pathologically large bound cannot demand hundreds of tiles
    /// in one frame.</summary>
    private const int MaxBlocksPerRequest = 256;

    /// <summary>Free shape headroom kept above the requested demand.</summary>
    private const int ShapePoolHeadroom = 32;

    /// <summary>Safety cap on pool growth.</summary>
    private const int MaxShapePoolSize = 4096;

    /// <summary>Packs (blockX, blockY) into one dictionary key. Signed so negative indices are representable.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long PackKey(int blockX, int blockY) => ((long)blockX << 32) | (uint)blockY;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void UnpackKey(long key, out int blockX, out int blockY) {
        blockX = (int)(key >> 32);
        blockY = (int)(uint)key;
    }

    /// <summary>
    /// Mathematical floor division. The block index is floor(vertex / BlockQuads): the grid extends to
    /// negative vertex parametrics, and a truncating divide would file a negative vertex into the wrong block.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int FloorDiv(int value, int divisor) {
        // Rounds toward negative infinity, e.g. FloorDiv(-1, 4) = -(4 / 4) = -1, where plain -1 /
        // 4 gives 0. Assumes a positive divisor.
        if (value < 0) {
            return -((-value + divisor - 1) / divisor);
        }
        return value / divisor;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsTerrainBlock(StaticHandle handle) => _blockStatics.Contains(handle);

    /// <summary>Transforms a CCF vertex into the block's local frame.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector3 ToLocal(double3 vertexCcf, in double3 blockOriginCcf, in doubleQuat ccf2Basis)
        => (vertexCcf - blockOriginCcf).Transform(ccf2Basis).ToBepu();

    /// <summary>Per-block vertex scratch.</summary>
    private readonly double3[] _vertexScratch = new double3[BlockVertexResolution * BlockVertexResolution];

    private readonly Dictionary<long, Block> _blocks = new(128);
    private readonly HashSet<long> _requested = new(128);
    private readonly HashSet<StaticHandle> _blockStatics = new(128);

    /// <summary>Evictions, gathered before any change: the dictionary must not be mutated mid-enumeration.</summary>
    private readonly List<long> _scratchKeys = [];

    private readonly Stack<TypedIndex> _shapePool = new();
    private readonly List<DebugBlock> _debugBlocks = [];
    private readonly List<double3> _debugVerticesCcf = [];
    private int _shapesCreated;
    private int _step;
    private int _lastBasisVersion = -1;

    public int BlockCount => _blocks.Count;

    public int RequestedBlocksThisStep => _requested.Count;

    public int ShapePoolSize => _shapePool.Count;

    public int ShapesCreated => _shapesCreated;

    public ReadOnlySpan<DebugBlock> DebugBlocks => CollectionsMarshal.AsSpan(_debugBlocks);

    public ReadOnlySpan<double3> DebugVerticesCcf => CollectionsMarshal.AsSpan(_debugVerticesCcf);

    /// <summary>High-water mark of the tiles requested in one step.</summary>
    public int PeakBlockDemand;

    public void BeginStep() {
        _step++;
        _requested.Clear();
    }

    /// <summary>
    /// Marks the tiles a footprint in grid-vertex coordinates could touch. Snaps to superset block bounds,
    /// never by rounding to nearest, so no tile the footprint pokes into is dropped. When the footprint would
    /// exceed the request cap, outer rings are dropped so the tiles near the center are kept.
    /// </summary>
    public void RequestGridBounds(double gridXMin, double gridYMin, double gridXMax, double gridYMax) {
        // The minimum uses Floor and the maximum Ceiling so the block range is a superset; e.g. x
        // in [3.2, 8.1] gives vertices 3..9, blocks 0..2.
        int minBlockX = FloorDiv((int)Math.Floor(gridXMin), BlockQuads);
        int minBlockY = FloorDiv((int)Math.Floor(gridYMin), BlockQuads);
        int maxBlockX = FloorDiv((int)Math.Ceiling(gridXMax), BlockQuads);
        int maxBlockY = FloorDiv((int)Math.Ceiling(gridYMax), BlockQuads);
        int countX = maxBlockX - minBlockX + 1;
        int countY = maxBlockY - minBlockY + 1;
        // An inverted bound, with min above max, requests nothing.
        if (countX <= 0 || countY <= 0) {
            return;
        }
        // The product is taken as long so very wide bounds cannot overflow int before the
        // comparison.
        while ((long)countX * countY > MaxBlocksPerRequest) {
            // Drop one outer ring keeping the center, so the broad bound degrades smoothly at the cap
            // instead of losing coverage outright.
            if (countX >= countY && countX > 1) {
                minBlockX++;
                maxBlockX--;
                countX = maxBlockX - minBlockX + 1;
            } else if (countY > 1) {
                minBlockY++;
                maxBlockY--;
                countY = maxBlockY - minBlockY + 1;
            } else {
                break; // cannot shrink further
            }
        }
        for (int blockY = minBlockY; blockY <= maxBlockY; blockY++) {
            for (int blockX = minBlockX; blockX <= maxBlockX; blockX++) {
                _requested.Add(PackKey(blockX, blockY));
            }
        }
    }

    /// <summary>
    /// Requests the tiles under a square footprint of the given radius around a CCF point. A point outside
    /// the grid requests nothing.
    /// </summary>
    public void RequestAroundCcf(BubbleTerrainGrid grid, double3 positionCcf, double radius) {
        if (!grid.TryGetGridCoords(positionCcf, out double gridX, out double gridY)) {
            return;
        }
        // The radius is converted from meters to grid steps, so the footprint is a square of 2 *
        // radius per side.
        double halfSpan = radius / grid.Step;
        RequestGridBounds(gridX - halfSpan, gridY - halfSpan, gridX + halfSpan, gridY + halfSpan);
    }

    /// <summary>
    /// Applies the step's requests: builds missing tiles, rebuilds tiles whose vertex set no longer matches
    /// the live basis, and retires tiles nobody has asked for lately. A tile reads a 5x5 vertex sample. The
    /// shape pool must already hold enough free shapes — the caller runs EnsureShapePool first; no shape
    /// unlock is taken here.
    /// </summary>
    public void BuildTerrain(ConstraintSim sim, BubbleTerrainGrid grid, in BubbleOrigin origin) {
        if (!grid.HasBasis) {
            return;
        }
        // Recorded before building, so demand is counted even when the pool runs dry and some
        // tiles are skipped.
        if (_requested.Count > PeakBlockDemand) {
            PeakBlockDemand = _requested.Count;
        }
        GetBasisPose(grid, out doubleQuat basis2Ccf);
        var ccf2Basis = QuaternionEx.Inverse(basis2Ccf);
        int basisVersion = grid.BasisVersion;
        // When the basis changes, tiles outside this step's request would keep stale vertices and
        // cannot be refreshed here, so they are released at once rather than left to age out.
        if (basisVersion != _lastBasisVersion) {
            _lastBasisVersion = basisVersion;
            DropUnrequested(sim);
        }
        foreach (long key in _requested) {
            if (!_blocks.TryGetValue(key, out var block)) {
                // An empty pool skips the tile for this step instead of creating a shape, because
                // no shape unlock is held here; it is retried on later steps.
                if (!TryRentShape(out var shape)) {
                    continue;
                }
                UnpackKey(key, out int blockX, out int blockY);
                // BasisVersion -1 never matches a live version, so a new tile is always built
                // below.
                block = new Block { Shape = shape, BlockX = blockX, BlockY = blockY, BasisVersion = -1 };
            }
            block.LastRequestedStep = _step;
            // A tile is rebuilt only when its basis version is out of date or it has no static
            // yet; otherwise only its request step is refreshed.
            if (block.BasisVersion != basisVersion || !block.HasStatic) {
                BuildBlock(sim, grid, ref block, basis2Ccf, ccf2Basis, origin);
                block.BasisVersion = basisVersion;
            }
            // Block is a struct, so the updated copy must be written back or the new step and
            // handle are lost.
            _blocks[key] = block;
        }
        // Eviction runs after marking, so every tile requested this step has a fresh step stamp
        // and survives.
        EvictStale(sim);
    }

    private void BuildBlock(
        ConstraintSim sim,
        BubbleTerrainGrid grid,
        ref Block block,
        in doubleQuat basis2Ccf,
        in doubleQuat ccf2Basis,
        in BubbleOrigin origin
    ) {
        const int resolution = BlockVertexResolution;
        const int quads = BlockQuads;
        int baseX = block.BlockX * quads;
        int baseY = block.BlockY * quads;
        // The center is halfway across the tile, 2 grid steps in from the corner, and vertices are
        // stored relative to it to keep the float coordinates small.
        const double halfSpanMeters = quads * 0.5;
        double centerX = baseX + halfSpanMeters;
        double centerY = baseY + halfSpanMeters;
        double3 blockCenterCcf = grid.GetFlatPositionCcf(centerX, centerY);

        // 25 lookups, not 32 per-triangle recomputes; interior vertices are shared by up to six triangles.
        for (int row = 0; row < resolution; row++) {
            for (int col = 0; col < resolution; col++) {
                _vertexScratch[row * resolution + col] = grid.GetVertexCcf(baseX + col, baseY + row);
            }
        }
        var compounds = sim.Simulation.Shapes;
        ref var shape = ref compounds.GetShape<BigCompound>(block.Shape.Index);
        for (int row = 0; row < quads; row++) {
            for (int col = 0; col < quads; col++) {
                var v00 = ToLocal(_vertexScratch[row * resolution + col], blockCenterCcf, ccf2Basis);
                var v10 = ToLocal(_vertexScratch[row * resolution + col + 1], blockCenterCcf, ccf2Basis);
                var v01 = ToLocal(_vertexScratch[(row + 1) * resolution + col], blockCenterCcf, ccf2Basis);
                var v11 = ToLocal(_vertexScratch[(row + 1) * resolution + col + 1], blockCenterCcf, ccf2Basis);
                // Quads are laid out row-major with two triangles each, so quad (row, col) owns
                // children 2 * (row * 4 + col) and the next one. CaptureDebugSnapshot relies on
                // this layout.
                int child = 2 * (row * quads + col);
                ref var childA = ref shape.Children[child];
                ref var childB = ref shape.Children[child + 1];
                // The two triangles share the v01-v10 diagonal, and their winding matches
                // CaptureDebugSnapshot's readback of A, B and C.
                compounds.GetShape<Triangle>(childA.ShapeIndex.Index) = new Triangle(v00, v01, v10);
                compounds.GetShape<Triangle>(childB.ShapeIndex.Index) = new Triangle(v10, v01, v11);
                TreeLeafBoundsWriter.Set(ref shape, child, Vector3.Min(v00, Vector3.Min(v01, v10)), Vector3.Max(v00, Vector3.Max(v01, v10)));
                TreeLeafBoundsWriter.Set(ref shape, child + 1, Vector3.Min(v10, Vector3.Min(v01, v11)), Vector3.Max(v10, Vector3.Max(v01, v11)));
            }
        }
        // Leaf bounds were changed in place, so the tree must be refit before collision queries
        // use it.
        shape.Tree.Refit();
        var description = new StaticDescription {
            Pose = new RigidPose(
                (blockCenterCcf - origin.PositionBub).ToBepu(),
                basis2Ccf.ToBepu()
            ),
            Shape = block.Shape,
        };
        if (block.HasStatic) {
            // An existing static is redescribed in place, which keeps its handle valid in
            // _blockStatics.
            sim.Simulation.Statics.ApplyDescription(block.Handle, ref description, ref StaticsShouldntAwakenBodies.Shared);
        } else {
            block.Handle = sim.Simulation.Statics.Add(in description, ref StaticsShouldntAwakenBodies.Shared);
            block.HasStatic = true;
            _blockStatics.Add(block.Handle);
        }
    }

    public void CaptureDebugSnapshot(ConstraintSim sim, in BubbleOrigin origin) {
        _debugBlocks.Clear();
        _debugVerticesCcf.Clear();
        if (!DebugDraw || sim == null || !origin.BubFrame.IsCcf()) {
            return;
        }
        const int resolution = BlockVertexResolution;
        int vertexCount = resolution * resolution;
        // Each tile adds 25 slots to the vertex list; VertexOffset records where its slice starts.
        foreach (var block in _blocks.Values) {
            if (!block.HasStatic) {
                continue;
            }
            var pose = sim.Simulation.Statics[block.Handle].Pose;
            int offset = _debugVerticesCcf.Count;
            for (int i = 0; i < vertexCount; i++) {
                _debugVerticesCcf.Add(double3.Zero);
            }
            var dst = CollectionsMarshal.AsSpan(_debugVerticesCcf).Slice(offset, vertexCount);
            var compound = sim.Simulation.Shapes.GetShape<BigCompound>(block.Shape.Index);
            for (int row = 0; row < BlockQuads; row++) {
                for (int col = 0; col < BlockQuads; col++) {
                    int child = 2 * (row * BlockQuads + col);
                    var childA = compound.Children[child];
                    var childB = compound.Children[child + 1];
                    // Read back the triangles the solver is resting on.
                    var triA = sim.Simulation.Shapes.GetShape<Triangle>(childA.ShapeIndex.Index);
                    var triB = sim.Simulation.Shapes.GetShape<Triangle>(childB.ShapeIndex.Index);
                    dst[row * resolution + col] = ToCcf(triA.A, childA, pose, origin);
                    dst[(row + 1) * resolution + col] = ToCcf(triA.B, childA, pose, origin);
                    dst[row * resolution + col + 1] = ToCcf(triA.C, childA, pose, origin);
                    // The fourth corner, v11, is only in the second triangle, as its C vertex.
                    dst[(row + 1) * resolution + col + 1] = ToCcf(triB.C, childB, pose, origin);
                }
            }
            _debugBlocks.Add(new DebugBlock {
                BlockX = block.BlockX,
                BlockY = block.BlockY,
                VertexOffset = offset,
                RequestedThisStep = block.LastRequestedStep == _step,
            });
        }
    }

    /// <summary>Maps a shape vertex back to CCF.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static double3 ToCcf(Vector3 vertex, in CompoundChild child, in RigidPose blockPose, in BubbleOrigin origin) {
        var inBlock = child.LocalPosition + Vector3.Transform(vertex, child.LocalOrientation);
        var inBubble = blockPose.Position + Vector3.Transform(inBlock, blockPose.Orientation);
        return origin.PositionBub + inBubble.FromBepu();
    }

    /// <summary>
    /// Returns every non-requested tile to the pool. Used on a basis change, where tiles that are not
    /// rebuilt this step would keep a stale vertex set.
    /// </summary>
    private void DropUnrequested(ConstraintSim sim) {
        _scratchKeys.Clear();
        foreach (long key in _blocks.Keys) {
            if (!_requested.Contains(key)) {
                _scratchKeys.Add(key);
            }
        }
        foreach (long key in _scratchKeys) {
            if (_blocks.Remove(key, out var block)) {
                ReleaseBlock(sim, block);
            }
        }
        _scratchKeys.Clear();
    }

    private void EvictStale(ConstraintSim sim) {
        _scratchKeys.Clear();
        foreach (var (key, block) in _blocks) {
            // With RetainSteps 60, a tile last requested at step 100 is evicted at step 161.
            if (_step - block.LastRequestedStep > RetainSteps) {
                _scratchKeys.Add(key);
            }
        }
        foreach (long key in _scratchKeys) {
            if (_blocks.Remove(key, out var block)) {
                ReleaseBlock(sim, block);
            }
        }
        _scratchKeys.Clear();
    }

    private void ReleaseBlock(ConstraintSim sim, in Block block) {
        // Handles are removed from _blockStatics together with the static so IsTerrainBlock never
        // reports a removed handle.
        if (block.HasStatic) {
            sim.Simulation.Statics.Remove(block.Handle, ref StaticsShouldntAwakenBodies.Shared);
            _blockStatics.Remove(block.Handle);
        }
        if (block.Shape.Exists) {
            _shapePool.Push(block.Shape);
        }
    }

    /// <summary>Re-anchors all live tiles to the snapped origin. The tiles themselves stay put in the
    /// basis frame, so their geometry and BVH need no rebuild.</summary>
    public void RedescribeForSnappedOrigin(ConstraintSim sim, BubbleTerrainGrid grid, in BubbleOrigin origin) {
        if (_blocks.Count == 0 || !grid.HasBasis) {
            return;
        }
        GetBasisPose(grid, out doubleQuat basis2Ccf);
        var description = new StaticDescription {
            Pose = new RigidPose { Orientation = basis2Ccf.ToBepu() },
        };
        foreach (var block in _blocks.Values) {
            if (block.HasStatic) {
                // The CENTER, not the corner: block N's vertices start at N * BlockQuads.
                description.Pose.Position = (grid.GetFlatPositionCcf(block.BlockX * BlockQuads + BlockQuads / 2.0, block.BlockY * BlockQuads + BlockQuads / 2.0) - origin.PositionBub).ToBepu();
                description.Shape = block.Shape;
                sim.Simulation.Statics.ApplyDescription(block.Handle, ref description, ref StaticsShouldntAwakenBodies.Shared);
            }
        }
    }

    /// <summary>
    /// Removes every block from the simulation, returning its shape to the pool. Without a sim, shapes are
    /// returned to the pool without removing statics.
    /// </summary>
    public void Clear(ConstraintSim sim) {
        foreach (var block in _blocks.Values) {
            // Without a sim the statics are not removed; _blockStatics is still cleared below.
            if (sim != null) {
                ReleaseBlock(sim, block);
            } else if (block.Shape.Exists) {
                _shapePool.Push(block.Shape);
            }
        }
        _blocks.Clear();
        _blockStatics.Clear();
        _requested.Clear();
    }

    /// <summary>
    /// Pre-creates shapes until the pool holds enough free headroom for the expected demand, taking one
    /// shape unlock for the whole burst instead of one per tile.
    /// </summary>
    public void EnsureShapePool(int desiredFreeBlocks) {
        // Live tiles count against the cap, so the pool plus live tiles stays within
        // MaxShapePoolSize.
        int target = Math.Min(desiredFreeBlocks + ShapePoolHeadroom, MaxShapePoolSize - _blocks.Count);
        if (_shapePool.Count >= target) {
            return;
        }
        using (var unlock = ConstraintSim.UnlockShapes()) {
            // _shapesCreated also stops growth at the cap, since it counts every shape made, live
            // or pooled.
            while (_shapePool.Count < target && _shapesCreated < MaxShapePoolSize) {
                _shapePool.Push(CreateBlockShape(in unlock));
            }
        }
    }

    private bool TryRentShape(out TypedIndex shape) {
        if (_shapePool.TryPop(out shape)) {
            return true;
        }
        shape = default;
        return false;
    }

    private TypedIndex CreateBlockShape(in ShapesUnlock unlock) {
        const int dummyTriangleCount = BlockTriangleCount;
        var pool = unlock.BufferPool;
        var shapesRef = unlock.Shapes;
        // Placeholder unit triangles only fill the tree; every real pose and triangle is written by
        // BuildBlock before the tile is used.
        using var compoundBuilder = new CompoundBuilder(pool, shapesRef, dummyTriangleCount);
        for (int i = 0; i < dummyTriangleCount; i++) {
            var triangle = shapesRef.Add(new Triangle(Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ));
            compoundBuilder.AddForKinematic(triangle, RigidPose.Identity, 0f);
        }
        compoundBuilder.BuildKinematicCompound(out var children);
        _shapesCreated++;
        return shapesRef.Add(new BigCompound(children, shapesRef, pool));
    }

    public void DisposeShapes() {
        Clear(null);
        using (var unlock = ConstraintSim.UnlockShapes()) {
            while (_shapePool.TryPop(out var shape)) {
                unlock.Shapes.RecursivelyRemoveAndDispose(shape, unlock.BufferPool);
            }
            // The counter resets only after pooled shapes are disposed; live shapes were already
            // pooled by Clear(null).
            _shapesCreated = 0;
        }
    }

    /// <summary>One tile: a BigCompound shape (32 triangles over a 5x5 vertex set) and its static, both
    /// created on first request.</summary>
    private struct Block {
        public TypedIndex Shape;
        public StaticHandle Handle;
        public bool HasStatic;
        public int BlockX;
        public int BlockY;
        public int BasisVersion;
        public int LastRequestedStep;
    }

    public struct DebugBlock {
        public int BlockX;
        public int BlockY;
        public int VertexOffset;
        public bool RequestedThisStep;
    }
}
