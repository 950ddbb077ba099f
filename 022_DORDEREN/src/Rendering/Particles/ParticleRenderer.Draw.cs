using System;
using Ellatix;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN.Rendering.Particles;

public unsafe partial class ParticleRenderer<TUpdate, TRender>
{
    /// <summary>
    /// Draws this frame's particle instances: one indexed indirect draw per queued command, over
    /// the shared particle meshes, reading each instance from the frame's render buffer.
    /// </summary>
    public void WriteCommandsColor(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
    {
        var drawCommands = _drawCommandVectors[frameIndex];
        if (drawCommands.ElementCount == 0) return;

        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _pipeline);

        // Sets follow the layout order: global, render buffer, the extra sets, then depth.
        Span<VkDescriptorSet> sets = stackalloc VkDescriptorSet[2 + _extraDescriptorSets.Length + (_useDepthTexture ? 1 : 0)];
        sets[0] = GlobalShaderBindings.DescriptorSet;
        sets[1] = _renderBufferDescriptorSets[frameIndex];
        _extraDescriptorSets.CopyTo(sets.Slice(2));
        if (_useDepthTexture)
            sets[^1] = _depthDescriptorSets![frameIndex];
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _pipelineLayout, 0, sets, [GlobalShaderBindings.DynamicOffset(viewport.Index)]);

        _meshBuffer.Bind(commandBuffer);
        commandBuffer.DrawIndexedIndirect(drawCommands.VkBuffer, ByteSize.Zero, (int)drawCommands.ElementCount, (ByteSize32)ByteSize.Of<VkDrawIndexedIndirectCommand>());
    }

    /// <summary>
    /// Builds the graphics pipeline for the main colour pass from the mesh buffer's vertex input
    /// and this renderer's depth, blend and cull settings.
    /// </summary>
    private void BuildPipeline()
    {
        var device = Program.GetRenderer().Device;
        var vertexShader = ModLibrary.Get<ShaderReference>(_vertexShader);
        var fragmentShader = ModLibrary.Get<ShaderReference>(_fragmentShader);
        Span<VkPipelineShaderStageCreateInfo> stages =
        [
            new VkPipelineShaderStageCreateInfo { Name = "main"u8.AsPointer(), Module = vertexShader.Shader.Value, Stage = vertexShader.Stage },
            new VkPipelineShaderStageCreateInfo { Name = "main"u8.AsPointer(), Module = fragmentShader.Shader.Value, Stage = fragmentShader.Stage },
        ];

        VkPipelineInputAssemblyStateCreateInfo inputAssembly = new() { Topology = VkPrimitiveTopology.TriangleList };
        VkPipelineRasterizationStateCreateInfo rasterization = new()
        {
            PolygonMode = VkPolygonMode.Fill,
            CullMode = _cullMode,
            FrontFace = VkFrontFace.CounterClockwise,
            LineWidth = 1f,
        };
        VkPipelineDepthStencilStateCreateInfo depthStencil = _depthStencilState;
        VkPipelineColorBlendAttachmentState blendAttachment = _colorBlendAttachment;
        VkPipelineColorBlendStateCreateInfo colorBlend = new() { AttachmentCount = 1, Attachments = &blendAttachment };

        // The viewport and scissor are dynamic, set by the pass (its viewport state has none).
        VkGraphicsPipelineCreateInfo info = new() { DynamicState = Program.GetRenderer().DynamicStateInfo };
        // The main pass fills the rendering formats, multisample and viewport state.
        Program.GetRendererContext().RenderPassInfo.SetupGraphicsPipeline(ref info);
        info.StageCount = stages.Length;
        info.Stages = stages.AsPointer();
        info.VertexInputState = _vertexInput;
        info.InputAssemblyState = &inputAssembly;
        info.RasterizationState = &rasterization;
        info.DepthStencilState = &depthStencil;
        info.ColorBlendState = &colorBlend;
        info.Layout = _pipelineLayout;
        _pipeline = device.CreateGraphicsPipeline(default(VkPipelineCache), info);
    }
}
