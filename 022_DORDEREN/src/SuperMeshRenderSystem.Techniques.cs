using System;
using Ellatix;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering.PBR.PushConstants;
using RenderCore;
using RenderCore.Systems;

namespace DORDEREN;

/// <summary>
/// The mesh techniques' pipeline layouts. Set 0 is the technique's own: the per-draw camera UBO
/// at binding 0 (dynamic offset) and, for skinned meshes, the frame's bone matrices at binding 1.
/// The shared sets follow: textures 1, materials 2, then shadows, lights and the global bindings
/// as each pass reads them. Vertex input: positions at binding 0 (location 0), the interleaved
/// attributes at binding 1 from location 1, the instance data per instance at binding 3.
/// </summary>
public partial class SuperMeshRenderSystem
{
    private void SetupDefaultRenderers(Device device, IRenderPassInfo pass, out MeshRenderTechnique staticPbr, out MeshRenderTechnique skinnedPbr)
    {
        staticPbr = CreatePbrTechnique(pass, false);
        skinnedPbr = CreatePbrTechnique(pass, true);
    }

    private void SetupPrePassRenderers(Device device, IRenderPassInfo pass, out MeshRenderTechnique staticPrePass, out MeshRenderTechnique skinnedPrePass)
    {
        staticPrePass = CreatePrePassTechnique(pass, false);
        skinnedPrePass = CreatePrePassTechnique(pass, true);
    }

    /// <summary>
    /// A lit technique: textures, materials, shadows, lights and the global bindings, with the PBR
    /// push constants.
    /// </summary>
    internal MeshRenderTechnique CreatePbrTechnique(IRenderPassInfo pass, bool skinned)
    {
        var technique = CreateTechnique(pass, skinned);
        technique.ShadowSetBinding = 3;
        technique.LightSetBinding = 4;
        technique.GlobalShaderBindingsBinding = 5;
        technique.PbrPushConstants = new PBRPushConstants();
        technique.PipelineWrapper.SetPushConstant<PBRPushConstants.Data>(VkShaderStageFlags.Fragment);
        technique.PipelineWrapper.ExternalSets =
        [
            TextureSystem.Layout, MaterialSystem.DescriptorSetLayout, ShadowMapSystem.DescriptorSetLayout,
            LightSystem.DescriptorSetLayout, GlobalShaderBindings.DescriptorSetLayout,
        ];
        CreateLayoutAndSet(technique);
        return technique;
    }

    /// <summary>
    /// A pre-pass technique: textures, materials and the global bindings.
    /// </summary>
    internal MeshRenderTechnique CreatePrePassTechnique(IRenderPassInfo pass, bool skinned)
    {
        var technique = CreateTechnique(pass, skinned);
        technique.GlobalShaderBindingsBinding = 3;
        technique.PipelineWrapper.ExternalSets =
        [
            TextureSystem.Layout, MaterialSystem.DescriptorSetLayout, GlobalShaderBindings.DescriptorSetLayout,
        ];
        CreateLayoutAndSet(technique);
        return technique;
    }

    private MeshRenderTechnique CreateTechnique(IRenderPassInfo pass, bool skinned) => skinned
        ? CreateTechnique<InterleavedVertexSkinned>(pass, MeshIndirectSystemSkinned, GltfSystemSkinned, true)
        : CreateTechnique<InterleavedVertex>(pass, MeshIndirectSystem, GltfSystem, false);

    /// <summary>
    /// Shadow-map techniques: the shadow set carries the cascades, the cascade drawn is pushed to
    /// the vertex stage, and depth is biased by the cascade settings.
    /// </summary>
    internal void SetupDepthRenderers(Device device, IRenderPassInfo pass, VkDescriptorSetLayout shadowLayout, float depthBias, float slopeBias,
        out MeshRenderTechnique staticDepth, out MeshRenderTechnique skinnedDepth)
    {
        staticDepth = CreateTechnique<InterleavedVertex>(pass, MeshIndirectSystem, GltfSystem, false);
        skinnedDepth = CreateTechnique<InterleavedVertexSkinned>(pass, MeshIndirectSystemSkinned, GltfSystemSkinned, true);
        foreach (var technique in (ReadOnlySpan<MeshRenderTechnique>)[staticDepth, skinnedDepth])
        {
            technique.ShadowSetBinding = 3;
            technique.PipelineWrapper.SetPushConstant<int>(VkShaderStageFlags.Vertex);
            technique.PipelineWrapper.ExternalSets = [TextureSystem.Layout, MaterialSystem.DescriptorSetLayout, shadowLayout];
            ref var rasterization = ref technique.PipelineWrapper.CreationSettings.RasterizationState.Value;
            rasterization.DepthBiasEnable = depthBias != 0 || slopeBias != 0;
            rasterization.DepthBiasConstantFactor = depthBias;
            rasterization.DepthBiasSlopeFactor = slopeBias;
            CreateLayoutAndSet(technique);
        }
    }

