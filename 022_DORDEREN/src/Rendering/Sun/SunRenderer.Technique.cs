using Ellatix.VulkanApi;
using RenderCore;
using RenderCore.Systems;

namespace DORDEREN.Rendering.Sun;

public partial class SunRenderer
{
    /// <summary>
    /// A static-mesh technique of the mesh system for the main opaque pass, with the sun surface
    /// shaders: its own camera block at set 0, textures and materials at sets 1 and 2, the global
    /// bindings at set 3, and the mesh system's position, attribute and instance streams.
    /// </summary>
    private static MeshRenderTechnique CreateMeshRenderer(IGlobalRenderSystem context, SuperMeshRenderSystem meshRenderSystem)
    {
        var technique = new MeshRenderTechnique(meshRenderSystem, meshRenderSystem.PassContext.MainOpaquePass,
            meshRenderSystem.MeshIndirectSystem, meshRenderSystem.GltfSystem);
        var pipeline = technique.PipelineWrapper;
        pipeline.SetTransientBuffer<MeshRenderTechnique.Ubo>(technique.MainUboBinding, context.Globals.TransientUniformBuffer);

        int attributeLocations = VertexInput.Count(typeof(InterleavedVertex));
        int instanceLocations = VertexInput.Count(typeof(InstanceData));
        pipeline.CreateVertexInput(3, 1 + attributeLocations + instanceLocations)
            .AddAttributeBinding<Ellatix.Numerics.float3>(0, technique.VertPositionBinding)
            .AddBindingWithAttributes<InterleavedVertex>(1, technique.VertAttribBinding, VkVertexInputRate.Vertex)
            .AddBindingWithAttributes<InstanceData>(1 + attributeLocations, technique.InstanceVertBinding, VkVertexInputRate.Instance);

        pipeline.CreationSettings.DynamicStates = [VkDynamicState.Viewport, VkDynamicState.Scissor];
        // The scene's depth is reversed (cleared to 0, nearer is greater).
        pipeline.CreationSettings.DepthStencilState.Value = RenderingPresets.ReverseZDepthStencil.DepthTestWrite.Value;

        technique.GlobalShaderBindingsBinding = 3;
        pipeline.ExternalSets =
        [
            meshRenderSystem.TextureSystem.Layout, meshRenderSystem.MaterialSystem.DescriptorSetLayout, GlobalShaderBindings.DescriptorSetLayout,
        ];
        pipeline.CreateLayout();
        pipeline.CreateDescriptorSet(context.Globals.DescriptorPool);

        var device = context.DeviceContext.Device;
        Utils.SetShaderFromMod(pipeline, device, "SunSurfaceVert", false);
        Utils.SetShaderFromMod(pipeline, device, "SunSurfaceFrag", false);
        return technique;
    }
}
