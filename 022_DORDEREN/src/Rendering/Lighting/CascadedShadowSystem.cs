using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Localization;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using DORDEREN;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;
using RenderCore;

/// <summary>
/// Core CSM implementation with customizable visualizer.
/// </summary>
namespace DORDEREN.Rendering.Lighting
{
    public partial class CascadedShadowSystem : IRenderPassInfo, IDescriptorSetWrapper, IDescriptorSetLayoutWrapper, IDisposable
    {
        private readonly List<int> _cascadesToRender = new(6);

        private CascadedShadowMap _cascadedShadowMap;
        private Settings _settings;
        public CascadedShadowMap.CascadeData[] CascadeData;
        public float[] DepthSlices;
        public float3[] CascadeSizeWs;
        private float3 _debugSunDirection;

        private bool _visLogScale = true;
        public bool DebugWindowEnabled = false;
        private float _debugInfoSplitRatio = 2f / 3f;

        protected ImTextureRef ImGuiTexRef;

        public static bool NeedsGameSettingsUpdate { get; set; } = false;

        /// <summary>
        /// This is a live view of the list. It is rebuilt as 0..CascadeCount-1 on each successful
        /// UpdateUniforms, and it is empty until the first one.
        /// </summary>
        public IReadOnlyList<int> CascadesToRenderThisFrame => _cascadesToRender;

        public VkDescriptorSetLayout DescriptorSetLayout => (VkDescriptorSetLayout)_cascadedShadowMap.DescriptorSetLayout;
        public VkDescriptorSet DescriptorSet => _cascadedShadowMap.DescriptorSet;
        public ByteSize? DescriptorDynamicOffset => _cascadedShadowMap.DynamicOffset;

        /// <summary>
        /// This returns a copy of the struct. Assigning its fields does not affect this system, but
        /// the PreGeneratedDepthSlices array is the same object.
        /// </summary>
        public Settings CurrentSettings => _settings;

        public int CascadeCount => _cascadedShadowMap.CascadeCount;

        public IShadowTechniqueConfig TechniqueConfig => _cascadedShadowMap.TechniqueConfig;

        public VkDescriptorSet UnShadowedDescriptorSet => _cascadedShadowMap.UnshadowedDescriptorSet;
        public ByteSize? UnShadowedDescriptorDynamicOffset => _cascadedShadowMap.UnshadowedDynamicOffset;

        public CascadedShadowSystem(IGlobalRenderSystem inRenderSystem, GpuTextureSystem inTextureSystem, int inPointSamplerHandle, int inLinearSamplerHandle, Settings? inConfig = null)
        {
            // The count is clamped to 1..6 because the debug colour and label tables have six
            // entries and the cascade arrays are sized from it here. The settings panel only grows
            // them, so a new count still needs a new instance.
            _settings = inConfig ?? new Settings();

            _settings.CascadeCount = Math.Clamp(_settings.CascadeCount, 1, 6);

            CascadeData = new CascadedShadowMap.CascadeData[_settings.CascadeCount];
            // The slice boundaries are shared between neighbours, so there is one more boundary
            // than there are cascades.
            DepthSlices = new float[_settings.CascadeCount + 1];
            CascadeSizeWs = new float3[_settings.CascadeCount];

            _cascadedShadowMap = new CascadedShadowMap(
                "CascadedShadowMap",
                GameSettings.GetCascadedShadowMapSize(),
                _settings.CascadeCount,
                inRenderSystem,
                inTextureSystem,
                inPointSamplerHandle,
                inLinearSamplerHandle
            );
        }

        public void Dispose()
        {
            _cascadedShadowMap.Dispose();
        }

        public static bool ScheduleSettingsUpdate()
        {
            // The value of the assignment is returned, so this always returns true.
            return NeedsGameSettingsUpdate = true;
        }

        // Pre-generated depth slices are only trusted when they satisfy the current cascade layout.
        // Count mismatches or invalid ordering fall back to analytic slice generation.
        private bool TryUsePreGeneratedDepthSlices()
        {
            // A valid table has CascadeCount + 1 finite values, each strictly greater than the one
            // before. A longer array is accepted, and only its first entries are used. The first
            // value may be zero or negative.
            int expectedCount = _settings.CascadeCount + 1;
            float[]? preGeneratedDepthSlices = _settings.PreGeneratedDepthSlices;

            if (preGeneratedDepthSlices == null || preGeneratedDepthSlices.Length < expectedCount)
            {
                return false;
            }

            for (int i = 0; i < expectedCount; i++)
            {
                if (!float.IsFinite(preGeneratedDepthSlices[i]))
                {
                    return false;
                }
            }

            for (int i = 1; i < expectedCount; i++)
            {
                if (preGeneratedDepthSlices[i] <= preGeneratedDepthSlices[i - 1])
                {
                    return false;
                }
            }

            // Replacing the array here changes only DepthSlices. CascadeData and CascadeSizeWs
            // keep their current length.
            if (DepthSlices.Length != expectedCount)
            {
                DepthSlices = new float[expectedCount];
            }

            Array.Copy(preGeneratedDepthSlices, DepthSlices, expectedCount);

            return true;
        }

        public void UpdateSplits(float inNearPlane, float inFarPlane)
        {
            int cascadeCount = _settings.CascadeCount;
            float lambda = _settings.SplitLambda;

            float invNumCascadesF = 1.0f / (float)cascadeCount;
            // The exponential series multiplies by the same ratio each step, and the linear series
            // adds the same increment. Lambda blends them, from 0 (linear) to 1 (exponential).
            // Example: near 1, far 16, two cascades, lambda 0.5: linear 8.5, exponential 4, giving
            // slices [1, 6.25, 16].
            float cascadeSplitRatio = MathF.Pow(inFarPlane / inNearPlane, invNumCascadesF);
            float cascadeAdditiveIncrement = (inFarPlane - inNearPlane) * invNumCascadesF;

            float currentCascadeExp = inNearPlane;
            float currentCascadeLinear = inNearPlane;

            DepthSlices[0] = inNearPlane;

            for (int i = 1; i < cascadeCount; i++)
            {
                currentCascadeLinear += cascadeAdditiveIncrement;
                currentCascadeExp *= cascadeSplitRatio;
                DepthSlices[i] = float.Lerp(currentCascadeLinear, currentCascadeExp, lambda);
            }

            // The last slice is pinned to the far plane exactly, so float drift in the loop never
            // leaves a gap past the last cascade.
            DepthSlices[cascadeCount] = inFarPlane;
        }

