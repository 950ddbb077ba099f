/*
 * Turns explosion requests into a flash, a sound, particle emitters and explosion volumes, each
 * anchored to a vehicle or to a celestial body. SpawnForDestruction only buffers destruction
 * requests in a fixed array. Update flushes that buffer: it groups requests that share a vehicle,
 * anchor parent and bubble frame, merges nearby ones into mass-weighted clusters, keeps the
 * strongest cluster per vehicle and spawns it through the same preset path that SpawnPreset uses.
 * Delayed stages wait in a second fixed array that Update counts down, re-resolving their anchor
 * when they fire. Both public entry points drop calls made off the main thread, so the shared
 * static buffers are touched from one thread.
 */
using System;
using System.Collections.Generic;
using Ellatix.Logging;
using Ellatix.Numerics;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Particles;

namespace DORDEREN;

public static partial class ExplosionSystem
{
    /// <summary>
    /// Divisor that normalizes a request's energy before clamping: 5e10 J gives 1.0 and 2.5e10 J
    /// gives 0.5, before ExplosionIntensity.ClampIntensity applies its limits.
    /// </summary>
    public static float ReferenceExplosionEnergyJ = 50_000_000_000.0f;
    public static int ExplosionsPerFrameBudget = 3;
    /// <summary>
    /// Floor for the destruction merge radius. The radius is the larger of this and the fraction
    /// below times the vehicle's bounding-sphere radius: 40 m gives 10 m, while 8 m gives 2 m and
    /// so falls back to 3 m.
    /// </summary>
    public static float MergeRadiusMinMeters = 3.0f;
    public static float MergeRadiusBoundingSphereFraction = 0.25f;
    /// <summary>
    /// Simulation speed above which a preset plays only its flash and sound; emitter and volume
    /// stages are skipped entirely rather than queued.
    /// </summary>
    public static float WarpSuppressionThreshold = 1200.0f;
    /// <summary>
    /// Angular-size cull for stages: reach divided by camera distance. A stage reaching 2 m seen
    /// from 1000 m gives 0.002 rad, below this value, so it is skipped.
    /// </summary>
    public static float PerceptualCullRadians = 0.004f;

    public const string CONFLAGRATION_EXPLOSION_ID = "Explosion_Conflagration";
    public const string SMALL_FIRE_ID = "SmallFire";
    public const string POP_SMALL_EXPLOSION_ID = "PopSmallExplosion";
    public const string METAL_BURST_ID = "MetalBurst";
    /// <summary>
    /// Routing thresholds used by RouteExplosionId. The fireball limit is inclusive, while the
    /// small-fire limit is exclusive.
    /// </summary>
    public const float MINIMUM_FIREBALL_PROPELLANT_KG = 5000.0f;
    public const float MINIMUM_SMALL_FIRE_PROPELLANT_KG = 10.0f;
    public const float CHEMICAL_YIELD_J_PER_KG = 1.0e6f;

    /// <summary>
    /// Capacity of the delayed-stage queue. Once it is full, EnqueuePendingStage drops each new
    /// stage with a warning.
    /// </summary>
    private const int MAX_PENDING_STAGES = 64;
    /// <summary>
    /// Capacity of the per-frame destruction buffer. It also sizes every stackalloc scratch span in
    /// FlushDestructionRequests, so all indices there stay below it.
    /// </summary>
    private const int MAX_DESTRUCTION_REQUESTS = 32;
    private const double WARNING_LOG_INTERVAL_SECONDS = 2.0;

    /// <summary>
    /// A delayed stage waiting for its timer. Either Stage and Reference are set for a particle
    /// stage, or VolumeStage plus AmbientPressurePa for a volume stage; FireResolvedPendingStage
    /// checks VolumeStage first.
    /// </summary>
    private struct PendingStage
    {
        public ExplosionEmitterRef Stage;
        public ParticleEmitterReference Reference;
        public ExplosionVolumeRef VolumeStage;
        public BubbleOrigin Anchor;
        public Vehicle Vehicle;
        public Part Part;
        public float RemainingSeconds;
        public float Intensity;
        public float AmbientPressurePa;
        /// <summary>
        /// Offset in the assembly space of OverrideVehicle. It is applied only if the vehicle
        /// resolved at fire time is that same vehicle.
        /// </summary>
        public float4x4? LocalOffsetOverride;
        public Vehicle OverrideVehicle;
    }

    /// <summary>
    /// One buffered destruction event. Part offset and rotation are captured at request time in
    /// vehicle assembly space, so clustering can still use them after the part is gone.
    /// </summary>
    private struct DestructionRequest
    {
        public Vehicle Vehicle;
        public Part Part;
        public BubbleOrigin Anchor;
        public double3 PartOffsetVehicleAsmb;
        public doubleQuat PartRotationVehicleAsmb;
        public float PropellantMassKg;
        public float IntensityJ;
        public float AmbientPressurePa;
        public VehicleDestructionCause Cause;
        /// <summary>
        /// Merge radius taken from the vehicle at request time. The flush uses the seed request's
        /// value for its whole group.
        /// </summary>
        public float ClusterRadiusMeters;
        /// <summary>
        /// When null, SpawnClusterExplosion routes an id from the cause and the cluster's total
        /// mass.
        /// </summary>
        public string RoutedExplosionId;
    }

