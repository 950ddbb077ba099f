/*
 * Records the draw of one part into its thumbnail image, using a graphics pipeline built once at
 * construction. The pipeline uses descriptor set layouts and a sampler taken from
 * PartModelRenderer.ColorData. The constructor builds the pipeline layout before the pipeline,
 * because the pipeline uses it. RecordPartRender moves the thumbnail and a depth image into
 * attachment layouts, clears both, and draws the part's indirect commands from the shared
 * interleaved mesh. It then leaves the thumbnail ready for sampled reads. Dispose destroys only
 * the pipeline and its layout, not the borrowed layouts or sampler.
 */
using System;
using System.Runtime.CompilerServices;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Thumbnails;
using Core;

public sealed partial class ThumbnailRenderer : IDisposable
{
    private readonly Renderer _renderer;
    private readonly Device _device;
    /// <summary>
    /// This is read from the current settings on every access, so a changed setting affects the
    /// next recorded render. The render area and viewport assume the thumbnail and depth images are
    /// at least this size on each side.
    /// </summary>
    public static int SIZE => GameSettings.Current.Graphics.PartThumbnailSize;

    public static readonly VkFormat ColorFormat = VkFormat.R8G8B8A8Unorm;
    public static readonly VkFormat DepthFormat = VkFormat.D16Unorm;

    public VkPipelineLayout PipelineLayout;
    public VkPipeline Pipeline;
    public Ellatix.VulkanApi.Abstractions.DescriptorSetLayoutEx PerInstanceDataDescriptorSetLayout;
    public Ellatix.VulkanApi.Abstractions.DescriptorSetLayoutEx PerDrawDataDescriptorSetLayout;
    public VkSampler Sampler;

    public ThumbnailRenderer(Renderer inRenderer)
    {
        _renderer = inRenderer;
        _device = inRenderer.Device;
        PerInstanceDataDescriptorSetLayout = PartModelRenderer.ColorData.PerInstanceDataDescriptorSetLayout;
        PerDrawDataDescriptorSetLayout = PartModelRenderer.ColorData.PerDrawDataDescriptorSetLayout;
        Sampler = PartModelRenderer.ColorData.Sampler;
        CreatePipelineLayout();
        CreatePipeline();
    }

    private void CreatePipelineLayout()
    {
        // The range must cover what RecordPartRender pushes, which is Program.TonemapData at
        // offset zero for the fragment stage.
        VkPushConstantRange range = new()
        {
            StageFlags = VkShaderStageFlags.Fragment,
            Offset = ByteSize.Zero,
            Size = ByteSize.Of<CompositeData>(),
        };
        // The set order here is 0 global, 1 textures, 2 per-draw, 3 per-instance. RecordPartRender
        // binds sets 0–1 and then 2–3 in this order, so reordering this list breaks those binds.
        PipelineLayout = _device.CreatePipelineLayout(
            stackalloc VkDescriptorSetLayout[]
            {
                GlobalShaderBindings.DescriptorSetLayout,
                Program.Instance.TextureSystem.Layout,
                PerDrawDataDescriptorSetLayout,
                PerInstanceDataDescriptorSetLayout,
            },
            [range]);
    }

