using Ellatix.Numerics;
using BepuUtilities.TaskScheduling;
using RenderCore;
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Lighting;

/// <summary>
///     Interface for clustered lighting systems.
/// </summary>
public interface ILightSystem : IDisposable, IDescriptorSetWrapper, IDescriptorSetLayoutWrapper, IRebuildable
{
    /// <summary>
    ///     Gets the span of all lights.
    /// </summary>
    Span<Light> Lights { get; }

    /// <summary>
    ///     Gets the maximum number of lights.
    /// </summary>
    int MaxLights { get; }

    /// <summary>
    ///     Maximum number of shadow-casting lights rendered per frame.
    /// </summary>
    int MaxShadowCasters { get; }

    /// <summary>
    ///     Adds a light instance for per-viewport representation.
    /// </summary>
    void CreateLightInstance(Light inLight, Viewport inViewport);

    /// <summary>
    ///     Clears the light system state for the new frame.
    /// </summary>
    void ClearLights();

    /// <summary>
    ///     Writes lighting data for forward rendering.
    /// </summary>
    void WriteForwardLights(Viewport inViewport, ref UboLightingData outLightingData);

    /// <summary>
    ///     Handles per-frame updates.
    /// </summary>
    void OnFrame(Viewport inViewport, double inDeltaTime);

    /// <summary>
    ///     Updates render resources for the current frame.
    /// </summary>
    void UpdateRenderResources(Viewport inViewport, int inFrameIndex);

    /// <summary>
    ///     Dispatches compute passes for lighting.
    /// </summary>
    void DispatchComputePasses(CommandBuffer inCmdBuffer, Viewport inViewport, int inFrameIndex);
    
    /// <summary>
    ///     Gets the shadow descriptor set layout.
    /// </summary>
    VkDescriptorSetLayout GetShadowDescriptorSetLayout();

    /// <summary>
    ///     Runs the shadow render pass.
    /// </summary>
    void RenderShadowPass(CommandBuffer inCmdBuffer, Viewport inViewport, int inFrameIndex);

    /// <summary>
    ///     Binds the shadow descriptor set.
    /// </summary>
    void BindDescriptorSet(CommandBuffer inCmdBuffer, VkPipelineLayout inLayout, int inBinding);

    /// <summary>
    ///     Binds the secondary (lighting) descriptor set.
    /// </summary>
    void BindSecondaryDescriptorSet(CommandBuffer inCmdBuffer, VkPipelineLayout inLayout, int inBinding);

    /// <summary>
    ///     Gets the secondary (lighting) descriptor set.
    /// </summary>
    VkDescriptorSet SecondaryDescriptorSet { get; }

    /// <summary>
    ///     Gets the secondary (lighting) descriptor set layout.
    /// </summary>
    VkDescriptorSetLayout SecondaryDescriptorSetLayout { get; }

    /// <summary>
    ///     Creates a pipeline using the shadow render pass.
    /// </summary>
    void CreateShadowPipeline(out VkPipeline outPipeline,
        VkPipelineLayout inLayout,
        Span<VkPipelineShaderStageCreateInfo> inShaderStages,
        Ellatix.VulkanApi.Abstractions.VertexInput inVertexInput);

    /// <summary>
    ///     Gets the render pass info for the shadow atlas.
    /// </summary>
    IRenderPassInfo GetShadowAtlasRenderPassInfo();

    /// <summary>
    ///     Registers additional shadow casters.
    /// </summary>
    void RegisterShadowCasterProvider(IShadowCasterProvider inProvider);

    /// <summary>
    ///     Unregisters shadow casters.
    /// </summary>
    void UnregisterShadowCasterProvider(IShadowCasterProvider inProvider);

    /// <summary>
    ///     Draws ImGui controls for the system.
    /// </summary>
    void DrawImGui(Viewport inViewport);

    /// <summary>
    ///     Gets or sets whether the clustered lighting debug window is visible.
    /// </summary>
    bool ShowDebugWindow { get; set; }
}
