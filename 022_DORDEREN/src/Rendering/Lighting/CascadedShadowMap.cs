/*
 * Owns the GPU resources for a cascaded shadow map: a per-layer array depth target for real
 * shadows, a 1×1 dummy target for an unshadowed variant, and two dynamic uniform-buffer descriptor
 * sets that share one layout. Each set is backed by its own transient buffer. The constructor
 * builds everything and writes both descriptor sets once. Each frame, UploadCascades packs cascade
 * matrices and settings into a staging struct, writes one copy to each transient buffer, and
 * stores the returned dynamic offsets that callers pass when binding. It must run before binding
 * in a frame so the offsets point at that frame's slice.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;
using RenderCore.Systems;
namespace DORDEREN.Rendering.Lighting;

public sealed class CascadedShadowMap : IDisposable
{
    /// <summary>
    /// Bounds CascadeCount in the constructor and fixes the length of CascadeDataArray, so changing
    /// it changes the UBO layout the shaders read.
    /// </summary>
    public const int MAX_CASCADES = 6;
    public const VkFormat DEPTH_FORMAT = VkFormat.D32Sfloat;
    public const int CSM_FILTER_SPEC_ID = 10;

    private readonly IBufferAllocator? _allocator;

    /// <summary>
    /// Both properties read through the render system on every access rather than caching the
    /// device or frame count.
    /// </summary>
    private DeviceEx _device => _renderSystem.DeviceContext.Device;
    private int _framesInFlight => _renderSystem.DeviceContext.RenderContext.FramesInFlight;

    // --- Reserved handles (pass through to CascadeUboData) ---
    public readonly string Name;
    public readonly int Size;
    public readonly int TextureHandle;
    public readonly int PointSamplerHandle;
    public readonly int LinearSamplerHandle;
    public readonly int CascadeCount;
    public readonly IShadowTechniqueConfig TechniqueConfig;

    // --- Render target ---
    public ShadowRenderTarget ShadowTarget { get; private set; }

    // --- Technique-built post filter ---
    public IPostTextureFilter? PostFilter { get; private set; }

    // --- Descriptor set ---
    public DescriptorSetLayoutEx DescriptorSetLayout { get; private set; }
    public VkDescriptorSet DescriptorSet { get; private set; }

    // --- Transient uniform buffer holding the cascade UBO, suballocated per frame-in-flight ---
    private readonly RenderCore.Systems.TransientVkBuffer _transientBuffer;

    // Dynamic offset returned by the transient buffer write, consumed at BindDescriptorSet time.
    public ByteSize DynamicOffset;

    // --- Dummy unshadowed pass resources ---
    private readonly RenderCore.Systems.TransientVkBuffer _unshadowedTransientBuffer;

    public readonly int UnshadowedTextureHandle;
    /// <summary>
    /// Same role as DynamicOffset, but for the unshadowed descriptor set and its buffer.
    /// </summary>
    public ByteSize UnshadowedDynamicOffset;

    // Cached staging for the cascade UBO.
    private PtrOwner<CascadeUboData> _cascadeData = new(new CascadeUboData());
    public ShadowRenderTarget UnshadowedTarget { get; private set; }
    public VkDescriptorSet UnshadowedDescriptorSet { get; private set; }

    private readonly IGlobalRenderSystem _renderSystem;
    private readonly GpuTextureSystem _textureSystem;

    public unsafe CascadedShadowMap(string inName, int inMapSize, int inCascadeCount,
        IGlobalRenderSystem inRenderSystem, GpuTextureSystem inTextureSystem,
        int inPointSamplerHandle, int inLinearSamplerHandle,
        IShadowTechniqueConfig? inTechniqueConfig = null,
        IBufferAllocator? inAllocator = null)
    {
        _renderSystem = inRenderSystem;
        _textureSystem = inTextureSystem;
        _allocator = inAllocator;

        // Without a supplied technique, a plain depth-compare config using the D32 float format is
        // used.
        TechniqueConfig = inTechniqueConfig ?? new DepthCompareShadowConfig
        {
            DepthFormat = DEPTH_FORMAT
        };

        Name = inName;
        Size = inMapSize;
        CascadeCount = inCascadeCount;

        // Validation runs before any GPU resource is created, so an out-of-range count throws
        // without allocating anything.
        if (CascadeCount is < 1 or > MAX_CASCADES)
            throw new ArgumentOutOfRangeException(nameof(inCascadeCount), $"CascadeCount must be 1..{MAX_CASCADES}");

        // Per-layer array render target built from the technique config.
        ShadowTarget = new ShadowRenderTarget(
            _renderSystem,
            Name + ".ShadowTarget",
            Size,
            CascadeCount,
            ShadowRenderTarget.TextureMode.PerLayerArray,
            TechniqueConfig);

        // The depth texture is registered with the texture system, and the resulting handle is
        // packed into the UBO so shaders reach the map through it.
        TextureHandle = _textureSystem.BindTexture(ShadowTarget.Depth.Texture);
        PointSamplerHandle = inPointSamplerHandle;
        LinearSamplerHandle = inLinearSamplerHandle;

        // The technique decides whether a post filter exists; it may be null, which Dispose allows
        // for.
        PostFilter = TechniqueConfig.CreatePostFilter(_renderSystem, _textureSystem, ShadowTarget);

        // Create dummy unshadowed target and register its texture handle.
        UnshadowedTarget = new ShadowRenderTarget(
            _renderSystem,
            Name + ".DummyShadowTarget",
            1,
            CascadeCount,
            ShadowRenderTarget.TextureMode.MultiViewArray,
            new DepthCompareShadowConfig { DepthFormat = DEPTH_FORMAT });

        // The dummy target is 1×1, has the same layer count, and uses MultiViewArray mode with a
        // depth-compare config whatever the real technique is. This gives the unshadowed variant a
        // valid texture handle of matching shape.
        UnshadowedTextureHandle = _textureSystem.BindTexture(UnshadowedTarget.Depth.Texture);

        // Descriptor set setup for both the shadows map pass and the unshadowed variant.
        var layoutBinding = new VkDescriptorSetLayoutBinding
        {
            Binding = 0,
            DescriptorType = VkDescriptorType.UniformBufferDynamic,
            DescriptorCount = 1,
            StageFlags = VkShaderStageFlags.Fragment | VkShaderStageFlags.Vertex | VkShaderStageFlags.Compute,
        };

        // A single binding holding one dynamic uniform buffer, visible to vertex, fragment and
        // compute stages, serves both descriptor sets.
        DescriptorSetLayout = _device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
        {
            Bindings = new Span<VkDescriptorSetLayoutBinding>(ref layoutBinding),
        });

        DescriptorSet = _device.AllocateDescriptorSet(_renderSystem.Globals.DescriptorPool, DescriptorSetLayout);
        UnshadowedDescriptorSet = _device.AllocateDescriptorSet(_renderSystem.Globals.DescriptorPool, DescriptorSetLayout);

        // Transient buffer slot sized for dynamic-offset slicing.
        var minAlign = Utils.MinUniformBufferOffsetAlignment;
        // Each frame's slice is padded to the device's minimum uniform offset alignment so dynamic
        // offsets stay legal. For example, the 544-byte UBO with a 256-byte alignment gives a
        // 768-byte stride, and two frames in flight make a 1536-byte buffer.
        var alignedStride = ByteSize.Of<CascadeUboData>().AlignTo(minAlign);

        // Without an explicit allocator, the device itself allocates the buffer.
        _transientBuffer = new TransientVkBuffer(inRenderSystem.DeviceContext,
            alignedStride * _framesInFlight, minAlign, _allocator ?? _device, VkBufferUsageFlags.UniformBuffer);
        _unshadowedTransientBuffer = new TransientVkBuffer(inRenderSystem.DeviceContext,
            alignedStride * _framesInFlight, minAlign, _allocator ?? _device, VkBufferUsageFlags.UniformBuffer);

        // Update descriptor set
        var bufferInfo = new VkDescriptorBufferInfo
        {
            Buffer = _transientBuffer.AllocatedBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<CascadeUboData>()
        };

        var unshadowedBufferInfo = new VkDescriptorBufferInfo
        {
            Buffer = _unshadowedTransientBuffer.AllocatedBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<CascadeUboData>()
        };

        // Offset stays zero and the range covers one struct, so the per-frame slice is chosen by
        // the dynamic offset at bind time and the sets need no per-frame update.
        var writeSet = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.UniformBufferDynamic,
            DstBinding = 0,
            DescriptorCount = 1,
            DstSet = DescriptorSet,
            BufferInfo = &bufferInfo,
        };

        // BufferInfo points at a stack local, so each update must run inside this method while
        // that local is alive.
        _device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in writeSet), ReadOnlySpan<VkCopyDescriptorSet>.Empty);

        var unshadowedWriteSet = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.UniformBufferDynamic,
            DstBinding = 0,
            DescriptorCount = 1,
            DstSet = UnshadowedDescriptorSet,
            BufferInfo = &unshadowedBufferInfo,
        };

        _device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in unshadowedWriteSet), ReadOnlySpan<VkCopyDescriptorSet>.Empty);
    }

    /// <summary>
    /// Packs per-cascade view-proj matrices and shader-facing parameters into the UBO.
    /// </summary>
    public void UploadCascades(Span<CascadeData> inCascadeData, CascadedShadowSystem.Settings inSettings, int inFrameIndex)
    {
        // Works by reference on the owned staging memory, so field writes persist across calls.
        ref var d = ref _cascadeData.Value;

        // Copy cascades from the caller's span
        for (int i = 0; i < CascadeCount; ++i)
            d.Cascades[i] = inCascadeData[i];

        d.CascadeCount = CascadeCount;
        d.TextureHandle = TextureHandle;
        d.PointSamplerHandle = PointSamplerHandle;
        d.LinearSamplerHandle = LinearSamplerHandle;

        // For example, a 2048-texel map gives 1/2048 = 0.00048828125.
        d.InvTextureSize = 1.0f / Size;
        d.FadeFraction = inSettings.FadeFraction;
        d.ConstBias = inSettings.ConstBias;
        d.NormalBias = inSettings.NormalBias;
        d.SlopeBias = inSettings.SlopeBias;

        // Normal-offset cap/penumbras
        d.LightAngularRadiusRad = inSettings.LightAngularRadiusRad;
        d.MinPenumbraWorld = inSettings.MinPenumbraWorld;
        d.MaxPenumbraWorld = inSettings.MaxPenumbraWorld;
        // A positive configured cap is used as is. Zero or negative falls back to twice the first
        // cascade's texel size, so a texel size of 0.05 gives 0.1.
        d.NormalBiasWorldCap = inSettings.NormalBiasWorldCap > 0.0f
            ? inSettings.NormalBiasWorldCap
            : 2.0f * inCascadeData[0].TexelWorldSize;

        // Reset the staging transient for the incoming swapchain image, then stage.
        _transientBuffer.ResetForSwapchain(inFrameIndex, _framesInFlight);
        var uboData = d;
        var uboSpan = new ReadOnlySpan<CascadeUboData>(in uboData);
        // The reset comes first so this write lands in the slice for inFrameIndex; the offset it
        // returns is what binding uses.
        _transientBuffer.Write(in uboSpan, out DynamicOffset);

        // Upload dummy data (just adjust the texture and cascade count) to the unshadowed buffer
        var unshadowedData = d;
        unshadowedData.CascadeCount = 0;
        unshadowedData.TextureHandle = UnshadowedTextureHandle;

        // The unshadowed buffer keeps its own frame slices, so it is reset separately with the
        // same frame index.
        _unshadowedTransientBuffer.ResetForSwapchain(inFrameIndex, _framesInFlight);
        uboSpan = new ReadOnlySpan<CascadeUboData>(in unshadowedData);
        _unshadowedTransientBuffer.Write(in uboSpan, out UnshadowedDynamicOffset);
    }

    /// <summary>
    /// Six CascadeData values are laid out back to back, 480 bytes in all. Cascade0 is the element
    /// storage, and the elements are indexed as Cascades[i].
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [InlineArray(MAX_CASCADES)]
    public struct CascadeDataArray
    {
        public CascadeData Cascade0;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CascadeData
    {
        /// <summary>
        /// Each cascade is 80 bytes: a 64-byte matrix followed by four floats.
        /// </summary>
        public float4x4 ViewProj;
        public float SplitNear;
        public float SplitFar;
        public float InvDepthRange;
        public float TexelWorldSize; // cascade world texel size, drives the cap heuristic
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CascadeUboData
    {
        /// <summary>
        /// Field order and sizes must match the shader block. With Pack=1, the array takes 480
        /// bytes, the four ints and nine floats take 52, and the three pad floats bring the total
        /// to 544, a multiple of 16.
        /// </summary>
        public CascadeDataArray Cascades;
        public int CascadeCount;
        public int TextureHandle;
        public int PointSamplerHandle;
        public int LinearSamplerHandle;
        public float InvTextureSize;
        public float FadeFraction;
        public float ConstBias;
        public float SlopeBias;
        public float NormalBias;

        // Normal-offset biasing cap/penumbra controls
        public float LightAngularRadiusRad;
        public float MinPenumbraWorld;
        public float MaxPenumbraWorld;
        public float NormalBiasWorldCap;

        // Padding for the std430 alignment
        private float _pad1;
        private float _pad2;
        private float _pad3;
    }

    /// <summary>
    /// Texture handles are freed before the targets that own those textures are disposed. The
    /// layout is destroyed without allocation callbacks, matching how it was created.
    /// </summary>
    public void Dispose()
    {
        // The post filter is built over ShadowTarget, so it is released before that target is
        // disposed.
        PostFilter?.Dispose();
        _transientBuffer.Dispose();
        _unshadowedTransientBuffer.Dispose();
        _textureSystem.Free(TextureHandle);
        _textureSystem.Free(UnshadowedTextureHandle);
        _device.DestroyDescriptorSetLayout(DescriptorSetLayout, null);
        ShadowTarget.Dispose();
        UnshadowedTarget.Dispose();
        // The staging memory is freed last, after every GPU object that was filled from it.
        _cascadeData.Dispose();
    }
}
