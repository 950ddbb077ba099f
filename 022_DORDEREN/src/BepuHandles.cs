using System.Numerics;

namespace DORDEREN;

/// <summary>
/// A copy holds the same shape indices, so only one copy may be disposed.
/// </summary>
public struct BepuHandles : IDisposable
{
    public BepuPhysics.BodyHandle Body;
    public BepuPhysics.StaticHandle? Terrain;
    public Ellatix.Numerics.float3 CenterOfMassAsmb;
    public BepuPhysics.Collidables.TypedIndex CollisionGeomBody;
    public BepuPhysics.Collidables.TypedIndex BoundingBoxAsmb;

    public CommunityToolkit.HighPerformance.Buffers.MemoryOwner<Part> ColliderPartsBuffer;
    public int NumColliderParts;
    public Span<Part> ColliderParts => this.ColliderPartsBuffer.Span.Slice(0, this.NumColliderParts);

    /// <summary>
    /// The contact map: per collider child the dense index of its part, the distinct parts in
    /// first-seen order, and per part its accumulated contact impulse per area.
    /// </summary>
    public CommunityToolkit.HighPerformance.Buffers.MemoryOwner<int> ColliderContactBuffer;
    public CommunityToolkit.HighPerformance.Buffers.MemoryOwner<Part> ContactPartsBuffer;
    public CommunityToolkit.HighPerformance.Buffers.MemoryOwner<double> ContactAccumulatorsBuffer;
    public int NumContactParts;
    public Span<Part> ContactParts => this.ContactPartsBuffer.Span.Slice(0, this.NumContactParts);
    public Span<double> ContactAccumulators => this.ContactAccumulatorsBuffer.Span.Slice(0, this.NumContactParts);

    /// <summary>
    /// The dense part index of a collider child. False for a child out of range or without a part.
    /// </summary>
    public readonly bool TryGetContactPartIndex(int subShapeIdx, out int partIndex)
    {
        partIndex = (uint)subShapeIdx < (uint)this.NumColliderParts ? this.ColliderContactBuffer.Span[subShapeIdx] : -1;
        return partIndex >= 0;
    }

    /// <summary>
    /// Lets every part's accumulated contact decay over the frame.
    /// </summary>
    public void DecayContactAccumulators(double frameSeconds)
    {
        var accumulators = this.ContactAccumulators;
        for (var i = 0; i < accumulators.Length; i++)
        {
            accumulators[i] = PartStructuralLimits.AccumulateContact(accumulators[i], 0.0, frameSeconds);
        }
    }

    /// <summary>
    /// Renumbers the collider parts onto dense contact indices, with fresh accumulators.
    /// </summary>
    public void RebuildContactMap()
    {
        ContactMapBufferPool.Release(ref this.ColliderContactBuffer, ref this.ContactPartsBuffer, ref this.ContactAccumulatorsBuffer);
        ContactMapBufferPool.Rent(this.NumColliderParts, out this.ColliderContactBuffer, out this.ContactPartsBuffer,
            out this.ContactAccumulatorsBuffer);
        this.NumContactParts = PartStructuralLimits.BuildDenseOwnerIndex<Part>(this.ColliderParts, this.ColliderContactBuffer.Span,
            this.ContactPartsBuffer.Span);
        this.ContactAccumulators.Clear();
    }

    /// <summary>
    /// The cached sim-native BigCompound shape used by this body's terrain patch. Populated on every successful surface
    /// rebuild and reused across ticks while the body stays in contact; cleared (and its shape disposed) on liftoff,
    /// reinit, and body dispose.
    /// </summary>
    public BepuPhysics.Collidables.TypedIndex TerrainPatchShape;

    public BepuPhysics.StaticHandle? StaticObjectCollider;

    public readonly bool IsGroundSurface(BepuPhysics.StaticHandle handle)
    {
        // A null handle compares unequal to any handle, so an unset Terrain or
        // StaticObjectCollider never matches.
        return this.Terrain == handle || this.StaticObjectCollider == handle;
    }

