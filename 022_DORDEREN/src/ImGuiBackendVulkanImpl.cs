/*
 * Owns every GPU object ImGui drawing needs: a texture descriptor pool and set layout, a pipeline
 * layout with a vertex push-constant block, two shader modules, a linear clamped sampler, and
 * per-image vertex and index buffers. Each frame, RenderDrawData first lets ProcessTextureUpdates
 * create, upload or free textures. It then packs all draw lists into the next buffer slot and
 * records one indexed draw per ImGui command, each with its own scissor and texture set.
 * UpdateMainRenderPass must be called whenever the target pass changes. Dispose waits for the
 * device before destroying everything.
 */
using System;
using System.Collections.Generic;
using Ellatix;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN;

/// <summary>
/// Draws ImGui's draw lists into the main render pass. A texture is one descriptor set (a combined
/// image sampler at binding 0) whose handle is its ImTextureID, the way the UI coverage replay binds
/// it too. Its two shaders are built in, as it draws before any mod is loaded.
/// </summary>
public sealed class ImGuiBackendVulkanImpl : IDisposable
{
    /// <summary>
    /// Copied once by the constructor. SampleCount must match the render pass, ImageCount sets how
    /// many buffer slots rotate, and DescriptorPoolSize caps how many texture sets are alive at
    /// once, whether made by ProcessTextureUpdates or by outside AddTexture calls.
    /// </summary>
    public struct CreateInfo
    {
        public DeviceEx Device;
        public Queue GraphicsQueue;
        public VkRenderPass RenderPass;
        public VkSampleCountFlags SampleCount;
        public int ImageCount;
        public int MinImageCount;
        public int DescriptorPoolSize;
    }

    /// <summary>
    /// Mirrors the shader's push_constant block: two vec2 values, 16 bytes, whose size also sets
    /// the push-constant range.
    /// </summary>
    private struct PushConstants
    {
        public float2 Scale;
        public float2 Translate;
    }

    /// <summary>
    /// Positions arrive in display coordinates and are moved into clip space by the pushed scale
    /// and offset; colour and UV pass through unchanged.
    /// </summary>
    private const string VERTEX_SHADER = """
        #version 450
        layout(location = 0) in vec2 aPos;
        layout(location = 1) in vec2 aUV;
        layout(location = 2) in vec4 aColor;
        layout(push_constant) uniform PushConstants { vec2 uScale; vec2 uTranslate; };
        layout(location = 0) out vec4 vColor;
        layout(location = 1) out vec2 vUV;
        void main()
        {
            vColor = aColor;
            vUV = aUV;
            gl_Position = vec4(aPos * uScale + uTranslate, 0.0, 1.0);
        }
        """;

    /// <summary>
    /// Multiplies the vertex colour by the texel of the set bound at set 0, binding 0, which is the
    /// texture the draw command names.
    /// </summary>
    private const string FRAGMENT_SHADER = """
        #version 450
        layout(set = 0, binding = 0) uniform sampler2D sTexture;
        layout(location = 0) in vec4 vColor;
        layout(location = 1) in vec2 vUV;
        layout(location = 0) out vec4 fColor;
        void main()
        {
            fColor = vColor * texture(sTexture, vUV);
        }
        """;

    /// <summary>
    /// Not readonly, because UpdateMainRenderPass stores the new render pass in this copy.
    /// </summary>
    private CreateInfo _info;
    private readonly DescriptorPoolEx _descriptorPool;
    private readonly DescriptorSetLayoutEx _textureSetLayout;
    private readonly VkPipelineLayout _pipelineLayout;
    private readonly VkShaderModule _vertexShader;
    private readonly VkShaderModule _fragmentShader;
    private readonly VkSampler _sampler;
    private VkPipeline _pipeline;

    // One vertex and index buffer per swapchain image, so a frame's buffers are not rewritten
    // while an earlier frame may still read them.
    private readonly BufferEx[] _vertexBuffers;
    private readonly BufferEx[] _indexBuffers;
    /// <summary>
    /// Slot of the frame being written. RenderDrawData advances it before use, so with ImageCount 3
    /// successive frames use slots 1, 2, 0, 1.
    /// </summary>
    private int _frame;