    /// <summary>
    /// Input to ClusterPoints. Mass weights the centroid, and Intensity is summed and also picks
    /// the representative.
    /// </summary>
    public struct ClusterPoint
    {
        public double3 Position;
        public float Mass;
        public float Intensity;
    }

    public struct ClusterResult
    {
        public double3 CentroidPosition;
        public float TotalMass;
        public float TotalIntensity;
        /// <summary>
        /// Index into the input points of the member with the highest intensity. That member
        /// supplies vehicle, anchor, rotation and cause when the cluster spawns.
        /// </summary>
        public int RepresentativeIndex;
        public float RepresentativeIntensity;
    }

    private static readonly PendingStage[] _pendingStages = new PendingStage[MAX_PENDING_STAGES];
    private static int _pendingStageCount;

    private static readonly DestructionRequest[] _destructionRequests = new DestructionRequest[MAX_DESTRUCTION_REQUESTS];
    private static int _destructionRequestCount;

    /// <summary>
    /// Per-warning timestamps in seconds, starting at negative infinity so the first warning of
    /// each kind always logs. FireStage and FireVolumeStage share the orphaned-anchor timestamp.
    /// </summary>
    private static double _lastMissingDefWarningTime = double.NegativeInfinity;
    private static double _lastMissingAnchorWarningTime = double.NegativeInfinity;
    private static double _lastPoolFailureWarningTime = double.NegativeInfinity;
    private static double _lastPendingStageOverflowWarningTime = double.NegativeInfinity;
    private static double _lastDestructionRequestOverflowWarningTime = double.NegativeInfinity;
    private static double _lastOrphanedNonCelestialWarningTime = double.NegativeInfinity;
    private static double _lastSpawnForDestructionOffThreadWarningTime = double.NegativeInfinity;
    private static double _lastSpawnPresetOffThreadWarningTime = double.NegativeInfinity;

    private static void WarnRateLimited(ref double lastWarningTime, string message)
    {
        // Converts TickCount64 milliseconds to seconds. This is wall-clock time, so the limit
        // holds regardless of time warp or pause.
        double now = Environment.TickCount64 * 0.001;

        // A warning that arrives within 2 s of the last one logged for the same timestamp is
        // dropped without updating the time.
        if (now - lastWarningTime < WARNING_LOG_INTERVAL_SECONDS)
        {
            return;
        }

        lastWarningTime = now;
        DefaultCategory.Log.Warning(message);
    }

    public static void SpawnForDestruction(in ExplosionContext context)
    {
        if (!Program.IsMainThread())
        {
            WarnRateLimited(ref _lastSpawnForDestructionOffThreadWarningTime, "ExplosionSystem.SpawnForDestruction called off the main thread, request dropped");
            return;
        }

        var vehicle = context.Vehicle;
        var part = context.Part;

        // A disposed vehicle is treated like no vehicle, so the caller's anchor is kept as given.
        Vehicle mergeVehicle = vehicle != null && !vehicle.IsDisposed ? vehicle : null;
        // For a live vehicle the anchor is rebuilt from current physics position and velocity
        // rather than taken from the context.
        BubbleOrigin anchor = mergeVehicle != null ? BuildVehicleAnchor(mergeVehicle) : context.Anchor;
        float clusterRadiusMeters = MergeRadiusMinMeters;

        if (mergeVehicle != null)
        {
            clusterRadiusMeters = float.Max(MergeRadiusMinMeters, MergeRadiusBoundingSphereFraction * mergeVehicle.BoundingSphereRadiusBody);
        }

        var request = new DestructionRequest
        {
            Vehicle = vehicle,
            Part = part,
            Anchor = anchor,
            PartOffsetVehicleAsmb = part?.PositionVehicleAsmb ?? double3.Zero,
            PartRotationVehicleAsmb = part?.Asmb2VehicleAsmb ?? doubleQuat.Identity,
            PropellantMassKg = context.PropellantMassKg,
            IntensityJ = context.IntensityJ,
            AmbientPressurePa = context.AmbientPressurePa,
            Cause = context.Cause,
            ClusterRadiusMeters = clusterRadiusMeters,
            RoutedExplosionId = context.RoutedExplosionId
        };

        // When the buffer is full, the new request competes with the weakest buffered one. It
        // replaces that one only if strictly stronger, so ties keep the request already stored.
        if (_destructionRequestCount >= MAX_DESTRUCTION_REQUESTS)
        {
            WarnRateLimited(ref _lastDestructionRequestOverflowWarningTime,
                $"ExplosionSystem: more than {MAX_DESTRUCTION_REQUESTS} destruction requests this frame, keeping the strongest");
            int weakestIndex = FindLowestIntensityRequestIndex();

            if (_destructionRequests[weakestIndex].IntensityJ >= request.IntensityJ)
            {
                return;
            }

            _destructionRequests[weakestIndex] = request;
        }
        else
        {
            _destructionRequests[_destructionRequestCount++] = request;
        }
    }

    /// <summary>
    /// Starts from the vehicle's BubbleOrigin and overwrites its position and velocity with the
    /// current physics state, so frame and parent come from the vehicle and motion comes from this
    /// instant.
    /// </summary>
    private static BubbleOrigin BuildVehicleAnchor(Vehicle vehicle)
    {
        ReadOnlyPhysicsStates states = vehicle.GetPhysicsStates();
        BubbleOrigin anchor = vehicle.BubbleOrigin;
        anchor.PositionBub = states.GetPositionBub();
        anchor.VelocityBub = states.GetVelocityBub();

        return anchor;
    }

