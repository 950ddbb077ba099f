using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;
using RenderCore.Mesh;
using RenderCore.Pipelines;

namespace DORDEREN;

/// <summary>
/// Draws a celestial seen from far away as a textured sphere: the sphere mesh scaled to the body's
/// mean radius, turned with the body and placed at its camera-relative position.
/// </summary>
public class DistantSphereRenderer : IDisposable
{
    /// <summary>
    /// Pushed to both stages: the sphere's model matrix and the bindless id of the body's diffuse
    /// texture. 80 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct PushConstants
    {
        public float4x4 Model;
        public int DiffuseTextureId;
        private int _pad0, _pad1, _pad2;
    }

    private readonly StaticCelestial _celestial;
    private readonly RendererContext _rendererContext;
    private readonly ShaderReference[] _shaders;
    private readonly SimpleVkMeshAtlas _sphereMesh;
    private SimpleGraphicsPipeline _pipeline;

    public DistantSphereRenderer(StaticCelestial celestial, RendererContext rendererContext, MeshReference sphereMesh, ShaderReference[] shaders)
    {
        _celestial = celestial;
        _rendererContext = rendererContext;
        _shaders = shaders;

        Core.Renderer renderer = rendererContext;
        using (StagingPool stagingPool = StagingPoolExtensions.CreateStagingPool(renderer.Allocator, renderer.GraphicsAndCompute, 1))
        {
            _sphereMesh = new SimpleVkMeshAtlas(renderer, stagingPool, new List<MeshAsset> { sphereMesh.HostPrimitives[0] });
        }

        _pipeline = CreatePipeline();
    }

    public void Render(Viewport viewport, CommandBuffer commandBuffer, int frameIndex)
    {
        var camera = viewport.GetCamera();
        double3 positionEgo = camera.EclToEgo(_celestial.GetPositionEcl());
        double4x4 model = double4x4.CreateScale(_celestial.MeanRadius)
                          * double4x4.CreateFromQuaternion(_celestial.GetCcf2Cce())
                          * double4x4.CreateTranslation(positionEgo);

        _pipeline.BindToCommandBuffer(commandBuffer);
        // The pipeline's own (empty) set is set 0; the global and texture sets follow.
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _pipeline.PipelineLayout, 1,
            [GlobalShaderBindings.DescriptorSet, Program.Instance.TextureSystem.DescriptorSet],
            [GlobalShaderBindings.DynamicOffset(viewport.Index)]);
        commandBuffer.PushConstants(_pipeline.PipelineLayout, VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment, ByteSize.Zero, new PushConstants
        {
            Model = float4x4.Pack(ref model),
            DiffuseTextureId = _celestial.BodyTemplate.DiffuseReference?.BindlessHandle ?? 0,
        });
        commandBuffer.BindVertexBuffer(0, _sphereMesh.GetVertexBuffer(MeshAttribute.Position));
        commandBuffer.BindVertexBuffer(1, _sphereMesh.GetVertexBuffer(MeshAttribute.Normal));
        commandBuffer.BindVertexBuffer(2, _sphereMesh.GetVertexBuffer(MeshAttribute.Uv0));
        commandBuffer.BindIndexBuffer(_sphereMesh.IndexBuffer, ByteSize.Zero, _sphereMesh.IndexBufferType);
        commandBuffer.DrawIndexed(_sphereMesh.GetIndexCount(0), 1, _sphereMesh.GetIndexOffset(0), _sphereMesh.GetVertexOffset(0), 0);
    }

    /// <summary>
    /// The pipeline is built again for the current pass.
    /// </summary>
    public void RebuildFrameResources()
    {
        DisposePipeline();
        _pipeline = CreatePipeline();
    }

    public void Dispose()
    {
        DisposePipeline();
        _sphereMesh.Dispose();
    }

    private void DisposePipeline()
    {
        _pipeline.FreeDescriptorSet(Program.Instance.RenderGlobals.DescriptorPool);
        _pipeline.Dispose();
    }

    private SimpleGraphicsPipeline CreatePipeline()
    {
        var device = _rendererContext.Renderer.Device;
        SimpleGraphicsPipeline pipeline = new(device);
        // The modules are the mod's shaders, shared by every body's pipeline: a rebuild keeps them.
        pipeline.ExternalShaders = true;
        foreach (var shader in _shaders)
            pipeline.SetShader(device, shader.Shader.Value, shader.Stage);
        pipeline.CreateVertexInput(3, 3)
            .AddAttributeBinding<float3>(0, 0, VkVertexInputRate.Vertex)
            .AddAttributeBinding<float3>(1, 1, VkVertexInputRate.Vertex)
            .AddAttributeBinding<float2>(2, 2, VkVertexInputRate.Vertex);
        pipeline.SetPushConstant<PushConstants>(VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment);
        pipeline.ExternalSets = [GlobalShaderBindings.DescriptorSetLayout, Program.Instance.TextureSystem.Layout];
        pipeline.CreationSettings.DynamicStates = [VkDynamicState.Viewport, VkDynamicState.Scissor];
        // The scene's depth is reversed (cleared to 0, nearer is greater).
        pipeline.CreationSettings.DepthStencilState.Value = RenderingPresets.ReverseZDepthStencil.DepthTestWrite.Value;
        pipeline.CreateLayoutsAndSets(Program.Instance.RenderGlobals.DescriptorPool);
        pipeline.RecreatePipeline(_rendererContext.RenderPassInfo);
        return pipeline;
    }
}