        public static void ComputeCascadeViewProj(
            ref CascadedShadowMap.CascadeData refCascadeData,
            out float3 outCascadeSizeWs,
            Camera inCamera,
            float3 inLightDir,
            double3 inSunPosEgo,
            int inTextureSize,
            bool inStabilize,
            float inDepthPad,
            float inOverlapTexels = 2f)
        {
            if (inTextureSize <= 0)
                // Clamp instead of flooring for safety.
                inTextureSize = Math.Max(inTextureSize, 1);

            // Make sure that we aren't splitting against the same spot twice.
            // If this happens then everything breaks.
            if (refCascadeData.SplitFar <= refCascadeData.SplitNear)
                refCascadeData.SplitFar = refCascadeData.SplitNear + 1e-4f;

            // Just incase some nutjob decides to make a negative number
            // Once again, without this everything breaks
            inDepthPad = MathF.Max(inDepthPad, 0.0f);
            inOverlapTexels = MathF.Max(inOverlapTexels, 0.0f);

            // Guarantee that we are actually normalized at this point.
            float3 lightDir = inLightDir.NormalizeOrZero();

            // Utter safeguard for NaN
            // That would cause everything to break.
            if (lightDir.IsNearlyZero())
            {
                // Set everything to a nice sane default value
                outCascadeSizeWs = float3.Zero;
                // Identity matrices and unit sizes are stored so the uploaded data and the debug
                // tables never hold NaN.
                refCascadeData.ViewProj = float4x4.Identity;
                refCascadeData.InvDepthRange = 1.0f;
                refCascadeData.TexelWorldSize = 1.0f;
            }
            else
            {
                // ---------------------------------------------------------------------
                // 1) Per-Cascade Frustum Slice Corners (WORLD SPACE, camera relative)
                //    Compute only [Near..Far] corners for this cascade.
                // ---------------------------------------------------------------------
                Span<float3> cornersWs = stackalloc float3[8];
                ShadowUtils.ComputeFrustumSliceCornersWs(inCamera, refCascadeData.SplitNear, refCascadeData.SplitFar, cornersWs);
                float3 frustumCenter = ShadowUtils.ComputeFrustumCenter(cornersWs);
                float frustumRadius = ShadowUtils.ComputeFrustumRadius(cornersWs, frustumCenter);

                // ---------------------------------------------------------------------
                // 2) Build temporary light view matrix
                //    Used to compute independent bounds for each cascade.
                // ---------------------------------------------------------------------

                // Get basis vectors of the camera in WS for building the view.
                float3 up = inCamera.GetUpEcl().Pack();
                float3 right = inCamera.GetRightEcl().Pack();

                ShadowUtils.ComputeSafeOrthonormals(lightDir, up, right, out float3 normalizedUp, out float3 normalizedRight);

                // Distance to targeted cascade when making the orthographic projection from the sun's pov
                float distFromCascadeSlice = MathF.Max(frustumRadius + inDepthPad + 0.01f, 0.01f);
                // Final Size of the rendered output (X & Y)
                float farPlaneWidth;

                // The light direction points away from the sun, so subtracting it puts the eye on
                // the sun side. The distance puts the eye outside the slice's bounding sphere.
                float4x4 cascadeCenterView = float4x4.CreateLookAt(frustumCenter - (lightDir * distFromCascadeSlice), frustumCenter, normalizedUp);

                // ---------------------------------------------------------------------
                // 3) Compute independent cascade center
                //    Each cascade gets its own center, which prevents overlap/dragging.
                //    BUT we need to then determine a proper overlap to make sure that the edges of each cascade flow seamlessly into each other.
                // ---------------------------------------------------------------------
                ShadowUtils.ComputeFrustumBoundsVs(cornersWs, cascadeCenterView, out float3 boundsLowVs, out float3 boundsHighVs);

                float cascadeWidth = boundsHighVs.X - boundsLowVs.X;
                float cascadeHeight = boundsHighVs.Y - boundsLowVs.Y;
                // The larger of width and height is used so the projection is square. The 1e-4
                // floor keeps texel sizes and their inverses finite when a slice collapses to a
                // point.
                float P = MathF.Max(cascadeWidth, cascadeHeight);
                P = MathF.Max(P, 1e-4f);

                // Original texel size (before padding).
                float texelWorldSizeAtCascade = P / (float)inTextureSize;

                // Pad both edges by `overlapTexels` so adjacent cascades share
                // a strip of texels — kills the visible seam. Costs a tiny bit of
                // effective resolution; for big overlap values it can blur transitions.
                P += texelWorldSizeAtCascade * inOverlapTexels * 2.0f;

                // Project the WS center into cascade ortho space (recentre on XY, preserve Z)
                float3 cascadeCenterVs = float3.Transform(frustumCenter, cascadeCenterView);
                // XY comes from the midpoint of the light-space bounds, not from the projected
                // centroid, so the square box is centered on the slice's actual footprint. Z keeps
                // the centroid's depth.
                float3 cascadeCenter = new float3(
                    (boundsLowVs.X + boundsHighVs.X) * 0.5f,
                    (boundsLowVs.Y + boundsHighVs.Y) * 0.5f,
                    cascadeCenterVs.Z);

                // Convert back to WS
                // This is important so that the transforms work adequately.
                if (!float4x4.Invert(cascadeCenterView, out var viewInv))
                {
                    outCascadeSizeWs = float3.Zero;
                    refCascadeData.ViewProj = float4x4.Identity;
                    refCascadeData.InvDepthRange = 1.0f;
                    refCascadeData.TexelWorldSize = 1.0f;
                }
                else
                {
                    float3 cascadeCenterWs = float3.Transform(cascadeCenter, viewInv);

                    // ---------------------------------------------------------------------
                    // 4) Optional texel snap:
                    //    Stabilizes cascade in light space so it doesn't shimmer.
                    //    We snap to a coarser per-cascade texel size so the shadow map
                    //    doesn't crawl across the ground as the camera moves.
                    // ---------------------------------------------------------------------
                    if (inStabilize)
                    {
                        // Quantizing always rounds the texel size up, so P only grows here and the
                        // padded cascade still covers the slice. For example, P = 614.4 on a 2048
                        // map gives 0.3 per texel, quantized to 0.3125, so P becomes 640.
                        float texelWorldSize = QuantizeCascadeTexelWorldSize(P / inTextureSize);
                        P = texelWorldSize * inTextureSize;
                        cascadeCenterWs = StabilizeCascadeCenter(inCamera, cascadeCenterWs, inSunPosEgo, texelWorldSize);
                    }
                    

                    // ---------------------------------------------------------------------
                    // 5) Build final light view matrix (with correct min Z)
                    // ---------------------------------------------------------------------
                    TightenDepthRange(cornersWs, cascadeCenterWs, lightDir, normalizedUp, inDepthPad, out float4x4 tightenDepthRange, out float tightenDepthNearDist, out float tightenDepthFarDist, out float tightenDepthDepthRange);

                    // ---------------------------------------------------------------------
                    // 6) Orthographic projection using light space size
                    // ---------------------------------------------------------------------
                    farPlaneWidth = P * 0.5f;
                    // The box is symmetric around the snapped center and P wide in both X and Y,
                    // so one texel covers P / inTextureSize world units on both axes.
                    float4x4 cascadeProj = float4x4.CreateOrthographicOffCenter(-farPlaneWidth, farPlaneWidth, -farPlaneWidth, farPlaneWidth, tightenDepthNearDist, tightenDepthFarDist);
                    // Negating M22 flips clip-space Y to match Vulkan, whose Y axis points down.
                    cascadeProj.M22 *= -1.0f;

                    // ---------------------------------------------------------------------
                    // 7) Final shadow-matrix texel snap (THIS is what kills ground crawl)
                    // ---------------------------------------------------------------------
                    // Snapping the *center* in light space was not enough:
                    // the projected centroid of the 8 light-space frustum corners is not
                    // the same as the projection origin, and it also moves as zoom changes.
                    //
                    // To actually stabilize the cascade on-screen, we snap the final
                    // world-to-clip projection by a tiny XY clip-space translation so the
                    // cascade origin lands exactly on shadow-map texel boundaries.
                    if (inStabilize)
                    {
                        ApplyFinalShadowMatrixSnap(ref tightenDepthRange, ref cascadeProj, inTextureSize);
                    }

                    refCascadeData.ViewProj = tightenDepthRange * cascadeProj;
                    refCascadeData.InvDepthRange = 1f / tightenDepthDepthRange;
                    // This is measured after padding and quantization, so it matches the texel
                    // grid of the final projection rather than the unpadded fit.
                    refCascadeData.TexelWorldSize = P / (float)inTextureSize;

                    // For PCSS penumbra (and texel-based filter-scaling) we need WORLD
                    // units, not NDC. The orthographic projection maps [-P/2, +P/2] →
                    // NDC [-1, +1] over the texture, so 1 NDC = P/2 world units.
                    //
                    // Per-cascade scale lets the shader do:
                    //     penumbraNdc = penumbraWorld * 2 / P[cascadeIndex]
                    outCascadeSizeWs = new float3(P, P, tightenDepthDepthRange);
                }
            }
        }


        /// <summary>
        /// Snaps the texel world size to a geometric per-octave grid, preventing
        /// the cascade from flip-flopping by 2x as the camera moves continuously
        /// (which was the source of the shadow distortion).
        /// </summary>
        public static float QuantizeCascadeTexelWorldSize(
            float inTexelWorldSize,
            float inStepsPerPowerOfTwo = 16f,
            float inMin = 1.192092896e-07f)
        {
            inStepsPerPowerOfTwo = MathF.Max(inStepsPerPowerOfTwo, 1f);
            inMin = MathF.Max(inMin, 1.192092896e-7f);
            float texelWorldSize = MathF.Max(inTexelWorldSize, inMin);
            // The octave is the largest power of two not above the input, and each octave is split
            // into inStepsPerPowerOfTwo equal steps. For example, with 0.3 and 16 steps the octave
            // is 0.25, the spacing is 0.015625, and 0.3 / 0.015625 = 19.2 is ceiled to 20, giving
            // 0.3125. The result is never smaller than the input, and small camera moves inside
            // one step give the same size.
            float octave = MathF.Pow(2f, MathF.Floor(MathF.Log2(texelWorldSize)));
            float spacing = octave / inStepsPerPowerOfTwo;
            return MathF.Ceiling(texelWorldSize / spacing) * spacing;
        }

        public static float3 StabilizeCascadeCenter(
            Camera inCamera,
            float3 inCenter,
            double3 inSunPosEgo,
            float inTexelWorldSize)
        {
            // ---------------------------------------------------------------------
            //  3) World Space → Camera-Relative Space
            // ---------------------------------------------------------------------
            double3 eyeWs = inCamera.PositionEcl;
            // The snap runs on the absolute position in doubles, so the grid is fixed in world
            // space instead of moving with the eye. The camera-relative float position would shift
            // the grid every time the camera moves.
            double3 centerWs = inCenter.Unpack() + eyeWs;

            // ---------------------------------------------------------------------
            //  4) Compute Safe Light-Space Basis (WORLD SPACE)
            // ---------------------------------------------------------------------
            // Use the reversed sun (opposite of light direction)
            ShadowUtils.ComputeSafeOrthonormals(-Double3Ex.NormalizeOrZero(inSunPosEgo), inCamera.GetUpEcl(), inCamera.GetRightEcl(), out double3 normalizedUp, out double3 normalizedRight);

            // ---------------------------------------------------------------------
            //  5) Build Temporary Light View Matrix
            // ---------------------------------------------------------------------
            double centerWsProjected = double3.Dot(centerWs, normalizedRight);
            double centerWsY = double3.Dot(centerWs, normalizedUp);

            // ---------------------------------------------------------------------
            //  6) Transform Camera into Light Space to compute first bounds pass
            // ---------------------------------------------------------------------
            double texelWorldSize = inTexelWorldSize;

            // Snap in light-space XY
            // Using floats causes losses in precision due to the large playing field.
            double snappedCenterWsProjected = Math.Round(centerWsProjected / texelWorldSize) * texelWorldSize;
            double snappedCenterWsY = Math.Round(centerWsY / texelWorldSize) * texelWorldSize;

            // Only the two light-plane axes are moved. Depth along the light is left as it was, so
            // TightenDepthRange still sees the same depth.
            centerWs += (snappedCenterWsProjected - centerWsProjected) * normalizedRight + (snappedCenterWsY - centerWsY) * normalizedUp;

            // Convert back to camera relative coordinates (float)
            var relative = centerWs - eyeWs;
            return relative.Pack();
        }

