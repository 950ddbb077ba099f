/*
 * Draws gizmos into a private color and depth target, then alpha-blends that color onto the
 * viewport's offscreen color attachment with a full-screen copy draw. Build must run before Run:
 * it creates both images, a one-binding descriptor set that points at ColorImage, the pipeline
 * layout and the copy pipeline. Rebuild recreates the images and the pipeline and re-points the
 * descriptor set at the new color view. Run repeats the draw-then-composite sequence PASS_COUNT
 * times. All state lives in static fields shared by these methods, and Dispose releases it.
 */
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using RenderCore.Shaders;

namespace DORDEREN;

/// <summary>
/// Holds no per-instance state, so only one gizmo target set exists for the whole program.
/// </summary>
public static unsafe class GizmoPass
{
    /// <summary>
    /// Gizmos are rendered here and then sampled by the copy pipeline; the descriptor set holds
    /// this image's view.
    /// </summary>
    public static RenderImage ColorImage;
    /// <summary>
    /// Used only for depth testing between gizmo draws; it is cleared in every pass and its
    /// contents are not stored.
    /// </summary>
    public static RenderImage DepthImage;
    public static DescriptorSetLayoutEx CopyDescriptorSetLayout;
    public static DescriptorPoolEx CopyDescriptorPool;
    /// <summary>
    /// Allocated from CopyDescriptorPool, so destroying the pool in Dispose also releases it.
    /// </summary>
    public static VkDescriptorSet CopyDescriptorSet;
    public static VkPipelineLayout CopyPipelineLayout;
    public static VkPipeline CopyPipeline;
    /// <summary>
    /// Number of render-and-composite rounds in Run; each round's index is passed to the gizmo
    /// renderer as the pass number.
    /// </summary>
    public const int PASS_COUNT = 2;

    /// <summary>
    /// The order matters: UpdateDescriptorSet reads ColorImage.ImageView and CopyDescriptorSet, and
    /// BuildCopyPipeline reads CopyPipelineLayout, so those must exist first.
    /// </summary>
    public static void Build()
    {
        var renderer = Program.GetRenderer();

        BuildColorImage();
        BuildDepthImage();

        var device = renderer.Device;

        CopyDescriptorSetLayout = device.CreateDescriptorSetLayout(new() { Bindings = stackalloc VkDescriptorSetLayoutBinding[]
        {
            new()
            {
                Binding = 0,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.CombinedImageSampler,
                StageFlags = VkShaderStageFlags.Fragment,
            }
        } });

        CopyDescriptorPool = device.CreateDescriptorPool(new()
        {
            MaxSets = 1,
            PoolSizes =
            [
                new()
                {
                    DescriptorCount = 1,
                    Type = VkDescriptorType.CombinedImageSampler
                }
            ],
        });

        CopyDescriptorSet = renderer.Device.AllocateDescriptorSet(CopyDescriptorPool, CopyDescriptorSetLayout);

        UpdateDescriptorSet();
        // The layout holds only the copy descriptor set layout at set 0 and no push constant
        // ranges.
        CopyPipelineLayout = device.CreatePipelineLayout([CopyDescriptorSetLayout], default);
        BuildCopyPipeline();
    }

    /// <summary>
    /// Uses the offscreen target's color format and the current sample count, so the copy
    /// pipeline's shader variant and attachment format stay consistent with it.
    /// </summary>
    public static void BuildColorImage()
    {
        var renderer = Program.GetRenderer();

        RenderImageCreateInfo info = new()
        {
            Name = "Gizmo Pass Color Image",
            Device = renderer.Device,
            Allocator = renderer.Allocator,
            Width = renderer.Extent.Width,
            Height = renderer.Extent.Height,
            Format = Program.OffscreenTarget.ColorImage.Format,
            Usage = VkImageUsageFlags.ColorAttachment | VkImageUsageFlags.Sampled,
            Samples = GameSettings.GetSampleCount(),
        };

        ColorImage = new(in info);
    }