    /// <summary>
    /// Linear scan that returns the first index holding the minimum IntensityJ. It is called only
    /// when the buffer is full, so index 0 is always a valid start.
    /// </summary>
    private static int FindLowestIntensityRequestIndex()
    {
        int lowestIndex = 0;

        for (int i = 1; i < _destructionRequestCount; i++)
        {
            if (_destructionRequests[i].IntensityJ < _destructionRequests[lowestIndex].IntensityJ)
            {
                lowestIndex = i;
            }
        }

        return lowestIndex;
    }

    public static void SpawnPreset(string explosionId, in ExplosionContext context)
    {
        if (!Program.IsMainThread())
        {
            WarnRateLimited(ref _lastSpawnPresetOffThreadWarningTime, "ExplosionSystem.SpawnPreset('" + explosionId + "') called off the main thread, dropped");
            return;
        }

        SpawnPresetInternal(explosionId, in context, null);
    }

    /// <summary>
    /// Shared spawn path for direct presets and merged destruction clusters. Flash and sound fire
    /// first; emitter and volume stages then pass a pressure window and a perceptual cull, and each
    /// either fires now or is queued if it has a delay.
    /// </summary>
    private static void SpawnPresetInternal(string explosionId, in ExplosionContext context, float4x4? localOffsetOverride)
    {
        // Vehicles with impact effects suppressed get nothing at all, not even flash or sound.
        if (context.Vehicle?.IsImpactFxSuppressed() ?? false)
        {
            return;
        }

        if (!ModLibrary.TryGet(explosionId, out ExplosionReference reference) || reference == null)
        {
            WarnRateLimited(ref _lastMissingDefWarningTime,
                "ExplosionSystem: no explosion definition '" + explosionId + "'");

            return;
        }

        // Passing true keeps the caller's anchor when it has a parent, so an immediate spawn
        // appears where it was requested. Delayed stages later re-resolve with false.
        ResolveSpawnAnchor(context.Vehicle, context.Part, in context.Anchor, true,
            out Vehicle stageVehicle, out Part stagePart, out BubbleOrigin stageAnchor);

        if (stageAnchor.Parent == null)
        {
            WarnRateLimited(ref _lastMissingAnchorWarningTime,
                "ExplosionSystem: explosion '" + explosionId + "' has no anchor parent, dropped");

            return;
        }

        // The same clamped intensity drives sound directly, while flash and volume size get its
        // cube-root scale.
        float intensity = ExplosionIntensity.ClampIntensity(context.IntensityJ / ReferenceExplosionEnergyJ);

        ExplosionFlashSpec flash = reference.Flash;

        if (flash != null)
        {
            ExplosionFlashSystem.Spawn(in stageAnchor, in flash, ExplosionIntensity.CubeRootScale(intensity));
        }

        SoundEvent sound = reference.Sound;

        if (sound != null)
        {
            ExplosionSoundSystem.Spawn(in stageAnchor, sound, intensity);
        }

        // The warp check comes after flash and sound, so at high warp those still play while
        // particle and volume stages are skipped without being queued.
        if (Universe.GetSimulationSpeed() > WarpSuppressionThreshold)
        {
            return;
        }

        // Measured once from the resolved anchor and used for every stage's cull test. A distance
        // of zero disables the cull.
        float distanceToCamera = DistanceToCameraMeters(in stageAnchor);

        foreach (ExplosionEmitterRef stage in reference.Emitters)
        {
            ParticleEmitterReference particleReference = stage.Resolved;

            if (particleReference == null)
            {
                continue;
            }

            // The pressure window is inclusive at both ends. A stage whose range excludes the
            // current ambient pressure is skipped.
            if (context.AmbientPressurePa < stage.MinPressurePa || context.AmbientPressurePa > stage.MaxPressurePa)
            {
                continue;
            }

            float stageIntensity = stage.Intensity * intensity;
            float stageReachMeters = ExplosionIntensity.ReachMeters(particleReference, stageIntensity);

            if (distanceToCamera > 0.0f && (stageReachMeters / distanceToCamera) < PerceptualCullRadians)
            {
                continue;
            }

            // A zero or negative delay fires immediately. Otherwise the stage is copied with its
            // anchor snapshot and the context vehicle, for which any offset override was built.
            if (stage.Delay <= 0.0f)
            {
                FireStage(stage, particleReference, stageIntensity, stageVehicle,
                    stagePart, in stageAnchor, localOffsetOverride, context.Vehicle);
            }
            else
            {
                var pending = new PendingStage
                {
                    Stage = stage,
                    Reference = particleReference,
                    Anchor = stageAnchor,
                    Vehicle = stageVehicle,
                    Part = stagePart,
                    RemainingSeconds = stage.Delay,
                    Intensity = stageIntensity,
                    LocalOffsetOverride = localOffsetOverride,
                    OverrideVehicle = context.Vehicle
                };

                EnqueuePendingStage(in pending);
            }
        }

        foreach (ExplosionVolumeRef stage in reference.Volumes)
        {
            ExplosionVolumeTemplate template = stage.Template;

            if (template == null)
            {
                continue;
            }

            if (context.AmbientPressurePa < stage.MinPressurePa || context.AmbientPressurePa > stage.MaxPressurePa)
            {
                continue;
            }

            float stageIntensity = stage.Intensity * intensity;
            // Volume reach is the template's maximum radius at this pressure's expansion, scaled
            // by the cube root of the clamped stage intensity, and is then culled the same way as
            // emitter stages.
            float stageReachMeters = template.GetMaximumRadius(
                template.GetPressureExpansion(context.AmbientPressurePa))
                * ExplosionIntensity.CubeRootScale(ExplosionIntensity.ClampIntensity(stageIntensity));

            if (distanceToCamera > 0.0f && (stageReachMeters / distanceToCamera) < PerceptualCullRadians)
            {
                continue;
            }

            if (stage.Delay <= 0.0f)
            {
                FireVolumeStage(stage, stageIntensity, context.AmbientPressurePa, stageVehicle,
                    stagePart, in stageAnchor, localOffsetOverride, context.Vehicle);
            }
            else
            {
                var pending = new PendingStage
                {
                    VolumeStage = stage,
                    Anchor = stageAnchor,
                    Vehicle = stageVehicle,
                    Part = stagePart,
                    RemainingSeconds = stage.Delay,
                    Intensity = stageIntensity,
                    AmbientPressurePa = context.AmbientPressurePa,
                    LocalOffsetOverride = localOffsetOverride,
                    OverrideVehicle = context.Vehicle
                };

                EnqueuePendingStage(in pending);
            }
        }
    }

