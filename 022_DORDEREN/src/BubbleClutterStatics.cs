/*
 * Keeps physics statics for the clutter instances in grid cells near vehicles, and breaks
 * instances that are hit hard enough. Update collects, for each ecotype, the cells overlapping
 * each vehicle close to the celestial. It drops cached cells that are no longer wanted and builds
 * new ones, making one static per collider and mapping each handle to its instance key and mass.
 * Workers first record hits in per-worker buffers sized by CreateHitBuffers. ApplyPendingHits then
 * keeps the peak energy per static, removes instances whose peak reaches mass × BreakEnergyPerKg,
 * and queues their keys for PopulatePendingExclusions. Poses are kept in Ccf and re-expressed
 * around the bubble origin.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepuPhysics;
using BepuPhysics.Collidables;
using Ellatix.Numerics;

namespace DORDEREN;

public sealed partial class BubbleClutterStatics
{
    /// <summary>
    /// This is static, so it is shared by every instance. The threshold is mass times this value: a
    /// 40 kg instance needs a peak hit of 1000 J.
    /// </summary>
    public static float BreakEnergyPerKg = 25f; // J/kg

    /// <summary>
    /// The same grid cell under two ecotypes gives two separate keys, each with its own list of
    /// statics.
    /// </summary>
    private readonly struct CellKey : IEquatable<CellKey>
    {
        public readonly int EcotypeIndex;
        public readonly CubeCellGrid.Cell Cell;

        public CellKey(int ecotypeIndex, CubeCellGrid.Cell cell)
        {
            EcotypeIndex = ecotypeIndex;
            Cell = cell;
        }

        public bool Equals(CellKey other) => EcotypeIndex == other.EcotypeIndex && Cell.Equals(other.Cell);
        public override bool Equals(object? obj) => obj is CellKey other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(EcotypeIndex, Cell.GetHashCode());
    }

    /// <summary>
    /// One entry per collider. The stored Ccf pose and shape let the static be redescribed and
    /// drawn later. SubCellId lets RemoveInstance find every collider of one instance.
    /// </summary>
    private readonly struct ClutterPhysicalInstance(
        StaticHandle handle,
        TypedIndex shape,
        double3 positionCcf,
        doubleQuat rotationCcf,
        uint subCellId)
    {
        public readonly StaticHandle Handle = handle;
        public readonly TypedIndex Shape = shape;
        public readonly double3 PositionCcf = positionCcf;
        public readonly doubleQuat RotationCcf = rotationCcf;
        public readonly uint SubCellId = subCellId;
    }

    // Stable identity for a clutter instance: celestial + ecotype + grid cell + subcell init data.
    public readonly struct ClutterInstanceKey
    {
        public readonly KeyHash CelestialHash;
        public readonly int EcotypeIndex;
        public readonly CubeCellGrid.Cell Cell;
        public readonly uint SubCellId;

        public ClutterInstanceKey(KeyHash celestialHash, int ecotypeIndex, CubeCellGrid.Cell cell, uint subCellId)
        {
            CelestialHash = celestialHash;
            EcotypeIndex = ecotypeIndex;
            Cell = cell;
            SubCellId = subCellId;
        }
    }

    /// <summary>
    /// Every collider of an instance shares this info, so a hit on any one of them can break the
    /// whole instance.
    /// </summary>
    private readonly struct ClutterStaticInfo(ClutterInstanceKey key, float mass)
    {
        public readonly ClutterInstanceKey Key = key;
        public readonly float Mass = mass;
    }

    public int StaticCount => _statics.Count;

    public int CellCount => _instanceData.Count;

    public bool IsClutterStatic(StaticHandle handle) => _statics.ContainsKey(handle);

    public void CreateHitBuffers(int workerCount)
    {
        // A new array is made only when there are too few buffers. A larger existing array is
        // kept.
        if (_hitsThisPass != null && _hitsThisPass.Length >= workerCount) return;
        _hitsThisPass = new List<PendingHit>[workerCount];
        for (var i = 0; i < workerCount; i++) _hitsThisPass[i] = new List<PendingHit>();
    }

    public void ReportHit(int workerIndex, StaticHandle handle, float impactKineticEnergy)
    {
        var buffers = _hitsThisPass;
        // The unsigned compare rejects negative and too-large indices in one test. Hits that
        // arrive before buffers exist, or on statics that are not clutter, are dropped.
        if (buffers == null || (uint)workerIndex >= (uint)buffers.Length) return;
        if (!_statics.ContainsKey(handle)) return;
        buffers[workerIndex].Add(new PendingHit(handle, impactKineticEnergy));
    }

    // Fold per-worker buffers into the peak-energy dict, then remove every static whose peak
    // energy reaches its break threshold and queue its key as a pending exclusion.
    public void ApplyPendingHits(ConstraintSim sim)
    {
        var buffers = _hitsThisPass;
        if (buffers == null) return;

        foreach (var workerBuffer in buffers)
        {
            foreach (var pending in workerBuffer)
            {
                // GetValueRefOrAddDefault inserts 0 for a new handle, so the max works at once.
                // Energies are not summed: hits of 300 J and 500 J give a peak of 500 J.
                ref var peak = ref CollectionsMarshal.GetValueRefOrAddDefault(_peakHitEnergies, pending.Handle, out _);
                peak = MathF.Max(peak, pending.ImpactKineticEnergy);
            }
            workerBuffer.Clear();
        }

        foreach (var (handle, peak) in _peakHitEnergies)
        {
            // When RemoveInstance has already removed a sibling collider's handle, that handle is
            // skipped here, so each instance is removed and queued once per pass.
            if (!_statics.TryGetValue(handle, out var info)) continue;

            var breakThreshold = info.Mass * BreakEnergyPerKg;
            // The break test is peak >= threshold. For 40 kg, a 1000 J peak breaks the instance
            // and 999 J does not.
            if (peak < breakThreshold)
            {
                continue;
            }

            RemoveInstance(sim, in info.Key);
            _pendingExclusions.Add(info.Key);
        }

        // Peaks do not carry over, so each pass judges only its own hits.
        _peakHitEnergies.Clear();
    }

    // Drains the broken-clutter list into the caller's exclusion collection and clears our list.
    public void PopulatePendingExclusions(List<ClutterInstanceKey> destination)
    {
        destination.AddRange(_pendingExclusions);
        _pendingExclusions.Clear();
    }

    public void ClearPendingExclusions()
    {
         _pendingExclusions.Clear();
    }

    public void RemoveInstance(ConstraintSim sim, in ClutterInstanceKey instance)
    {
        // This does nothing when the cell is not loaded.
        if (!_instanceData.TryGetValue(new CellKey(instance.EcotypeIndex, instance.Cell), out var list)) return;

        // The loop runs backwards so RemoveAt does not shift entries that are still to be checked.
        // Every collider with the matching subcell id is removed.
        for (var i = list.Count - 1; i >= 0; i--)
        {
            var p = list[i];
            if (p.SubCellId != instance.SubCellId) continue;

            _statics.Remove(p.Handle);
            sim.Simulation.Statics.Remove(p.Handle, ref StaticsShouldntAwakenBodies.Shared);
            list.RemoveAt(i);
        }
    }

    public void Update(ConstraintSim sim, Celestial celestial, ClutterEcotypePhysicalData[] ecotypes,
        List<VehicleUpdateState> vehicleStates, in BubbleOrigin origin)
    {
        // Only vehicles within the mean radius plus 1.25 times the approximate maximum terrain
        // height are considered. For example, 600000 and 8000 give a radius of 610000.
        var tractionRadius = celestial.MeanRadius + celestial.MaxTerrainHeightApprox * 1.25;
        var tractionRadiusSq = tractionRadius * tractionRadius;

        _desiredCells.Clear();
        foreach (var state in vehicleStates)
        {
            var vehiclePositionCce = state.ReadOnlyVehicle.GetPositionCce();
            var distanceSq = vehiclePositionCce.LengthSquared();
            if (distanceSq > tractionRadiusSq) continue;

            // The vehicle position scaled to unit length is its up direction. The next line turns
            // it into Ccf for the grid lookup.
            var cceUpOfEntity = vehiclePositionCce / Math.Sqrt(distanceSq);
            var cceUpOfVoxelByRenderFrame = Double3Ex.Transform(cceUpOfEntity, celestial.GetCce2Ccf());

            var boundingSphereRadius = state.ReadOnlyVehicle.BoundingSphereRadiusBody;

            for (var i = 0; i < ecotypes.Length; i++)
            {
                var uncoveredCells = ecotypes[i].VesselGrid.GetOverlappingCellsLoaded(cceUpOfVoxelByRenderFrame, boundingSphereRadius);
                foreach (var cell in uncoveredCells) _desiredCells.Add(new CellKey(i, cell));
            }
        }

        // Outgoing keys are gathered first, because _instanceData cannot be changed while its keys
        // are being enumerated.
        _outgoingCells.Clear();
        foreach (var key in _instanceData.Keys)
        {
            if (!_desiredCells.Contains(key)) _outgoingCells.Add(key);
        }
        foreach (var key in _outgoingCells) RemoveCell(sim, key);

        foreach (var key in _desiredCells)
        {
            // Cells already loaded are kept as they are, not rebuilt.
            if (_instanceData.ContainsKey(key)) continue;
            AddCell(sim, celestial, ecotypes[key.EcotypeIndex], key, origin);
        }
    }

    /// <summary>
    /// Makes a static for every collider of every instance the ecotype placed in the cell, posed in
    /// the bubble frame (the Ccf axes about the bubble origin), and records each with its
    /// instance's key and mass so a hard enough hit can break it. A cell whose placements have not
    /// been read back yet, or that holds none, is left out so a later update adds it.
    /// </summary>
    private void AddCell(ConstraintSim sim, Celestial celestial, ClutterEcotypePhysicalData ecotype, CellKey key,
        in BubbleOrigin origin)
    {
        if (!ecotype.TryGetCellData(key.Cell, out var instances) || instances.IsEmpty) return;

        if (!_instanceListPool.TryPop(out var list)) list = new List<ClutterPhysicalInstance>();

        double3 anchorDirection = ecotype.VesselGrid.GetCellAnchorDirection(key.Cell);
        foreach (ref readonly var instance in instances)
        {
            // The instance direction is the cell anchor plus the stored delta, normalized. Its
            // position is that direction times the mean radius plus the terrain altitude.
            double3 direction = Double3Ex.NormalizeOrZero(anchorDirection + (double3)instance.CcfDirDelta);
            double3 positionCcf = direction * (celestial.MeanRadius + instance.TerrainAltitude);
            doubleQuat rotationCcf = ClutterEcotypePhysicalData.ReconstructQuat(instance.RotationQuat);
            var info = new ClutterStaticInfo(
                new ClutterInstanceKey(celestial.Hash, key.EcotypeIndex, key.Cell, instance.SubCellId),
                (float)ecotype.GetMass(instance.ObjectId, instance.ScaleId));

            foreach (var collider in ecotype.GetColliders(instance.ObjectId, instance.ScaleId))
            {
                // The collider's local offset is rotated by the instance rotation, and its
                // rotation is concatenated with that rotation, which gives its Ccf pose.
                double3 colliderPositionCcf = positionCcf + collider.LocalPosition.Transform(rotationCcf);
                doubleQuat colliderRotationCcf = QuaternionEx.Concatenate(collider.LocalRotation, rotationCcf);
                // The physics pose is the Ccf position minus the bubble origin. The Ccf pose is
                // kept in the list so the pose can be rebuilt when the origin changes.
                var description = StaticDescription.Create(
                    (colliderPositionCcf - origin.PositionBub).ToBepu(),
                    colliderRotationCcf.ToBepu(),
                    collider.Handle);
                var handle = sim.Simulation.Statics.Add(description, ref StaticsShouldntAwakenBodies.Shared);
                list.Add(new ClutterPhysicalInstance(handle, collider.Handle, colliderPositionCcf, colliderRotationCcf,
                    instance.SubCellId));
                _statics[handle] = info;
            }
        }

        _instanceData[key] = list;
    }

    private void RemoveCell(ConstraintSim sim, CellKey key)
    {
        // Removing an unknown key does nothing. A removed cell's list is cleared and returned to
        // the pool.
        if (!_instanceData.Remove(key, out var list)) return;

        foreach (var instance in list)
        {
            _statics.Remove(instance.Handle);
            sim.Simulation.Statics.Remove(instance.Handle, ref StaticsShouldntAwakenBodies.Shared);
        }

        list.Clear();
        _instanceListPool.Push(list);
    }

    // When the bubble origin snaps, every cached static's pose is re-described around the new origin.
    public void RedescribeForSnappedOrigin(ConstraintSim sim, in BubbleOrigin origin)
    {
        foreach (var list in _instanceData.Values)
        {
            foreach (var instance in list)
            {
                // The pose is rebuilt from the stored Ccf pose. Handles stay the same, so _statics
                // and the cell lists remain valid.
                var description = StaticDescription.Create(
                    (instance.PositionCcf - origin.PositionBub).ToBepu(),
                    instance.RotationCcf.ToBepu(),
                    instance.Shape);
                sim.Simulation.Statics.ApplyDescription(instance.Handle, description);
            }
        }
    }

    public void Clear(ConstraintSim? sim)
    {
        foreach (var list in _instanceData.Values)
        {
            // With a null sim, only the bookkeeping is cleared and the physics statics are left in
            // place. Pending exclusions are not cleared here.
            if (sim != null)
            {
                foreach (var instance in list) sim.Simulation.Statics.Remove(instance.Handle);
            }
            list.Clear();
            _instanceListPool.Push(list);
        }
        _instanceData.Clear();
        _desiredCells.Clear();
        _statics.Clear();
        _peakHitEnergies.Clear();

        if (_hitsThisPass != null) foreach (var buffer in _hitsThisPass) buffer.Clear();
    }

    public void DebugDrawColliders(Celestial celestial)
    {
        var camera = Program.GetCamera();
        var ccf2Cce = celestial.GetCcf2Cce();

        foreach (var list in _instanceData.Values)
        {
            foreach (var instance in list)
            {
                // The Ccf pose is turned into Cce and then into Ecl, and the camera then converts
                // it to its own space for drawing.
                var cceInstancePosition = celestial.GetPositionEclFromCce(Double3Ex.Transform(instance.PositionCcf, ccf2Cce));
                var cceInstanceRotation = QuaternionEx.Concatenate(instance.RotationCcf, ccf2Cce);
                ClutterEcotypePhysicalData.DrawColliderShape(instance.Shape, camera.EclToEgo(cceInstancePosition), cceInstanceRotation,
                    GizmosRenderer.DebugColliderColor);
            }
        }
    }

    /// <summary>
    /// Maps each loaded cell to one entry per collider. Lists go back to _instanceListPool when a
    /// cell is removed or cleared.
    /// </summary>
    private readonly Dictionary<CellKey, List<ClutterPhysicalInstance>> _instanceData = new();
    private readonly Stack<List<ClutterPhysicalInstance>> _instanceListPool = new();
    /// <summary>
    /// _desiredCells and _outgoingCells are scratch sets that are rebuilt on every Update.
    /// </summary>
    private readonly HashSet<CellKey> _desiredCells = new();
    private readonly List<CellKey> _outgoingCells = [];

    /// <summary>
    /// Any handle in this map counts as clutter for IsClutterStatic and ReportHit. Removing a
    /// handle here makes later hits on it be ignored.
    /// </summary>
    private readonly Dictionary<StaticHandle, ClutterStaticInfo> _statics = new();
    private readonly Dictionary<StaticHandle, float> _peakHitEnergies = new();
    private readonly List<ClutterInstanceKey> _pendingExclusions = [];
    // Per-worker hit buffers, sized by CreateHitBuffers.
    private List<PendingHit>[]? _hitsThisPass;

    /// <summary>
    /// A single reported hit, held in a worker's buffer until ApplyPendingHits folds it in.
    /// </summary>
    private readonly struct PendingHit(StaticHandle handle, float impactKineticEnergy)
    {
        public readonly StaticHandle Handle = handle;
        public readonly float ImpactKineticEnergy = impactKineticEnergy;
    }
}
