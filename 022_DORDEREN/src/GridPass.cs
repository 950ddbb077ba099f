namespace DORDEREN;

using System;

using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

using DORDEREN.Rendering;

/// <summary>Owns the Vulkan resources that draw the infinite ground plane under the active body.</summary>
public static class GridPass
{
    public static VkPipelineLayout PipelineLayout;
    public static VkPipeline Pipeline;
    public static DescriptorSetLayoutEx SceneDepthDescriptorSetLayout;
    public static DescriptorPoolEx SceneDepthDescriptorPool;
    public static VkDescriptorSet SceneDepthDescriptorSet;

    /// <summary>Samples along a longitude/radial grid ring.</summary>
    private const int RING_COUNT = 128;

    /// <summary>Samples around a latitude grid ring.</summary>
    private const int SPOKE_COUNT = 192;

    /// <summary>Vertex count of the procedural grid draw.</summary>
    private const int VERTEX_COUNT = 146304;

    /// <summary>Grid distance represented by one pixel when the camera has no usable field of view.</summary>
    private const double DEFAULT_PIXEL_ANGLE = 0.001;

    /// <summary>Opacity of the flat ground-plane grid.</summary>
    private const double GRID_ALPHA = 0.16;

    /// <summary>Maximum simultaneously rendered parent-body planes.</summary>
    private const int MAX_PLANES = 6;

    /// <summary>Maximum child-body holes cut from each plane.</summary>
    private const int MAX_HOLES = 2;

    /// <summary>How strongly each plane follows its body's SOI tint instead of using a neutral gray grid.</summary>
    private const float BODY_TINT_STRENGTH = 0.65f;

    /// <summary>The disc's outer radius in camera heights over the plane; beyond it the plane is at grazing angles.</summary>
    private const double OUTER_HEIGHTS = 100.0;

    /// <summary>Camera height, in metres, below which the plane is seen edge-on and not drawn.</summary>
    private const double MIN_HEIGHT = 1e-3;

    private static readonly IParentBody[] PlaneBodies = new IParentBody[MAX_PLANES];
    /// <summary>
    /// Source colour uses factor One, so the fragment shader must output colour already multiplied
    /// by alpha.
    /// </summary>
    internal static readonly VkPipelineColorBlendAttachmentState PremultipliedOver = new()
    {
        BlendEnable = true,
        SrcColorBlendFactor = VkBlendFactor.One,
        DstColorBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
        ColorBlendOp = VkBlendOp.Add,
        SrcAlphaBlendFactor = VkBlendFactor.One,
        DstAlphaBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
        AlphaBlendOp = VkBlendOp.Add,
        ColorWriteMask = VkColorComponentFlags.All,
    };

    /// <summary>Shows every fading parent-body grid plane up the active parent chain.</summary>
    public static bool ShowBodyPlanes;

    /// <summary>Aligns each plane to its body's inertial axes.</summary>
    public static bool AlignPlanes;