        /// <summary>
        /// Tightens up the depth near + far range to adapt nicely to the view.
        /// Quick note - MathF.Max is needed on each min/max or this just doesn't work.
        /// </summary>
        /// <remarks>
        /// MathF.Max is needed on each min/max or this just doesn't work
        /// </remarks>
        public static void TightenDepthRange(
            ReadOnlySpan<float3> inFrustumCorners,
            float3 inCenter,
            float3 inLightDir,
            float3 inUp,
            float inDepthPadding,
            out float4x4 outView,
            out float outNearDist,
            out float outFarDist,
            out float outDepthRange,
            float inSafetyMargin = 0.01f)
        {
            // Every min and max below is floored at this margin, so a degenerate slice still gives
            // a positive near plane and a nonzero depth range.
            float extendPlane = MathF.Max(inSafetyMargin, 1.192092896e-7f);

            float minProj = float.PositiveInfinity;
            float maxProj = float.NegativeInfinity;

            // Project corners onto light direction (distance along sun ray from center)
            for (int i = 0; i < 8; i++)
            {
                // Get the distance along the sun ray (dot product of vector from center to corner, with light dir).
                float dist = (float3.Dot(inFrustumCorners[i] - inCenter, inLightDir));
                minProj = MathF.Min(minProj, dist);
                maxProj = MathF.Max(maxProj, dist);
            }

            // Extend the depth range by the pad so casters behind the near plane
            // can still land in the cascade frustum.
            float depthPad = MathF.Max(inDepthPadding, extendPlane);
            float projectionSpan = MathF.Max(maxProj - minProj, extendPlane);

            // Pull the eye back far enough that all cast behind it (plus pad), without 
            // eating into the usable depth range when casters are already inside the camera frustum.
            float castAdjust = extendPlane - minProj + depthPad;
            castAdjust = MathF.Max(castAdjust, extendPlane);

            outView = float4x4.CreateLookAt(inCenter - inLightDir * castAdjust, inCenter, inUp);

            outNearDist = extendPlane;
            // Far adds the pad on both sides: once for the pull-back and once past the farthest
            // corner. The caller stores 1 / (far - near) as InvDepthRange, which is never infinite
            // because the range is at least extendPlane.
            outFarDist = extendPlane + projectionSpan + depthPad * 2.0f;
            outFarDist = MathF.Max(outFarDist, outNearDist + extendPlane);

            outDepthRange = outFarDist - outNearDist;
        }

        /// <summary>
        /// Final-stage shadow map texel snap applied AFTER the light-space cascade
        /// view/projection has been built.
        ///
        /// Why this exists:
        /// Fit-to-camera cascades do not truly anchor to world space. They are built
        /// from moving / rotating camera (eye) frustum corners around the camera.
        /// Snapping the cascade center in light space helps, but the center of a
        /// frustum of *view directions* does not line up cleanly with the projection
        /// origin of the orthographic shadow matrix.
        ///
        /// The result looked like:
        /// - tiny mouse movements slightly yawing the camera, and
        /// - all shadows appearing to drag across the visible ground,
        /// even when the sun and the sun-to-origin direction were fixed.
        ///
        /// This function fixes that by:
        /// 1. computing where the cascade origin lands in clip space,
        /// 2. converting that position into texel coordinates,
        /// 3. snapping it to the nearest texel,
        /// 4. converting the snap back into clip space,
        /// 5. applying a tiny XY translation to the orthographic projection matrix.
        ///
        /// That makes the cascade origin sit exactly on shadow map texels regardless
        /// of camera rotation or zoom, while preserving depth so PCSS / penumbra
        /// still scale with distance from the caster as expected.
        /// </summary>
        /// <remarks>
        /// Modifies inProj with the texel snap
        /// </remarks>
        public static void ApplyFinalShadowMatrixSnap(ref float4x4 inView, ref float4x4 inProj, int inTextureSize)
        {
            // The world origin here is the camera position, because the corners and the center are
            // camera-relative. That origin is the point that gets pinned to the texel grid.
            float4x4 lightSpaceMatrix = inView * inProj;

            // Project the cascade camera/world origin into clip space.
            float4 originClip = float4.Transform(new float4(0.0f, 0.0f, 0.0f, 1.0f), lightSpaceMatrix );

            // Sanity check - just incase.
            if (originClip.W.IsNearlyZero()) return;


            // Perspective divide -> normalized device coordinates (XY in [-1, +1]).
            originClip.X /= originClip.W;
            originClip.Y /= originClip.W;

            // Convert NDC -> shadow-map texel coordinates.
            // (NDC [-1,1] -> texel [0, texSize])
            float originTexelX = (originClip.X * 0.5f + 0.5f) * inTextureSize;
            float originTexelY = (originClip.Y * 0.5f + 0.5f) * inTextureSize;

            // Round to nearest texel center.
            float snapOriginTexelX = MathF.Round(originTexelX);
            float snapOriginTexelY = MathF.Round(originTexelY);

            // Convert the texel delta back into clip-space translation.
            // (texel delta -> NDC delta [-1,1])
            float deltaClipX = ((snapOriginTexelX - originTexelX) * 2.0f) / inTextureSize;
            float deltaClipY = ((snapOriginTexelY - originTexelY) * 2.0f) / inTextureSize;

            // Apply a tiny XY translation to the orthographic projection.
            // Post projection translation
            var postT = float4x4.CreateTranslation(deltaClipX, deltaClipY, 0f);

            // We intentionally translate only along X and Y:
            // X/Y snapping removes lateral crawl.
            // Z is left alone so PCSS / penumbra still grows correctly with caster distance.
            inProj = inProj * postT;
            return;
        }

        public void SetupGraphicsPipeline(ref VkGraphicsPipelineCreateInfo info)
        {
            _cascadedShadowMap.ShadowTarget.SetupGraphicsPipeline(ref info);
        }

        public void UpdateUniforms(in Camera inCamera, double3 inSunPosEgo, int inFrameIndex)
        {
            float3 lightPos = inSunPosEgo.Pack();

            // Uniform is not yet computed when entering fan flythrough mode, if u appear to get crashes on first person.
            if (Float3Ex.IsNaN(lightPos) || Float3Ex.IsExactlyZero(lightPos)) return;

            float3 lightDir = -float3.Normalize(lightPos);
            _debugSunDirection = lightDir;

            // Either procedure with the analytic algorithm
            if (_settings.AutoGenerateSlices || !TryUsePreGeneratedDepthSlices())
            {
                // The shadowed range ends at the camera far plane or MaxShadowDistance, whichever
                // is closer.
                UpdateSplits(inCamera.NearPlane, MathF.Min(inCamera.FarPlane, _settings.MaxShadowDistance));

                // Mirror the analytic splits back into the persisted settings for serialization + debugging.
                if (_settings.PreGeneratedDepthSlices == null || _settings.PreGeneratedDepthSlices.Length < _settings.CascadeCount + 1)
                {
                    _settings.PreGeneratedDepthSlices = new float[_settings.CascadeCount + 1];
                    Array.Copy(DepthSlices, _settings.PreGeneratedDepthSlices, _settings.CascadeCount + 1);
                }
            }

            _cascadesToRender.Clear();

            for (int i = 0; i < _settings.CascadeCount; i++)
                _cascadesToRender.Add(i);

            // Compute cascade matrices.
            for (int i = 0; i < _settings.CascadeCount; i++)
            {
                ref var cascade = ref CascadeData[i];
                // Each cascade's far split is the next cascade's near split, so the slices meet
                // end to end. Blending at the seams relies on the texel overlap padding.
                cascade.SplitNear = DepthSlices[i];
                cascade.SplitFar = DepthSlices[i + 1];

                ComputeCascadeViewProj(
                    ref CascadeData[i],
                    out CascadeSizeWs[i],
                    inCamera,
                    lightDir,
                    inSunPosEgo,
                    _cascadedShadowMap.Size,
                    _settings.Stabilize,
                    _settings.ViewDepthPadding,
                    inOverlapTexels: 2.0f);
            }

            // Update settings in case any filtering settings change
            // Defer actual installation of new settings so that we aren't constantly calculating new settings.
            if (NeedsGameSettingsUpdate)
            {
                NeedsGameSettingsUpdate = false;
                _settings.FilterMode = GameSettings.GetCascadedShadowMapFilter();
            }

            // Upload to GPU
            _cascadedShadowMap.UploadCascades(CascadeData, _settings, inFrameIndex);
        }