    /// <summary>
    /// Has no Sampled usage, because it is only ever used as an attachment.
    /// </summary>
    public static void BuildDepthImage()
    {
        var renderer = Program.GetRenderer();

        RenderImageCreateInfo info = new()
        {
            Name = "Gizmo Pass Depth Image",
            Device = renderer.Device,
            Allocator = renderer.Allocator,
            Width = renderer.Extent.Width,
            Height = renderer.Extent.Height,
            Format = renderer.DepthFormat,
            Usage = VkImageUsageFlags.DepthStencilAttachment,
            Samples = GameSettings.GetSampleCount(),
        };

        DepthImage = new(in info);
    }

    /// <summary>
    /// Must run again whenever ColorImage is replaced, or the set would keep referencing the old
    /// view; the ShaderReadOnlyOptimal layout matches the SampledReadF barrier that Run issues
    /// before the copy draw.
    /// </summary>
    public static void UpdateDescriptorSet()
    {
        VkDescriptorImageInfo descriptorImageInfo = new()
        {
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
            ImageView = ColorImage.ImageView,
            Sampler = Program.LinearRepeatSampler
        };
        VkWriteDescriptorSet descriptorWrite = new()
        {
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DstBinding = 0,
            DescriptorCount = 1,
            DstSet = CopyDescriptorSet,
            ImageInfo = &descriptorImageInfo
        };

        Program.GetRenderer().Device.UpdateDescriptorSets([descriptorWrite], default);
    }

    public static void BuildCopyPipeline()
    {
        var renderer = Program.GetRenderer();
        var device = renderer.Device;
        var fullScreenTriangle = ModLibrary.Get<ShaderReference>("FullScreenTriangleVert");
        var copyFrag = ModLibrary.Get<ShaderReference>("CopyFrag");
        // Compares against one sample; the same flag selects the shader macro and turns on sample
        // shading below.
        var multisampling = GameSettings.GetSampleCount() != VkSampleCountFlags.Count1;
        var compileOptions = ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback();
        if (multisampling) compileOptions.AddMacroDefinition("MULTISAMPLING"u8);
        // Compiles a fresh fragment module for the chosen variant; BuildCopyPipeline destroys it
        // again once the pipeline exists.
        var module = copyFrag.CompileVariantWithCustomOptions(compileOptions);
        Span<VkPipelineShaderStageCreateInfo> stages =
        [
             new()
            {
                Name = "main"u8.AsPointer(),
                Module = fullScreenTriangle.Shader.Value,
                Stage = fullScreenTriangle.Stage
            },
            new()
            {
                Name = "main"u8.AsPointer(),
                Module = module.Value,
                Stage = copyFrag.Stage
            },
        ];

        var inputAssemblyInfo = new VkPipelineInputAssemblyStateCreateInfo
        {
            Topology = VkPrimitiveTopology.TriangleList
        };
        var rasterizerInfo = new VkPipelineRasterizationStateCreateInfo
        {
            CullMode = VkCullModeFlags.Back,
            FrontFace = VkFrontFace.CounterClockwise,
            PolygonMode = VkPolygonMode.Fill,
            LineWidth = 1.0f,
        };
        var multisamplingInfo = new VkPipelineMultisampleStateCreateInfo
        {
            RasterizationSamples = GameSettings.GetSampleCount(),
            SampleShadingEnable = multisampling
        };
        // Standard over-blending with the gizmo alpha. With source alpha 0.25, gizmo red 1 and
        // target red 0, the result is 0.25. The write mask leaves the target's alpha channel
        // unchanged.
        var colorBlendAttachmentInfo = new VkPipelineColorBlendAttachmentState
        {
            BlendEnable = true,
            SrcColorBlendFactor = VkBlendFactor.SrcAlpha,
            DstColorBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
            ColorBlendOp = VkBlendOp.Add,
            SrcAlphaBlendFactor = VkBlendFactor.One,
            DstAlphaBlendFactor = VkBlendFactor.Zero,
            AlphaBlendOp = VkBlendOp.Add,
            ColorWriteMask = VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B
        };
        var colorBlendInfo = new VkPipelineColorBlendStateCreateInfo
        {
            AttachmentCount = 1,
            Attachments = &colorBlendAttachmentInfo
        };
        Span<VkFormat> formats =
        [
            Program.OffscreenTarget.ColorImage.Format
        ];
        // The count comes from the span while the pointer addresses this single local copy, so
        // this only holds while exactly one format is listed.
        var format = formats[0];
        var renderingInfo = new VkPipelineRenderingCreateInfo
        {
            ColorAttachmentCount = formats.Length,
            ColorAttachmentFormats = (VkFormat*)Unsafe.AsPointer(ref format),
        };
        // A null render pass together with the rendering info chained in Next makes this a
        // dynamic-rendering pipeline, matching the BeginRendering calls in Run.
        var graphicsPipelineInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = CopyPipelineLayout,
            Next = &renderingInfo,
            RenderPass = VkRenderPass.NullHandle,
            StageCount = stages.Length,
            Stages = stages.AsPointer(),
            DynamicState = renderer.DynamicStateInfo,
            ViewportState = renderer.ViewportState,
            VertexInputState = new VertexInput(0, 0),
            InputAssemblyState = &inputAssemblyInfo,
            RasterizationState = &rasterizerInfo,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.NoDepthTest,
            ColorBlendState = &colorBlendInfo,
            MultisampleState = &multisamplingInfo,
        };