    /// <summary>Creates graphics resources used by the ground-grid pass.</summary>
    public static void Build()
    {
        Renderer renderer = Program.GetRenderer();
        DeviceEx device = ((DORDERENDeviceContextEx)renderer).Device;

        VkPushConstantRange range = new()
        {
            StageFlags = VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment,
            Offset = ByteSize32.Zero,
            Size = ByteSize.Of<GridPlaneData>(),
        };

        scoped DescriptorSetLayoutEx.CreateInfo layoutCreateInfo = new();
        VkDescriptorSetLayoutBinding layoutBinding = new()
        {
            Binding = 0,
            DescriptorCount = 1,
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            StageFlags = VkShaderStageFlags.Fragment,
        };

        layoutCreateInfo.Bindings = new Span<VkDescriptorSetLayoutBinding>(ref layoutBinding);
        SceneDepthDescriptorSetLayout = device.CreateDescriptorSetLayout(layoutCreateInfo);

        // The pool holds exactly one set with one combined image sampler, so it allows only the
        // single allocation below.
        DeviceEx poolDevice = ((DORDERENDeviceContextEx)renderer).Device;
        scoped DescriptorPoolEx.CreateInfo poolCreateInfo = new()
        {
            MaxSets = 1,
        };

        VkDescriptorPoolSize poolSize = new()
        {
            DescriptorCount = 1,
            Type = VkDescriptorType.CombinedImageSampler,
        };

        poolCreateInfo.PoolSizes = new Span<VkDescriptorPoolSize>(ref poolSize);
        SceneDepthDescriptorPool = poolDevice.CreateDescriptorPool(poolCreateInfo);
        SceneDepthDescriptorSet = ((DORDERENDeviceContextEx)renderer).Device.AllocateDescriptorSet(SceneDepthDescriptorPool, SceneDepthDescriptorSetLayout);
        // The set must exist before it is written, and it is written before any draw can bind it.
        UpdateDescriptorSet();

        ReadOnlySpan<VkDescriptorSetLayout> layouts =
        [
            GlobalShaderBindings.DescriptorSetLayout,
            SceneDepthDescriptorSetLayout,
        ];
        VkPushConstantRange range0 = range;

        // Set 0 is the global bindings and set 1 is scene depth; shaders must use the same set
        // numbers. The push-constant range must cover GridPlaneData in both stages.
        PipelineLayout = ((DORDERENDeviceContextEx)renderer).Device.CreatePipelineLayout(layouts, new ReadOnlySpan<VkPushConstantRange>(in range0));
        // PipelineLayout must exist before BuildPipeline, which reads it.
        BuildPipeline();
    }

    /// <summary>Rebinds the grid descriptor to the current offscreen depth attachment.</summary>
    public static unsafe void UpdateDescriptorSet()
    {
        // The depth image must be in the layout of the sampled-depth barrier presets
        // (DepthStencilReadOnlyOptimal) whenever the grid samples it.
        VkDescriptorImageInfo imageInfo = new()
        {
            ImageLayout = VkImageLayout.DepthStencilReadOnlyOptimal,
            ImageView = Program.OffscreenTarget.DepthImage.ImageView,
            Sampler = Program.PointClampedSampler,
        };

        ((DORDERENDeviceContextEx)Program.GetRenderer()).Device.UpdateDescriptorSets(
        [
            new VkWriteDescriptorSet
            {
                // Points at a stack local, which is valid only for the duration of this call.
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                DstBinding = 0,
                DescriptorCount = 1,
                DstSet = SceneDepthDescriptorSet,
                ImageInfo = &imageInfo,
            },
        ], default);
    }

    /// <summary>Creates the grid graphics pipeline for the current colour and depth formats.</summary>
    public static unsafe void BuildPipeline()
    {
        ShaderReference vertexShader = ModLibrary.Get<ShaderReference>("GridVert");
        ShaderReference fragmentShader = ModLibrary.Get<ShaderReference>("GridFrag");
        VkPipelineShaderStageCreateInfo* stages = stackalloc VkPipelineShaderStageCreateInfo[2]
        {
            new()
            {
                Name = "main"u8.AsPointer(),
                Module = vertexShader.Shader.Value,
                Stage = vertexShader.Stage,
            },
            new()
            {
                Name = "main"u8.AsPointer(),
                Module = fragmentShader.Shader.Value,
                Stage = fragmentShader.Stage,
            },
        };
        Span<VkPipelineShaderStageCreateInfo> stageCreateInfos = new(stages, 2);

        VkPipelineInputAssemblyStateCreateInfo inputAssemblyState = new()
        {
            Topology = VkPrimitiveTopology.TriangleList,
        };
        VkPipelineRasterizationStateCreateInfo rasterizationState = new()
        {
            CullMode = VkCullModeFlags.None,
            FrontFace = VkFrontFace.CounterClockwise,
            PolygonMode = VkPolygonMode.Fill,
            DepthClampEnable = true,
            LineWidth = 1.0f,
        };
        VkPipelineMultisampleStateCreateInfo multisampleState = new()
        {
            RasterizationSamples = VkSampleCountFlags.Count1,
        };
        VkPipelineColorBlendAttachmentState blendAttachment = PremultipliedOver;
        VkPipelineColorBlendStateCreateInfo blendState = new()
        {
            AttachmentCount = 1,
            Attachments = &blendAttachment,
        };

        // The pipeline is tied to this format, which is why Rebuild recreates it.
        VkFormat colorFormat = Program.OffscreenTarget.ColorImage.Format;
        // There is no depth attachment, so occlusion must come from the sampled depth descriptor
        // in the shader.
        VkPipelineRenderingCreateInfo renderingInfo = new()
        {
            ColorAttachmentCount = 1,
            ColorAttachmentFormats = &colorFormat,
            DepthAttachmentFormat = default, // grid reads the existing depth; no depth writes
            StencilAttachmentFormat = default,
            ViewMask = 0,
        };

        VkGraphicsPipelineCreateInfo gridCreateInfo = new()
        {
            Layout = PipelineLayout,
            Next = &renderingInfo,
            RenderPass = VkRenderPass.NullHandle,
            StageCount = stageCreateInfos.Length,
            Stages = stageCreateInfos.AsPointer(),
            DynamicState = Program.GetRenderer().DynamicStateInfo,
            ViewportState = Program.GetRenderer().ViewportState,
            VertexInputState = (VkPipelineVertexInputStateCreateInfo*)new VertexInput(0, 0),
            InputAssemblyState = &inputAssemblyState,
            RasterizationState = &rasterizationState,
            DepthStencilState = (VkPipelineDepthStencilStateCreateInfo*)RenderingPresets.ReverseZDepthStencil.NoDepthTest,
            ColorBlendState = &blendState,
            MultisampleState = &multisampleState,
        };

        Pipeline = ((DORDERENDeviceContextEx)Program.GetRenderer()).Device.CreateGraphicsPipeline(default, gridCreateInfo);
    }