        public void BeginCascade(CommandBuffer inCmdBuffer, int inCascade, bool inClear = true)
        {
            _cascadedShadowMap.ShadowTarget.BeginRendering(inCmdBuffer, inCascade, inClear);

            int size = _cascadedShadowMap.Size;

            VkViewport viewport = new VkViewport
            {
                X = 0,
                Y = 0,
                Width = size,
                Height = size,
                MinDepth = 0.0f,
                MaxDepth = 1.0f,
            };
            // The viewport and scissor are set on every cascade and cover the full square map,
            // with depth from 0 to 1.
            inCmdBuffer.SetViewport(0, new ReadOnlySpan<VkViewport>(in viewport));

            VkRect2D scissor = new VkRect2D
            {
                Offset = new VkOffset2D(0, 0),
                Extent = new VkExtent2D(size, size),
            };
            inCmdBuffer.SetScissor(0, new ReadOnlySpan<VkRect2D>(in scissor));
        }

        public void EndCascade(CommandBuffer inCmdBuffer, int inCascade)
        {
            _cascadedShadowMap.ShadowTarget.EndRendering(inCmdBuffer, inCascade);
        }

        public void DispatchPostFilterPass(CommandBuffer inCmdBuffer)
        {
            if (_cascadedShadowMap.PostFilter == null)
                return;

            // At most six floats, because the cascade count is clamped to 1..6.
            Span<float> cascadeSliceSizes = stackalloc float[CascadeCount];
            for (int i = 0; i < CascadeCount; i++)
                cascadeSliceSizes[i] = CascadeData[i].TexelWorldSize;

            _cascadedShadowMap.PostFilter.Dispatch(
                inCmdBuffer,
                _cascadedShadowMap.ShadowTarget,
                cascadeSliceSizes,
                _settings.MaxPenumbraWorld);
        }

        private void CreateImGuiTextures()
        {
            // The guard stops the same view from being registered twice. The image must be in
            // DepthStencilReadOnlyOptimal whenever ImGui samples it.
            if (ImGuiTexRef._TexID == ImTextureID.Invalid)
            {
                ImGuiTexRef = ImGuiBackend.Vulkan.AddTexture(
                    Program.LinearClampedSampler,
                    _cascadedShadowMap.ShadowTarget.DepthImageView.Value.VkImageView,
                    VkImageLayout.DepthStencilReadOnlyOptimal);
            }
        }

        private void DestroyImGuiTextures()
        {
            if (ImGuiTexRef._TexID != ImTextureID.Invalid)
            {
                ImGuiBackend.Vulkan.RemoveTexture(ImGuiTexRef);
                // Resetting the ID lets the texture be registered again and makes a second call do
                // nothing.
                ImGuiTexRef._TexID = ImTextureID.Invalid;
            }
        }

        public static partial class CascadeVisualizer
        {
            public static bool IsDragging;

            public static bool HasCustomFocus;
            public static float3 FocalPointVs;

            /// <summary>
            /// Min zoom (the lowest this can go)
            /// </summary>
            public static float MinZoom = 1e-3f;

            /// <summary>
            /// Max zoom (the highest this can go)
            /// </summary>
            public static float MaxZoom = 10.0f;

            /// <summary>
            /// Maximum pitch value in relation to theta
            /// </summary>
            public const float MAX_PITCH = 1.5507964f;

            /// <summary>
            /// Minimum pitch value in relation to theta
            /// </summary>
            public const float MIN_PITCH = -MAX_PITCH;

            public static float2 PitchYaw = new(0.4f, 0.6f);

            public static float Zoom = 1.0f;
            public static int HoveredCascade = -1;
            public static int FocusedCascade = -1;

            private const float VIEW_BUTTON_W = 64.0f;
            private const float VIEW_BUTTON_H = 22.0f;
            private const float VIEW_BUTTON_PAD = 8.0f;
            private const float VIEW_BUTTON_SPACING = 4.0f;

            /// <summary>
            /// Updates the canvas input
            /// </summary>
            public static void UpdateCanvasInput(bool inCanvasHovered, bool inCanvasActive)
            {
                var io = ImGui.GetIO();

                // Dragging stays active until the button is released, even if the cursor leaves
                // the canvas.
                if (inCanvasActive && ImGui.IsMouseDragging(ImGuiMouseButton.Left))
                {
                    IsDragging = true;

                    // Retained from the original spherical orbit effect
                    PitchYaw.Y += io.MouseDelta.X * 0.01f;
                    PitchYaw.X += io.MouseDelta.Y * 0.01f;

                    PitchYaw.X = Math.Clamp(PitchYaw.X, MIN_PITCH, MAX_PITCH);
                    PitchYaw.Y = (float)MathEx.ToDeviationAngle(PitchYaw.Y);
                }
                else if (!ImGui.IsMouseDown(ImGuiMouseButton.Left))
                {
                    IsDragging = false;
                }

                // Zooms into the cascade visualizer esque object.
                if (inCanvasHovered && Math.Abs(io.MouseWheel) > 0f)
                    Zoom = Math.Clamp(Zoom * (1.0f - io.MouseWheel * 0.1f), MinZoom, MaxZoom);
            }

            public static float3 ComputeFrustumCenterVs(Camera inCamera, float inNear, float inFar)
            {
                Span<float3> cornersVs = stackalloc float3[8];
                ShadowUtils.ComputeFrustumSliceCornersVs(inCamera, inNear, inFar, cornersVs);
                return ShadowUtils.ComputeFrustumCenter(cornersVs);
            }

            public static void TransformCornersWsToCameraVs(
                Camera inCamera,
                ReadOnlySpan<float3> inCornersWs,
                Span<float3> outCornersVs)
            {
                float3 right = inCamera.GetRightEcl().Pack().Normalize();
                float3 up = inCamera.GetUpEcl().Pack().Normalize();
                float3 forward = inCamera.GetForwardEcl().Pack().Normalize();

                for (int i = 0; i < 8; i++)
                {
                    float3 p = inCornersWs[i];
                    // The result uses camera right, up and forward as X, Y and Z, so positive Z is
                    // in front of the camera.
                    outCornersVs[i] = new float3(float3.Dot(p, right), float3.Dot(p, up), float3.Dot(p, forward));
                }
            }

            public static float3 TransformRelativeWsToCameraVs(Camera inCamera, float3 inRelativeWs)
            {
                float3 right = inCamera.GetRightEcl().Pack().Normalize();
                float3 up = inCamera.GetUpEcl().Pack().Normalize();
                float3 forward = inCamera.GetForwardEcl().Pack().Normalize();

                return new float3(float3.Dot(inRelativeWs, right), float3.Dot(inRelativeWs, up), float3.Dot(inRelativeWs, forward));
            }

            public static bool TryGetFollowTargetVs(Camera inCamera, out float3 outTargetVs, out float outRadiusWs, out string? outLabel)
            {
                outTargetVs = float3.Zero;
                outRadiusWs = 0.0f;
                outLabel = null;

                IFollowable? followTarget = inCamera.Following;

                if (followTarget == null)
                    return false;

                float3 targetPosWs = (followTarget.GetPositionEcl() - inCamera.PositionEcl).Pack();
                outTargetVs = TransformRelativeWsToCameraVs(inCamera, targetPosWs);
                outRadiusWs = MathF.Max((float)followTarget.MeanRadius, 0.0f);
                outLabel = followTarget.Id;
                return true;
            }

            public static bool PointInProjectedBox(float2 inPoint, ReadOnlySpan<float2> inCorners)
            {
                // This assumes corners 0-3 form one end cap and 4-7 the other, with corner i
                // joined to i + 4. It tests the two caps and the four sides.
                return Float2Ex.InScreenQuad(inPoint, inCorners[0], inCorners[1], inCorners[2], inCorners[3]) ||
                       Float2Ex.InScreenQuad(inPoint, inCorners[4], inCorners[5], inCorners[6], inCorners[7]) ||
                       Float2Ex.InScreenQuad(inPoint, inCorners[0], inCorners[1], inCorners[5], inCorners[4]) ||
                       Float2Ex.InScreenQuad(inPoint, inCorners[1], inCorners[2], inCorners[6], inCorners[5]) ||
                       Float2Ex.InScreenQuad(inPoint, inCorners[2], inCorners[3], inCorners[7], inCorners[6]) ||
                       Float2Ex.InScreenQuad(inPoint, inCorners[3], inCorners[0], inCorners[4], inCorners[7]);
            }

            public static float ProjectedAabbArea(ReadOnlySpan<float2> inCorners)
            {
                // This is the area of the screen-space bounding rectangle, not of the projected
                // hull. The span must hold at least one point.
                float minX = inCorners[0].X;
                float minY = inCorners[0].Y;
                float maxX = inCorners[0].X;
                float maxY = inCorners[0].Y;

                for (int i = 1; i < inCorners.Length; i++)
                {
                    minX = Math.Min(minX, inCorners[i].X);
                    minY = Math.Min(minY, inCorners[i].Y);
                    maxX = Math.Max(maxX, inCorners[i].X);
                    maxY = Math.Max(maxY, inCorners[i].Y);
                }

                return Math.Max(maxX - minX, 0.0f) * Math.Max(maxY - minY, 0.0f);
            }

