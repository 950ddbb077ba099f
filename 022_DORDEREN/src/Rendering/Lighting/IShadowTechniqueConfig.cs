using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Lighting;

/// <summary>
/// Implemented by shadow-mapping techniques, carving out their GPU resources and clean-up from <see cref="KssLightingSystem"/>.
/// </summary>
public interface IShadowTechniqueConfig
{
    /// <summary>
    /// Which <see cref="ShadowTechnique"/> this config selects.
    /// </summary>
    public ShadowTechnique Technique { get; }

    /// <summary>
    /// When not <see langword="null"/>, sampling depth image + sampler become part of descriptor set.
    /// Pass <see langword="null"/> to omit them.
    /// </summary>
    public VkFormat? DepthFormat { get; }

    /// <summary>
    /// Per-light storage color image attached to each slice, rendered as an additional color attachment alongside the depth buffer.
    /// Pass <see langword="null"/> for depth-comparison techniques.
    /// </summary>
    public VkFormat? ColorFormat { get; }

    /// <summary>
    /// Extra <see cref="VkImageUsageFlags"/> OR-ed onto the storage image.
    /// Moment-based techniques use it to add <see cref="VkImageUsageFlags.Storage"/>.
    /// </summary>
    public VkImageUsageFlags ExtraColorUsageFlags { get; }

    /// <summary>
    /// Clear color used for a fresh <see cref="ColorFormat"/> image.
    /// Defaults to a fully lit texel.
    /// </summary>
    public VkClearColorValue ColorClearValue => new() { Float32 = float4.Rgb(1f, 1f, 1f) };

    /// <summary>
    /// Read sampler created once the storage image is up.
    /// Hardware filtering in use (linear mips or PCF + mip gather), shader applies it when light dereferences image.
    /// </summary>
    public VkSamplerCreateInfo CreateReadSampler();

    /// <summary>
    /// Whether each face allocates a full mip chain instead of single-level storage image.
    /// </summary>
    public bool UseMipChain => false;

    /// <summary>
    /// Builds an optional <see cref="IPostTextureFilter"/> that post-processes the rendered <see cref="ShadowRenderTarget"/> colour image into its sampling form (e.g. separable blur building
    /// moment mips, or a blur applied alongside an EVSM warp).
    /// <para/>
    /// Returns <see langword="null"/> when there is nothing to post-process.
    /// </summary>
    /// <param name="inRenderSystem">Device context the filter replays its blur commands on.</param>
    /// <param name="inTextureSystem">Directly invokes the necessary disposals for the Texture system.</param>
    /// <param name="inTarget">The render target whose colour image the filter consumes.</param>
    public IPostTextureFilter? CreatePostFilter(RenderCore.IGlobalRenderSystem inRenderSystem, GpuTextureSystem inTextureSystem, ShadowRenderTarget inTarget) => null;
}
