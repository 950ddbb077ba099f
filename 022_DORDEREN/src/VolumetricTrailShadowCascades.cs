/*
 * Fits up to eight orthographic shadow cascades around the camera frustum for volumetric plume
 * trails, gathers the trail segments inside each cascade, and records the GPU work that turns them
 * into per-cascade density and moment maps. Fit runs first each frame. It splits the view depth
 * range, refits cascade 0 plus one rotating cascade while other cached fits that still cover their
 * slice are kept, writes the cascade data into the caller's VolumetricTrailData, and packs the
 * list of refitted cascades. Render then splats those cascades' segments into the latest density
 * layers, blends them with the history layers, and blurs the result into the two moment arrays
 * exposed as MomentsA and MomentsB. CreateResources must run before Render does any work, and
 * DestroyResources releases the images, views, pipelines and texture handles it made.
 */
using Ellatix;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;
using System;
using System.Runtime.CompilerServices;

namespace DORDEREN;

public class VolumetricTrailShadowCascades
{
    /// <summary>
    /// Upper bound on cascades; every image array is allocated with this many layers, so the layer
    /// count does not depend on ShadowCascadeCount.
    /// </summary>
    public const int MAX_SHADOW_CASCADES = 8;
    /// <summary>
    /// The caster depth range is snapped to steps of one 64th of the cascade's full width, 2 ×
    /// halfWidth.
    /// </summary>
    private const int SHADOW_CASCADE_DEPTH_SNAP_COUNT = 64;
    /// <summary>
    /// Spacing of the grid the camera position is rounded to before texel snapping; a coordinate of
    /// 100000 rounds to an anchor at 131072, leaving an offset of −31072.
    /// </summary>
    private const double SHADOW_CASCADE_SNAP_ANCHOR_SPACING = 65536.0;
    /// <summary>
    /// Texels kept free on each side of the fitted sphere: it spans resolution − 4 texels across,
    /// e.g. 508 of 512.
    /// </summary>
    private const int SHADOW_CASCADE_EDGE_TEXELS = 2;
    /// <summary>
    /// Each refitted cascade index takes a 4-bit slot in ShadowCascadeUpdateList, enough for
    /// indices up to 15; eight slots fill all 32 bits of the int.
    /// </summary>
    private const int SHADOW_CASCADE_UPDATE_SLOT_BITS = 4;
    /// <summary>
    /// The A chain (moments, blur target, latest, previous) uses this four-channel format and the B
    /// chain uses the single-channel format below.
    /// </summary>
    private const VkFormat SHADOW_MOMENTS_FORMAT = VkFormat.R16G16B16A16Unorm;
    private const VkFormat SHADOW_TRANSMITTANCE_FORMAT = VkFormat.R16Unorm;
    /// <summary>
    /// Per-layer views of the latest arrays reinterpret them in these float formats, which have the
    /// same texel size as the matching unorm formats (64 and 16 bits); the density pipeline
    /// declares these formats for its attachments.
    /// </summary>
    private const VkFormat ANALYTIC_DENSITY_CASCADE_SUMS_FORMAT = VkFormat.R16G16B16A16Sfloat;
    private const VkFormat ANALYTIC_DENSITY_CASCADE_FOURTH_SUM_FORMAT = VkFormat.R16Sfloat;

    private readonly Core.Renderer _renderer;
    private readonly int _frameCount;
    /// <summary>
    /// Global memory barriers supplied by the caller, used between the compute dispatches of the
    /// blend and blur passes.
    /// </summary>
    private readonly VkMemoryBarrier[] _computeMemoryBarriers;
    private readonly PlumeTrailSegmentsManager _plumeTrailSegmentsManager;
    /// <summary>
    /// Shared staging for every refitted cascade's segments, each cascade in a contiguous range
    /// that starts where the previous cascade's copies ended.
    /// </summary>
    private readonly TrailSegmentData[] _shadowSegments = new TrailSegmentData[65536];
    /// <summary>
    /// Segment count per cascade. Entries of cascades skipped by a frame's fit are not reset and
    /// keep the count from their last refit, and both Fit and DrawAnalyticDensityCascades read
    /// them.
    /// </summary>
    private readonly int[] _shadowCascadeSegmentCounts = new int[MAX_SHADOW_CASCADES];
    /// <summary>
    /// Cascade indices that DrawAnalyticDensityCascades reads, one per update slot.
    /// </summary>
    private readonly int[] _updatedShadowCascades = new int[MAX_SHADOW_CASCADES];
    private RenderImage _shadowCascadeMomentsA;
    private RenderImage _shadowCascadeMomentsB;
    /// <summary>
    /// Texture-system handles for the two final moment arrays; −1 means no handle is bound.
    /// </summary>
    private int _shadowCascadeMomentsHandleA = -1;
    private int _shadowCascadeMomentsHandleB = -1;
    /// <summary>
    /// Absolute CCF centers of the cached fits, so that a reused cascade can be re-expressed
    /// relative to the camera's current position.
    /// </summary>
    private readonly double3[] _publishedShadowCascadeCentersCcf = new double3[MAX_SHADOW_CASCADES];
    private ComputePipelineWrapper _blurShadowCascadesPass;
    private RenderImage _shadowCascadeBlurTargetA;
    private RenderImage _shadowCascadeBlurTargetB;
    /// <summary>
    /// Cached cascade data that Fit compares against and from which it reuses half widths and depth
    /// ranges; DestroyResources resets it to default.
    /// </summary>
    private VolumetricTrailData _publishedShadowCascades;
    /// <summary>
    /// Parent body of the cached fits; it is compared by reference, so a different parent object
    /// forces a full refit.
    /// </summary>
    private Celestial _publishedShadowCascadeParent;
    /// <summary>
    /// Refit count for Render. It stays zero when Fit returned early or found no casters, and then
    /// the density draw is skipped.
    /// </summary>
    private int _shadowCascadeUpdateCount;
    /// <summary>
    /// Rotating position in the stagger cycle over cascades 1 to cascadeCount − 1.
    /// </summary>
    private int _nextStaggeredShadowCascade;
    // Analytic density cascade resources.
    private RenderImage _shadowCascadeLatestA;
    private RenderImage _shadowCascadeLatestB;
    private RenderImage _shadowCascadePreviousA;
    private RenderImage _shadowCascadePreviousB;
    private ComputePipelineWrapper _blendShadowCascadesPass;
    private ComputePipelineWrapper _resolveAnalyticDensityCascadePass;
    /// <summary>
    /// One single-layer view per cascade into each latest array, used as the color attachments of
    /// the density draw.
    /// </summary>
    private readonly VkImageView[] _analyticDensityCascadeViewsA = new VkImageView[MAX_SHADOW_CASCADES];
    private readonly VkImageView[] _analyticDensityCascadeViewsB = new VkImageView[MAX_SHADOW_CASCADES];
    private DescriptorSetLayoutEx _analyticDensityCascadeSetLayout;
    private DescriptorPoolEx _analyticDensityCascadePool;
    private VkDescriptorSet _analyticDensityCascadeSet;
    private VkPipelineLayout _analyticDensityCascadePipelineLayout;
    private VkPipeline _analyticDensityCascadePipeline;
    /// <summary>
    /// Number of cascades that Render blends and blurs each frame.
    /// </summary>
    private int _shadowCascadeDisplayCount;
    /// <summary>
    /// Cascade layer that Render copies from latest to previous before redrawing, or −1 when there
    /// is no valid history to keep.
    /// </summary>
    private int _shadowCascadeCopiedLayer = -1;
    /// <summary>
    /// History fit per cascade: the CCF center, half width and depth range of the fit behind the
    /// previous layer, plus the flag and frame counter below that drive the blend weight.
    /// </summary>
    private readonly double3[] _previousShadowCascadeCentersCcf = new double3[MAX_SHADOW_CASCADES];
    private readonly float[] _previousShadowCascadeHalfWidths = new float[MAX_SHADOW_CASCADES];
    private readonly float4[] _previousShadowCascadeDepthRanges = new float4[MAX_SHADOW_CASCADES];
    private readonly bool[] _hasPreviousShadowCascade = new bool[MAX_SHADOW_CASCADES];
    private readonly int[] _shadowCascadeFramesSinceUpdate = new int[MAX_SHADOW_CASCADES];
    /// <summary>
    /// Five culling planes rebuilt for each refitted cascade and handed to the segment copy: two
    /// for each light-plane axis and one along the light.
    /// </summary>
    private readonly doublePlane[] _shadowCascadePlanesCcf = new doublePlane[5];
    private int _shadowSegmentCount;
    /// <summary>
    /// Exposes the whole staging array; only the first SegmentCount entries were written by the
    /// latest Fit.
    /// </summary>
    public TrailSegmentData[] Segments => _shadowSegments;
    public int SegmentCount => _shadowSegmentCount;
    // Post-blur cascade moments.
    public RenderImage MomentsA => _shadowCascadeMomentsA;
    public RenderImage MomentsB => _shadowCascadeMomentsB;