            public static float2 ProjectPoint(float3 inPoint, in float4x4 inView, float2 inCanvasCenter, float inScale)
            {
                float4 vs = float4.Transform(new float4(inPoint.X, inPoint.Y, inPoint.Z, 1.0f), inView);
                // Y is subtracted because screen Y grows downward. W is ignored, so this is an
                // orthographic projection.
                return new float2(inCanvasCenter.X + vs.X * inScale, inCanvasCenter.Y - vs.Y * inScale);
            }

            public static void ProjectCorners(
                ReadOnlySpan<float3> inCorners,
                Span<float2> outProjectedCorners,
                float4x4 inViewMat,
                float2 inCanvasCenter,
                float inScale)
            {
                for (int i = 0; i < 8; i++) // corners amount is 8.
                    outProjectedCorners[i] = ProjectPoint(inCorners[i], inViewMat, inCanvasCenter, inScale);
            }

            public static float4x4 BuildOrbitView(float3 inCenter, float inOrbitDistance)
            {
                // The pitch and yaw are normalized again here because the view buttons write
                // PitchYaw directly.
                PitchYaw.X = Math.Clamp(PitchYaw.X, MIN_PITCH, MAX_PITCH);
                PitchYaw.Y = (float)MathEx.ToDeviationAngle(PitchYaw.Y);

                float pitch = PitchYaw.X;
                float yaw = PitchYaw.Y;

                float sp = MathF.Sin(pitch);
                float cp = MathF.Cos(pitch);
                float sy = MathF.Sin(yaw);
                float cy = MathF.Cos(yaw);

                float3 viewDir = new float3(sy * cp, sp, cy * cp);
                float3 camPosVs = inCenter + (viewDir * inOrbitDistance);

                // This vector is the derivative of viewDir with respect to pitch, so it is
                // perpendicular to the view direction and has unit length before rounding.
                // CreateLookAt therefore never gets an up vector parallel to the view.
                float3 upGuess = new float3(-sy * sp, cp, -cy * sp);

                // Prevent validation errors from bogus orientations
                float len2 = float3.Dot(upGuess, upGuess);
                if (len2 < 1e-6f)
                    upGuess = float3.UnitY;
                else {
                    float invLen = 1.0f / MathF.Sqrt(len2);
                    upGuess *= invLen;
                }

                return float4x4.CreateLookAt(camPosVs, inCenter, upGuess);
            }

            public static void GetViewButtonBounds(float2 inOrigin, float2 inSize, out float2 outMin, out float2 outMax)
            {
                outMin = new float2(
                    inOrigin.X + inSize.X - VIEW_BUTTON_W - VIEW_BUTTON_PAD,
                    inOrigin.Y + VIEW_BUTTON_PAD);

                // Four buttons with three gaps: 4 * 22 + 3 * 4 = 100 px tall and 64 px wide, inset
                // 8 px from the top-right corner.
                float groupHeight = (VIEW_BUTTON_H * 4.0f) + (VIEW_BUTTON_SPACING * 3.0f);
                outMax = outMin + new float2(VIEW_BUTTON_W, groupHeight);
            }

            public static void DrawViewButtons(float2 inOrigin, float2 inSize, float3 inDefaultFocusVs)
            {
                var drawList = ImGui.GetWindowDrawList();
                var io = ImGui.GetIO();
                var mousePos = io.MousePos;
                bool hovered = ImGui.IsWindowHovered(ImGuiHoveredFlags.AllowWhenBlockedByActiveItem);

                GetViewButtonBounds(inOrigin, inSize, out float2 start, out _);
                float x = start.X;
                float y = start.Y;

                if (DrawOverlayButton(drawList, mousePos, new float2(x, y), "Top"u8, hovered))
                {
                    PitchYaw.X = MAX_PITCH;
                    PitchYaw.Y = 0.0f;
                    IsDragging = false;
                }

                y += VIEW_BUTTON_H + VIEW_BUTTON_SPACING;
                if (DrawOverlayButton(drawList, mousePos, new float2(x, y), "Side"u8, hovered))
                {
                    PitchYaw.X = 0.0f;
                    PitchYaw.Y = MathF.PI * 0.5f;
                    IsDragging = false;
                }

                y += VIEW_BUTTON_H + VIEW_BUTTON_SPACING;
                if (DrawOverlayButton(drawList, mousePos, new float2(x, y), "Front"u8, hovered))
                {
                    PitchYaw.X = 0.0f;
                    PitchYaw.Y = 0.0f;
                    IsDragging = false;
                }

                y += VIEW_BUTTON_H + VIEW_BUTTON_SPACING;
                if (DrawOverlayButton(drawList, mousePos, new float2(x, y), "Reset"u8, hovered))
                {
                    HasCustomFocus = false;
                    FocalPointVs = inDefaultFocusVs;
                    FocusedCascade = -1;
                    IsDragging = false;
                }
            }

            public static bool DrawOverlayButton(ImDrawListPtr inDrawList, float2 inMousePos, float2 inPos, ReadOnlySpan<byte> inLabel, bool inCanInteract)
            {
                float2 min = inPos;
                float2 max = inPos + new float2(VIEW_BUTTON_W, VIEW_BUTTON_H);
                bool hovered = Float2Ex.InScreenRect(inMousePos, min, max);

                var bg = !hovered ? new byte4(35, 35, 35, 220) : new byte4(70, 70, 70, 230);
                var border = !hovered ? new byte4(90, 90, 90, 255) : new byte4(180, 180, 180, 255);
                inDrawList.AddRectFilled(min, max, bg, 3.0f);
                inDrawList.AddRect(min, max, border, 3.0f);
                inDrawList.AddText(min + new float2(8.0f, 3.0f), new byte4(230, 230, 230, 255), inLabel);

                // The button is drawn even when it cannot be used. A click counts only in the
                // frame it happens.
                return inCanInteract && hovered && ImGui.IsMouseClicked(ImGuiMouseButton.Left);
            }

            public static float3 TransformDirectionToCameraVs(Camera inCamera, float3 inDirectionWs)
            {
                float3 dirWs = inDirectionWs.Normalize();

                float3 right = inCamera.GetRightEcl().Pack().Normalize();
                float3 up = inCamera.GetUpEcl().Pack().Normalize();
                float3 forward = inCamera.GetForwardEcl().Pack().Normalize();

                return new float3(
                    float3.Dot(dirWs, right),
                    float3.Dot(dirWs, up),
                    float3.Dot(dirWs, forward)).Normalize();
            }

            public static void DrawArrowHead(ImDrawListPtr inDrawList, float2 inTail, float2 inTip, byte4 inColor)
            {
                float2 dir = new float2(inTip.X - inTail.X, inTip.Y - inTail.Y);
                float len2 = dir.X * dir.X + dir.Y * dir.Y;

                // Arrows shorter than 1e-3 px are skipped so the normalization never divides by
                // zero.
                if (len2 < 1e-6f)
                    return;

                float invLen = 1.0f / MathF.Sqrt(len2);
                dir.X *= invLen;
                dir.Y *= invLen;

                float2 normal = new float2(-dir.Y, dir.X);
                // The head has arms 8 px back along the shaft and 4 px out to each side.
                float2 headBase = inTip - (dir * 8.0f);

                inDrawList.AddLine(inTip, headBase + (normal * 4.0f), inColor, 1.0f);
                inDrawList.AddLine(inTip, headBase - (normal * 4.0f), inColor, 1.0f);
            }

