/*
 * Copies each viewport's single-sample colour image into its multisampled colour attachment with
 * one full-screen triangle. Build creates a storage-image descriptor set layout, a pool and one
 * set per viewport. It then points the sets at the viewports' images and creates the pipeline
 * layout before the pipeline, because BuildPipeline reads PipelineLayout. Rebuild replaces only
 * the pipeline and rewrites the descriptors. Run records the barriers, the rendering pass, the
 * draw and a closing barrier for one viewport. Dispose destroys the four objects; in Vulkan, the
 * sets go with their pool.
 */
using DORDEREN.Rendering;
using System.Runtime.CompilerServices;
using Ellatix.VulkanApi;
using Ellatix.Numerics;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.Pointers;

namespace DORDEREN;

public static partial class SingleToMultisamplePass
{
    public static VkPipelineLayout PipelineLayout;
    public static VkPipeline Pipeline;
    public static DescriptorSetLayoutEx DescriptorSetLayout;
    public static DescriptorPoolEx DescriptorPool;
    public static VkDescriptorSet[] DescriptorSets;

    public static void Build()
    {
        var renderer = Program.GetRenderer();
        var samplerLp = ((DORDERENDeviceContextEx)renderer).Device;

        // DSL
        DescriptorSetLayoutEx.CreateInfo dslInfo = new();
        VkDescriptorSetLayoutBinding binding0 = new();
        // One storage image at binding 0, visible only to the fragment stage, which reads it
        // directly per pixel rather than through a sampler.
        binding0.Binding = 0;
        binding0.DescriptorCount = 1;
        binding0.DescriptorType = VkDescriptorType.StorageImage;
        binding0.StageFlags = VkShaderStageFlags.Fragment;

        dslInfo.Bindings = new[] { binding0 };

        DescriptorSetLayout = samplerLp.CreateDescriptorSetLayout(dslInfo);

        // Descriptor pool

        var device = ((DORDERENDeviceContextEx)Program.GetRenderer()).Device;
        DescriptorPoolEx.CreateInfo descriptorPoolInfo = default;
        // The pool is sized exactly for one set per viewport with one storage image each, so
        // allocating more than ViewportCount sets would exhaust it.
        descriptorPoolInfo.MaxSets = Program.ViewportCount;
        VkDescriptorPoolSize poolSize;
        poolSize.DescriptorCount = Program.ViewportCount;
        poolSize.Type = VkDescriptorType.StorageImage;
        descriptorPoolInfo.PoolSizes = new[] { poolSize };
        DescriptorPool = device.CreateDescriptorPool(descriptorPoolInfo);

        // The sets are indexed by viewport.Index, so Run and UpdateDescriptorSets need every Index
        // to be below ViewportCount.
        DescriptorSets = new VkDescriptorSet[Program.ViewportCount];
        for (var i = 0; i < Program.ViewportCount; ++i)
        {
            DescriptorSets[i] = ((DORDERENDeviceContextEx)Program.GetRenderer()).Device.AllocateDescriptorSet(DescriptorPool, DescriptorSetLayout);
        }

        // Must follow allocation, since it writes into the sets just created.
        UpdateDescriptorSets();

        var deviceLp = ((DORDERENDeviceContextEx)renderer).Device;
        // Holds the single set layout and no push constant ranges.
        PipelineLayout = deviceLp.CreatePipelineLayout([DescriptorSetLayout], []);

        BuildPipeline();
    }


    /// <summary>
    /// A full-screen triangle whose fragment shader reads the single-sample colour (storage image,
    /// set 0 binding 0) at its pixel and writes it to every sample of the offscreen target's
    /// multisampled colour; no depth attachment.
    /// </summary>
    private static unsafe void BuildPipeline()
    {
        var renderer = Program.GetRenderer();
        var target = Program.OffscreenTarget;
        Span<VkPipelineShaderStageCreateInfo> stages =
        [
            Presets.ShaderStage.Vertex(ModLibrary.Get<ShaderReference>("FullScreenTriangleVert").Shader!.Value),
            Presets.ShaderStage.Fragment(ModLibrary.Get<ShaderReference>("SingleToMultisampleFrag").Shader!.Value),
        ];

        // The colour format and sample count come from Program.OffscreenTarget. Each viewport
        // target drawn with this pipeline must use the same values.
        var colorFormat = target.ColorMsaa!.Format;
        // Uses dynamic rendering with no render pass; the attachment format reaches the pipeline
        // through the Next chain.
        VkPipelineRenderingCreateInfo renderingCreateInfo = new()
        {
            ColorAttachmentCount = 1,
            ColorAttachmentFormats = &colorFormat,
        };
        // Must equal the sample count of the multisampled attachment bound in Run.
        VkPipelineMultisampleStateCreateInfo multisampleState = new() { RasterizationSamples = target.Samples };

        VkGraphicsPipelineCreateInfo createInfo = new()
        {
            Next = &renderingCreateInfo,
            Layout = PipelineLayout,
            StageCount = stages.Length,
            Stages = stages.AsPointer(),
            DynamicState = renderer.DynamicStateInfo,
            ViewportState = renderer.ViewportState,
            VertexInputState = Presets.VertexInput.None.Ptr,
            InputAssemblyState = Presets.InputAssembly.TriangleList,
            RasterizationState = Presets.Rasterization.Fill.CullNone,
            DepthStencilState = Presets.DepthStencil.NoDepthTest,
            ColorBlendState = Presets.BlendState.BlendNone,
            MultisampleState = &multisampleState,
        };
        Pipeline = renderer.Device.CreateGraphicsPipeline(default, createInfo);
    }