    /// <summary>
    /// Tunables edited through DrawUi. Fit clamps the count to 0–8, and CreateResources clamps the
    /// resolution to 8–2048.
    /// </summary>
    public int ShadowCascadeCount = 8;
    public int ShadowCascadeResolution = 512;
    public float ShadowErosionNoiseBlur = 0.5f;
    public float ShadowCascadeMaxDistance = 20000f;
    public float ShadowCascadeSplitLambda = 0.9f;
    public float ShadowMomentBias = 0.0005f;
    public float ShadowCascadeLodTexelFraction = 0.5f;
    public float ShadowCascadeBlurStrength = 1f;

    public VolumetricTrailShadowCascades(
        Core.Renderer renderer,
        int frameCount,
        VkMemoryBarrier[] computeMemoryBarriers,
        PlumeTrailSegmentsManager plumeTrailSegmentsManager)
    {
        _renderer = renderer;
        _frameCount = frameCount;
        _computeMemoryBarriers = computeMemoryBarriers;
        _plumeTrailSegmentsManager = plumeTrailSegmentsManager;
    }

    // Unit direction from the parent to the Sun in the ego frame; zero when shadows are off or there is no Sun.
    public double3 GetLightDirectionEgo(Camera camera, double3 parentPositionEgo)
    {
        if (!GameSettings.ShowPlumeTrails() || ShadowCascadeCount <= 0 || Universe.WorldSun == null)
            return double3.Zero;

        var toSun = camera.GetPositionEgo(Universe.WorldSun) - parentPositionEgo;
        // A Sun at the parent's position gives a zero vector, which is returned as zero instead of
        // being normalized; Fit treats any zero direction as shadows off.
        return toSun.LengthSquared() > 0.0
            ? Double3Ex.Normalized(toSun)
            : double3.Zero;
    }