    /// <summary>Rebuilds the resize-sensitive screen descriptor and grid pipeline.</summary>
    public static void Rebuild()
    {
        Renderer renderer = Program.GetRenderer();
        // After a resize the offscreen depth view is new, so the descriptor must be rewritten
        // before the next draw.
        UpdateDescriptorSet();
        DeviceEx device = ((DORDERENDeviceContextEx)renderer).Device;
        // The old pipeline is destroyed before it is replaced, so it must not still be in use by
        // the GPU.
        device.DestroyPipeline(Pipeline);
        BuildPipeline();
    }

    /// <summary>Releases grid graphics resources during renderer shutdown.</summary>
    public static void Dispose()
    {
        Renderer renderer = Program.GetRenderer();
        DeviceEx device = ((DORDERENDeviceContextEx)renderer).Device;
        device.DestroyDescriptorSetLayout(SceneDepthDescriptorSetLayout);
        // Destroying the pool also frees SceneDepthDescriptorSet, so the set has no separate free.
        device.DestroyDescriptorPool(SceneDepthDescriptorPool);
        device.DestroyPipelineLayout(PipelineLayout);
        device.DestroyPipeline(Pipeline);
    }

    /// <summary>
    /// The grid draws in the map view only, while the UI shows and the interface's map grid
    /// setting (mapGridToggle) is on.
    /// </summary>
    public static bool ShouldRun(Viewport inViewport) =>
        inViewport.Mode == CameraMode.Map && Program.DrawUI && GameSettings.ShowMapGrid();

