/*
 * Gathers every celestial in the current system that has an atmosphere or rings, then each frame
 * draws them farthest first into the main target and the transparency colour and transmittance
 * targets. Render culls bodies that cover too few pixels, fills a reused nullable array and sorts
 * it. It then draws each body's ring far side, atmosphere, clouds and ring near side, with storage
 * barriers after every pass. UpdateRingMeshes and RenderRingMeshes read the array the last Render
 * left behind; the first chooses one ring planet and the second draws it. The cloud and ring
 * sub-renderers are created or disposed to follow the game settings at construction and on
 * rebuild.
 */
using Ellatix.Logging;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Rings.Rendering;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using DORDEREN.Atmosphere.Rendering;

namespace DORDEREN
{
    /// <summary>
    /// This class renders the transparent parts of celestial bodies: atmospheres, clouds and rings.
    /// </summary>
    public class PlanetTransparenciesRenderer : IDisposable
    {
        private GpuTextureSystem _textureSystem;

        //Render classes
        private AtmosphereRenderer _atmosphereRenderer;
        private CloudRenderer _cloudRenderer;
        private PlanetaryRingsRenderer _ringsRenderer;

        //Renderer
        private Core.Renderer _renderer;
        /// <summary>
        /// Stored for building the rings renderer, which may happen later during a rebuild.
        /// </summary>
        private RenderCore.IRenderPassInfo _renderPassInfo;
        private RenderTarget _target;
        private RenderTarget _transparenciesColor;
        private RenderTarget _transparenciesTransmittance;
        /// <summary>
        /// Tracks whether _ringsRenderer currently holds a live renderer, because disposing it does
        /// not null the field.
        /// </summary>
        private bool _ringRendererCreated = false;
        private int _frameCount;
        /// <summary>
        /// Set only by the PopulatePlanets call in the constructor; RebuildFrameResources reads it
        /// to decide whether a rings renderer is worth creating.
        /// </summary>
        private bool _anyRings;

        //Lighting
        private Rendering.Lighting.SunShadowTechnique _sunShadow;
        private Atmosphere.Rendering.CloudShadowsRenderer _cloudShadowsRenderer;

        //Constants
        public const double PIXEL_DIAMETER_CULLING_THRESHOLD = 2.0;

        /// <summary>
        /// The same list object is handed to AtmosphereRenderer and to the UI hooks, and
        /// PopulatePlanets clears it and refills it in place.
        /// </summary>
        private List<PlanetWithTransparencyInstance> _planetsWithTransparencies = [];

        /// <summary>
        /// The array of planets with transparencies, sorted by distance to camera. Slots are null if not every slot i filled.
        /// </summary>
        private PlanetWithTransparencyInstance?[] _bodiesSortedBackToFront;

        /// <summary>
        /// If rings are to be rendered, this is the celestial of the most distant rendered ring planet. Else, it's null
        /// </summary>
        private Celestial? _activeRingMeshesCelestial;

        /// <summary>
        /// Render stores copies made with a with-expression, so the distance and position fields
        /// are filled only in the array entries, never in the list.
        /// </summary>
        public struct PlanetWithTransparencyInstance
        {
            public Celestial Celestial;
            public AtmosphericBody? AtmosphericBody;
            public bool HasRings;

            /// <summary>
            /// The distance to the celestial from the Camera, in squared meters.
            /// </summary>
            public float DistanceSquared = 0f;

            /// <summary>
            /// The position of the celestial from the Camera.
            /// </summary>
            public float3 Position = new();

            /// <summary>
            /// An explicit constructor is what lets the field initializers for distance and
            /// position apply.
            /// </summary>
            public PlanetWithTransparencyInstance(Celestial celestial, AtmosphericBody? atmosphericBody, bool hasRings)
            {
                Celestial = celestial;
                AtmosphericBody = atmosphericBody;
                HasRings = hasRings;
            }

            /// <summary>
            /// Null when the body has no atmosphere.
            /// </summary>
            public AtmosphereReference? GetAtmosphericReference() => AtmosphericBody?.BodyTemplate.AtmosphereReference;
        }

        /// <summary>
        /// Gets the AtmosphereRenderer used by this PlanetTransparenciesRenderer.
        /// </summary>
        public AtmosphereRenderer GetAtmosphereRenderer() => _atmosphereRenderer;

