/*
 * Records one indexed indirect draw for meshes stored in a shared mesh system. Draw writes a
 * per-draw Ubo into the transient uniform buffer and binds the pipeline with that offset. It then
 * binds each optional descriptor set whose slot field is above -1 and whose source exists, pushes
 * constants, binds the mesh and instance vertex buffers, and issues the draw described by the
 * MeshDrawContext. Rebuild recreates the pipeline from the current RenderPassInfo. The asset
 * manager, bucket system and skinning-matrix allocation are forwarded from the render context to
 * satisfy the renderer interfaces.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;
using DORDEREN.Rendering.PBR.PushConstants;
using DORDEREN.Rendering.Raytracing;
using RenderCore;
using RenderCore.Pipelines;
using RenderCore.Systems;
using Ellatix.VulkanApi;

namespace DORDEREN;

public interface IMeshDrawTechnique
{
    void Draw(CommandBuffer commandBuffer, in MeshDrawContext context);
}

/// <summary>
/// Mesh techniques can only work with a single instance type
/// </summary>
public class MeshRenderTechnique : IMeshDrawTechnique, ISkinnedMeshRenderer<InstanceData>, IMeshRenderer<InstanceData>, RenderCore.IMeshRenderer, IDisposable
{
    /// <summary>
    /// Pack = 1 keeps the fields contiguous in the order the shader reads them: two 64-byte
    /// matrices, then time and exposure, 136 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Ubo
    {
        public float4x4 view;
        public float4x4 proj;
        public float time;
        public float exposure;
    }

    /// <summary>
    /// Owned by this technique and disposed in Dispose.
    /// </summary>
    public readonly SimpleGraphicsPipeline PipelineWrapper;
    
    /// <summary>
    /// Public and writable; the pipeline is recreated from its current value only when Rebuild is
    /// called.
    /// </summary>
    public IRenderPassInfo RenderPassInfo;
    public readonly IMeshRenderContext RenderContext;
    public PBRPushConstants? PbrPushConstants;
    public readonly IAssetManager<GltfPbrAssetRef> GltfAssetManager;
    public readonly IMeshBindable MeshIndirectSystem;
    public int Priority { get; set; }
    
    /// <summary>
    /// Descriptor set slots in the pipeline layout; -1 leaves a set unbound. Texture and material
    /// sets skip this check and are bound whenever their systems exist.
    /// </summary>
    public int MainUboBinding = 0;
    public int TextureSetBinding = 1;
    public int MaterialSetBinding = 2;
    public int ShadowSetBinding = -1;
    public int LightSetBinding = -1;
    public int GlobalShaderBindingsBinding = -1;
    public int AoSetBinding = -1;
    public int RaytracedOutputSetBinding = -1;
    /// <summary>
    /// Vertex binding slots: positions and attributes are passed to IMeshBindable.Bind, and
    /// per-instance data goes to InstanceVertBinding.
    /// </summary>
    public int VertPositionBinding = 0;
    public int VertAttribBinding = 1;
    public int InstanceVertBinding = 3;
    
    public MeshRenderTechnique(IMeshRenderContext renderSystem 
        , IRenderPassInfo renderPassInfo
        , IMeshBindable meshSystem
        , IAssetManager<GltfPbrAssetRef> gltfLoader)
    {
        RenderContext = renderSystem;
        RenderPassInfo = renderPassInfo;
        PipelineWrapper = new SimpleGraphicsPipeline(renderSystem.DeviceCtx.Device);
        GltfAssetManager = gltfLoader;
        this.MeshIndirectSystem = meshSystem;
    }

    public void Draw(CommandBuffer commandBuffer, in MeshDrawContext context)
    {
        var ubo = new Ubo
        {
            view = context.CamView,
            proj = context.CamProj,
            time = context.GlobalTime,
            exposure = context.CamExposure
        };
        
        // Add to staging buffer
        ByteSize bufferOffset = default;
        // The write returns where this draw's Ubo landed, and Bind uses that offset so the
        // pipeline reads this draw's camera data.
        RenderContext.Globals.TransientUniformBuffer.Write(in ubo, out bufferOffset);
        commandBuffer.Bind(PipelineWrapper, bufferOffset);
        commandBuffer.Bind(PipelineWrapper, bufferOffset);
        
        // Global bindings (Texture & Material storage buffers, normally we don't need those during this stage
        if (RenderContext.TextureSystem is not null)
            commandBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics,
                PipelineWrapper.PipelineLayout,
                TextureSetBinding,
                RenderContext.TextureSystem!.DescriptorSet);
        
        if (RenderContext.MaterialSystem is not null)
            commandBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics,
                PipelineWrapper.PipelineLayout,
                MaterialSetBinding,
                RenderContext.MaterialSystem!.DescriptorSet);
        
        // Bind shadow descriptor set if needed
        if (ShadowSetBinding > -1 && RenderContext.ShadowSystem is not null)
        {
            commandBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics, 
                PipelineWrapper.PipelineLayout,
                ShadowSetBinding,
                RenderContext.ShadowSystem);
        }
        
        // Bind lighting descriptor set if needed
        if (LightSetBinding > -1 && RenderContext.LightingSystem is { } ls)
        {
            // A typed light system binds its own set. Otherwise the lighting object itself is
            // passed as the descriptor set.
            if (ls is ILightSystem lightingSystemTyped)
                lightingSystemTyped.BindDescriptorSet(commandBuffer, PipelineWrapper.PipelineLayout, LightSetBinding);
            else
                commandBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics, 
                    PipelineWrapper.PipelineLayout,
                    LightSetBinding,
                    ls);
        }
        
        if (GlobalShaderBindingsBinding > -1)
        {
            // The dynamic offset is chosen from the currently rendered viewport's index, so each
            // viewport reads its own slice of the global bindings.
            commandBuffer.BindDescriptorSets(
                VkPipelineBindPoint.Graphics, 
                PipelineWrapper.PipelineLayout,
                GlobalShaderBindingsBinding, 
                [GlobalShaderBindings.DescriptorSet], 
                [(ByteSize32)GlobalShaderBindings.DynamicOffset(Program.RenderedViewport.Index)]);
        }
        
        if (AoSetBinding > -1)
        {
            commandBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics, 
                PipelineWrapper.PipelineLayout, 
                AoSetBinding,
                AmbientOcclusionRenderer.GetDescriptorSet());
        }
        
        if (RaytracedOutputSetBinding > -1 && Program.Instance.RaytracingRenderer is {} raytracingRenderer)
        {
            commandBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics,
                PipelineWrapper.PipelineLayout, 
                RaytracedOutputSetBinding,
                raytracingRenderer.RasterizerOpaque.RaytracedOutputDescriptorSet);
        }
        
        // Other bindings
        PbrPushConstants?.Push(commandBuffer, PipelineWrapper.PipelineLayout, VkShaderStageFlags.Fragment, ByteSize.Zero);
        
        // This is only needed if we're drawing stuff into shadow cascades, but the user can use one mesh
        // technique instance and just switch between uploading this index or not
        // So it makes this a lot simpler.
        if (context.PushCascadeIndex)
            commandBuffer.PushConstants(PipelineWrapper.PipelineLayout, VkShaderStageFlags.Vertex, 0, context.CascadeIndex);
        
        // Mesh buffers and the instance buffer must be bound before DrawIndirect, which reads
        // vertices and indices from them.
        MeshIndirectSystem.Bind(commandBuffer, VertPositionBinding, VertAttribBinding);
        commandBuffer.BindVertexBuffer(InstanceVertBinding, context.InstanceBuffer, context.InstanceBufferOffset);
        
        MeshDrawContext.DrawIndirect(commandBuffer, context);
    }
    
    public void Rebuild()
    {
        // Needed after RenderPassInfo changes, because the pipeline is built against that pass
        // description.
        PipelineWrapper.RecreatePipeline(RenderPassInfo);
    }
    
    public void Dispose()
    {
        PipelineWrapper.Dispose();
    }

    IAssetManager<GltfPbrAssetRef> IMeshRenderer<InstanceData>.GltfAssetManager => GltfAssetManager;
    IMeshBucketSystem<InstanceData> IMeshRenderer<InstanceData>.MeshBucketSystem => RenderContext.MeshBucketSystem;
    /// <summary>
    /// Forwards directly to the render context, which owns the matrix storage and reports the
    /// starting offset.
    /// </summary>
    public Span<float4x4> AllocateSkinningMatrices(int count, out int offset) => RenderContext.AllocateSkinningMatrices(count, out offset);
}