    public static unsafe void UpdateDescriptorSets()
    {
        foreach (var viewport in Program.Viewports)
        {
            VkDescriptorImageInfo imageInfo = new();
            // Storage image access in the shader expects the General layout.
            imageInfo.ImageLayout = VkImageLayout.General;
            imageInfo.ImageView = viewport.OffscreenTarget.ColorImage.ImageView;
            VkWriteDescriptorSet write = new();
            write.DescriptorType = VkDescriptorType.StorageImage;
            write.DstBinding = 0;
            write.DescriptorCount = 1;
            write.DstSet = DescriptorSets[viewport.Index];
            write.ImageInfo = &imageInfo;
            var device = ((DORDERENDeviceContextEx)Program.GetRenderer()).Device;
            // Issues one descriptor write per viewport, each pointing at that viewport's current
            // colour image view.
            device.UpdateDescriptorSets([write]);
        }
    }

    public static void Rebuild()
    {
        var renderer = Program.GetRenderer();
        var device = ((DORDERENDeviceContextEx)renderer).Device;
        // The layouts and pool survive a rebuild. The pipeline is recreated from the current
        // offscreen target, and the descriptors are rewritten to pick up the current image views.
        device.DestroyPipeline(Pipeline);
        BuildPipeline();
        UpdateDescriptorSets();
    }

    public static void Dispose()
    {
        var renderer = Program.GetRenderer();
        var device = ((DORDERENDeviceContextEx)renderer).Device;
        // The pipeline is destroyed before the layout it was created with.
        device.DestroyPipeline(Pipeline);
        device.DestroyPipelineLayout(PipelineLayout);
        device.DestroyDescriptorSetLayout(DescriptorSetLayout);
        device.DestroyDescriptorPool(DescriptorPool);
    }

    public static unsafe void Run(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
    {

        using (commandBuffer.TagRegion(Profiler.GpuTag.MsaaUpsample))
        {
            var target = viewport.OffscreenTarget;

            // The batch has room for exactly two barriers: the single-sample image for fragment
            // storage reads and the multisampled image as a colour attachment.
            BarrierBatch aaBatch = new(stackalloc VkImageMemoryBarrier2[2]);
            aaBatch.Add(target.ColorImage, ImageBarrierInfo.Presets.StorageReadF);
            aaBatch.Add(target.ColorMsaa, ImageBarrierInfo.Presets.ColorAttachmentReadWrite);
            aaBatch.SubmitAndFlush(commandBuffer);

            VkRenderingAttachmentInfo colorAttachment = new();
            colorAttachment.ImageLayout = VkImageLayout.ColorAttachmentOptimal;
            colorAttachment.ImageView = target.ColorMsaa.ImageView;
            // No resolve is done, so the result stays multisampled in ColorMsaa.
            colorAttachment.ResolveMode = VkResolveModeFlags.None;
            colorAttachment.ClearValue.Color.Float32 = default;
            // The attachment is cleared to zero before drawing, and the result is stored for later
            // passes.
            colorAttachment.LoadOp = VkAttachmentLoadOp.Clear;
            colorAttachment.StoreOp = VkAttachmentStoreOp.Store;

            VkRect2D r = new();
            // The render area starts at the origin and covers the viewport's size.
            r.Extent = new VkExtent2D(viewport.Size.X, viewport.Size.Y);

            VkRenderingInfo rInfo = new();
            rInfo.Flags = VkRenderingFlags.None;
            rInfo.RenderArea = r;
            rInfo.LayerCount = 1;
            rInfo.ViewMask = 0;
            rInfo.ColorAttachmentCount = 1;
            rInfo.ColorAttachments = &colorAttachment;
            rInfo.DepthAttachment = null;
            commandBuffer.BeginRendering(ref rInfo);

            commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);

            // Each viewport binds its own set, so it reads only its own colour image.
            VkDescriptorSet currentDescriptorSet = DescriptorSets[viewport.Index];
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0, [currentDescriptorSet], []);

            // The viewport is set on the command buffer before the draw; the pipeline takes its
            // dynamic state from the renderer.
            Program.SetViewport(commandBuffer);

            // Three vertices form one triangle, with no buffers bound.
            commandBuffer.Draw(3);

            commandBuffer.EndRendering();
            // Moves the single-sample image to the colour-attachment-write state after the read,
            // ready for later passes that write to it.
            commandBuffer.PipelineBarrier2(target.ColorImage, ImageBarrierInfo.Presets.ColorAttachmentWrite);
        }
    }
}
