/*
 * Picks, once per tick, which mip levels of large celestial cubemaps (height, diffuse, normal)
 * should sit in full GPU images, and streams finer levels in as the camera gets closer. The
 * constructor builds one StreamedMap per qualifying texture. Tick turns each map into a pooled
 * Candidate, ResolveTiers fits the candidates' tiers into a VRAM budget, and ApplyMap releases
 * images or queues promotions to match, with at most two uploads in flight at once. A queued
 * request finishes in OnPromotionCompleted, which publishes a new cube view, and for bindless maps
 * a new handle, and bumps ContentVersion. Renderers read these through the Get* accessors, which
 * fall back to the asset's own view or handle when nothing is published.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ellatix.Core;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Maths;
using Ellatix.Numerics;
using Ellatix.TextureApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN.Rendering;

/// <summary>
/// Streams celestial source textures (height, diffuse and normal cubemaps) at runtime.
/// Each tick derives a target mip per map from the viewing distance and a greedy VRAM
/// budget, promotes resident images by copying mip ranges asynchronously via
/// <see cref="StreamingUploader"/>, swaps published views on the uploader's completion
/// callback and retires old ones. Streamed images come from a <see cref="FreeImagePool"/>,
/// so resident sets reuse a handful of VkImages instead of churning the allocator.
/// Maps without a streamed image use the asset's own descriptor.
/// </summary>
public sealed class CelestialTextureStreamer : IDisposable
{
    #region Registry

    /// <summary>
    /// Textures are recognised either by instance or by their Id string, so another
    /// TextureReference object carrying the same Id still counts. An empty Id is never recorded.
    /// </summary>
    private static readonly HashSet<string> CelestialDiffuseIds = [];
    private static readonly HashSet<TextureReference> CelestialDiffuseInstances = [];
    private static readonly HashSet<string> CelestialNormalIds = [];
    private static readonly HashSet<TextureReference> CelestialNormalInstances = [];
    /// <summary>
    /// Guards all four registry sets. Each register and lookup method holds it for its whole body.
    /// </summary>
    private static readonly Lock RegistryLock = new();

    /// <summary>
    /// Records the instance and, when its Id renders to a non-empty string, the Id as well. Null is
    /// ignored. The constructor consults this set, so only references registered before a streamer
    /// is built get streamed diffuse maps.
    /// </summary>
    public static void RegisterCelestialDiffuse(TextureReference reference)
    {
        if (reference == null) return;
        using Lock.Scope _ = RegistryLock.EnterScope();
        CelestialDiffuseInstances.Add(reference);
        string id = reference.Id.ToString();
        if (!string.IsNullOrEmpty(id)) CelestialDiffuseIds.Add(id);
    }

    /// <summary>
    /// Matches by instance first, then falls back to the Id string, which must be non-empty to
    /// match.
    /// </summary>
    public static bool IsCelestialDiffuse(TextureReference reference)
    {
        using Lock.Scope _ = RegistryLock.EnterScope();
        if (CelestialDiffuseInstances.Contains(reference)) return true;
        string id = reference.Id.ToString();
        return !string.IsNullOrEmpty(id) && CelestialDiffuseIds.Contains(id);
    }

    /// <summary>
    /// Normal-map counterpart of RegisterCelestialDiffuse, with the same instance-plus-Id
    /// recording.
    /// </summary>
    public static void RegisterCelestialNormal(TextureReference reference)
    {
        if (reference == null) return;
        using Lock.Scope _ = RegistryLock.EnterScope();
        CelestialNormalInstances.Add(reference);
        string id = reference.Id.ToString();
        if (!string.IsNullOrEmpty(id)) CelestialNormalIds.Add(id);
    }

    /// <summary>
    /// Same two-step match as IsCelestialDiffuse, against the normal-map sets.
    /// </summary>
    public static bool IsCelestialNormal(TextureReference reference)
    {
        using Lock.Scope _ = RegistryLock.EnterScope();
        if (CelestialNormalInstances.Contains(reference)) return true;
        string id = reference.Id.ToString();
        return !string.IsNullOrEmpty(id) && CelestialNormalIds.Contains(id);
    }

    #endregion

    #region Tuning

    /// <summary>Master switch; false leaves every map on its full asset descriptor.</summary>
    public static bool Enabled = true;

    /// <summary>
    /// Quality scale applied to the texels-per-pixel estimate. Higher values keep finer mips
    /// resident (more VRAM, less blur); lower values stream more aggressively.
    /// </summary>
    public static float Quality = 2f;

    /// <summary>
    /// Largest base-mip jump per promotion request; this keeps each promotion request small.
    /// </summary>
    public static int MaxMipsPerStep = 2;

    #endregion

    #region Graphics settings integration

    /// <summary>
    /// Returns the streamed height view once one has been published, stamping LastUsedFrame with
    /// the current frame. Otherwise it returns the body's render data view at index 0.
    /// </summary>
    public Ellatix.VulkanApi.VkImageView GetHeightView(Celestial celestial)
    {
        if (_entries.TryGetValue(celestial, out Entry entry) && entry.Height is { HasPublishedView: true } map)
        {
            map.LastUsedFrame = _renderer.FrameCount;
            return map.PublishedView.VkImageView;
        }
        return celestial.RenderData.Value.GetImageView(0);
    }

    public Ellatix.VulkanApi.VkImageView GetNormalView(Celestial celestial)
    {
        if (_entries.TryGetValue(celestial, out Entry entry) && entry.Normal is { HasPublishedView: true } map)
        {
            map.LastUsedFrame = _renderer.FrameCount;
            return map.PublishedView.VkImageView;
        }
        return celestial.RenderData.Value.GetImageView(2);
    }

    /// <summary>
    /// A published handle is valid only when non-negative, because RetirePublished resets it to -1.
    /// Without one, the diffuse asset's own handle is used, and EmptyCubemap covers bodies that
    /// have no diffuse reference.
    /// </summary>
    public int GetDiffuseHandle(Celestial celestial)
    {
        if (_entries.TryGetValue(celestial, out Entry entry) && entry.Diffuse is { PublishedHandle: >= 0 } map)
        {
            map.LastUsedFrame = _renderer.FrameCount;
            return map.PublishedHandle;
        }
        return celestial.BodyTemplate?.DiffuseReference?.Get().BindlessHandle ?? TextureReference.EmptyCubemap.BindlessHandle;
    }

    /// <summary>
    /// Same lookup as GetDiffuseHandle. Bodies without a normal reference get the empty normal
    /// cubemap's handle.
    /// </summary>
    public int GetNormalHandle(Celestial celestial)
    {
        if (_entries.TryGetValue(celestial, out Entry entry) && entry.Normal is { PublishedHandle: >= 0 } map)
        {
            map.LastUsedFrame = _renderer.FrameCount;
            return map.PublishedHandle;
        }
        return celestial.BodyTemplate?.NormalReference?.Get().BindlessHandle ?? TextureReference.EmptyNormalCubemap.BindlessHandle;
    }

    /// <summary>
    /// Callers can compare this number across frames to notice that the height view was republished
    /// or reset. Bodies without a streamed height map report 0.
    /// </summary>
    public int GetHeightContentVersion(Celestial celestial)
    {
        return _entries.TryGetValue(celestial, out Entry entry) && entry.Height is { } map ? map.ContentVersion : 0;
    }

    /// <summary>
    /// This accessor offers no fallback: false means the caller must use the asset's own diffuse
    /// texture.
    /// </summary>
    public bool TryGetDiffuseView(Celestial celestial, out Ellatix.VulkanApi.VkImageView view)
    {
        if (_entries.TryGetValue(celestial, out Entry entry) && entry.Diffuse is { HasPublishedView: true } map)
        {
            map.LastUsedFrame = _renderer.FrameCount;
            view = map.PublishedView.VkImageView;
            return true;
        }
        view = default;
        return false;
    }

    #endregion

    #region Per-frame budgeting

    /// <summary>
    /// Largest face size kept in the coarse tail that stays resident. It is also the size a cubemap
    /// must exceed before it is streamed at all.
    /// </summary>
    public const int CoarseMaxDimension = 512;

    /// <summary>
    /// Caps promotions in flight at once, including ones started in earlier ticks.
    /// </summary>
    private const int MaxConcurrentStreams = 2;
    /// <summary>
    /// The memory-budget AUTO path keeps 90% of the currently free device-local bytes, then snaps
    /// the result down to a power of two and floors it at AutoMemoryBudgetFloorBytes.
    /// </summary>
    private const double AutoMemoryBudgetHeadroomFraction = 0.9;
    /// <summary>
    /// When the memory budget query is unavailable, the AUTO budget falls back to a quarter of
    /// total video memory.
    /// </summary>
    private const ulong AutoTotalVideoMemoryDivisor = 4UL;
    private const ulong AutoMemoryBudgetFloorBytes = 512UL * 1024UL * 1024UL;

    private readonly Core.Renderer _renderer;
    private readonly StreamingUploader _uploader;
    /// <summary>
    /// Only celestials with at least one streamable map get an entry. Each of the three map slots
    /// may still be null on its own.
    /// </summary>
    private readonly Dictionary<Celestial, Entry> _entries = [];
    private readonly FreeImagePool _imagePool = new();
    private bool _disposed;
    /// <summary>
    /// Zero means not yet resolved. A zero AUTO result is therefore recomputed on every call, while
    /// any non-zero result is reused for the streamer's lifetime.
    /// </summary>
    private ulong _autoBudgetBytesCache;
    private BudgetSource _autoBudgetSourceCache = BudgetSource.Unavailable;
    /// <summary>
    /// Reused across ticks. Only the first _candidateCount items are valid for the current tick;
    /// later items keep stale data until NextCandidate hands them out again.
    /// </summary>
    private readonly List<Candidate> _candidates = [];
    private int _candidateCount;

    // Diagnostics (displayed by DrawDebugWindow).
    private ulong _peakStreamedBytes;
    /// <summary>
    /// Running totals since construction. SampleRates turns their deltas into per-second rates.
    /// </summary>
    private long _promotionCount;
    private long _evictionCount;
    private long _rateSampleTicks;
    private ulong _rateSampleBytes;
    private long _rateSamplePromotions;
    private long _rateSampleEvictions;
    private long _rateSampleBatches;
    private double _promotionsPerSec;
    private double _evictionsPerSec;
    private double _uploadMbPerSec;
    private double _batchesPerSec;
    private BudgetSource _lastBudgetSource = BudgetSource.Unavailable;

    /// <summary>
    /// Resolves the current streaming budget in MB and reports whether it was derived automatically.
    /// </summary>
    public bool TryGetBudgetPreview(out double budgetMb, out bool isAuto)
    {
        // Outputs are set before the disposed check, so a false return still leaves defined
        // values.
        budgetMb = 0.0;
        isAuto = false;
        if (_disposed) return false;

        (bool hasBudget, _, ulong budgetBytes) = ResolveBudget();
        budgetMb = budgetBytes / (1024.0 * 1024.0);
        // ResolveBudget updates _lastBudgetSource as a side effect, so it must run before this
        // check.
        isAuto = _lastBudgetSource is BudgetSource.MemoryBudgetExtension or BudgetSource.TotalFraction;
        return hasBudget;
    }

    /// <summary>
    /// Per-candidate bookkeeping for the greedy budget pass.
    /// </summary>
    private sealed class Candidate
    {
        /// <summary>
        /// Every field is overwritten by AddCandidate each tick, because instances are pooled.
        /// </summary>
        public Celestial Celestial = null;
        public StreamedMap Map = null;
        /// <summary>Pixel coverage estimate, or double.MaxValue when the eye is close to the body.</summary>
        public double NeededTexels;
        public bool Pinned;
        /// <summary>
        /// Urgent maps are coarsened only in the second Degrade pass, after every non-urgent map
        /// has been pushed back to its coarse tail.
        /// </summary>
        public bool Urgent;

        /// <summary>Tier wanted from quality and cost alone, before the budget pass.</summary>
        public int DesiredMip;

        /// <summary>True when the desired tier is finer than the coarse tail.</summary>
        public bool WantsFull;

        /// <summary>Tier resolved for the frame by the budget pass.</summary>
        public int Tier;
    }

    private enum BudgetSource
    {
        Unavailable,
        Manual,
        MemoryBudgetExtension,
        TotalFraction
    }

    /// <summary>
    /// Runs the whole decision for one frame: gather candidates, fit tiers to the budget, then
    /// apply them. forceFullResident names a body whose maps are pinned to their finest allowed
    /// mip; null pins nothing.
    /// </summary>
    public void Tick(Viewport viewport, double deltaTime, Celestial forceFullResident)
    {
        if (_disposed || _entries.Count == 0) return;

        Camera camera = viewport.GetCamera();
        // The field of view is read in degrees and clamped to at least one degree, so the texel
        // estimate never divides by zero.
        double fovRadians = double.DegreesToRadians(Math.Max(1, GameSettings.Current.FieldOfView));
        int viewportHeight = Math.Max(1, viewport.Height);
        ulong frame = _renderer.FrameCount;
        (bool hasBudget, ulong usageBytes, ulong budgetBytes) = ResolveBudget();

        _candidateCount = 0;
        // Shared by AddCandidate and ApplyMap. It first counts promotions still in flight, then
        // grows as new ones start, so MaxConcurrentStreams bounds the total.
        int streaming = 0;
        foreach (Entry entry in _entries.Values)
        {
            AddCandidate(entry.Celestial, entry.Height, camera, fovRadians, viewportHeight, forceFullResident, frame, ref streaming);
            AddCandidate(entry.Celestial, entry.Diffuse, camera, fovRadians, viewportHeight, forceFullResident, frame, ref streaming);
            AddCandidate(entry.Celestial, entry.Normal, camera, fovRadians, viewportHeight, forceFullResident, frame, ref streaming);
        }

        // Tiers must be resolved for every candidate before any is applied, because the budget
        // pass weighs all maps against each other.
        ResolveTiers(hasBudget, usageBytes, budgetBytes);

        for (int i = 0; i < _candidateCount; i++)
        {
            ApplyMap(_candidates[i], ref streaming);
        }

        // Sampled after ApplyMap, so images allocated this tick are included in the peak.
        _peakStreamedBytes = Math.Max(_peakStreamedBytes, StreamedBytes());
    }

    private void AddCandidate(Celestial celestial, StreamedMap map, Camera camera,
        double fovRadians, int viewportHeight, Celestial forceFullResident, ulong frame, ref int streaming)
    {
        if (map == null) return;

        // Cleared here and set again by ResolveTiers. A map that returns early below is never
        // reported as blocked.
        map.BlockedByBudget = false;
        // Such a map is also left out of this tick's candidates, so no new promotion starts for it
        // until the next tick.
        if (map.InFlight is { Status: StreamRequestStatus.Failed or StreamRequestStatus.Cancelled })
        {
            // A failed or cancelled request drops the map back to its coarse image.
            DefaultCategory.Log.Warning($"Texture streaming failed for {map.DebugName}, falling back to coarse");
            map.InFlight = null;
            ResetToCoarse(map);
            return;
        }

        // An in-flight map still becomes a candidate, but ApplyMap neither resets nor restarts it
        // until its request finishes.
        if (map.InFlight != null) streaming++;

        double neededTexels = ComputeNeededTexels(celestial, camera, fovRadians, viewportHeight);
        // Pinning requires streaming to be enabled and compares by reference with the body passed
        // to Tick.
        bool pinned = Enabled && ReferenceEquals(forceFullResident, celestial);
        bool urgent = pinned || neededTexels >= double.MaxValue;
        // With streaming disabled every map wants its coarse base. That makes wantsFull false, and
        // ApplyMap then releases any full image.
        int desiredMip = Enabled ? TargetMipFor(map, neededTexels) : map.CoarseBaseMip;
        if (pinned) desiredMip = FinestAllowedMipFor(map);
        bool wantsFull = desiredMip < map.CoarseBaseMip;
        // LastUsedFrame is stamped only for maps that want more than their coarse tail.
        if (wantsFull) map.LastUsedFrame = frame;

        Candidate candidate = NextCandidate();
        candidate.Celestial = celestial;
        candidate.Map = map;
        candidate.NeededTexels = neededTexels;
        candidate.Pinned = pinned;
        candidate.Urgent = urgent;
        candidate.DesiredMip = desiredMip;
        candidate.WantsFull = wantsFull;
        // The starting tier is the coarse base; ResolveTiers overwrites it.
        candidate.Tier = map.CoarseBaseMip;
    }

    /// <summary>
    /// Hands out pooled Candidate objects in order. The list grows only when this tick needs more
    /// candidates than any earlier tick did.
    /// </summary>
    private Candidate NextCandidate()
    {
        if (_candidateCount < _candidates.Count) return _candidates[_candidateCount++];
        Candidate candidate = new();
        _candidates.Add(candidate);
        _candidateCount++;
        return candidate;
    }

    /// <summary>
    /// Greedy budget fitting: every candidate starts at its desired tier, then maps are
    /// coarsened one tier at a time (non-urgent ones before urgent ones) until the set fits
    /// the limit, then any headroom is spent refining the neediest maps one tier at a time,
    /// and only when that single-tier step fits the remaining headroom.
    /// </summary>
    private void ResolveTiers(bool hasBudget, ulong usageBytes, ulong budgetBytes)
    {
        // Each map starts from its target tier. A map that already owns a full image keeps at
        // least the detail it was allocated for. Example: with AllocBaseMip 2 and a target of 4,
        // the tier stays 2, so moving away alone frees no memory; only the budget pass or
        // disabling streaming coarsens it.
        for (int i = 0; i < _candidateCount; i++)
        {
            Candidate candidate = _candidates[i];
            int desired = TargetTier(candidate);
            candidate.Tier = Enabled && candidate.Map.FullImage != null
                ? Math.Min(desired, candidate.Map.AllocBaseMip)
                : desired;
        }

        if (hasBudget && Enabled)
        {
            ulong streamedBytes = StreamedBytes();
            // Usage not covered by streamed images is subtracted from the budget, and each
            // subtraction clamps at zero instead of wrapping. Example: usage 900 MB with 300 MB
            // streamed gives 600 MB of other usage, leaving 424 MB of a 1024 MB budget.
            ulong otherUsageBytes = usageBytes > streamedBytes ? usageBytes - streamedBytes : 0UL;
            ulong streamingBudgetBytes = otherUsageBytes < budgetBytes ? budgetBytes - otherUsageBytes : 0UL;
            ulong total = 0UL;
            // Only tiers finer than the coarse tail add to the total, because TierCost is 0 for
            // coarse tails.
            for (int i = 0; i < _candidateCount; i++) total += TierCost(_candidates[i].Map, _candidates[i].Tier);

            // Order matters. Non-urgent maps are coarsened down to their coarse tails before any
            // urgent map loses a tier, and Warmup spends only what is left after both passes.
            Degrade(ref total, streamingBudgetBytes, degradeUrgent: false);
            Degrade(ref total, streamingBudgetBytes, degradeUrgent: true);
            Warmup(ref total, streamingBudgetBytes);
        }

        // Marks maps that want a full image but ended up coarser than their target. In this class
        // only the debug window reads it.
        for (int i = 0; i < _candidateCount; i++)
        {
            Candidate candidate = _candidates[i];
            candidate.Map.BlockedByBudget = candidate.WantsFull && candidate.Tier > TargetTier(candidate);
        }
    }

    /// <summary>The desired resident tier for this frame when no budget competition decides.</summary>
    private static int TargetTier(Candidate candidate)
    {
        // The desired mip is clamped between the coarse base and the finest mip the category's max
        // texture size allows. If those two cross, the max-size limit wins through Math.Max.
        if (!Enabled) return candidate.Map.CoarseBaseMip;
        StreamedMap map = candidate.Map;
        return Math.Max(Math.Min(candidate.DesiredMip, map.CoarseBaseMip), FinestAllowedMipFor(map));
    }

    /// <summary>Full-image cost of a resident tier (coarse tails are never streamed).</summary>
    private static ulong TierCost(StreamedMap map, int tier)
        => tier < map.CoarseBaseMip ? map.BytesFromMip[tier] : 0UL;

    /// <summary>
    /// Coarsens one candidate by one tier per loop, until total fits limit or no eligible candidate
    /// is left. Selection order: lowest DegradeClass first, then the smallest step (tier minus
    /// target, so the maps degraded least so far go first and the loss is spread out), then the
    /// largest current cost.
    /// </summary>
    private void Degrade(ref ulong total, ulong limit, bool degradeUrgent)
    {
        while (total > limit)
        {
            Candidate best = null;
            int bestClass = 0;
            int bestStep = 0;
            for (int i = 0; i < _candidateCount; i++)
            {
                Candidate candidate = _candidates[i];
                // Maps already at the coarse tail cannot be coarsened further and add nothing to
                // the total.
                if (candidate.Tier >= candidate.Map.CoarseBaseMip) continue;
                if (!degradeUrgent && candidate.Urgent) continue;

                int cls = DegradeClass(candidate.Map);
                int step = candidate.Tier - TargetTier(candidate);
                bool better = best == null || cls < bestClass ||
                    (cls == bestClass && (step < bestStep ||
                        (step == bestStep && TierCost(candidate.Map, candidate.Tier) > TierCost(best.Map, best.Tier))));
                if (better)
                {
                    best = candidate;
                    bestClass = cls;
                    bestStep = step;
                }
            }

            if (best == null) return;
            // Subtracts the difference between this tier and the next coarser one. That difference
            // is exactly the bytes of mip Tier, or the whole remaining cost when the next tier is
            // the coarse base, since TierCost there is 0.
            total -= TierCost(best.Map, best.Tier) - TierCost(best.Map, best.Tier + 1);
            best.Tier++;
        }
    }

    /// <summary>
    /// Spends the remaining headroom one tier at a time. Each pass refines the candidate with the
    /// highest NeededTexels whose next finer tier fits the headroom. Ties go to the smaller step
    /// (target minus tier, so maps furthest below their target), then the lower DegradeClass, then
    /// the larger gain. Refinement can go past TargetTier, down to FinestAllowedMipFor.
    /// </summary>
    private void Warmup(ref ulong total, ulong limit)
    {
        while (total < limit)
        {
            Candidate best = null;
            ulong bestGain = 0UL;
            int bestClass = 0;
            int bestStep = 0;
            // Recomputed in each loop because total grows after every refinement. The loop
            // condition keeps limit - total from underflowing.
            ulong headroom = limit - total;
            for (int i = 0; i < _candidateCount; i++)
            {
                Candidate candidate = _candidates[i];
                int finest = FinestAllowedMipFor(candidate.Map);
                if (candidate.Tier <= finest) continue;

                ulong cost = TierCost(candidate.Map, candidate.Tier);
                ulong costNext = TierCost(candidate.Map, candidate.Tier - 1);
                if (costNext < cost) continue;
                ulong gain = costNext - cost;
                // Refining out of the coarse base costs the whole of BytesFromMip[CoarseBaseMip -
                // 1]. A map whose next step exceeds the headroom is skipped, while a smaller map
                // may still fit.
                if (gain > headroom) continue;

                int cls = DegradeClass(candidate.Map);
                int step = TargetTier(candidate) - candidate.Tier;
                bool better = best == null || candidate.NeededTexels > best.NeededTexels ||
                    (candidate.NeededTexels == best.NeededTexels && (step < bestStep ||
                        (step == bestStep && (cls < bestClass ||
                            (cls == bestClass && gain > bestGain)))));
                if (better)
                {
                    best = candidate;
                    bestGain = gain;
                    bestClass = cls;
                    bestStep = step;
                }
            }

            if (best == null) return;
            best.Tier--;
            total += bestGain;
        }
    }

    /// <summary>Lower classes are coarsened first: color maps before height maps.</summary>
    private static int DegradeClass(StreamedMap map)
    {
        return map.Category == TextureCategory.TerrainHeight ? 1 : 0;
    }

    /// <summary>
    /// Applies the resolved tier. It records the tier, releases an unsuitable full image, then
    /// starts at most one promotion step toward the tier when a stream slot is free.
    /// </summary>
    private void ApplyMap(Candidate candidate, ref int streaming)
    {
        StreamedMap map = candidate.Map;
        int tier = candidate.Tier;
        // StartPromotion reads both fields: TierBaseMip sizes the allocation and TargetMip bounds
        // the copy. Here they hold the same value.
        map.TierBaseMip = tier;
        map.TargetMip = tier;
        bool wantsFull = Enabled && tier < map.CoarseBaseMip;

        // A full image that is no longer wanted, or was allocated for a different tier,
        // is released before streaming starts again.
        if (map.InFlight == null && map.FullImage != null && (!wantsFull || map.AllocBaseMip != tier))
        {
            ResetToCoarse(map);
        }

        if (!wantsFull) return;

        // int.MaxValue means nothing finer than the coarse tail is resident yet, so promotion
        // begins from the coarse base.
        int residentBase = map.ResidentBaseMip == int.MaxValue ? map.CoarseBaseMip : map.ResidentBaseMip;
        // A promotion starts only when none is in flight and either no image exists or the
        // resident detail is coarser than the tier. Example: with tier 1, resident mip 2 starts
        // another step, while resident mip 1 does nothing.
        if (map.InFlight == null && (map.FullImage == null || residentBase > tier) && streaming < MaxConcurrentStreams)
        {
            StartPromotion(candidate.Celestial, map, residentBase);
            streaming++;
        }
    }

    /// <summary>
    /// Returns whether a budget exists, the current streamed bytes as usage, and the budget in
    /// bytes. A non-zero manual setting in MB takes priority over AUTO. _lastBudgetSource is
    /// updated as a side effect.
    /// </summary>
    private (bool Available, ulong UsageBytes, ulong BudgetBytes) ResolveBudget()
    {
        ushort manualMb = GameSettings.Current.Graphics.TextureStreamingBudget;
        ulong budgetBytes;
        if (manualMb != 0)
        {
            // Example: a manual cap of 768 MB becomes 805,306,368 bytes.
            budgetBytes = (ulong)manualMb * 1024UL * 1024UL;
            _lastBudgetSource = BudgetSource.Manual;
        }
        else
        {
            (budgetBytes, _lastBudgetSource) = ResolveAutoBudget();
        }

        if (budgetBytes == 0UL)
        {
            _lastBudgetSource = BudgetSource.Unavailable;
            return (false, 0UL, 0UL);
        }

        return (true, StreamedBytes(), budgetBytes);
    }

    private (ulong Bytes, BudgetSource Source) ResolveAutoBudget()
    {
        // Any non-zero AUTO result is reused on later calls, even if free memory changes
        // afterwards.
        if (_autoBudgetBytesCache != 0UL)
        {
            return (_autoBudgetBytesCache, _autoBudgetSourceCache);
        }

        // Preferred AUTO path: the renderer's device-local usage and budget query, ignored when it
        // reports a zero budget.
        if (_renderer.MemoryBudgetSupported && _renderer.GetDeviceLocalMemoryUsage(out Ellatix.ByteSize64 usage, out Ellatix.ByteSize64 budget) && budget.Value != 0UL)
        {
            ulong available = budget.Value > usage.Value ? budget.Value - usage.Value : 0UL;
            // Example: a 6000 MB budget with 4000 MB used leaves 2000 MB. 90% of that is 1800 MB,
            // which snaps down to 1024 MB and stays above the 512 MB floor. With nothing free the
            // snap gives 0, and the floor lifts it to 512 MB.
            ulong byteLimit = LargestPowerOfTwoAtMost((ulong)(available * AutoMemoryBudgetHeadroomFraction));
            byteLimit = Math.Max(byteLimit, AutoMemoryBudgetFloorBytes);
            _autoBudgetBytesCache = byteLimit;
            _autoBudgetSourceCache = BudgetSource.MemoryBudgetExtension;
            return (_autoBudgetBytesCache, _autoBudgetSourceCache);
        }

        // Example: 8192 MB of total memory gives 2048 MB. Zero total memory makes the budget
        // unavailable, and ResolveTiers then skips the budget pass.
        ulong totalVramLimit = Program.TotalVideoMemory.Value / AutoTotalVideoMemoryDivisor;
        _autoBudgetBytesCache = totalVramLimit != 0UL
            ? Math.Max(totalVramLimit, AutoMemoryBudgetFloorBytes)
            : 0UL;
        _autoBudgetSourceCache = _autoBudgetBytesCache != 0UL
            ? BudgetSource.TotalFraction
            : BudgetSource.Unavailable;

        return (_autoBudgetBytesCache, _autoBudgetSourceCache);
    }

    /// <summary>
    /// Bytes held by streamed full images, counted from their allocated base mip.
    /// </summary>
    private ulong StreamedBytes()
    {
        // Counts from AllocBaseMip, so the whole allocated image is included, coarse-tail levels
        // too, not just the levels copied so far.
        ulong total = 0;
        foreach (Entry entry in _entries.Values)
        {
            if (entry.Height is { FullImage: not null } h) total += h.BytesFromMip[h.AllocBaseMip];
            if (entry.Diffuse is { FullImage: not null } d) total += d.BytesFromMip[d.AllocBaseMip];
            if (entry.Normal is { FullImage: not null } n) total += n.BytesFromMip[n.AllocBaseMip];
        }
        return total;
    }

    /// <summary>
    /// Highest power of two not greater than <paramref name="value"/>, or 0 for 0. AUTO budgets
    /// are snapped here (then floored at 512 MB) so off-grid report values like 948 MB select 512 MB.
    /// </summary>
    private static ulong LargestPowerOfTwoAtMost(ulong value)
    {
        // Doubles while the next doubling still fits. Comparing against value / 2 keeps result
        // from overflowing. Example: 1800 gives 1024.
        if (value == 0UL) return 0UL;
        ulong result = 1UL;
        while (result <= value / 2UL) result *= 2UL;
        return result;
    }

    /// <summary>
    /// Pixel coverage estimate for one candidate given the viewport camera and FOV in radians.
    /// An eye within 1.05 radii returns double.MaxValue, which asks for the finest allowed mip.
    /// </summary>
    private static double ComputeNeededTexels(Celestial celestial, Camera camera, double fovRadians, int viewportHeight)
    {
        // The length of this vector is compared with the body's radius, so it is treated as the
        // eye-to-centre distance.
        double3 ecef = camera.GetPositionEgo(celestial);
        double distance = Math.Sqrt(double3.Dot(ecef, ecef));
        double radius = celestial.MeanRadius;
        // Within 5% of the mean radius the disk estimate is skipped and the map becomes urgent.
        if (distance <= radius * 1.05) return double.MaxValue;

        double angularRadius = Math.Asin(Math.Clamp(radius / distance, 0.0, 1.0));
        // Example: radius/distance 0.1 gives about 0.1002 rad. With a 60° field of view (1.047
        // rad) and 1080 rows the disk spans about 207 pixels, and Quality 2 asks for about 413
        // texels.
        double pixelsAcrossDisk = 2.0 * angularRadius / fovRadians * viewportHeight;
        return pixelsAcrossDisk * Quality;
    }

    /// <summary>
    /// Desired resident tier for a candidate ignoring any other candidate's needs, so
    /// budget competition decides who gets detail. The tier is bounded by the category's
    /// maximum texture size and the coarse tail.
    /// </summary>
    private static int TargetMipFor(StreamedMap map, double neededTexels)
    {
        int floorMip = FinestAllowedMipFor(map);
        if (neededTexels >= double.MaxValue) return floorMip;
        // Below one texel the map wants its coarse tail, unless the max-size setting forbids even
        // that level.
        if (neededTexels < 1.0) return Math.Max(map.CoarseBaseMip, floorMip);

        int faceDimension = Math.Max(map.Width, map.Height);
        // Picks the coarsest mip whose size is still at least neededTexels. Example: an 8192 face
        // needing 413 texels gives log2(19.8) ≈ 4.3, floored to mip 4 (512), which for 8192 is
        // also the coarse base. Needing 1000 texels gives mip 3 (1024).
        int wantedLevel = (int)Math.Floor(Math.Log2(Math.Max(1.0, faceDimension / neededTexels)));
        return Math.Max(Math.Clamp(wantedLevel, 0, map.CoarseBaseMip), floorMip);
    }

    /// <summary>
    /// Finest base mip permitted by the category's maximum texture size setting.
    /// </summary>
    private static int FinestAllowedMipFor(StreamedMap map)
    {
        // Uses the longer face edge, so non-square faces are limited by that edge.
        int faceDimension = Math.Max(map.Width, map.Height);
        return MipFloorForMaxDimension(faceDimension, map.MipCount, GameSettings.GetMaxTextureSize(map.Category));
    }

    /// <summary>Highest mip index whose dimension still fits within maxDimension (0 or negative = unlimited).</summary>
    private static int MipFloorForMaxDimension(int faceDimension, int mipCount, int maxDimension)
    {
        // Shifts the face size down one level at a time until it fits maxDimension, stopping at
        // the last mip. Example: 8192 with a 512 limit stops at level 4, and with a 2048 limit at
        // level 2.
        if (maxDimension <= 0) return 0;
        int floor = 0;
        while ((faceDimension >> floor) > maxDimension && floor < mipCount - 1) floor++;
        return floor;
    }

    /// <summary>
    /// Allocates or reuses the full image for the map's tier, then queues one copy that extends
    /// resident detail by at most MaxMipsPerStep levels.
    /// </summary>
    private void StartPromotion(Celestial celestial, StreamedMap map, int residentBase)
    {
        int tierBase = map.TierBaseMip;
        // Example: resident base 4, target 1 and MaxMipsPerStep 2 give newBase 2, and the next
        // step goes from 2 to 1. The second Max keeps newBase inside the allocated image.
        int newBase = Math.Max(map.TargetMip, residentBase - MaxMipsPerStep);
        newBase = Math.Max(newBase, tierBase);

        VkFormat format = map.Source.Texture.Format.ToVkFormat();
        // The image is sized from the tier base, so source mip tierBase becomes image level 0 and
        // mipLevels runs down to the last source mip.
        TexelCount3 extent = map.Source.Texture.Extent(tierBase);
        int mipLevels = map.MipCount - tierBase;

        // Streamed images come from (and return to) the shared pool: resident sets bounce
        // through a small working set of VkImages rather than allocating on every promotion.
        map.FullImage ??= _imagePool.Rent(format, extent.X, extent.Y, mipLevels,
            () => new SimpleVkTexture(map.DebugName, _renderer.Allocator, extent.X, extent.Y, 1, format, mipLevels));
        // StreamedBytes and the view range built in OnPromotionCompleted both measure from this
        // base.
        map.AllocBaseMip = tierBase;

        // Copies every level from newBase down to what is already resident; on the first promotion
        // that includes the coarse tail. Example: with 14 mips, a first step to mip 2 copies 12
        // levels, and a later step from 2 to 1 copies one.
        int levelCount = (map.ResidentBaseMip == int.MaxValue ? map.MipCount : map.ResidentBaseMip) - newBase;
        // TargetFirstLevel maps the source level into the image's shifted level numbering.
        // Priority is 100 - newBase, so requests for finer levels carry a larger value.
        TextureStreamRequest request = new()
        {
            TargetImage = map.FullImage.ImageEx,
            Source = map.Source,
            SourceFirstLevel = newBase,
            LevelCount = levelCount,
            TargetFirstLevel = newBase - tierBase,
            Priority = 100 - newBase,
            OnCompleted = _ => OnPromotionCompleted(map, newBase)
        };
        // InFlight stops ApplyMap from resetting or promoting this map again until the completion
        // callback or AddCandidate clears it.
        map.InFlight = request;
        _uploader.Enqueue(request);
    }

    /// <summary>
    /// Completion callback for StartPromotion. It publishes a cube view over the levels from
    /// newBaseMip to the last mip and, for bindless maps, a new handle.
    /// </summary>
    private void OnPromotionCompleted(StreamedMap map, int newBaseMip)
    {
        map.InFlight = null;
        // If the map was reset or the streamer disposed in the meantime, the result is dropped
        // once InFlight is cleared.
        if (_disposed || map.FullImage == null) return;

        _promotionCount++;
        map.ResidentBaseMip = newBaseMip;
        // The range is relative to the allocated image. Example: with AllocBaseMip 1 and
        // newBaseMip 2 it starts at image level 1 and covers MipCount - 2 levels across six cube
        // faces.
        VkImageSubresourceRange range = new()
        {
            AspectMask = VkImageAspectFlags.Color,
            BaseMipLevel = newBaseMip - map.AllocBaseMip,
            LevelCount = map.MipCount - newBaseMip,
            BaseArrayLayer = 0,
            LayerCount = 6
        };
        ImageViewEx view = map.FullImage.ImageEx.CreateImageView(VkImageViewType.ImageCube, range);

        // The old view and handle are retired before the new ones are stored, so each map holds at
        // most one published pair.
        RetirePublished(map);
        map.PublishedView = view;
        map.HasPublishedView = true;
        // Bumped so that GetHeightContentVersion callers see the change.
        map.ContentVersion++;
        if (map.PublishBindless)
        {
            map.PublishedHandle = Program.Instance.BindlessTextures.AddTexture(view.VkImageView);
        }
    }

    /// <summary>
    /// Drops a map back to the asset's coarse data. Its published view and handle are retired, the
    /// full image goes to the retirement queue, whose callback returns it to the pool, and the
    /// allocation state is cleared. ContentVersion is bumped even when no image existed.
    /// </summary>
    private void ResetToCoarse(StreamedMap map)
    {
        RetirePublished(map);
        if (map.FullImage != null)
        {
            _evictionCount++;
            SimpleVkTexture image = map.FullImage;
            RetiredResourceQueue.RetireForReuse(image, () => _imagePool.Return(image));
            map.FullImage = null;
        }

        // int.MaxValue in both fields marks "coarse only" for ApplyMap, StartPromotion and the
        // debug window.
        map.AllocBaseMip = int.MaxValue;
        map.ResidentBaseMip = int.MaxValue;
        map.ContentVersion++;
    }

    /// <summary>
    /// Retired objects go through RetiredResourceQueue instead of being destroyed here.
    /// </summary>
    private static void RetirePublished(StreamedMap map)
    {
        if (map.HasPublishedView)
        {
            RetiredResourceQueue.Retire(map.PublishedView);
            map.HasPublishedView = false;
        }
        if (map.PublishedHandle >= 0)
        {
            RetiredResourceQueue.RetireHandle(Program.Instance.TextureSystem, map.PublishedHandle);
            map.PublishedHandle = -1;
        }
    }

    #endregion

    #region Diagnostics

    /// <summary>
    /// Shows live streaming state in an ImGui window.
    /// </summary>
    public static bool ShowDebugWindow;

    /// <summary>
    /// Draws nothing unless ShowDebugWindow is set. The window's close button clears that flag
    /// through the ref argument.
    /// </summary>
    public void DrawDebugWindow()
    {
        if (!ShowDebugWindow || _disposed) return;

        float2 defaultSize = new(560.0f, 420.0f);
        ImGui.SetNextWindowSize(defaultSize, ImGuiCond.FirstUseEver);
        if (ImGui.Begin("Texture Streaming"u8, ref ShowDebugWindow))
        {
            if (_renderer.MemoryBudgetSupported && _renderer.GetDeviceLocalMemoryUsage(out Ellatix.ByteSize64 usage, out Ellatix.ByteSize64 budget))
            {
                ImGui.Text($"VRAM: {usage} / {budget}");
            }

            (bool hasBudget, ulong usageBytes, ulong budgetBytes) = ResolveBudget();
            // ResolveBudget has just refreshed _lastBudgetSource.
            string source = _lastBudgetSource switch
            {
                BudgetSource.Manual => "Manual cap",
                BudgetSource.MemoryBudgetExtension => "AUTO (memory budget extension)",
                BudgetSource.TotalFraction => "AUTO (quarter of VRAM)",
                _ => "unavailable"
            };
            ImGui.Text(hasBudget
                ? $"Budget: {source} — {usageBytes / (1024.0 * 1024.0):F0} / {budgetBytes / (1024.0 * 1024.0):F0} MB"
                : $"Budget: {source} — unavailable");
            ImGui.Text($"Uploader: {_uploader.PendingCount} pending, {_uploader.InFlightBatchCount} batches, {_uploader.InFlightByteCount / (1024.0 * 1024.0):F1} MB staging in flight");
            ImGui.Text($"Upload queue: {(_renderer.HasDedicatedTransferQueue ? "dedicated transfer (ownership transfer)" : "graphics")}");

            // Rates refresh at most every 500 ms of wall time, and only while the window is being
            // drawn.
            SampleRates();
            int blocked = CountBlockedMaps();
            ImGui.Text($"Streamed full images: ~{StreamedBytes() / (1024.0 * 1024.0):F0} MB allocated (peak ~{_peakStreamedBytes / (1024.0 * 1024.0):F0} MB)");
            ImGui.Text($"Image pool: {_imagePool.IdleCount} idle, {_imagePool.CreatedCount} created (churn = allocations over time)");
            ImGui.Text($"Promotions: {_promotionCount} ({_promotionsPerSec:F1}/s) · Evictions: {_evictionCount} ({_evictionsPerSec:F1}/s)");
            ImGui.Text($"Upload throughput: {_uploadMbPerSec:F1} MB/s · {_batchesPerSec:F1} batches/s · stall {_uploader.TotalStallMilliseconds} ms total");
            ImGui.Text($"Maps blocked by budget: {blocked}");
            ImGui.Separator();

            foreach (Entry entry in _entries.Values)
            {
                DrawMapStatus(entry.Celestial, "height", entry.Height);
                DrawMapStatus(entry.Celestial, "diffuse", entry.Diffuse);
                DrawMapStatus(entry.Celestial, "normal", entry.Normal);
            }
        }

        ImGui.End();
    }

    /// <summary>
    /// The first call only records a baseline. Later calls wait for at least 500 ms, divide the
    /// counter deltas by the elapsed seconds, then move the baseline forward. Example: 60 MB
    /// uploaded over 750 ms gives 80 MB/s.
    /// </summary>
    private void SampleRates()
    {
        long now = Environment.TickCount64;
        if (_rateSampleTicks == 0L)
        {
            _rateSampleTicks = now;
            _rateSampleBytes = (ulong)_uploader.TotalBytesUploaded;
            _rateSamplePromotions = _promotionCount;
            _rateSampleEvictions = _evictionCount;
            _rateSampleBatches = _uploader.TotalBatchesSubmitted;
        }
        else
        {
            long elapsedMs = now - _rateSampleTicks;
            if (elapsedMs < 500L) return;

            double seconds = elapsedMs / 1000.0;
            ulong bytes = (ulong)_uploader.TotalBytesUploaded;
            long batches = _uploader.TotalBatchesSubmitted;
            _uploadMbPerSec = (bytes - _rateSampleBytes) / (1024.0 * 1024.0) / seconds;
            _promotionsPerSec = (_promotionCount - _rateSamplePromotions) / seconds;
            _evictionsPerSec = (_evictionCount - _rateSampleEvictions) / seconds;
            _batchesPerSec = (batches - _rateSampleBatches) / seconds;
            _rateSampleTicks = now;
            _rateSampleBytes = bytes;
            _rateSamplePromotions = _promotionCount;
            _rateSampleEvictions = _evictionCount;
            _rateSampleBatches = batches;
        }
    }

    private int CountBlockedMaps()
    {
        int blocked = 0;
        foreach (Entry entry in _entries.Values)
        {
            if (entry.Height is { BlockedByBudget: true }) blocked++;
            if (entry.Diffuse is { BlockedByBudget: true }) blocked++;
            if (entry.Normal is { BlockedByBudget: true }) blocked++;
        }
        return blocked;
    }

    /// <summary>
    /// Coarse-only maps show their coarse base and size limit. Streamed maps show the resident mip,
    /// its width and the allocated megabytes.
    /// </summary>
    private static void DrawMapStatus(Celestial celestial, string kind, StreamedMap map)
    {
        if (map == null) return;
        string residentDescription = map.ResidentBaseMip == int.MaxValue
            ? $"coarse (mip {map.CoarseBaseMip}+, {CoarseMaxDimension})"
            : $"mip {map.ResidentBaseMip}+ ({Math.Max(1, map.Width >> map.ResidentBaseMip)}, ~{map.BytesFromMip[map.AllocBaseMip] / (1024.0 * 1024.0):F0} MB)";
        string flags = map.InFlight != null ? " [streaming]" : map.BlockedByBudget ? " [degraded: VRAM budget]" : "";
        ImGui.Text($"{celestial.Id} {kind}: target mip {map.TargetMip}, resident {residentDescription}{flags}");
    }

    #endregion

    #region Memory estimates / lifecycle

    /// <summary>
    /// Streaming state for one texture. AllocBaseMip and ResidentBaseMip hold int.MaxValue while
    /// only the coarse tail is in use. ResidentBaseMip is set from promotions that start at or
    /// after AllocBaseMip.
    /// </summary>
    private sealed class StreamedMap
    {
        public required string DebugName;
        public required TextureMipStreamSource Source;
        public required TextureCategory Category;
        /// <summary>First base mip of the always-resident coarse tail.</summary>
        public required int CoarseBaseMip;
        public required int Width;
        public required int Height;
        public required int MipCount;

        /// <summary>Bytes of mips [i..max) for all faces/layers; used for both estimation and pool accounting.</summary>
        public required ulong[] BytesFromMip;

        /// <summary>True when the map feeds the bindless array.</summary>
        public required bool PublishBindless;

        public bool BlockedByBudget;
        public SimpleVkTexture FullImage;
        public ImageViewEx PublishedView;
        public bool HasPublishedView;

        /// <summary>Bumps whenever the published view changes.</summary>
        public int ContentVersion;

        /// <summary>Tier resolved for the current frame.</summary>
        public int TierBaseMip;

        public int TargetMip;
        /// <summary>
        /// Source mip held by level 0 of FullImage.
        /// </summary>
        public int AllocBaseMip = int.MaxValue;
        /// <summary>
        /// Finest source mip that has been copied and published.
        /// </summary>
        public int ResidentBaseMip = int.MaxValue;
        /// <summary>
        /// -1 means no bindless handle is published.
        /// </summary>
        public int PublishedHandle = -1;
        /// <summary>
        /// Pending upload request. It is non-null while a promotion is queued or running.
        /// </summary>
        public TextureStreamRequest InFlight;
        public ulong LastUsedFrame;
    }

    private sealed class Entry
    {
        public required Celestial Celestial;
        public StreamedMap Height;
        public StreamedMap Diffuse;
        public StreamedMap Normal;
    }

    /// <summary>
    /// Builds all entries once, so celestials not passed here are never streamed by this instance.
    /// Height maps are considered only for billboarded bodies, and diffuse and normal maps only
    /// when they were registered beforehand.
    /// </summary>
    public CelestialTextureStreamer(Core.Renderer renderer, StreamingUploader uploader, IEnumerable<Celestial> celestials)
    {
        _renderer = renderer;
        _uploader = uploader;
        foreach (Celestial celestial in celestials)
        {
            StreamedMap height = null;
            StreamedMap diffuse = null;
            StreamedMap normal = null;

            HeightReference heightReference = celestial.BodyTemplate?.HeightReference;
            if (celestial.IsBillboarded() && heightReference != null && ShouldStreamSource(heightReference.TextureAsset))
            {
                // Height maps pass publishBindless false, so they publish a view only. Diffuse and
                // normal maps also get bindless handles.
                height = MakeMap(heightReference.TextureAsset.Texture, heightReference.Category, celestial.Id + "_HeightStream", false);
            }

            TextureReference diffuseReference = celestial.BodyTemplate?.DiffuseReference?.Get();
            if (diffuseReference != null && IsCelestialDiffuse(diffuseReference) && ShouldStreamSource(diffuseReference.TextureAsset))
            {
                diffuse = MakeMap(diffuseReference.TextureAsset.Texture, diffuseReference.Category, celestial.Id + "_DiffuseStream", true);
            }

            TextureReference normalReference = celestial.BodyTemplate?.NormalReference?.Get();
            if (normalReference != null && IsCelestialNormal(normalReference) && ShouldStreamSource(normalReference.TextureAsset))
            {
                normal = MakeMap(normalReference.TextureAsset.Texture, normalReference.Category, celestial.Id + "_NormalStream", true);
            }

            // Bodies with no streamable map get no entry and use their asset descriptors through
            // the accessors' fallbacks.
            if (height == null && diffuse == null && normal == null) continue;
            _entries[celestial] = new Entry { Celestial = celestial, Height = height, Diffuse = diffuse, Normal = normal };
        }
    }

    private static StreamedMap MakeMap(Ellatix.TextureApi.ITexture texture, TextureCategory category, string debugName, bool publishBindless)
    {
        // Suffix sums: BytesFromMip[i] is the size of level i and every coarser level across all
        // layers and faces, followed by a trailing 0. Example: levels of 64, 16 and 4 bytes give
        // [84, 20, 4, 0].
        ulong[] bytesFromMip = new ulong[texture.LevelCount + 1];
        for (int level = texture.LevelCount - 1; level >= 0; level--)
        {
            ulong levelBytes = 0UL;
            for (int layer = 0; layer < texture.LayerCount; layer++)
            {
                for (int face = 0; face < texture.FaceCount; face++)
                {
                    levelBytes += Ellatix.ByteSize.Of<byte>(texture.ImageData(level, layer, face)).Bytes;
                }
            }
            bytesFromMip[level] = bytesFromMip[level + 1] + levelBytes;
        }

        int faceDimension = Math.Max(texture.Width, texture.Height);
        return new StreamedMap
        {
            DebugName = debugName,
            Source = new TextureMipStreamSource(texture),
            Category = category,
            CoarseBaseMip = CoarseBaseMipFor(faceDimension, texture.LevelCount),
            Width = texture.Width,
            Height = texture.Height,
            MipCount = texture.LevelCount,
            BytesFromMip = bytesFromMip,
            PublishBindless = publishBindless
        };
    }

    public static bool ShouldStreamSource(TextureAsset asset)
    {
        // Returns false for every asset while Enabled is false, and for a null asset or texture.
        Ellatix.TextureApi.ITexture texture = Enabled ? asset?.Texture : null;
        if (texture == null) return false;
        // Streams only cubemaps with at least six mips whose faces exceed CoarseMaxDimension, so
        // CoarseBaseMip is at least 1 and a streamable range lies above the coarse tail.
        return texture.IsCubemap && texture.LevelCount >= 6 && Math.Max(texture.Width, texture.Height) > CoarseMaxDimension;
    }

    private static int CoarseBaseMipFor(int faceDimension, int mipCount)
        => MipFloorForMaxDimension(faceDimension, mipCount, CoarseMaxDimension);

    /// <summary>
    /// InFlight is cleared before each reset, so later completion callbacks see _disposed and
    /// return. Every full image is handed to the retirement queue before the pool itself is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        foreach (Entry entry in _entries.Values)
        {
            if (entry.Height != null)
            {
                entry.Height.InFlight = null;
                ResetToCoarse(entry.Height);
            }
            if (entry.Diffuse != null)
            {
                entry.Diffuse.InFlight = null;
                ResetToCoarse(entry.Diffuse);
            }
            if (entry.Normal != null)
            {
                entry.Normal.InFlight = null;
                ResetToCoarse(entry.Normal);
            }
        }

        _entries.Clear();
        _imagePool.Dispose();
    }

    #endregion
}
