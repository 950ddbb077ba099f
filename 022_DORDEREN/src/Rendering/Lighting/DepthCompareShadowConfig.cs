using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Lighting;

/// <summary>
/// Plain hardware depth comparison (PCF).
/// Renderer rasterizes shadow depth into comparison-sampled depth image, shader runs PCF against it.
/// </summary>
public sealed class DepthCompareShadowConfig : IShadowTechniqueConfig
{
    /// <inheritdoc />
    public ShadowTechnique Technique => ShadowTechnique.DepthCompare;

    /// <inheritdoc />
    public VkFormat? DepthFormat { get; init; } = VkFormat.D32Sfloat;

    /// <inheritdoc />
    public VkFormat? ColorFormat => null;

    /// <inheritdoc />
    public VkImageUsageFlags ExtraColorUsageFlags => VkImageUsageFlags.None;

    /// <inheritdoc />
    public VkSamplerCreateInfo CreateReadSampler() => ShadowUtils.SamplerConfig;
}