    /// <summary>
    /// Worked example: 6000 kg routes to the conflagration whatever the cause; 10 kg is not above
    /// the small-fire limit, so a collision gives the metal burst and any other cause gives the
    /// small pop.
    /// </summary>
    public static string RouteExplosionId(VehicleDestructionCause cause, float propellantMassKg)
    {
        if (propellantMassKg >= MINIMUM_FIREBALL_PROPELLANT_KG)
        {
            return CONFLAGRATION_EXPLOSION_ID;
        }

        if (propellantMassKg > MINIMUM_SMALL_FIRE_PROPELLANT_KG)
        {
            return SMALL_FIRE_ID;
        }

        if (cause == VehicleDestructionCause.Collision)
        {
            return METAL_BURST_ID;
        }

        return POP_SMALL_EXPLOSION_ID;
    }

    /// <summary>
    /// Greedy top-N pick: each pass takes the highest remaining intensity, with ties going to the
    /// lower index. A candidate whose group id (0 or more) is already selected is consumed without
    /// using budget. With intensities [5,9,7], groups [0,1,0] and budget 3, the result is [1,2].
    /// </summary>
    public static int SelectTopClusterIndices(
        ReadOnlySpan<float> intensities,
        ReadOnlySpan<int> vehicleGroupIds,
        int budget,
        Span<bool> consumedScratch,
        Span<int> selectedIndices)
    {
        int count = intensities.Length;

        for (int i = 0; i < count; i++)
        {
            // consumedScratch must hold at least as many entries as intensities. Only that prefix
            // is reset and read.
            consumedScratch[i] = false;
        }

        int selectedCount = 0;

        // Stops at the budget, the output capacity, or when every candidate has been consumed.
        while (selectedCount < budget && selectedCount < selectedIndices.Length)
        {
            int best = -1;

            for (int i = 0; i < count; i++)
            {
                if (!consumedScratch[i] && (best < 0 || intensities[i] > intensities[best]))
                {
                    best = i;
                }
            }

            if (best < 0)
            {
                break;
            }

            consumedScratch[best] = true;

            int groupId = vehicleGroupIds[best];

            bool alreadyPickedSameGroup = false;

            // A negative group id means ungrouped, so such a candidate is never excluded by an
            // earlier pick.
            if (groupId >= 0)
            {
                for (int i = 0; i < selectedCount; i++)
                {
                    if (vehicleGroupIds[selectedIndices[i]] == groupId)
                    {
                        alreadyPickedSameGroup = true;
                        break;
                    }
                }
            }

            if (!alreadyPickedSameGroup)
            {
                selectedIndices[selectedCount++] = best;
            }
        }

        return selectedCount;
    }

    /// <summary>
    /// Builds a context from the cluster's representative request but with the cluster's summed
    /// intensity and mass. The emitter offset combines the representative part's rotation with the
    /// cluster centroid, both in vehicle assembly space.
    /// </summary>
    private static void SpawnClusterExplosion(in ClusterResult cluster, in DestructionRequest representative)
    {
        // A routed id stored on the representative wins. Otherwise the total cluster mass decides,
        // so several small requests merged together can reach a larger effect.
        string explosionId = representative.RoutedExplosionId
            ?? RouteExplosionId(representative.Cause, cluster.TotalMass);

        float4x4 clusterLocalOffset = float4x4.CreateFromQuaternion(floatQuat.Pack(representative.PartRotationVehicleAsmb)) * float4x4.CreateTranslation(float3.Pack(cluster.CentroidPosition));

        var context = new ExplosionContext
        {
            Vehicle = representative.Vehicle,
            Part = representative.Part,
            Anchor = representative.Anchor,
            IntensityJ = cluster.TotalIntensity,
            PropellantMassKg = cluster.TotalMass,
            AmbientPressurePa = representative.AmbientPressurePa,
            Cause = representative.Cause
        };

        SpawnPresetInternal(explosionId, in context, clusterLocalOffset);
    }