        CopyPipeline = device.CreateGraphicsPipeline(default, graphicsPipelineInfo);
        // Only the compiled fragment variant is destroyed here; the vertex module belongs to the
        // shader reference.
        device.DestroyShaderModule(module.Value);
    }

    /// <summary>
    /// Recreates everything whose shape depends on the extent, format or sample count. The images
    /// are rebuilt before the descriptor update, and the pipeline is rebuilt so that it picks up
    /// the current sample count.
    /// </summary>
    public static void Rebuild()
    {
        var renderer = Program.GetRenderer();

        ColorImage.Dispose();
        BuildColorImage();

        DepthImage.Dispose();
        BuildDepthImage();

        UpdateDescriptorSet();

        renderer.Device.DestroyPipeline(CopyPipeline);
        BuildCopyPipeline();
    }

    public static void Rebuild(Viewport inViewport)
    {
    }

    /// <summary>
    /// The descriptor set is not freed separately, because destroying its pool releases it.
    /// </summary>
    public static void Dispose()
    {
        var renderer = Program.GetRenderer();

        ColorImage.Dispose();
        DepthImage.Dispose();

        renderer.Device.DestroyDescriptorSetLayout(CopyDescriptorSetLayout);
        renderer.Device.DestroyDescriptorPool(CopyDescriptorPool);
        renderer.Device.DestroyPipelineLayout(CopyPipelineLayout);
        renderer.Device.DestroyPipeline(CopyPipeline);
    }

    /// <summary>
    /// Each pass renders gizmos into the cleared private targets, moves ColorImage to a sampled
    /// state, then draws a full-screen triangle that blends it onto the viewport's color
    /// attachment, preserving what is already there.
    /// </summary>
    public static void Run(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
    {
        using var _ = commandBuffer.TagRegion(Profiler.GpuTag.GizmoPass);

        var offscreenTarget = viewport.OffscreenTarget;
        var targetColor = offscreenTarget.ColorAttachment;
        VkExtent2D extent = offscreenTarget.Extent;
        // Transparent black, so pixels no gizmo touches have alpha 0 and leave the target
        // unchanged under the copy blend.
        VkClearValue clearColor = new() { Color = default };
        // A clear depth of 0 fits the reverse-Z depth convention named in RenderingPresets.
        VkClearValue clearDepth = new() { DepthStencil = new() { Depth = 0.0f, Stencil = 0 } };
        // The attachment layout has to include the stencil aspect when the depth format carries
        // one.
        VkImageLayout depthStencilResolveLayout = DepthImage.HasStencil
            ? VkImageLayout.DepthStencilAttachmentOptimal
            : VkImageLayout.DepthAttachmentOptimal;
        // Each flush in the loop submits exactly two barriers, which matches this stack capacity.
        BarrierBatch barriers = new(stackalloc VkImageMemoryBarrier2[2]);

        for (var pass = 0; pass < PASS_COUNT; pass++)
        {
            // Both images are brought back to attachment-write state at the start of every pass,
            // including after the previous pass sampled ColorImage.
            barriers.Add(ColorImage, ImageBarrierInfo.Presets.ColorAttachmentWrite, 0, true, true);
            barriers.Add(DepthImage, ImageBarrierInfo.Presets.DepthStencilAttachmentWrite, 0, true, true);
            barriers.SubmitAndFlush(commandBuffer);

            VkRenderingAttachmentInfo colorInfo = new()
            {
                ImageView = ColorImage.ImageView,
                ImageLayout = VkImageLayout.ColorAttachmentOptimal,
                ResolveMode = VkResolveModeFlags.None,
                LoadOp = VkAttachmentLoadOp.Clear,
                StoreOp = VkAttachmentStoreOp.Store,
                ClearValue = clearColor,
            };
            // DontCare is enough here because depth matters only within this rendering scope and
            // is cleared again in the next pass.
            VkRenderingAttachmentInfo depthInfo = new()
            {
                ImageView = DepthImage.ImageView,
                ImageLayout = depthStencilResolveLayout,
                ResolveMode = VkResolveModeFlags.None,
                LoadOp = VkAttachmentLoadOp.Clear,
                StoreOp = VkAttachmentStoreOp.DontCare,
                ClearValue = clearDepth,
            };
            VkRenderingInfo renderingInfo = new()
            {
                RenderArea = new()
                {
                    Extent = extent,
                },
                LayerCount = 1,
                ViewMask = 0,
                ColorAttachmentCount = 1,
                ColorAttachments = &colorInfo,
                DepthAttachment = &depthInfo,
            };

            commandBuffer.BeginRendering(ref renderingInfo);
            GenericGizmo.Static.Render(commandBuffer, viewport, frameIndex, pass);
            commandBuffer.EndRendering();

            // Makes the gizmo color readable by the copy fragment shader and prepares the target
            // for the blended write.
            barriers.Add(ColorImage, ImageBarrierInfo.Presets.SampledReadF, 0, false, true);
            barriers.Add(targetColor, ImageBarrierInfo.Presets.ColorAttachmentReadWrite, 0, true, true);
            barriers.SubmitAndFlush(commandBuffer);

            // Load keeps the scene already in the target; a clear here would erase it before
            // blending.
            VkRenderingAttachmentInfo loadingColorInfo = new()
            {
                ImageView = targetColor.ImageView,
                ImageLayout = VkImageLayout.ColorAttachmentOptimal,
                ResolveMode = VkResolveModeFlags.None,
                LoadOp = VkAttachmentLoadOp.Load,
                StoreOp = VkAttachmentStoreOp.Store,
            };
            VkRenderingInfo copyRenderingInfo = new()
            {
                RenderArea = new()
                {
                    Extent = extent,
                },
                LayerCount = 1,
                ViewMask = 0,
                ColorAttachmentCount = 1,
                ColorAttachments = &loadingColorInfo,
            };

            commandBuffer.BeginRendering(ref copyRenderingInfo);
            commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, CopyPipeline);
            // The copy pipeline uses the renderer's dynamic state, so the viewport must be set
            // after binding it.
            Program.SetViewport(commandBuffer);
            commandBuffer.BindDescriptorSets(
                VkPipelineBindPoint.Graphics,
                CopyPipelineLayout,
                0,
                [CopyDescriptorSet]);

            // Draw 3 vertices with no vertex buffer
            commandBuffer.Draw(3, 1);
            commandBuffer.EndRendering();
        }
    }

    /// <summary>
    /// Forwards to the gizmo renderer once the frame's rendering is finished.
    /// </summary>
    public static void PostRender()
    {
        GenericGizmo.Static.PostRender();
    }
}