    private MeshRenderTechnique CreateTechnique<TVertex>(IRenderPassInfo pass, MeshIndirectSystem<TVertex> meshSystem, GltfPbrSystem<TVertex> gltfSystem, bool skinned)
        where TVertex : unmanaged, IInterleavedVertex
    {
        var technique = new MeshRenderTechnique(this, pass, meshSystem, gltfSystem);
        var pipeline = technique.PipelineWrapper;
        pipeline.SetTransientBuffer<MeshRenderTechnique.Ubo>(technique.MainUboBinding, Globals.TransientUniformBuffer);
        // The passes' viewport state is dynamic, and the scene's depth is reversed (cleared to 0,
        // nearer is greater).
        pipeline.CreationSettings.DynamicStates = [VkDynamicState.Viewport, VkDynamicState.Scissor];
        pipeline.CreationSettings.DepthStencilState.Value = RenderingPresets.ReverseZDepthStencil.DepthTestWrite.Value;
        if (skinned)
        {
            pipeline.SetBuffer(1, _skinBoneBuffer.Buffer, _skinBoneBuffer.TotalSize, ByteSize.Zero, VkDescriptorType.StorageBuffer);
        }

        int attributeLocations = VertexInput.Count(typeof(TVertex));
        int instanceLocations = VertexInput.Count(typeof(InstanceData));
        pipeline.CreateVertexInput(3, 1 + attributeLocations + instanceLocations)
            .AddAttributeBinding<Ellatix.Numerics.float3>(0, technique.VertPositionBinding)
            .AddBindingWithAttributes<TVertex>(1, technique.VertAttribBinding, VkVertexInputRate.Vertex)
            .AddBindingWithAttributes<InstanceData>(1 + attributeLocations, technique.InstanceVertBinding, VkVertexInputRate.Instance);
        return technique;
    }

    private void CreateLayoutAndSet(MeshRenderTechnique technique)
    {
        technique.PipelineWrapper.CreateLayout();
        technique.PipelineWrapper.CreateDescriptorSet(Globals.DescriptorPool);
    }

    public VkBuffer IndirectBuffer => _indirectBuffer.VkBuffer;

    public VkBuffer InstanceBuffer => _instanceBuffer.VkBuffer;

    /// <summary>
    /// The part of this frame's slices of the instance and indirect-command buffers not consumed
    /// yet.
    /// </summary>
    public void GetIndirectDrawBuffers(out Span<InstanceData> instances, out Span<VkDrawIndexedIndirectCommand> commands)
    {
        instances = _instanceBufferMapped.AsSpan<InstanceData>().Slice(CurrentInstanceOffset, CurrentInstanceCount);
        commands = _indirectBufferMapped.AsSpan<VkDrawIndexedIndirectCommand>().Slice(CurrentIndirectOffset, CurrentIndirectCount);
    }

    public void RenderOpaque(CommandBuffer commandBuffer) => RenderBuckets(commandBuffer, MeshBucketSystem);

    public void RenderOpaquePrePass(CommandBuffer commandBuffer) => RenderBuckets(commandBuffer, OpaquePrePassBucketSystem);

    public void RenderTranslucentPrePass(CommandBuffer commandBuffer) => RenderBuckets(commandBuffer, TranslucentPrePassBucketSystem);

    /// <summary>
    /// Writes the buckets' instances and commands into the unused part of this frame's slices and
    /// draws each technique's run of commands with the camera set by SetCamMatrices, then consumes
    /// what was written.
    /// </summary>
    private void RenderBuckets(CommandBuffer commandBuffer, MeshBucketSystem<InstanceData> buckets)
    {
        _drawCalls.Clear();
        GetIndirectDrawBuffers(out var instances, out var commands);
        buckets.UpdateListsForIndirectDraws(instances, out var instanceCount, commands, out var commandCount, _drawCalls);

        var viewProjection = _viewMatrix * _projectionMatrix;
        Ellatix.Numerics.float4x4.Invert(_viewMatrix, out var viewInverse);
        Ellatix.Numerics.float4x4.Invert(_projectionMatrix, out var projectionInverse);
        Ellatix.Numerics.float4x4.Invert(viewProjection, out var viewProjectionInverse);
        var context = new MeshDrawContext
        {
            CamView = _viewMatrix,
            CamViewInv = viewInverse,
            CamProj = _projectionMatrix,
            CamProjInv = projectionInverse,
            CamViewProj = viewProjection,
            CamViewProjInv = viewProjectionInverse,
            CamExposure = 1f,
            GlobalTime = (float)Program.GetPlayerTime(),
            IndirectDrawBuffer = IndirectBuffer,
            InstanceBuffer = InstanceBuffer,
            InstanceBufferOffset = CurrentInstanceOffset * ByteSize.Of<InstanceData>(),
        };

        var firstCommand = CurrentIndirectOffset;
        foreach (var drawCall in _drawCalls)
        {
            context.IndirectDrawBufferOffset = firstCommand;
            context.IndirectDrawBufferCount = drawCall.DrawCmdCount;
            ((IMeshDrawTechnique)drawCall.MeshRenderer).Draw(commandBuffer, context);
            firstCommand += drawCall.DrawCmdCount;
        }

        ConsumeIndirectDrawBuffers(instanceCount, commandCount);
    }

    /// <summary>
    /// Frees the techniques, the per-frame buffers and the mesh, glTF and animation assets; the
    /// texture and material systems belong to whoever passed them in.
    /// </summary>
    public void Dispose()
    {
        MeshRendererStaticPbr.Dispose();
        MeshRendererSkinnedPbr.Dispose();
        MeshRendererStaticPrePass.Dispose();
        MeshRendererSkinnedPrePass.Dispose();
        MeshRendererStaticDepth.Dispose();
        MeshRendererSkinnedDepth.Dispose();
        MeshRendererSkinnedPbrRaytraced?.Dispose();

        _instanceBufferMapped.Dispose();
        _instanceBuffer.Dispose();
        _indirectBufferMapped.Dispose();
        _indirectBuffer.Dispose();
        _skinBoneBuffer.Dispose();

        GltfSystem.Dispose();
        GltfSystemSkinned.Dispose();
        GltfSystem.DisposeAll();
        GltfSystemSkinned.DisposeAll();
        MeshIndirectSystem.Dispose();
        MeshIndirectSystemSkinned.Dispose();
        AnimationClipSystem.DisposeAll();
        AnimSkeletonSystem.DisposeAll();
    }
}
