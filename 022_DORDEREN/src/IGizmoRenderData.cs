using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

/// <summary>
/// Abstract interface for GizmoManager to call in to its active rendering shapes.
/// This lets us mutate the implementation without interfering with the rendering.
/// </summary>
public interface IGizmoRenderData
{
    /// <summary>
    /// Build and Rebuild are separate entry points. Dispose is declared without IDisposable, so a
    /// using statement cannot be applied to this interface.
    /// </summary>
    bool Canon { get; }
    DescriptorSetLayoutEx InstanceDataDescriptorSetLayout { get; }
    VkPipelineLayout PipelineLayout { get; }
    VkPipeline Pipeline { get; }
    void Build();
    void Rebuild();
    void Dispose();
}