            /// <summary>
            /// An orbiting orthographic view of the cascade slices of the camera frustum (in the
            /// camera's view space, +Z forward): each slice outlined and filled in its colour, the
            /// one under the mouse highlighted, a click focusing the view on it; the sun's
            /// direction as an arrow from the focal point, the follow target and the view buttons.
            /// </summary>
            public static void Draw3DView(Camera inCamera, Settings inSettings, float3 inSunDirection, float[] inDepthSlices, CascadedShadowMap.CascadeData[] inCascades)
            {
                float2 origin = ImGui.GetCursorScreenPos();
                float2 size = ImGui.GetContentRegionAvail();
                int count = Math.Min(inSettings.CascadeCount, inCascades.Length);
                if (size.X < 1.0f || size.Y < 1.0f || count < 1)
                    return;

                ImGui.InvisibleButton("CSM_3D_CANVAS", size);
                bool canvasHovered = ImGui.IsItemHovered();
                UpdateCanvasInput(canvasHovered, ImGui.IsItemActive());
                bool clicked = ImGui.IsItemClicked() && !IsDragging;

                float3 defaultFocus = ComputeFrustumCenterVs(inCamera, inDepthSlices[0], inDepthSlices[count]);
                if (!HasCustomFocus)
                    FocalPointVs = defaultFocus;

                float extent = MathF.Max(inDepthSlices[count] - inDepthSlices[0], 1e-3f);
                var view = BuildOrbitView(FocalPointVs, extent * 2.0f);
                float scale = MathF.Min(size.X, size.Y) * 0.5f / (extent * Zoom);
                float2 center = origin + size * 0.5f;

                var drawList = ImGui.GetWindowDrawList();
                drawList.AddRectFilled(origin, origin + size, new byte4(20, 20, 20, 255));

                Span<float3> corners = stackalloc float3[8];
                Span<float2> projected = stackalloc float2[8];
                float2 mouse = ImGui.GetIO().MousePos;
                float hoveredArea = float.MaxValue;
                HoveredCascade = -1;

                for (int i = 0; i < count; i++)
                {
                    ShadowUtils.ComputeFrustumSliceCornersVs(inCamera, inDepthSlices[i], inDepthSlices[i + 1], corners);
                    ProjectCorners(corners, projected, view, center, scale);

                    // Nested slices overlap on screen, so the smallest one under the mouse wins.
                    if (canvasHovered && PointInProjectedBox(mouse, projected) && ProjectedAabbArea(projected) < hoveredArea)
                    {
                        hoveredArea = ProjectedAabbArea(projected);
                        HoveredCascade = i;
                    }
                }

                for (int i = 0; i < count; i++)
                {
                    ShadowUtils.ComputeFrustumSliceCornersVs(inCamera, inDepthSlices[i], inDepthSlices[i + 1], corners);
                    ProjectCorners(corners, projected, view, center, scale);

                    int colorIndex = Math.Min(i, CascadeVisFill.Length - 1);
                    byte4 outline = CascadeVisOutline[colorIndex];
                    float thickness = i == HoveredCascade || i == FocusedCascade ? 2.5f : 1.0f;
                    drawList.AddQuadFilled(projected[4], projected[5], projected[6], projected[7], CascadeVisFill[colorIndex]);
                    for (int edge = 0; edge < 4; edge++)
                    {
                        drawList.AddLine(projected[edge], projected[(edge + 1) % 4], outline, thickness);
                        drawList.AddLine(projected[edge + 4], projected[(edge + 1) % 4 + 4], outline, thickness);
                        drawList.AddLine(projected[edge], projected[edge + 4], outline, thickness);
                    }
                    drawList.AddText(projected[4], outline, CascadeVisLabels[colorIndex]);
                }

                if (clicked && HoveredCascade >= 0)
                {
                    FocusedCascade = HoveredCascade;
                    HasCustomFocus = true;
                    FocalPointVs = ComputeFrustumCenterVs(inCamera, inDepthSlices[FocusedCascade], inDepthSlices[FocusedCascade + 1]);
                }

                float2 sunTail = ProjectPoint(FocalPointVs, view, center, scale);
                float2 sunTip = ProjectPoint(FocalPointVs + TransformDirectionToCameraVs(inCamera, inSunDirection) * (extent * 0.25f), view, center, scale);
                var sunColor = new byte4(255, 220, 80, 255);
                drawList.AddLine(sunTail, sunTip, sunColor, 1.5f);
                DrawArrowHead(drawList, sunTail, sunTip, sunColor);

                DrawFollowTargetIndicator(drawList, inCamera, view, center, scale);
                DrawViewButtons(origin, size, defaultFocus);
            }

            public static void DrawFollowTargetIndicator(
                ImDrawListPtr inDrawList,
                Camera inCamera,
                in float4x4 inView,
                float2 inCanvasCenter,
                float inScale)
            {
                if (!TryGetFollowTargetVs(inCamera, out float3 targetVs, out float radiusWs, out string? label))
                    return;

                float2 center = ProjectPoint(targetVs, in inView, inCanvasCenter, inScale);
                float radiusPx = radiusWs * inScale;
                // The radius is clamped to 1..256 px so very small or very large bodies still show
                // a usable marker.
                radiusPx = Math.Clamp(radiusPx, 1.0f, 256.0f);

                // Positive Z is in front of the camera in this space, so a negative Z means the
                // target is behind it and is drawn in muted colours.
                bool behindCamera = targetVs.Z < 0.0f;
                var fill = !behindCamera ? new byte4(255, 160, 40, 80) : new byte4(120, 80, 40, 70);
                var outline = !behindCamera ? new byte4(255, 230, 120, 255) : new byte4(160, 120, 80, 180);
                var text = !behindCamera ? new byte4(255, 240, 180, 255) : new byte4(180, 120, 60, 200);

                inDrawList.AddCircleFilled(center, radiusPx, fill, 32);
                inDrawList.AddCircle(center, radiusPx, outline, 32, 1.5f);
                inDrawList.AddCircleFilled(center, 3.0f, text, 16);

                if (!string.IsNullOrEmpty(label))
                {
                    inDrawList.AddText(center + new float2(radiusPx + 5.0f, -8.0f), outline, label);
                }
            }
        }

        // Debug window for CSM visualization
        public void DrawImGui(Camera inCamera)
        {
            if (!DebugWindowEnabled)
                return;

            DrawImGuiDebugWindow();

            // Near plane center along the camera's forward direction.
            double3 nearCenterWs = inCamera.GetForwardEcl() * inCamera.NearPlane;

            // Compute up/right from the same stable light frame used
            // elsewhere in the debug visualization. This avoids applying a bogus
            // world up that collapses along the light direction and corrupts the view.
            ShadowUtils.ComputeSafeOrthonormals(_debugSunDirection, out float3 normalizedUp, out float3 normalizedRight);

            // Create debug vis lines using the light frame orientation.
            double3 yEnd = nearCenterWs + (normalizedUp * 0.01f).Unpack();
            double3 xEnd = nearCenterWs + (normalizedRight * 0.01f).Unpack();
            double3 lEnd = nearCenterWs + (_debugSunDirection * 0.01f).Unpack();

            float2 origin = inCamera.EgoToScreen(nearCenterWs);
            float2 yPos = inCamera.EgoToScreen(yEnd);
            float2 xPos = inCamera.EgoToScreen(xEnd);
            float2 lPos = inCamera.EgoToScreen(lEnd);

            // Get draw list to draw the lines
            ImDrawListPtr drawList = ImGuiHelper.GetMainOverlayDrawList();
            drawList.AddLine(origin, yPos, Color.Red);
            drawList.AddLine(origin, xPos, Color.Green);
            drawList.AddLine(origin, lPos, Color.Blue);
        }

        public void DrawSettings(Camera inCamera)
        {
            if (ImGuiHelper.DrawComboWithTooltips(LStrings.SettingsGraphicsShadowsCascadedShadowFilter, ref _settings.FilterMode, EnumCollections.ShadowMapFilter, LStrings.SettingsGraphicsShadowsFilterTooltips))
            {
                GameSettings.Current.Graphics.CascadedShadowMapFilter = _settings.FilterMode;
                // A filter change rebuilds the whole renderer. The value is also written to the
                // game settings so it persists.
                Program.ScheduleRendererRebuild();
            }

            int tempCount = CascadeCount;
            ImGui.InputInt("Cascade Count", ref tempCount);
            tempCount = Math.Clamp(tempCount, 1, 6);
            ImGuiHelper.DrawTooltip("The total amount of cascades. THIS WILL CAUSE A REBUILD"u8.ToImString());

            if (tempCount != CascadeCount)
            {
                // The cascade arrays are grown to cover the new count until the scheduled rebuild
                // creates a new instance.
                Array.Resize(ref CascadeData, Math.Max(CascadeData.Length, tempCount));
                Array.Resize(ref CascadeSizeWs, Math.Max(CascadeSizeWs.Length, tempCount));
                Array.Resize(ref DepthSlices, Math.Max(DepthSlices.Length, tempCount + 1));
                Array.Resize(ref _settings.PreGeneratedDepthSlices, Math.Max(_settings.PreGeneratedDepthSlices?.Length ?? 0, tempCount + 1));
                _settings.CascadeCount = tempCount;
                Program.ScheduleShadowRendererRebuild();
            }

            ImGui.Checkbox("Auto Generate Slices", ref _settings.AutoGenerateSlices);

            if (_settings.AutoGenerateSlices)
            {
                ImGui.InputFloat("Max Shadow Distance", ref _settings.MaxShadowDistance);
                ImGuiHelper.DrawTooltip("Maximum distance from the camera to render shadows."u8.ToImString());
                ImGui.InputFloat("Split Lambda", ref _settings.SplitLambda);
                // 0 gives uniform slices and 1 gives logarithmic slices, matching the lambda blend
                // in UpdateSplits.
                _settings.SplitLambda = Math.Clamp(_settings.SplitLambda, 0.0f, 1.0f);
                ImGuiHelper.DrawTooltip("Resizes the cascade depth slices between 0 (uniform) and 1 (logarithmic)"u8.ToImString());
            }
            else
            {
                // The loop runs inclusively because there are CascadeCount + 1 boundaries.
                for (int i = 0; i <= _settings.CascadeCount; i++)
                {
                    ImGui.InputFloat($"Depth Slice {i}", ref _settings.PreGeneratedDepthSlices[i]);
                    ImGuiHelper.DrawTooltip($"Camera-space depth for slice {i}".ToImString());
                }
            }

            DrawCascadeVisualization(inCamera);

            ImGui.Checkbox("Stabilize", ref _settings.Stabilize);
            ImGuiHelper.DrawTooltip("Enable stabilization to apply texel snapping and reduce shimmering"u8.ToImString());

            ImGui.InputFloat("View Depth Padding", ref _settings.ViewDepthPadding);
            ImGuiHelper.DrawTooltip("Padding to extend the orthographic projection (min/max z range)"u8.ToImString());
            ImGui.InputFloat("Fade Fraction", ref _settings.FadeFraction);
            ImGuiHelper.DrawTooltip("Fraction of each cascade over which to fade cascades between"u8.ToImString());
            ImGui.InputFloat("Vk Depth Bias", ref _settings.VkDepthBias);
            ImGuiHelper.DrawTooltip("Vulkan Dynamic Depth Bias"u8.ToImString());
            ImGui.InputFloat("Vk Slope Bias", ref _settings.VkSlopeBias);
            ImGuiHelper.DrawTooltip("Vulkan Dynamic Slope Bias"u8.ToImString());
            ImGui.InputFloat("Const Bias", ref _settings.ConstBias);
            ImGuiHelper.DrawTooltip("Texel scaled value that pushes the sample result away"u8.ToImString());
            ImGui.InputFloat("Slope Bias", ref _settings.SlopeBias);
            ImGuiHelper.DrawTooltip("Texel scaled value that handles acne on grazing angles"u8.ToImString());
            ImGui.InputFloat("Normal Bias", ref _settings.NormalBias);
            ImGuiHelper.DrawTooltip("World based value to push the vertex position based on the normal"u8.ToImString());
            ImGui.InputFloat("Normal Bias World Cap", ref _settings.NormalBiasWorldCap);
            ImGuiHelper.DrawTooltip("World-space cap on the normal-bias offset (0 = auto: 2 x cascade[0] texel size). Prevents shadow silhouette drift at cascade transitions."u8.ToImString());

            ImGui.InputFloat("Sun Angular Size", ref _settings.LightAngularRadiusRad);

            ImGui.InputFloat("Min Penumbra (Meters)", ref _settings.MinPenumbraWorld);
            ImGui.InputFloat("Max Penumbra (Meters)", ref _settings.MaxPenumbraWorld);

            _cascadedShadowMap.PostFilter?.DrawImGui();
        }

