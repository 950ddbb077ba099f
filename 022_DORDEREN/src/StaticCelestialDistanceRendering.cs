/*
 * Collects distant stars, and optionally the glints of small far-off vehicles, into per-viewport
 * instance lists and draws them with one instanced call. Each frame, UpdateRenderData walks the
 * current system's bodies and appends one InstanceData per visible star or glint to that
 * viewport's device vector for the frame index. UpdateDescriptorSets then repoints that frame's
 * storage-buffer descriptor when the vector reports it has moved. Run binds the pipeline and draws
 * 10 triangle-fan vertices per instance. Build must run first, because every ViewportData
 * allocates its sets from the layout it creates. All state is static and shared by every viewport.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Ellatix.Memory;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;

using Ellatix.Pointers;
using Ellatix.VulkanApi.Vma;
using Ellatix.Numerics;
using MathNet.Numerics;


namespace DORDEREN
{
    public static class StaticCelestialDistanceRendering
    {
        /// <summary>
        /// One entry per viewport, created by GetViewportData the first time an instance is added
        /// for it and removed only by Dispose.
        /// </summary>
        private static readonly Dictionary<Viewport, ViewportData> ViewportDataLookup = [];
        /// <summary>
        /// Set 1 of PipelineLayout: a single storage buffer at binding 0, read in the vertex stage.
        /// </summary>
        public static DescriptorSetLayoutEx DescriptorSetLayout;
        public static VkPipelineLayout PipelineLayout;
        public static VkPipeline Pipeline;

        /// <summary>
        /// Exponent for the power law in GetApparentSizeScale, computed once as a ratio of natural
        /// logarithms.
        /// </summary>
        private static readonly double AnchorExponent = Math.Log(10.0) / Math.Log(11.209);
        /// <summary>
        /// Natural log of the radius span from SHADOW_RADIUS_SMALL to SHADOW_RADIUS_LARGE, used to
        /// map a radius onto 0..1 on a log scale.
        /// </summary>
        private static readonly double ShadowLogRange = Math.Log(SHADOW_RADIUS_LARGE / SHADOW_RADIUS_SMALL);

        /// <summary>
        /// Bound once, when the type is initialised; GetDistantGlintFor looks up a vehicle's glint
        /// here by its hash.
        /// </summary>
        internal static SerializedCollection<DistantGlintReference> DistantGlints
            = ModLibrary.AllDistantGlints;

        //These scale factors are how many times bigger stars, planets, etc are drawn in space overall
        private const double EARTH_REF = 6371000.0;
        private const double EARTH_SCALE = 10.0;     // Earth drawn 10x kinematic radius
        private const double JUPITER_SCALE = 7.1412539e7;
        public const uint SPRITE_SIZE_SCALE = 100;
        //growth cap
        private const double MAX_SCALE = 30.0;
        private const double STELLAR_SCALE = 50.0;

        /// <summary>
        /// The two radii and two exponents are the end points of the log-scale interpolation in
        /// GetShadowExponent.
        /// </summary>
        private const double SHADOW_RADIUS_SMALL = 1e3; // 1 km -> exponent 2.0
        private const double SHADOW_RADIUS_LARGE = 7e7; // ~Jupiter radius -> exponent 1.0
        private const float SHADOW_EXP_LARGE = 1.0f;
        private const float SHADOW_EXP_SMALL = 2.0f;

        /// <summary>
        /// SpriteSphereBlend fades the sprite across 1 to 4 pixels of diameter, then fades the
        /// emissive term across 4 to 6 pixels.
        /// </summary>
        public const double SPRITE_START = 1.0;  // Start fading in pixels wide
        public const double SPRITE_END = 4.0;
        public const double EMISSION_END = 6.0;

        /// <summary>
        /// Glint width in pixels that every lerp in ComputeGlintMultiplier starts from, so a fully
        /// damped glint is still 3 pixels wide.
        /// </summary>
        private const double GLINT_MIN = 3.0;
        private const double GLINT_MIN_SHAPE = 0.0;
        private const double GLINT_MIN_SPECULAR = 0.0;
        /// <summary>
        /// Lower bound of the alignment factor, so a vehicle lit from behind keeps a quarter of its
        /// specular response.
        /// </summary>
        private const double GLINT_MIN_ALIGNMENT_SPEC = 0.25;

        /// <summary>
        /// Creates the descriptor set layout and pipeline layout and then the pipeline; it must run
        /// before any viewport data exists, since ViewportData allocates its sets from
        /// DescriptorSetLayout.
        /// </summary>
        public unsafe static void Build()
        {
            Renderer renderer = Program.GetRenderer();
            DeviceEx device = renderer.Device;

            VkDescriptorSetLayoutBinding inputBindingInternal = new()
            {
                Binding = 0,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.StorageBuffer,
                StageFlags = VkShaderStageFlags.Vertex,
            };

            DescriptorSetLayoutEx.CreateInfo inputSetInfo = new()
            {
                Bindings = new(ref inputBindingInternal),
            };

            DescriptorSetLayout = device.CreateDescriptorSetLayout(inputSetInfo);

            // Set 0 is the shared global bindings and set 1 holds this renderer's per-frame
            // instance buffer; Run binds them in the same order.
            ReadOnlySpan<VkDescriptorSetLayout> setLayouts = [GlobalShaderBindings.DescriptorSetLayout, DescriptorSetLayout];

            PipelineLayout = device.CreatePipelineLayout(setLayouts);

            BuildPipeline();


        }

        /// <summary>
        /// Returns the viewport's data, creating and caching it on first use, so GPU resources
        /// exist only for viewports that have received an instance.
        /// </summary>
        private static ViewportData GetViewportData(Viewport viewport)
        {
            if (ViewportDataLookup.TryGetValue(viewport, out ViewportData? viewportData))
                return viewportData;

            viewportData = new ViewportData(DescriptorSetLayout);
            ViewportDataLookup.Add(viewport, viewportData);
            return viewportData;
        }

        /// <summary>
        /// Lookup without creation, so per-frame calls on a viewport that never had instances do
        /// nothing.
        /// </summary>
        private static ViewportData? TryGetViewportData(Viewport viewport)
        {
            if (ViewportDataLookup.TryGetValue(viewport, out ViewportData? viewportData))
                return viewportData;

            return null;
        }

        /// <summary>
        /// Builds the graphics pipeline against the existing PipelineLayout; Rebuild calls it again
        /// without touching the layouts.
        /// </summary>
        public unsafe static void BuildPipeline()
        {
            ShaderReference vertexShader = ModLibrary.Get<ShaderReference>("StaticCelestialDistanceVert");
            ShaderReference fragmentShader = ModLibrary.Get<ShaderReference>("StaticCelestialDistanceFrag");
            // Both stages enter at "main"; the pointers refer to stack memory and are valid only
            // until CreateGraphicsPipeline returns.
            var shaderStageInfos = stackalloc VkPipelineShaderStageCreateInfo[]
            {
                new() { Name = "main"u8.AsPointer(), Module = vertexShader.Shader.Value, Stage = vertexShader.Stage },
                new() { Name = "main"u8.AsPointer(), Module = fragmentShader.Shader.Value, Stage = fragmentShader.Stage },
            };

            var shaderStages = new Span<VkPipelineShaderStageCreateInfo>(shaderStageInfos, 2);

            // A triangle fan with no vertex input: Run draws 10 vertices per instance, so the
            // vertex shader has no vertex attributes and only the storage buffer at set 1 and the
            // built-in indices to work from.
            VkPipelineInputAssemblyStateCreateInfo inputStateInfo = new()
            {
                Topology = VkPrimitiveTopology.TriangleFan,
            };

            // Back faces are culled with clockwise as the front face, so the fan the shader emits
            // has to wind clockwise on screen or it is discarded.
            VkPipelineRasterizationStateCreateInfo rasterizationStateInfo = new()
            {
                CullMode = VkCullModeFlags.Back,
                FrontFace = VkFrontFace.Clockwise,
                PolygonMode = VkPolygonMode.Fill,
                LineWidth = 1,
            };

            var pipelineInfo = new VkGraphicsPipelineCreateInfo()
            {
                Layout = PipelineLayout,
                Subpass = 0,
                StageCount = shaderStages.Length,
                Stages = shaderStages.AsPointer(),
                DynamicState = (VkPipelineDynamicStateCreateInfo*)Program.GetRenderer().DynamicStateInfo,
                ViewportState = (VkPipelineViewportStateCreateInfo*)Program.GetRenderer().ViewportState,
                VertexInputState = (VkPipelineVertexInputStateCreateInfo*)new VertexInput(0, 0),
                InputAssemblyState = &inputStateInfo,
                RasterizationState = &rasterizationStateInfo,
                DepthStencilState = (VkPipelineDepthStencilStateCreateInfo*)RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                ColorBlendState = (VkPipelineColorBlendStateCreateInfo*)Presets.BlendState.BlendColorAlpha,
            };

            // Lets the offscreen target fill in its part of the create info before the pipeline is
            // created.
            Program.OffscreenTarget.SetupGraphicsPipeline(ref pipelineInfo);

            Pipeline = Program.GetRenderer().Device.CreateGraphicsPipeline(default, pipelineInfo);
        }

        /// <summary>
        /// Replaces only the pipeline; descriptor layouts and per-viewport buffers stay valid
        /// because PipelineLayout is reused.
        /// </summary>
        public static void Rebuild()
        {
            Renderer renderer = Program.GetRenderer();

            renderer.Device.DestroyPipeline(Pipeline);
            BuildPipeline();
        }

        /// <summary>
        /// Releases per-viewport resources first, whose sets came from DescriptorSetLayout, then
        /// the pipeline, pipeline layout and descriptor set layout.
        /// </summary>
        public static void Dispose()
        {
            Renderer renderer = Program.GetRenderer();

            foreach (KeyValuePair<Viewport, ViewportData> pair in ViewportDataLookup)
            {
                pair.Value.Dispose();
            }
            ViewportDataLookup.Clear();

            renderer.Device.DestroyPipeline(Pipeline);
            renderer.Device.DestroyPipelineLayout(PipelineLayout);
            renderer.Device.DestroyDescriptorSetLayout(DescriptorSetLayout);
        }

        /// <summary>
        /// Explicit offsets fix the byte layout of one element in the storage buffer: position at
        /// 0, colour at 16 and ScalePixel at 28, directly after the colour's three floats.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct InstanceData : IComparable<InstanceData>
        {
            [FieldOffset(0)]
            public float3 PositionEgo;
            [FieldOffset(16)]
            public float3 Color;
            [FieldOffset(28)]
            public float ScalePixel;

            /// <summary>
            /// Compare and CompareTo both order by ScalePixel.
            /// </summary>
            public int Compare(InstanceData otherInstanceData) => CompareSize(this, otherInstanceData);

            /// <summary>
            /// Subtracts squared lengths the other way round, so the farther instance sorts first;
            /// differences smaller than 1 in magnitude truncate to 0 and compare equal.
            /// </summary>
            public static int CompareDistance(InstanceData inInstanceData, InstanceData otherInstanceData)
            {
                float inDistanceSquared = inInstanceData.PositionEgo.LengthSquared();
                float otherDistanceSquared = otherInstanceData.PositionEgo.LengthSquared();

                float diff = otherDistanceSquared - inDistanceSquared;
                return (int)diff;
            }

            /// <summary>
            /// Truncates the float difference to int, so for example 2.7 against 2.2 gives 0.5,
            /// which becomes 0.
            /// </summary>
            private static int CompareSize(InstanceData inInstanceData, InstanceData otherInstanceData)
            {
                float scale = inInstanceData.ScalePixel - otherInstanceData.ScalePixel;
                return (int)scale;
            }

            public int CompareTo(InstanceData other) => CompareSize(this, other);
        }

        /// <summary>
        /// Interpolates from 2.0 at 1 km down to 1.0 at 7e7 m on a log scale. For example, 264575
        /// m, the geometric mean of the two radii, gives t = 0.5 and exponent 1.5. Radii outside
        /// the range clamp to the nearest end.
        /// </summary>
        private static float GetShadowExponent(double meanRadiusMeters)
        {
            const double radiusMin = SHADOW_RADIUS_SMALL; // 1 km, smallest body

            double t = Math.Clamp(Math.Log(Math.Max(meanRadiusMeters, radiusMin) / radiusMin) / ShadowLogRange, 0.0, 1.0);
            return (float)(SHADOW_EXP_SMALL + t * (SHADOW_EXP_LARGE - SHADOW_EXP_SMALL));
        }

        /// <summary>
        /// Power law anchored at Earth's radius: a body with radius EARTH_REF gets exactly
        /// EARTH_SCALE, 10. The result is clamped between the family minimum and MAX_SCALE, so a
        /// planetary body never drops below 5.
        /// </summary>
        private static double GetApparentSizeScale(IOrbiter celestial)
        {
            // Anchored at Earth: EarthScale at Earth's radius
            double scale = EARTH_SCALE * Math.Pow(celestial.MeanRadius / EARTH_REF, AnchorExponent);

            // Each family gets its own minimum scale.
            int family = celestial switch
            {
                PlanetaryBody => 5,
                InterstellarComet or PeriodicComet => 3,
                Comet => 2,
                Vehicle => 3,
                _ => 1,
            };
            // The family number serves as the lower clamp bound; every family value is below
            // MAX_SCALE, so the clamp bounds stay ordered.
            return Math.Clamp(scale, family, MAX_SCALE);
        }

        /// <summary>
        /// Hermite smoothstep: 0 at or below a, 1 at or above b, and 3t² − 2t³ between. For
        /// example, the midpoint gives 0.5.
        /// </summary>
        private static double SmoothStep(double a, double b, double x)
        {
            double t = Math.Clamp((x - a) / (b - a), 0.0, 1.0);
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// For a diameter of 2.5 px, spriteBase is 1 − smoothstep(0.5) = 0.5 and emissive is 1. At
        /// 4 px or more, spriteBase is 0, and at 6 px or more, emissive is also 0.
        /// </summary>
        public static (double spriteBase, double emissive) SpriteSphereBlend(
            double pixelDiameter,
            double spriteStart = SPRITE_START,
            double spriteEnd = SPRITE_END,
            double emissionEnd = EMISSION_END)
        {
            // sprite fades out as body grows
            double spriteBase = 1.0 - SmoothStep(spriteStart, spriteEnd, pixelDiameter);
            // emissive (sun) keeps flattening after base is gone
            double emissive = 1.0 - SmoothStep(spriteEnd, emissionEnd, pixelDiameter);
            return (spriteBase, emissive);
        }

        /// <summary>
        /// Only vehicles with a glint hash get a glint; the result is also null when the hash has
        /// no entry in DistantGlints.
        /// </summary>
        private static DistantGlintReference? GetDistantGlintFor(IOrbiter celestial)
        {
            if (celestial is not Vehicle vehicle || vehicle.DistantGlintHash == null)
                return null;

            return DistantGlints.Find((KeyHash)vehicle.DistantGlintHash);
        }

        /// <summary>
        /// Projects the vehicle's body X axis onto the camera's forward/right plane and its Y axis
        /// onto the camera's up/right plane, then sums the two angles. The sum lies in (−2π, 2π),
        /// so one added 2π after the remainder is enough to land in [0, 360) degrees.
        /// </summary>
        private static double ComputeGlintAngleDegrees(Vehicle vehicle, double3 cameraForward, double3 cameraRight, double3 cameraUp)
        {
            doubleQuat bodyToEcl = vehicle.GetBodyFixed2Ecl();
            double3 bodyForwardInEcl = Double3Ex.Transform(double3.UnitX, bodyToEcl);
            double3 bodyRightInEcl = Double3Ex.Transform(double3.UnitY, bodyToEcl);
            double angleRight = Math.Atan2(double3.Dot(cameraRight, bodyForwardInEcl), double3.Dot(cameraForward, bodyForwardInEcl));
            double angleUp = Math.Atan2(double3.Dot(cameraRight, bodyRightInEcl), double3.Dot(cameraUp, bodyRightInEcl));

            double angle = (angleRight + angleUp) % (2.0 * Math.PI);
            if (angle < 0.0)
                angle += 2.0 * Math.PI;

            return angle * (180.0 / Math.PI);
        }

        /// <summary>
        /// Builds a glint width in pixels. The curve shape, specular response and sun alignment
        /// form a 0-based multiplier that lerps from GLINT_MIN to MaxGlint. Lit fraction, distance
        /// falloff and atmosphere then each pull the width back towards GLINT_MIN. For example, an
        /// occluded vehicle has litFraction 0, so the width becomes 3, and the later lerps between
        /// 3 and 3 keep it there.
        /// </summary>
        private static double ComputeGlintMultiplier(DistantGlintReference glint, double angleDegrees, double3 positionEgo, double3 sunPositionEgo, double litFraction, double distance, double atmosphereTransmittance)
        {
            double multiplier = 1.0;

            // The angle is scaled by the configured sample multiplier and wrapped into [0, 360),
            // because C# % keeps the sign of a negative dividend.
            double sampleAngle = angleDegrees * DistantGlintSettings.RotationSampleMultiplier;
            sampleAngle %= 360.0;
            if (sampleAngle < 0.0) sampleAngle += 360.0;

            double irregularity = double.Max(glint.ActiveIrregularityCurve.Evaluate(sampleAngle), GLINT_MIN_SHAPE);
            multiplier *= irregularity;

            double specular = double.Max(glint.ActiveSpecularCurve.Evaluate(sampleAngle), GLINT_MIN_SPECULAR);

            // viewDir points from the object to the ego origin, and sunDir from the object to the
            // sun. Their clamped cosine, raised to GlintShininess, is largest when the sun sits
            // behind the camera as seen from the object.
            double3 viewDir = Double3Ex.NormalizeOrZero(-positionEgo);
            double3 sunDir = Double3Ex.NormalizeOrZero(sunPositionEgo - positionEgo);
            double cosAngle = double.Max(double3.Dot(sunDir, viewDir), 0.0);
            double alignment = double.Pow(cosAngle, DistantGlintSettings.GlintShininess);
            double alignmentSpec = double.Lerp(GLINT_MIN_ALIGNMENT_SPEC, 1.0, alignment);

            multiplier *= alignmentSpec * specular;

            double maxGlint = double.Lerp(GLINT_MIN, DistantGlintSettings.MaxGlint, multiplier);
            maxGlint = double.Lerp(GLINT_MIN, maxGlint, double.Clamp(litFraction, 0.0, 1.0));

            double distanceFalloff = DistantGlintSettings.EvaluateDistanceFalloff(distance);
            maxGlint = double.Lerp(GLINT_MIN, maxGlint, distanceFalloff);

            // Atmosphere damping: lower transmittance flattens the glint, weighted by the
            // configured attenuation (0 ignores the atmosphere).
            double withAtmosphere = double.Lerp(1.0, atmosphereTransmittance, DistantGlintSettings.AtmosphereAttenuation);
            maxGlint = double.Lerp(GLINT_MIN, maxGlint, withAtmosphere);

            return maxGlint;
        }

        // Average RGB transmission through the camera's nearby body's atmosphere for a
        // ray travelling along positionEgo (ego origin to the object). 1.0 when there is
        // no atmospheric body nearby.
        private static double ComputeGlintAtmosphereTransmittance(Camera camera, double3 positionEgo)
        {
            if (camera.NearbyCelestial is not AtmosphericBody atmosphericBody)
                return 1.0;

            double3 bodyToCamera = camera.GetPositionEgo(atmosphericBody);
            double3 zenithInEgo = Double3Ex.NormalizeOrZero(-bodyToCamera);
            double3 toObject = Double3Ex.NormalizeOrZero(positionEgo);
            float cosAngle = (float)double3.Dot(zenithInEgo, toObject);

            double3 origin = bodyToCamera;
            float3 transmittance = atmosphericBody.GetAtmosphereTransmittance(
                float3.Pack(ref origin),
                cosAngle
            );

            return (transmittance.X + transmittance.Y + transmittance.Z) / 3.0;
        }

        /// <summary>
        /// The viewport's instances of this frame: each star farther than SunRenderer draws its
        /// sphere is a disc in its direction, as wide as it looks, and a sprite of up to SPRITE_END
        /// pixels while it is smaller (SpriteSphereBlend); it shines in its colour twenty times
        /// over, as bright as the Sun's surface shader draws the near sphere. While the settings
        /// show distant glints, each vehicle with a glint that looks smaller than SPRITE_END
        /// pixels is a disc of the Sun's light as wide as its glint (AddGlint).
        /// </summary>
        public static void UpdateRenderData(Viewport viewport, int frameIndex)
        {
            Camera camera = viewport.GetCamera();
            bool glints = GameSettings.ShowDistantGlints();
            // Vehicles are handled before the star test. A vehicle that is not a StellarBody adds
            // at most a glint and is then skipped by the continue.
            foreach (var body in Universe.CurrentSystem.All.AsSpan())
            {
                if (body is Vehicle vehicle && glints)
                    AddGlint(viewport, frameIndex, camera, vehicle);
                if (body is not StellarBody star)
                    continue;

                double3 positionEgo = camera.GetPositionEgo(star);
                double distance = positionEgo.Length();
                // Stars closer than SunRenderer.StartShowingDist are left out here.
                if (distance < Rendering.Sun.SunRenderer.StartShowingDist)
                    continue;

                double pixelDiameter = camera.GetObjectDiameterPixels(2.0 * star.MeanRadius, distance);
                var (spriteBase, _) = SpriteSphereBlend(pixelDiameter);
                InstanceData instance = new()
                {
                    PositionEgo = (float3)positionEgo,
                    Color = star.GetColor() * 20f,
                    ScalePixel = (float)Math.Max(pixelDiameter, spriteBase * SPRITE_END),
                };
                // Appends the instance's 32 bytes to this frame's vector, creating the viewport's
                // data on the first instance.
                GetViewportData(viewport).InstancesDevice[frameIndex].Add(MemoryMarshal.AsBytes(new ReadOnlySpan<InstanceData>(in instance)));
            }
        }

        /// <summary>
        /// The vehicle's glint: its angle curves sampled at its turn to the camera, lit unless its
        /// parent shades it from the Sun, faded with distance and through the atmosphere, shown
        /// in place of the vehicle while the vehicle looks smaller than the sprite.
        /// </summary>
        private static void AddGlint(Viewport viewport, int frameIndex, Camera camera, Vehicle vehicle)
        {
            // Needs both a glint entry for the vehicle and a world sun; without either, nothing is
            // added.
            if (GetDistantGlintFor(vehicle) is not { } glint || Universe.CurrentSystem.GetWorldSun() is not { } sun)
                return;

            double3 positionEgo = camera.GetPositionEgo(vehicle);
            double distance = positionEgo.Length();
            double pixelDiameter = camera.GetObjectDiameterPixels(2.0 * vehicle.MeanRadius, distance);
            var (spriteBase, _) = SpriteSphereBlend(pixelDiameter);
            // A vehicle 4 px wide or wider already has spriteBase 0, so it gets no glint.
            if (spriteBase <= 0.0)
                return;

            double angle = ComputeGlintAngleDegrees(vehicle, camera.GetForwardEcl(), camera.GetRightEcl(), camera.GetUpEcl());
            // Shadowing is all or nothing: IsOccluded gives either 0 or 1.
            double litFraction = IsOccluded(vehicle) ? 0.0 : 1.0;
            double glintPixels = ComputeGlintMultiplier(glint, angle, positionEgo, camera.GetPositionEgo(sun), litFraction, distance,
                ComputeGlintAtmosphereTransmittance(camera, positionEgo));
            InstanceData instance = new()
            {
                PositionEgo = (float3)positionEgo,
                Color = sun.GetColor(),
                ScalePixel = (float)Math.Max(pixelDiameter, spriteBase * glintPixels),
            };
            GetViewportData(viewport).InstancesDevice[frameIndex].Add(MemoryMarshal.AsBytes(new ReadOnlySpan<InstanceData>(in instance)));
        }

        /// <summary>
        /// Must run after UpdateRenderData for the same frame and before Run, so the set points at
        /// the buffer the vector holds after any appends.
        /// </summary>
        public static void UpdateDescriptorSets(Viewport viewport, int frameIndex)
        {
            TryGetViewportData(viewport)?.UpdateDescriptorSets(frameIndex);
        }

        /// <summary>
        /// Draws nothing when the viewport has no data or no instances for this frame. Set 0 takes
        /// one dynamic offset chosen by the viewport's index.
        /// </summary>
        public static void Run(CommandBuffer inCommandBuffer, Viewport inViewport, int inFrameIndex)
        {
            ViewportData? viewportData = TryGetViewportData(inViewport);
            if (viewportData == null || (int)viewportData.InstancesDevice[inFrameIndex].ElementCount <= 0)
                return;

            using GpuRegion region = inCommandBuffer.TagRegion(Profiler.GpuTag.CelestialDistance);

            inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);
            Program.SetViewport(inCommandBuffer);


            inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0, [GlobalShaderBindings.DescriptorSet, viewportData.DescriptorSets[inFrameIndex]], stackalloc ByteSize32[] { (ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index) });
            // One draw covers every instance, with 10 fan vertices each.
            inCommandBuffer.Draw(10, (int)viewportData.InstancesDevice[inFrameIndex].ElementCount);

        }

        /// <summary>
        /// Empties the frame slot of every viewport. UpdateRenderData only appends, so without
        /// this, instances from an earlier use of the slot would be drawn again.
        /// </summary>
        public static void ClearFrameData(int frameIndex)
        {
            foreach (KeyValuePair<Viewport, ViewportData> pair in ViewportDataLookup)
            {
                pair.Value.ClearFrameData(frameIndex);
            }

        }

        /// <summary>
        /// Per-viewport GPU state, one slot per frame in flight: an instance vector, a descriptor
        /// set pointing at it, and the FullLastFrameMoved value last written into that set.
        /// </summary>
        private class ViewportData : IDisposable
        {
            public DeviceVector[] InstancesDevice;
            public DescriptorPoolEx DescriptorPool;
            public VkDescriptorSet[] DescriptorSets;
            public ulong[] LastFrameUpdated;

            public unsafe ViewportData(DescriptorSetLayoutEx descriptorSetLayout)
            {
                Renderer renderer = Program.GetRenderer();
                DeviceEx device = renderer.Device;
                int maxFrames = renderer.MaxFramesInFlight;
                LastFrameUpdated = new ulong[maxFrames];
                InstancesDevice = new DeviceVector[maxFrames];
                for (int i = 0; i < maxFrames; i++)
                {
                    // Each vector starts with room for 2 InstanceData elements.
                    InstancesDevice[i] = new DeviceVector(ByteSize.Of<InstanceData>(), (ElementCount)2);
                }

                // The pool holds exactly one set per frame in flight, each with one storage-buffer
                // descriptor, matching the sets allocated below.
                VkDescriptorPoolSize poolSize = new()
                {
                    Type = VkDescriptorType.StorageBuffer,
                    DescriptorCount = maxFrames,
                };

                DescriptorPool = device.CreateDescriptorPool(new()
                {
                    MaxSets = maxFrames,
                    PoolSizes = new(ref poolSize),
                });

                DescriptorSets = new VkDescriptorSet[maxFrames];

                // Each set is written once at creation so it is valid before any
                // UpdateDescriptorSets call.
                for (int i = 0; i < maxFrames; i++)
                {
                    DescriptorSets[i] = renderer.Device.AllocateDescriptorSet(DescriptorPool, descriptorSetLayout);
                    VkDescriptorBufferInfo bufferInfo = InstancesDevice[i].VkDescriptorBufferInfo;
                    VkWriteDescriptorSet write = new()
                    {
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DstBinding = 0,
                        DescriptorCount = 1,
                        DstSet = DescriptorSets[i],
                        BufferInfo = &bufferInfo,
                    };

                    Program.GetRenderer().Device.UpdateDescriptorSets(new(in write));
                }
            }

            /// <summary>
            /// Rewrites the set only when the vector's FullLastFrameMoved is later than the value
            /// stored at the last rewrite, then stores the new value. The stored values start at 0.
            /// </summary>
            public unsafe void UpdateDescriptorSets(int frameIndex)
            {
                if (LastFrameUpdated[frameIndex] < InstancesDevice[frameIndex].FullLastFrameMoved)
                {
                    VkDescriptorBufferInfo bufferInfo = InstancesDevice[frameIndex].VkDescriptorBufferInfo;
                    VkWriteDescriptorSet write = new()
                    {
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DstBinding = 0,
                        DescriptorCount = 1,
                        DstSet = DescriptorSets[frameIndex],
                        BufferInfo = &bufferInfo,
                    };

                    Program.GetRenderer().Device.UpdateDescriptorSets(new(in write));

                    LastFrameUpdated[frameIndex] = InstancesDevice[frameIndex].FullLastFrameMoved;
                }
            }

            public void ClearFrameData(int frameIndex)
            {
                InstancesDevice[frameIndex].Clear();
            }

            /// <summary>
            /// Disposes the vectors, then destroys the pool, which also releases the sets allocated
            /// from it.
            /// </summary>
            public void Dispose()
            {
                GC.SuppressFinalize(this);

                for (int i = 0; i < InstancesDevice.Length; i++)
                {
                    InstancesDevice[i].Dispose();
                }

                Program.GetRenderer().Device.DestroyDescriptorPool(DescriptorPool);
            }
        }

        /// <summary>
        /// Casts a ray from the sun towards the child and reports a shadow when the ray hits the
        /// parent's bounding sphere before covering the sun-to-child distance. A child whose parent
        /// is a star, or which sits at the sun's position, counts as lit.
        /// </summary>
        private static bool IsOccluded(IOrbiter child)
        {
            IParentBody parent = child.Parent!;

            if (parent is StellarBody)
                return false;
            StellarBody sun = Universe.CurrentSystem.GetWorldSun();

            double3 toSunVector = child.GetPositionEcl() - sun.GetPositionEcl();

            if (Double3Ex.IsNearlyZero(toSunVector))
                return false;

            Ray r = new Ray(sun.GetPositionEcl(), Double3Ex.Normalized(toSunVector));
            BoundingSphere3D b = new BoundingSphere3D(parent.GetPositionEcl(), parent.MeanRadius);
            // Only the hit distance matters here; the startInside flag is not consulted.
            if (r.Raycast(b, out double castTime, out bool startInside) && castTime < toSunVector.Length())
                return true;

            return false;
        }
    }
}
