using System;
using System.Collections.Generic;
using Ellatix.Memory;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;
using RenderCore.Pipelines;

namespace DORDEREN;

/// <summary>
/// Draws one full-screen triangle with the given shaders into a pass, sampling images added with
/// AddImage. The images sit at consecutive bindings from the first binding, all of one descriptor
/// type and read through one sampler; each frame in flight has its own descriptor set. The vertex
/// shader makes the triangle from the vertex index, so no vertex buffer is bound.
/// </summary>
public sealed class ScreenspaceRenderer : IDisposable
{
    private readonly Core.Renderer _renderer;
    private readonly IRenderPassInfo _pass;
    private readonly int _imageCount;
    private readonly int _firstBinding;
    private readonly int _frameCount;
    private readonly VkSampler _sampler;
    private readonly VkDescriptorType _descriptorType;
    private readonly VkShaderStageFlags _pushConstantStages;
    private readonly SimpleGraphicsPipeline _pipeline;
    private readonly List<(VkImageView View, VkImageLayout Layout)> _images = [];
    private DescriptorPoolEx? _descriptorPool;
    private VkDescriptorSet[] _descriptorSets = [];

    public ScreenspaceRenderer(
        Core.Renderer inRenderer,
        IRenderPassInfo inPass,
        ReadOnlySpan<ShaderReference> inShaders,
        int inImageCount,
        int inFirstBinding,
        int inFrameCount,
        VkSampler inSampler,
        PtrOwner<VkPipelineColorBlendStateCreateInfo> inBlendState,
        ReadOnlySpan<VkPushConstantRange> inPushConstantRanges,
        VkDescriptorType inDescriptorType)
    {
        _renderer = inRenderer;
        _pass = inPass;
        _imageCount = inImageCount;
        _firstBinding = inFirstBinding;
        _frameCount = inFrameCount;
        _sampler = inSampler;
        _descriptorType = inDescriptorType;

        _pipeline = new SimpleGraphicsPipeline(inRenderer.Device) { ExternalShaders = true };
        foreach (var shader in inShaders)
        {
            var module = shader.Get().Shader ?? throw new ArgumentException($"Shader {shader.Id} is not compiled", nameof(inShaders));
            _pipeline.SetShader(inRenderer.Device, module, shader.Get().Stage);
        }

        _pipeline.PushConstants = inPushConstantRanges.ToArray();
        foreach (var range in inPushConstantRanges)
        {
            _pushConstantStages |= range.StageFlags;
        }

        _pipeline.CreationSettings.ColorBlendState.Value = inBlendState.Value;
        _pipeline.CreationSettings.DepthStencilState.Value = Presets.DepthStencil.NoDepthTest.Value;
        _pipeline.CreationSettings.RasterizationState.Value = Presets.Rasterization.Fill.CullNone.Value;
        // The renderer's pass makes the viewport dynamic itself; a render target's leaves it to the
        // pipeline, as the other passes drawing into one do.
        if (inPass is Rendering.RenderTarget)
            _pipeline.CreationSettings.DynamicStates = [VkDynamicState.Viewport, VkDynamicState.Scissor];
        _pipeline.CreateVertexInput(0, 0);
        for (var i = 0; i < inImageCount; i++)
        {
            _pipeline.DescriptorLayoutCreator.SetBinding(inFirstBinding + i, inDescriptorType, VkShaderStageFlags.Fragment);
        }
    }

    /// <summary>
    /// Adds the next image, at the binding after the previous one; Build writes them.
    /// </summary>
    public void AddImage(VkImageView inView, VkImageLayout inLayout)
    {
        if (_images.Count == _imageCount)
        {
            throw new InvalidOperationException($"The screenspace pass samples {_imageCount} image(s)");
        }

        _images.Add((inView, inLayout));
    }

    /// <summary>
    /// Creates the pipeline for the pass and one descriptor set per frame holding the images.
    /// </summary>
    public void Build()
    {
        _pipeline.CreateLayout();
        _pipeline.RecreatePipeline(_pass);

        _descriptorPool?.Dispose();
        _descriptorPool = _renderer.Device.CreateDescriptorPool(new()
        {
            MaxSets = _frameCount,
            PoolSizes = [new VkDescriptorPoolSize { Type = _descriptorType, DescriptorCount = _frameCount * _imageCount }],
        });

        using var writer = new SimpleDescriptorSetCreator();
        for (var i = 0; i < _images.Count; i++)
        {
            writer.AddTexture(_firstBinding + i, _images[i].View, _sampler, _descriptorType, _images[i].Layout);
        }

        _descriptorSets = new VkDescriptorSet[_frameCount];
        for (var frame = 0; frame < _frameCount; frame++)
        {
            _descriptorSets[frame] = writer.CreateDescriptorSet(_renderer.Device, _descriptorPool, _pipeline.DescriptorLayout);
        }
    }

    /// <summary>
    /// Records the draw into the pass begun by the caller, with the push constants given.
    /// </summary>
    public void Render<T>(CommandBuffer inCommandBuffer, int inFrameIndex, in T inPushData) where T : unmanaged
    {
        inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _pipeline.Pipeline);
        inCommandBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics, _pipeline.PipelineLayout, 0, _descriptorSets[inFrameIndex], default);
        inCommandBuffer.PushConstants(_pipeline.PipelineLayout, _pushConstantStages, ByteSize.Zero, inPushData);
        inCommandBuffer.Draw(3, 1, 0, 0);
    }

    public void Dispose()
    {
        _descriptorPool?.Dispose();
        _pipeline.Dispose();
    }
}
