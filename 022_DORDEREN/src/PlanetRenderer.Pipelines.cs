/*
 * Creates and destroys the planet renderer's Vulkan objects. These are descriptor pools sized from
 * a set layout, the solid and wireframe terrain pipelines, the three compute pipelines for
 * building the mesh, and, in Dispose, everything the renderer owns. The render pipeline can be
 * tessellated or plain, depending on how many shader stages are loaded. Dispose destroys pipelines
 * before their layouts, descriptor pools before their set layouts, and unmaps memory before the
 * buffers behind it are freed.
 */
using System;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN;

public partial class PlanetRenderer
{
    /// <summary>
    /// One pool with room for setCount sets of the layout: each descriptor type the layout holds
    /// is reserved setCount times.
    /// </summary>
    private DescriptorPoolEx CreateDescriptorPool(DescriptorSetLayoutEx layout, int setCount)
    {
        // One pool size entry is made for each descriptor type in the layout, so the stack buffer
        // has exactly that many entries.
        Span<VkDescriptorPoolSize> poolSizes = stackalloc VkDescriptorPoolSize[layout.Descriptors.Count];
        var index = 0;
        foreach (var (type, count) in layout.Descriptors)
        {
            // Each type is reserved once per set. For example, a layout with 2 uniform buffers and
            // 1 sampler, with setCount 3, gives 6 uniform buffer descriptors and 3 sampler
            // descriptors.
            poolSizes[index++] = new VkDescriptorPoolSize { Type = type, DescriptorCount = count * setCount };
        }

        return _renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
        {
            MaxSets = setCount,
            PoolSizes = poolSizes
        });
    }

    /// <summary>
    /// The solid and the wireframe terrain pipelines, from the current stages. With the four
    /// tessellation stages the mesh is drawn as three-point patches.
    /// </summary>
    private unsafe void BuildRenderPipeline()
    {
        // The vertex input is built on the first call and reused by every rebuild after that.
        _meshVertexInput ??= MakeVertexInput();
        // Vertex and fragment stages alone make 2. Any count above that is taken to mean
        // tessellation stages are present.
        var tessellated = _renderShaderStages.Count > 2;

        var inputAssemblyState = new VkPipelineInputAssemblyStateCreateInfo
        {
            Topology = tessellated ? VkPrimitiveTopology.PatchList : VkPrimitiveTopology.TriangleList
        };
        // Each patch has three control points, one triangle of the mesh. This state is only linked
        // in when the pipeline is tessellated.
        var tessellationState = new VkPipelineTessellationStateCreateInfo { PatchControlPoints = 3 };
        var rasterizationState = new VkPipelineRasterizationStateCreateInfo
        {
            PolygonMode = VkPolygonMode.Fill,
            CullMode = VkCullModeFlags.Back,
            FrontFace = VkFrontFace.CounterClockwise,
            LineWidth = 1.0f
        };

        var createInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = _renderPipelineLayout,
            StageCount = _renderShaderStages.Count,
            Stages = _renderShaderStages,
            DynamicState = _renderer.DynamicStateInfo,
            ViewportState = _renderer.ViewportState,
            VertexInputState = _meshVertexInput,
            InputAssemblyState = &inputAssemblyState,
            TessellationState = tessellated ? &tessellationState : null,
            RasterizationState = &rasterizationState,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
            ColorBlendState = Presets.BlendState.BlendNone
        };
        _renderPassInfo.SetupGraphicsPipeline(ref createInfo);
        // The solid pipeline is created first, while the rasterizer state still holds Fill.
        _solid = _renderer.Device.CreateGraphicsPipeline(default, createInfo);

        // createInfo points at rasterizationState, so changing the local here makes the second
        // pipeline draw lines. Every other state stays the same as the solid pipeline.
        rasterizationState.PolygonMode = VkPolygonMode.Line;
        _wire = _renderer.Device.CreateGraphicsPipeline(default, createInfo);
    }

    /// <summary>
    /// The three mesh generation passes: vertex preparation, vertex finalisation and normals.
    /// </summary>
    private void BuildMeshPipeline()
    {
        _meshVertexPreparePipeline = CreateMeshComputePipeline("PlanetMeshVertexPrepareComp");
        _meshVertexFinalizePipeline = CreateMeshComputePipeline("PlanetMeshVertexFinalizeComp");
        _meshNormalPipeline = CreateMeshComputePipeline("PlanetMeshNormalComp");
    }

    /// <summary>
    /// Builds one compute pipeline on the shared mesh layout. It throws if the shader is not in the
    /// mod library or if the device does not return Success.
    /// </summary>
    private unsafe VkPipeline CreateMeshComputePipeline(string shaderName)
    {
        var shader = ModLibrary.Get<ShaderReference>(shaderName)
                     ?? throw new Exception($"Planet mesh shader '{shaderName}' not found");
        var info = new VkComputePipelineCreateInfo
        {
            Layout = _meshPipelineLayout,
            Stage = new VkPipelineShaderStageCreateInfo { Name = Presets.Entrypoint.Main, Module = shader.Shader.Value, Stage = shader.Stage },
        };
        // The call fills an array of pipelines, so a single-element buffer receives the one
        // pipeline created.
        Span<VkPipeline> pipelines = stackalloc VkPipeline[1];
        if (_renderer.Device.CreateComputePipelines(default, [info], null, pipelines) != VkResult.Success)
            throw new Exception($"Failed to create planet mesh pipeline '{shaderName}'");
        return pipelines[0];
    }

    /// <summary>
    /// Frees everything the renderer owns. Pipelines go before the layouts they were built with,
    /// and descriptor pools, which free their sets with them, go before the set layouts. Nothing
    /// should be used after this call.
    /// </summary>
    public void Dispose()
    {
        var device = _renderer.Device;

        device.DestroyPipeline(_solid);
        device.DestroyPipeline(_wire);
        device.DestroyPipeline(_meshVertexPreparePipeline);
        device.DestroyPipeline(_meshVertexFinalizePipeline);
        device.DestroyPipeline(_meshNormalPipeline);
        device.DestroyPipeline(_sunDepthPipeline);
        // The procedural-modifier pipeline array may be null, and then nothing is destroyed for
        // it.
        foreach (var pipeline in _proceduralModifierTerrainPipelines ?? [])
            device.DestroyPipeline(pipeline);

        device.DestroyPipelineLayout(_renderPipelineLayout);
        device.DestroyPipelineLayout(_meshPipelineLayout);
        device.DestroyPipelineLayout(_sunDepthPipelineLayout);
        _renderShaderStages.Dispose();
        _sunDepthShaderStages.Dispose();

        device.DestroyDescriptorPool(_renderDescriptorPool);
        device.DestroyDescriptorPool(_meshDescriptorPool);
        device.DestroyDescriptorSetLayout(_renderDescriptorSetLayout);
        device.DestroyDescriptorSetLayout(_meshDescriptorSetLayout);

        device.DestroySampler(_linearRepeatSampler);
        device.DestroySampler(_pointRepeatSampler);
        device.DestroySampler(_linearClampSampler);

        // The maps go before the buffers they view.
        _renderUboMap.Unmap();
        _meshUboMap.Unmap();
        _biomeDataMap.Unmap();
        _biomeMaterialsMap.Unmap();
        _proceduralModifiersMap.Unmap();
        _uvOffsetsStagingMap.Unmap();
        // The buffers are freed only after all the maps above have been removed.
        _renderUbo.Dispose();
        _meshUbo.Dispose();
        _uvOffsetsBuffer.Dispose();
        _uvOffsetsStagingBuffer.Dispose();
        _biomeDataBuffer.Dispose();
        _biomeMaterialBuffer.Dispose();
        _proceduralModifiersBuffer.Dispose();

        // Left empty when the mesh library had no terrain mesh.
        foreach (var buffers in (BufferEx[][])[_renderableVertexBuffers, _renderableNormalBuffers, _renderableColorBuffers, _heightAndGradientBuffers, _cullingIndexBuffers])
            foreach (var buffer in buffers)
                if (!buffer.IsNull())
                    buffer.Dispose();

        // Only the ground clutter renderer, frustum culling and texture streamer are null-checked.
        // The other helpers are always disposed.
        _groundClutterRenderer?.Dispose();
        _cloudShadowsRenderer.Dispose();
        _planetFrustumCulling?.Dispose();
        _textureStreamer?.Dispose();
        _planetExporter.Dispose();
        _biomeExporter.Dispose();
    }
}