    /// <summary>
    /// Requests match only if both have a vehicle and share the same vehicle reference, the same
    /// anchor parent reference and an equal bubble frame. A request with a null vehicle never
    /// matches another request, even itself when passed twice.
    /// </summary>
    public static bool IsSameDestructionGroup(
        object vehicleRefA,
        object anchorParentRefA,
        BubbleFrame bubFrameA,
        object vehicleRefB,
        object anchorParentRefB,
        BubbleFrame bubFrameB)
    {
        if (vehicleRefA == null || vehicleRefB == null)
        {
            return false;
        }

        // The == on object operands compares references, not values.
        return vehicleRefA == vehicleRefB
            && anchorParentRefA == anchorParentRefB
            && bubFrameA == bubFrameB;
    }

    /// <summary>
    /// Single greedy pass in input order. Each point joins the first cluster whose current centroid
    /// lies within the radius, otherwise it starts a new one; points that fit nowhere once clusters
    /// is full are dropped. Because centroids move as points join, the result depends on input
    /// order.
    /// </summary>
    public static int ClusterPoints(
        ReadOnlySpan<ClusterPoint> points,
        float radiusMeters,
        Span<ClusterResult> clusters)
    {
        int clusterCount = 0;

        for (int i = 0; i < points.Length; i++)
        {
            ClusterPoint point = points[i];

            int nearest = -1;

            for (int c = 0; c < clusterCount; c++)
            {
                // Takes the first cluster within range, not necessarily the closest one.
                if ((clusters[c].CentroidPosition - point.Position).Length() <= radiusMeters)
                {
                    nearest = c;

                    break;
                }
            }

            if (nearest < 0)
            {
                if (clusterCount >= clusters.Length)
                {
                    continue;
                }

                nearest = clusterCount++;
                clusters[nearest] = new ClusterResult
                {
                    CentroidPosition = point.Position,
                    RepresentativeIndex = i,
                    RepresentativeIntensity = float.NegativeInfinity
                };
            }

            ref ClusterResult cluster = ref clusters[nearest];

            float combinedMass = cluster.TotalMass + point.Mass;

            // Mass-weighted running centroid. A cluster at (0,0,0) with mass 2 plus a point at
            // (4,0,0) with mass 2 moves to (2,0,0). If the combined mass is zero, the centroid
            // jumps to the point.
            cluster.CentroidPosition = combinedMass > 0.0f
                ? (cluster.CentroidPosition * cluster.TotalMass + point.Position * point.Mass) / combinedMass
                : point.Position;

            cluster.TotalMass = combinedMass;
            cluster.TotalIntensity += point.Intensity;

            if (point.Intensity > cluster.RepresentativeIntensity)
            {
                cluster.RepresentativeIntensity = point.Intensity;
                cluster.RepresentativeIndex = i;
            }
        }

        return clusterCount;
    }

    /// <summary>
    /// Runs once per Update. It partitions buffered requests into groups by seed order, clusters
    /// each group in its own assembly space, spawns the selected clusters, and then empties the
    /// buffer.
    /// </summary>
    private static void FlushDestructionRequests()
    {
        int requestCount = _destructionRequestCount;

        if (requestCount == 0)
        {
            return;
        }

        // Every scratch span is sized to the buffer capacity, which bounds the stack use; only the
        // first requestCount entries are used.
        Span<bool> consumed = stackalloc bool[MAX_DESTRUCTION_REQUESTS];

        for (int i = 0; i < requestCount; i++)
        {
            consumed[i] = false;
        }

        Span<ClusterPoint> groupPoints = stackalloc ClusterPoint[MAX_DESTRUCTION_REQUESTS];
        Span<ClusterResult> groupClusters = stackalloc ClusterResult[MAX_DESTRUCTION_REQUESTS];
        Span<int> groupRequestIndices = stackalloc int[MAX_DESTRUCTION_REQUESTS];
        Span<ClusterResult> allClusters = stackalloc ClusterResult[MAX_DESTRUCTION_REQUESTS];
        Span<int> allClusterRequestIndices = stackalloc int[MAX_DESTRUCTION_REQUESTS];
        Span<float> rankingIntensities = stackalloc float[MAX_DESTRUCTION_REQUESTS];
        Span<int> rankingGroupIds = stackalloc int[MAX_DESTRUCTION_REQUESTS];
        Span<bool> rankingConsumed = stackalloc bool[MAX_DESTRUCTION_REQUESTS];
        Span<int> rankingSelected = stackalloc int[MAX_DESTRUCTION_REQUESTS];

        int totalClusters = 0;

        // Each unconsumed request seeds a group and claims every later unconsumed request of the
        // same group. A request is therefore clustered exactly once, and its radius comes from its
        // group's seed.
        for (int seed = 0; seed < requestCount; seed++)
        {
            if (consumed[seed])
            {
                continue;
            }

            object vehicleRef = _destructionRequests[seed].Vehicle;
            object anchorParentRef = _destructionRequests[seed].Anchor.Parent;
            BubbleFrame bubFrameRef = _destructionRequests[seed].Anchor.BubFrame;
            float radiusMeters = _destructionRequests[seed].ClusterRadiusMeters;

            int groupCount = 0;

            for (int j = seed; j < requestCount; j++)
            {
                if (consumed[j])
                {
                    continue;
                }

                ref DestructionRequest request = ref _destructionRequests[j];

                // The seed itself is always taken, even with a null vehicle, so ungrouped requests
                // still form a group of one.
                if (j != seed && !IsSameDestructionGroup(request.Vehicle, request.Anchor.Parent, request.Anchor.BubFrame, vehicleRef, anchorParentRef, bubFrameRef))
                {
                    continue;
                }

                consumed[j] = true;
                groupPoints[groupCount] = new ClusterPoint
                {
                    Position = request.PartOffsetVehicleAsmb,
                    Mass = float.Max(request.PropellantMassKg, 0.001f),
                    Intensity = request.IntensityJ
                };
                groupRequestIndices[groupCount] = j;
                groupCount++;
            }

            {
                // Each group yields at most as many clusters as requests, so the total across
                // groups never exceeds the buffer capacity.
                int groupClusterCount = ClusterPoints(groupPoints[..groupCount], radiusMeters, groupClusters[..groupCount]);

                for (int c = 0; c < groupClusterCount && totalClusters < allClusters.Length; totalClusters++, c++)
                {
                    allClusters[totalClusters] = groupClusters[c];
                    // RepresentativeIndex is local to this group. It is mapped back through
                    // groupRequestIndices to an index into the shared request buffer.
                    allClusterRequestIndices[totalClusters] = groupRequestIndices[groupClusters[c].RepresentativeIndex];
                }
            }
        }

        SpawnTopClusters(totalClusters, allClusters, allClusterRequestIndices,
            rankingIntensities, rankingGroupIds, rankingConsumed, rankingSelected);

        // Vehicle and Part references are cleared in the used slots so flushed requests hold no
        // objects, then the count resets for the next frame.
        ClearDestructionRequests(requestCount);
        _destructionRequestCount = 0;
    }

