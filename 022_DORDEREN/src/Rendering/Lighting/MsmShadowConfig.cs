using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Lighting;

/// <summary>
/// Moment Shadow Mapping (MSM) configuration. Replaces comparison depth map with four-moment
/// texture, which lighting pass reconstructs into Hamburger shadow factor using closed-form solution
/// from "Moment Shadow Mapping" ( 3x3 Cholesky solve ).
/// </summary>
public sealed class MsmShadowConfig : IShadowTechniqueConfig
{
    /// <summary>
    /// `true` → `R16G16B16A16_SFLOAT` (half the moment-map memory, polynomial-spaced
    /// moment mipmaps); `false` → `R32G32B32A32_SFLOAT` full-precision moments.
    /// </summary>
    public bool UseHalfPrecision { get; init; }

    /// <inheritdoc />
    public ShadowTechnique Technique => ShadowTechnique.Msm;

    /// <inheritdoc />
    public VkFormat? DepthFormat => VkFormat.D32Sfloat;

    /// <inheritdoc />
    public VkFormat? ColorFormat => UseHalfPrecision ? VkFormat.R16G16B16A16Sfloat : VkFormat.R32G32B32A32Sfloat;

    /// <inheritdoc />
    public VkImageUsageFlags ExtraColorUsageFlags => VkImageUsageFlags.Storage;

    /// <inheritdoc />
    public VkSamplerCreateInfo CreateReadSampler() => ShadowUtils.MomentSamplerConfig;
}
