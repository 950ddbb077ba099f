/*
 * Builds the GPU objects for a compute blur that alternates between a color-copy image supplied by
 * the caller and a half-resolution temp image, one mip level at a time. RebuildResources first
 * releases the previous build. It then creates single-mip views of both images, a descriptor set
 * layout, a pipeline layout with a push-constant block, the compute pipeline, and a pool holding
 * two descriptor sets per blur pass. In pass k, the first set writes temp mip k from color-copy
 * mip k, and the second writes color-copy mip k+1 from temp mip k, so the wiring chains the result
 * down the color-copy mips. The color-copy target is only referenced; everything else is released
 * by Dispose or by the next rebuild.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Core;
using RenderCore;
using DORDEREN.Rendering;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.ShaderCApi;

namespace DORDEREN;

public class ExhaustBlurMipGenerator : IDisposable
{
    /// <summary>
    /// Number of color-copy levels that get a view, so the color-copy image must have at least this
    /// many mip levels for the view creation to be valid.
    /// </summary>
    public static readonly int MipCount = 4;

    private static readonly int BlurPassCount = MipCount - 1; // Temp target needs one less mip level than the color copy as it gets written to and then read from next iteration.

    private readonly Renderer _renderer;
    /// <summary>
    /// Resolved once in the constructor; every RebuildResources builds a fresh pipeline from it.
    /// </summary>
    private readonly ShaderReference _blurMipComputeShader;

    /// <summary>
    /// The pipeline, layouts and pool are recreated on each rebuild, and default or null here means
    /// nothing has been built yet.
    /// </summary>
    private VkPipeline _pipeline;
    private VkPipelineLayout _pipelineLayout;
    private DescriptorSetLayoutEx _descriptorSetLayout;
    private DescriptorPoolEx _descriptorPool;
    private VkDescriptorSet[] _descriptorSets; // One for the downsample and one for the upsample per blur pass.
    /// <summary>
    /// Owned half-resolution image with BlurPassCount mips; temp mip k is the intermediate between
    /// color-copy mips k and k+1.
    /// </summary>
    private RenderTarget _tempTarget;

    /// <summary>
    /// Indexed by mip level, so a pass can bind exactly one level as the storage or sampled image.
    /// </summary>
    private VkImageView[] _colorCopyPerMipViews;
    private VkImageView[] _tempPerMipViews;

    // Not owned.
    private RenderTarget _colorCopyTarget;

    public ExhaustBlurMipGenerator(Renderer renderer)
    {
        _renderer = renderer;
        _blurMipComputeShader = ModLibrary.Get<ShaderReference>("ExhaustBlurMipCompute");
    }

    public void RebuildResources(RenderTarget colorCopyTarget, VkSampler pointClampSampler, VkSampler linearClampSampler)
    {
        DestroyResources();

        _colorCopyTarget = colorCopyTarget;
        // The temp size comes from the renderer extent, not from colorCopyTarget; for example,
        // 1921x1080 gives a temp mip 0 of 960x540 after integer division.
        int width = _renderer.Extent.Width;
        int height = _renderer.Extent.Height;

        _colorCopyPerMipViews = new VkImageView[MipCount];
        for (int mip = 0; mip < MipCount; mip++)
            _colorCopyPerMipViews[mip] = _renderer.Device.CreateImageView(new()
            {
                Image = colorCopyTarget.ColorImage.Image,
                ViewType = VkImageViewType.Image2D,
                Format = VolumetricExhaustRenderer.ColorFormat,
                SubresourceRange = new VkImageSubresourceRange()
                {
                    AspectMask = VkImageAspectFlags.Color,
                    BaseMipLevel = mip,
                    LevelCount = 1,
                    BaseArrayLayer = 0,
                    LayerCount = 1,
                }
            });

        _tempTarget = new RenderTarget(_renderer, "Exhaust Blur Mip Temp", new VkExtent2D() { Width = width / 2, Height = height / 2 }, VolumetricExhaustRenderer.ColorFormat, VkFormat.Undefined, inMipLevels: BlurPassCount);
        // The temp image goes through the storage read/write barrier preset before any descriptor
        // refers to it.
        Utils.PrimeRenderImageAndWait(_renderer, _tempTarget.ColorImage, ImageBarrierInfo.Presets.StorageReadWriteC);

        _tempPerMipViews = new VkImageView[BlurPassCount];
        for (int blurPass = 0; blurPass < BlurPassCount; blurPass++)
            _tempPerMipViews[blurPass] = _renderer.Device.CreateImageView(new()
            {
                Image = _tempTarget.ColorImage.Image,
                ViewType = VkImageViewType.Image2D,
                Format = VolumetricExhaustRenderer.ColorFormat,
                SubresourceRange = new VkImageSubresourceRange()
                {
                    AspectMask = VkImageAspectFlags.Color,
                    BaseMipLevel = blurPass,
                    LevelCount = 1,
                    BaseArrayLayer = 0,
                    LayerCount = 1,
                }
            });

        // Each set has one storage image and one combined image sampler; the pool below scales
        // these counts by the number of sets.
        Utils.BindingCounts layoutBindingCounts = new()
        {
            StorageImages = 1,
            ImageSamplers = 1
        };

        _descriptorSetLayout = Utils.BuildDescriptorSetLayout(_renderer, nameof(ExhaustBlurMipGenerator) + ".Layout", layoutBindingCounts, VkShaderStageFlags.Compute);
        var pushConstantRange = new VkPushConstantRange()
        {
            StageFlags = VkShaderStageFlags.Compute,
            Offset = 0,
            Size = (uint)Marshal.SizeOf<ExhaustBlurMipData>()
        };
        // Set 0 is the shared global layout and set 1 is this generator's layout, so the shader
        // must use that numbering; the push-constant range covers the whole ExhaustBlurMipData
        // struct.
        _pipelineLayout = _renderer.Device.CreatePipelineLayout([GlobalShaderBindings.DescriptorSetLayout, _descriptorSetLayout], [pushConstantRange]);
        _pipeline = ComputePipelineWrapper.BuildPipeline(_pipelineLayout, _blurMipComputeShader, _renderer);

        // With BlurPassCount at 3 this gives 6 sets: the even indices 0, 2 and 4 downsample, and
        // the odd indices 1, 3 and 5 upsample.
        int totalSetCount = BlurPassCount * 2;
        Utils.BindingCounts poolBindingCounts = new()
        {
            StorageImages = totalSetCount,
            ImageSamplers = totalSetCount,
            Sets = totalSetCount // One set for downsample plus one for upsample per blur pass.
        };
        _descriptorPool = Utils.CreateDescriptorPool(_renderer, new Span<Utils.BindingCounts>(ref poolBindingCounts));
        _descriptorSets = new VkDescriptorSet[totalSetCount];
        for (int blurPass = 0; blurPass < BlurPassCount; blurPass++)
        {
            // Downsample.
            _descriptorSets[blurPass * 2] = _renderer.Device.AllocateDescriptorSet(_descriptorPool, _descriptorSetLayout);
            // The destination view goes in the first image span and the source in the second,
            // matching the argument order of WriteDescriptorSets below.
            VkDescriptorImageInfo downsampleDstImage = new()
            {
                ImageView = _tempPerMipViews[blurPass],
                ImageLayout = VkImageLayout.General,
                Sampler = pointClampSampler
            };
            VkDescriptorImageInfo downsampleSrcImage = new()
            {
                ImageView = _colorCopyPerMipViews[blurPass],
                ImageLayout = VkImageLayout.General,
                Sampler = linearClampSampler
            };
            Utils.WriteDescriptorSets(
                _descriptorSets[blurPass * 2],
                new Span<VkDescriptorImageInfo>(ref downsampleDstImage),
                new Span<VkDescriptorImageInfo>(ref downsampleSrcImage),
                default, default, default,
                _renderer);

            // Upsample.
            _descriptorSets[blurPass * 2 + 1] = _renderer.Device.AllocateDescriptorSet(_descriptorPool, _descriptorSetLayout);
            // For the last pass (blurPass 2), this writes color-copy mip 3 from temp mip 2, which
            // is the highest level MipCount allows.
            VkDescriptorImageInfo upsampleDstImage = new()
            {
                ImageView = _colorCopyPerMipViews[blurPass + 1],
                ImageLayout = VkImageLayout.General,
                Sampler = pointClampSampler
            };
            VkDescriptorImageInfo upsampleSrcImage = new()
            {
                ImageView = _tempPerMipViews[blurPass],
                ImageLayout = VkImageLayout.General,
                Sampler = linearClampSampler
            };
            Utils.WriteDescriptorSets(
                _descriptorSets[blurPass * 2 + 1],
                new Span<VkDescriptorImageInfo>(ref upsampleDstImage),
                new Span<VkDescriptorImageInfo>(ref upsampleSrcImage),
                default, default, default,
                _renderer);
        }
    }

    /// <summary>
    /// This only works after RebuildResources; before that the array is null and the indexer
    /// throws.
    /// </summary>
    public VkImageView GetMip0StorageView() => _colorCopyPerMipViews[0];

    private void DestroyResources()
    {
        // Destroying the pool also frees every set allocated from it, which is why _descriptorSets
        // is only dropped and not freed set by set.
        if (_pipeline.IsNotNull())
            _renderer.Device.DestroyPipeline(_pipeline);
        if (_pipelineLayout.IsNotNull())
            _renderer.Device.DestroyPipelineLayout(_pipelineLayout);
        if (_descriptorSetLayout is not null)
            _renderer.Device.DestroyDescriptorSetLayout(_descriptorSetLayout);
        if (_descriptorPool is not null)
            _renderer.Device.DestroyDescriptorPool(_descriptorPool);
        _tempTarget?.Dispose();
        if (_colorCopyPerMipViews is not null)
            foreach (VkImageView view in _colorCopyPerMipViews)
                _renderer.Device.DestroyImageView(view);
        if (_tempPerMipViews is not null)
            foreach (VkImageView view in _tempPerMipViews)
                _renderer.Device.DestroyImageView(view);

        _pipeline = default;
        _pipelineLayout = default;
        _descriptorSetLayout = null;
        _descriptorPool = null;

        // Resetting to null and default makes a later call, such as Dispose after a rebuild, skip
        // every destroy above.
        _colorCopyPerMipViews = null;
        _tempPerMipViews = null;
        _descriptorSets = null;

        _tempTarget = null;
        // Only the reference is dropped; the color-copy target itself belongs to the caller.
        _colorCopyTarget = null;
    }

    public void Dispose()
    {
        DestroyResources();
    }
}