    /// <summary>
    /// Ranks the clusters by intensity, one per vehicle (clusters of the same vehicle share a group
    /// id; a request with no vehicle is ungrouped), and spawns the chosen ones. No budget is named
    /// anywhere, so every vehicle's strongest cluster explodes.
    /// </summary>
    private static void SpawnTopClusters(int clusterCount, ReadOnlySpan<ClusterResult> clusters, ReadOnlySpan<int> clusterRequestIndices,
        Span<float> rankingIntensities, Span<int> rankingGroupIds, Span<bool> rankingConsumed, Span<int> rankingSelected)
    {
        for (int i = 0; i < clusterCount; i++)
        {
            rankingIntensities[i] = clusters[i].TotalIntensity;
            object? vehicle = _destructionRequests[clusterRequestIndices[i]].Vehicle;
            rankingGroupIds[i] = -1;
            // Group id is the index of the first cluster with the same vehicle reference, found
            // within 0..i, so it at least finds itself. Clusters on vehicles A, B, A get ids 0, 1,
            // 0.
            for (int j = 0; vehicle != null && j <= i; j++)
            {
                if (ReferenceEquals(_destructionRequests[clusterRequestIndices[j]].Vehicle, vehicle))
                {
                    rankingGroupIds[i] = j;
                    break;
                }
            }
        }

        int selectedCount = SelectTopClusterIndices(rankingIntensities[..clusterCount], rankingGroupIds[..clusterCount],
            clusterCount, rankingConsumed, rankingSelected);
        for (int i = 0; i < selectedCount; i++)
        {
            int cluster = rankingSelected[i];
            SpawnClusterExplosion(clusters[cluster], _destructionRequests[clusterRequestIndices[cluster]]);
        }
    }

    /// <summary>
    /// Only reference fields are cleared. The stale value fields are overwritten when new requests
    /// are stored.
    /// </summary>
    private static void ClearDestructionRequests(int count)
    {
        for (int i = 0; i < count; i++)
        {
            _destructionRequests[i].Vehicle = null;
            _destructionRequests[i].Part = null;
        }
    }

    /// <summary>
    /// Flushes destruction requests first, then counts down the delayed stages that existed before
    /// the flush. Stages queued by the flush append past initialPendingCount and start ticking next
    /// frame.
    /// </summary>
    public static void Update(float simDeltaTime)
    {
        int initialPendingCount = _pendingStageCount;

        FlushDestructionRequests();

        // Walks backward with swap-remove. An element moved into slot i comes from the end, and it
        // has either already ticked this frame or was queued during the flush, so nothing is
        // ticked twice or lost.
        for (int i = initialPendingCount - 1; i >= 0; i--)
        {
            ref PendingStage pending = ref _pendingStages[i];

            pending.RemainingSeconds -= simDeltaTime;

            if (pending.RemainingSeconds > 0.0f)
            {
                continue;
            }

            // Firing creates emitters or volumes but never enqueues, so the array is not resized
            // while pending is referenced.
            FireResolvedPendingStage(in pending);

            _pendingStageCount--;

            if (i != _pendingStageCount)
            {
                _pendingStages[i] = _pendingStages[_pendingStageCount];
            }

            // The vacated tail slot is cleared so that it holds no references.
            _pendingStages[_pendingStageCount].Vehicle = null;
            _pendingStages[_pendingStageCount].Part = null;
            _pendingStages[_pendingStageCount].OverrideVehicle = null;
        }
    }

    private static void EnqueuePendingStage(in PendingStage pending)
    {
        if (_pendingStageCount >= MAX_PENDING_STAGES)
        {
            WarnRateLimited(ref _lastPendingStageOverflowWarningTime,
                $"ExplosionSystem: more than {MAX_PENDING_STAGES} delayed stages pending, dropping a stage");
            return;
        }

        _pendingStages[_pendingStageCount++] = pending;
    }

