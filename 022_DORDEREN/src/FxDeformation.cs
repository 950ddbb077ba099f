using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;
using Ellatix.Numerics;
using DORDEREN.Deformation;

namespace DORDEREN;

/// <summary>Tunables, telemetry and per-part state for the vessel structural-deformation system.</summary>
public partial class FxDeformation : ModuleStateful<FxDeformation, FxDeformationState, EmptyStruct, EmptyStruct>
{
    /// <summary>Hard ceiling on dents per part. Mirrors the shader's unrolled loop bound.</summary>
    public const int MaxDentsCeiling = 10;

    /// <summary>GPU spec constant carrying the active per-part dent count.</summary>
    public const int DENT_COUNT_SPEC_ID = 30;

    public const string TEMPLATE_ID = "FxDeformation";

    /// <summary>
    /// Effective per-part dent capacity, read LIVE from the graphics settings each use. It drives
    /// the CPU replace-worst pool, the merge cap and the GPU state write, so changing the Vessel
    /// Deformation Quality setting changes dent capacity everywhere at once.
    /// </summary>
    public static int MaxDents =>
        Math.Clamp((int)GameSettings.Current.Graphics.VesselDeformationQuality, 1, MaxDentsCeiling);
    /// <summary>
    /// Counters below are bumped with Interlocked from any reporting thread; they are telemetry
    /// only and never reset here.
    /// </summary>
    public static class Shared
    {
        public static int TotalReported;
        public static int TotalAdded;
        public static int TotalMerged;
        public static int TotalDropped;

        /// <summary>Global structural-deformation switch; when off, contact reports are ignored.</summary>
        public static bool Enabled = true;

        /// <summary>Tuning lives in <see cref="DentFieldParams"/>; <see cref="Params"/> matches the shipped settings.</summary>
        public static DentFieldParams Params = new DentFieldParams
        {
            MaxSlope = 0.74f,
            DepthScale = 1.01f,
            MinInwardComponent = 0.5f,
            // No chord or size widening: a dent is exactly the impact patch, so a small bump is a
            // small dent. The slope limit alone governs how smooth the cap is.
            ChordFactor = 0.0f,
            MinGap = 0.0f,
        };

        // PressureThresholdFraction: a contact dents when accumulated pressure / crash tolerance >= this.
        public static float PressureThresholdFraction = 0.5f;
        // DepthPerToleranceFraction: dent depth = min(fraction * this, MaxDepthFraction) * scaled part radius.
        public static float DepthPerToleranceFraction = 0.099f;
        // MaxDepthFraction: cap on dent depth as fraction of the scaled part radius.
        public static float MaxDepthFraction = 0.15f;
        // RadiusScale: dent radius = clamp(K * sqrt(areaSqM / π), MIN, MAX) * scaled part radius.
        public static float RadiusScale = 2.29f;
        public static float MinRadiusFraction = 0.314f;
        public static float MaxRadiusFraction = 0.709f;
        // PartRadiusInfluence: blend between ReferenceRadiusMetres (0) and the real part radius (1)
        //   used as the baseline for the fractions above.
        public static float PartRadiusInfluence = 1.0f;
        // ReferenceRadiusMetres: the nominal part radius the fractions above are authored against.
        public static float ReferenceRadiusMetres = 1.5f;
    }

    private readonly Lock _lock = new();
    private readonly List<PendingImpact> _pending = new(MAX_PENDING);
    private readonly List<Dent> _dents = new(MaxDentsCeiling);
    private bool _dirty;
    private bool _clearRequested;

    /// <summary>
    /// Parts that currently carry at least one published dent. Updated only on the
    /// empty/non-empty transitions in <see cref="WriteState"/> and on <see cref="Dispose"/>.
    /// See <see cref="TryGetDentsForTree"/>.
    /// </summary>
    public static int DentedPartCount;
    private bool _published;   // whether _dents is currently reflected in DentedPartCount

