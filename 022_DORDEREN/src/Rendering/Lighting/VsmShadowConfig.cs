using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Lighting;

/// <summary>
/// Variance shadow mapping (VSM). Unlike pure moment variants, VSM keeps exact opaque depth buffer
/// so terrain, neighbouring spacecraft, and detached-part self-shadowing resolve at full precision.
/// </summary>
public sealed class VsmShadowConfig : IShadowTechniqueConfig
{
    /// <inheritdoc />
    public ShadowTechnique Technique => ShadowTechnique.Vsm;

    /// <inheritdoc />
    public VkFormat? DepthFormat { get; init; } = VkFormat.D32Sfloat;

    /// <inheritdoc />
    public VkFormat? ColorFormat { get; init; } = VkFormat.R32G32Sfloat;

    /// <inheritdoc />
    public VkImageUsageFlags ExtraColorUsageFlags => VkImageUsageFlags.Storage;

    /// <inheritdoc />
    public VkSamplerCreateInfo CreateReadSampler() => ShadowUtils.MomentMipSamplerConfig;
}