    public void Create(int quadResolution)
    {
        // Shapes are mutable only inside this scope; leaving it relocks them.
        using (var unlock = ConstraintSim.UnlockShapes())
        {
            this.CreateTerrainPatch(in unlock, quadResolution);
            var shapes = unlock.Shapes;
            // Capacity 1: the unit box is wrapped as a one-child compound.
            using var compoundBuilder = new BepuPhysics.Collidables.CompoundBuilder(
                unlock.BufferPool,
                shapes,
                1);

            this.BoundingBoxAsmb = shapes.Add(new BepuPhysics.Collidables.Box(1, 1, 1));
            compoundBuilder.AddForKinematic(this.BoundingBoxAsmb, BepuPhysics.RigidPose.Identity);
            compoundBuilder.BuildKinematicCompound(out var boundingChildren);
            this.CollisionGeomBody = shapes.Add(new BepuPhysics.Collidables.Compound(boundingChildren));
        }

        // An empty owner gives an empty ColliderParts span and a buffer that Dispose can release.
        this.ColliderPartsBuffer = CommunityToolkit.HighPerformance.Buffers.MemoryOwner<Part>.Empty;
        this.NumColliderParts = 0;
        this.ColliderContactBuffer = CommunityToolkit.HighPerformance.Buffers.MemoryOwner<int>.Empty;
        this.ContactPartsBuffer = CommunityToolkit.HighPerformance.Buffers.MemoryOwner<Part>.Empty;
        this.ContactAccumulatorsBuffer = CommunityToolkit.HighPerformance.Buffers.MemoryOwner<double>.Empty;
        this.NumContactParts = 0;
    }

    public void Dispose()
    {
        using (var unlock = ConstraintSim.UnlockShapes())
        {
            var shapes = unlock.Shapes;
            // RemoveAndDispose frees a compound but not its children, so the box is removed
            // separately. The terrain compound is removed recursively instead.
            shapes.RemoveAndDispose(this.CollisionGeomBody, unlock.BufferPool);
            shapes.RemoveAndDispose(this.BoundingBoxAsmb, unlock.BufferPool);
            this.DisposeTerrainShapes(in unlock);
        }

        this.ColliderPartsBuffer.Dispose();
        this.NumColliderParts = 0;
        ContactMapBufferPool.Release(ref this.ColliderContactBuffer, ref this.ContactPartsBuffer, ref this.ContactAccumulatorsBuffer);
        this.NumContactParts = 0;
    }

    /// <summary>
    /// Disposes the body's terrain-patch compound shape if one is cached. Must be called on any path that discards or
    /// rebuilds the patch (body removal from the sim, cross-planet transfer, patch reinit with a new resolution, or
    /// detector reset).
    /// </summary>
    internal void DisposeTerrainShapes(in ShapesUnlock unlock)
    {
        // Nothing cached means nothing to do. Resetting to default afterwards makes a second call
        // harmless.
        if (!this.TerrainPatchShape.Exists)
        {
            return;
        }

        unlock.Shapes.RecursivelyRemoveAndDispose(this.TerrainPatchShape, unlock.BufferPool);
        this.TerrainPatchShape = default;
    }

    /// <summary>
    /// Builds a sim-native BigCompound shape for the terrain surface at the given quad resolution.
    /// The compound contains [triangles..., boundingBox] where the last child is a synthetic 0×0×0 box kept only so
    /// <see cref="TerrainPatch.GetCoarseBoxIndex"/> can address coarse mode's reused body-bounds child. The compound
    /// coordinate (0,0,0) has no geometric meaning.
    /// </summary>
    internal void CreateTerrainPatch(in ShapesUnlock unlock, int quadResolution)
    {
        var childCount = TerrainPatch.GetChildCount(quadResolution);
        var triangleCount = TerrainPatch.GetTriangleCount(quadResolution);

        var bufferPool = unlock.BufferPool;
        var shapes = unlock.Shapes;
        using var builder = new BepuPhysics.Collidables.CompoundBuilder(bufferPool, shapes, childCount);
        // Children are addressed by index: patch triangles first, then guard triangles, then the
        // box at GetCoarseBoxIndex. Every triangle starts with the same vertices at the identity
        // pose.
        for (var i = 0; i < triangleCount; i++)
        {
            var triangle = shapes.Add(new BepuPhysics.Collidables.Triangle(Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ));
            builder.AddForKinematic(triangle, BepuPhysics.RigidPose.Identity);
        }

        // The box has zero size and sits at the compound origin.
        var coarseBox = shapes.Add(new BepuPhysics.Collidables.Box(0, 0, 0));
        builder.AddForKinematic(coarseBox, BepuPhysics.RigidPose.Identity);
        builder.BuildKinematicCompound(out var children);
        this.TerrainPatchShape = shapes.Add(new BepuPhysics.Collidables.BigCompound(children, shapes, bufferPool));
    }
}

/// <summary>
/// Scope returned by <see cref="ConstraintSim"/> that exposes the mutable BepuPhysics shape storage and relocks it when
/// disposed.
/// </summary>
public readonly struct ShapesUnlock : IDisposable
{
    public BepuPhysics.Collidables.Shapes Shapes => ConstraintSim.MutableShapes;
    public BepuUtilities.Memory.BufferPool BufferPool => ConstraintSim.MutableShapesBufferPool;

    /// <summary>
    /// Relocking happens only here, so every unlock scope must be disposed, as Create and Dispose
    /// do with using.
    /// </summary>
    public void Dispose() => ConstraintSim.RelockShapes();
}
