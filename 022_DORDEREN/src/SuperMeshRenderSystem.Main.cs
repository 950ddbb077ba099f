/*
 * Holds the mesh-drawing state for the opaque, prepass, translucent and shadow passes. That state
 * is four bucket systems plus a shadow bucket system, static and skinned mesh and glTF loaders,
 * and six base techniques (static and skinned variants of PBR, normal prepass and depth). Instance
 * data and indirect draw commands go into host-visible buffers that are mapped once and split into
 * one slice per frame in flight. OnFrameEnd moves to the next slice, and
 * ConsumeIndirectDrawBuffers moves forward within it. The constructor builds loaders, techniques
 * and buffers before Rebuild, OnFrameEnd and shadow-caster registration, because each later step
 * reads what the earlier ones assigned. As IMeshRenderContext, it hands out substitute lighting or
 * shadow descriptor sets when UseLightPrePass or UseShadows is off.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RenderCore;
using RenderCore.Pipelines;
using RenderCore.Systems;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;
using DORDEREN.Rendering.Raytracing;


namespace DORDEREN;

public partial class SuperMeshRenderSystem : IDisposable, IMeshRendererProvider, IMeshRenderContext
{
    public readonly GpuTextureSystem TextureSystem;
    public readonly GpuMaterialSystem MaterialSystem;

    protected readonly RenderGlobals Globals;
    public readonly IVulkanContext DeviceCtx;
    public readonly ILightSystem LightSystem;

    public readonly PassContext PassContext;
    /// <summary>
    /// Calls Program.GetCSMSystem on every access instead of keeping a copy, so callers get
    /// whatever cascade system it returns at that moment.
    /// </summary>
    public IDescriptorSetWrapper ShadowMapSystem => Program.GetCSMSystem();

    /// <summary>
    /// Opaque main-pass buckets; ClearBuckets empties this and the three other mesh bucket systems
    /// together with the shadow pool.
    /// </summary>
    public readonly MeshBucketSystem<InstanceData> MeshBucketSystem;
    public readonly MeshBucketSystem<InstanceData> TranslucencyBucketSystem;
    public readonly MeshBucketSystem<InstanceData> OpaquePrePassBucketSystem;
    public readonly MeshBucketSystem<InstanceData> TranslucentPrePassBucketSystem;
    /// <summary>
    /// Renderables gathered for shadow casting during the frame; AddPoolToShadowBucket and the
    /// shadow caster provider's per-light culling both read it, and both ClearBuckets and
    /// OnFrameEnd empty it.
    /// </summary>
    public readonly List<ShadowRenderable> ShadowRenderablePool = new List<ShadowRenderable>();

    /// <summary>
    /// Stored by SetCamMatrices.
    /// </summary>
    private float4x4 _viewMatrix;
    private float4x4 _projectionMatrix;
    public readonly ShadowBucketSystem<InstanceData> ShadowBucketSystem;
    /// <summary>
    /// Registered in the constructor once Rebuild and OnFrameEnd have run, before the shadow caster
    /// provider registers its own per-light handles on the same ShadowBucketSystem.
    /// </summary>
    public readonly ShadowBucketHandle SunShadowHandle;

    public nint TextureDataReference => TextureSystem.DescriptorSet.VkHandle;
    public nint MaterialDataReference => MaterialSystem.DescriptorSet.VkHandle;

    /// <summary>
    /// A set of descriptor sets bound when unshadowed rendering is desired.
    /// </summary>
    private UnshadowedShadowDescriptorWrapper _unshadowedShadowWrapper;

    /// <summary>
    /// A set of descriptor sets bound when prepass lighting is NOT desired.
    /// </summary>
    private SecondaryLightDescriptorWrapper _secondaryLightWrapper;


    public readonly MeshIndirectSystem<InterleavedVertex> MeshIndirectSystem;
    public readonly MeshIndirectSystem<InterleavedVertexSkinned> MeshIndirectSystemSkinned;

    public readonly GltfPbrSystem<InterleavedVertex> GltfSystem;
    public readonly GltfPbrSystem<InterleavedVertexSkinned> GltfSystemSkinned;

    public readonly AnimSkeletonSystem AnimSkeletonSystem;
    public readonly AnimationClipSystem AnimationClipSystem;


    public readonly MeshRenderTechnique MeshRendererStaticPbr;
    public readonly MeshRenderTechnique MeshRendererSkinnedPbr;
    public readonly MeshRenderTechnique MeshRendererStaticPrePass;
    public readonly MeshRenderTechnique MeshRendererSkinnedPrePass;

    public readonly MeshRenderTechnique MeshRendererStaticDepth;
    public readonly MeshRenderTechnique MeshRendererSkinnedDepth;

    /// <summary>
    /// Not readonly and not set by the constructor; Rebuild only touches it once it is non-null.
    /// </summary>
    public MeshRenderTechnique MeshRendererSkinnedPbrRaytraced;

    public readonly SuperMeshShadowCasterProvider ShadowCasterProvider;

    /// <summary>
    /// UseShadows and UseLightPrePass are read each time the IMeshRenderContext ShadowSystem and
    /// LightingSystem properties are evaluated, so a toggle applies on the next read.
    /// </summary>
    public bool UseShadows = true;
    public bool UseLightPrePass = true;


    /// <summary>
    /// Holds MaxInstances entries per frame in flight, back to back; slice i starts at element i ×
    /// MaxInstances, e.g. with 3 frames 24576 entries and slice 1 at 8192.
    /// </summary>
    private readonly BufferEx _instanceBuffer;
    private readonly MappedMemory _instanceBufferMapped;

    /// <summary>
    /// Laid out like the instance buffer, with MaxIndirectDraws indexed indirect commands per frame
    /// slice.
    /// </summary>
    private readonly BufferEx _indirectBuffer;
    private readonly MappedMemory _indirectBufferMapped;

    private readonly TransientVkBuffer _skinBoneBuffer;


    /// <summary>
    /// Index of the frame slice being filled; it starts at 0, but the constructor's OnFrameEnd call
    /// moves it to 1 (or keeps 0 with a single frame in flight) before the first frame.
    /// </summary>
    private int _swapchainIndex = 0;
    private readonly int _totalFramesInFlight;
    /// <summary>
    /// Buffer sizes are computed from these three caps once, in the constructor.
    /// </summary>
    protected int MaxInstances = 8192;
    protected int MaxIndirectDraws = 2048;
    protected int MaxBonesPerFrame = 524288;

    /// <summary>
    /// Offsets are element indices into the whole buffers for the next free entry; counts are the
    /// entries left in the current slice.
    /// </summary>
    protected int CurrentInstanceOffset;
    protected int CurrentInstanceCount;
    protected int CurrentIndirectOffset;
    protected int CurrentIndirectCount;
    public int IndirectOffset => CurrentIndirectOffset;
    public int InstanceOffset => CurrentInstanceOffset;

    private readonly List<MeshBucketDrawCount> _drawCalls = new List<MeshBucketDrawCount>(16);
    /// <summary>
    /// Order matters: each glTF system takes the mesh indirect system made just before it. The
    /// techniques must exist before Rebuild. The provider reads the depth techniques and
    /// ShadowBucketSystem.
    /// </summary>
    public SuperMeshRenderSystem(IGlobalRenderSystem rs, PassContext passContext, GpuTextureSystem textureLibrary, GpuMaterialSystem materialSystem, DORDEREN.Rendering.Lighting.ILightSystem lightSystem)
    {
        DeviceCtx = rs.DeviceContext;
        Globals = rs.Globals;
        PassContext = passContext;
        _totalFramesInFlight = DeviceCtx.RenderContext.FramesInFlight;
        TextureSystem = textureLibrary;
        MaterialSystem = materialSystem;
        AnimSkeletonSystem = new AnimSkeletonSystem();
        AnimationClipSystem = new AnimationClipSystem(AnimSkeletonSystem);

        // With raytracing inactive, both mesh indirect systems get a null allocator.
        var raytraceAllocator = Program.Instance.IsRaytracingActive ? new RaytracingRendererUtils.RaytraceAllocator(rs) : null;
        MeshIndirectSystem = new MeshIndirectSystem<InterleavedVertex>(rs, raytraceAllocator, VkIndexType.Uint32);
        // The static glTF system gets no skeleton or clip system; only the skinned one at the next
        // call does.
        GltfSystem = new GltfPbrSystem<InterleavedVertex>(rs, MeshIndirectSystem, TextureSystem, MaterialSystem, null, null);
        MeshIndirectSystemSkinned = new MeshIndirectSystem<InterleavedVertexSkinned>(rs, raytraceAllocator, VkIndexType.Uint32);
        GltfSystemSkinned = new GltfPbrSystem<InterleavedVertexSkinned>(rs, MeshIndirectSystemSkinned, TextureSystem, MaterialSystem, AnimSkeletonSystem, AnimationClipSystem);

        LightSystem = lightSystem;

        MeshBucketSystem = new MeshBucketSystem<InstanceData>(256);
        OpaquePrePassBucketSystem = new MeshBucketSystem<InstanceData>(256);
        TranslucentPrePassBucketSystem = new MeshBucketSystem<InstanceData>(256);
        TranslucencyBucketSystem = new MeshBucketSystem<InstanceData>(256);
        ShadowBucketSystem = new ShadowBucketSystem<InstanceData>(128, 128);

        var vk = rs.DeviceContext;
        var device = vk.Device;

        // Host-visible and host-coherent, so CPU writes through the mapping need no explicit flush
        // before the GPU reads them.
        _indirectBuffer = rs.DeviceContext.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "IndirectBuffer",
            BufferSize = ByteSize.Of<VkDrawIndexedIndirectCommand>(MaxIndirectDraws * _totalFramesInFlight),
            BufferUsage = VkBufferUsageFlags.IndirectBuffer,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
        });

        _instanceBuffer = rs.DeviceContext.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "InstanceBuffer",
            BufferSize = ByteSize.Of<InstanceData>(MaxInstances * _totalFramesInFlight),
            BufferUsage = VkBufferUsageFlags.VertexBuffer,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
        });

        _instanceBufferMapped = _instanceBuffer.Map();
        _indirectBufferMapped = _indirectBuffer.Map();
        // Sized for MaxBonesPerFrame matrices per frame in flight; a float4x4 of floats is 64
        // bytes, so 524288 matrices is 32 MiB per frame.
        _skinBoneBuffer = new TransientVkBuffer(vk, ByteSize.Of<float4x4>(vk.RenderContext.FramesInFlight * MaxBonesPerFrame), ByteSize.One, vk.Allocator, VkBufferUsageFlags.StorageBuffer);

        // The out parameters assign the readonly technique fields, which is allowed only inside
        // the constructor.
        SetupPrePassRenderers(device, PassContext.PrePass, out MeshRendererStaticPrePass, out MeshRendererSkinnedPrePass);
        SetupDefaultRenderers(device, PassContext.MainOpaquePass, out MeshRendererStaticPbr, out MeshRendererSkinnedPbr);

        var shadowSys = Program.GetCSMSystem();
        // CSM depth techniques take the cascade descriptor layout and the depth and slope bias
        // from the cascade system's current settings at construction.
        SetupDepthRenderers(device, PassContext.ShadowMapPass, ShadowMapSystem.DescriptorSetLayout, shadowSys.CurrentSettings.VkDepthBias, shadowSys.CurrentSettings.VkSlopeBias, out MeshRendererStaticDepth, out MeshRendererSkinnedDepth);

        Rebuild(vk);

        // Before this call the offsets and counts are zero; it sets them to the first slice used
        // for drawing.
        OnFrameEnd();

        SunShadowHandle = ShadowBucketSystem.RegisterShadowCaster();

        // Needs ShadowBucketSystem and both CSM depth techniques already assigned, since the
        // provider reads them in its constructor.
        ShadowCasterProvider = new SuperMeshShadowCasterProvider(this, LightSystem);
        LightSystem.RegisterShadowCasterProvider(ShadowCasterProvider);
    }

    public void SetCamMatrices(float4x4 view, float4x4 projection)
    {
        _viewMatrix = view;
        _projectionMatrix = projection;
    }

    /// <summary>
    /// Queues every pooled renderable into the given shadow bucket with no culling, unlike the
    /// provider's per-light range test.
    /// </summary>
    public void AddPoolToShadowBucket(ShadowBucketHandle shadowBucketHandle)
    {
        foreach (var shadowRenderable in ShadowRenderablePool)
        {
            ShadowBucketSystem.DrawMeshInstance(shadowBucketHandle, shadowRenderable.BucketHandle, shadowRenderable.InstanceData);
        }
    }

    /// <summary>
    /// Moves the offset start for the Indirect Draw Buffer & Instance Buffer forward. Non-destructive.
    /// </summary>
    public void ConsumeIndirectDrawBuffers(int instanceCount, int indirectCount)
    {
        // Example: offset 8192 with 8192 left, consuming 100 instances gives offset 8292 with 8092
        // left; indirect counts move the same way.
        CurrentInstanceOffset += instanceCount;
        CurrentInstanceCount -= instanceCount;
        CurrentIndirectOffset += indirectCount;
        CurrentIndirectCount -= indirectCount;
    }

    public void ClearBuckets()
    {
        MeshBucketSystem.Clear();
        OpaquePrePassBucketSystem.Clear();
        TranslucentPrePassBucketSystem.Clear();
        TranslucencyBucketSystem.Clear();
        ShadowRenderablePool.Clear();
    }

    /// <summary>
    /// Resets the bone buffer for the slice whose frame is ending, then advances cyclically, e.g.
    /// with 3 frames index 2 wraps to 0 and both offsets return to 0.
    /// </summary>
    public void OnFrameEnd()
    {
        _skinBoneBuffer.ResetForSwapchain(_swapchainIndex, _totalFramesInFlight);
        _swapchainIndex = (_swapchainIndex + 1) % _totalFramesInFlight;
        CurrentInstanceOffset = _swapchainIndex * MaxInstances;
        CurrentInstanceCount = MaxInstances;
        CurrentIndirectOffset = _swapchainIndex * MaxIndirectDraws;
        CurrentIndirectCount = MaxIndirectDraws;
        ShadowRenderablePool.Clear();
    }

    /// <summary>
    /// Render pass info is reassigned from PassContext before shaders are reloaded, so each
    /// pipeline is rebuilt against the passes PassContext currently holds.
    /// </summary>
    public void Rebuild(IVulkanContext vk)
    {
        MeshRendererStaticPbr.RenderPassInfo = PassContext.MainOpaquePass;
        MeshRendererSkinnedPbr.RenderPassInfo = PassContext.MainOpaquePass;
        MeshRendererStaticPrePass.RenderPassInfo = PassContext.PrePass;
        MeshRendererSkinnedPrePass.RenderPassInfo = PassContext.PrePass;
        MeshRendererStaticDepth.RenderPassInfo = PassContext.ShadowMapPass;
        MeshRendererSkinnedDepth.RenderPassInfo = PassContext.ShadowMapPass;

        SetShaders(MeshRendererStaticPbr.PipelineWrapper, ["ModelVert", "ModelPbrFrag"]);
        SetShaders(MeshRendererSkinnedPbr.PipelineWrapper, ["ModelSkinnedVert", "ModelPbrFrag"]);
        // Only the PBR pipelines get the cascaded-shadow filter constant; prepass and depth
        // pipelines do not.
        SetCsmFilterSpecConstant(MeshRendererStaticPbr.PipelineWrapper);
        SetCsmFilterSpecConstant(MeshRendererSkinnedPbr.PipelineWrapper);
        SetShaders(MeshRendererStaticPrePass.PipelineWrapper, ["ModelVert", "ModelNormalFrag"]);
        SetShaders(MeshRendererSkinnedPrePass.PipelineWrapper, ["ModelSkinnedVert", "ModelNormalFrag"]);
        // Depth techniques load only a vertex shader, with the pipeline-options flag set.
        SetShaders(MeshRendererStaticDepth.PipelineWrapper, ["ModelShadowVert"], usePipelineOptions: true);
        SetShaders(MeshRendererSkinnedDepth.PipelineWrapper, ["ModelShadowSkinnedVert"], usePipelineOptions: true);

        MeshRendererStaticPbr.Rebuild();
        MeshRendererSkinnedPbr.Rebuild();
        MeshRendererStaticPrePass.Rebuild();
        MeshRendererSkinnedPrePass.Rebuild();
        MeshRendererStaticDepth.Rebuild();
        MeshRendererSkinnedDepth.Rebuild();

        if (MeshRendererSkinnedPbrRaytraced != null)
        {
            MeshRendererSkinnedPbrRaytraced.RenderPassInfo = PassContext.MainOpaquePass;
            SetShaders(MeshRendererSkinnedPbrRaytraced.PipelineWrapper, ["ModelSkinnedVert", "ModelPbrFrag"], usePipelineOptions: true);
            SetCsmFilterSpecConstant(MeshRendererSkinnedPbrRaytraced.PipelineWrapper);
            MeshRendererSkinnedPbrRaytraced.Rebuild();
        }
    }

    private void SetShaders(SimpleGraphicsPipeline pipelineWrapper, ReadOnlySpan<string> shaderNames, bool usePipelineOptions = false)
    {
        // Takes the device from Program.Instance on each call, not from the vk argument passed to
        // Rebuild.
        var device = ((IGlobalRenderSystem)Program.Instance).DeviceContext.Device;
        foreach (var shaderName in shaderNames)
        {
            Rendering.Utils.SetShaderFromMod(pipelineWrapper, device, shaderName, usePipelineOptions);
        }
    }

    private static void SetCsmFilterSpecConstant(SimpleGraphicsPipeline pipelineWrapper)
    {
        // Clearing first makes repeated Rebuild calls replace the constant instead of adding
        // another.
        pipelineWrapper.ClearSpecializationConstants();
        pipelineWrapper.SetSpecializationConstant(VkShaderStageFlags.Fragment, 10, (int)GameSettings.GetCascadedShadowMapFilter());
    }

    /// <summary>
    /// The allocator returns a byte offset, converted here to a matrix index, e.g. byte 640 becomes
    /// matrix 10 at 64 bytes each.
    /// </summary>
    public System.Span<float4x4> AllocateSkinningMatrices(int count, out int offset)
    {
        System.Span<float4x4> mats = _skinBoneBuffer.AllocateSpan<float4x4>(count, out var byteOffset);
        offset = byteOffset.ToElementCount<float4x4>();
        return mats;
    }

    public ITransientBuffer SkinBoneBuffer => _skinBoneBuffer;

    IMeshRenderer<InstanceData> IMeshRendererProvider.MeshRendererStaticPbr => MeshRendererStaticPbr;
    ISkinnedMeshRenderer<InstanceData> IMeshRendererProvider.MeshRendererSkinnedPbr => MeshRendererSkinnedPbr;

    /// <summary>
    /// The secondary-light wrapper is created on first need via ??= and reused afterwards.
    /// </summary>
    IDescriptorSetWrapper IMeshRenderContext.LightingSystem => UseLightPrePass ? LightSystem : _secondaryLightWrapper ??= new(LightSystem);
    /// <summary>
    /// When shadows are off, a wrapper created once on first need substitutes the cascade system's
    /// unshadowed set.
    /// </summary>
    IDescriptorSetWrapper IMeshRenderContext.ShadowSystem => !UseShadows ? _unshadowedShadowWrapper ??= new(Program.GetCSMSystem()) : ShadowMapSystem;
    IDescriptorSetWrapper IMeshRenderContext.MaterialSystem => MaterialSystem;
    IDescriptorSetWrapper IMeshRenderContext.TextureSystem => TextureSystem;
    RenderGlobals IMeshRenderContext.Globals => Globals;
    IVulkanContext IMeshRenderContext.DeviceCtx => DeviceCtx;
    IMeshBucketSystem<InstanceData> IMeshRenderContext.MeshBucketSystem => MeshBucketSystem;

    /// <summary>
    /// Keeps the cascade system's layout but supplies its unshadowed set and dynamic offset, so
    /// pipelines built with that layout can bind it unchanged.
    /// </summary>
    private class UnshadowedShadowDescriptorWrapper(CascadedShadowSystem system) : IDescriptorSetWrapper
    {
        public VkDescriptorSetLayout DescriptorSetLayout => system.DescriptorSetLayout;
        public VkDescriptorSet DescriptorSet => system.UnShadowedDescriptorSet;
        public ByteSize? DescriptorDynamicOffset => system.UnShadowedDescriptorDynamicOffset;
    }

    /// <summary>
    /// Exposes the light system's secondary layout and set; it has no dynamic offset.
    /// </summary>
    private class SecondaryLightDescriptorWrapper(ILightSystem system) : IDescriptorSetWrapper
    {
        public VkDescriptorSetLayout DescriptorSetLayout => system.SecondaryDescriptorSetLayout;
        public VkDescriptorSet DescriptorSet => system.SecondaryDescriptorSet;
        public ByteSize? DescriptorDynamicOffset => null;
    }
}
