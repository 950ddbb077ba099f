/*
 * Turns per-vehicle collision data gathered into pooled scratch objects into the short list of
 * collider descriptors a chute cloth state collides against, all placed relative to the chute
 * attach point. Each tick the pool cursor is reset, then scratches are rented and filled.
 * BuildTerrain sets the state's terrain plane and mesh pose, and BuildFromScratch writes the entry
 * list: nearest neighbour canopies as spheres first, then base colliders within reach. Compound
 * shapes can be flattened one level into one entry per child, with bounding radii cached per shape
 * handle until the shape registry version changes.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Ellatix.Numerics;
using DORDEREN;

namespace DORDEREN;

/// <summary>
/// One collision descriptor in a cloth state's environment list. Which fields the factories fill
/// depends on Shape: Registry sets SourceShape, PositionLocal and Rot; PlaneFallback sets
/// PositionLocal and Rot; NeighborSphere sets PositionLocal and Radius.
/// </summary>
public struct ChuteEnvironmentEntry
{
    public enum Kind : byte { Registry, PlaneFallback, NeighborSphere }

    public Kind Shape;
    public BepuPhysics.Collidables.TypedIndex SourceShape;
    public float3 PositionLocal;
    public floatQuat Rot;
    public float Radius;

    /// <summary>
    /// Radius stays at zero here; EmitShape sets it afterwards on the entries it builds.
    /// </summary>
    public static ChuteEnvironmentEntry Registry(
        BepuPhysics.Collidables.TypedIndex sourceShape, float3 positionLocal, floatQuat rot) =>
        new() { Shape = Kind.Registry, SourceShape = sourceShape, PositionLocal = positionLocal, Rot = rot };

    public static ChuteEnvironmentEntry PlaneFallback(float3 normal, float offset)
    {
        // Stores the plane of points p with dot(p, normal) == offset as an anchor 5 units past the
        // surface, on the side opposite the normal, plus a rotation taking local +Y onto the
        // normal. For example, normal +Y and offset -4 give an anchor at (0, -9, 0). A zero normal
        // puts the anchor at the origin.
        float3 generatorNormal = Float3Ex.NormalizeOrZero(normal);
        const float outwardAnchorInset = 5f;
        float3 anchorOnPlane = generatorNormal * (offset - outwardAnchorInset);
        floatQuat rot = ChuteClothTopology.OrientationFromDirection(generatorNormal);
        return new ChuteEnvironmentEntry { Shape = Kind.PlaneFallback, PositionLocal = anchorOnPlane, Rot = rot };
    }

    public static ChuteEnvironmentEntry NeighborSphere(float3 center, float radius) =>
        new() { Shape = Kind.NeighborSphere, PositionLocal = center, Radius = radius };
}

/// <summary>
/// Per-vehicle environment scratch, rented from a pool each tick and consumed by
/// <see cref="ChuteEnvironmentSnapshot"/> when the cloth state's entries are built.
/// </summary>
public sealed class ChuteVehicleEnvScratch
{
    /// <summary>
    /// Number of valid BaseEntries. Entries from ClutterStartIndex up to BaseCount are clutter,
    /// which BuildFromScratch drops when the altitude is at or above the ground reach.
    /// </summary>
    public int BaseCount;
    public int ClutterStartIndex;
    /// <summary>
    /// Number of valid Neighbors. NeighborCenters is indexed in parallel with Neighbors, and a NaN
    /// X component marks a center to skip.
    /// </summary>
    public int NeighborCount;
    public float AltitudeAboveTerrainM;
    public float3 LocalUpBody;
    /// <summary>
    /// Preferred terrain plane normal; LocalUpBody is used when this normalizes to zero.
    /// </summary>
    public float3 ContactNormalBody;
    public bool HasTerrainContact;
    public bool HasAnyContact;
    /// <summary>
    /// When false, BuildTerrain keeps the state's previous terrain mesh pose, and clears
    /// HasTerrainMesh only if HasAnyContact is also false.
    /// </summary>
    public bool HasPatchPose;
    public float3 TerrainOriginBody;
    public floatQuat TerrainRotBody;
    public int TerrainVersion;
    /// <summary>
    /// Pooled instances are reused across ticks, so these arrays are allocated once per instance
    /// and hold old data past the current counts.
    /// </summary>
    public readonly ChuteEnvironmentEntry[] BaseEntries = new ChuteEnvironmentEntry[ChuteEnvironmentSnapshot.ScratchBaseCapacity];
    public readonly ChuteClusterNode[] Neighbors = new ChuteClusterNode[ChuteEnvironmentSnapshot.MaxEnvironmentEntries];
    public readonly float3[] NeighborCenters = new float3[ChuteEnvironmentSnapshot.MaxEnvironmentEntries];
}

public static class ChuteEnvironmentSnapshot
{
    public const int MaxEnvironmentEntries = 128;
    public const int MaxClutterEntries = 8;
    public const int ScratchBaseCapacity = 192;
    private const int NeighborBudget = 32;

    /// <summary>
    /// The pool only grows. Instances are handed out again after each reset, so a rented scratch
    /// still carries whatever its previous renter wrote.
    /// </summary>
    private static readonly List<ChuteVehicleEnvScratch> _scratchPool = new();

    /// <summary>
    /// Marks every pool entry re-rentable. Call before a scratch build cycle so each tick rents from a reset cursor.
    /// </summary>
    public static void ResetScratchPool()
    {
        _scratchPoolNext = 0;
    }

    /// <summary>
    /// Rents the next per-vehicle scratch, growing the pool on demand. A rental stays valid until the next
    /// <see cref="ResetScratchPool"/>.
    /// </summary>
    public static ChuteVehicleEnvScratch RentScratch()
    {
        // A cursor at the end means every pooled instance is already rented this cycle, so exactly
        // one new instance is appended.
        if (_scratchPoolNext == _scratchPool.Count)
            _scratchPool.Add(new ChuteVehicleEnvScratch());
        return _scratchPool[_scratchPoolNext++];
    }

    private static int _scratchPoolNext;

    /// <summary>
    /// Builds the terrain plane and, when a patch pose is available, the terrain mesh pose on the cloth state,
    /// relative to the attach point.
    /// </summary>
    public static void BuildTerrain(
        ChuteClothState state,
        ChuteVehicleEnvScratch scratch,
        float3 attachBody,
        float groundReach)
    {
        // The plane flag is rewritten on every call. The mesh pose below survives from earlier
        // calls when there is no patch pose but some contact still exists.
        state.HasPlane = TryBuildTerrainPlane(
            scratch.HasTerrainContact,
            scratch.AltitudeAboveTerrainM,
            groundReach,
            scratch.ContactNormalBody,
            scratch.LocalUpBody,
            attachBody,
            out state.Plane);

        if (!scratch.HasPatchPose)
        {
            if (!scratch.HasAnyContact)
                state.HasTerrainMesh = false;
            return;
        }

        // Only the origin moves into the attach-relative frame; a pure translation leaves the
        // body-frame rotation unchanged.
        state.TerrainOriginLocal = scratch.TerrainOriginBody - attachBody;
        state.TerrainRotLocal = scratch.TerrainRotBody;
        state.TerrainMeshVersion = scratch.TerrainVersion;
        state.HasTerrainMesh = true;
    }

    /// <summary>
    /// Fills the cloth state's environment entries from its rented scratch: nearest neighbour canopies first,
    /// then the base colliders within twice the ground reach of the attach point.
    /// </summary>
    public static void BuildFromScratch(ChuteClothState state)
    {
        ChuteVehicleEnvScratch? scratch = state.EnvScratch;
        if (scratch == null)
        {
            // Without a rented scratch the state gets an empty environment instead of keeping old
            // entries.
            state.EnvironmentEntryCount = 0;
            return;
        }

        Span<ChuteEnvironmentEntry> entries = state.EnvironmentEntries.AsSpan();
        float3 attachBody = state.EnvAttachBody;
        float groundReach = state.EnvGroundReach;
        // Base colliders are culled at twice the ground reach, while neighbour canopies use the
        // ground reach itself.
        float baseReach = 2f * groundReach;
        int count = 0;
        count = AppendNeighborCanopies(
            entries,
            count,
            scratch.Neighbors.AsSpan(0, scratch.NeighborCount),
            scratch.NeighborCenters,
            state.EnvSelfIndex,
            attachBody,
            state.Tuning.NeighborCanopyProxyScale,
            groundReach);

        // Clutter entries trail the base list and are only included near the ground.
        int baseLimit = scratch.AltitudeAboveTerrainM >= groundReach ? scratch.ClutterStartIndex : scratch.BaseCount;
        // The loop stops once the entry span is full, so neighbour canopies, which were added
        // first, take priority over base colliders.
        for (int i = 0; i < baseLimit && count < entries.Length; i++)
        {
            ref ChuteEnvironmentEntry source = ref scratch.BaseEntries[i];
            float3 offset = source.PositionLocal - attachBody;
            // Each reach test is widened by the source entry's own Radius.
            if (WithinReach(offset, baseReach, source.Radius))
                entries[count++] = ChuteEnvironmentEntry.Registry(source.SourceShape, offset, source.Rot);
        }

        state.EnvironmentEntryCount = count;
    }

    private static int AppendOwnVesselColliders(
        Span<ChuteEnvironmentEntry> entries, int count, Vehicle vehicle, float scopeReach)
    {
        if (count >= entries.Length) return count;
        if (!Module<ColliderModule>.TryGetFrom(vehicle.Parts.Modules, out var list) || list.NumModules == 0) return count;

        var shapes = ConstraintSim.ReadOnlyShapes;
        var modules = list.Modules;
        for (int i = 0; i < modules.Length && count < entries.Length; i++)
        {
            ref readonly ColliderModule c = ref modules[i];
            float3 posBody = vehicle.PosAsmbToBody(c.PositionVehicleAsmb).Pack();
            floatQuat rotBody = c.Collider2VehicleAsmb.Pack();
            count = EmitShape(entries, count, shapes, c.Handle, posBody, rotBody, scopeReach);
        }
        return count;
    }

    private static readonly Dictionary<uint, float> _boundingRadiusCache = new();
    private static int _boundingRadiusCacheVersion = -1;

    private static float GetOrComputeBoundingRadius(BepuPhysics.Collidables.TypedIndex handle)
    {
        // Cached radii are dropped whenever the shape registry version changes.
        int currentVersion = ConstraintSim.ShapesVersion;
        if (currentVersion != _boundingRadiusCacheVersion)
        {
            _boundingRadiusCache.Clear();
            _boundingRadiusCacheVersion = currentVersion;
        }

        uint packed = handle.Packed;
        if (_boundingRadiusCache.TryGetValue(packed, out float cached))
            return cached;

        float radius = ClutterEcotypePhysicalData.ComputeBoundingRadius(handle);
        // Non-positive radii are not cached, so such shapes are recomputed on every lookup and
        // then rejected by EmitShape.
        if (radius > 0f)
            _boundingRadiusCache[packed] = radius;
        return radius;
    }

    /// <summary>
    /// Emits one collider descriptor per leaf shape within reach. Top-level compounds are expanded one level so
    /// each child carries its own bounding radius for the reach check.
    /// </summary>
    private static int EmitShape(
        Span<ChuteEnvironmentEntry> entries,
        int count,
        BepuPhysics.Collidables.Shapes shapes,
        BepuPhysics.Collidables.TypedIndex handle,
        float3 centerBody,
        floatQuat rotBody,
        float reach,
        int depth = 0)
    {
        // Recursion stops once the span is full or the handle refers to no shape.
        if (count >= entries.Length || !handle.Exists) return count;

        if (handle.Type == BepuPhysics.Collidables.Compound.TypeId ||
            handle.Type == BepuPhysics.Collidables.BigCompound.TypeId)
        {
            if (depth > 0) return count; // depth-1 walk only; nested compounds are skipped
            var children = handle.Type == BepuPhysics.Collidables.Compound.TypeId
                ? shapes.GetShape<BepuPhysics.Collidables.Compound>(handle.Index).Children
                : shapes.GetShape<BepuPhysics.Collidables.BigCompound>(handle.Index).Children;
            for (int i = 0; i < children.Length && count < entries.Length; i++)
            {
                ref readonly var child = ref children[i];
                // The child pose is composed with its parent: the child's local offset is rotated
                // by the parent rotation and added to the parent center.
                float3 childPos = centerBody + Float3Ex.Transform(child.LocalPosition.FromBepu(), rotBody);
                floatQuat childRot = QuaternionEx.Concatenate(child.LocalOrientation.FromBepu(), rotBody);
                count = EmitShape(entries, count, shapes, child.ShapeIndex, childPos, childRot, reach, depth + 1);
            }
            return count;
        }

        float boundingRadius = GetOrComputeBoundingRadius(handle);
        if (boundingRadius <= 0f || !WithinReach(centerBody, reach, boundingRadius))
            return count;

        var entry = ChuteEnvironmentEntry.Registry(handle, centerBody, rotBody);
        // The Registry factory leaves Radius at zero, so the computed bounding radius is stored on
        // the entry here.
        entry.Radius = boundingRadius;
        entries[count++] = entry;
        return count;
    }

    private static bool WithinReach(float3 centerLocal, float reach, float boundingRadius)
    {
        // The entry passes when its bounding sphere reaches into the sphere of radius reach around
        // the origin. Squared lengths are compared to avoid a square root: reach 10 and radius 2
        // accept a center 11 away (121 <= 144) and reject one 13 away (169 > 144).
        float cullReach = reach + boundingRadius;
        return centerLocal.LengthSquared() <= cullReach * cullReach;
    }

    private static bool TryBuildTerrainPlane(
        bool hasTerrainContact,
        float altitudeAboveTerrainM,
        float groundReachM,
        float3 contactNormalBody,
        float3 localUpBody,
        float3 attachBody,
        out ChuteEnvironmentEntry entry)
    {
        entry = default;

        // Without terrain contact a plane is built only below the ground reach; for example,
        // altitude 12 with reach 10 gives no plane.
        if (!hasTerrainContact && altitudeAboveTerrainM >= groundReachM)
            return false;

        // The contact normal is preferred and the body-frame up vector is the fallback. If both
        // are degenerate, no plane is made.
        float3 terrainNormal = Float3Ex.NormalizeOrZero(contactNormalBody);
        if (terrainNormal.LengthSquared() <= 1e-8f)
            terrainNormal = Float3Ex.NormalizeOrZero(localUpBody);
        if (terrainNormal.LengthSquared() <= 1e-8f)
            return false;

        entry = TerrainPlaneEntry(terrainNormal, altitudeAboveTerrainM, attachBody);
        return true;
    }

    /// <summary>
    /// Builds the terrain plane entry from the body-frame up normal and the altitude, relative to the attach point.
    /// </summary>
    private static ChuteEnvironmentEntry TerrainPlaneEntry(float3 normalBody, float altitudeAboveTerrainM, float3 attachBody)
    {
        float3 localUp = Float3Ex.NormalizeOrZero(normalBody);
        // The surface lies altitude below the body origin along up, so relative to the attach
        // point its offset is -altitude minus the attach point's height along up. Altitude 3 with
        // the attach point 1 unit up gives -4, and PlaneFallback then anchors the plane 9 below
        // the attach point.
        float surfaceOffset = -altitudeAboveTerrainM - float3.Dot(attachBody, localUp);
        return ChuteEnvironmentEntry.PlaneFallback(localUp, surfaceOffset);
    }

    /// <summary>
    /// Adds neighbour canopies within reach as finite spheres.
    /// Keeps the nearest cluster members instead of first-come so compaction cannot starve nearby canopies.
    /// </summary>
    private static int AppendNeighborCanopies(
        Span<ChuteEnvironmentEntry> entries,
        int count,
        ReadOnlySpan<ChuteClusterNode> neighbors,
        ReadOnlySpan<float3> neighborCentersBody,
        int selfIndex,
        float3 attachBody,
        float radiusScale,
        float reach)
    {
        // The emit limit is the smallest of the neighbour budget and the room left under both the
        // span length and MaxEnvironmentEntries; with 120 entries already used it is 8.
        int limit = Math.Min(NeighborBudget, Math.Min(entries.Length, MaxEnvironmentEntries) - count);
        if (limit <= 0) return count;

        // Candidates fill a fixed, budget-sized buffer kept sorted nearest first, so the limit
        // picks the closest canopies whatever their order in neighbors.
        Span<NeighborCandidate> candidates = stackalloc NeighborCandidate[NeighborBudget];
        int candidateCount = 0;
        for (int i = 0; i < neighbors.Length; i++)
        {
            // The vehicle's own canopy is skipped by index, and a NaN center X marks a neighbour
            // with no usable center.
            if (i == selfIndex) continue;
            float3 center = neighborCentersBody[i];
            if (float.IsNaN(center.X)) continue;

            var candidate = new NeighborCandidate
            {
                Center = center - attachBody,
                Radius = neighbors[i].CanopyRadius * radiusScale
            };
            if (!WithinReach(candidate.Center, reach, candidate.Radius))
                continue;

            candidate.DistanceSq = candidate.Center.LengthSquared();
            candidateCount = OfferNearestNeighbor(candidate, candidates, candidateCount);
        }

        int emitCount = Math.Min(candidateCount, limit);
        for (int i = 0; i < emitCount; i++)
        {
            ref NeighborCandidate candidate = ref candidates[i];
            entries[count++] = ChuteEnvironmentEntry.NeighborSphere(
                candidate.Center,
                candidate.Radius);
        }

        return count;
    }

    /// <summary>
    /// Inserts into a buffer sorted by ascending DistanceSq and returns the new count. A full
    /// buffer drops its farthest entry for a closer candidate and rejects a candidate no closer
    /// than that entry; ties go after existing entries. For a full buffer [1, 4, 9] and candidate
    /// 2, the 9 is overwritten, 4 shifts right, and the buffer becomes [1, 2, 4] with the count
    /// unchanged.
    /// </summary>
    private static int OfferNearestNeighbor(
        in NeighborCandidate candidate,
        Span<NeighborCandidate> destination,
        int count)
    {
        if (destination.Length == 0) return 0;
        if (count == destination.Length && candidate.DistanceSq >= destination[count - 1].DistanceSq)
            return count;

        int index = count < destination.Length ? count : destination.Length - 1;
        while (index > 0 && destination[index - 1].DistanceSq > candidate.DistanceSq)
        {
            destination[index] = destination[index - 1];
            index--;
        }

        destination[index] = candidate;
        return count < destination.Length ? count + 1 : count;
    }

    private struct NeighborCandidate
    {
        public float3 Center;
        public float Radius;
        public float DistanceSq;
    }
}