    /// <summary>
    /// Passing false rebuilds the anchor from the vehicle's current physics state, so a delayed
    /// stage follows the vehicle instead of firing where it was when queued.
    /// </summary>
    private static void FireResolvedPendingStage(in PendingStage pending)
    {
        ResolveSpawnAnchor(pending.Vehicle, pending.Part, in pending.Anchor, false,
            out Vehicle vehicle, out Part part, out BubbleOrigin anchor);

        if (pending.VolumeStage != null)
        {
            FireVolumeStage(pending.VolumeStage, pending.Intensity, pending.AmbientPressurePa, vehicle,
                part, in anchor, pending.LocalOffsetOverride, pending.OverrideVehicle);
        }
        else if (pending.Stage != null && pending.Reference != null)
        {
            FireStage(pending.Stage, pending.Reference, pending.Intensity, vehicle, part, in anchor,
                pending.LocalOffsetOverride, pending.OverrideVehicle);
        }
    }

    /// <summary>
    /// Volumes need a celestial frame. If the volume manager cannot render, the stage degrades to
    /// its fallback emitter stage when one resolves; otherwise nothing is shown.
    /// </summary>
    private static void FireVolumeStage(ExplosionVolumeRef stage, float intensity, float ambientPressurePa,
        Vehicle vehicle, Part part, in BubbleOrigin anchor, float4x4? localOffsetOverride, Vehicle overrideVehicle)
    {
        ExplosionVolumeTemplate template = stage.Template;

        if (template == null)
        {
            return;
        }

        if (!TryResolveVolumeSpawnPoint(vehicle, part, in anchor, localOffsetOverride, overrideVehicle,
            out Celestial celestial, out double3 positionCcf, out double3 velocityCcf))
        {
            WarnRateLimited(ref _lastOrphanedNonCelestialWarningTime,
                "ExplosionSystem: volume stage '" + stage.Id + "' is not anchored to a celestial body, dropped");
            return;
        }

        ExplosionVolumeManager manager = Program.Instance.ExplosionVolumes;

        if (manager.CanRender)
        {
            manager.Spawn(template, celestial, positionCcf, velocityCcf, intensity, ambientPressurePa);
            return;
        }

        ExplosionEmitterRef fallbackStage = stage.FallbackStage;
        ParticleEmitterReference fallbackReference = fallbackStage?.Resolved;

        if (fallbackReference != null)
        {
            FireStage(fallbackStage, fallbackReference, intensity, vehicle, part, in anchor,
                localOffsetOverride, overrideVehicle);
        }
    }

    /// <summary>
    /// For a live vehicle under a celestial body, the position is carried from assembly space to
    /// body space, then by Body2Cce and the vehicle's Cce position, into Ccf. Without such a
    /// vehicle, a celestial-parented anchor supplies its own Ccf states. Anything else fails with
    /// zeroed outputs.
    /// </summary>
    private static bool TryResolveVolumeSpawnPoint(Vehicle vehicle, Part part, in BubbleOrigin anchor,
        float4x4? localOffsetOverride, Vehicle overrideVehicle, out Celestial celestial, out double3 positionCcf,
        out double3 velocityCcf)
    {
        if (vehicle != null && !vehicle.IsDisposed && vehicle.Parent is Celestial vehicleCelestial)
        {
            // The override was built in OverrideVehicle's assembly space, so it is ignored when
            // the resolved vehicle differs. Only its translation is used, for the volume's center.
            float4x4? offset = localOffsetOverride != null && vehicle == overrideVehicle
                ? localOffsetOverride
                : null;

            double3 positionAsmb = offset != null ? double3.Unpack(offset.Value.Translation) : part?.PositionVehicleAsmb ?? double3.Zero;
            double3 positionBody = vehicle.PosAsmbToBody(positionAsmb);
            double3 asmbMetersVehicle = positionBody.Transform(vehicle.Body2Cce);

            positionCcf = (vehicle.GetPositionCce() + asmbMetersVehicle).Transform(vehicleCelestial.GetCce2Ccf());
            // Velocity comes from the vehicle's live physics state through a rebuilt anchor, and
            // its position output is discarded.
            BuildVehicleAnchor(vehicle).GetStatesCcf(out _, out velocityCcf);

            celestial = vehicleCelestial;
            return true;
        }

        if (anchor.Parent is Celestial anchorCelestial)
        {
            anchor.GetStatesCcf(out positionCcf, out velocityCcf);

            celestial = anchorCelestial;
            return true;
        }

        celestial = null;
        positionCcf = double3.Zero;
        velocityCcf = double3.Zero;
        return false;
    }

    /// <summary>
    /// If the part now belongs to a different live vehicle, the effect follows that vehicle. If the
    /// part's tree has no live owner, the part is dropped but the original vehicle is kept. Without
    /// a live vehicle, the fallback anchor is used with no vehicle or part.
    /// </summary>
    private static void ResolveSpawnAnchor(Vehicle vehicle, Part part, in BubbleOrigin fallbackAnchor,
        bool preferCallerAnchor,
        out Vehicle resolvedVehicle, out Part resolvedPart, out BubbleOrigin resolvedAnchor)
    {
        if (vehicle != null && !vehicle.IsDisposed)
        {
            resolvedVehicle = vehicle;
            resolvedPart = part;

            if (part != null)
            {
                Vehicle owningVehicle = part.Tree.OwningVehicle;

                if (owningVehicle != null && !owningVehicle.IsDisposed)
                {
                    resolvedVehicle = owningVehicle;
                }
                else
                {
                    resolvedPart = null;
                }
            }

            // A caller anchor without a parent cannot place anything, so the vehicle's live anchor
            // is built even when the caller anchor was preferred.
            resolvedAnchor = preferCallerAnchor && fallbackAnchor.Parent != null
                ? fallbackAnchor
                : BuildVehicleAnchor(resolvedVehicle);

            return;
        }

        resolvedVehicle = null;
        resolvedPart = null;
        resolvedAnchor = fallbackAnchor;
    }