    public FxDeformation() : base(TEMPLATE_ID) { }
    public override void Dispose()
    {
        // A published dent set would otherwise never be balanced once the module is gone --
        // decrement here once.
        if (_published)
        {
            Interlocked.Decrement(ref DentedPartCount);
            _published = false;
        }
        base.Dispose();
    }

    public int DentCount => _dents.Count;

    /// <summary>Scale a mesh radius (metres) for a part: the <c>PartRadiusInfluence</c>-blend of the
    /// nominal <c>ReferenceRadiusMetres</c> and the real <c>partRadius</c>. At influence 1 the
    /// real part radius is used; at 0 every part uses the reference radius. Never negative.</summary>
    public static float ScaleRadius(double partRadius)
    {
        float t = Shared.PartRadiusInfluence;
        float scale = MathEx.Lerp(Shared.ReferenceRadiusMetres, (float)partRadius, t);
        return scale > 0f ? scale : 0f;
    }

    /// <summary>Creates the per-part deformation module on the body part of any vessel with drawable geometry.</summary>
    public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
    {
        // Create on the body part, where the dents live with the mesh.
        if (template.IsSubPart)
            return;
        bool drawable = !part.Modules.Get<PartModelModule>().IsEmpty
            || !part.Modules.Get<PartModelDynamicModule>().IsEmpty;
        foreach (var sub in part.SubParts)
        {
            if (drawable)
                break;
            drawable = !sub.Modules.Get<PartModelModule>().IsEmpty
                || !sub.Modules.Get<PartModelDynamicModule>().IsEmpty;
        }

        var body = part.FullPart;
        if (!drawable)
            return;
        if (!body.Modules.Get<FxDeformation>().IsEmpty)
            return;
        var module = new FxDeformation { Parent = body };
        body.Modules.Add(module);
    }

    public override void CreateStates(out FxDeformationState state, out EmptyStruct fxState)
    {
        state = FxDeformationState.Empty;
        fxState = new EmptyStruct();
    }