        private static void DrawVerticalSplitter(
            ReadOnlySpan<byte> inId,
            float inWidth,
            float inHeight,
            float inUsableHeight,
            float inMinTopHeight,
            float inMinBottomHeight,
            ref float ioSplitRatio)
        {
            float2 origin = ImGui.GetCursorScreenPos();
            float2 size = new float2(inWidth, inHeight);

            ImGui.InvisibleButton(inId, size);

            bool hovered = ImGuiDorderenEx.IsItemHovered();
            bool active = ImGui.IsItemActive();

            if (hovered || active)
            {
                ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeNS);
            }

            if (active)
            {
                var io = ImGui.GetIO();

                float splitHeight = ioSplitRatio * inUsableHeight;
                splitHeight += io.MouseDelta.Y;
                // The upper bound is never below the lower one, so the clamp stays valid when the
                // panel is shorter than both minimums together.
                splitHeight = Math.Clamp(
                    splitHeight,
                    inMinTopHeight,
                    Math.Max(inMinTopHeight, inUsableHeight - inMinBottomHeight));

                // The ratio is stored relative to the usable height, so the split keeps its
                // proportion when the window resizes. Example: with usable height 400 and minimums
                // 120/160, the split stays between 120 and 240.
                ioSplitRatio = splitHeight / inUsableHeight;
            }

            var drawList = ImGui.GetWindowDrawList();

            var bg = !active
                ? !hovered
                    ? new byte4(45, 45, 45, 255)
                    : new byte4(70, 70, 70, 255)
                : new byte4(90, 90, 90, 255);

            drawList.AddRectFilled(origin, origin + size, bg);

            float centerY = origin.Y + inHeight * 0.5f;
            drawList.AddLine(
                new float2(origin.X + 6.0f, centerY),
                new float2(origin.X + inWidth - 6.0f, centerY),
                new byte4(140, 140, 140, 255),
                1.0f);
        }

        public void DrawImGuiDebugWindow()
        {
            var viewport = ImGui.GetMainViewport();
            var camera = Program.GetCamera();

            // Get the center of where the window is being positioned
            float2 pos = viewport.Pos + new float2(viewport.Size.X - 650.0f, 100f);
            // Position and size apply only when the window appears, so the user can move and
            // resize it afterwards.
            ImGui.SetNextWindowPos(in pos, ImGuiCond.Appearing);
            pos = new float2(600.0f, viewport.Size.Y - 150.0f);
            ImGui.SetNextWindowSize(in pos, ImGuiCond.Appearing);

            if (ImGui.Begin("Cascaded Shadow Map Debug"u8, ref DebugWindowEnabled, ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings))
            {
                float2 contentRegion = ImGui.GetContentRegionAvail();

                const float minTopPanelHeight = 120.0f;
                const float minBottomPanelHeight = 160.0f;

                // 6 px are reserved for the splitter between the panels.
                float totalHeight = MathF.Max(1.0f, contentRegion.Y - 6.0f);

                float adjustedMinTopPanelHeight = minTopPanelHeight;
                float adjustedMinBottomPanelHeight = minBottomPanelHeight;

                // When the window is too short, both minimums shrink by the same factor. For
                // example, a total of 140 gives scale 0.5, so the minimums become 60 and 80.
                if (totalHeight < minTopPanelHeight + minBottomPanelHeight)
                {
                    float scale = totalHeight / (minTopPanelHeight + minBottomPanelHeight);
                    adjustedMinTopPanelHeight *= scale;
                    adjustedMinBottomPanelHeight *= scale;
                }

                float topPanelHeight = Math.Clamp(
                    totalHeight * _debugInfoSplitRatio,
                    adjustedMinTopPanelHeight,
                    totalHeight - adjustedMinBottomPanelHeight);

                float bottomPanelHeight = totalHeight - topPanelHeight;

                if (ImGui.BeginChild("CSM_INFO_PANEL"u8, new float2(0.0f, topPanelHeight), ImGuiChildFlags.Borders))
                {
                    DrawSettings(camera);
                    ImGui.Separator();
                    ImGui.Spacing();

                    if (camera.Following is { } targetPosition)
                    {
                        double distance = camera.DistanceTo(targetPosition.GetPositionEcl());
                        double radius = targetPosition.MeanRadius;

                        ImGui.Text("Follow Target"u8);
                        ImGui.SameLine();
                        ImGui.Text(targetPosition.Id);
                        ImGui.Value("Distance (m)"u8, (float)distance);
                        ImGui.Value("Radius (m)"u8, (float)radius);
                    }
                    else
                    {
                        ImGui.Text("Follow Target: None"u8);
                    }

                    ImGui.Separator();
                    ImGui.Spacing();
                    DrawImGuiMatrices(camera);
                }
                // EndChild is always called, whatever BeginChild returned, as ImGui requires. The
                // same applies to End below.
                ImGui.EndChild();

                DrawVerticalSplitter("CSM_DEBUG_SPLITTER"u8, contentRegion.X, 6.0f, totalHeight, minTopPanelHeight, minBottomPanelHeight, ref _debugInfoSplitRatio);

                if (ImGui.BeginChild("CSM_3D_VIEW_PANEL"u8, new float2(0.0f, bottomPanelHeight), ImGuiChildFlags.Borders))
                {
                    CascadeVisualizer.Draw3DView(camera, _settings, _debugSunDirection, DepthSlices, CascadeData);
                }
                ImGui.EndChild();
            }

            ImGui.End();
        }

        private void DrawCascadeVisualization(Camera camera)
        {
            if (!ImGui.CollapsingHeader("CascadeInfo"u8)) return;

            int cascadeCount = _settings.CascadeCount;
            if (cascadeCount < 1) return;

            // Far plane of the last cascade defines the visualizer's depth extent.
            float maxDist = DepthSlices[cascadeCount];
            // A zero or negative far depth would break the log scale and the depth scaling, so
            // nothing is drawn.
            if (maxDist <= 0.0f) return;

            float tanHalfSpread = MathF.Tan(camera.GetFieldOfView() * 0.5f);
            float aspect = camera.AspectRatio;

            float2 region = ImGui.GetContentRegionAvail();
            float panelWidth = MathF.Max(region.X, 200.0f);

            ImGui.Checkbox("Log Scale", ref _visLogScale);
            ImGui.Spacing();

            // The half spread is widened by the aspect ratio before it goes to the panel.
            DrawFrustumPanel(new float2(panelWidth, 160f), maxDist, tanHalfSpread * aspect, cascadeCount, "Cascade Splits", _visLogScale);

            ImGui.Spacing();

            DrawCascadeTable();
        }

        private void DrawCascadeTable()
        {
            int n = _settings.CascadeCount;

            // The first column holds the row labels, followed by one column per cascade.
            if (!ImGui.BeginTable("csm_table"u8.ToImString(), n + 1, ImGuiTableFlags.Borders))
                return;

            ImGui.TableSetupColumn(""u8.ToImString());
            for (int i = 0; i < n; i++) ImGui.TableSetupColumn(new ImString($"C{i}"));
            ImGui.TableHeadersRow();

            DrawCascadeTableRow("Split Near"u8, n, CascadeData, CascadeSizeWs, 0);
            DrawCascadeTableRow("Split Far"u8, n, CascadeData, CascadeSizeWs, 1);
            DrawCascadeTableRow("Texel World Size"u8, n, CascadeData, CascadeSizeWs, 2);
            DrawCascadeTableRow("InvDepthRange"u8, n, CascadeData, CascadeSizeWs, 3);
            DrawCascadeTableRow("Size X"u8, n, CascadeData, CascadeSizeWs, 4);
            DrawCascadeTableRow("Size Y"u8, n, CascadeData, CascadeSizeWs, 5);
            DrawCascadeTableRow("Size Z"u8, n, CascadeData, CascadeSizeWs, 6);

            ImGui.EndTable();
        }