    /// <summary>
    /// Takes initialized emitters for the stage from the pool, attaches them to a live vehicle or
    /// else to the anchor's celestial body, applies intensity, and registers them with that owner.
    /// </summary>
    private static void FireStage(ExplosionEmitterRef stage, ParticleEmitterReference reference,
        float intensity, Vehicle vehicle, Part part, in BubbleOrigin anchor, float4x4? localOffsetOverride,
        Vehicle overrideVehicle)
    {
        if (!Program.Instance.ParticleSystem.GetAndInitializeEmitters(
            stage.Id,
            out List<ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle> handles))
        {
            WarnRateLimited(ref _lastPoolFailureWarningTime,
                "ExplosionSystem: emitter pool could not supply '" + stage.Id + "', stage skipped");

            return;
        }

        if (vehicle != null && !vehicle.IsDisposed)
        {
            // The cluster offset applies only to the vehicle it was computed for. Otherwise the
            // part's own offset is used, or identity when there is no part.
            float4x4 localOffset = localOffsetOverride != null && vehicle == overrideVehicle
                ? localOffsetOverride.Value
                : ComputePartLocalOffset(part);

            foreach (ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle handle in handles)
            {
                var emitter = handle.TryGet();

                if (emitter == null)
                {
                    continue;
                }

                emitter.LocalOffset = localOffset;
                emitter.Context.Vehicle = vehicle;
                emitter.Context.Part = part;
                // Uses the vehicle's own origin, not the anchor parameter, so emitters move with
                // the vehicle.
                emitter.Origin = vehicle.BubbleOrigin;
            }

            int applyIndex = 0;
            // Intensity is applied after offsets and origin are set, and before the handles are
            // registered with the vehicle.
            ApplyIntensityRecursive(handles, ref applyIndex, reference, intensity);

            foreach (ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle handle in handles)
            {
                vehicle.AddEmitter(handle);
            }

            return;
        }

        // With no vehicle and no celestial parent there is no owner for the emitters. They were
        // already taken from the pool, so they are killed rather than left running.
        if (anchor.Parent is not Celestial celestial)
        {
            WarnRateLimited(ref _lastOrphanedNonCelestialWarningTime,
                "ExplosionSystem: stage '" + stage.Id + "' is not anchored to a celestial body, killed");

            foreach (ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle handle in handles)
            {
                handle.TryGet()?.Kill();
            }

            return;
        }

        foreach (ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle handle in handles)
        {
            var emitter = handle.TryGet();

            if (emitter == null)
            {
                continue;
            }

            // Emitters on a celestial body sit at the anchor itself, with no part offset and no
            // vehicle context.
            emitter.LocalOffset = float4x4.Identity;
            emitter.Context.Vehicle = null;
            emitter.Context.Part = null;
            emitter.Context.Astronomical = celestial;
            emitter.Origin = anchor;
        }

        int applyIndex2 = 0;
        ApplyIntensityRecursive(handles, ref applyIndex2, reference, intensity);

        foreach (ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle handle in handles)
        {
            celestial.AddEmitter(handle);
        }
    }

    private static float4x4 ComputePartLocalOffset(Part part)
    {
        if (part == null)
        {
            return float4x4.Identity;
        }

        // Rotation times translation, the same composition SpawnClusterExplosion uses with the
        // cluster centroid in place of the part position.
        floatQuat rotation = floatQuat.Pack(part.Asmb2VehicleAsmb);
        float3 translation = float3.Pack(part.PositionVehicleAsmb);

        return float4x4.CreateFromQuaternion(rotation) * float4x4.CreateTranslation(translation);
    }

    /// <summary>
    /// Pairs handles with the reference tree in depth-first pre-order: each visited node applies to
    /// the next handle and advances index. Null child references are skipped without using a
    /// handle, and the walk stops applying once handles run out.
    /// </summary>
    private static void ApplyIntensityRecursive(
        List<ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle> handles,
        ref int index,
        ParticleEmitterReference reference,
        float intensity)
    {
        if (index >= handles.Count)
        {
            return;
        }

        var emitter = handles[index].TryGet();

        if (emitter != null)
        {
            ExplosionIntensity.ApplyIntensity(emitter, reference, intensity);
        }

        index++;

        foreach (ParticleEmitterReference emitterReference in reference.ParticleEmitters)
        {
            if (emitterReference != null)
            {
                ApplyIntensityRecursive(handles, ref index, emitterReference.Get(), intensity);
            }
        }
    }

    /// <summary>
    /// Length of the vector between the anchor and the main viewport's camera, narrowed to float
    /// for the cull ratio.
    /// </summary>
    private static float DistanceToCameraMeters(in BubbleOrigin anchor)
    {
        Camera camera = Program.MainViewport.GetCamera();
        double3 anchorToCamera = ExplosionFlashSystem.ResolveAnchorEgo(in anchor, camera);

        return (float)anchorToCamera.Length();
    }
}