    /// <summary>
    /// The part's shared interleaved mesh (position, normal, uv) drawn into the RGBA8 thumbnail
    /// with a reverse-Z depth test, by the indirect mesh vertex shader and the thumbnail fragment
    /// shader, which takes the tonemap data as its push constant.
    /// </summary>
    private unsafe void CreatePipeline()
    {
        Span<VkPipelineShaderStageCreateInfo> stages =
        [
            Presets.ShaderStage.Vertex(ModLibrary.Get<ShaderReference>("MeshIndirectVert").Shader!.Value),
            Presets.ShaderStage.Fragment(ModLibrary.Get<ShaderReference>("ThumbnailFrag").Shader!.Value),
        ];

        // The format is copied to a local so that its address can be stored in
        // ColorAttachmentFormats. That pointer stays valid only until this method returns, which
        // covers the CreateGraphicsPipeline call.
        var colorFormat = ColorFormat;
        VkPipelineRenderingCreateInfo renderingCreateInfo = new()
        {
            ColorAttachmentCount = 1,
            ColorAttachmentFormats = &colorFormat,
            DepthAttachmentFormat = DepthFormat,
            StencilAttachmentFormat = VkFormat.Undefined,
        };
        VkPipelineMultisampleStateCreateInfo multisampleState = new() { RasterizationSamples = VkSampleCountFlags.Count1 };

        // The single vertex binding has a stride of two float3 plus one float2. With a 12-byte
        // float3, that is 32 bytes: position at 0, normal at 12 and uv at 24, matching the three
        // attribute formats.
        VkGraphicsPipelineCreateInfo createInfo = new()
        {
            Next = &renderingCreateInfo,
            Layout = PipelineLayout,
            StageCount = stages.Length,
            Stages = stages.AsPointer(),
            DynamicState = _renderer.DynamicStateInfo,
            ViewportState = _renderer.ViewportState,
            VertexInputState = new VertexInput(1, 3)
                .AddBinding(0, ByteSize.Of<float3>() * 2 + ByteSize.Of<float2>(), VkVertexInputRate.Vertex)
                .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat, 0)
                .AddAttribute(1, 0, VkFormat.R32G32B32Sfloat, ByteSize.Of<float3>())
                .AddAttribute(2, 0, VkFormat.R32G32Sfloat, ByteSize.Of<float3>() * 2),
            InputAssemblyState = Presets.InputAssembly.TriangleList,
            RasterizationState = Presets.Rasterization.Fill.CullBack,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
            ColorBlendState = Presets.BlendState.BlendNone,
            MultisampleState = &multisampleState,
        };
        // No pipeline cache is used.
        Pipeline = _device.CreateGraphicsPipeline(default, createInfo);
    }

    /// <summary>
    /// This only records commands and does not submit them. The viewport argument is used only to
    /// pick the dynamic offset into the global bindings.
    /// </summary>
    public unsafe void RecordPartRender(CommandBuffer commandBuffer, ThumbnailReference thumbnailRef, ThumbnailRenderResources resources, Viewport viewport, string partId)
    {
        VkExtent2D size = new(SIZE, SIZE);

        using var _ = commandBuffer.TagRegion(Profiler.GpuTag.Thumbnail, partId);

        // Starting from the undefined layout lets the driver discard old contents, which is fine
        // because both attachments are cleared on load.
        var colorInitialBarrier = new ImageTransition(thumbnailRef.ImageView.Image.VkImage, ImageBarrierInfo.Presets.Undefined, ImageBarrierInfo.Presets.ColorAttachmentWrite);
        // This barrier is limited to the depth aspect of a single level and layer of the depth
        // image.
        var depthInitialBarrier = new ImageTransition(resources.DepthImage.VkImage, ImageBarrierInfo.Presets.Undefined, ImageBarrierInfo.Presets.DepthStencilAttachmentWrite, ImageTransition.Subresource(VkImageAspectFlags.Depth, 0, 1, 0, 1));

        commandBuffer.TransitionImages2([
            colorInitialBarrier,
            depthInitialBarrier
        ]);

        // The clear is zero in every channel, so pixels the part does not cover stay fully
        // transparent.
        VkRenderingAttachmentInfo colorAttachment = new()
        {
            ImageView = thumbnailRef.ImageView.VkImageView,
            ImageLayout = VkImageLayout.ColorAttachmentOptimal,
            LoadOp = VkAttachmentLoadOp.Clear,
            StoreOp = VkAttachmentStoreOp.Store,
            ClearValue = new VkClearValue
            {
                Color = new VkClearColorValue
                {
                    Float32 = float4.Zero
                }
            }
        };

        // Depth is cleared to 0 because the pipeline uses reverse-Z, where 0 is the far plane.
        // Depth is not stored, since it is only needed while this pass runs.
        VkRenderingAttachmentInfo depthAttachment = new()
        {
            ImageView = resources.DepthImageView.VkImageView,
            ImageLayout = VkImageLayout.DepthStencilAttachmentOptimal,
            LoadOp = VkAttachmentLoadOp.Clear,
            StoreOp = VkAttachmentStoreOp.DontCare,
            ClearValue = new VkClearValue
            {
                DepthStencil = new VkClearDepthStencilValue
                {
                    Depth = 0f,
                    Stencil = 0
                }
            }
        };

        VkRenderingInfo renderingInfo = new()
        {
            RenderArea = new VkRect2D(size),
            LayerCount = 1,
            ColorAttachmentCount = 1,
            ColorAttachments = &colorAttachment,
            DepthAttachment = &depthAttachment
        };

        commandBuffer.BeginRendering(ref renderingInfo);

        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);

        commandBuffer.PushConstants(
            PipelineLayout,
            VkShaderStageFlags.Fragment,
            ByteSize.Zero,
            Program.TonemapData);

        // The viewport covers the full SIZE-by-SIZE target with the standard 0–1 depth range.
        VkViewport vulkanViewport = new()
        {
            X = 0f,
            Y = 0f,
            Width = SIZE,
            Height = SIZE,
            MinDepth = 0f,
            MaxDepth = 1f
        };
        VkRect2D scissor = new(size);

        commandBuffer.SetViewport(0, [vulkanViewport]);
        commandBuffer.SetScissor(0, [scissor]);
        // This binds sets 0 and 1 with a single dynamic offset, derived from viewport.Index, so
        // the global bindings read that viewport's slice.
        commandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Graphics,
            PipelineLayout,
            0,
            [GlobalShaderBindings.DescriptorSet, Program.Instance.TextureSystem.DescriptorSet],
            stackalloc ByteSize32[] { GlobalShaderBindings.DynamicOffset(viewport.Index) });

        // This binds sets 2 and 3, the part's per-draw and per-instance data, with no dynamic
        // offsets.
        commandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Graphics,
            PipelineLayout,
            2,
            [
                resources.PerDrawDescriptorSet,
                resources.PerInstanceDescriptorSet
            ]);

        // Both shared buffers are bound at offset zero. The firstIndex and vertexOffset fields in
        // each indirect command therefore select the part's range inside the shared mesh.
        commandBuffer.BindIndexBuffer(DeviceMeshInterleaved.Shared.IndexAllocation.VkBuffer, ByteSize.Zero, DeviceMeshInterleaved.Shared.UniversalIndexType);
        commandBuffer.BindVertexBuffer(0, DeviceMeshInterleaved.Shared.VertexAllocation.VkBuffer, ByteSize.Zero);

        // This issues one draw per element in the vector. The stride equals the command size, so
        // the commands must be tightly packed.
        commandBuffer.DrawIndexedIndirect(
            resources.DrawCommandVector.VkBuffer,
            resources.DrawCommandVector.Offset,
            (int)resources.DrawCommandVector.ElementCount,
            (ByteSize32)ByteSize.Of<VkDrawIndexedIndirectCommand>()
        );

        commandBuffer.EndRendering();

        // The thumbnail moves from attachment writes to sampled reads, because
        // GetOrCreateImGuiTexture registers its view for shader-read use.
        var architectureToShaderReadOnlyBarrier = new ImageTransition(thumbnailRef.ImageView.Image.VkImage, ImageBarrierInfo.Presets.ColorAttachmentWrite, ImageBarrierInfo.Presets.SampledReadF);
        commandBuffer.TransitionImages2([architectureToShaderReadOnlyBarrier]);
    }

    public void Dispose()
    {
        _device.DestroyPipeline(Pipeline);
        _device.DestroyPipelineLayout(PipelineLayout);
    }
}