        private static void DrawCascadeTableRow(
            ReadOnlySpan<byte> label, int count,
            ReadOnlySpan<CascadedShadowMap.CascadeData> cascades, ReadOnlySpan<float3> sizes,
            int field)
        {
            ImGui.TableNextRow();
            ImGui.TableNextColumn();
            ImGui.Text(label);

            for (int i = 0; i < count; i++)
            {
                ImGui.TableNextColumn();

                // Field indices 0 to 6 follow the row order above. Any other value shows Size Z.
                float v = field switch
                {
                    0 => cascades[i].SplitNear,
                    1 => cascades[i].SplitFar,
                    2 => cascades[i].TexelWorldSize,
                    3 => cascades[i].InvDepthRange,
                    4 => sizes[i].X,
                    5 => sizes[i].Y,
                    _ => sizes[i].Z
                };

                ImGui.Value(""u8, v);
            }
        }

        private void DrawImGuiMatrices(Camera inCamera)
        {
            if (!ImGui.CollapsingHeader("Matrices"u8)) return;

            ImGui.Separator();
            ImGui.Text(new ImString($"Main Camera"));
            ImGui.Separator();

            if (ImGui.BeginTable("camera_matrix_table"u8.ToImString(), 4, ImGuiTableFlags.Borders))
            {
                for (int row = 0; row < 4; row++)
                {
                    ImGui.TableNextRow();
                    for (int col = 0; col < 4; col++)
                    {
                        ImGui.TableSetColumnIndex(col);
                        ImGui.Text(inCamera.MVP.viewProjection[row, col].ToString());
                    }
                }
                ImGui.EndTable();
            }
            
            ImGui.Spacing();
            ImGui.Separator();
            ImGui.Spacing();

            for (int i = 0; i < _settings.CascadeCount; i++)
            {
                ImGui.Separator();
                ImGui.Text(new ImString($"Cascade {i}"));
                ImGui.Separator();

                if (ImGui.BeginTable(new ImString($"cascade_matrix_table#{i}"), 4, ImGuiTableFlags.Borders))
                {
                    for (int row = 0; row < 4; row++)
                    {
                        ImGui.TableNextRow();
                        for (int col = 0; col < 4; col++)
                        {
                            ImGui.TableSetColumnIndex(col);
                            float4x4 mat = CascadeData[i].ViewProj;
                            ImGui.Text(new ImString($"{mat[row, col]}"));
                        }
                    }
                    ImGui.EndTable();
                }

                ImGui.Spacing();
                ImGui.Separator();
                ImGui.Spacing();
            }
        }

        // Draws up the 2D Cascade Visualizer.
        private void DrawFrustumPanel(float2 size, float maxDist, float tanHalfSpread, int cascadeCount, string title, bool logScale)
        {
            // Query the cursor position
            float2 panelOrigin = ImGui.GetCursorScreenPos();
            var drawList = ImGui.GetWindowDrawList();

            // Draw up our main panel background
            drawList.AddRectFilled(panelOrigin, panelOrigin + size, new byte4(15, 15, 15, 255));
            // Border
            drawList.AddRect(panelOrigin, panelOrigin + size, new byte4(60, 60, 60, 255), 0.0f, ImDrawFlags.None, 1.0f);

            // Label
            drawList.AddText(panelOrigin + new float2(4.0f, 2.0f), new byte4(180, 180, 180, 255), title);

            // The minimum is floored at 0.01 so the logarithm is defined.
            float minDist = MathF.Max(DepthSlices[0], 0.01f);
            float logMin = MathF.Log(minDist);
            float logMax = MathF.Log(maxDist);
            float logRange = logMax - logMin;

            // Maximum extent of the planes + region that we can draw from.
            float farPlaneHalfH = maxDist * tanHalfSpread;
            // 18 px are left for the camera point on the left, 20 px on the right, and 40 px
            // vertically.
            float drawW = size.X - 20.0f - 18.0f;
            float drawH = size.Y - 40.0f;
            float scaleY = drawH / (farPlaneHalfH * 2.0f);
            float2 cam = new float2(panelOrigin.X + 18.0f, panelOrigin.Y + size.Y * 0.5f);

            // Depth to distance.
            float W(float d) => logScale && logRange > 0.0f
                ? (MathF.Log(MathF.Max(d, minDist)) - logMin) / logRange
                : d / maxDist;

            // Get the height of the far end of the far plane.
            float2 Pz(float lateral, float depth) => new(cam.X + W(depth) * drawW, cam.Y - lateral * scaleY);

            // We start with the largest one then move backwards once using the iterator i.
            for (int i = cascadeCount - 1; i >= 0; i--)
            {
                float nearD = DepthSlices[i];
                float farD = DepthSlices[i + 1];

                float nearHalfH = nearD * tanHalfSpread;
                float farHalfH = farD * tanHalfSpread;

                float2 ns0 = Pz(nearHalfH, nearD), ns1 = Pz(-nearHalfH, nearD);
                float2 fs0 = Pz(farHalfH, farD), fs1 = Pz(-farHalfH, farD);

                // The index is clamped so any count beyond the six colour entries reuses the last
                // colour.
                int fillIdx = Math.Min(i, CascadeVisFill.Length - 1);

                drawList.AddQuadFilled(in ns0, in fs0, in fs1, in ns1, CascadeVisFill[fillIdx]);
                byte4 lineColor = CascadeVisOutline[fillIdx];

                drawList.AddLine(ns0, fs0, lineColor, 1.0f);
                drawList.AddLine(fs0, fs1, lineColor, 1.0f);
                drawList.AddLine(fs1, ns1, lineColor, 1.0f);

                float labelX = (ns0.X + fs1.X) * 0.5f - 6.0f;
                float labelY = (ns0.Y + fs1.Y) * 0.5f - 6.0f;
                drawList.AddText(new float2(labelX, labelY), lineColor, CascadeVisLabels[fillIdx]);
            }

            // Reserve the interactive area of this region
            ImGui.Dummy(size);
        }

        // ------
        // Colouration when viewing the CSM Debug window.
        // ------

        private static readonly byte4[] CascadeVisOutline =
        [
            new byte4(220,  80,  80, 255),
            new byte4( 80, 200,  80, 255),
            new byte4( 80, 120, 240, 255),
            new byte4(240, 220,  60, 255),
            new byte4(220,  80, 220, 255),
            new byte4( 60, 220, 220, 255),
        ];

        /// <summary>
        /// Fills use the outline colours at alpha 80, so overlapping cascades stay visible.
        /// </summary>
        private static readonly byte4[] CascadeVisFill =
        [
            new byte4(220,  80,  80, 80),
            new byte4( 80, 200,  80, 80),
            new byte4( 80, 120, 240, 80),
            new byte4(240, 220,  60, 80),
            new byte4(220,  80, 220, 80),
            new byte4( 60, 220, 220, 80),
        ];

        private static readonly string[] CascadeVisLabels = ["C0", "C1", "C2", "C3", "C4", "C5"];

        public struct Settings
        {
            public Filter FilterMode;
            public int CascadeCount;
            public float SplitLambda;
            public float MaxShadowDistance;
            public bool Stabilize;
            public bool AutoGenerateSlices;
            public float[]? PreGeneratedDepthSlices;
            public float ViewDepthPadding;
            public float FadeFraction;
            public float VkDepthBias;
            public float VkSlopeBias;
            public float ConstBias;
            public float NormalBias;
            public float SlopeBias;
            public float LightAngularRadiusRad;
            public float MinPenumbraWorld;
            public float MaxPenumbraWorld;
            public float NormalBiasWorldCap;

            /// <summary>
            /// Only `new Settings()` runs these defaults. A default value or a new array element
            /// leaves every field zero and the slice table null.
            /// </summary>
            public Settings()
            {
                FilterMode = Filter.Pcss;
                CascadeCount = 6;
                SplitLambda = 0.95f;
                MaxShadowDistance = 1500.0f;
                Stabilize = true;
                // With auto-generation off by default, the fixed seven-entry table (six cascades
                // plus one boundary) is used as long as it passes validation.
                AutoGenerateSlices = false;
                PreGeneratedDepthSlices = [0.1f, 2.0f, 8.0f, 24.0f, 80.0f, 250.0f, 1500.0f];
                ViewDepthPadding = 0.5f;
                FadeFraction = 0.2f;
                VkDepthBias = 1.5f;
                VkSlopeBias = 1.5f;
                ConstBias = 0.5f;
                SlopeBias = 1.0f;
                NormalBias = 6.0f;
                NormalBiasWorldCap = 0.0f;
                LightAngularRadiusRad = 0.00465f;
                MinPenumbraWorld = 0.005f;
                MaxPenumbraWorld = 1.0f;
            }
        }

        /// <summary>
        /// The members have explicit values, so reordering them does not change their numbers.
        /// </summary>
        public enum Filter
        {
            Hard = 0,
            Pcf = 1,
            Pcss = 2,
        }
    }
}