    /// <summary>
    /// Publicly callable contact-reporting path for plume pressures and collision impulses. The
    /// accumulated pressure, as a fraction of the body part's crash tolerance, becomes a dent that
    /// is staged on the body part's deformation module. Nothing happens while deformation is
    /// disabled globally or in the graphics settings.
    /// </summary>
    public static void ReportContact(Part part,
        float3 centerOfMassAsmb, float3 pointBody, float3 normalBody,
        double impulsePerArea, double areaSquareMetres)
    {
        var body = part.FullPart;                              // dents live on the body

        if (!FxDeformation.Shared.Enabled) return;
        if (!GameSettings.Current.Graphics.VesselDeformation) return;

        var dentModules = body.Modules.Get<FxDeformation>();
        if (dentModules.IsEmpty) return;

        // Normalise by the crash-structural capacity of the body part.
        double tol = body.CrashTolerancePascals;
        // Written as a negated comparison so a NaN or zero tolerance also bails out, which also
        // guards the division below.
        if (!(tol > 0)) return;
        double pressure = PartStructuralLimits.AccumulatedPressure(impulsePerArea);
        // Hit loudness as a fraction of the structural limit.
        double lf = pressure / tol;
        // Negated comparison so a NaN ratio is treated as below threshold. Example: pressure 60
        // kPa against tolerance 100 kPa gives 0.6, which dents at the 0.5 threshold.
        if (!(lf >= FxDeformation.Shared.PressureThresholdFraction)) return;

        float partRadius = ScaleRadius(body.Radius);
        if (partRadius <= 0f) return;

        // The depth is a pure function of hit strength, so an identical hit lands an identical dent.
        float depth = (float)Math.Min(lf * FxDeformation.Shared.DepthPerToleranceFraction,
                                      FxDeformation.Shared.MaxDepthFraction) * partRadius;
        // Equivalent circle radius of the contact patch; a negative area is treated as zero.
        // Example: 0.5 m² gives about 0.40 m, times RadiusScale 2.29 is about 0.91 m before
        // clamping to 0.314R..0.709R.
        float radius = MathF.Sqrt((float)Math.Max(areaSquareMetres, 0) / MathF.PI);
        radius = float.Clamp(FxDeformation.Shared.RadiusScale * radius,
                             FxDeformation.Shared.MinRadiusFraction * partRadius,
                             FxDeformation.Shared.MaxRadiusFraction * partRadius);

        float floatRadius = radius;
        // Rejects zero and NaN values, which the clamp and min above can still produce.
        if (!(depth > 0f) || !(floatRadius > 0f)) return;

        // Bring the contact point and normal from the vehicle assembly frame into the part frame.
        double3 pointAsmb = (double3)pointBody + (double3)centerOfMassAsmb;
        var toPart = QuaternionEx.Inverse(body.Asmb2VehicleAsmb);
        double3 pointPart = Double3Ex.Transform(pointAsmb - body.PositionVehicleAsmb, toPart);
        double3 normalPart = Double3Ex.Transform((double3)normalBody, toPart);
        // A degenerate normal or non-finite point would poison the dent pool and the shader data,
        // so such contacts are dropped.
        if (!(normalPart.LengthSquared() > 1e-12)
            || !double.IsFinite(pointPart.X) || !double.IsFinite(pointPart.Y) || !double.IsFinite(pointPart.Z)) return;
        normalPart = double3.Normalize(normalPart);

        // Inward direction from the contact point towards the part centre, used to limit how far
        // the dent axis may tilt away from the hull.
        var box = body.BoundingBoxPartAsmb;
        var partCentre = (box.Item1 + box.Item2) * 0.5;
        var outward = pointPart - partCentre;
        // When the contact sits at the box centre there is no outward direction, so the contact
        // normal stands in for the inward axis.
        var inwardPart = outward.LengthSquared() > 1e-12
            ? -double3.Normalize(outward)
            : normalPart;

        var pending = new PendingImpact(
            PointPartAsmb: (float3)pointPart,
            DirectionPartAsmb: (float3)normalPart,
            InwardPartAsmb: (float3)inwardPart,
            Radius: floatRadius,
            Depth: depth);

        // Only the first module is used; CreateComponents adds at most one per body part.
        dentModules[0].Enqueue(in pending);
    }

    // Impacts may be reported from any thread: Enqueue stages them (dropping the oldest beyond
    // this bound) and Drain applies them to the dent pool and the shader state.
    private const int MAX_PENDING = 64;

    private readonly record struct PendingImpact(
        float3 PointPartAsmb,
        float3 DirectionPartAsmb,
        float3 InwardPartAsmb,
        float Radius,
        float Depth);

    private void Enqueue(in PendingImpact impact)
    {
        lock (_lock)
        {
            // Bounded queue: the oldest staged impact is discarded so a burst cannot grow the list
            // without limit. TotalReported still counts every call.
            if (_pending.Count >= MAX_PENDING)
                _pending.RemoveAt(0);
            _pending.Add(impact);
            Interlocked.Increment(ref FxDeformation.Shared.TotalReported);
        }
    }