    // Cascade 0 refits every frame; the other cascades take turns while idle ones keep their cached fit.
    public void Fit(
        ref VolumetricTrailData trailData,
        Camera camera,
        Celestial parent,
        double3 parentPositionEgo,
        double3 cameraPositionCcf,
        doubleQuat cce2Ccf,
        doubleQuat ccf2Cce,
        double3 lightDirectionEgo)
    {
        // Both counters are reset first, so an early return below leaves Render with no refits and
        // no segments.
        _shadowSegmentCount = 0;
        _shadowCascadeUpdateCount = 0;
        int cascadeCount = Math.Clamp(ShadowCascadeCount, 0, MAX_SHADOW_CASCADES);
        int resolution = ShadowCascadeResolution;
        trailData.ShadowCascadeResolution = resolution;
        // These shader parameters are written even when Fit returns early; the 0.01 floors keep
        // the noise blur and blur sigma positive.
        trailData.ShadowErosionNoiseBlur = Math.Max(0.01f, ShadowErosionNoiseBlur);
        trailData.ShadowMomentBias = Math.Clamp(ShadowMomentBias, 0f, 1f);
        trailData.ShadowBlurSigma = Math.Max(0.01f, ShadowCascadeBlurStrength);
        if (cascadeCount == 0 || lightDirectionEgo.LengthSquared() <= 0.0)
            return;

        // Cached fits can be reused only when they were made for the same parent object, cascade
        // count and resolution; otherwise every cascade refits this frame.
        bool canCycleCachedCascades = ReferenceEquals(_publishedShadowCascadeParent, parent) &&
                                      _publishedShadowCascades.ShadowCascadeCount == cascadeCount &&
                                      _publishedShadowCascades.ShadowCascadeResolution == resolution;
        // By default every cascade refits: with 3 cascades the mask is 0b111 and turnCascade stays
        // −1.
        int fullUpdateMask = (1 << cascadeCount) - 1;
        int turnCascade = -1;
        int failedFitMask = 0;
        // The rotation covers cascadeCount − 1 cascades. With one or two cascades the cycle has at
        // most one member, so staggering is skipped and all cascades refit.
        int updateCycleLength = cascadeCount - 1;
        if (canCycleCachedCascades && updateCycleLength > 1)
        {
            // Example with 4 cascades: the cycle length is 3, so successive frames refit {0,1},
            // {0,2}, {0,3}, then {0,1} again; turnCascade is never 0.
            int cycleCascade = _nextStaggeredShadowCascade % updateCycleLength;
            turnCascade = cycleCascade + 1;
            fullUpdateMask = 1 | (1 << turnCascade);
            _nextStaggeredShadowCascade = (cycleCascade + 1) % updateCycleLength;
        }

        // The light basis is built in CCF and only then rotated into the ego frame, so the texel
        // grid used for snapping below stays aligned to CCF axes as the camera turns; the packed
        // vectors carry w = 0.
        var lightDirectionCcf = Double3Ex.Transform(lightDirectionEgo, cce2Ccf);
        ShadowUtils.ComputeSafeOrthonormals(lightDirectionCcf, out var lightRightCcf, out var lightUpCcf);
        var lightRightEgo = Double3Ex.Transform(lightRightCcf, ccf2Cce);
        var lightUpEgo = Double3Ex.Transform(lightUpCcf, ccf2Cce);
        trailData.ShadowLightRight = new float4(float3.Pack(ref lightRightEgo), 0f);
        trailData.ShadowLightUp = new float4(float3.Pack(ref lightUpEgo), 0f);
        trailData.ShadowLightDirection = new float4(float3.Pack(ref lightDirectionEgo), 0f);

        // Texel snapping is done relative to a coarse anchor grid around the camera to keep precision.
        var cameraAnchor = new double3(
            Math.Round(cameraPositionCcf.X / SHADOW_CASCADE_SNAP_ANCHOR_SPACING) * SHADOW_CASCADE_SNAP_ANCHOR_SPACING,
            Math.Round(cameraPositionCcf.Y / SHADOW_CASCADE_SNAP_ANCHOR_SPACING) * SHADOW_CASCADE_SNAP_ANCHOR_SPACING,
            Math.Round(cameraPositionCcf.Z / SHADOW_CASCADE_SNAP_ANCHOR_SPACING) * SHADOW_CASCADE_SNAP_ANCHOR_SPACING);
        // Adding this offset to a camera-relative point gives an anchor-relative point whose
        // coordinates stay small before flooring. Example: a camera X of 100000 gives anchor
        // 131072 and translation −31072.
        var cascadeTranslation = cameraPositionCcf - cameraAnchor;

        // Cascades follow the camera frustum split in view space, so fidelity tracks screen-space size.
        var tanHalfFovY = Math.Tan(camera.GetFieldOfView() * 0.5);
        // Half-extents of the view at unit depth; their squares sum to k², the squared distance
        // from the view axis to a frustum corner at depth 1. Example: a 60° vertical field of view
        // at 16:9 gives 0.577 and 1.026, so k² ≈ 1.387.
        var tanHalfFovX = tanHalfFovY * camera.AspectRatio;
        var tanHalfFovSquared = tanHalfFovX * tanHalfFovX + tanHalfFovY * tanHalfFovY;
        var cameraForwardEcl = camera.GetForwardEcl();
        // Camera axes (forward, right, up) and light axes (right, up, toward the Sun) for the
        // coverage test, which treats the last light axis as depth, so the light direction has to
        // stay last.
        var cameraAxes = new InlineArray3<double3>();
        cameraAxes[0] = cameraForwardEcl;
        cameraAxes[1] = camera.GetRightEcl();
        cameraAxes[2] = camera.GetUpEcl();
        Span<double3> cameraAxesEgo = cameraAxes;
        var lightAxes = new InlineArray3<double3>();
        lightAxes[0] = lightRightEgo;
        lightAxes[1] = lightUpEgo;
        lightAxes[2] = lightDirectionEgo;
        Span<double3> lightAxesEgo = lightAxes;
        // The near split is floored at 1 so that the logarithmic split stays finite, and the far
        // split stays at least one unit beyond it so each ratio is above 1.
        var splitNear = Math.Max((double)camera.NearPlane, 1.0);
        var splitFar = Math.Max((double)ShadowCascadeMaxDistance, splitNear + 1.0);
        var splitLambda = (float)Math.Clamp(ShadowCascadeSplitLambda, 0f, 1f);
        var previousSplitFar = splitNear;

        // Each pass either keeps a cached fit or fits a sphere to the slice between
        // previousSplitFar and sliceFar; previousSplitFar advances on both paths, so later slices
        // start where this one ends.
        for (int cascadeIndex = 0; cascadeIndex < cascadeCount; cascadeIndex++)
        {
            // A lambda-weighted mix of a logarithmic and a uniform split. Example: near 1, far
            // 20000, 8 cascades, lambda 0.9: cascade 0 has ratio 0.125, a log split ≈ 3.45 and a
            // uniform split ≈ 2500.9, so sliceFar ≈ 253.2. The last cascade always ends exactly at
            // splitFar.
            var sliceRatio = (cascadeIndex + 1.0) / cascadeCount;
            var logarithmicSplit = splitNear * Math.Pow(splitFar / splitNear, sliceRatio);
            var uniformSplit = splitNear + (splitFar - splitNear) * sliceRatio;
            var sliceFar = splitLambda * logarithmicSplit + (1.0 - splitLambda) * uniformSplit;
            var cascadeMask = 1 << cascadeIndex;
            bool updateCascade = (fullUpdateMask & cascadeMask) != 0;
            // Cascades skipped this frame and the turn cascade test whether their cached fit,
            // moved into the current ego frame, still covers the new slice. A skipped cascade that
            // fails is forced into this frame's refit and marked so its history is dropped. The
            // turn cascade refits either way, and the test only decides whether its history is
            // kept.
            if (!updateCascade || cascadeIndex == turnCascade)
            {
                // The cached center is stored in absolute CCF, so subtracting the current camera
                // position re-centers it on the moved camera.
                var cachedCenter = Double3Ex.Transform(_publishedShadowCascadeCentersCcf[cascadeIndex] - cameraPositionCcf, ccf2Cce);
                var cachedHalfWidth = _publishedShadowCascades.ShadowCascadeCenters[cascadeIndex].W;
                bool cachedSliceCovered = DoesShadowCascadeCoverSlice(
                    cachedCenter,
                    cachedHalfWidth,
                    resolution,
                    previousSplitFar,
                    sliceFar,
                    cameraAxesEgo,
                    tanHalfFovX,
                    tanHalfFovY,
                    lightAxesEgo);
                if (!cachedSliceCovered)
                {
                    fullUpdateMask |= cascadeMask;
                    failedFitMask |= cascadeMask;
                }
                else if (!updateCascade)
                {
                    // Carry the cached sphere forward unchanged until the slice is assigned to the next update in the cycle.
                    previousSplitFar = sliceFar;
                    trailData.ShadowCascadeCenters[cascadeIndex] =
                        new float4(float3.Pack(ref cachedCenter), cachedHalfWidth);
                    trailData.ShadowCascadeDepthRanges[cascadeIndex] =
                        _publishedShadowCascades.ShadowCascadeDepthRanges[cascadeIndex];
                    continue;
                }
            }

            // Bounding sphere of the frustum slice between the previous and the current split.
            var paddedSliceCenterDepth = 0.5 * (previousSplitFar + sliceFar) * (1.0 + tanHalfFovSquared);
            // For slice near n and far f, the center depth 0.5·(n+f)·(1+k²) on the view axis is
            // equidistant from the near and far corner rings, and the radius reaches the far
            // corners at distance f·k from the axis.
            double shadowCenterDepth, sphereRadius;
            // Example: n 1, f 253.2 and k² 1.387 give a center depth of 303.4, which is past f, so
            // the sphere is centered at 253.2 with radius 253.2·√1.387 ≈ 298.2.
            if (paddedSliceCenterDepth >= sliceFar)
            {
                // Wide fields of view put the optimal center beyond the far split; center the sphere there instead.
                shadowCenterDepth = sliceFar;
                sphereRadius = sliceFar * Math.Sqrt(tanHalfFovSquared);
            }
            else
            {
                shadowCenterDepth = paddedSliceCenterDepth;
                sphereRadius = Math.Sqrt((sliceFar - paddedSliceCenterDepth) * (sliceFar - paddedSliceCenterDepth) + sliceFar * sliceFar * tanHalfFovSquared);
            }
            previousSplitFar = sliceFar;

            // Pad the sphere by the edge texels and snap its center to the texel grid in the light plane.
            var halfWidth = sphereRadius * resolution / Math.Max(resolution - 2 * SHADOW_CASCADE_EDGE_TEXELS, 1);
            var worldUnitsPerTexel = 2.0 * halfWidth / resolution;
            // The center is taken in anchor-relative CCF. Only its right and up coordinates are
            // floored to whole texels, so the cascade moves in whole-texel steps, and its depth
            // along the light is kept exact.
            var anchoredCenterCcf = cascadeTranslation + Double3Ex.Transform(cameraForwardEcl * shadowCenterDepth, cce2Ccf);
            var snappedRightCoordinate = Math.Floor(double3.Dot(anchoredCenterCcf, lightRightCcf) / worldUnitsPerTexel) * worldUnitsPerTexel;
            var snappedUpCoordinate = Math.Floor(double3.Dot(anchoredCenterCcf, lightUpCcf) / worldUnitsPerTexel) * worldUnitsPerTexel;
            var snappedLightDepth = double3.Dot(anchoredCenterCcf, lightDirectionCcf);
            // Removing the translation turns the snapped point back into a camera-relative CCF
            // offset before it is rotated into ego; snappedCenterCcf is the same point in absolute
            // CCF for the culling planes.
            var snappedCenterEgo = Double3Ex.Transform(lightRightCcf * snappedRightCoordinate
                                 + lightUpCcf * snappedUpCoordinate
                                 + lightDirectionCcf * snappedLightDepth
                                 - cascadeTranslation, ccf2Cce);
            var snappedCenterCcf = cameraPositionCcf + Double3Ex.Transform(snappedCenterEgo, cce2Ccf);
            // Culling passes −halfWidth as the far depth. The side planes bound the right and up
            // coordinates to within halfWidth of the center, and the fifth plane cuts only on the
            // side away from the Sun, halfWidth behind the center.
            SetShadowCascadePlanes(snappedCenterCcf, halfWidth, -halfWidth, lightRightCcf, lightUpCcf, lightDirectionCcf);

            // Pad the culling planes by the configured fraction of a texel.
            var maskFootprintPadding = worldUnitsPerTexel * Math.Max(ShadowCascadeLodTexelFraction, 0.01f);
            var segmentStart = _shadowSegmentCount;
            // Copies are appended after the earlier cascades' copies, and the returned count is
            // how many entries were written starting at segmentStart.
            var copiedSegmentCount = _plumeTrailSegmentsManager.CopyShadowSegmentsTo(_shadowSegments, segmentStart, parent,
                _shadowCascadePlanesCcf, maskFootprintPadding, parentPositionEgo, ccf2Cce);
            _shadowSegmentCount += copiedSegmentCount;
            _shadowCascadeSegmentCounts[cascadeIndex] = copiedSegmentCount;

            trailData.ShadowCascadeSegmentRanges[cascadeIndex] =
                new int4(32768 + segmentStart, copiedSegmentCount, 0, 0);

            // Find the depth range of the casters along the light, then snap it onto a grid so pans reuse the same bounds.
            var farSideDepth = double.MaxValue;
            // Depths are measured along the light direction, toward the Sun, from the snapped
            // center: the far side takes the minimum and the near side the maximum. With no
            // segments they stay at MaxValue and MinValue, the test below fails, and the range
            // stays zero.
            var nearSideDepth = double.MinValue;
            for (int segmentIndex = segmentStart; segmentIndex < segmentStart + copiedSegmentCount; segmentIndex++)
            {
                ref var segment = ref _shadowSegments[segmentIndex];
                // Cap ends extend the segment by up to the larger radius.
                var capEndReach = Math.Max(segment.Start.W, segment.End.W);
                var startPosition = segment.Start.XYZ;
                var startDepth = double3.Dot(double3.Unpack(ref startPosition) - snappedCenterEgo, lightDirectionEgo);
                var endPosition = segment.End.XYZ;
                var endDepth = double3.Dot(double3.Unpack(ref endPosition) - snappedCenterEgo, lightDirectionEgo);
                farSideDepth = Math.Min(farSideDepth, Math.Min(startDepth, endDepth) - capEndReach);
                nearSideDepth = Math.Max(nearSideDepth, Math.Max(startDepth, endDepth) + capEndReach);
            }

            // Casters beyond the cascade's back face are clamped to it, matching the culling
            // plane; the Sun side is left open.
            farSideDepth = Math.Max(farSideDepth, -halfWidth);

            var depthRange = float4.Zero;
            if (nearSideDepth > farSideDepth)
            {
                // Bounds are snapped in absolute light depth by adding snappedLightDepth and
                // subtracting it again, so the grid does not move with the center, and floor and
                // ceiling only widen the range. Example: halfWidth 300.5 gives a step of 9.39.
                var depthSnapStep = 2.0 * halfWidth / SHADOW_CASCADE_DEPTH_SNAP_COUNT;
                farSideDepth = Math.Floor((snappedLightDepth + farSideDepth) / depthSnapStep) * depthSnapStep - snappedLightDepth;
                nearSideDepth = Math.Ceiling((snappedLightDepth + nearSideDepth) / depthSnapStep) * depthSnapStep - snappedLightDepth;
                depthRange = new float4((float)farSideDepth, (float)nearSideDepth, 0f, 0f);
            }

            // Stored relative to the camera in the ego frame with the half width in w; a reused
            // cascade gets its cached values through the branch above.
            trailData.ShadowCascadeCenters[cascadeIndex] =
                new float4(float3.Pack(ref snappedCenterEgo), (float)halfWidth);
            trailData.ShadowCascadeDepthRanges[cascadeIndex] =
                depthRange;
        }

        // Runs after the loop, once failedFitMask holds every cascade whose cached fit failed.
        SetPreviousShadowCascades(
            ref trailData,
            cascadeCount,
            turnCascade,
            failedFitMask,
            updateCycleLength,
            cameraPositionCcf,
            ccf2Cce);

        // Every cascade in fullUpdateMask gets a slot, including those forced in by a failed
        // coverage test. Example: refitting cascades 0 and 3 gives 0 | 3 << 4 = 0x30 with a count
        // of 2.
        int updateList = 0;
        int updateCount = 0;
        bool publishAnyCaster = false;
        for (int cascadeIndex = 0; cascadeIndex < cascadeCount; cascadeIndex++)
        {
            // Counts of reused cascades come from their last refit, so a reused cascade that had
            // casters then still counts here.
            publishAnyCaster |= _shadowCascadeSegmentCounts[cascadeIndex] > 0;
            if ((fullUpdateMask & (1 << cascadeIndex)) != 0)
            {
                updateList |= cascadeIndex << (updateCount * SHADOW_CASCADE_UPDATE_SLOT_BITS);
                updateCount++;
            }
        }

        // With no casters in any cascade the count is published as 0, and Render skips the density
        // draw.
        trailData.ShadowCascadeCount = publishAnyCaster ? cascadeCount : 0;
        trailData.ShadowCascadeUpdateList = updateList;
        trailData.ShadowCascadeUpdateCount = updateCount;
        _shadowCascadeUpdateCount = publishAnyCaster ? updateCount : 0;
    }

