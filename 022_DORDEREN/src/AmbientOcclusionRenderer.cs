/*
 * Computes screen-space ambient occlusion on the GPU in five compute passes and exposes the result
 * as a sampled texture through a descriptor set. Initialize must run first: it creates the
 * samplers, a descriptor pool, the single-binding sampling layout and a dummy set pointing at a
 * white texture. Rebuild then sizes half-resolution four-layer intermediates and a full-resolution
 * output to the renderer extent, creates their image views and all five pipelines, and reruns only
 * when the size or the input depth or normal texture objects change. Each Render writes one
 * constant block into the transient uniform buffer, records the passes with barriers between them
 * and marks the output valid, after which GetDescriptorSet returns the real result; Dispose
 * releases everything.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.ShaderC;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;
using RenderCore.Pipelines;
using RenderCore.Systems;
using DORDEREN.Rendering;
using CommandBuffer = Ellatix.VulkanApi.CommandBuffer;

namespace DORDEREN;

/// <summary>
/// Based on FidelityFX CACAO - Combined Adaptive Compute Ambient Occlusion.
/// 5 compute passes: PrepareDepths, PrepareNormals, Generate, EdgeSensitiveBlur, Apply
/// </summary>
public static partial class AmbientOcclusionRenderer
{
    /// <summary>
    /// Tuning values read by MakeCacaoConstants on every Render, so changes take effect on the next
    /// frame without a Rebuild. Several are clamped there: Radius to 0..100000, ShadowPower to
    /// 0..10, ShadowClamp and HorizonAngleThreshold to 0..1. FadeOutTo must differ from FadeOutFrom
    /// and the effect radius must be nonzero, because both end up as divisors.
    /// </summary>
    public static float Radius = 2.5f;
    /// <summary>
    /// Multiplied by 4.3 and clamped to 0..10 before it reaches the shader, so the default 0.8 is
    /// sent as 3.44.
    /// </summary>
    public static float ShadowMultiplier = 0.8f;                // 0.0 -> 2.0
    public static float ShadowPower = 1.0f;
    public static float ShadowClamp = 0.98f;                    // 0.0 -> 1.0
    public static float HorizonAngleThreshold = 0.06f;
    public static float FadeOutFrom = 50.0f;                    // Fades out at distance
    public static float FadeOutTo = 300.0f;                     // Fades out at distance
    /// <summary>
    /// Sent inverted as 1 - Sharpness clamped to 0..1, so the default 0.85 reaches the shader as
    /// 0.15.
    /// </summary>
    public static float Sharpness = 0.85f;                      // Controls the sharpness of the final result
    public static float DetailShadowStrength = 0.5f;            
    public static float BilateralSigmaSquared = 5.0f;          
    public static float BilateralSimilarityDistanceSigma = 0.1f;

    /// <summary>
    /// Render also uses this size for the full-resolution apply pass.
    /// </summary>
    private const int CACAO_STANDARD_THREAD_GROUP_SIZE = 8;     // Thread group size for prepare depths, prepare normals and generate kernels
    private const int CACAO_BLUR_THREAD_GROUP_SIZE = 16;        // Thread group size for blur kernels
    /// <summary>
    /// Base tile for the blur dispatch; Render takes 2 texels off each side per blur pass before
    /// dividing the half-resolution size by it.
    /// </summary>
    private const int CACAO_BLUR_BASE_TILE_WIDTH = 64;          // Default blur tile size
    private const int CACAO_BLUR_BASE_TILE_HEIGHT = 48;         // Default blur tile size

    // Matching CACAOConstants from cacao_globals.hlsli
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private unsafe struct CacaoConstants
    {
        /// <summary>
        /// Filled only by MakeCacaoConstants and uploaded whole as one dynamic uniform block. With
        /// Pack = 1 C# inserts no padding, so field order and sizes must match the shader's
        /// declaration exactly.
        /// </summary>
        public float2 DepthUnpackConsts;
        public float2 CameraTanHalfFov;
        public float2 NdcToViewMul;
        public float2 NdcToViewAdd;
        public float2 DepthBufUvToViewMul;
        public float2 DepthBufUvToViewAdd;
        public float EffectRadius;
        public float EffectShadowStrength;
        public float EffectShadowPow;
        public float EffectShadowClamp;
        public float EffectFadeOutMul;
        public float EffectFadeOutAdd;
        public float EffectHorizonAngleThreshold;
        public float EffectSamplingRadiusNearLimitRec;
        public float DepthPrecisionOffsetMod;
        public float NegRecEffectRadius;
        public float LoadCounterAvgDiv;
        public float AdaptiveSampleCountLimit;
        public float InvSharpness;
        /// <summary>
        /// Taken from the blur-pass setting each frame, while the compiled blur shader's pass count
        /// and Render's tile size stay fixed until the next Rebuild.
        /// </summary>
        public int BlurNumPasses;
        public float BilateralSigmaSquared;
        public float BilateralSimilarityDistanceSigma;
        /// <summary>
        /// 80 floats: four deinterleaved passes times five sub-passes, each a 2 by 2 matrix stored
        /// as 4 floats, laid out pass-major.
        /// </summary>
        public fixed float PatternRotScaleMatrices[4 * 5 * 4];
        public float NormalsUnpackMul;
        public float NormalsUnpackAdd;
        public float DetailAOStrength;
        public float Dummy0;
        public float2 SSAOBufDim;
        public float2 SSAOBufInvDim;
        public float2 DepthBufDim;
        public float2 DepthBufInvDim;
        public int2 DepthBufOffset;
        public float2 padding;
        /// <summary>
        /// Four floats per pass; MakeCacaoConstants writes only the first two, the pass's offset in
        /// half-resolution UV units, and the rest stay zero.
        /// </summary>
        public fixed float PerPassFullResUVOffset[4 * 4];
        public float2 OutputBufDim;
        public float2 OutputBufInvDim;
        public float2 ImportanceMapDim;
        public float2 ImportanceMapInvDim;
        public float2 DeintDepthBufDim;
        public float2 DeintDepthBufInvDim;
        public float2 DeintDepthBufOffset;
        public float2 DeintDepthBufNormOffset;
        /// <summary>
        /// Receives a raw 16-float copy of the view matrix with Z negated.
        /// </summary>
        public fixed float NormalsWorldToViewspaceMatrix[16];
    }

    /// <summary>
    /// Created once in Initialize and shared by every pipeline through BindAllSamplers; the linear
    /// one also samples the output and the white texture in the two fragment-facing sets.
    /// </summary>
    private static VkSampler _pointClampSampler;
    private static VkSampler _pointMirrorSampler;
    private static VkSampler _linearClampSampler;
    /// <summary>
    /// Created in Initialize and disposed only in Dispose; each Rebuild returns the old pipeline
    /// sets to it and allocates new ones.
    /// </summary>
    private static DescriptorPoolEx _descriptorPool;
    /// <summary>
    /// Allocated by the first Rebuild and rewritten by later ones, because each rebuild replaces
    /// the output texture it points at.
    /// </summary>
    private static VkDescriptorSet _samplingDescriptorSet;
    /// <summary>
    /// Points at a white texture; GetDescriptorSet falls back to it while no valid output exists.
    /// </summary>
    private static VkDescriptorSet _dummyDescriptorSet;

    // Depth mip views: 1 per mip level (all 4 layers)
    private static readonly List<VkImageView> DepthMipViews = [];

    /// <summary>
    /// Recreated on every Rebuild because their descriptor sets hold the image views that exist at
    /// that moment.
    /// </summary>
    private static SimpleComputePipeline _prepareDepthsPipeline;
    private static SimpleComputePipeline _prepareNormalsPipeline;
    private static SimpleComputePipeline _generatePipeline;
    private static SimpleComputePipeline _edgeSensitiveBlurPipeline;
    private static SimpleComputePipeline _applyPipeline;

    /// <summary>
    /// Half-resolution arrays with one layer per deinterleaved pass; the depth array also carries
    /// four mips. Ping receives the generate output and pong the blurred result.
    /// </summary>
    private static SimpleVkTexture _deinterleavedDepth;
    private static SimpleVkTexture _deinterleavedNormals;
    private static SimpleVkTexture _ssaoPing;
    private static SimpleVkTexture _ssaoPong;
    /// <summary>
    /// Full-resolution single-channel result written by the apply pass and sampled through the
    /// sampling descriptor set.
    /// </summary>
    public static SimpleVkTexture AmbientOcclusionOutput { get; private set; }
    
    // the arrays values views
    private static VkImageView _depthImageView;
    private static VkImageView _normalsImageView;
    private static VkImageView _pingImageView;
    private static VkImageView _pongImageView;

    // Cache key for rebuild
    private static int _lastWidth;
    private static int _lastHeight;
    /// <summary>
    /// Compared by reference, so a new texture object of the same size still forces a rebuild; the
    /// first two pipelines bind its image view.
    /// </summary>
    private static SimpleVkTexture _lastDepthTexture;
    private static SimpleVkTexture _lastNormalTexture;
    // Blur pass count the blur pipeline was last built with
    private static int _builtBlurPasses;

    // Whether a SSAO pass has run since the last rebuild
    private static bool _outputValid;
    /// <summary>
    /// _outputValid turns true at the end of each Render and false on Rebuild or Dispose.
    /// _firstRender makes the next Render transition from an undefined layout, because freshly
    /// created images are in none of the states the usual barriers expect.
    /// </summary>
    private static bool _firstRender = true;

    // The only view in DescriptorSetLayout: texture(binding 0, fragment)
    public static DescriptorSetLayoutEx DescriptorSetLayout { get; private set; }

    // Returns dummy white texture when disabled or before first compute pass
    public static VkDescriptorSet GetDescriptorSet()
    {
        // The setting is checked on every call, so turning the effect off switches to the dummy
        // set at once even while an older output is still valid.
        return (GameSettings.ShowAmbientOcclusion() && _outputValid)
            ? _samplingDescriptorSet
            : _dummyDescriptorSet;
    }

    /// <summary>
    /// Must run once before Rebuild, which uses the pool and layout created here.
    /// </summary>
    public static void Initialize()
    {
        var renderer = (Core.DORDERENDeviceContextEx)Program.GetRenderer();
        var device = renderer.Device;

        // Create samplers
        _pointClampSampler = device.CreateSampler(new VkSamplerCreateInfo
        {
            MagFilter = VkFilter.Nearest,
            MinFilter = VkFilter.Nearest,
            MipmapMode = VkSamplerMipmapMode.Nearest,
            AddressModeU = VkSamplerAddressMode.ClampToEdge,
            AddressModeV = VkSamplerAddressMode.ClampToEdge,
            AddressModeW = VkSamplerAddressMode.ClampToEdge,
            MaxLod = 1000.0f,
            MaxAnisotropy = 1.0f
        });
        // Point filtering with mirrored addressing; otherwise identical to the clamp sampler
        // above.
        _pointMirrorSampler = device.CreateSampler(new VkSamplerCreateInfo
        {
            MagFilter = VkFilter.Nearest,
            MinFilter = VkFilter.Nearest,
            MipmapMode = VkSamplerMipmapMode.Nearest,
            AddressModeU = VkSamplerAddressMode.MirroredRepeat,
            AddressModeV = VkSamplerAddressMode.MirroredRepeat,
            AddressModeW = VkSamplerAddressMode.MirroredRepeat,
            MaxLod = 1000.0f,
            MaxAnisotropy = 1.0f
        });
        // The only filtering sampler; it backs two shader sampler bindings as well as the sampling
        // and dummy descriptor sets.
        _linearClampSampler = device.CreateSampler(new VkSamplerCreateInfo
        {
            MagFilter = VkFilter.Linear,
            MinFilter = VkFilter.Linear,
            MipmapMode = VkSamplerMipmapMode.Linear,
            AddressModeU = VkSamplerAddressMode.ClampToEdge,
            AddressModeV = VkSamplerAddressMode.ClampToEdge,
            AddressModeW = VkSamplerAddressMode.ClampToEdge,
            MaxLod = 1000.0f,
            MaxAnisotropy = 1.0f
        });

        // Sized for seven sets: the five pipeline sets plus the sampling and dummy sets.
        // Twenty-five samplers are five per pipeline from BindAllSamplers, eight storage images
        // are the four depth mip elements plus one output in each other pipeline, five dynamic
        // uniform buffers are one constant block per pipeline, and two combined image samplers
        // serve the sampling and dummy sets.
        _descriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
        {
            MaxSets = 7,
            Flags = VkDescriptorPoolCreateFlags.FreeDescriptorSet,
            PoolSizes = [
                new VkDescriptorPoolSize { Type = VkDescriptorType.SampledImage,         DescriptorCount = 7 },
                new VkDescriptorPoolSize { Type = VkDescriptorType.Sampler,              DescriptorCount = 25 },
                new VkDescriptorPoolSize { Type = VkDescriptorType.StorageImage,         DescriptorCount = 8 },
                new VkDescriptorPoolSize { Type = VkDescriptorType.UniformBufferDynamic, DescriptorCount = 5 },
                new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 2 },
                new VkDescriptorPoolSize { Type = VkDescriptorType.StorageBuffer,        DescriptorCount = 1 },
            ]
        });

        // Create shared descriptor set layout and dummy descriptor set for the sampling bind point
        DescriptorSetLayout = device.CreateDescriptorSetLayout(new()
        {
            Bindings =
            [
                new()
                {
                    // Fragment-only combined image sampler; the dummy and sampling sets share this
                    // layout, so a consumer can bind either one at the same set slot.
                    Binding = 0,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.Fragment,
                },
            ],
        });
        // Written right away, so GetDescriptorSet has a usable set before any Rebuild or Render.
        _dummyDescriptorSet = device.AllocateDescriptorSet(_descriptorPool, DescriptorSetLayout);
        InitializeDummyDescriptor(device);
    }

    /// <summary>
    /// Rebuild all textures and pipelines. Only executes if size or input textures have changed since last call.
    /// </summary>
    public static void Rebuild(SimpleVkTexture depthTexture, SimpleVkTexture normalTexture)
    {
        // Sizes come from the renderer extent rather than from the input textures.
        var renderer = Program.GetRenderer();

        int width = renderer.Extent.Width;
        int height = renderer.Extent.Height;

        // A null depth texture means nothing has been built yet, so the first call always builds
        // even if the cached values happen to match.
        if (_lastWidth == width && _lastHeight == height 
            && _deinterleavedDepth is not null 
            && ReferenceEquals(_lastDepthTexture, depthTexture) 
            && ReferenceEquals(_lastNormalTexture, normalTexture))
        {
            return;
        }

        _lastWidth = width;
        _lastHeight = height;
        _lastDepthTexture = depthTexture;
        _lastNormalTexture = normalTexture;
        // New images start undefined, so the next Render must use undefined-layout barriers, and
        // the output stays invalid until that Render has been recorded.
        _firstRender = true;
        _outputValid = false;

        // Rounds up: a 1921-pixel width gives 961, so the half-resolution layers still cover the
        // last odd column.
        int halfWidth = (width + 1) / 2;
        int halfHeight = (height + 1) / 2;

        var device = ((Core.DORDERENDeviceContextEx)renderer).Device;
        var vmaAlloc = ((Core.DORDERENDeviceContextEx)renderer).Allocator;
        // Every pipeline binds its constants from this shared buffer, at a dynamic offset chosen
        // per frame in Render.
        var transientBuffer = Program.Instance.RenderGlobals.TransientUniformBuffer;

        // Dispose old depth mip views
        foreach (var view in DepthMipViews)
        {
            // Views are destroyed before the images they refer to are disposed below.
            device.DestroyImageView(view);
        }
        DepthMipViews.Clear();

        // Dispose old views if texture existed
        if (_deinterleavedDepth is not null)
        {
            device.DestroyImageView(_depthImageView);
            device.DestroyImageView(_normalsImageView);
            device.DestroyImageView(_pingImageView);
            device.DestroyImageView(_pongImageView);
        }

        // Null-conditional, so the first Rebuild, with nothing created yet, skips these.
        _deinterleavedDepth?.Dispose();
        _deinterleavedNormals?.Dispose();
        _ssaoPing?.Dispose();
        _ssaoPong?.Dispose();
        AmbientOcclusionOutput?.Dispose();

        // Create textures
        // The arrays should be in the same order as the shader expects
        _deinterleavedDepth = new SimpleVkTexture("Cacao_DeinterleavedDepth", vmaAlloc, halfWidth, halfHeight, 1, VkFormat.R16Sfloat, mipLevels: 4, arrayLayers: 4, false, VkImageUsageFlags.Storage | VkImageUsageFlags.Sampled | VkImageUsageFlags.TransferDst | VkImageUsageFlags.TransferSrc);
        _deinterleavedNormals = new SimpleVkTexture("Cacao_DeinterleavedNormals", vmaAlloc, halfWidth, halfHeight, 1, VkFormat.R8G8B8A8Snorm, mipLevels: 1, arrayLayers: 4, false, VkImageUsageFlags.Storage | VkImageUsageFlags.Sampled | VkImageUsageFlags.TransferDst | VkImageUsageFlags.TransferSrc);
        // Two-channel 8-bit layers: generate writes ping, blur reads ping and writes pong, apply
        // reads pong.
        _ssaoPing = new SimpleVkTexture("Cacao_SsaoPing", vmaAlloc, halfWidth, halfHeight, 1, VkFormat.R8G8Unorm, mipLevels: 1, arrayLayers: 4, false, VkImageUsageFlags.Storage | VkImageUsageFlags.Sampled | VkImageUsageFlags.TransferDst | VkImageUsageFlags.TransferSrc);
        _ssaoPong = new SimpleVkTexture("Cacao_SsaoPong", vmaAlloc, halfWidth, halfHeight, 1, VkFormat.R8G8Unorm, mipLevels: 1, arrayLayers: 4, false, VkImageUsageFlags.Storage | VkImageUsageFlags.Sampled | VkImageUsageFlags.TransferDst | VkImageUsageFlags.TransferSrc);
        // The only full-resolution image and the only one not viewed as a four-layer array.
        AmbientOcclusionOutput = new SimpleVkTexture("Cacao_AoOutput", vmaAlloc, width, height, 1, VkFormat.R8Unorm, mipLevels: 1, arrayLayers: 1, false, VkImageUsageFlags.Storage | VkImageUsageFlags.Sampled | VkImageUsageFlags.TransferDst | VkImageUsageFlags.TransferSrc);

        // Create per-mip image views for the depth's 4 mip levels
        for (int mip = 0; mip < 4; mip++)
        {
            // Each view covers one mip across all four layers, so it can be bound as its own
            // storage image element.
            DepthMipViews.Add(CreateArrayView(device, _deinterleavedDepth, 1, mip));
        }
        // All four mips, for sampling in the generate pass.
        _depthImageView = CreateArrayView(device, _deinterleavedDepth, 4);
        _normalsImageView = CreateArrayView(device, _deinterleavedNormals, 1);
        _pingImageView = CreateArrayView(device, _ssaoPing, 1);
        _pongImageView = CreateArrayView(device, _ssaoPong, 1);

        // Frees the old pipelines' descriptor sets first: with the old five sets, the sampling set
        // and the dummy set the seven-set pool would otherwise be full.
        DisposePipelines();

        // Create pipelines
        CreateDepthsPipeline(device, _descriptorPool, transientBuffer, depthTexture.ImageView);
        CreateNormalsPipeline(device, _descriptorPool, transientBuffer, normalTexture.ImageView);
        // The pipeline creators bind the views and textures made above, so they must run after
        // them.
        CreateGenerationPipeline(device, _descriptorPool, transientBuffer);
        CreateEdgeSensitiveBlurPipeline(device, _descriptorPool, transientBuffer);
        CreateApplyPipeline(device, _descriptorPool, transientBuffer);

        // Repoints the sampling set at the new output texture, replacing the descriptor that
        // referenced the disposed one.
        UpdateSamplingDescriptor(device);
    }

    /// <summary>
    /// Run all CACAO compute passes and transition output to SampledReadFragment.
    /// </summary>
    public static void Render(CommandBuffer commandBuffer, float4x4 projection, float4x4 view)
    {
        // Opened before the early return, so the profiler region is recorded even when nothing has
        // been built.
        using var region = commandBuffer.TagRegion(Profiler.GpuTag.AmbientOcclusion);

        // Nothing runs until Rebuild has created the textures, and _outputValid is left as it is.
        if (_deinterleavedDepth is null)
        {
            return;
        }

        // Uses the size cached by Rebuild rather than the current extent, so the dispatches match
        // the textures that were actually created.
        int width = _lastWidth;
        int height = _lastHeight;
        int halfWidth = (width + 1) / 2;
        int halfHeight = (height + 1) / 2;

        var transientBuffer = Program.Instance.RenderGlobals.TransientUniformBuffer;

        // Write constants
        ByteSize constantDynamicOffset = default;
        // Rebuilt every frame from the camera and the tunables and written once; all five passes
        // bind the same dynamic offset.
        var constants = MakeCacaoConstants(width, height, projection, view);
        transientBuffer.Write(in constants, out constantDynamicOffset);

        // Transition images to general
        var firstLayout = _firstRender ? ImageBarrierInfo.Presets.Undefined : ImageBarrierInfo.Presets.StorageReadC;
        // On later frames the previous-state presets match how the end of the prior Render left
        // each image: intermediates in storage read, the output in fragment sampled read.
        var firstFinal = _firstRender ? ImageBarrierInfo.Presets.Undefined : ImageBarrierInfo.Presets.SampledReadF;
        _firstRender = false;

        // Puts every intermediate and the output into storage write before the first pass writes
        // them.
        commandBuffer.TransitionImages2([
            new(_deinterleavedDepth.Image, firstLayout, ImageBarrierInfo.Presets.StorageWriteC, _deinterleavedDepth.SubresourceRange),
            new(_deinterleavedNormals.Image, firstLayout, ImageBarrierInfo.Presets.StorageWriteC, _deinterleavedNormals.SubresourceRange),
            new(_ssaoPing.Image, firstLayout, ImageBarrierInfo.Presets.StorageWriteC, _ssaoPing.SubresourceRange),
            new(_ssaoPong.Image, firstLayout, ImageBarrierInfo.Presets.StorageWriteC, _ssaoPong.SubresourceRange),
            new(AmbientOcclusionOutput.Image, firstFinal, ImageBarrierInfo.Presets.StorageWriteC, AmbientOcclusionOutput.SubresourceRange),
            // The normal texture goes from color attachment output to sampled read
            new(_lastNormalTexture.Image, new ImageBarrierInfo(VkImageLayout.ShaderReadOnlyOptimal, VkAccessFlags2.ColorAttachmentWrite, VkPipelineStageFlags2.ColorAttachmentOutput), ImageBarrierInfo.Presets.SampledReadC, _lastNormalTexture.SubresourceRange)
        ]);

        // 1. Prepare deinterleaved depths + mip maps
        using (commandBuffer.TagRegion(Profiler.GpuTag.CacaoPrepareDepths))
        {
            // Writes the four depth mips of each layer, dispatched over the half-resolution size
            // in 8 by 8 groups.
            _prepareDepthsPipeline.BindToCommandBuffer(commandBuffer, constantDynamicOffset);
            commandBuffer.Dispatch(
                Utils.GetComputeThreadGroups1D(halfWidth, CACAO_STANDARD_THREAD_GROUP_SIZE),
                Utils.GetComputeThreadGroups1D(halfHeight, CACAO_STANDARD_THREAD_GROUP_SIZE),
                1
            ); // This is thread groups! NOT threads
        }

        // 2. Prepare deinterleaved normals
        using (commandBuffer.TagRegion(Profiler.GpuTag.CacaoPrepareNormals))
        {
            // Its bindings include no depth image, so no barrier separates it from the depth pass.
            _prepareNormalsPipeline.BindToCommandBuffer(commandBuffer, constantDynamicOffset);
            commandBuffer.Dispatch(
                Utils.GetComputeThreadGroups1D(halfWidth, CACAO_STANDARD_THREAD_GROUP_SIZE),
                Utils.GetComputeThreadGroups1D(halfHeight, CACAO_STANDARD_THREAD_GROUP_SIZE),
                1
            ); // This is thread groups! NOT threads
        }

        // The deinterleaved depth and normals need to be transitioned to storage read
        commandBuffer.TransitionImages2([
            new(_deinterleavedDepth.Image, ImageBarrierInfo.Presets.StorageWriteC, ImageBarrierInfo.Presets.StorageReadC, _deinterleavedDepth.SubresourceRange),
            new(_deinterleavedNormals.Image, ImageBarrierInfo.Presets.StorageWriteC, ImageBarrierInfo.Presets.StorageReadC, _deinterleavedNormals.SubresourceRange)
        ]);

        // 3. Generate SSAO for the 4 deinterleaved passes
        using (commandBuffer.TagRegion(Profiler.GpuTag.CacaoGenerate))
        {
            // The Z count of 4 gives one slice of groups per deinterleaved layer; the result goes
            // to ping.
            _generatePipeline.BindToCommandBuffer(commandBuffer, constantDynamicOffset);
            commandBuffer.Dispatch(
                Utils.GetComputeThreadGroups1D(halfWidth, CACAO_STANDARD_THREAD_GROUP_SIZE),
                Utils.GetComputeThreadGroups1D(halfHeight, CACAO_STANDARD_THREAD_GROUP_SIZE),
                4
            ); // This is thread groups! NOT threads
        }

        // Generate wrote ping and blur reads it, so those writes must complete first.
        commandBuffer.TransitionImages2([
            new(_ssaoPing.Image, ImageBarrierInfo.Presets.StorageWriteC, ImageBarrierInfo.Presets.StorageReadC, _ssaoPing.SubresourceRange)
        ]);

        // 4. Edge-sensitive blur (multi-pass)
        int numPasses = _builtBlurPasses;
        // Uses the pass count the blur pipeline was built with. With 4 passes tiles are 56 by 40
        // texels, and each extra pass shrinks them by 2 more, so more groups are needed to cover
        // the same area.
        int blurTileWidth = CACAO_BLUR_BASE_TILE_WIDTH - 2 * numPasses;
        int blurTileHeight = CACAO_BLUR_BASE_TILE_HEIGHT - 2 * numPasses;

        using (commandBuffer.TagRegion(Profiler.GpuTag.CacaoEdgeSensitiveBlur))
        {
            _edgeSensitiveBlurPipeline.BindToCommandBuffer(commandBuffer, constantDynamicOffset);
            // Group counts divide by the tile size, not by a thread count, because each group
            // covers one tile of a layer.
            commandBuffer.Dispatch(
                Utils.GetComputeThreadGroups1D(halfWidth, blurTileWidth),
                Utils.GetComputeThreadGroups1D(halfHeight, blurTileHeight),
                4
            ); // This is thread groups! NOT threads
        }

        // Blur wrote pong and apply reads it, so those writes must complete first.
        commandBuffer.TransitionImages2([
            new(_ssaoPong.Image, ImageBarrierInfo.Presets.StorageWriteC, ImageBarrierInfo.Presets.StorageReadC, _ssaoPong.SubresourceRange)
        ]);

        // 5. Apply 
        using (commandBuffer.TagRegion(Profiler.GpuTag.CacaoApply))
        {
            _applyPipeline.BindToCommandBuffer(commandBuffer, constantDynamicOffset);
            // The only full-resolution dispatch; it reads the four half-resolution pong layers and
            // writes the output image.
            commandBuffer.Dispatch(
                Utils.GetComputeThreadGroups1D(width, CACAO_STANDARD_THREAD_GROUP_SIZE),
                Utils.GetComputeThreadGroups1D(height, CACAO_STANDARD_THREAD_GROUP_SIZE),
                1
            ); // This is thread groups! NOT threads
        }

        // The output buffer needs to be transitioned to sample ready state only
        commandBuffer.TransitionImages2([
            new(AmbientOcclusionOutput.Image, ImageBarrierInfo.Presets.StorageWriteC, ImageBarrierInfo.Presets.SampledReadF, AmbientOcclusionOutput.SubresourceRange)
        ]);
        
        // Set once recording is done, so GetDescriptorSet returns the real output from here on;
        // the GPU work itself runs when the command buffer executes.
        _outputValid = true;
    }

    /// <summary>
    /// Points the sampling set (allocated once) at the current output, which Render leaves in
    /// shader-read-only layout.
    /// </summary>
    private static unsafe void UpdateSamplingDescriptor(DeviceEx device)
    {
        // Allocated only once; later Rebuilds reuse the set and overwrite binding 0.
        if (_samplingDescriptorSet.IsNull())
            _samplingDescriptorSet = device.AllocateDescriptorSet(_descriptorPool, DescriptorSetLayout);

        // The layout stated here must be the one Render leaves the output in at its end, fragment
        // sampled read.
        var imageInfo = new VkDescriptorImageInfo
        {
            ImageView = AmbientOcclusionOutput.ImageView,
            Sampler = _linearClampSampler,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
        };
        device.UpdateDescriptorSets([new VkWriteDescriptorSet
        {
            DstSet = _samplingDescriptorSet,
            DstBinding = 0,
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            ImageInfo = &imageInfo,
        }], []);
    }

    /// <summary>
    /// The CACAO constants for a width by height frame: depth unpacking and view reconstruction
    /// from the (reverse-Z) projection, the effect settings above, the buffer sizes (the SSAO and
    /// deinterleaved buffers are half size per layer, the importance map a quarter) and the sample
    /// pattern of each of the four deinterleaved passes. Positions are rebuilt in a view space
    /// looking down +Z, so the normals' world-to-view matrix turns the camera's -Z forward around.
    /// </summary>
    private static unsafe CacaoConstants MakeCacaoConstants(int width, int height, float4x4 projection, float4x4 view)
    {
        // The importance map halves again with round-up: a 1921-wide frame gives 961 half-size and
        // 481 importance texels.
        int halfWidth = (width + 1) / 2;
        int halfHeight = (height + 1) / 2;
        int importanceWidth = (halfWidth + 1) / 2;
        int importanceHeight = (halfHeight + 1) / 2;
        var constants = new CacaoConstants();

        // View depth is DepthUnpackConsts.x / (DepthUnpackConsts.y - depth).
        float depthLinearizeMul = -projection.M43;
        float depthLinearizeAdd = projection.M33;
        // If the two terms come out with opposite signs, the add term is flipped so both share one
        // sign.
        if (depthLinearizeMul * depthLinearizeAdd < 0)
            depthLinearizeAdd = -depthLinearizeAdd;
        constants.DepthUnpackConsts = new float2(depthLinearizeMul, depthLinearizeAdd);

        // Abs keeps these positive whatever the projection's axis signs; a 90-degree vertical FOV
        // has M22 = 1, so tanHalfFovY = 1.
        float tanHalfFovY = 1.0f / MathF.Abs(projection.M22);
        float tanHalfFovX = 1.0f / MathF.Abs(projection.M11);
        constants.CameraTanHalfFov = new float2(tanHalfFovX, tanHalfFovY);
        // Maps UV 0..1 to -tan..+tan in X and +tan..-tan in Y, flipping Y: with tanHalfFovY = 1, v
        // = 0 gives 1 and v = 1 gives -1.
        constants.NdcToViewMul = new float2(tanHalfFovX * 2.0f, tanHalfFovY * -2.0f);
        constants.NdcToViewAdd = new float2(-tanHalfFovX, tanHalfFovY);
        // The depth buffer is the frame itself, so its UVs map to view space as the NDC do.
        constants.DepthBufUvToViewMul = constants.NdcToViewMul;
        constants.DepthBufUvToViewAdd = constants.NdcToViewAdd;

        // Clamped copy; the near limit below still starts from the unclamped Radius.
        constants.EffectRadius = Math.Clamp(Radius, 0.0f, 100000.0f);
        constants.EffectShadowStrength = Math.Clamp(ShadowMultiplier * 4.3f, 0.0f, 10.0f);
        constants.EffectShadowPow = Math.Clamp(ShadowPower, 0.0f, 10.0f);
        constants.EffectShadowClamp = Math.Clamp(ShadowClamp, 0.0f, 1.0f);
        // A linear ramp in depth: depth * Mul + Add is 1 at FadeOutFrom and 0 at FadeOutTo. The
        // defaults 50 and 300 give Mul = -0.004 and Add = 1.2.
        constants.EffectFadeOutMul = -1.0f / (FadeOutTo - FadeOutFrom);
        constants.EffectFadeOutAdd = FadeOutFrom / (FadeOutTo - FadeOutFrom) + 1.0f;
        constants.EffectHorizonAngleThreshold = Math.Clamp(HorizonAngleThreshold, 0.0f, 1.0f);

        // The near limit is in view space, divided by the half-FOV tangent so the effect keeps its
        // look when the FOV changes. The lowest quality widens it and shrinks the radius a little.
        float effectSamplingRadiusNearLimit = Radius * 1.2f;
        // The default Radius of 2.5 gives a limit of 3.0, or 4.5 at Low, where the effect radius
        // also drops from 2.5 to 2.0. At a 90-degree FOV the divide leaves it unchanged and the
        // reciprocal sent is 1/3, or 2/9 at Low.
        if (GameSettings.Current.Graphics.AmbientOcclusionQuality == GameSettings.AmbientOcclusionQuality.Low)
        {
            effectSamplingRadiusNearLimit *= 1.5f;
            constants.EffectRadius *= 0.8f;
        }
        effectSamplingRadiusNearLimit /= tanHalfFovY;
        constants.EffectSamplingRadiusNearLimitRec = 1.0f / effectSamplingRadiusNearLimit;
        constants.DepthPrecisionOffsetMod = 0.9992f;
        // Taken from the final, possibly reduced radius: -1 / 2.5 = -0.4 with the defaults.
        constants.NegRecEffectRadius = -1.0f / constants.EffectRadius;
        // Divided by the importance map's texel count, so it tracks the frame size.
        constants.LoadCounterAvgDiv = 9.0f / (importanceWidth * importanceHeight * 255.0f);
        constants.AdaptiveSampleCountLimit = 0.45f;
        constants.InvSharpness = Math.Clamp(1.0f - Sharpness, 0.0f, 1.0f);
        constants.BlurNumPasses = GameSettings.Current.Graphics.AmbientOcclusionBlurPasses;
        constants.BilateralSigmaSquared = BilateralSigmaSquared;
        constants.BilateralSimilarityDistanceSigma = BilateralSimilarityDistanceSigma;
        constants.NormalsUnpackMul = 2.0f;
        constants.NormalsUnpackAdd = -1.0f;
        constants.DetailAOStrength = DetailShadowStrength;

        // The SSAO and deinterleaved depth buffers share the half size; the depth and output
        // buffers are full size.
        constants.SSAOBufDim = new float2(halfWidth, halfHeight);
        constants.SSAOBufInvDim = new float2(1.0f / halfWidth, 1.0f / halfHeight);
        constants.DepthBufDim = new float2(width, height);
        constants.DepthBufInvDim = new float2(1.0f / width, 1.0f / height);
        constants.OutputBufDim = new float2(width, height);
        constants.OutputBufInvDim = new float2(1.0f / width, 1.0f / height);
        constants.ImportanceMapDim = new float2(importanceWidth, importanceHeight);
        constants.ImportanceMapInvDim = new float2(1.0f / importanceWidth, 1.0f / importanceHeight);
        constants.DeintDepthBufDim = new float2(halfWidth, halfHeight);
        constants.DeintDepthBufInvDim = new float2(1.0f / halfWidth, 1.0f / halfHeight);

        // Each pass turns and scales the sample pattern a little; its sub-passes run in the order
        // 0, 1, 4, 3, 2. Pass p covers the pixels at (p % 2, p / 2) of every 2 by 2 block.
        ReadOnlySpan<int> subPassOrder = [0, 1, 4, 3, 2];
        const int subPassCount = 5;
        // Angles step a quarter turn per pass plus a fifth of that per sub-pass. For pass 0, slot
        // 2 (b = 4): angle 0.4π, scale 1 + (-1.5 + 0.4) * 0.07 = 0.923, stored in floats 8 to 11.
        for (int pass = 0; pass < 4; pass++)
        {
            for (int subPass = 0; subPass < subPassCount; subPass++)
            {
                int b = subPassOrder[subPass];
                float angle = (pass + (float)b / subPassCount) * MathF.PI * 0.5f;
                float scale = 1.0f + (pass - 1.5f + (b - (subPassCount - 1.0f) * 0.5f) / subPassCount) * 0.07f;
                int index = (pass * subPassCount + subPass) * 4;
                // Each entry is a rotation by angle, multiplied by scale, with its second row
                // negated.
                constants.PatternRotScaleMatrices[index + 0] = scale * MathF.Cos(angle);
                constants.PatternRotScaleMatrices[index + 1] = scale * -MathF.Sin(angle);
                constants.PatternRotScaleMatrices[index + 2] = -scale * MathF.Sin(angle);
                constants.PatternRotScaleMatrices[index + 3] = -scale * MathF.Cos(angle);
            }

            // Pass 0 gets a zero offset and pass 3 gets (1/halfWidth, 1/halfHeight).
            constants.PerPassFullResUVOffset[pass * 4 + 0] = (pass % 2) / (float)halfWidth;
            constants.PerPassFullResUVOffset[pass * 4 + 1] = (pass / 2) / (float)halfHeight;
        }

        // The 16 floats are copied in the matrix's own memory order, so the shader has to read
        // them in that same order.
        var normalsToView = view * float4x4.CreateScale(1.0f, 1.0f, -1.0f);
        new ReadOnlySpan<float>(&normalsToView, 16).CopyTo(new Span<float>(constants.NormalsWorldToViewspaceMatrix, 16));
        return constants;
    }

    /// <summary>
    /// Needs the dummy set allocated and the linear sampler created, both of which Initialize does
    /// before calling this.
    /// </summary>
    private static unsafe void InitializeDummyDescriptor(DeviceEx device)
    {
        var imageInfo = new VkDescriptorImageInfo
        {
            ImageView = TextureReference.EmptyWhite.ImageView,
            Sampler = _linearClampSampler,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
        };

        Span<VkWriteDescriptorSet> writes = stackalloc VkWriteDescriptorSet[1];
        writes[0] = new VkWriteDescriptorSet
        {
            DstSet = _dummyDescriptorSet,
            DstBinding = 0,
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            ImageInfo = &imageInfo,
        };
        device.UpdateDescriptorSets(writes, []);
    }

    /// <summary>
    /// Every pipeline gets the same five sampler bindings: 1000 and 1004 use the point clamp
    /// sampler, 1002 and 1003 the linear one.
    /// </summary>
    private static void BindAllSamplers(SimpleComputePipeline pipeline)
    {
        pipeline.SetSampler(1000, _pointClampSampler);
        pipeline.SetSampler(1001, _pointMirrorSampler);
        pipeline.SetSampler(1002, _linearClampSampler);
        pipeline.SetSampler(1003, _linearClampSampler);
        pipeline.SetSampler(1004, _pointClampSampler);
    }

    /// <summary>
    /// Always spans four array layers, so it fits only the four-layer intermediates; baseMipLevel
    /// picks the first mip, letting the depth views cover one mip each.
    /// </summary>
    private static VkImageView CreateArrayView(DeviceEx device, SimpleVkTexture tex, int mipLevels, int baseMipLevel = 0)
    {
        return device.CreateImageView(new()
        {
            Image = tex.Image,
            ViewType = VkImageViewType.Image2DArray,
            Format = tex.Format,
            SubresourceRange = new VkImageSubresourceRange
            {
                AspectMask = VkImageAspectFlags.Color,
                BaseMipLevel = baseMipLevel,
                LevelCount = mipLevels,
                BaseArrayLayer = 0,
                LayerCount = 4
            }
        });
    }

    /// <summary>
    /// Binds the source depth in depth-read-only layout, so the depth image must be in that layout
    /// when this pass runs.
    /// </summary>
    private static void CreateDepthsPipeline(DeviceEx device, DescriptorPoolEx pool, ITransientBuffer transientBuffer, VkImageView depthView)
    {
        _prepareDepthsPipeline = new(device);
        _prepareDepthsPipeline.SetShaderFromFile(device, "Content/Core/Shaders/PostProcess/Cacao/ffx_cacao_prepare_native_depths_and_mips_pass.comp", VkShaderStageFlags.Compute);

        // Source depth
        _prepareDepthsPipeline.SetTexture(0, depthView, default, VkDescriptorType.SampledImage, VkImageLayout.DepthStencilReadOnlyOptimal);

        // Bind all samplers to their binding points
        BindAllSamplers(_prepareDepthsPipeline);

        // The output images
        // imageStore1, imageStore2, imageStore3, imageStore4
        _prepareDepthsPipeline.DescriptorLayoutCreator.SetBinding(2000, VkDescriptorType.StorageImage, VkShaderStageFlags.Compute, 4);

        // Bind the 4 depth mip views as array elements of the storage binding
        var currentAvailableGlobalBinding = _prepareDepthsPipeline.DescriptorSetCreator.Writes.Count;
        // Binding 2000 is declared as one four-element array, but each AddTexture appends a
        // separate write; currentAvailableGlobalBinding, read before the loop, is the index of the
        // first of them.
        for (int i = 0; i < 4; i++)
        {
            _prepareDepthsPipeline.DescriptorSetCreator.AddTexture(2000, DepthMipViews[i], default, VkDescriptorType.StorageImage, VkImageLayout.General);
        }
        var writes = _prepareDepthsPipeline.DescriptorSetCreator.Writes.AsSpan();
        // Sets the elements to 0..3 while the writes are still pending, before
        // CreateLayoutsAndSets, so mip i lands in array element i.
        for (int i = 0; i < 4; i++)
        {
            writes[(int)(currentAvailableGlobalBinding + i)].DstArrayElement = i;
        }

        // Constants
        _prepareDepthsPipeline.SetTransientBuffer<CacaoConstants>(3000, transientBuffer, VkDescriptorType.UniformBufferDynamic);
        
        // The set comes from the shared pool, which is why DisposePipelines must free the old one
        // first.
        _prepareDepthsPipeline.CreateLayoutsAndSets(pool);
        _prepareDepthsPipeline.RecreatePipeline(Program.GetRenderer());
    }

    /// <summary>
    /// Reads the normal texture at binding 1 and writes one four-layer storage view, with the same
    /// samplers and constants as the depth pipeline.
    /// </summary>
    private static void CreateNormalsPipeline(DeviceEx device, DescriptorPoolEx pool, ITransientBuffer transientBuffer, VkImageView normalView)
    {
        _prepareNormalsPipeline = new(device);
        _prepareNormalsPipeline.SetShaderFromFile(device, "Content/Core/Shaders/PostProcess/Cacao/ffx_cacao_prepare_native_normals_pass.comp", VkShaderStageFlags.Compute);

        _prepareNormalsPipeline.SetTexture(1, normalView, default, VkDescriptorType.SampledImage, VkImageLayout.ShaderReadOnlyOptimal);
        BindAllSamplers(_prepareNormalsPipeline);

        // Normal output
        _prepareNormalsPipeline.SetTexture(2000, _normalsImageView, default, VkDescriptorType.StorageImage, VkImageLayout.General);

        // Constants
        _prepareNormalsPipeline.SetTransientBuffer<CacaoConstants>(3000, transientBuffer, VkDescriptorType.UniformBufferDynamic);

        _prepareNormalsPipeline.CreateLayoutsAndSets(pool);
        _prepareNormalsPipeline.RecreatePipeline(Program.GetRenderer());
    }

    /// <summary>
    /// Quality is compiled in as a shader macro, so a changed setting reaches this pass only when
    /// Rebuild next creates the pipelines, though MakeCacaoConstants applies its Low adjustments
    /// every frame.
    /// </summary>
    private static void CreateGenerationPipeline(DeviceEx device, DescriptorPoolEx pool, ITransientBuffer transientBuffer)
    {
        // Build macro definitions
        var compileOptions = ShaderModuleUtils.CloneDefaultCompileOptions();
        // Low, Medium and High map to 0, 1 and 2; any other value compiles level 3.
        var qualityLevel = GameSettings.Current.Graphics.AmbientOcclusionQuality switch
        {
            GameSettings.AmbientOcclusionQuality.Low => "0"u8,
            GameSettings.AmbientOcclusionQuality.Medium => "1"u8,
            GameSettings.AmbientOcclusionQuality.High => "2"u8,
            _ => "3"u8,
        };
        compileOptions.AddMacroDefinition("CACAO_QUALITY_LEVEL"u8, qualityLevel);

        var pipeline = new SimpleComputePipeline(device);
        pipeline.CompileOptions = compileOptions;
        pipeline.SetShaderFromFile(device, "Content/Core/Shaders/PostProcess/Cacao/ffx_cacao_generate_pass.comp", VkShaderStageFlags.Compute);

        // deinterleaved depth
        pipeline.SetTexture(0, _depthImageView, default, VkDescriptorType.SampledImage, VkImageLayout.General);
        // deinterleaved normals
        pipeline.SetTexture(1, _normalsImageView, default, VkDescriptorType.SampledImage, VkImageLayout.General);
        BindAllSamplers(pipeline);

        // Writes ping, which the blur pass reads next.
        pipeline.SetTexture(2000, _pingImageView, default, VkDescriptorType.StorageImage, VkImageLayout.General);

        // Constants
        pipeline.SetTransientBuffer<CacaoConstants>(3000, transientBuffer, VkDescriptorType.UniformBufferDynamic);

        pipeline.CreateLayoutsAndSets(pool);
        pipeline.RecreatePipeline(Program.GetRenderer());
        // Assigned only once the pipeline is fully built.
        _generatePipeline = pipeline;
    }

    private static void CreateEdgeSensitiveBlurPipeline(DeviceEx device, DescriptorPoolEx pool, ITransientBuffer transientBuffer)
    {
        var compileOptions = ShaderModuleUtils.CloneDefaultCompileOptions();
        // Values 1 to 8 become the shader's pass count; anything else compiles with 4.
        int numPasses = GameSettings.Current.Graphics.AmbientOcclusionBlurPasses;
        var blurPassCount = numPasses switch
        {
            1 => "1"u8,
            2 => "2"u8,
            3 => "3"u8,
            4 => "4"u8,
            5 => "5"u8,
            6 => "6"u8,
            7 => "7"u8,
            8 => "8"u8,
            _ => "4"u8,
        };
        compileOptions.AddMacroDefinition("CACAO_BLUR_PASS_COUNT"u8, blurPassCount);
        // Recorded so Render sizes the blur tiles from the setting this pipeline was built with,
        // not from a setting changed since.
        _builtBlurPasses = numPasses;

        _edgeSensitiveBlurPipeline = new(device);
        _edgeSensitiveBlurPipeline.CompileOptions = compileOptions;
        _edgeSensitiveBlurPipeline.SetShaderFromFile(device, "Content/Core/Shaders/PostProcess/Cacao/ffx_cacao_edge_sensitive_blur_pass.comp", VkShaderStageFlags.Compute);

        // Read: ping buffer  
        _edgeSensitiveBlurPipeline.SetTexture(0, _pingImageView, default, VkDescriptorType.SampledImage, VkImageLayout.General);
        BindAllSamplers(_edgeSensitiveBlurPipeline);

        // Write: pong buffer
        _edgeSensitiveBlurPipeline.SetTexture(2000, _pongImageView, default, VkDescriptorType.StorageImage, VkImageLayout.General);

        // Constants
        _edgeSensitiveBlurPipeline.SetTransientBuffer<CacaoConstants>(3000, transientBuffer, VkDescriptorType.UniformBufferDynamic);

        _edgeSensitiveBlurPipeline.CreateLayoutsAndSets(pool);
        _edgeSensitiveBlurPipeline.RecreatePipeline(Program.GetRenderer());
    }

    private static void CreateApplyPipeline(DeviceEx device, DescriptorPoolEx pool, ITransientBuffer transientBuffer)
    {

        // Binds AmbientOcclusionOutput's own view rather than an array view, since the output has
        // a single layer.
        _applyPipeline = new(device);
        _applyPipeline.SetShaderFromFile(device, "Content/Core/Shaders/PostProcess/Cacao/ffx_cacao_apply_pass.comp", VkShaderStageFlags.Compute);

        // Read: pong buffer (SSAO)
        _applyPipeline.SetTexture(0, _pongImageView, default, VkDescriptorType.SampledImage, VkImageLayout.General);
        BindAllSamplers(_applyPipeline);

        // Write: AO output 
        _applyPipeline.SetTexture(2000, AmbientOcclusionOutput.ImageView, default, VkDescriptorType.StorageImage, VkImageLayout.General);

        // Constants
        _applyPipeline.SetTransientBuffer<CacaoConstants>(3000, transientBuffer, VkDescriptorType.UniformBufferDynamic);

        _applyPipeline.CreateLayoutsAndSets(pool);
        _applyPipeline.RecreatePipeline(Program.GetRenderer());
    }

    /// <summary>
    /// Returns each set to the pool before disposing its pipeline; the null checks let the first
    /// Rebuild call this with nothing built.
    /// </summary>
    private static void DisposePipelines()
    {
        _prepareDepthsPipeline?.FreeDescriptorSet(_descriptorPool);
        _prepareNormalsPipeline?.FreeDescriptorSet(_descriptorPool);
        _generatePipeline?.FreeDescriptorSet(_descriptorPool);
        _edgeSensitiveBlurPipeline?.FreeDescriptorSet(_descriptorPool);
        _applyPipeline?.FreeDescriptorSet(_descriptorPool);

        _prepareDepthsPipeline?.Dispose();
        _prepareNormalsPipeline?.Dispose();
        _generatePipeline?.Dispose();
        _edgeSensitiveBlurPipeline?.Dispose();
        _applyPipeline?.Dispose();
    }

    /// <summary>
    /// Dispose all AO resources (pipelines, textures, descriptor pool/layout, samplers).
    /// </summary>
    public static void Dispose()
    {
        // Releases in dependency order: pipeline sets and the two shared sets go back to the pool
        // before the pool is disposed, views go before their images, and samplers go last.
        var renderer = (Core.DORDERENDeviceContextEx)Program.GetRenderer();
        var device = renderer.Device;

        // Pipelines
        DisposePipelines();

        // Descriptor sets + pool + layout
        if (_samplingDescriptorSet.IsNotNull()) device.FreeDescriptorSets(_descriptorPool, [_samplingDescriptorSet]);
        if (_dummyDescriptorSet.IsNotNull()) device.FreeDescriptorSets(_descriptorPool, [_dummyDescriptorSet]);

        _descriptorPool?.Dispose();
        DescriptorSetLayout?.Dispose();

        // Image views
        foreach (var view in DepthMipViews)
        {
            device.DestroyImageView(view);
        }
        DepthMipViews.Clear();

        if (_deinterleavedDepth is not null)
        {
            device.DestroyImageView(_depthImageView);
            device.DestroyImageView(_normalsImageView);
            device.DestroyImageView(_pingImageView);
            device.DestroyImageView(_pongImageView);
        }

        // Textures
        _deinterleavedDepth?.Dispose();
        _deinterleavedNormals?.Dispose();
        _ssaoPing?.Dispose();
        _ssaoPong?.Dispose();
        AmbientOcclusionOutput?.Dispose();
        // Makes GetDescriptorSet stop selecting the sampling set.
        _outputValid = false;

        // Samplers
        device.DestroySampler(_pointClampSampler);
        device.DestroySampler(_pointMirrorSampler);
        device.DestroySampler(_linearClampSampler);
    }
}