    private void Drain(ref FxDeformationState state)
    {
        // Wipe the dent pool when a clear was requested (see ClearDents).
        bool clear;
        // The clear flag is taken and reset under the lock so a ClearDents racing with Drain is
        // honoured exactly once.
        lock (_lock)
        {
            clear = _clearRequested;
            _clearRequested = false;
        }
        if (clear)
        {
            _dents.Clear();
            _dirty = true;
        }

        // This re-clamp to the CURRENT cap runs every frame: MaxDents is read live from the
        // settings, so lowering it evicts the now-excess dents without waiting for a new impact.
        int cap = MaxDents;
        while (_dents.Count > cap)
        // Evict by smallest depth (the least visible dent).
        {
            // Linear scan is fine since the pool never exceeds MaxDentsCeiling entries.
            int worst = 0;
            for (int i = 1; i < _dents.Count; i++)
                if (_dents[i].Depth < _dents[worst].Depth) worst = i;
            _dents.RemoveAt(worst);
            _dirty = true;   // eviction re-writes the shader even without a new impact
        }

        if (_dirty)
        {
            WriteState(ref state);
            _dirty = false;
        }

        // Unlocked peek used as a fast exit; a count change from another thread is picked up on a
        // later Drain or by the locked copy below.
        if (_pending.Count == 0) return;

        PendingImpact[] snapshot;
        // Copy then release the lock so Enqueue callers are not blocked while dents are merged.
        lock (_lock)
        {
            snapshot = _pending.ToArray();
            _pending.Clear();
        }

        var fieldParams = FxDeformation.Shared.Params;

        // Depth cap scales with the part radius.
        float maxDepth = FxDeformation.Shared.MaxDepthFraction * ScaleRadius(this.Parent!.Radius);
        foreach (var p in snapshot)
        {
            var directionPart = DentField.ClampDirection(p.DirectionPartAsmb, p.InwardPartAsmb, fieldParams.MinInwardComponent);

            var newDent = new Dent(p.PointPartAsmb, directionPart, p.Radius, p.Depth);
            var result = DentField.AddOrMerge(
                _dents,
                null,
                newDent,
                MaxDents,
                maxDepth,
                in fieldParams,
                0.5f,
                0.7f);
            switch (result)
            {
                case DentAddResult.Added:
                case DentAddResult.Replaced:
                    Interlocked.Increment(ref FxDeformation.Shared.TotalAdded);
                    break;
                case DentAddResult.Merged:
                    Interlocked.Increment(ref FxDeformation.Shared.TotalMerged);
                    break;
                default:
                    Interlocked.Increment(ref FxDeformation.Shared.TotalDropped);
                    break;
            }
        }

        // Always rewritten after processing impacts, even if every one was dropped.
        WriteState(ref state);
    }

    private void WriteState(ref FxDeformationState state)
    {
        var p = FxDeformation.Shared.Params;
        float scale = DentField.EffectiveScale(CollectionsMarshalSpan<Dent>(_dents),
            default, in p);

        // Guards against writing beyond the current cap if the pool is larger than MaxDents at
        // this point.
        int count = Math.Min(_dents.Count, MaxDents);
        state.Scale = scale;
        for (int i = 0; i < count; i++) state.Set(i, _dents[i]);
        state.Count = count;

        // Register with the vessel-level dent index ONLY on an empty<->non-empty transition, so
        // the common impact-burst path (Count >= 1 -> Count >= 1) costs nothing here.
        bool nowPublished = count > 0;
        if (nowPublished != _published)
        {
            // Keeps DentedPartCount equal to the number of modules whose last published count was
            // non-zero; Dispose undoes this.
            Interlocked.Add(ref DentedPartCount, nowPublished ? 1 : -1);
            _published = nowPublished;
        }
    }