    /// <summary>
    /// Tests whether a cascade square with the given center and half width, seen along the light,
    /// still holds the view-frustum slice between sliceNear and sliceFar. For each light axis it
    /// projects the slice's cross-sections at both depths as an interval: the forward ray's part
    /// along the axis plus the corners' spread from the right and up axes. The interval ends vary
    /// linearly with depth, so checking the two end depths covers the whole slice.
    /// </summary>
    private static bool DoesShadowCascadeCoverSlice(
        double3 centerEgo, double halfWidth, int resolution, double sliceNear, double sliceFar,
        ReadOnlySpan<double3> cameraAxesEgo, double tanHalfFovX, double tanHalfFovY, ReadOnlySpan<double3> lightAxesEgo)
    {
        // The sideways bounds are shrunk by half a texel: halfWidth 300.5 at resolution 512 gives
        // 299.91.
        var coverableHalfWidth = halfWidth * (1.0 - 1.0 / resolution);
        for (int axis = 0; axis < lightAxesEgo.Length; axis++)
        {
            var lightAxis = lightAxesEgo[axis];
            var cameraForwardDotLight = double3.Dot(cameraAxesEgo[0], lightAxis);
            var slopedHalfExtent = tanHalfFovX * Math.Abs(double3.Dot(cameraAxesEgo[1], lightAxis))
                                 + tanHalfFovY * Math.Abs(double3.Dot(cameraAxesEgo[2], lightAxis));
            var centerCoordinate = double3.Dot(centerEgo, lightAxis);
            // The last axis is the light direction, where the slice may reach any distance toward
            // the Sun but no more than halfWidth behind the center.
            bool depthAxis = axis == lightAxesEgo.Length - 1;
            var minBound = depthAxis ? -halfWidth : -coverableHalfWidth;
            var maxBound = depthAxis ? double.MaxValue : coverableHalfWidth;
            for (int side = 0; side < 2; side++)
            {
                var sideDepth = side == 0 ? sliceNear : sliceFar;
                // The camera sits at the ego origin, so a point at view depth d has axis
                // coordinate d·(forward·axis); subtracting the center coordinate gives the offset
                // from the cascade center.
                var coverageCenter = sideDepth * cameraForwardDotLight - centerCoordinate;
                var coverageExtent = sideDepth * slopedHalfExtent;
                // Both corners must fit; sideways corners can lie beyond the analytic span even when its center is covered.
                if (coverageCenter - coverageExtent < minBound || coverageCenter + coverageExtent > maxBound)
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Decides for each cascade whether a history fit exists and how strongly the latest layer is
    /// weighted against it, then writes both into trailData's previous-cascade arrays.
    /// </summary>
    private void SetPreviousShadowCascades(
        ref VolumetricTrailData trailData,
        int cascadeCount,
        int turnCascade,
        int failedFitMask,
        int updateCycleLength,
        double3 cameraPositionCcf,
        doubleQuat ccf2Cce)
    {
        bool hasHistoryForCycle = turnCascade >= 0;
        // The turn cascade's latest layer is saved as history only when its cached fit still
        // covered its slice; a failed fit copies nothing and clears that cascade's history below.
        _shadowCascadeCopiedLayer = hasHistoryForCycle && (failedFitMask & (1 << turnCascade)) == 0 ? turnCascade : -1;
        for (int cascadeIndex = 0; cascadeIndex < cascadeCount; cascadeIndex++)
        {
            // History is cleared when cascades are not cycling, for cascade 0 since it refits
            // every frame, and for any cascade whose cached fit failed.
            if (!hasHistoryForCycle || cascadeIndex == 0 || (failedFitMask & (1 << cascadeIndex)) != 0)
            {
                _hasPreviousShadowCascade[cascadeIndex] = false;
            }
            else if (cascadeIndex == turnCascade)
            {
                // The turn cascade's cached fit becomes its history fit, matching the layer that
                // Render copies from latest to previous, and its frame counter restarts.
                _previousShadowCascadeCentersCcf[cascadeIndex] = _publishedShadowCascadeCentersCcf[cascadeIndex];
                _previousShadowCascadeHalfWidths[cascadeIndex] =
                    _publishedShadowCascades.ShadowCascadeCenters[cascadeIndex].W;
                _previousShadowCascadeDepthRanges[cascadeIndex] =
                    _publishedShadowCascades.ShadowCascadeDepthRanges[cascadeIndex];
                _hasPreviousShadowCascade[cascadeIndex] = true;
                _shadowCascadeFramesSinceUpdate[cascadeIndex] = 0;
            }
            else
            {
                _shadowCascadeFramesSinceUpdate[cascadeIndex]++;
            }

            // The weight ramps from 1/cycle length up to 1. With a cycle length of 3, the turn
            // frame gives 1/3, the next frame 2/3 and the one after 1, just before the next turn;
            // without history the weight is 1. turnCascade ≥ 0 implies a cycle length of at least
            // 2, so the divisor is never zero.
            var blendWeight = _hasPreviousShadowCascade[cascadeIndex]
                ? Math.Min((_shadowCascadeFramesSinceUpdate[cascadeIndex] + 1f) / updateCycleLength, 1f)
                : 1f;
            // Previous centers are re-expressed relative to the current camera each frame. Entries
            // are written even without history and then carry a weight of 1.
            var previousCenterEgo = Double3Ex.Transform(_previousShadowCascadeCentersCcf[cascadeIndex] - cameraPositionCcf, ccf2Cce);
            var previousDepthRange = _previousShadowCascadeDepthRanges[cascadeIndex];
            trailData.ShadowCascadePreviousCenters[cascadeIndex] =
                new float4(float3.Pack(ref previousCenterEgo), _previousShadowCascadeHalfWidths[cascadeIndex]);
            trailData.ShadowCascadePreviousDepthRanges[cascadeIndex] =
                new float4(previousDepthRange.X, previousDepthRange.Y, blendWeight, 0f);
        }
    }

    /// <summary>
    /// Builds the five culling planes in absolute CCF. Each pair of side planes has opposite
    /// normals, bounding the right and up coordinates to center ± halfWidth, and the fifth plane
    /// lies along the light direction at farSideDepth from the center.
    /// </summary>
    private void SetShadowCascadePlanes(
        double3 centerCcf,
        double halfWidth,
        double farSideDepth,
        double3 lightRightCcf,
        double3 lightUpCcf,
        double3 lightDirectionCcf)
    {
        var centerRight = double3.Dot(lightRightCcf, centerCcf);
        var centerUp = double3.Dot(lightUpCcf, centerCcf);
        _shadowCascadePlanesCcf[0] = new doublePlane(-lightRightCcf, centerRight + halfWidth);
        _shadowCascadePlanesCcf[1] = new doublePlane(lightRightCcf, halfWidth - centerRight);
        _shadowCascadePlanesCcf[2] = new doublePlane(-lightUpCcf, centerUp + halfWidth);
        _shadowCascadePlanesCcf[3] = new doublePlane(lightUpCcf, halfWidth - centerUp);
        _shadowCascadePlanesCcf[4] = new doublePlane(
            lightDirectionCcf,
            -double3.Dot(lightDirectionCcf, centerCcf) - farSideDepth);
    }

    /// <summary>
    /// Reads one 4-bit slot of the packed list: 0x30 gives 0 for slot 0 and 3 for slot 1.
    /// </summary>
    private static int GetUpdatedShadowCascade(in VolumetricTrailData trailData, int updateSlot) =>
        (trailData.ShadowCascadeUpdateList >> (updateSlot * SHADOW_CASCADE_UPDATE_SLOT_BITS)) & 0xF;

    /// <summary>
    /// Records the cascade work for one viewport: an optional history copy and the density splat
    /// for refitted cascades, then a blend and a blur pass for each displayed cascade. It records
    /// nothing while any image or pass from CreateResources is missing.
    /// </summary>
    public void Render(
        CommandBuffer commandBuffer,
        int viewportIndex,
        VolumetricTrailPushConstants pushConstants,
        ByteSize paramsDynamicOffset)
    {
        if (_shadowCascadeMomentsA == null || _shadowCascadeMomentsB == null || _shadowCascadeBlurTargetA == null || _shadowCascadeBlurTargetB == null
            || _shadowCascadeLatestA == null || _shadowCascadeLatestB == null || _shadowCascadePreviousA == null || _shadowCascadePreviousB == null
            || _blendShadowCascadesPass == null || _blurShadowCascadesPass == null || _resolveAnalyticDensityCascadePass == null)
            return;

        // Brings every cascade image into compute storage access before any pass touches it; the
        // previous arrays are only read here.
        var barrierBatch = new BarrierBatch(stackalloc VkImageMemoryBarrier2[8]);
        barrierBatch.Add(_shadowCascadeMomentsA, ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.Add(_shadowCascadeMomentsB, ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.Add(_shadowCascadeBlurTargetA, ImageBarrierInfo.Presets.StorageReadWriteC);
        barrierBatch.Add(_shadowCascadeBlurTargetB, ImageBarrierInfo.Presets.StorageReadWriteC);
        barrierBatch.Add(_shadowCascadeLatestA, ImageBarrierInfo.Presets.StorageReadWriteC);
        barrierBatch.Add(_shadowCascadeLatestB, ImageBarrierInfo.Presets.StorageReadWriteC);
        barrierBatch.Add(_shadowCascadePreviousA, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(_shadowCascadePreviousB, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.SubmitAndFlush(commandBuffer);

        using (commandBuffer.TagRegion(Profiler.GpuTag.TrailShadowCascades))
        {
            // Density work is recorded only when Fit refitted at least one cascade and found
            // casters.
            if (_shadowCascadeUpdateCount > 0)
            {
                // Keep the turn cascade's last result as history before its latest layer is redrawn.
                if (_shadowCascadeCopiedLayer >= 0)
                    CopyLatestShadowCascadeToPrevious(commandBuffer, _shadowCascadeCopiedLayer);
                DrawAnalyticDensityCascades(commandBuffer, viewportIndex, pushConstants, paramsDynamicOffset);
            }

            // Dispatches cover the resolution along both axes with a group size of 8.
            int groupCount = DORDEREN.Rendering.Utils.GetComputeThreadGroups1D(ShadowCascadeResolution, 8);
            // Each cascade runs blend then blur through the same blur targets, so the barrier
            // before each blend also orders it after the previous cascade's blur.
            for (int cascadeIndex = 0; cascadeIndex < _shadowCascadeDisplayCount; cascadeIndex++)
            {
                // A per-cascade copy of the push constants selects the cascade layer for both
                // passes.
                var cascadePushConstants = pushConstants;
                cascadePushConstants.ShadowCascade = cascadeIndex;
                BarrierBetweenPasses(commandBuffer);
                _blendShadowCascadesPass.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], cascadePushConstants);
                VkDeviceExtensions.Dispatch(commandBuffer, groupCount, groupCount, 1);
                BarrierBetweenPasses(commandBuffer);
                _blurShadowCascadesPass.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], cascadePushConstants);
                VkDeviceExtensions.Dispatch(commandBuffer, groupCount, groupCount, 1);
            }
        }

        // The moment arrays are then left readable for the passes that consume them.
        barrierBatch.Add(_shadowCascadeMomentsA, ImageBarrierInfo.Presets.StorageReadFc);
        barrierBatch.Add(_shadowCascadeMomentsB, ImageBarrierInfo.Presets.StorageReadFc);
        barrierBatch.SubmitAndFlush(commandBuffer);
    }

    // Draws the segments of every updated cascade into its latest density layers, then resolves them in a compute pass.
    private unsafe void DrawAnalyticDensityCascades(
        CommandBuffer commandBuffer,
        int viewportIndex,
        VolumetricTrailPushConstants pushConstants,
        ByteSize paramsDynamicOffset)
    {
        // The resolution is read once so the viewport, scissor, render area and resolve dispatch
        // all agree.
        var latestASave = _shadowCascadeLatestA;
        var latestBSave = _shadowCascadeLatestB;
        int resolution = ShadowCascadeResolution;
        // The whole latest arrays go to color-attachment writes for the draws and back to storage
        // access for the resolve.
        var attachmentBarrier = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);
        attachmentBarrier.Add(latestASave, ImageBarrierInfo.Presets.ColorAttachmentWrite);
        attachmentBarrier.Add(latestBSave, ImageBarrierInfo.Presets.ColorAttachmentWrite);
        attachmentBarrier.SubmitAndFlush(commandBuffer);

        VkDeviceExtensions.SetViewport(commandBuffer, 0, [new VkViewport
        {
            X = 0f,
            Y = 0f,
            Width = resolution,
            Height = resolution,
            MinDepth = 0f,
            MaxDepth = 1f
        }]);
        VkDeviceExtensions.SetScissor(commandBuffer, 0, [new VkRect2D
        {
            Offset = new VkOffset2D(0, 0),
            Extent = new VkExtent2D(resolution, resolution)
        }]);

        // Each refitted layer is cleared to zero when its rendering begins, so additive blending
        // sums only this frame's segments; a cascade with no segments is still cleared.
        var clearValue = new VkClearValue { Color = new VkClearColorValue { Float32 = float4.Zero } };
        VkRenderingAttachmentInfo* colorAttachments = stackalloc VkRenderingAttachmentInfo[2];
        for (int updateIndex = 0; updateIndex < _shadowCascadeUpdateCount; updateIndex++)
        {
            // Both attachments target this cascade's layer through its single-layer views.
            int cascadeIndex = _updatedShadowCascades[updateIndex];
            colorAttachments[0] = GetAnalyticDensityCascadeAttachment(_analyticDensityCascadeViewsA[cascadeIndex], clearValue);
            colorAttachments[1] = GetAnalyticDensityCascadeAttachment(_analyticDensityCascadeViewsB[cascadeIndex], clearValue);
            var renderingInfo = new VkRenderingInfo
            {
                Flags = VkRenderingFlags.None,
                RenderArea = new VkRect2D(new VkExtent2D(resolution, resolution)),
                LayerCount = 1,
                ViewMask = 0,
                ColorAttachmentCount = 2,
                ColorAttachments = colorAttachments
            };

            VkDeviceExtensions.BeginRendering(commandBuffer, ref renderingInfo);
            int drawCount = _shadowCascadeSegmentCounts[cascadeIndex];
            if (drawCount > 0)
            {
                var descriptorSets = new InlineArray2<VkDescriptorSet>();
                descriptorSets[0] = GlobalShaderBindings.DescriptorSet;
                descriptorSets[1] = _analyticDensityCascadeSet;
                // Set 0 is the global set and set 1 this pass's set, so the dynamic offsets follow
                // that order: the viewport's global entry, then the frame's trail parameters.
                VkDeviceExtensions.BindDescriptorSets(commandBuffer, VkPipelineBindPoint.Graphics, _analyticDensityCascadePipelineLayout, 0, descriptorSets, [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewportIndex), (ByteSize32)paramsDynamicOffset]);
                VkDeviceExtensions.BindPipeline(commandBuffer, VkPipelineBindPoint.Graphics, _analyticDensityCascadePipeline);
                var resolvePushConstants = new AnalyticDensityCascadePushConstants
                {
                    ResourceFrameIndex = pushConstants.ResourceFrameIndex,
                    Cascade = cascadeIndex
                };
                // The push constants tell both shader stages which cascade is being drawn and
                // which resource frame to read.
                commandBuffer.PushConstants(_analyticDensityCascadePipelineLayout,
                    VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment, ByteSize.Zero,
                    resolvePushConstants);
                // Four vertices per instance with triangle-strip topology give one quad, drawn
                // once per segment of this cascade.
                VkDeviceExtensions.Draw(commandBuffer, 4, drawCount, 0, 0);
            }

            VkDeviceExtensions.EndRendering(commandBuffer);
        }

        // The resolve pass uses the latest arrays as storage images, so they leave attachment
        // state first.
        attachmentBarrier.Add(latestASave, ImageBarrierInfo.Presets.StorageReadWriteC);
        attachmentBarrier.Add(latestBSave, ImageBarrierInfo.Presets.StorageReadWriteC);
        attachmentBarrier.SubmitAndFlush(commandBuffer);

        _resolveAnalyticDensityCascadePass.BindPipeline(commandBuffer, viewportIndex, [], [(ByteSize32)paramsDynamicOffset], pushConstants);
        int resolveGroupCount = DORDEREN.Rendering.Utils.GetComputeThreadGroups1D(resolution, 8);
        // The Z dimension has one slice per refitted cascade.
        VkDeviceExtensions.Dispatch(commandBuffer, resolveGroupCount, resolveGroupCount, _shadowCascadeUpdateCount);
    }

    /// <summary>
    /// Clearing on load makes every refit start from zero, and storing keeps the sums for the
    /// resolve pass.
    /// </summary>
    private static VkRenderingAttachmentInfo GetAnalyticDensityCascadeAttachment(VkImageView view, VkClearValue clearValue)
    {
        return new RenderAttachment
        {
            ImageView = view,
            Layout = VkImageLayout.ColorAttachmentOptimal,
            LoadOp = VkAttachmentLoadOp.Clear,
            StoreOp = VkAttachmentStoreOp.Store,
            ClearValue = clearValue
        }.ToAttachmentInfo();
    }

    /// <summary>
    /// Saves one layer of each latest array into the same layer of the matching previous array.
    /// </summary>
    private void CopyLatestShadowCascadeToPrevious(CommandBuffer commandBuffer, int layer)
    {
        // Both latest maps must leave write state before either is read.
        var latestReadBarrier = new BarrierBatch(stackalloc VkImageMemoryBarrier2[4]);
        latestReadBarrier.Add(_shadowCascadeLatestA, ImageBarrierInfo.Presets.TransferSrc);
        latestReadBarrier.Add(_shadowCascadeLatestB, ImageBarrierInfo.Presets.TransferSrc);
        latestReadBarrier.Add(_shadowCascadePreviousA, ImageBarrierInfo.Presets.TransferDst);
        latestReadBarrier.Add(_shadowCascadePreviousB, ImageBarrierInfo.Presets.TransferDst);
        latestReadBarrier.SubmitAndFlush(commandBuffer);

        CopyShadowCascadeLayer(commandBuffer, _shadowCascadeLatestA, _shadowCascadePreviousA, layer);
        CopyShadowCascadeLayer(commandBuffer, _shadowCascadeLatestB, _shadowCascadePreviousB, layer);

        // The copies must land before the blend pass reads either history map as read-only storage.
        latestReadBarrier.Add(_shadowCascadeLatestA, ImageBarrierInfo.Presets.StorageReadWriteC);
        latestReadBarrier.Add(_shadowCascadeLatestB, ImageBarrierInfo.Presets.StorageReadWriteC);
        latestReadBarrier.Add(_shadowCascadePreviousA, ImageBarrierInfo.Presets.StorageReadC);
        latestReadBarrier.Add(_shadowCascadePreviousB, ImageBarrierInfo.Presets.StorageReadC);
        latestReadBarrier.SubmitAndFlush(commandBuffer);
    }

    private static void CopyShadowCascadeLayer(
        CommandBuffer commandBuffer,
        RenderImage source,
        RenderImage destination,
        int layer)
    {
        // Copies the full source extent of one array layer at zero offsets, so source and
        // destination must share extent and layer index.
        var copy = new VkImageCopy
        {
            Extent = source.Extent,
            SrcSubresource = new VkImageSubresourceLayers
            {
                AspectMask = source.SubresourceRange.AspectMask,
                BaseArrayLayer = layer,
                LayerCount = 1
            },
            DstSubresource = new VkImageSubresourceLayers
            {
                AspectMask = destination.SubresourceRange.AspectMask,
                BaseArrayLayer = layer,
                LayerCount = 1
            }
        };

        VkDeviceExtensions.CopyImage(
            commandBuffer,
            source.Image,
            VkImageLayout.TransferSrcOptimal,
            destination.Image,
            VkImageLayout.TransferDstOptimal,
            [copy]);
    }

    /// <summary>
    /// Compute-to-compute dependency built from the caller's global memory barriers.
    /// </summary>
    private void BarrierBetweenPasses(CommandBuffer commandBuffer)
    {
        VkDeviceExtensions.PipelineBarrier(
            commandBuffer,
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.ComputeShader,
            VkDependencyFlags.None,
            _computeMemoryBarriers);
    }

    /// <summary>
    /// Allocates the cascade images, the per-layer views, the three compute passes and the density
    /// graphics pipeline, then binds the final moment arrays in the texture system. The resolution
    /// is clamped first and used for every image, so all of them share one square extent.
    /// </summary>
    public void CreateResources(
        VkBuffer paramsBuffer,
        VkBuffer segmentBuffer,
        VkPushConstantRange pushConstantRange,
        VkSampler pointClampSampler,
        VkSampler linearClampSampler,
        RenderImage worleyNoise,
        RenderImage explosionNoise,
        VkSampler noiseSampler,
        bool useNoiseAntiTiling)
    {
        // This clamp of 8–2048 is the limit applied to the images; the UI slider itself spans
        // 32–1024.
        ShadowCascadeResolution = Math.Clamp(ShadowCascadeResolution, 8, 2048);
        var extent = new VkExtent2D(ShadowCascadeResolution, ShadowCascadeResolution);
        var shadowMomentsImage = RenderImage.CreateColorStorage(
            _renderer,
            "Trail Shadow Cascade Moments",
            extent,
            SHADOW_MOMENTS_FORMAT,
            1,
            MAX_SHADOW_CASCADES,
            RenderImageViewMode.FullArrayView);
        var shadowTransmittanceImage = RenderImage.CreateColorStorage(
            _renderer,
            "Trail Shadow Cascade Transmittance",
            extent,
            SHADOW_TRANSMITTANCE_FORMAT,
            1,
            MAX_SHADOW_CASCADES,
            RenderImageViewMode.FullArrayView);
        _shadowCascadeMomentsA = shadowMomentsImage;
        // MomentsB holds the single-channel transmittance format, not a second moments format.
        _shadowCascadeMomentsB = shadowTransmittanceImage;

        // The blur targets sit between the blend and blur passes and are shared by all cascades.
        var shadowBlurTargetA = RenderImage.CreateColorStorage(_renderer, "Trail Shadow Cascade Blur Moments", extent, SHADOW_MOMENTS_FORMAT);
        var shadowBlurTargetB = RenderImage.CreateColorStorage(_renderer, "Trail Shadow Cascade Blur Transmittance", extent, SHADOW_TRANSMITTANCE_FORMAT);
        _shadowCascadeBlurTargetA = shadowBlurTargetA;
        _shadowCascadeBlurTargetB = shadowBlurTargetB;

        // Latest maps are rendered through per-layer views in the density formats, so they allow other view formats.
        var latestA = RenderImage.CreateColorStorage(_renderer, "Trail Shadow Cascade Latest Moments", extent,
            SHADOW_MOMENTS_FORMAT, 1, MAX_SHADOW_CASCADES,
            RenderImageViewMode.FullArrayView,
            VkImageCreateFlags.MutableFormat);
        var latestB = RenderImage.CreateColorStorage(_renderer, "Trail Shadow Cascade Latest Transmittance", extent,
            SHADOW_TRANSMITTANCE_FORMAT, 1, MAX_SHADOW_CASCADES,
            RenderImageViewMode.FullArrayView,
            VkImageCreateFlags.MutableFormat);
        // The history arrays are only copied into and read, so they are created without the
        // mutable-format flag.
        var previousA = RenderImage.CreateColorStorage(_renderer, "Trail Shadow Cascade Previous Moments", extent,
            SHADOW_MOMENTS_FORMAT, 1, MAX_SHADOW_CASCADES,
            RenderImageViewMode.FullArrayView);
        var previousB = RenderImage.CreateColorStorage(_renderer, "Trail Shadow Cascade Previous Transmittance", extent,
            SHADOW_TRANSMITTANCE_FORMAT, 1, MAX_SHADOW_CASCADES,
            RenderImageViewMode.FullArrayView);
        _shadowCascadeLatestA = latestA;
        _shadowCascadeLatestB = latestB;
        _shadowCascadePreviousA = previousA;
        _shadowCascadePreviousB = previousB;
        // Views are made for all eight layers whatever ShadowCascadeCount is.
        for (int cascadeIndex = 0; cascadeIndex < MAX_SHADOW_CASCADES; cascadeIndex++)
        {
            _analyticDensityCascadeViewsA[cascadeIndex] = CreateAnalyticDensityCascadeView(
                latestA, ANALYTIC_DENSITY_CASCADE_SUMS_FORMAT, cascadeIndex);
            _analyticDensityCascadeViewsB[cascadeIndex] = CreateAnalyticDensityCascadeView(
                latestB, ANALYTIC_DENSITY_CASCADE_FOURTH_SUM_FORMAT, cascadeIndex);
        }

        // Blend pass: the latest arrays and blur targets sit in its first image list and the
        // previous arrays in the third. Like the other two passes, it reads the params buffer with
        // the trail data stride as its dynamic range.
        _blendShadowCascadesPass = new ComputePipelineWrapper(
            [latestA, latestB, shadowBlurTargetA, shadowBlurTargetB],
            [],
            [previousA, previousB],
            [],
            ModLibrary.Get<ShaderReference>("BlendTrailShadowCascadeMomentsCompute"),
            [],
            [pushConstantRange],
            _frameCount,
            _renderer,
            "VolumetricTrailShadowCascades.BlendShadowCascadeMoments",
            pointClampSampler,
            linearClampSampler,
            VkShaderStageFlags.Compute,
            [],
            [],
            null,
            [],
            [],
            [],
            [],
            default,
            [paramsBuffer],
            [VolumetricTrailRenderer.VolumetricTrailDataStride]);
        // Blur pass: binds the blur targets together with the final moment arrays.
        _blurShadowCascadesPass = new ComputePipelineWrapper(
            [shadowBlurTargetA, shadowBlurTargetB, shadowMomentsImage, shadowTransmittanceImage],
            [],
            [],
            [],
            ModLibrary.Get<ShaderReference>("BlurTrailShadowCascadeMomentsCompute"),
            [],
            [pushConstantRange],
            _frameCount,
            _renderer,
            "VolumetricTrailShadowCascades.BlurShadowCascadeMoments",
            pointClampSampler,
            linearClampSampler,
            VkShaderStageFlags.Compute,
            [],
            [],
            null,
            [],
            [],
            [],
            [],
            default,
            [paramsBuffer],
            [VolumetricTrailRenderer.VolumetricTrailDataStride]);
        // Resolve pass: binds only the latest arrays.
        _resolveAnalyticDensityCascadePass = new ComputePipelineWrapper(
            [latestA, latestB],
            [],
            [],
            [],
            ModLibrary.Get<ShaderReference>("ResolveAnalyticDensityCascadeCompute"),
            [],
            [pushConstantRange],
            _frameCount,
            _renderer,
            "VolumetricTrailShadowCascades.ResolveAnalyticDensityCascade",
            pointClampSampler,
            linearClampSampler,
            VkShaderStageFlags.Compute,
            [],
            [],
            null,
            [],
            [],
            [],
            [],
            default,
            [paramsBuffer],
            [VolumetricTrailRenderer.VolumetricTrailDataStride]);
        // The graphics pipeline needs the segment buffer and the noise images for its own
        // descriptor set.
        CreateAnalyticDensityCascadePipeline(paramsBuffer, segmentBuffer, worleyNoise, explosionNoise, noiseSampler, useNoiseAntiTiling);

        // Handles are bound in the General layout and released in DestroyResources.
        _shadowCascadeMomentsHandleA = Program.Instance.TextureSystem.BindTexture(shadowMomentsImage.Texture, VkImageLayout.General);
        _shadowCascadeMomentsHandleB = Program.Instance.TextureSystem.BindTexture(shadowTransmittanceImage.Texture, VkImageLayout.General);
    }

    /// <summary>
    /// Single-layer 2D view of layer cascadeIndex in the given format, which depends on the latest
    /// images being created with MutableFormat.
    /// </summary>
    private VkImageView CreateAnalyticDensityCascadeView(RenderImage latest, VkFormat format, int cascadeIndex)
    {
        var viewInfo = new VkImageViewCreateInfo
        {
            Image = latest.Image,
            ViewType = VkImageViewType.Image2D,
            Format = format,
            SubresourceRange = latest.GetSingleLayerRange(cascadeIndex)
        };
        return VkDeviceExtensions.CreateImageView(_renderer.Device, ref viewInfo);
    }

    // Graphics pipeline that additively splats the shadow segments into both density cascade targets.
    private unsafe void CreateAnalyticDensityCascadePipeline(
        VkBuffer paramsBuffer,
        VkBuffer segmentBuffer,
        RenderImage worleyNoise,
        RenderImage explosionNoise,
        VkSampler noiseSampler,
        bool useNoiseAntiTiling)
    {
        // Set layout for this pass: two sampled noise images, one dynamic uniform buffer for trail
        // parameters and one storage buffer for segments, visible to both shader stages.
        var bindingCounts = new DORDEREN.Rendering.Utils.BindingCounts
        {
            ImageSamplers = 2,
            UniformDynamicBuffers = 1,
            StorageBuffers = 1
        };
        const VkShaderStageFlags stageFlags = VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment;
        _analyticDensityCascadeSetLayout = DORDEREN.Rendering.Utils.BuildDescriptorSetLayout(
            _renderer,
            "VolumetricTrailShadowCascades.AnalyticDensityCascadeSetLayout",
            bindingCounts,
            stageFlags);
        _analyticDensityCascadePool = DORDEREN.Rendering.Utils.CreateDescriptorPool(_renderer, [bindingCounts]);
        _analyticDensityCascadeSet = _renderer.Device.AllocateDescriptorSet(_analyticDensityCascadePool, _analyticDensityCascadeSetLayout);
        // The range is one trail-data stride, so the dynamic offset given at bind time picks the
        // entry.
        var paramsBufferInfo = new VkDescriptorBufferInfo
        {
            Buffer = paramsBuffer,
            Offset = (ByteSize64)ByteSize.Zero,
            Range = (ByteSize64)VolumetricTrailRenderer.VolumetricTrailDataStride
        };
        var segmentsBufferInfo = new VkDescriptorBufferInfo
        {
            Buffer = segmentBuffer,
            Offset = (ByteSize64)ByteSize.Zero,
            Range = (ByteSize64)VK.WHOLE_SIZE
        };
        var worleyNoiseInfo = new VkDescriptorImageInfo
        {
            ImageView = worleyNoise.ImageView,
            ImageLayout = VkImageLayout.General,
            Sampler = noiseSampler
        };
        // Explosion noise reuses the worley descriptor with the same sampler and layout, and only
        // the view is swapped.
        var explosionNoiseInfo = worleyNoiseInfo;
        explosionNoiseInfo.ImageView = explosionNoise.ImageView;
        var imageInfos = new InlineArray2<VkDescriptorImageInfo>();
        imageInfos[0] = worleyNoiseInfo;
        imageInfos[1] = explosionNoiseInfo;
        Span<VkDescriptorImageInfo> noImages = stackalloc VkDescriptorImageInfo[0];
        Span<VkDescriptorBufferInfo> noTexelBuffers = stackalloc VkDescriptorBufferInfo[0];
        DORDEREN.Rendering.Utils.WriteDescriptorSets(
            _analyticDensityCascadeSet,
            noImages,
            imageInfos,
            noTexelBuffers,
            [paramsBufferInfo],
            [segmentsBufferInfo],
            _renderer);
        // Vertex and fragment stages share one push-constant block sized for
        // AnalyticDensityCascadePushConstants.
        var pushConstantRange = new VkPushConstantRange
        {
            StageFlags = stageFlags,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<AnalyticDensityCascadePushConstants>()
        };
        // The global set layout comes first, which is why its dynamic offset comes first in
        // BindDescriptorSets.
        _analyticDensityCascadePipelineLayout = _renderer.Device.CreatePipelineLayout(
        [
            (VkDescriptorSetLayout)GlobalShaderBindings.DescriptorSetLayout,
            (VkDescriptorSetLayout)_analyticDensityCascadeSetLayout
        ], [pushConstantRange]);

        // Specialization constant 0 carries the anti-tiling flag as an int, 1 or 0. Both stages
        // point at the same info, and the pointers target stack locals that stay alive until
        // CreateGraphicsPipeline returns.
        var noiseAntiTilingConstantValue = useNoiseAntiTiling ? 1 : 0;
        var specializationMapEntry = new VkSpecializationMapEntry
        {
            ConstantID = 0,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize64)ByteSize.Of<int>()
        };
        var specializationInfo = new VkSpecializationInfo
        {
            MapEntryCount = 1,
            MapEntries = &specializationMapEntry,
            DataSize = (ByteSize64)ByteSize.Of<int>(),
            Data = &noiseAntiTilingConstantValue
        };
        var vertexShader = ModLibrary.Get<ShaderReference>("AnalyticDensityCascadeVert");
        var fragmentShader = ModLibrary.Get<ShaderReference>("AnalyticDensityCascadeFrag");
        VkPipelineShaderStageCreateInfo* shaderStages = stackalloc VkPipelineShaderStageCreateInfo[2];
        shaderStages[0] = new VkPipelineShaderStageCreateInfo
        {
            Name = "main"u8.AsPointer(),
            Module = (VkShaderModule)vertexShader.Shader,
            Stage = vertexShader.Stage,
            SpecializationInfo = &specializationInfo
        };
        shaderStages[1] = new VkPipelineShaderStageCreateInfo
        {
            Name = "main"u8.AsPointer(),
            Module = (VkShaderModule)fragmentShader.Shader,
            Stage = fragmentShader.Stage,
            SpecializationInfo = &specializationInfo
        };

        // No vertex bindings or attributes, so the vertex shader receives no per-vertex input.
        var vertexInputState = new VkPipelineVertexInputStateCreateInfo
        {
            VertexAttributeDescriptionCount = 0,
            VertexBindingDescriptionCount = 0
        };
        // One-plus-one additive blending on every channel accumulates overlapping segments in both
        // attachments.
        var blendAttachment = new VkPipelineColorBlendAttachmentState
        {
            BlendEnable = (Bool32)true,
            SrcColorBlendFactor = VkBlendFactor.One,
            DstColorBlendFactor = VkBlendFactor.One,
            ColorBlendOp = VkBlendOp.Add,
            SrcAlphaBlendFactor = VkBlendFactor.One,
            DstAlphaBlendFactor = VkBlendFactor.One,
            AlphaBlendOp = VkBlendOp.Add,
            ColorWriteMask = VkColorComponentFlags.R | VkColorComponentFlags.G |
                             VkColorComponentFlags.B | VkColorComponentFlags.A
        };
        VkPipelineColorBlendAttachmentState* blendAttachments = stackalloc VkPipelineColorBlendAttachmentState[2];
        blendAttachments[0] = blendAttachment;
        blendAttachments[1] = blendAttachment;
        var colorBlendState = new VkPipelineColorBlendStateCreateInfo
        {
            AttachmentCount = 2,
            Attachments = blendAttachments
        };
        // The attachment formats are the float view formats, matching the per-layer views bound in
        // DrawAnalyticDensityCascades rather than the images' unorm formats.
        VkFormat* colorFormats = stackalloc VkFormat[2];
        colorFormats[0] = ANALYTIC_DENSITY_CASCADE_SUMS_FORMAT;
        colorFormats[1] = ANALYTIC_DENSITY_CASCADE_FOURTH_SUM_FORMAT;
        var renderingInfo = new VkPipelineRenderingCreateInfo
        {
            ColorAttachmentCount = 2,
            ColorAttachmentFormats = colorFormats,
            DepthAttachmentFormat = VkFormat.Undefined,
            StencilAttachmentFormat = VkFormat.Undefined,
            ViewMask = 0
        };
        var multisampleState = new VkPipelineMultisampleStateCreateInfo
        {
            RasterizationSamples = VkSampleCountFlags.Count1
        };
        // There is no depth attachment and no depth test; viewport and scissor are set in
        // DrawAnalyticDensityCascades before the draws.
        var createInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = _analyticDensityCascadePipelineLayout,
            Next = &renderingInfo,
            StageCount = 2,
            Stages = shaderStages,
            VertexInputState = &vertexInputState,
            InputAssemblyState = Presets.InputAssembly.TriangleStrip,
            RasterizationState = Presets.Rasterization.Fill.CullNone,
            ColorBlendState = &colorBlendState,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.NoDepthTest,
            MultisampleState = &multisampleState,
            DynamicState = _renderer.DynamicStateInfo,
            ViewportState = _renderer.ViewportState
        };
        _analyticDensityCascadePipeline = _renderer.Device.CreateGraphicsPipeline(Core.PipelineCaches.Shared, createInfo);
    }

    /// <summary>
    /// Releases everything CreateResources made. Each step checks or nulls its field, so calling it
    /// twice, or before CreateResources, releases nothing further.
    /// </summary>
    public void DestroyResources()
    {
        // Clearing the cached data makes the next Fit refit every cascade, since its cached
        // cascade count of 0 no longer matches.
        _publishedShadowCascades = default;
        // The texture handles are freed before the images they refer to are disposed.
        if (_shadowCascadeMomentsHandleA >= 0)
            Program.Instance.TextureSystem.Free(_shadowCascadeMomentsHandleA);
        if (_shadowCascadeMomentsHandleB >= 0)
            Program.Instance.TextureSystem.Free(_shadowCascadeMomentsHandleB);
        _shadowCascadeMomentsHandleA = -1;
        _shadowCascadeMomentsHandleB = -1;

        _shadowCascadeMomentsA?.Dispose();
        _shadowCascadeMomentsA = null;
        _shadowCascadeMomentsB?.Dispose();
        _shadowCascadeMomentsB = null;
        _blurShadowCascadesPass?.Destroy(_renderer.Device);
        _blurShadowCascadesPass = null;
        _shadowCascadeBlurTargetA?.Dispose();
        _shadowCascadeBlurTargetA = null;
        _shadowCascadeBlurTargetB?.Dispose();
        _shadowCascadeBlurTargetB = null;
        _blendShadowCascadesPass?.Destroy(_renderer.Device);
        _blendShadowCascadesPass = null;
        // Per-layer views are destroyed before the images they view.
        if (_shadowCascadeLatestA != null && _shadowCascadeLatestB != null)
        {
            for (int cascadeIndex = 0; cascadeIndex < MAX_SHADOW_CASCADES; cascadeIndex++)
            {
                VkDeviceExtensions.DestroyImageView(_renderer.Device, _analyticDensityCascadeViewsA[cascadeIndex]);
                VkDeviceExtensions.DestroyImageView(_renderer.Device, _analyticDensityCascadeViewsB[cascadeIndex]);
            }
        }
        _shadowCascadeLatestA?.Dispose();
        _shadowCascadeLatestA = null;
        _shadowCascadeLatestB?.Dispose();
        _shadowCascadeLatestB = null;
        _shadowCascadePreviousA?.Dispose();
        _shadowCascadePreviousA = null;
        _shadowCascadePreviousB?.Dispose();
        _shadowCascadePreviousB = null;
        _resolveAnalyticDensityCascadePass?.Destroy(_renderer.Device);
        _resolveAnalyticDensityCascadePass = null;
        // The pipeline and its layout are destroyed under the same guard as the pool and set
        // layout, since CreateAnalyticDensityCascadePipeline makes all four together.
        if (_analyticDensityCascadeSetLayout != null && _analyticDensityCascadePool != null)
        {
            VkDeviceExtensions.DestroyPipeline(_renderer.Device, _analyticDensityCascadePipeline);
            VkDeviceExtensions.DestroyPipelineLayout(_renderer.Device, _analyticDensityCascadePipelineLayout);
            VkDeviceExtensions.DestroyDescriptorPool(_renderer.Device, (VkDescriptorPool)_analyticDensityCascadePool);
            VkDeviceExtensions.DestroyDescriptorSetLayout(_renderer.Device, (VkDescriptorSetLayout)_analyticDensityCascadeSetLayout);
            _analyticDensityCascadePool = null;
            _analyticDensityCascadeSetLayout = null;
        }
    }

    /// <summary>
    /// Draws the tuning controls. It returns true only when the resolution slider changed, since
    /// resolution is the one setting that sets image sizes, and it returns false while the section
    /// is collapsed.
    /// </summary>
    public bool DrawUi(ImGuiTreeNodeFlags sectionFlags)
    {
        if (!ImGui.CollapsingHeader("Shadow Cascades"u8, sectionFlags))
            return false;
        ImGuiHelper.BeginColumns(2, false);
        ImGuiHelper.DrawSliderInt("cascadeCount"u8, ref ShadowCascadeCount, false, 0, MAX_SHADOW_CASCADES);
        bool changed = ImGuiHelper.DrawSliderInt("resolution"u8, ref ShadowCascadeResolution, false, 32, 1024);
        ImGuiHelper.DrawFloat("erosionNoiseBlur"u8, ref ShadowErosionNoiseBlur, false, 0.01f, 10f);
        ImGuiHelper.DrawFloat("maxDistance"u8, ref ShadowCascadeMaxDistance, false, 1f, 1e7f);
        ImGuiHelper.DrawFloat("splitLambda"u8, ref ShadowCascadeSplitLambda, false, 0f, 1f);
        ImGuiHelper.DrawFloat("momentBias"u8, ref ShadowMomentBias, false, 0f, 1f);
        ImGuiHelper.DrawFloat("lodTexelFraction"u8, ref ShadowCascadeLodTexelFraction, false, 0.01f, 4f);
        ImGuiHelper.DrawFloat("blurStrength"u8, ref ShadowCascadeBlurStrength, false, 0.01f, 10f);
        ImGuiHelper.EndColumns();
        return changed;
    }
}
