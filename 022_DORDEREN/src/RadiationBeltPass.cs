/*
 * Draws the trapped-particle belts of up to eight bodies in the current system as blended volumes
 * over the offscreen color image. Build creates the pipeline layout and then the pipeline; Rebuild
 * replaces only the pipeline, and Dispose destroys both. Each frame, Run asks TryBuildVolumeData
 * about every body with belts. That method packs belt shells, relative peaks, fade decades,
 * magnetic axes and solar-wind direction into one push-constant block. Run then begins rendering
 * once and issues one fullscreen-triangle draw per volume, while the fragment shader samples scene
 * depth through the second descriptor set.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;

namespace DORDEREN;

/// <summary>
/// Ray-marches each body's trapped-particle belts in a fullscreen pass, blended over the offscreen color target.
/// Map view only.
/// </summary>
public static class RadiationBeltPass {
    /// <summary>
    /// PipelineLayout is created in Build and kept across pipeline rebuilds. Pipeline is created
    /// against it, so Build must run before BuildPipeline or Rebuild is used.
    /// </summary>
    public static VkPipelineLayout PipelineLayout;
    public static VkPipeline Pipeline;

    /// <summary>
    /// Shader belt slots per body volume; belts beyond this are not drawn.
    /// </summary>
    private const int MAX_BELTS = 4;

    /// <summary>the fullscreen triangle — no vertex buffer</summary>
    private const int VERTEX_COUNT = 3;

    /// <summary>
    /// Body volumes per pass; bodies beyond this are skipped.
    /// </summary>
    private const int MAX_VOLUMES = 8;

    /// <summary>
    /// Decades of falloff used when there is no cosmic background dose rate to fade into.
    /// </summary>
    private const double FALLBACK_DOSE_DECADES = 2.0;

    /// <summary>Projected radius, in pixels, below which a body's volume is skipped</summary>
    private const double MIN_SCREEN_RADIUS_PIXELS = 1.0;

    /// <summary>
    /// Run does not check the camera mode or either flag itself, so this gate is the only place
    /// those conditions are tested.
    /// </summary>
    public static bool ShouldRun(IViewport viewport) {
        return viewport.Mode == CameraMode.Map && Program.DrawUI && MagnetosphereOverlay.Show;
    }

    public static void Build() {
        // The range covers exactly one RadiationBeltVolumeData and is visible to both stages,
        // which matches the single PushConstants call per draw in Run.
        var pushConstantRange = new VkPushConstantRange {
            StageFlags  = VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment,
            Offset      = (ByteSize32)ByteSize.Zero,
            Size        = (ByteSize32)ByteSize.Of<RadiationBeltVolumeData>()
        };

        // global bindings at set 0, the GridPass scene-depth set at 1
        var descriptorLayouts = new InlineArray2<VkDescriptorSetLayout>();
        // Begin binds the sets at these same indices, so reordering here requires the same change
        // there.
        descriptorLayouts[0] = GlobalShaderBindings.DescriptorSetLayout;
        descriptorLayouts[1] = GridPass.SceneDepthDescriptorSetLayout;

        var renderer = Program.GetRenderer();
        PipelineLayout = renderer.Device.CreatePipelineLayout(descriptorLayouts, [pushConstantRange]);

        BuildPipeline();
    }

    public static unsafe void BuildPipeline() {
        var device   = ((Core.DORDERENDeviceContextEx)Program.GetRenderer()).Device;
        var vertex   = ModLibrary.Get<ShaderReference>("RadiationBeltVert");
        var fragment = ModLibrary.Get<ShaderReference>("RadiationBeltFrag");

        // The stage descriptions live on the stack and are referenced by pointer from createInfo,
        // so they must stay in scope until CreateGraphicsPipeline returns.
        var shaderStages = stackalloc VkPipelineShaderStageCreateInfo[2] {
            new() {
                Name = "main"u8.AsPointer(),
                Module = vertex.Shader!.Value,
                Stage = vertex.Stage,
            },
            new() {
                Name = "main"u8.AsPointer(),
                Module = fragment.Shader!.Value,
                Stage = fragment.Stage,
            }
        };
        var shaderStageSpan = new Span<VkPipelineShaderStageCreateInfo>(shaderStages, 2);

        // fullscreen triangle generated in the vertex shader — nothing to bind
        var inputAssembly = new VkPipelineInputAssemblyStateCreateInfo {
            Topology = VkPrimitiveTopology.TriangleList
        };

        // With culling off, the fullscreen triangle draws whatever its winding. Depth clamping
        // keeps it from being clipped against the near or far plane.
        var rasterization = new VkPipelineRasterizationStateCreateInfo {
            CullMode         = VkCullModeFlags.None,
            DepthClampEnable = true,
            FrontFace        = VkFrontFace.CounterClockwise,
            PolygonMode      = VkPolygonMode.Fill,
            LineWidth        = 1.0f,
        };

        var multisample = new VkPipelineMultisampleStateCreateInfo {
            RasterizationSamples = VkSampleCountFlags.Count1
        };

        // The blend state is taken from GridPass, so both passes composite onto the color target
        // the same way.
        var colorBlendAttachment = GridPass.PremultipliedOver;

        var colorBlend = new VkPipelineColorBlendStateCreateInfo {
            AttachmentCount = 1,
            Attachments     = &colorBlendAttachment,
        };

        var colorFormat = Program.OffscreenTarget.ColorImage.Format;
        // The color format is read from the offscreen target when the pipeline is built, and no
        // depth or stencil format is declared, matching the single-attachment rendering scope that
        // Begin opens.
        var renderingInfo = new VkPipelineRenderingCreateInfo {
            ColorAttachmentCount    = 1,
            ColorAttachmentFormats  = &colorFormat,
            DepthAttachmentFormat   = VkFormat.Undefined,
            StencilAttachmentFormat = VkFormat.Undefined,
            ViewMask                = 0,
        };

        // RenderPass is null because the pipeline targets dynamic rendering through the chained
        // renderingInfo, and no vertex input state is declared because the triangle's vertices
        // come from the vertex shader.
        var createInfo = new VkGraphicsPipelineCreateInfo {
            Layout             = PipelineLayout,
            Next               = &renderingInfo,
            RenderPass         = VkRenderPass.NullHandle,
            StageCount         = shaderStageSpan.Length,
            Stages             = shaderStages,
            DynamicState       = Program.GetRenderer().DynamicStateInfo,
            ViewportState      = Program.GetRenderer().ViewportState,
            VertexInputState   = new VertexInput(0, 0),
            InputAssemblyState = &inputAssembly,
            RasterizationState = &rasterization,
            DepthStencilState  = RenderingPresets.ReverseZDepthStencil.NoDepthTest,
            ColorBlendState    = &colorBlend,
            MultisampleState   = &multisample
        };

        Pipeline = device.CreateGraphicsPipeline(PipelineCaches.Shared, createInfo);
    }

    /// <summary>
    /// Only the pipeline is recreated. The layout from Build is reused, so a rebuild picks up new
    /// shaders or a new offscreen color format.
    /// </summary>
    public static void Rebuild() {
        var renderer = Program.GetRenderer();
        renderer.Device.DestroyPipeline(Pipeline);

        BuildPipeline();
    }

    /// <summary>
    /// Both handles are destroyed here, so Build has to run again before the next Run.
    /// </summary>
    public static void Dispose() {
        var renderer = Program.GetRenderer();
        renderer.Device.DestroyPipelineLayout(PipelineLayout);
        renderer.Device.DestroyPipeline(Pipeline);
    }

    /// <summary>Builds one body's volume data; false when no belt is visible or the volume is under a pixel on screen.</summary>
    private static bool TryBuildVolumeData(Camera camera, Celestial body, MagnetosphereReference magnetosphere, out RadiationBeltVolumeData data) {
        data = default;

        // Belts beyond MAX_BELTS are ignored, and only the first nBelts slots of each span are
        // filled below.
        int nBelts = Math.Min(magnetosphere.Belts.Count, MAX_BELTS);

        Span<float>  lShells         = stackalloc float[MAX_BELTS];
        Span<float>  lWidths         = stackalloc float[MAX_BELTS];
        Span<float>  peaks           = stackalloc float[MAX_BELTS];
        Span<double> trappedPeakFlux = stackalloc double[MAX_BELTS];

        SolarWind solarWind = Radiation.ComputeSolarWind(body, double.NaN);
        // maxL finds the outermost belt. Every belt at exactly that L gets the solar-wind
        // OuterBeltScale, so two belts sharing the largest L are both scaled.
        double maxL = double.NegativeInfinity;
        for (int i = 0; i < nBelts; i++) {
            maxL = Math.Max(maxL, magnetosphere.Belts[i].L);
        }

        // silicaFloorRate ends up as the largest scaled peak and later normalizes every belt's
        // peak, so the strongest belt gets 1.
        double silicaFloorRate = 0d;
        for (int i = 0; i < nBelts; i++) {
            RadiationBeltReference belt = magnetosphere.Belts[i];
            ref double trappedPeak = ref trappedPeakFlux[i];
            SievertsPerSecond peakDose = belt.PeakDoseRate.InSievertsPerSecond();
            // For example, an outermost belt with a 2e-6 Sv/s peak and an OuterBeltScale of 1.5
            // gives 3e-6, while the inner belts keep their own peaks.
            trappedPeak = peakDose.Value() * ((belt.L == maxL) ? solarWind.OuterBeltScale : 1d);
            silicaFloorRate = Math.Max(silicaFloorRate, trappedPeakFlux[i]);
        }

        // The negated comparison rejects NaN as well as zero; with no positive peak there is
        // nothing to draw.
        if (!(silicaFloorRate > 0)) {
            return false;
        }

        SievertsPerSecond cosmicDoseRate = Radiation.ComputeCosmicDoseRate(body.GetPositionEcl());
        // dropDecades is how many orders of magnitude the strongest peak sits above the cosmic
        // background rate. A peak of 1e-3 over a cosmic rate of 1e-7 gives 4 decades; a
        // non-positive cosmic rate falls back to 2.
        double dropDecades = cosmicDoseRate > 0
            ? Math.Log10(silicaFloorRate / cosmicDoseRate.Value())
            : FALLBACK_DOSE_DECADES;

        // A background at or above the strongest peak gives zero or negative decades and skips the
        // body, and NaN is rejected too.
        if (!(dropDecades > 0)) {
            return false;
        }

        // normFluxCutoff is the background as a fraction of the strongest peak, so 4 decades gives
        // 1e-4.
        double normFluxCutoff = Math.Pow(10.0, -dropDecades);
        double belt4FluxCutoff = 0.0;
        for (int i = 0; i < nBelts; i++) {
            RadiationBeltReference belt = magnetosphere.Belts[i];
            double fluxFraction = trappedPeakFlux[i] / silicaFloorRate;
            lShells[i] = (float)belt.L;
            lWidths[i] = (float)belt.Width;
            peaks[i]   = (float)fluxFraction;

            // For a belt above the cutoff, L + width·sqrt(ln(fraction/cutoff)) is where
            // fraction·exp(−((x−L)/width)²) drops to the cutoff. The largest such value over all
            // belts bounds the drawn extent in body radii. For example, fraction 1, cutoff 1e-4, L
            // 4 and width 1 give 4 + sqrt(9.21) ≈ 7.03.
            if (fluxFraction > normFluxCutoff) {
                belt4FluxCutoff = Math.Max(belt4FluxCutoff, belt.L + (belt.Width * Math.Sqrt(Math.Log(fluxFraction / normFluxCutoff))));
            }
        }

        // The volume center is the body's camera-relative position plus the dipole offset rotated
        // by the body's rotation. The magnetic axes come from composing the magnetosphere's
        // rotation with the body's.
        doubleQuat hostBodyToMag  = body.GetCcf2Cce();
        doubleQuat bodyToHostMag  = doubleQuat.Concatenate(magnetosphere.Mag2Ccf, hostBodyToMag);
        double3    centerEgo      = camera.GetPositionEgo(body) + Double3Ex.Transform(magnetosphere.OffsetCcf, hostBodyToMag);

        double3 magAxisX = Double3Ex.Transform(double3.UnitX, bodyToHostMag);
        double3 magAxisY = Double3Ex.Transform(double3.UnitY, bodyToHostMag);
        // A non-finite center or axis skips the body rather than being pushed to the shader,
        // though only the X component of each vector is tested.
        if (!double.IsFinite(centerEgo.X) || !double.IsFinite(magAxisX.X) || !double.IsFinite(magAxisY.X)) {
            return false;
        }

        // The solar-wind direction is carried into the magnetic frame and projected onto its XY
        // plane, then normalized. When the direction lies along the magnetic Z axis the projection
        // has zero length, and a zero vector is sent instead of dividing by zero.
        var sunDirMag = Double3Ex.Transform(Double3Ex.Transform(solarWind.DirectionCci, body.GetCci2Ccf()), magnetosphere.Ccf2Mag);
        var sunDirMagXy     = new double2(sunDirMag.X, sunDirMag.Y);
        double sunXyLength  = sunDirMagXy.Length();
        sunDirMagXy         = sunXyLength > 0 ? sunDirMagXy / sunXyLength : double2.Zero;

        double bodyRadius  = body.MeanRadius;
        // The bound turns the outermost cutoff L into distance through the body radius and
        // enlarges it by 1.5. For example, 7.03 on a body of radius 6.4e6 gives about 6.75e7. If
        // no belt passed the cutoff, the bound is 0 and the size test below skips the body.
        double boundRadius = belt4FluxCutoff * bodyRadius * 1.5;

        double standoff = centerEgo.Length();
        int framebufferHeight = camera.FramebufferSize.Y;
        // boundRadius/standoff approximates the volume's angular radius and is compared with the
        // angle one pixel spans, the field of view over the framebuffer height. A camera inside
        // the bound, or a zero-height framebuffer, never culls. With a field of view of 1 over
        // 1000 pixels, the ratio must reach 0.001.
        if (standoff > boundRadius && framebufferHeight > 0
            && boundRadius / standoff < MIN_SCREEN_RADIUS_PIXELS * camera.GetFieldOfView() / framebufferHeight) {
            return false;
        }

        // All four belt slots are always sent. The fixed constants in LossBandDecades and
        // SolarWind go to the shader unchanged, and the last SolarWind component is the
        // magnetopause L under the current solar wind.
        data = new RadiationBeltVolumeData {
            CenterEgoBoundRadius = new float4(float3.Pack(centerEgo), (float)boundRadius),
            MagXBodyRadius       = new float4(float3.Pack(magAxisX), (float)bodyRadius),
            MagYDipoleOffset     = new float4(float3.Pack(magAxisY), (float)magnetosphere.OffsetCcf.Length()),
            LossBandDecades      = new float4(200000.0f, 600000.0f, 2.0f, (float)dropDecades),
            BeltL                = new float4(lShells[0], lShells[1], lShells[2], lShells[3]),
            BeltWidth            = new float4(lWidths[0], lWidths[1], lWidths[2], lWidths[3]),
            BeltPeak             = new float4(peaks[0], peaks[1], peaks[2], peaks[3]),
            SolarWind            = new float4((float)sunDirMagXy.X, (float)sunDirMagXy.Y, 0.5f,
                                              (float)Radiation.ComputeMagnetopauseL(magnetosphere, in solarWind))
        };
        return true;
    }

    public static void Run(CommandBuffer commandBuffer, IViewport viewport) {
        // With no current system, the method returns before any barrier, rendering scope or
        // profiler region is recorded.
        CelestialSystem? system = Universe.CurrentSystem;
        if (system == null) {
            return;
        }

        Camera camera = viewport.GetCamera();

        Span<RadiationBeltVolumeData> volumes = stackalloc RadiationBeltVolumeData[MAX_VOLUMES];
        int nVolumes = 0;
        // Bodies are visited in the system's order and the first eight that yield a volume are
        // kept. The check at the top of the loop stops it once every slot is full, so later bodies
        // are dropped.
        foreach (var body in system.All.OfType<Celestial>()) {
            if (nVolumes == MAX_VOLUMES) {
                break;
            }

            MagnetosphereReference? magnetosphere = body.BodyTemplate.MagnetosphereReference;
            if (magnetosphere == null) {
                continue;
            }

            // The property pattern lets null or empty belt lists skip TryBuildVolumeData.
            if (magnetosphere.Belts is { Count: > 0 } && TryBuildVolumeData(camera, body, magnetosphere, out RadiationBeltVolumeData volumeData)) {
                volumes[nVolumes++] = volumeData;
            }
        }

        // Returning here avoids recording barriers and an empty rendering scope when no body is
        // visible.
        if (nVolumes == 0) {
            return;
        }

        using GpuRegion _ = commandBuffer.TagRegion(Profiler.GpuTag.RadiationBeltPass);
        // Begin opens a rendering scope that EndRendering closes. The profiler region is disposed
        // afterwards at method exit, so it encloses both.
        Begin(commandBuffer, viewport);

        Span<RadiationBeltVolumeData> activeVolumes = volumes.Slice(0, nVolumes);
        for (int i = 0; i < activeVolumes.Length; i++) {
            RadiationBeltVolumeData volumeData = activeVolumes[i];
            // Each volume gets its own push-constant block and a three-vertex draw with no vertex
            // buffer. Volumes are drawn in collection order, and each blends over the result of
            // the previous one.
            commandBuffer.PushConstants(
                PipelineLayout,
                VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment,
                ByteSize.Zero,
                volumeData);
            commandBuffer.Draw(VERTEX_COUNT, 1, 0, 0);
        }

        commandBuffer.EndRendering();
    }

    private static unsafe void Begin(CommandBuffer commandBuffer, IViewport viewport) {
        RenderTarget target = viewport.OffscreenTarget;

        // scene depth is sampled by the fragment shader, color is blended onto
        Span<VkImageMemoryBarrier2> barriers = stackalloc VkImageMemoryBarrier2[2];
        var barrierBatch = new BarrierBatch(barriers);
        // Depth is made readable by the fragment shader, and color is made both readable and
        // writable because blending reads the existing color. Both barriers are submitted together
        // before rendering begins.
        barrierBatch.Add(target.DepthImage, ImageBarrierInfo.Presets.DepthSampledReadF, 0, false, true);
        barrierBatch.Add(target.ColorImage, ImageBarrierInfo.Presets.ColorAttachmentReadWrite, 0, true, true);
        barrierBatch.SubmitAndFlush(commandBuffer);

        // The Load operation keeps the scene already in the color image so the belts blend over
        // it, and Store keeps the result for later passes.
        var colorAttachment = new VkRenderingAttachmentInfo {
            ImageView   = target.ColorImage.ImageView,
            ImageLayout = VkImageLayout.ColorAttachmentOptimal,
            ResolveMode = VkResolveModeFlags.None,
            LoadOp      = VkAttachmentLoadOp.Load,
            StoreOp     = VkAttachmentStoreOp.Store,
        };

        // No depth attachment is given, matching the pipeline's undefined depth format, so scene
        // depth reaches the shader only through the sampled descriptor set.
        var renderingInfo = new VkRenderingInfo {
            RenderArea           = new VkRect2D { Extent = target.Extent },
            LayerCount           = 1,
            ViewMask             = 0,
            ColorAttachmentCount = 1,
            ColorAttachments     = &colorAttachment,
        };

        commandBuffer.BeginRendering(ref renderingInfo);
        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);
        Program.SetViewport(commandBuffer);

        VkDescriptorSet globalSet = GlobalShaderBindings.DescriptorSet;
        // The two sets are bound one at a time at indices 0 and 1, in the order the layout
        // declared them in Build.
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0,
            new ReadOnlySpan<VkDescriptorSet>(in globalSet), default(Span<ByteSize32>));

        VkDescriptorSet sceneDepthSet = GridPass.SceneDepthDescriptorSet;
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 1,
            new ReadOnlySpan<VkDescriptorSet>(in sceneDepthSet), default(Span<ByteSize32>));
    }
}