    private static ReadOnlySpan<T> CollectionsMarshalSpan<T>(List<T> list)
        => System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list);

    /// <summary>Drop all staged impacts and wipe the dent pool at the next Drain().</summary>
    public void ClearDents()
    {
        lock (_lock)
        {
            _pending.Clear();
            _clearRequested = true;
        }
    }

    /// <summary>Debug aid: queue a synthetic impact on the part's bounding box. Casts a random ray
    /// from the box centre and takes the first face hit, so the dent always sits on the surface.
    /// Depth MaxDepthFraction·R, radius 0.2·R clamped to the radius range. The dent lands at the
    /// next Drain().</summary>
    public void DebugImpact(Random rng)
    {
        var box = Parent.BoundingBoxPartAsmb;
        var ctr = (box.Item1 + box.Item2) * 0.5;
        var half = (box.Item2 - box.Item1) * 0.5;
        var dir = double3.Normalize(new double3(
            rng.NextDouble() - 0.5, rng.NextDouble() - 0.5, rng.NextDouble() - 0.5));
        // From the centre, the nearest slab hit along the ray is the exit face. Axes with a
        // near-zero component are skipped to avoid dividing by zero.
        double t = double.MaxValue;                           // ray vs AABB, first face from inside
        // Example: half extent 1 on X, direction X component 0.5 gives t = 2 for that slab.
        if (Math.Abs(dir.X) > 1e-9) t = Math.Min(t, half.X / Math.Abs(dir.X));
        if (Math.Abs(dir.Y) > 1e-9) t = Math.Min(t, half.Y / Math.Abs(dir.Y));
        if (Math.Abs(dir.Z) > 1e-9) t = Math.Min(t, half.Z / Math.Abs(dir.Z));
        var p = ctr + dir * t;
        float r = ScaleRadius(Parent.Radius);
        if (r <= 0f) return;
        var pd = (float3)p;
        var q = new PendingImpact(
            PointPartAsmb: pd,
            DirectionPartAsmb: (float3)(-dir),                // dent axis: inward at the spawn point
            InwardPartAsmb: (float3)(-dir),
            Radius: float.Clamp(0.2f * r, FxDeformation.Shared.MinRadiusFraction * r, FxDeformation.Shared.MaxRadiusFraction * r),
            Depth: FxDeformation.Shared.MaxDepthFraction * r);
        // Goes through the same bounded queue as real contacts, so debug dents follow the cap and
        // merge rules.
        Enqueue(q);
    }

    // ---- dents beyond a single part ----
    // Each dent is expressed in its part's frame; these helpers let a renderer test and apply
    // the published dents wherever the part actually is.

    private static bool IsUsable(in Dent d)
        => d.Depth > 0f && d.Radius > 0f
        && float.IsFinite(d.Center.X) && float.IsFinite(d.Center.Y) && float.IsFinite(d.Center.Z)
        && float3.Dot(d.Direction, d.Direction) > 0f;

    /// <summary>Uniform magnification factor of a part->vessel transform: the largest column length,
    /// i.e. how far a unit part-space step can move in vessel space. Restricted to the linear block.
    /// Over-inflates for non-uniform scale, which can only keep a candidate, never drop one.</summary>
    private static float LinearScaleOf(in double4x4 m)
    {
        var x = new double3(m.M11, m.M12, m.M13);
        var y = new double3(m.M21, m.M22, m.M23);
        var z = new double3(m.M31, m.M32, m.M33);
        // Largest basis vector length; for a pure rotation this is 1, and scale 2 gives 2.
        double s2 = Math.Max(x.LengthSquared(), Math.Max(y.LengthSquared(), z.LengthSquared()));
        return (float)Math.Sqrt(s2);
    }

    /// <summary>Ensure <paramref name="tree"/>'s cross-part dent rollup is current for
    /// <paramref name="frameCount"/> and hand it back. Returns true only when the tree carries
    /// dents; gated on something being damaged anywhere and on the settings flag.</summary>
    public static bool TryGetDentsForTree(PartTree tree, ulong frameCount, out VehicleDents dents)
    {
        dents = tree.Dents;
        // Unsynchronised global read; a zero count skips building the rollup entirely for every
        // vessel.
        if (DentedPartCount == 0) return false;                       // nothing damaged anywhere
        if (!GameSettings.Current.Graphics.VesselDeformation) return false;
        dents.EnsureBuilt(tree, frameCount);
        return dents.HasDents;
    }
    /// <summary>Conservative first-pass test: could any of <paramref name="cache"/>'s dents intersect a mesh
    /// transformed by <paramref name="toVehicle"/> and occupying <paramref name="meshBoundsCenter"/>
    /// at <paramref name="meshBoundsRadius"/>? False means every dent is out of range, so the
    /// detailed pass can be skipped. True means "worth evaluating", not "present".</summary>
    public static bool MightHaveDents(VehicleDents cache, in double4x4 toVehicle,
        double3 meshBoundsCenter, double meshBoundsRadius)
    {
        if (!cache.HasDents) return false;
        float scale = LinearScaleOf(toVehicle);
        float3 inVehicle = (float3)Double3Ex.Transform(meshBoundsCenter, toVehicle);
        float margin = (float)meshBoundsRadius * scale;
        float reach = cache.UnionRadius + margin;
        // Strict comparison of squared distances avoids a square root; touching spheres count as
        // out of range.
        return float3.DistanceSquared(cache.UnionCenter, inVehicle) < reach * reach;
    }
    /// <summary>Every part's dent rollup for one vessel.</summary>
    public sealed partial class VehicleDents
    {
        private const float UNION_REJECT_SLACK = 1.00001f;

        public ReadOnlySpan<Dent> Dents => CollectionsMarshalSpan<Dent>(_dents);
        public ReadOnlySpan<Group> Groups => CollectionsMarshalSpan<Group>(_groups);

        private readonly List<Dent> _dents = new();

        private readonly List<Group> _groups = new();

        /// <summary>Bounding sphere over every dent in the rollup, vessel space, used for coarse
        /// rejection of meshes whose bounds cannot reach any dent.</summary>
        public float3 UnionCenter { get; private set; }
        public float UnionRadius { get; private set; }

        public bool HasDents => _dents.Count > 0;

        public ulong Version { get; private set; }

        private ulong _builtFrame = ulong.MaxValue;

        private static ulong CombineDent(ulong hash, in Dent dent)
        {
            // Exact bit patterns are hashed, so any float change, even in the last bit, alters the
            // hash; -0 and +0 hash differently.
            hash = Combine(hash, BitConverter.SingleToUInt32Bits(dent.Center.X));
            hash = Combine(hash, BitConverter.SingleToUInt32Bits(dent.Center.Y));
            hash = Combine(hash, BitConverter.SingleToUInt32Bits(dent.Center.Z));
            hash = Combine(hash, BitConverter.SingleToUInt32Bits(dent.Direction.X));
            hash = Combine(hash, BitConverter.SingleToUInt32Bits(dent.Direction.Y));
            hash = Combine(hash, BitConverter.SingleToUInt32Bits(dent.Direction.Z));
            hash = Combine(hash, BitConverter.SingleToUInt32Bits(dent.Radius));
            hash = Combine(hash, BitConverter.SingleToUInt32Bits(dent.Depth));
            return hash;
        }

        private static ulong Combine(ulong hash, ulong value)
            => hash ^ (value + 0x9E3779B97F4A7C15UL + (hash << 6) + (hash >> 2));

        public readonly record struct Group(float3 Center, float Radius, int First, int Count);
    }

    [XmlType(TypeName = "DentData")]
    public class DentData
    {
        [XmlAttribute] public float X, Y, Z;
        [XmlAttribute] public float DX, DY, DZ;
        [XmlAttribute] public float R, D;
    }

    [XmlType(TypeName = "FxDeformationData")]
    public class SaveData : ModuleBase.SaveDataBase
    {
        [XmlElement("Dent")] public List<DentData> Dents = new();

        public override void OnDataLoad(Mod mod)
        {
        }
    }

    public override ModuleBase.SaveDataBase? GetSaveData(ref uint localRunningId, ModuleStateList states)
    {
        // Undented parts save nothing, so no empty element is written.
        if (_dents.Count == 0)
            return null;
        var result = new SaveData
        {
            LocalInstanceId = localRunningId++,
            InstanceOf = TemplateId,
        };
        foreach (var d in _dents)
        {
            result.Dents.Add(new DentData
            {
                X = d.Center.X, Y = d.Center.Y, Z = d.Center.Z,
                DX = d.Direction.X, DY = d.Direction.Y, DZ = d.Direction.Z,
                R = d.Radius, D = d.Depth,
            });
        }
        return result;
    }
} // FxDeformation
