/*
 * Gives mesh rendering its lighting, shadow, material and texture descriptor-set systems, render
 * globals, device context, InstanceData bucket system, and skinning matrix allocation.
 */
using Ellatix.Numerics;
using RenderCore;
using RenderCore.Systems;

namespace DORDEREN;

public interface IMeshRenderContext
{
    IDescriptorSetWrapper LightingSystem { get; }
    IDescriptorSetWrapper ShadowSystem { get; }
    IDescriptorSetWrapper MaterialSystem { get; }
    IDescriptorSetWrapper TextureSystem { get; }
    RenderGlobals Globals { get; }
    IVulkanContext DeviceCtx { get; }
    IMeshBucketSystem<InstanceData> MeshBucketSystem { get; }

    /// <summary>
    /// Returns count skinning matrices to fill, reporting their starting offset through offset.
    /// </summary>
    Span<float4x4> AllocateSkinningMatrices(int count, out int offset);
}
