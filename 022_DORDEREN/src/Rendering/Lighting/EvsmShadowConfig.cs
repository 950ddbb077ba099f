using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Lighting;

/// <summary>
/// Exponential variance shadow mapping (C&amp;W-style EVSM). Opaque receivers are warped
/// with receiver's own linear depth, storing both the positive and negative moments.
/// </summary>
public sealed class EvsmShadowConfig : IShadowTechniqueConfig
{
    // 32-bit FLOAT: MAX_LOG is well inside range
    private const float MAX_LOG = 43.749f;

    /// <inheritdoc />
    public ShadowTechnique Technique => ShadowTechnique.Evsm;

    /// <summary>
    /// Positive warp exponent `c` of the `f = exp(c·d)` warp.
    /// </summary>
    public float PositiveExponent { get; init; } = 20f;

    /// <summary>
    /// Negative warp exponent `c2` applied on opposite branch; lower than <see cref="PositiveExponent"/>
    /// keeps that moment safe against exponentiation overflow.
    /// </summary>
    public float NegativeExponent { get; init; } = 10f;

    /// <inheritdoc />
    public VkFormat? DepthFormat => VkFormat.D32Sfloat;

    /// <inheritdoc />
    public VkFormat? ColorFormat => VkFormat.R32G32B32A32Sfloat;

    /// <inheritdoc />
    public VkImageUsageFlags ExtraColorUsageFlags => VkImageUsageFlags.Storage;

    /// <inheritdoc />
    public VkClearColorValue ColorClearValue
    {
        get
        {
            // Clamping to MAX_LOG keeps both the moment and its square finite in 32-bit float:
            // exp(43.749)² ≈ exp(87.5), just under float max. Default 20 gives exp(20) ≈ 4.85e8.
            var lPositive = MathF.Exp(MathF.Min(PositiveExponent, MAX_LOG));
            var lNegative = -MathF.Exp(-NegativeExponent);

            // Layout is (e^c, e^2c, −e^−c2, e^−2c2), the warped moments of depth 1, so cleared
            // texels read fully lit.
            return new() { Float32 = new(lPositive, lPositive * lPositive, lNegative, lNegative * lNegative) };
        }
    }

    /// <inheritdoc />
    public VkSamplerCreateInfo CreateReadSampler() => ShadowUtils.MomentSamplerConfig;
}