        /// <summary>
        /// Gets the CloudRenderer used by this PlanetTransparenciesRenderer.
        /// </summary>
        public CloudRenderer GetCloudRenderer() => _cloudRenderer;

        /// <summary>
        /// Performs the "Far Plane" opacity gate.
        /// Returns true if the object is TOO SMALL to be worth rendering.
        /// </summary>
        public static bool CullCheck(Camera camera, Celestial celestial, double distance)
        {
            // Calculate effective bounding radius for the planet + atmosphere
            double boundingRadius = GetCullingRadius(celestial);

            // Turns the bounding radius into a diameter for the pixel measure.
            const double diameterMultiplier = 2.0;

            // Get pixel diameter and check against threshold
            double pixelDiameter = camera.GetObjectDiameterPixels(diameterMultiplier * boundingRadius, distance);

            // For example, a body 1.5 pixels across is culled and one 2 pixels across is drawn.
            return pixelDiameter < PIXEL_DIAMETER_CULLING_THRESHOLD;
        }

        /// <summary>
        /// Gives the mean radius plus the atmosphere's visual height, or the rings' outer radius if
        /// that is larger; for example, 6000 plus 100 gives 6100, and an outer ring radius of 10000
        /// replaces it.
        /// </summary>
        private static double GetCullingRadius(Celestial celestial)
        {
            double radius = celestial.MeanRadius;

            if (celestial.BodyTemplate.AtmosphereReference is AtmosphereReference atmosReference)
                radius += atmosReference.Visual.Height;

            if (celestial.BodyTemplate.RingsReference is PlanetaryRingsReference ringsReference)
                radius = Math.Max(radius, ringsReference.OuterRadius);

            return radius;
        }

        /// <summary>
        /// Sorts two bodies by distance to the camera, with null bodies at the end.
        /// </summary>
        public static int SortBodiesByDistance(PlanetWithTransparencyInstance? a, PlanetWithTransparencyInstance? b)
        {
            // Nulls sort last and bodies sort by falling distance; with a at 4 and b at 9,
            // 9.CompareTo(4) is positive, so b comes first.
            if (a == null && b == null) return 0;
            if (a == null) return 1;
            if (b == null) return -1;
            return b.Value.DistanceSquared.CompareTo(a.Value.DistanceSquared);
        }
        #region Initialization
        /// <summary>
        /// The order matters: PopulatePlanets fills the list the atmosphere renderer receives, and
        /// the atmosphere is built before clouds because the cloud renderer takes its set layouts.
        /// </summary>
        public PlanetTransparenciesRenderer(Core.Renderer renderer, 
            RenderCore.IRenderPassInfo inRenderPassInfo, 
            int inFrameCount, 
            GpuTextureSystem textureSystem, 
            RenderTarget target, 
            Rendering.Lighting.SunShadowTechnique sunShadowTechnique, 
            CloudShadowsRenderer cloudShadowsRenderer,
            RenderTarget transparenciesColor,
            RenderTarget transparenciesTransmittance)
        {

            _renderer = renderer;
            _target = target;
            _transparenciesColor = transparenciesColor;
            _transparenciesTransmittance = transparenciesTransmittance;
            _frameCount = inFrameCount;
            _textureSystem = textureSystem;
            _sunShadow = sunShadowTechnique;
            _cloudShadowsRenderer = cloudShadowsRenderer;

            _renderPassInfo = inRenderPassInfo;
            _anyRings = PopulatePlanets();
            _atmosphereRenderer = new(renderer, inRenderPassInfo, inFrameCount, target, _textureSystem, _sunShadow, transparenciesColor, transparenciesTransmittance, _planetsWithTransparencies);
            _atmosphereRenderer.Build();
            if (GameSettings.ShowClouds())
            {
                CreateCloudRenderer(_textureSystem, _cloudShadowsRenderer, transparenciesColor, transparenciesTransmittance);
            }
            // Called even when clouds are off, in which case it passes null.
            _atmosphereRenderer.SetGodraysShadowVolume(_cloudRenderer);

            // Rings are built only if the setting allows them and at least one body has rings.
            if (GameSettings.ShowRings() && _anyRings)
            {
                CreateRingsRenderer(_textureSystem, transparenciesColor, transparenciesTransmittance);
            }
        }
        private void CreateCloudRenderer(GpuTextureSystem textureSystem, CloudShadowsRenderer cloudShadowsRenderer, RenderTarget transparenciesColor, RenderTarget transparenciesTransmittance)
        {
            _cloudRenderer = new CloudRenderer(_renderer,
                _frameCount,
                _target,
                _atmosphereRenderer.GetAtmosphereDataSetLayout(),
                _atmosphereRenderer.GetAtmosphereLutsDescriptorSetLayout(),
                textureSystem,
                _sunShadow,
                cloudShadowsRenderer,
                transparenciesColor,
                transparenciesTransmittance);
        }
        private void CreateRingsRenderer(GpuTextureSystem textureSystem, RenderTarget transparenciesColor, RenderTarget transparenciesTransmittance)
        {
            _ringsRenderer = new PlanetaryRingsRenderer(_renderer, _frameCount, _target, _renderPassInfo, textureSystem, transparenciesColor, transparenciesTransmittance);
            _ringRendererCreated = true;
        }
        /// <summary>
        /// Returns whether any celestial has rings and sizes the sorted array to the list count, so
        /// Render can hold every body. With no current system the array is empty and the result is
        /// false.
        /// </summary>
        public bool PopulatePlanets()
        {
            bool anyRings = false;
            _planetsWithTransparencies.Clear();

            if (Universe.CurrentSystem == null)
            {
                _bodiesSortedBackToFront = [];
                return false;
            }

            foreach (Celestial celestial in Universe.CurrentSystem.All.OfType<Celestial>())
            {
                // Only AtmosphericBody instances get atmosphere and cloud passes; bodies with
                // neither an atmosphere nor rings are skipped.
                AtmosphericBody? atmosphericBody = celestial as AtmosphericBody;
                bool hasRings = celestial.BodyTemplate.RingsReference != null;

                anyRings |= hasRings;

                if (atmosphericBody == null && !hasRings)
                    continue;

                _planetsWithTransparencies.Add(new PlanetWithTransparencyInstance(celestial, atmosphericBody, hasRings));
            }
            _bodiesSortedBackToFront = new PlanetWithTransparencyInstance?[_planetsWithTransparencies.Count];
            return anyRings;
        }