    /// <summary>
    /// Draws over the viewport's resolved colour the plane of the body the camera follows (the
    /// followed vehicle's parent), and with ShowBodyPlanes those of its parents and of the
    /// controlled vehicle's chain: one premultiplied draw per plane, hidden where the scene's depth
    /// is nearer. The colour is left for the composite to sample. The depth read is the shared
    /// offscreen target's, which is the main viewport's.
    /// </summary>
    public static unsafe void Run(CommandBuffer inCommandBuffer, Viewport inViewport)
    {
        if (!ShouldRun(inViewport))
        {
            return;
        }

        Camera camera = inViewport.GetCamera();
        IParentBody? controlledParent = (Program.ControlledVehicle as IOrbiter)?.Parent;
        IFollowable? following = camera.Following;
        Span<GridPlaneDefinition> definitions = stackalloc GridPlaneDefinition[MAX_PLANES];
        int definitionCount = 0;
        AppendChain(camera, following as IParentBody ?? (following as IOrbiter)?.Parent ?? controlledParent, definitions, ref definitionCount);
        if (ShowBodyPlanes)
        {
            AppendChain(camera, controlledParent, definitions, ref definitionCount);
        }
        else
        {
            definitionCount = Math.Min(definitionCount, 1);
        }

        Span<GridPlaneData> planes = stackalloc GridPlaneData[MAX_PLANES];
        int planeCount = 0;
        double pixelAngle = PixelAngle(camera);
        for (int index = 0; index < definitionCount; index++)
        {
            if (TryBuildPlaneData(definitions[..definitionCount], index, pixelAngle, out GridPlaneData plane))
            {
                planes[planeCount++] = plane;
            }
        }

        if (planeCount == 0)
        {
            return;
        }

        using GpuRegion _ = inCommandBuffer.TagRegion(Profiler.GpuTag.GridPass);
        RenderTarget target = inViewport.OffscreenTarget;
        BarrierBatch barriers = new(stackalloc VkImageMemoryBarrier2[2]);
        barriers.Add(target.DepthImage!, ImageBarrierInfo.Presets.DepthSampledReadF);
        barriers.Add(target.ColorImage!, ImageBarrierInfo.Presets.ColorAttachmentReadWrite);
        barriers.SubmitAndFlush(inCommandBuffer);

        VkRenderingAttachmentInfo colorAttachment = new()
        {
            ImageView = target.ColorImage!.ImageView,
            ImageLayout = VkImageLayout.ColorAttachmentOptimal,
            ResolveMode = VkResolveModeFlags.None,
            LoadOp = VkAttachmentLoadOp.Load,
            StoreOp = VkAttachmentStoreOp.Store,
        };
        VkRenderingInfo renderingInfo = new()
        {
            RenderArea = new VkRect2D { Extent = target.Extent },
            LayerCount = 1,
            ViewMask = 0,
            ColorAttachmentCount = 1,
            ColorAttachments = &colorAttachment,
        };

        inCommandBuffer.BeginRendering(ref renderingInfo);
        inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);
        Program.SetViewport(inCommandBuffer);
        // Set 0 the viewport's slice of the global bindings, set 1 the scene depth.
        inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0,
            [GlobalShaderBindings.DescriptorSet, SceneDepthDescriptorSet],
            [(ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index)]);
        foreach (GridPlaneData plane in planes[..planeCount])
        {
            inCommandBuffer.PushConstants(PipelineLayout, VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment, ByteSize.Zero, plane);
            inCommandBuffer.Draw(VERTEX_COUNT, 1, 0, 0);
        }

        inCommandBuffer.EndRendering();
        barriers.Add(target.ColorImage!, ImageBarrierInfo.Presets.SampledReadVfc);
        barriers.SubmitAndFlush(inCommandBuffer);
    }

    /// <summary>
    /// One plane's shader record: a disc centred on the camera's foot on the plane, from about a
    /// pixel's width out to OUTER_HEIGHTS camera heights; the coarsest line spacing the power of ten
    /// that spans it, and the foot's plane coordinates wrapped by it as the uv origin, so the
    /// shader's finer powers of ten line up with the body's centre; the body's SOI as the bound
    /// (zero when infinite); and the SOIs of up to MAX_HOLES collected children cut out.
    /// </summary>
    private static bool TryBuildPlaneData(ReadOnlySpan<GridPlaneDefinition> inDefinitions, int inIndex, double inPixelAngle, out GridPlaneData outData)
    {
        outData = default;
        GridPlaneDefinition definition = inDefinitions[inIndex];
        double3 normal = double3.NormalizeOrZero(double3.Cross(definition.AxisU, definition.AxisV));
        double3 cameraFromOrigin = -definition.OriginEgo;
        double u = double3.Dot(cameraFromOrigin, definition.AxisU);
        double v = double3.Dot(cameraFromOrigin, definition.AxisV);
        double height = Math.Abs(double3.Dot(cameraFromOrigin, normal));
        // Edge-on (or with a degenerate normal) the plane covers no pixels.
        if (!(height > MIN_HEIGHT) || !double.IsFinite(height))
        {
            return false;
        }

        double outerRadius = height * OUTER_HEIGHTS;
        double innerRadius = height * inPixelAngle;
        double coarsest = Math.Pow(10.0, Math.Ceiling(Math.Log10(outerRadius)));
        double3 footEgo = definition.OriginEgo + definition.AxisU * u + definition.AxisV * v;

        // The children are the collected bodies whose parent this plane's body is.
        Span<float4> holes = stackalloc float4[MAX_HOLES];
        holes.Clear();
        int holeCount = 0;
        for (int index = 0; index < inDefinitions.Length && holeCount < MAX_HOLES; index++)
        {
            if (index != inIndex && inDefinitions[index].SoiRadius > 0d && ReferenceEquals((PlaneBodies[index] as IOrbiter)?.Parent, PlaneBodies[inIndex]))
            {
                GridHole hole = new() { CenterEgo = inDefinitions[index].OriginEgo, Radius = inDefinitions[index].SoiRadius };
                holes[holeCount++] = new float4((float3)hole.CenterEgo, (float)hole.Radius);
            }
        }

        outData = new GridPlaneData
        {
            FootEgoInnerRadius = new float4((float3)footEgo, (float)innerRadius),
            PlaneUOuterRadius = new float4((float3)definition.AxisU, (float)outerRadius),
            PlaneVCoarsestMod = new float4((float3)definition.AxisV, (float)coarsest),
            UvOrigin = new float4((float)PositiveModulo(u, coarsest), (float)PositiveModulo(v, coarsest), 0f, 0f),
            BoundCenterRadius = new float4((float3)definition.OriginEgo, (float)definition.SoiRadius),
            Hole0CenterRadius = holes[0],
            Hole1CenterRadius = holes[1],
            Color = definition.Color,
        };
        return true;
    }

    /// <summary>Adds bodies from innermost to outermost, until the preallocated shader capacity is full.</summary>
    private static void AppendChain(Camera inCamera, IParentBody? inBody, Span<GridPlaneDefinition> ioDefinitions, ref int ioDefinitionCount)
    {
        // The loop runs at most MAX_PLANES steps even if no plane is added, so a parent chain that
        // loops back on itself still ends. A body that is not an IOrbiter ends the chain at the
        // next step.
        for (int bodyIndex = 0; bodyIndex < MAX_PLANES && inBody is not null && ioDefinitionCount < MAX_PLANES; bodyIndex++)
        {
            if (!AlreadyCollected(inBody, ioDefinitionCount) && TryBuildPlaneDefinition(inCamera, inBody, out GridPlaneDefinition definition))
            {
                // PlaneBodies runs parallel to ioDefinitions, and AlreadyCollected relies on that.
                // Only the first ioDefinitionCount entries are valid; later slots may still hold
                // bodies from an earlier call.
                PlaneBodies[ioDefinitionCount] = inBody;
                ioDefinitions[ioDefinitionCount] = definition;
                ioDefinitionCount++;
            }

            inBody = (inBody as IOrbiter)?.Parent;
        }
    }

    private static bool AlreadyCollected(IParentBody inBody, int inDefinitionCount)
    {
        for (int index = 0; index < inDefinitionCount; index++)
        {
            // Bodies are matched by reference, so the same body reached twice adds only one plane.
            if (ReferenceEquals(PlaneBodies[index], inBody))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Builds the current-frame inertial-ground plane for one Celestial body in the parent chain.</summary>
    private static bool TryBuildPlaneDefinition(Camera inCamera, IParentBody inBody, out GridPlaneDefinition outDefinition)
    {
        outDefinition = default;
        double radius = inBody.SphereOfInfluence;
        // NaN or non-positive SOI gives no plane. An infinite SOI is kept and later stored as
        // zero.
        if (double.IsNaN(radius) || radius <= 0d)
        {
            return false;
        }

        bool finiteRadius = double.IsFinite(radius);

        double3 axisU = double3.UnitX;
        double3 axisV = double3.UnitY;
        if (AlignPlanes)
        {
            doubleQuat inertialToBody = inBody.GetCci2Cce();
            axisU = axisU.Transform(inertialToBody);
            axisV = axisV.Transform(inertialToBody);
        }

        double3 originEgo = inCamera.GetPositionEgo(inBody);
        // Only the X components are checked, as a cheap test for a non-finite vector.
        if (!double.IsFinite(axisU.X) || !double.IsFinite(axisV.X) || !double.IsFinite(originEgo.X))
        {
            return false;
        }

        outDefinition = new()
        {
            OriginEgo = originEgo,
            AxisU = axisU,
            AxisV = axisV,
            SoiRadius = finiteRadius ? radius : 0d,
            Color = PlaneColor(inBody),
        };
        return true;
    }

    /// <summary>Derives the authored SOI brightness from the body's configured hue while keeping it subordinate to the flat grid.</summary>
    private static float4 PlaneColor(IParentBody inBody)
    {
        byte4 soiColor = inBody.SoiColor;
        byte brightestComponent = Math.Max(soiColor.R, Math.Max(soiColor.G, soiColor.B));
        // A black SOI colour falls back to a white tint, which also avoids dividing by zero.
        if (brightestComponent == 0)
        {
            return new(1.0f, 1.0f, 1.0f, (float)GRID_ALPHA);
        }

        // The brightest channel is scaled to 1, then each channel is pulled toward white by 1 -
        // BODY_TINT_STRENGTH. For example, (200, 100, 0) gives 1.0, 1 + (0.5 - 1) * 0.65 = 0.675
        // and 1 + (0 - 1) * 0.65 = 0.35, with alpha 0.16.
        float normalization = 1.0f / brightestComponent;
        return new(
            1.0f + (soiColor.R * normalization - 1.0f) * BODY_TINT_STRENGTH,
            1.0f + (soiColor.G * normalization - 1.0f) * BODY_TINT_STRENGTH,
            1.0f + (soiColor.B * normalization - 1.0f) * BODY_TINT_STRENGTH,
            (float)GRID_ALPHA);
    }

    /// <summary>Converts vertical field of view into grid distance represented by one pixel at distance one.</summary>
    private static double PixelAngle(Camera inCamera)
    {
        int height = inCamera.FramebufferSize.Y;
        // A zero-height framebuffer would divide by zero, so the default is used instead.
        if (height <= 0)
        {
            return DEFAULT_PIXEL_ANGLE;
        }

        // For example, a field of view of 1.2 over 1200 rows gives 0.001 per pixel. A non-finite
        // or non-positive result also falls back to the default.
        double pixelAngle = (double)inCamera.GetFieldOfView() / height;
        return double.IsFinite(pixelAngle) && pixelAngle > 0.0 ? pixelAngle : DEFAULT_PIXEL_ANGLE;
    }

    /// <summary>Wraps a floating-point value into the requested half-open interval.</summary>
    private static double PositiveModulo(double inValue, double inModulus)
    {
        // Floor keeps the result non-negative for a positive modulus. For example, -1 with modulus
        // 4 gives -1 - (-1) * 4 = 3. A zero or infinite modulus gives a non-finite value, which
        // returns 0.
        double wrapped = inValue - Math.Floor(inValue / inModulus) * inModulus;
        return double.IsFinite(wrapped) ? wrapped : 0.0;
    }

    /// <summary>One parent-body grid plane prepared for upload.</summary>
    private readonly struct GridPlaneDefinition
    {
        /// <summary>Body centre relative to the camera, in engine metres.</summary>
        public required double3 OriginEgo { get; init; }

        /// <summary>First inertial-to-body axis.</summary>
        public required double3 AxisU { get; init; }

        /// <summary>Second inertial-to-body axis.</summary>
        public required double3 AxisV { get; init; }

        /// <summary>Own body's SOI radius, or zero for infinity.</summary>
        public required double SoiRadius { get; init; }

        /// <summary>RGB tint and grid alpha.</summary>
        public required float4 Color { get; init; }
    }

    /// <summary>One child-SOI hole prepared for upload.</summary>
    private readonly struct GridHole
    {
        /// <summary>Child-body centre relative to the camera, in engine metres.</summary>
        public required double3 CenterEgo { get; init; }

        /// <summary>Hole radius in engine metres.</summary>
        public required double Radius { get; init; }
    }
}