    /// <summary>Textures ImGui asked for, keyed by their ImTextureID.</summary>
    private readonly Dictionary<ImTextureID, SimpleVkTexture> _ownedTextures = new();

    /// <summary>
    /// Layouts, sampler and shaders are built first, because UpdateMainRenderPass at the end needs
    /// the pipeline layout and both shader modules.
    /// </summary>
    public unsafe ImGuiBackendVulkanImpl(in CreateInfo createInfo)
    {
        _info = createInfo;
        var device = _info.Device;

        var io = ImGui.GetIO();
        // RendererHasVtxOffset lets ImGui split big lists with VtxOffset, which RenderDrawData
        // adds to each draw's vertex offset, so 16-bit indices still reach every vertex.
        // RendererHasTextures makes ImGui send texture requests through drawData.Textures.
        io.BackendFlags |= ImGuiBackendFlags.RendererHasVtxOffset | ImGuiBackendFlags.RendererHasTextures;

        // FreeDescriptorSet is needed for RemoveTexture to return single sets. The pool holds at
        // most DescriptorPoolSize sets and as many image-sampler descriptors, one per texture.
        _descriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
        {
            MaxSets = _info.DescriptorPoolSize,
            Flags = VkDescriptorPoolCreateFlags.FreeDescriptorSet,
            PoolSizes = [new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = _info.DescriptorPoolSize }]
        });
        _textureSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
        {
            Bindings = [new VkDescriptorSetLayoutBinding { Binding = 0, DescriptorType = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = VkShaderStageFlags.Fragment }]
        });
        // The texture set at set 0, plus a vertex-only push range starting at 0, as the vertex
        // shader declares it.
        _pipelineLayout = device.CreatePipelineLayout([_textureSetLayout],
            [new VkPushConstantRange { StageFlags = VkShaderStageFlags.Vertex, Offset = 0, Size = ByteSize.Of<PushConstants>() }]);
        _sampler = device.CreateSampler(Presets.Sampler.SamplerLinearClamped);

        _vertexShader = ShaderModuleUtils.FromString(device, System.Text.Encoding.UTF8.GetBytes(VERTEX_SHADER), VkShaderStageFlags.Vertex, debugName: "ImGui.vert"u8);
        _fragmentShader = ShaderModuleUtils.FromString(device, System.Text.Encoding.UTF8.GetBytes(FRAGMENT_SHADER), VkShaderStageFlags.Fragment, debugName: "ImGui.frag"u8);

        _vertexBuffers = new BufferEx[_info.ImageCount];
        _indexBuffers = new BufferEx[_info.ImageCount];

        UpdateMainRenderPass(_info.RenderPass);
    }

    /// <summary>
    /// Rebuilds the pipeline for a new render pass, after the renderer recreated its main pass.
    /// </summary>
    public unsafe void UpdateMainRenderPass(VkRenderPass renderPass)
    {
        var device = _info.Device;
        // Null on the first call, from the constructor, so there is nothing to destroy then.
        if (_pipeline.IsNotNull())
            device.DestroyPipeline(_pipeline);
        _info.RenderPass = renderPass;

        Span<VkPipelineShaderStageCreateInfo> stages =
        [
            Presets.ShaderStage.Vertex(_vertexShader),
            Presets.ShaderStage.Fragment(_fragmentShader),
        ];

        // One binding with ImDrawVert's stride. Offsets 0, 8 and 16 are its position, UV and
        // packed colour; the colour is read as four normalised bytes.
        var vertexInput = new VertexInput(1, 3)
            .AddBinding(0, ByteSize.Of<ImDrawVert>())
            .AddAttribute(0, 0, VkFormat.R32G32Sfloat, new ByteSize(0))
            .AddAttribute(1, 0, VkFormat.R32G32Sfloat, new ByteSize(8))
            .AddAttribute(2, 0, VkFormat.R8G8B8A8Unorm, new ByteSize(16));

        // Must match the sample count of the render pass passed in for the pipeline to be
        // compatible with it.
        var multisample = new VkPipelineMultisampleStateCreateInfo { RasterizationSamples = _info.SampleCount };
        // Counts only; the actual viewport and scissor are dynamic and set while recording in
        // RenderDrawData.
        var viewportState = new VkPipelineViewportStateCreateInfo { ViewportCount = 1, ScissorCount = 1 };
        var dynamicStates = stackalloc VkDynamicState[] { VkDynamicState.Viewport, VkDynamicState.Scissor };
        var dynamicState = new VkPipelineDynamicStateCreateInfo { DynamicStateCount = 2, DynamicStates = dynamicStates };

        // No culling, no depth test and alpha blending, so ImGui triangles draw in submission
        // order whatever their winding.
        var createInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = _pipelineLayout,
            RenderPass = renderPass,
            StageCount = stages.Length,
            Stages = stages.AsPointer(),
            VertexInputState = vertexInput,
            InputAssemblyState = Presets.InputAssembly.TriangleList,
            ViewportState = &viewportState,
            RasterizationState = Presets.Rasterization.Fill.CullNone,
            MultisampleState = &multisample,
            DepthStencilState = Presets.DepthStencil.NoDepthTest,
            ColorBlendState = Presets.BlendState.BlendColorAlpha,
            DynamicState = &dynamicState,
        };
        _pipeline = device.CreateGraphicsPipeline(default, createInfo);
    }

    /// <summary>
    /// Makes, refreshes or frees the textures ImGui asks for in this frame's draw data.
    /// </summary>
    public unsafe void ProcessTextureUpdates(in ImDrawData drawData)
    {
        if (drawData.Textures.IsNull())
            return;

        foreach (var texture in drawData.Textures.Value)
        {
            if (texture.Status == ImTextureStatus.WantCreate || texture.Status == ImTextureStatus.WantUpdates)
            {
                // An update uploads the whole image again; a new texture gets its image and set
                // first.
                if (!_ownedTextures.TryGetValue(texture.TexID, out var image))
                {
                    // The image takes ImGui's width and height in an RGBA8 format.
                    image = new SimpleVkTexture("ImGui.Texture", _info.Device, texture.Ptr->Width, texture.Ptr->Height, 1, VkFormat.R8G8B8A8Unorm, 1);
                    var textureRef = AddTexture(_sampler, image.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
                    // The texture id becomes the descriptor set handle, so draw commands using it
                    // bind this set; the same id keys _ownedTextures.
                    texture.SetTexID(textureRef._TexID);
                    _ownedTextures.Add(textureRef._TexID, image);
                }

                using var staging = _info.Device.CreateStagingPool(_info.GraphicsQueue);
                var commandBuffer = staging.NextCommandBuffer();
                commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
                image.UploadData(staging, commandBuffer, texture.GetPixels().AsSpan<byte>(texture.GetSizeInBytes()), []);
                commandBuffer.End();
                // Waiting means the status becomes Ok only once the pixels are uploaded, at the
                // cost of a blocking submit per created or updated texture.
                staging.Submit().Wait();
                texture.SetStatus(ImTextureStatus.Ok);
            }
            else if (texture.Status == ImTextureStatus.WantDestroy)
            {
                // Only textures this backend made are freed; any other id is still marked
                // destroyed below.
                if (_ownedTextures.Remove(texture.TexID, out var image))
                {
                    RemoveTexture(new ImTextureRef(texture.TexID));
                    image.Dispose();
                }

                texture.SetTexID(ImTextureID.Invalid);
                texture.SetStatus(ImTextureStatus.Destroyed);
            }
        }
    }

    /// <summary>
    /// Records the current draw data into the render pass begun on commandBuffer.
    /// </summary>
    public unsafe void RenderDrawData(CommandBuffer commandBuffer)
    {
        // Null until ImGui has produced draw data, in which case nothing is recorded.
        ImDrawData* drawDataPtr = ImGui.PInvoke.GetDrawData();
        if (drawDataPtr == null)
            return;
        ref var drawData = ref *drawDataPtr;

        // Texture requests are served before the early return below, so they are handled even on
        // frames that draw nothing.
        ProcessTextureUpdates(drawData);

        // Display size times framebuffer scale: 1280 x 720 at scale 2 gives 2560 x 1440 pixels. A
        // zero size skips drawing.
        var framebufferWidth = (int)(drawData.DisplaySize.X * drawData.FramebufferScale.X);
        var framebufferHeight = (int)(drawData.DisplaySize.Y * drawData.FramebufferScale.Y);
        if (drawData.TotalVtxCount == 0 || framebufferWidth <= 0 || framebufferHeight <= 0)
            return;

        _frame = (_frame + 1) % _vertexBuffers.Length;
        // Sized for the whole frame: TotalVtxCount vertices and TotalIdxCount 16-bit indices,
        // matching the Uint16 index type bound below.
        var vertexBuffer = EnsureBuffer(ref _vertexBuffers[_frame], ByteSize.Of<ImDrawVert>((ElementCount)drawData.TotalVtxCount), VkBufferUsageFlags.VertexBuffer);
        var indexBuffer = EnsureBuffer(ref _indexBuffers[_frame], ByteSize.Of<ushort>((ElementCount)drawData.TotalIdxCount), VkBufferUsageFlags.IndexBuffer);

        // Lists are packed back to back in CmdLists order; the draw loop walks the same offsets.
        using (var vertexMemory = vertexBuffer.Map())
        using (var indexMemory = indexBuffer.Map())
        {
            var vertices = vertexMemory.AsSpan<ImDrawVert>();
            var indices = indexMemory.AsSpan<ushort>();
            int vertexOffset = 0, indexOffset = 0;
            foreach (var commandList in drawData.CmdLists)
            {
                commandList.VtxBuffer.AsSpan().CopyTo(vertices[vertexOffset..]);
                commandList.IdxBuffer.AsSpan().CopyTo(indices[indexOffset..]);
                vertexOffset += commandList.VtxBuffer.Count;
                indexOffset += commandList.IdxBuffer.Count;
            }
        }

        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _pipeline);
        commandBuffer.BindVertexBuffer(0, vertexBuffer);
        commandBuffer.BindIndexBuffer(indexBuffer, VkIndexType.Uint16);
        // Covers the whole framebuffer from the origin; the per-command scissor does the clipping.
        commandBuffer.SetViewport(new VkViewport { Width = framebufferWidth, Height = framebufferHeight, MinDepth = 0.0f, MaxDepth = 1.0f });

        // Maps display coordinates to clip space: pos * 2 / size - 1 - displayPos * 2 / size.
        var scale = new float2(2.0f / drawData.DisplaySize.X, 2.0f / drawData.DisplaySize.Y);
        // With DisplayPos (0, 0) and DisplaySize (1280, 720), scale is (2/1280, 2/720) and
        // translate is (-1, -1), so the point (640, 360) lands at the clip-space centre.
        commandBuffer.PushConstants(_pipelineLayout, VkShaderStageFlags.Vertex, ByteSize.Zero, new PushConstants
        {
            Scale = scale,
            Translate = new float2(-1.0f - drawData.DisplayPos.X * scale.X, -1.0f - drawData.DisplayPos.Y * scale.Y)
        });

        // Clip rects are in display coordinates; subtracting DisplayPos and multiplying by
        // FramebufferScale gives framebuffer pixels.
        var clipOffset = drawData.DisplayPos;
        var clipScale = drawData.FramebufferScale;
        // Running start of each list in the packed buffers, advanced the same way as the packing
        // loop above.
        int globalVertexOffset = 0, globalIndexOffset = 0;
        foreach (var commandList in drawData.CmdLists)
        {
            foreach (var command in commandList.CmdBuffer)
            {
                // Commands carrying a user callback are skipped, not invoked.
                if (command.UserCallback != 0)
                    continue;

                // The clip rect in framebuffer pixels, clamped to it, as a scissor offset must not
                // be negative.
                var clipMin = float2.Max(new float2((command.ClipRect.X - clipOffset.X) * clipScale.X, (command.ClipRect.Y - clipOffset.Y) * clipScale.Y), float2.Zero);
                var clipMax = float2.Min(new float2((command.ClipRect.Z - clipOffset.X) * clipScale.X, (command.ClipRect.W - clipOffset.Y) * clipScale.Y), new float2(framebufferWidth, framebufferHeight));
                // ClipRect (10, 20, 110, 70) with DisplayPos 0 and scale 2 gives min (20, 40) and
                // max (220, 140), a 200 x 100 scissor at (20, 40). A rect that is empty after
                // clamping draws nothing.
                if (clipMax.X <= clipMin.X || clipMax.Y <= clipMin.Y)
                    continue;

                commandBuffer.SetScissor(new VkRect2D
                {
                    Offset = new VkOffset2D { X = (int)clipMin.X, Y = (int)clipMin.Y },
                    Extent = new VkExtent2D { Width = (int)(clipMax.X - clipMin.X), Height = (int)(clipMax.Y - clipMin.Y) }
                });
                // The texture id is a descriptor set handle, as AddTexture made it, bound at set 0
                // for the fragment sampler.
                commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _pipelineLayout, 0, [new VkDescriptorSet((nint)command.GetTexID().Value)]);
                // IdxOffset and VtxOffset count from their own list, so the list's start is added.
                // IdxOffset 30 in a list following one of 120 indices starts at index 150.
                commandBuffer.DrawIndexed((int)command.ElemCount, 1, (int)command.IdxOffset + globalIndexOffset, (int)command.VtxOffset + globalVertexOffset, 0);
            }

            globalVertexOffset += commandList.VtxBuffer.Count;
            globalIndexOffset += commandList.IdxBuffer.Count;
        }
    }

    /// <summary>
    /// A descriptor set for the view, whose handle is the texture id ImGui draws it with.
    /// </summary>
    public unsafe ImTextureRef AddTexture(VkSampler sampler, VkImageView imageView, VkImageLayout imageLayout)
    {
        // Takes one set from the pool per call. ProcessTextureUpdates frees only the sets it made
        // itself, so other callers pass their reference to RemoveTexture.
        var set = _info.Device.AllocateDescriptorSet(_descriptorPool, _textureSetLayout);
        var imageInfo = new VkDescriptorImageInfo { Sampler = sampler, ImageView = imageView, ImageLayout = imageLayout };
        _info.Device.UpdateDescriptorSets([new VkWriteDescriptorSet
        {
            DstSet = set,
            DstBinding = 0,
            DescriptorCount = 1,
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            ImageInfo = &imageInfo
        }]);
        // The set handle, widened to 64 bits, is the texture id; RenderDrawData and RemoveTexture
        // turn it back into a set.
        return new ImTextureRef(new ImTextureID((ulong)set.VkHandle));
    }

    public void RemoveTexture(ImTextureRef texture)
    {
        // Converts the id back into its set handle and returns that set to the pool.
        _info.Device.FreeDescriptorSet(_descriptorPool, new VkDescriptorSet((nint)texture._TexID.Value));
    }

    /// <summary>
    /// Buffers only grow, to the size asked for; the old one is freed first, its frame being long
    /// done by the time its slot comes round again.
    /// </summary>
    private BufferEx EnsureBuffer(ref BufferEx buffer, ByteSize size, VkBufferUsageFlags usage)
    {
        // A slot holding 1000 bytes is reused for a request of 800, but replaced by a new
        // 1200-byte buffer for a request of 1200; no headroom is added.
        if (!buffer.IsNull() && buffer.BufferSize.Bytes >= size.Bytes)
            return buffer;

        if (!buffer.IsNull())
            buffer.Dispose();
        // Host-visible, coherent memory lets RenderDrawData map and write it directly without a
        // flush.
        buffer = _info.Device.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "ImGui." + usage,
            BufferUsage = usage,
            BufferSize = size,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        return buffer;
    }

    public void Dispose()
    {
        var device = _info.Device;
        // Waits so no submitted frame still uses the buffers, textures or pipeline destroyed
        // below.
        device.WaitIdle();
        foreach (var texture in _ownedTextures.Values)
            texture.Dispose();
        _ownedTextures.Clear();
        foreach (var buffer in (BufferEx[])[.. _vertexBuffers, .. _indexBuffers])
            if (!buffer.IsNull())
                buffer.Dispose();
        device.DestroyPipeline(_pipeline);
        device.DestroyShaderModule(_vertexShader);
        device.DestroyShaderModule(_fragmentShader);
        device.DestroySampler(_sampler);
        device.DestroyPipelineLayout(_pipelineLayout);
        _textureSetLayout.Dispose();
        // The pool goes last; destroying it also releases any texture sets never removed.
        _descriptorPool.Dispose();
    }
}