        /// <summary>
        /// The cloud and ring helpers cope with sub-renderers that were never created.
        /// </summary>
        public void Dispose()
        {
            _atmosphereRenderer.Dispose();
            DisposeCloudRenderer();
            DisposeRingRenderer();
        }
        /// <summary>
        /// Reads the array from the most recent Render and picks the farthest ring planet whose
        /// UpdateMeshes returns true. When ring meshes are disabled it returns before touching the
        /// active celestial.
        /// </summary>
        public void UpdateRingMeshes(Ellatix.VulkanApi.CommandBuffer inCommandBuffer, Viewport inViewport, int frameIndex)
        {
            using var commandBuffer = inCommandBuffer.TagRegion(Profiler.GpuTag.RingMeshUpdate);
            if (!GameSettings.ShowRingMeshes())
                return;
            _activeRingMeshesCelestial = null;
            foreach (var body in _bodiesSortedBackToFront)
            {
                // After sorting, nulls sit only at the end, so the first null ends the scan.
                if (body == null)
                    break;
                // The created flag is checked because ring bodies can exist while rings are
                // disabled.
                if (body.Value.HasRings && _ringRendererCreated)
                {
                    if (_ringsRenderer.UpdateMeshes(body.Value.Celestial, inCommandBuffer, inViewport, frameIndex))
                    {
                        _activeRingMeshesCelestial = body.Value.Celestial;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Draws the celestial chosen by UpdateRingMeshes and then clears it, so one update feeds
        /// at most one draw.
        /// </summary>
        public void RenderRingMeshes(Ellatix.VulkanApi.CommandBuffer inCommandBuffer, Viewport inViewport, int frameIndex)
        {
            using var commandBuffer = inCommandBuffer.TagRegion(Profiler.GpuTag.RingMeshes);
            if (!GameSettings.ShowRingMeshes())
                return;

            if (_activeRingMeshesCelestial != null)
            {
                _ringsRenderer.RenderMeshes(_activeRingMeshesCelestial, inCommandBuffer, inViewport, frameIndex);
                _activeRingMeshesCelestial = null;
            }
        }
        #endregion
        #region Render
        public void Render(CommandBuffer inCommandBuffer, Viewport inViewport, int frameIndex, int frameNumber)
        {
            using var commandBuffer = inCommandBuffer.TagRegion(Profiler.GpuTag.PlanetTransparencies);
            // The atmosphere renderer starts its frame before any body in this frame is processed.
            _atmosphereRenderer.BeginFrame(inViewport, frameIndex);

            //Reset back to front body array & populate it
            for (int i = 0; i < _bodiesSortedBackToFront.Length; i++)
                _bodiesSortedBackToFront[i] = null;

            // Counts the bodies that pass culling; the slots from here to the end stay null.
            int sortedCount = 0;
            var camera = inViewport.GetCamera();
            
            foreach (var item in _planetsWithTransparencies)
            {
                // A camera-relative position packed to float; its length is the distance used for
                // culling.
                float3 position = camera.GetPositionEgo(item.Celestial).Pack();
                // Cull bodies by distance from back to front if they are too small to be visible
                bool skipBody = CullCheck(camera, item.Celestial, position.Length());

                if (skipBody)
                    continue;
                // Stores a copy carrying this frame's distance and position, leaving the list
                // entry unchanged.
                _bodiesSortedBackToFront[sortedCount++] = item with
                {
                    DistanceSquared = position.LengthSquared(),
                    Position = position
                };
            }

            //Sort by distance from camera, from furthest to closest
            Array.Sort(_bodiesSortedBackToFront, SortBodiesByDistance);

            // Stays true until one body is processed; it gates the single opening barrier and
            // tells the end of the method whether anything was drawn.
            bool isFirstTransition = true;
            foreach (var bodyNullable in _bodiesSortedBackToFront)
            {
                if (bodyNullable == null) break;
                var body = bodyNullable.Value;

                bool hasAtmosphericTransmittance = body.AtmosphericBody != null;
                bool hasRings = body.HasRings;

                if (!hasAtmosphericTransmittance && !hasRings)
                    continue;

                //Transition (only once)
                if (isFirstTransition)
                {
                    // Moves the target colour image to storage read/write once, before the first
                    // body's passes.
                    BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[1]);
                    barrierBatch.Add(_target.ColorImage, ImageBarrierInfo.Presets.StorageReadWriteC, 0); 
                    barrierBatch.SubmitAndFlush(inCommandBuffer);
                }

                //Render ring far side
                if (hasRings && GameSettings.ShowRings())
                {
                    _ringsRenderer.RenderRingFarSide(body.Celestial, inCommandBuffer, inViewport, frameIndex);
                    // After each pass all three targets get a barrier so the next pass sees its
                    // writes.
                    TransitionWriteTargets(inCommandBuffer);
                }
                //Render atmosphere and clouds
                if (hasAtmosphericTransmittance)
                {
                    if (_cloudRenderer != null)
                    {
                        // The shadow volume is updated before the atmosphere pass, which was
                        // linked to the cloud renderer through SetGodraysShadowVolume.
                        _cloudRenderer.UpdateShadowVolume(body.AtmosphericBody, inCommandBuffer, inViewport, frameIndex);
                    }

                    _atmosphereRenderer.RenderWithCompute(body, inCommandBuffer, inViewport, frameIndex);
                    TransitionWriteTargets(inCommandBuffer);

                    if (_cloudRenderer != null)
                    {
                        // Clouds reuse the atmosphere's LUT set and its data set, at the dynamic
                        // offset for this viewport, frame and body.
                        _cloudRenderer.RenderWithCompute(body.AtmosphericBody, inCommandBuffer, inViewport, frameIndex, frameNumber, 
                            _atmosphereRenderer.GetAtmosphereLutsDescriptorSet(), 
                            _atmosphereRenderer.GetAtmosphereDataSet(),
                            _atmosphereRenderer.GetAtmosphereDataDynamicOffset(inViewport.Index, frameIndex, body.AtmosphericBody));
                        TransitionWriteTargets(inCommandBuffer);
                    }
                }
                //Render ring near side
                if (hasRings && GameSettings.ShowRings())
                {
                    // The near side is drawn last, so it lands over this body's atmosphere and
                    // clouds.
                    _ringsRenderer.RenderRingNearSideAndVolumetrics(body.Celestial, inCommandBuffer, inViewport, frameIndex);
                    TransitionWriteTargets(inCommandBuffer);
                }
                isFirstTransition = false;
            }
            //If any planet was rendered, transition the target back so it can be sampled
            if(!isFirstTransition)
            {
                // Returns the target to a sampled-read state after all bodies; this is skipped
                // when nothing was drawn, so the image keeps its earlier state.
                BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[1]);
                barrierBatch.Add(_target.ColorImage, ImageBarrierInfo.Presets.SampledReadF, 0); //Transition to the optimal format for this image
                barrierBatch.SubmitAndFlush(inCommandBuffer);
            }
        }
        #endregion
        #region Rebuild
        /// <summary>
        /// The new targets are stored first because TransitionWriteTargets and the sub-renderers
        /// use them. Clouds and rings are then refreshed, created or disposed to match the current
        /// settings.
        /// </summary>
        public void RebuildFrameResources(RenderTarget target, RenderTarget transparenciesColor, RenderTarget transparenciesTransmittance)
        {
            _target = target;
            _transparenciesColor = transparenciesColor;
            _transparenciesTransmittance = transparenciesTransmittance;

            _atmosphereRenderer.UpdateTarget(_target, transparenciesColor, transparenciesTransmittance);
            _atmosphereRenderer.RebuildFrameResources();

            if (GameSettings.ShowClouds())
            {
                if (_cloudRenderer != null)
                {
                    _cloudRenderer.UpdateTarget(_target, transparenciesColor, transparenciesTransmittance);
                    _cloudRenderer.OnRebuildFrameResources();
                }
                else
                {
                    // Clouds were off before this point, so the renderer is built now against the
                    // new targets.
                    CreateCloudRenderer(_textureSystem, _cloudShadowsRenderer, transparenciesColor, transparenciesTransmittance);
                }
            }
            else
            {
                DisposeCloudRenderer();
            }
            // Set again because the cloud renderer may have been replaced or disposed just above,
            // so it can now be null.
            _atmosphereRenderer.SetGodraysShadowVolume(_cloudRenderer);

            if (GameSettings.ShowRings())
            {
                if (_ringRendererCreated)
                {
                    _ringsRenderer.RebuildFrameResources(_target, transparenciesColor, transparenciesTransmittance);
                }
                else if (_anyRings)
                {
                    // Built only if rings were found when the system was populated at
                    // construction.
                    CreateRingsRenderer(_textureSystem, transparenciesColor, transparenciesTransmittance);
                }
            }
            else
            {
                DisposeRingRenderer();
            }
        }
        /// <summary>
        /// Nulling the field makes the later null checks skip clouds.
        /// </summary>
        private void DisposeCloudRenderer()
        {
            if (_cloudRenderer != null)
            {
                _cloudRenderer.Dispose();
                _cloudRenderer = null;
            }
        }
        /// <summary>
        /// Clears the flag rather than the field, and that flag is what the ring checks test.
        /// </summary>
        private void DisposeRingRenderer()
        {
            if (_ringRendererCreated)
            {
                _ringsRenderer.Dispose();
                _ringRendererCreated = false;
            }
        }
        #endregion
        #region Helpers
        /// <summary>
        /// One batch of three barriers covers the main target and both transparency targets.
        /// </summary>
        public void TransitionWriteTargets(CommandBuffer inCommandBuffer)
        {
            BarrierBatch barrierBatch = new(stackalloc VkImageMemoryBarrier2[3]);

            barrierBatch.Add(_target.ColorImage, ImageBarrierInfo.Presets.StorageReadWriteC, 0);
            barrierBatch.Add(_transparenciesColor.ColorImage, ImageBarrierInfo.Presets.StorageReadWriteC, 0);
            barrierBatch.Add(_transparenciesTransmittance.ColorImage, ImageBarrierInfo.Presets.StorageReadWriteC, 0);
            barrierBatch.SubmitAndFlush(inCommandBuffer);
        }
        /// <summary>
        /// Either sub-renderer can be absent, so each is checked before it draws its UI.
        /// </summary>
        public void OnDrawUi(Camera camera)
        {
            if (_atmosphereRenderer != null) _atmosphereRenderer.OnDrawUi(camera, _planetsWithTransparencies);
            if (_cloudRenderer != null) _cloudRenderer.OnDrawUi(camera, _planetsWithTransparencies);
        }
        #endregion
    }
}
