/*
 * Ray-traced lighting for part models, plus the compute and raster passes that consume it. The
 * constructor builds everything in a fixed order: a shared descriptor pool, four half-float
 * lighting and reflection images sized by user resolution scales, and the BLAS/TLAS systems and
 * ray trace pipeline. It then builds one bottom-level structure per ray-traced part model over the
 * shared interleaved vertex and index buffers, followed by a blur pipeline and seven à-trous
 * denoise pipelines. ApplyDenoise refines the indirect lighting image by copying it into a scratch
 * image before each pass and writing the result back. Four nested rasterizer classes draw part
 * instances, either into the prepass target or into the offscreen target while sampling the
 * ray-traced images. Rebuild re-creates the images first and then everything that points at them;
 * Dispose frees the shared pool last.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.ShaderCApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using DORDEREN.Rendering.Lighting;
using DORDEREN.Rendering.PBR;
using DORDEREN.Rendering.PBR.PushConstants;
using RenderCore;
using RenderCore.Pipelines;
using RenderCore.Shaders;
using RenderCore.Systems;

namespace DORDEREN.Rendering.Raytracing;

/// <summary>
/// Owns every ray tracing resource listed below. Its nested rasterizers hold a back reference to it
/// to reach the output images, the descriptor pool and the per-part instance data.
/// </summary>
public class RaytracingRenderer : IDisposable
{
    /// <summary>
    /// Source of the device, the global allocator, the transient uniform buffer and the render
    /// context used by every pipeline built here.
    /// </summary>
    protected readonly RenderCore.IGlobalRenderSystem RenderSystem;

    /// <summary>
    /// Byte size each sub-part vertex must have: two float3 and one float2, 12 + 12 + 8 = 32 bytes,
    /// matching the raster vertex layout below.
    /// </summary>
    protected ByteSize VertexStride;

    /// <summary>
    /// Builds bottom-level acceleration structures over vertices of type InterleavedVertex, one per
    /// ray-traced part template.
    /// </summary>
    public readonly RaytraceBlasSystem<InterleavedVertex> RaytraceBlasSystem;
    /// <summary>
    /// Top-level structure whose per-instance payload is a RayTraceInstance; it is created with a
    /// capacity argument of 2048.
    /// </summary>
    public readonly RaytraceTlasSystem<RayTraceInstance> RaytraceTlasSystem;

    /// <summary>
    /// Ray generation pipeline that writes the four output images and reads the prepass normal and
    /// depth images.
    /// </summary>
    public readonly RaytracePipeline RaytracePipeline;

    /// <summary>
    /// Ray-traced direct lighting, sized by the shadow resolution scale; the blur pass reads a
    /// scratch copy of it and writes the result back here.
    /// </summary>
    public readonly FullScreenImage OpaqueDirectLightingImage;
    /// <summary>
    /// Ray-traced indirect lighting, sized by the indirect resolution scale; ApplyDenoise filters
    /// it in place through a scratch copy.
    /// </summary>
    public readonly FullScreenImage OpaqueIndirectLightingImage;
    /// <summary>
    /// Reflections for opaque surfaces, bound at binding 1 of the opaque rasterizer's output set.
    /// </summary>
    public readonly FullScreenImage OpaqueReflectionImage;
    /// <summary>
    /// Reflections for translucent surfaces, bound at binding 1 of the translucent rasterizer's
    /// output set.
    /// </summary>
    public readonly FullScreenImage TranslucentReflectionImage;

    /// <summary>
    /// BLAS handle per entry of PartModel.InstancesRayTrace, in that list's order at construction
    /// time.
    /// </summary>
    protected RaytraceBlasRef[] SubPartRefs;
    /// <summary>
    /// Element offsets and counts of each sub-part mesh inside the shared vertex and index buffers;
    /// same indexing as SubPartRefs.
    /// </summary>
    protected MeshOffsetData[] SubPartOffsets;
    /// <summary>
    /// Material of each sub-part, loaded through the material system; same indexing as SubPartRefs.
    /// </summary>
    protected GpuObjectAssetRef[] SubPartMaterials;

    /// <summary>
    /// Linear clamped sampler that the blur and denoise pipelines bind. It is created in the
    /// constructor before those pipelines, because they capture it when their sets are built.
    /// </summary>
    public VkSampler Sampler;
    public PartModelRaytracingData PartRaytracingDataOpaque;
    public PartModelRaytracingGlassData PartRaytracingDataTranslucent;
    public RaytraceRasterizer RasterizerOpaque;
    public RaytraceRasterizerPrePass RasterizerPrePassOpaque;
    public RaytraceRasterizerTranslucent RasterizerTranslucent;
    public RaytraceRasterizerPrePassTranslucent RasterizerPrePassTranslucent;

    /// <summary>
    /// One pool shared by the TLAS system, the ray trace pipeline, the blur and denoise pipelines
    /// and the rasterizers' output sets. FreeDescriptorSet lets sets be freed one by one when
    /// pipelines re-create them.
    /// </summary>
    public DescriptorPoolEx DescriptorPool;

    // Structure used for the settings of the individual Ffx blur passes
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BlurConstantBuffer
    {
        /// <summary>
        /// Width and height handed to the blur shader; with Pack = 1 the struct is exactly two
        /// ints, 8 bytes.
        /// </summary>
        public int2 imageSize;

        /// <summary>
        /// Packs the two dimensions into imageSize so the struct can be written into the transient
        /// uniform buffer.
        /// </summary>
        public static BlurConstantBuffer Create(int width, int height)
        {
            return new BlurConstantBuffer 
            { 
                imageSize = new int2(width, height)
            };
        }
    }

    /// <summary>
    /// Compute dispatch group counts for 16-sized groups over the indirect lighting image. It is
    /// recomputed in Rebuild because the image size can change.
    /// </summary>
    private int2 denoiserDispatchGroupSize;
    /// <summary>
    /// FFX blur pass that reads the blur scratch image and writes OpaqueDirectLightingImage.
    /// </summary>
    private SimpleComputePipeline _directLightingBlurPipeline;
    /// <summary>
    /// Copy source for the blur; created at the same scale as the direct lighting image so both
    /// have the same size.
    /// </summary>
    public FullScreenImage DirectLightingBlurScratchFrameBuffer;

    /// <summary>
    /// Number of à-trous passes; pass i uses step size 2^i, so the steps run 1, 2, 4, 8, 16, 32 and
    /// 64.
    /// </summary>
    private const int ATROUS_ITERATION_COUNT = 7;
    /// <summary>
    /// One compute pipeline per à-trous pass, indexed by pass number; they differ only in the step
    /// size specialization constant.
    /// </summary>
    private SimpleComputePipeline[] _indirectLightingDenoisePipelines;
    /// <summary>
    /// Holds a copy of the indirect lighting image at the start of each denoise pass, so the pass
    /// can read the previous result while writing the new one.
    /// </summary>
    public FullScreenImage InDirectLightingDenoiseScratchFrameBuffer;

    /// <summary>
    /// Construction order matters. The pool must exist before the TLAS system and pipeline allocate
    /// from it, Sampler before the blur and denoise pipelines, and the images before the
    /// rasterizers, which write their views into sets. Any sub-part that breaks the mesh or
    /// material rules throws.
    /// </summary>
    public RaytracingRenderer(RenderCore.IGlobalRenderSystem renderSystem, GpuTextureSystem textureSystem,
        GpuMaterialSystem materialSystem, ILightSystem lightSystem)
    {
        // 12 + 12 + 8 = 32 bytes per vertex; a sub-part mesh with any other stride is rejected
        // below.
        VertexStride = ByteSize.Of<float3>() + ByteSize.Of<float3>() + ByteSize.Of<float2>();
        RenderSystem = renderSystem;
        // Pool limits cover every set allocated from it by all users listed on DescriptorPool;
        // raising the number of pipelines or sets may require raising these counts, or allocation
        // can fail.
        DescriptorPool = renderSystem.DeviceContext.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
        {
            MaxSets = 17,
            Flags = VkDescriptorPoolCreateFlags.FreeDescriptorSet,
            PoolSizes =
            [
                new VkDescriptorPoolSize
                {
                    Type = VkDescriptorType.UniformBufferDynamic,
                    DescriptorCount = 6
                },
                new VkDescriptorPoolSize
                {
                    Type = VkDescriptorType.CombinedImageSampler,
                    DescriptorCount = 17
                },
                new VkDescriptorPoolSize
                {
                    Type = VkDescriptorType.StorageBuffer,
                    DescriptorCount = 4
                },
                new VkDescriptorPoolSize
                {
                    Type = VkDescriptorType.StorageImage,
                    DescriptorCount = 30
                },
                new VkDescriptorPoolSize
                {
                    Type = VkDescriptorType.AccelerationStructureKHR,
                    DescriptorCount = 4
                }
            ]
        });

        // Each scale setting is a percentage, divided by 100, clamped to [0.25, 1] and inverted,
        // so the factor ranges from 1 to 4. For example 50 gives 0.5, then 2.0; 10 clamps to 0.25,
        // giving 4.0; and 150 clamps to 1.0, giving 1.0.
        var sizeScalingOpaqueRemapped = 1.0f / float.Clamp(
            GameSettings.Current.Graphics.RaytracedShadowResolutionScale / 100f, 0.25f, 1.0f);

        // Same percentage-to-factor mapping as above, for the indirect lighting image.
        var sizeScalingOpaqueIndirect = 1.0f / float.Clamp(
            GameSettings.Current.Graphics.RaytracedIndirectResolutionScale / 100f, 0.25f, 1.0f);

        // Same mapping, for the opaque reflection image.
        var sizeScalingOpaqueReflct = 1.0f / float.Clamp(
            GameSettings.Current.Graphics.RaytracedOpaqueReflectionResolutionScale / 100f, 0.25f, 1.0f);

        // Same mapping, for the translucent reflection image.
        var sizeScalingTranslucentReflect = 1.0f / float.Clamp(
            GameSettings.Current.Graphics.RaytracedTranslucentReflectionResolutionScale / 100f, 0.25f, 1.0f);
        
        var device = renderSystem.DeviceContext.Device;

        // All four outputs use the R16G16B16A16Sfloat format on the main viewport, each with its
        // own scale factor as the final argument.
        OpaqueDirectLightingImage = new FullScreenImage(device, renderSystem.Globals.Allocator,
            Program.MainViewport, VkFormat.R16G16B16A16Sfloat, 
            "RaytracingDirectLightingImage",
            sizeScalingOpaqueRemapped);
        
        OpaqueIndirectLightingImage = new FullScreenImage(device, renderSystem.Globals.Allocator,
            Program.MainViewport, VkFormat.R16G16B16A16Sfloat, 
            "RaytracingIndirectLightingImage",
            sizeScalingOpaqueIndirect);
        
        OpaqueReflectionImage = new FullScreenImage(device, renderSystem.Globals.Allocator,
            Program.MainViewport, VkFormat.R16G16B16A16Sfloat, 
            "RaytracingReflectionImage",
            sizeScalingOpaqueReflct);
        
        TranslucentReflectionImage = new FullScreenImage(device, renderSystem.Globals.Allocator,
            Program.MainViewport, VkFormat.R16G16B16A16Sfloat, 
            "TranslucentRaytracingReflectionImage",
            sizeScalingTranslucentReflect);

        // ── 1. Create the BLAS ────────────────────────────────────────────────
        var meshIndirectSystem = Program.Instance.SuperMeshRenderSystem.MeshIndirectSystem;

        // Buffer allocator — create once at startup, shared across all rebuilds
        var bufferAllocator = new RaytraceAllocator(renderSystem.Globals.Allocator);

        // BLAS system over the shared mesh indirect system, using the same allocator that the
        // pipeline receives.
        RaytraceBlasSystem = new RaytraceBlasSystem<InterleavedVertex>(renderSystem, meshIndirectSystem, bufferAllocator);

        // The TLAS allocates its descriptor sets from the shared pool, so that pool must already
        // exist here.
        RaytraceTlasSystem = new RaytraceTlasSystem<RayTraceInstance>(renderSystem, DescriptorPool, 2048);

        // ── 3. Create the pipeline ────────────────────────────────────────────
        RaytracePipeline = new RaytracePipeline(renderSystem, new RaytracePipeline.CreateInfo
        {
            MaterialSystem = materialSystem,
            TextureSystem = textureSystem,
            LightSystem = lightSystem,
            TlasSystem = RaytraceTlasSystem,
            BufferAllocator = bufferAllocator,
            VertexBuffers =
            [
                DeviceMeshInterleaved.Shared.VertexAllocation.VkBuffer
            ],
            IndexBuffers =
            [
                DeviceMeshInterleaved.Shared.IndexAllocation.VkBuffer
            ],
            OpaqueDirectLightingImage = OpaqueDirectLightingImage,
            OpaqueIndirectLightingImage = OpaqueIndirectLightingImage,
            OpaqueReflectionImage = OpaqueReflectionImage,
            TranslucentReflectionImage = TranslucentReflectionImage,
            OpaqueNormalImage = Program.Instance.PrePassRenderer.OpaquePrePassData.NormalTextureForSampling,
            OpaqueDepthImage = Program.Instance.PrePassRenderer.OpaquePrePassData.DepthTextureForSampling,
            TranslucentNormalImage = Program.Instance.PrePassRenderer.TranslucentPrePassData.NormalTextureForSampling,
            TranslucentDepthImage = Program.Instance.PrePassRenderer.TranslucentPrePassData.DepthTextureForSampling
        }, DescriptorPool);

        // build our part geometry first
        var partModels = PartModel.InstancesRayTrace;
        // The three sub-part arrays are sized to the current ray-traced part list; later additions
        // to that list are not covered by them.
        SubPartRefs = new RaytraceBlasRef[partModels.Count];
        SubPartOffsets = new MeshOffsetData[partModels.Count];
        SubPartMaterials = new GpuObjectAssetRef[partModels.Count];

        // Every sub-part mesh lives inside these two shared allocations, so its offsets below are
        // relative to their starts.
        var indices = DeviceMeshInterleaved.Shared.IndexAllocation;
        var verts = DeviceMeshInterleaved.Shared.VertexAllocation;
        // The shared vertex buffer's device address is fetched once and passed to every BLAS,
        // which locates its own mesh through the offsets.
        var deviceAddressInfo = new VkBufferDeviceAddressInfo { Buffer = verts.VkBuffer };
        var deviceAddr = renderSystem.DeviceContext.Device.GetBufferDeviceAddress(ref deviceAddressInfo);
        // The struct is reused for the index buffer's device address, the second base address
        // passed to each BLAS.
        deviceAddressInfo = new VkBufferDeviceAddressInfo { Buffer = indices.VkBuffer };
        var indexDeviceAddress = renderSystem.DeviceContext.Device.GetBufferDeviceAddress(ref deviceAddressInfo);
        
        // Validates each sub-part mesh, converts its byte ranges into element offsets, builds its
        // BLAS and loads its material.
        for (var i = 0; i < SubPartRefs.Length; i++)
        {
            var ppd = partModels[i];
            // The BLAS is built from the template's mesh, so every instance of the same template
            // shares one structure.
            var mesh = ppd.Template.Mesh;

            // A null mesh aborts construction of the whole renderer, not just this part.
            if (mesh == null)
                throw new Exception("Subpart mesh is null");
            // Only interleaved meshes share the vertex buffer and stride assumed here.
            if (mesh.Interleaved == false)
                throw new Exception("Subpart mesh is not interleaved");

            var verticeStride = mesh.DeviceMeshInterleaved.VertexStride;

            // The stride must equal the 32-byte VertexStride, because the offsets and the raster
            // vertex layout assume it.
            if (verticeStride != VertexStride)
                throw new Exception("Subpart mesh has unexpected stride");

            // Only 32-bit indices are accepted; any other index type throws before offsets are
            // computed.
            if (mesh.DeviceMeshInterleaved.IndexType != VkIndexType.Uint32)
                throw new Exception("Subpart mesh has unexpected index type");

            // Element size that turns the index byte offset into an element offset. With the
            // 32-bit check above, it is 4 bytes.
            var indexSize = mesh.DeviceMeshInterleaved.IndexType == VkIndexType.Uint16
                ? ByteSize.Of<ushort>()
                : ByteSize.Of<uint>();

            // Byte values become element counts. For example, IndicesOffset 4800 / 4 gives
            // IndexOffset 1200, VerticesSize 3200 / 32 gives VertexCount 100, and VerticesOffset
            // 64000 / 32 gives VertexOffset 2000.
            var offsetData = new MeshOffsetData()
            {
                IndexCount = (ElementCount)mesh.DeviceMeshInterleaved.IndexCount,
                IndexOffset = (int)(mesh.DeviceMeshInterleaved.IndicesOffset / indexSize),
                VertexCount = (int)(mesh.DeviceMeshInterleaved.VerticesSize / mesh.DeviceMeshInterleaved.VertexStride),
                VertexOffset = (int)(mesh.DeviceMeshInterleaved.VerticesOffset / mesh.DeviceMeshInterleaved.VertexStride),
            };
            SubPartOffsets[i] = offsetData;
            
            // The BLAS is keyed by template id and built against the shared base addresses plus
            // offsetData; a null result throws.
            SubPartRefs[i] = RaytraceBlasSystem.CreateCustom(ppd.Template.Id,
                deviceAddr, indexDeviceAddress,
                mesh.DeviceMeshInterleaved.IndexType,
                mesh.DeviceMeshInterleaved.VertexStride,
                offsetData) ?? throw new Exception("Failed to create subpart Blas");

            // A sub-part without a material throws. Otherwise the material is loaded or fetched
            // once per sub-part, in list order.
            SubPartMaterials[i] = materialSystem.GetOrLoad(ppd.Template.Material?.Id ?? throw new Exception("Subpart material is null"));
        }

        // Created before CreateBlurPipelines and CreateDenoisePipelines, which pass Sampler into
        // their descriptor sets.
        var samplerInfo = Presets.Sampler.SamplerLinearClamped;
        Sampler = renderSystem.DeviceContext.Device.CreateSampler(ref samplerInfo);

        // Uses the indirect image's scaled size, so the dispatch covers that image rather than the
        // full viewport.
        denoiserDispatchGroupSize = Utils.GetComputeThreadGroups(new int2(OpaqueIndirectLightingImage.Width, OpaqueIndirectLightingImage.Height), 16);
        
        // The shadow scale is passed so the blur scratch image matches OpaqueDirectLightingImage
        // in size.
        CreateBlurPipelines(renderSystem.DeviceContext.Device, sizeScalingOpaqueRemapped);
        // The indirect scale is passed so the denoise scratch image matches
        // OpaqueIndirectLightingImage, which the copy in ApplyDenoise requires.
        CreateDenoisePipelines(renderSystem.DeviceContext.Device, sizeScalingOpaqueIndirect);
        
        // The rasterizers read this renderer's images and pool in their constructors, so they are
        // created after both exist.
        RasterizerOpaque = new RaytraceRasterizer(textureSystem, this);
        RasterizerTranslucent = new RaytraceRasterizerTranslucent(textureSystem, this);
        RasterizerPrePassOpaque = new RaytraceRasterizerPrePass(this);
        RasterizerPrePassTranslucent = new RaytraceRasterizerPrePassTranslucent(this);

        // The per-part instance data objects come last; the rasterizers call into them only when
        // drawing, not while being built.
        PartRaytracingDataOpaque = new PartModelRaytracingData(this);
        PartRaytracingDataTranslucent = new PartModelRaytracingGlassData(this);
    }

    /// <summary>
    /// Empties the ray trace transform lists of every opaque and glass ray-traced part for one
    /// viewport; lists that are null or already empty are skipped.
    /// </summary>
    public static void ClearInstances(Viewport viewport)
    {
        List<PartModel> instancesInitial = PartModel.InstancesRayTrace;

        for (int i = 0; i < instancesInitial.Count; i++)
        { 
            var partModel = instancesInitial[i];
            // Transforms are stored per part and per viewport, so clearing one viewport leaves the
            // others untouched.
            var viewportData = PartModel.ViewportData.Get(partModel, viewport);
            var tranListRayTrace = viewportData.RayTraceTransforms;

            if (tranListRayTrace == null ||
                tranListRayTrace.Count == 0)
                continue ;
            
            tranListRayTrace.Clear();
        }
        
        // The same clearing is done for glass parts, which keep their own instance list.
        List<PartModelGlass> glassInstancesInitial = PartModelGlass.InstancesRayTrace;

        for (int i = 0; i < glassInstancesInitial.Count; i++)
        { 
            var partModel = glassInstancesInitial[i];
            var viewportData = PartModelGlass.ViewportData.Get(partModel, viewport);
            var tranListRayTrace = viewportData.RayTraceTransforms;

            if (tranListRayTrace == null ||
                tranListRayTrace.Count == 0)
                continue ;
            
            tranListRayTrace.Clear();
        }
    }
    
    /// <summary>
    /// Uploads this frame's instance transforms for every ray-traced part; other viewports return
    /// at once with nothing written.
    /// </summary>
    public void UpdateRenderData(Viewport viewport, int frameIndex)
    {
        // we only have the ray tracing data for the main viewport
        if (viewport != Program.MainViewport) 
            return;

        List<PartModel> instancesInitial = PartModel.InstancesRayTrace;

        // write the transforms to the GPU
        for (int i = 0; i < instancesInitial.Count; i++)
        {
            // The position i in the part list is passed along with the part, so upload order
            // follows InstancesRayTrace.
            PartRaytracingDataOpaque.WriteInstancesToGpu(instancesInitial[i], i, frameIndex);
        }

        List<PartModelGlass> instancesInitialGlass = PartModelGlass.InstancesRayTrace;

        // write the transforms to the GPU
        for (int i = 0; i < instancesInitialGlass.Count; i++)
        {
            // Glass parts go through the translucent data object with their own index range,
            // starting again at 0.
            PartRaytracingDataTranslucent.WriteInstancesToGpu(instancesInitialGlass[i], i, frameIndex);
        }
    }
    
    /// <summary>
    /// Refreshes both instance data objects' descriptor sets for the given frame index.
    /// </summary>
    public void UpdateDescriptorSets(Viewport viewport, int frameIndex)
    {
        // we do this for all viewports incase we need ray tracing data for them one day.

        PartRaytracingDataOpaque.UpdateDescriptorSets(frameIndex);
        PartRaytracingDataTranslucent.UpdateDescriptorSets(frameIndex);
    }
    
    /// <summary>
    /// Releases both instance data objects' per-frame data for the given frame index.
    /// </summary>
    public void ClearFrameData(int frameIndex)
    {
        PartRaytracingDataOpaque.ClearFrameData(frameIndex);
        PartRaytracingDataTranslucent.ClearFrameData(frameIndex);
    }

    /// <summary>
    /// Re-creates the size-dependent resources. Images are rebuilt first because the dispatch
    /// sizes, pipeline sets, scratch-based pipelines and rasterizer descriptor sets all read their
    /// new sizes and views afterwards.
    /// </summary>
    public void Rebuild()
    {
        var device = RenderSystem.DeviceContext.Device;
        
        OpaqueDirectLightingImage.Rebuild();
        OpaqueIndirectLightingImage.Rebuild();
        OpaqueReflectionImage.Rebuild();
        TranslucentReflectionImage.Rebuild();

        // Recomputed after the indirect image rebuild, so the dispatch matches the image's new
        // size.
        denoiserDispatchGroupSize = Utils.GetComputeThreadGroups(new int2(OpaqueIndirectLightingImage.Width, OpaqueIndirectLightingImage.Height), 16);

        // The prepass textures may have been re-created, so the ray trace pipeline is given their
        // current handles before its own rebuild.
        RaytracePipeline.UpdatePrePassImages(Program.Instance.PrePassRenderer.OpaquePrePassData.NormalTextureForSampling,
            Program.Instance.PrePassRenderer.OpaquePrePassData.DepthTextureForSampling,
            Program.Instance.PrePassRenderer.TranslucentPrePassData.NormalTextureForSampling,
                Program.Instance.PrePassRenderer.TranslucentPrePassData.DepthTextureForSampling);
        
        RaytracePipeline.Rebuild();

        // The scratch images are rebuilt before the compute pipelines that bind them re-create
        // their sets.
        DirectLightingBlurScratchFrameBuffer.Rebuild();
        InDirectLightingDenoiseScratchFrameBuffer.Rebuild();

        // Re-creates the blur pipeline and its sets so they point at the rebuilt scratch and
        // direct lighting images.
        _directLightingBlurPipeline.RecreatePipelineAndSets(RenderSystem.DeviceContext.RenderContext, DescriptorPool);

        // Each denoise pass recompiles its shader and rewrites its bindings to the new images.
        foreach (var denoisePipeline in _indirectLightingDenoisePipelines)
            UpdateDenoisePipeline(denoisePipeline, device);
        
        // The rasterizers come last because their descriptor sets sample the rebuilt output
        // images.
        RasterizerOpaque.Rebuild();
        RasterizerPrePassOpaque.Rebuild();
        RasterizerTranslucent.Rebuild();
        RasterizerPrePassTranslucent.Rebuild();
    }
    
    /// <summary>
    /// Frees every owned resource. The descriptor pool is destroyed last, after all users of its
    /// sets are gone.
    /// </summary>
    public void Dispose()
    {
        RaytraceBlasSystem.Dispose();
        RaytraceTlasSystem.Dispose();
        RaytracePipeline.Dispose();
        
        OpaqueDirectLightingImage.Dispose();
        OpaqueIndirectLightingImage.Dispose();
        OpaqueReflectionImage.Dispose();
        TranslucentReflectionImage.Dispose();
        
        // The blur pipeline is disposed before its scratch image.
        _directLightingBlurPipeline.Dispose();
        
        foreach (var scratchPipelines in _indirectLightingDenoisePipelines)
            scratchPipelines.Dispose();
        
        DirectLightingBlurScratchFrameBuffer.Dispose();
        InDirectLightingDenoiseScratchFrameBuffer.Dispose();
        
        // The instance data objects and rasterizers are disposed after the pipelines but while the
        // pool still exists.
        PartRaytracingDataOpaque.Dispose();
        PartRaytracingDataTranslucent.Dispose();
        
        // The rasterizers take the render system so they can destroy their pipelines, layouts and
        // samplers through the same device.
        RasterizerOpaque.Dispose(RenderSystem);
        RasterizerPrePassOpaque.Dispose(RenderSystem);
        RasterizerTranslucent.Dispose(RenderSystem);
        RasterizerPrePassTranslucent.Dispose(RenderSystem);

        // Sampler is destroyed only after every pipeline that binds it has been disposed.
        RenderSystem.DeviceContext.Device.DestroySampler(Sampler);
        
        // Destroying the pool also frees the sets allocated from it, such as the rasterizers'
        // output sets.
        RenderSystem.DeviceContext.Device.DestroyDescriptorPool(DescriptorPool);
    }

    /// <summary>
    /// Builds the FFX blur compute pipeline and its scratch image at the given scale. Binding 0
    /// samples the scratch copy, binding 2000 is the direct lighting image as a storage image, and
    /// binding 3000 is a dynamic uniform holding BlurConstantBuffer.
    /// </summary>
    private void CreateBlurPipelines(DeviceEx device, float downScale = 1.0f)
    {
        var allocator = RenderSystem.Globals.Allocator;
        var viewport = Program.MainViewport;
        
        // Same format and scale as OpaqueDirectLightingImage, so a copy between the two needs no
        // resizing.
        DirectLightingBlurScratchFrameBuffer = new FullScreenImage(device, allocator, viewport,
            VkFormat.R16G16B16A16Sfloat, "DirectLightingBlurScratchFrameBuffer",
            downScale);
        
        // The defaults are cloned so the FFX macros added below do not leak into other shaders.
        var options = ShaderModuleUtils.CloneDefaultCompileOptions();
        options.AddMacroDefinition("FFX_GLSL"u8, "1"u8);
        options.AddMacroDefinition("FFX_GPU"u8, "1"u8);
        // These macros select the FFX GLSL path and kernel options; kernel dimension 3 and
        // permutation 0 are fixed here.
        options.AddMacroDefinition("FFX_BLUR_OPTION_KERNEL_DIMENSION"u8, "3"u8);
        options.AddMacroDefinition("FFX_BLUR_OPTION_KERNEL_PERMUTATION"u8, "0"u8);
        
        _directLightingBlurPipeline = new SimpleComputePipeline(device);
        _directLightingBlurPipeline.CompileOptions = options;
        _directLightingBlurPipeline.SetShaderFromFile(device, "Content/Core/Shaders/PostProcess/Blur/ffx_blur_pass.comp",
            VkShaderStageFlags.Compute);
        // The scratch image is read through the linear clamped sampler in ShaderReadOnlyOptimal
        // layout.
        _directLightingBlurPipeline.SetTextureSrc(0, DirectLightingBlurScratchFrameBuffer, Sampler,
            VkDescriptorType.CombinedImageSampler, VkImageLayout.ShaderReadOnlyOptimal, VkShaderStageFlags.All);
        // The direct lighting image is bound as a storage image in General layout with no sampler;
        // this is the blur's output.
        _directLightingBlurPipeline.SetTextureSrc(2000, OpaqueDirectLightingImage, default,
            VkDescriptorType.StorageImage, VkImageLayout.General, VkShaderStageFlags.All);
        // One BlurConstantBuffer per dispatch is taken from the transient uniform buffer, through
        // a dynamic uniform descriptor.
        _directLightingBlurPipeline.SetTransientBuffer<BlurConstantBuffer>(3000,
            RenderSystem.Globals.TransientUniformBuffer, VkDescriptorType.UniformBufferDynamic, 1);
        
        // Sets come from the shared pool, so building these pipelines uses up part of the pool's
        // UniformBufferDynamic, CombinedImageSampler and StorageImage counts.
        _directLightingBlurPipeline.CreateLayoutsAndSets(DescriptorPool);
        _directLightingBlurPipeline.RecreatePipeline(RenderSystem.DeviceContext.RenderContext);
    }
    
    /// <summary>
    /// Creates the denoise scratch image at the indirect scale and one à-trous pipeline per pass,
    /// stored by pass index.
    /// </summary>
    private void CreateDenoisePipelines(DeviceEx device, float downScale = 1.0f)
    {
        var allocator = RenderSystem.Globals.Allocator;
        var viewport = Program.MainViewport;
        InDirectLightingDenoiseScratchFrameBuffer = new FullScreenImage(device, allocator, viewport,
            VkFormat.R16G16B16A16Sfloat, "InDirectLightingDenoiseScratchFrameBuffer",
            downScale);

        // All seven passes compile the same shader reference; only the specialization constant
        // differs.
        var computeShader = ModLibrary.Get<ShaderReference>("RaytraceDenoiseCompute");
        _indirectLightingDenoisePipelines = new SimpleComputePipeline[ATROUS_ITERATION_COUNT];
        // Step sizes double each pass: index 0 → 1, 1 → 2, and so on up to index 6 → 64.
        // ApplyDenoise runs them in index order.
        CreateATrousDenoisePipeline(device, computeShader, stepSize: 1, arrayIndexToStore: 0);
        CreateATrousDenoisePipeline(device, computeShader, stepSize: 2, arrayIndexToStore: 1);
        CreateATrousDenoisePipeline(device, computeShader, stepSize: 4, arrayIndexToStore: 2);
        CreateATrousDenoisePipeline(device, computeShader, stepSize: 8, arrayIndexToStore: 3);
        CreateATrousDenoisePipeline(device, computeShader, stepSize: 16, arrayIndexToStore: 4);
        CreateATrousDenoisePipeline(device, computeShader, stepSize: 32, arrayIndexToStore: 5);
        CreateATrousDenoisePipeline(device, computeShader, stepSize: 64, arrayIndexToStore: 6);
    }
    
    /// <summary>
    /// Builds one à-trous pass. Binding 0 is the scratch input, 1 the indirect lighting output, 3
    /// the prepass normals and 4 the prepass depth; spec constant 0 carries stepSize.
    /// </summary>
    private void CreateATrousDenoisePipeline(DeviceEx device, ShaderReference computeShader, int stepSize, int arrayIndexToStore)
    {
        var pipeline = new SimpleComputePipeline(device);
        var options = ShaderModuleUtils.CloneDefaultCompileOptions();
        // When multisampling is on, the shader is compiled with MSAA defined, matching how the
        // prepass images are sampled.
        if (GameSettings.GetSampleCount() > VkSampleCountFlags.Count1)
        {
            options.AddMacroDefinition("MSAA"u8, "1"u8);
        }
        pipeline.CompileOptions = options;
        pipeline.SetShaderFromFile(device, computeShader.ModPath, VkShaderStageFlags.Compute);
        
        // The step size is fixed at pipeline creation, which is why each step needs its own
        // pipeline.
        pipeline.SetSpecializationConstant(VkShaderStageFlags.Compute, 0, ref stepSize);
        
        // Set scratch as image src[0], indirect lighting as image dst[1]
        pipeline.SetTextureSrc(0, InDirectLightingDenoiseScratchFrameBuffer, Sampler,
            VkDescriptorType.StorageImage, VkImageLayout.General, VkShaderStageFlags.All);
        // Binding 1 is declared by hand and then filled with the indirect image, a storage image
        // with no sampler.
        pipeline.DescriptorLayoutCreator.SetBinding(1, VkDescriptorType.StorageImage, VkShaderStageFlags.All, 1);
        pipeline.DescriptorSetCreator.AddTexture (1, OpaqueIndirectLightingImage, default,
            VkDescriptorType.StorageImage, VkImageLayout.General);
        
        // Set normals[3] and depth[4]
        pipeline.SetTextureSrc(3, Program.Instance.PrePassRenderer.OpaquePrePassData.NormalTextureForSampling, Sampler,
            VkDescriptorType.StorageImage, VkImageLayout.General, VkShaderStageFlags.All);
        // Depth is bound as a combined image sampler in DepthStencilReadOnlyOptimal layout,
        // matching the depth barrier in ApplyDenoise.
        pipeline.SetTextureSrc(4, Program.Instance.PrePassRenderer.OpaquePrePassData.DepthTextureForSampling, Sampler,
            VkDescriptorType.CombinedImageSampler, VkImageLayout.DepthStencilReadOnlyOptimal, VkShaderStageFlags.All);
        
        pipeline.CreateLayoutsAndSets(DescriptorPool);
        pipeline.RecreatePipeline(RenderSystem.DeviceContext.RenderContext);
        // The pipeline is stored at its pass index, the order ApplyDenoise binds them in.
        _indirectLightingDenoisePipelines[arrayIndexToStore] = pipeline;
    }

    /// <summary>
    /// Re-creates one denoise pass after a rebuild. It recompiles with the current MSAA setting,
    /// clears the recorded set entries and adds the same four bindings with the current image
    /// handles.
    /// </summary>
    private void UpdateDenoisePipeline(SimpleComputePipeline pipeline, DeviceEx device)
    {
        var options = ShaderModuleUtils.CloneDefaultCompileOptions();

        if (GameSettings.GetSampleCount() > VkSampleCountFlags.Count1)
        {
            options.AddMacroDefinition("MSAA"u8, "1"u8);
        }
        
        // The shader reference is looked up again, so a reloaded shader path is picked up on
        // rebuild.
        var computeShader = ModLibrary.Get<ShaderReference>("RaytraceDenoiseCompute");
        pipeline.CompileOptions = options;
        pipeline.SetShaderFromFile(device, computeShader.ModPath, VkShaderStageFlags.Compute);
        
        // Set scratch as image src[0], indirect lighting as image dst[1]
        pipeline.DescriptorSetCreator.Clear();
        pipeline.DescriptorSetCreator.AddTexture(0, InDirectLightingDenoiseScratchFrameBuffer, Sampler,
            VkDescriptorType.StorageImage, VkImageLayout.General);
        pipeline.DescriptorSetCreator.AddTexture (1, OpaqueIndirectLightingImage, default,
            VkDescriptorType.StorageImage, VkImageLayout.General);
        
        // Set normals[3] and depth[4]
        pipeline.DescriptorSetCreator.AddTexture(3, Program.Instance.PrePassRenderer.OpaquePrePassData.NormalTextureForSampling, Sampler,
            VkDescriptorType.StorageImage, VkImageLayout.General);
        pipeline.DescriptorSetCreator.AddTexture(4, Program.Instance.PrePassRenderer.OpaquePrePassData.DepthTextureForSampling, Sampler,
            VkDescriptorType.CombinedImageSampler, VkImageLayout.DepthStencilReadOnlyOptimal);
        
        // Re-creates both the pipeline and its sets from the shared pool with the new entries.
        pipeline.RecreatePipelineAndSets(RenderSystem.DeviceContext.RenderContext, DescriptorPool);
    }
    
    /// <summary>
    /// Runs the seven à-trous passes over the indirect lighting image; nothing is recorded when
    /// indirect bounces are 0. Each pass copies the current image into scratch, then dispatches a
    /// shader that reads scratch and writes back to the indirect image.
    /// </summary>
    private void ApplyDenoise(CommandBuffer commandBuffer)
    {
        if (GameSettings.Current.Graphics.RaytracedIndirectLightingBounces == 0)
            return;
        
        // Only the opaque prepass normals and depth guide the filter.
        PrePassData prePassData = Program.Instance.PrePassRenderer.OpaquePrePassData;
        
        // The batch holds two image barriers on the stack; each SubmitAndFlush records them, and
        // the batch is then refilled with two more.
        var barrierBatch = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);
        // Depth and normals are moved into the read states the denoise bindings expect, once
        // before all passes.
        barrierBatch.Add(prePassData.DepthTextureForSampling, ImageBarrierInfo.Presets.DepthSampledReadC);
        barrierBatch.Add(prePassData.NormalTextureForSampling, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.SubmitAndFlush(commandBuffer);

        // The extent comes from the scratch image, which has the same scale as the indirect image;
        // mip level and base layer stay at their default of 0.
        var copyRegion = new VkImageCopy
        {
            Extent = InDirectLightingDenoiseScratchFrameBuffer.Extent,
            SrcSubresource = new VkImageSubresourceLayers
            {
                AspectMask = OpaqueIndirectLightingImage.SubresourceRange.AspectMask,
                LayerCount = 1
            },
            DstSubresource = new VkImageSubresourceLayers
            {
                AspectMask = InDirectLightingDenoiseScratchFrameBuffer.SubresourceRange.AspectMask,
                LayerCount = 1,
            }
        };
        
        // Binding the pipeline before the copy is fine, since copies ignore the bound compute
        // pipeline.
        SimpleVulkanUtils.Bind(commandBuffer, _indirectLightingDenoisePipelines[0]);

        barrierBatch = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);
        // The indirect image becomes the copy source and the scratch the copy destination.
        barrierBatch.Add(OpaqueIndirectLightingImage.Texture, ImageBarrierInfo.Presets.TransferSrc);
        barrierBatch.Add(InDirectLightingDenoiseScratchFrameBuffer.Texture, ImageBarrierInfo.Presets.TransferDst);
        barrierBatch.SubmitAndFlush(commandBuffer);

        // Snapshot of the current indirect lighting, so the pass can read neighbours without
        // seeing its own writes.
        commandBuffer.CopyImage(OpaqueIndirectLightingImage.Image, VkImageLayout.TransferSrcOptimal,
            InDirectLightingDenoiseScratchFrameBuffer.Image, VkImageLayout.TransferDstOptimal, copyRegion);

        // After the copy, scratch goes to a storage-read state and the indirect image to a
        // storage-write state for the dispatch.
        barrierBatch.Add(InDirectLightingDenoiseScratchFrameBuffer.Texture, ImageBarrierInfo.Presets.StorageReadC);
        barrierBatch.Add(OpaqueIndirectLightingImage.Texture, ImageBarrierInfo.Presets.StorageWriteC);
        barrierBatch.SubmitAndFlush(commandBuffer);

        // One dispatch covers the indirect image with the group counts computed for its size.
        commandBuffer.Dispatch(denoiserDispatchGroupSize.X, denoiserDispatchGroupSize.Y, 1);

        // Passes 1 to 6 repeat the same copy-and-dispatch sequence with doubling step sizes; each
        // pass reads the previous pass's output through the fresh copy.
        for (int i = 1; i < ATROUS_ITERATION_COUNT; ++i)
        {
            SimpleVulkanUtils.Bind(commandBuffer, _indirectLightingDenoisePipelines[i]);
            
            // The barriers from the previous pass's dispatch to this copy make that pass's writes
            // visible before they are copied.
            barrierBatch.Add(OpaqueIndirectLightingImage.Texture, ImageBarrierInfo.Presets.TransferSrc);
            barrierBatch.Add(InDirectLightingDenoiseScratchFrameBuffer.Texture, ImageBarrierInfo.Presets.TransferDst);
            barrierBatch.SubmitAndFlush(commandBuffer);
            
            commandBuffer.CopyImage(OpaqueIndirectLightingImage.Image, VkImageLayout.TransferSrcOptimal,
                InDirectLightingDenoiseScratchFrameBuffer.Image, VkImageLayout.TransferDstOptimal, copyRegion);
            
            barrierBatch.Add(InDirectLightingDenoiseScratchFrameBuffer.Texture, ImageBarrierInfo.Presets.StorageReadC);
            barrierBatch.Add(OpaqueIndirectLightingImage.Texture, ImageBarrierInfo.Presets.StorageWriteC);
            barrierBatch.SubmitAndFlush(commandBuffer);
            
            commandBuffer.Dispatch(denoiserDispatchGroupSize.X, denoiserDispatchGroupSize.Y, 1);
        }
    }

    /// <summary>
    /// Per-instance payload stored in the TLAS: four ints, 16 bytes with Pack = 1, so field order
    /// and size must match the shader-side struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RayTraceInstance
    {
        public int MaterialIndex;
        public int VertexOffset;
        public int IndexOffset;
        public int StateFlags;
    };

    /// <summary>
    /// Opaque forward pass. It draws ray-traced parts into the offscreen target and samples the
    /// indirect lighting, opaque reflection and direct lighting images through set 7.
    /// </summary>
    public class RaytraceRasterizer
    {
        /// <summary>
        /// Static, so each new instance replaces the texture system used by all instances.
        /// </summary>
        private static GpuTextureSystem _textureSystem;
        /// <summary>
        /// Static sampler used in the output descriptor set; Dispose destroys it for all instances.
        /// </summary>
        public static VkSampler SamplerRasterizer;
        public DescriptorSetLayoutEx TextureDescriptorSetLayout;
        public DescriptorSetLayoutEx InstanceDataDescriptorSetLayout;
        /// <summary>
        /// Static layout; a second instance would overwrite it.
        /// </summary>
        public static DescriptorSetLayoutEx RaytracedOutputDescriptorSetLayout;
        public VkDescriptorSet RaytracedOutputDescriptorSet;

        public VkPipelineLayout PipelineLayout;
        /// <summary>
        /// Static pipeline, used by RenderRasterization and replaced by Rebuild.
        /// </summary>
        public static VkPipeline Pipeline;

        /// <summary>
        /// Shared push constant block pushed to the fragment stage at offset 0 on each draw setup.
        /// </summary>
        public static PBRPushConstants PbrPushConstants =
            new PBRPushConstants();

        private RaytracingRenderer _raytracingRenderer;

        /// <summary>
        /// Order matters here. The sampler must exist before the output set is written, that set is
        /// allocated from the renderer's pool, and the pipeline layout must exist before the
        /// pipeline is built.
        /// </summary>
        public RaytraceRasterizer(GpuTextureSystem inTextureSystem, RaytracingRenderer raytracingRenderer)
        {
            _raytracingRenderer = raytracingRenderer;

            var device = Program.GetRenderer();
            _textureSystem = inTextureSystem;

            // Repeat addressing, trilinear filtering and 8× anisotropy, with a level-of-detail
            // range of 0 to 16.
            var samplerInfo = new VkSamplerCreateInfo
            {
                MagFilter = VkFilter.Linear,
                MinFilter = VkFilter.Linear,
                MipmapMode = VkSamplerMipmapMode.Linear,
                AddressModeU = VkSamplerAddressMode.Repeat,
                AddressModeV = VkSamplerAddressMode.Repeat,
                AddressModeW = VkSamplerAddressMode.Repeat,
                MipLodBias = 0.0f,
                AnisotropyEnable = true,
                MaxAnisotropy = 8.0f,
                CompareEnable = false,
                CompareOp = VkCompareOp.Never,
                MinLod = 0.0f,
                MaxLod = 16.0f,
                BorderColor = VkBorderColor.FloatOpaqueBlack,
                UnnormalizedCoordinates = false,
            };
            SamplerRasterizer = device.Device.CreateSampler(ref samplerInfo);


            // Three fragment-stage combined image samplers, one for each ray-traced image written
            // in UpdateRasterizerDescriptorSet.
            RaytracedOutputDescriptorSetLayout = (device.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo()
            {
                Bindings = 
                [
                    new VkDescriptorSetLayoutBinding()
                    {
                        Binding = 0,
                        DescriptorType = VkDescriptorType.CombinedImageSampler,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    },
                    new VkDescriptorSetLayoutBinding()
                    {
                        Binding = 1,
                        DescriptorType = VkDescriptorType.CombinedImageSampler,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    },
                    new VkDescriptorSetLayoutBinding()
                    {
                        Binding = 2,
                        DescriptorType = VkDescriptorType.CombinedImageSampler,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    }
                ]
            }));

            // Allocated once from the shared pool; Rebuild rewrites its contents but keeps the
            // set.
            RaytracedOutputDescriptorSet =
                device.Device.AllocateDescriptorSet(raytracingRenderer.DescriptorPool,
                    RaytracedOutputDescriptorSetLayout);

            // Must come after SamplerRasterizer is created, because the writes embed it.
            UpdateRasterizerDescriptorSet();

            // Build pipeline
            TextureDescriptorSetLayout = (device.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo()
            {
                Bindings = 
                [
                    new VkDescriptorSetLayoutBinding()
                    {
                        // Set 2 layout: a fragment storage buffer at binding 0 and a separate
                        // sampler at binding 1.
                        Binding = 0,
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    },
                    new VkDescriptorSetLayoutBinding()
                    {
                        Binding = 1,
                        DescriptorType = VkDescriptorType.Sampler,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    },
                ]
            }));

            // Set 3 layout: one storage buffer read by the vertex stage.
            InstanceDataDescriptorSetLayout = device.Device.CreateDescriptorSetLayout(
                new DescriptorSetLayoutEx.CreateInfo()
                {
                    Bindings =
                    [
                        new VkDescriptorSetLayoutBinding
                        {
                            Binding = 0,
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Vertex,
                        }
                    ]
                });


            // Covers exactly PBRPushConstants.Data, fragment only, so pushes larger than that
            // struct or to other stages fall outside the range.
            var pushConstantRange = new VkPushConstantRange
            {
                StageFlags = VkShaderStageFlags.Fragment,
                Offset = ByteSize.Zero,
                Size = ByteSize.Of<PBRPushConstants.Data>()
            };

            // The set order fixes the set numbers: 0 global, 1 textures, 2 texture layout, 3
            // instance data, 4 selection, 5 CSM, 6 lights, 7 ray-traced output.
            // RenderRasterization binds 0–1, 4–5, 6 and 7 by these numbers.
            PipelineLayout = device.Device.CreatePipelineLayout(
            [
                GlobalShaderBindings.DescriptorSetLayout,
                _textureSystem.Layout,
                TextureDescriptorSetLayout,
                InstanceDataDescriptorSetLayout,
                PartSelectedRenderer.SelectedTextureDescriptorSetLayout,
                Program.GetCSMSystem().DescriptorSetLayout,
                Program.LightSystem.DescriptorSetLayout,
                RaytracedOutputDescriptorSetLayout,
            ], [pushConstantRange]);
            
            // Writes the new pipeline into the static Pipeline field.
            BuildRasterizationPipeline(out Pipeline);
        }

        /// <summary>
        /// Points the output set's three bindings at the current image views: binding 0 the
        /// indirect lighting image, 1 the opaque reflection image, 2 the direct lighting image, all
        /// in ShaderReadOnlyOptimal layout.
        /// </summary>
        private unsafe void UpdateRasterizerDescriptorSet()
        {
            var deviceContext = Program.GetRenderer();

            // Despite the local name, this slot holds the indirect lighting image view.
            VkDescriptorImageInfo imageInfoRaytraceColor = new VkDescriptorImageInfo
            {
                ImageView = _raytracingRenderer.OpaqueIndirectLightingImage.ImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
                Sampler = SamplerRasterizer,
            };

            // Despite the local name, this slot holds the opaque reflection image view.
            VkDescriptorImageInfo imageInfoRaytraceAlpha = new VkDescriptorImageInfo
            {
                ImageView = _raytracingRenderer.OpaqueReflectionImage.ImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
                Sampler = SamplerRasterizer,
            };
            
            VkDescriptorImageInfo imageInfoDirectLighting = new VkDescriptorImageInfo
            {
                ImageView = _raytracingRenderer.OpaqueDirectLightingImage.ImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
                Sampler = SamplerRasterizer,
            };

            // The writes point at the locals above, so the update must happen inside this method
            // while those locals exist.
            Span<VkWriteDescriptorSet> writes =
            [
                new()
                {
                    DstSet = RaytracedOutputDescriptorSet,
                    DstBinding = 0,
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    ImageInfo = &imageInfoRaytraceColor,
                },
                new()
                {
                    DstSet = RaytracedOutputDescriptorSet,
                    DstBinding = 1,
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    ImageInfo = &imageInfoRaytraceAlpha,
                },
                new()
                {
                    DstSet = RaytracedOutputDescriptorSet,
                    DstBinding = 2,
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    ImageInfo = &imageInfoDirectLighting,
                }
            ];

            deviceContext.Device.UpdateDescriptorSets(writes);
        }

        /// <summary>
        /// Builds the raster pipeline. The vertex shader is a freshly compiled ENABLE_EMISSIVE
        /// variant, destroyed once the pipeline exists; the fragment stage uses the shader
        /// reference's own module, which is kept.
        /// </summary>
        public unsafe void BuildRasterizationPipeline(out VkPipeline outPipeline)
        {
            var renderer = Program.GetRenderer();
            var device = renderer.Device;
            var shaders = new[]
            {
                ModLibrary.Get<ShaderReference>("MeshIndirectVert"),
                ModLibrary.Get<ShaderReference>("MeshIndirectRaytracedFrag")
            };

            // These options carry the include callback, so the variant can resolve the shader's
            // includes.
            var emissiveOptions = ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback();
            emissiveOptions.AddMacroDefinition("ENABLE_EMISSIVE"u8, ReadOnlySpan<byte>.Empty);

            Span<VkPipelineShaderStageCreateInfo> stages =
            [
                new()
                {
                    // Both stages enter at main; the UTF-8 literal is null-terminated, as Vulkan
                    // requires.
                    Name = "main"u8.AsPointer(),
                    Module = shaders[0].CompileVariantWithCustomOptions(emissiveOptions).Value,
                    Stage = shaders[0].Stage,
                },
                new()
                {
                    Name = "main"u8.AsPointer(),
                    Module = shaders[1].Shader.Value,
                    Stage = shaders[1].Stage,
                },
            ];

            var inputAssemblyState = new VkPipelineInputAssemblyStateCreateInfo
            {
                Topology = VkPrimitiveTopology.TriangleList,
            };
            // Back faces are culled, with counter-clockwise winding treated as front-facing.
            var rasterizationState = new VkPipelineRasterizationStateCreateInfo
            {
                CullMode = VkCullModeFlags.Back,
                FrontFace = VkFrontFace.CounterClockwise,
                PolygonMode = VkPolygonMode.Fill,
                LineWidth = 1.0f,
            };

            // One vertex binding with a 32-byte stride: attribute 0 at offset 0, attribute 1 at 12
            // and attribute 2 at 24, matching VertexStride in the outer class.
            var vertexInput = new VertexInput(1, 3)
                .AddBinding(0, ByteSize.Of<float3>(2) + ByteSize.Of<float2>())
                .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat, ByteSize.Zero)
                .AddAttribute(1, 0, VkFormat.R32G32B32Sfloat, ByteSize.Of<float3>())
                .AddAttribute(2, 0, VkFormat.R32G32Sfloat, ByteSize.Of<float3>(2));

            // Dynamic and viewport state come from the renderer, and depth uses the reverse-Z
            // test-and-write preset. Colour is blended with the colour-alpha preset.
            VkGraphicsPipelineCreateInfo pipelineCi = new VkGraphicsPipelineCreateInfo
            {
                Layout = PipelineLayout,
                StageCount = stages.Length,
                Stages = stages.AsPointer(),
                DynamicState = (VkPipelineDynamicStateCreateInfo*)renderer.DynamicStateInfo,
                ViewportState = (VkPipelineViewportStateCreateInfo*)renderer.ViewportState,
                VertexInputState = (VkPipelineVertexInputStateCreateInfo*)vertexInput,
                InputAssemblyState = &inputAssemblyState,
                RasterizationState = &rasterizationState,
                DepthStencilState = (VkPipelineDepthStencilStateCreateInfo*)RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                ColorBlendState = (VkPipelineColorBlendStateCreateInfo*)Presets.BlendState.BlendColorAlpha
            };
            // The offscreen target fills in its attachment formats, so the pipeline only works
            // with passes rendering into that target.
            Program.OffscreenTarget.SetupGraphicsPipeline(ref pipelineCi);

            outPipeline = device.CreateGraphicsPipeline(default, pipelineCi);

            // Only the custom-compiled vertex module is destroyed; the fragment module belongs to
            // the shader reference.
            device.DestroyShaderModule(stages[0].Module);
        }

        /// <summary>
        /// Binds the pipeline, viewport, sets and push constants, then lets the opaque instance
        /// data record the draws.
        /// </summary>
        public void RenderRasterization(CommandBuffer inCommandBuffer, Viewport viewport, int frameIndex)
        {
            // The profiler region stays open until the method returns, so it covers the draws
            // recorded below.
            using var _r0 = inCommandBuffer.TagRegion(Profiler.GpuTag.RasterizedRaytracing);
            var pipeline = Pipeline;
            inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, pipeline);
            Program.SetViewport(inCommandBuffer);

            var csmSystem = Program.GetCSMSystem();
            var lightSystem = Program.LightSystem;
            // The global set takes a dynamic offset chosen by viewport index, so each viewport
            // reads its own global data.
            inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0,
                [GlobalShaderBindings.DescriptorSet, _textureSystem.DescriptorSet ],
                [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewport.Index)]);
            // The selection and CSM sets are bound at set 4; the offset applies to the CSM set's
            // dynamic binding.
            inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 4,
                [PartSelectedRenderer.SelectedImageDescriptorSet, csmSystem.DescriptorSet],
                [(ByteSize32)csmSystem.DescriptorDynamicOffset.Value ]);
            
            // The light system binds its own set at index 6 of this layout.
            lightSystem.BindDescriptorSet(inCommandBuffer, PipelineLayout, 6);
            
            // The set written by UpdateRasterizerDescriptorSet; the images must be in shader-read
            // layout when these draws run.
            inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 7, [RaytracedOutputDescriptorSet]);
            
            PbrPushConstants.Push(inCommandBuffer,
                PipelineLayout, VkShaderStageFlags.Fragment, ByteSize.Zero);
            
            // Sets 2 and 3 are not bound here; the draws recorded by AddCommandsRaytraced use
            // them.
            _raytracingRenderer.PartRaytracingDataOpaque.AddCommandsRaytraced(inCommandBuffer, viewport, frameIndex);
        }

        /// <summary>
        /// Replaces the static pipeline and rewrites the output set. It must run after the
        /// renderer's images are rebuilt, since the new views are read here.
        /// </summary>
        public void Rebuild()
        {
            var device = Program.GetRenderer();

            device.Device.DestroyPipeline(Pipeline);
            BuildRasterizationPipeline(out Pipeline);
            UpdateRasterizerDescriptorSet();
        }

        /// <summary>
        /// Destroys the pipeline, layout, three set layouts and sampler. The output set is released
        /// when the renderer destroys its pool.
        /// </summary>
        public void Dispose(IGlobalRenderSystem renderSystem)
        {
            renderSystem.DeviceContext.Device.DestroyPipeline(Pipeline);
            renderSystem.DeviceContext.Device.DestroyPipelineLayout(PipelineLayout);
            renderSystem.DeviceContext.Device.DestroyDescriptorSetLayout(TextureDescriptorSetLayout);
            renderSystem.DeviceContext.Device.DestroyDescriptorSetLayout(InstanceDataDescriptorSetLayout);
            renderSystem.DeviceContext.Device.DestroyDescriptorSetLayout(RaytracedOutputDescriptorSetLayout);
            renderSystem.DeviceContext.Device.DestroySampler(SamplerRasterizer);
        }
    }

    /// <summary>
    /// Opaque prepass for ray-traced parts. It draws into the opaque prepass target with no
    /// blending and no push constants, using a four-set layout.
    /// </summary>
    public class RaytraceRasterizerPrePass
    {
        public static VkSampler SamplerRasterizer;
        public static DescriptorSetLayoutEx TextureDescriptorSetLayout;

        public static DescriptorSetLayoutEx InstanceDataDescriptorSetLayout;

        public VkPipelineLayout PipelineLayout;
        /// <summary>
        /// Static, so every instance binds and rebuilds the same pipeline.
        /// </summary>
        public static VkPipeline Pipeline;
        private RaytracingRenderer _raytracingRenderer;
        
        /// <summary>
        /// Creates its own sampler and set layouts, then the four-set pipeline layout and the
        /// pipeline.
        /// </summary>
        public RaytraceRasterizerPrePass(RaytracingRenderer raytracingRenderer)
        {
            _raytracingRenderer = raytracingRenderer;
            
            var device = Program.GetRenderer();
            var samplerInfo = new VkSamplerCreateInfo
            {
                MagFilter = VkFilter.Linear,
                MinFilter = VkFilter.Linear,
                MipmapMode = VkSamplerMipmapMode.Linear,
                AddressModeU = VkSamplerAddressMode.Repeat,
                AddressModeV = VkSamplerAddressMode.Repeat,
                AddressModeW = VkSamplerAddressMode.Repeat,
                MipLodBias = 0.0f,
                AnisotropyEnable = true,
                MaxAnisotropy = 8.0f,
                CompareEnable = false,
                CompareOp = VkCompareOp.Never,
                MinLod = 0.0f,
                MaxLod = 16.0f,
                BorderColor = VkBorderColor.FloatOpaqueBlack,
                UnnormalizedCoordinates = false,
            };
            SamplerRasterizer = device.Device.CreateSampler(ref samplerInfo);

            // Set 2 layout: a fragment storage buffer and a separate sampler, the same shape as
            // the opaque forward pass.
            TextureDescriptorSetLayout = (device.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo()
            {
                Bindings =
                [
                    new VkDescriptorSetLayoutBinding()
                    {
                        Binding = 0,
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    },
                    new VkDescriptorSetLayoutBinding()
                    {
                        Binding = 1,
                        DescriptorType = VkDescriptorType.Sampler,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    },
                ]
            }));

            // Set 3 layout: a vertex-stage storage buffer for per-instance data.
            InstanceDataDescriptorSetLayout = device.Device.CreateDescriptorSetLayout(
                new DescriptorSetLayoutEx.CreateInfo()
                {
                    Bindings =
                    [
                        new VkDescriptorSetLayoutBinding
                        {
                            Binding = 0,
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Vertex,
                        }
                    ]
                });

            // Sets: 0 global, 1 textures, 2 texture layout, 3 instance data; no push constant
            // ranges.
            PipelineLayout = device.Device.CreatePipelineLayout(
            [
                GlobalShaderBindings.DescriptorSetLayout,
                Program.Instance.TextureSystem.Layout,
                TextureDescriptorSetLayout,
                InstanceDataDescriptorSetLayout,
            ], []);

            BuildRasterizationPipeline(out Pipeline);
        }

        /// <summary>
        /// Both stages use the shader references' own modules, so nothing is destroyed after
        /// creation.
        /// </summary>
        public unsafe void BuildRasterizationPipeline(out VkPipeline outPipeline)
        {
            var renderer = Program.GetRenderer();
            var device = renderer.Device;
            var shaders = new[]
            {
                ModLibrary.Get<ShaderReference>("MeshIndirectVert"),
                ModLibrary.Get<ShaderReference>("PrePassIndirectFrag")
            };

            Span<VkPipelineShaderStageCreateInfo> stages =
            [
                new()
                {
                    Name = "main"u8.AsPointer(),
                    Module = shaders[0].Shader.Value,
                    Stage = shaders[0].Stage,
                },
                new()
                {
                    Name = "main"u8.AsPointer(),
                    Module = shaders[1].Shader.Value,
                    Stage = shaders[1].Stage,
                },
            ];

            var inputAssemblyState = new VkPipelineInputAssemblyStateCreateInfo
            {
                Topology = VkPrimitiveTopology.TriangleList,
            };
            var rasterizationState = new VkPipelineRasterizationStateCreateInfo
            {
                CullMode = VkCullModeFlags.Back,
                FrontFace = VkFrontFace.CounterClockwise,
                PolygonMode = VkPolygonMode.Fill,
                LineWidth = 1.0f,
            };

            var vertexInput = new VertexInput(1, 3)
                .AddBinding(0, ByteSize.Of<float3>(2) + ByteSize.Of<float2>())
                .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat, ByteSize.Zero)
                .AddAttribute(1, 0, VkFormat.R32G32B32Sfloat, ByteSize.Of<float3>())
                .AddAttribute(2, 0, VkFormat.R32G32Sfloat, ByteSize.Of<float3>(2));

            // Reverse-Z depth test and write, with blending off.
            VkGraphicsPipelineCreateInfo pipelineCi = new VkGraphicsPipelineCreateInfo
            {
                Layout = PipelineLayout,
                StageCount = stages.Length,
                Stages = stages.AsPointer(),
                DynamicState = (VkPipelineDynamicStateCreateInfo*)renderer.DynamicStateInfo,
                ViewportState = (VkPipelineViewportStateCreateInfo*)renderer.ViewportState,
                VertexInputState = (VkPipelineVertexInputStateCreateInfo*)vertexInput,
                InputAssemblyState = &inputAssemblyState,
                RasterizationState = &rasterizationState,
                DepthStencilState = (VkPipelineDepthStencilStateCreateInfo*)RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                ColorBlendState = (VkPipelineColorBlendStateCreateInfo*)Presets.BlendState.BlendNone
            };

            // Attachment formats come from the opaque prepass target, so this pipeline renders
            // into that target's pass.
            Program.Instance.PrePassRenderer.OpaquePrePassData.Target.SetupGraphicsPipeline(ref pipelineCi);

            outPipeline = device.CreateGraphicsPipeline(default, pipelineCi);
        }

        /// <summary>
        /// Binds the pipeline, viewport and sets 0–1 with the per-viewport global offset, then lets
        /// the opaque instance data record the draws.
        /// </summary>
        public void RenderRasterizationPrePass(CommandBuffer inCommandBuffer, Viewport viewport, int frameIndex)
        {
            var pipeline = Pipeline;
            inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, pipeline);
            Program.SetViewport(inCommandBuffer);
            inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0,
                [GlobalShaderBindings.DescriptorSet, Program.Instance.TextureSystem.DescriptorSet ],
                [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewport.Index)]);
            
            // The draws recorded here bind sets 2 and 3 themselves.
            _raytracingRenderer.PartRaytracingDataOpaque.AddCommandsPrePass(inCommandBuffer, viewport, frameIndex);
        }

        /// <summary>
        /// Only the pipeline is rebuilt; this class holds no descriptor set that points at resized
        /// images.
        /// </summary>
        public void Rebuild()
        {
            var device = Program.GetRenderer();

            device.Device.DestroyPipeline(Pipeline);
            BuildRasterizationPipeline(out Pipeline);
        }

        /// <summary>
        /// Destroys the static pipeline, the layout, both static set layouts and the static
        /// sampler.
        /// </summary>
        public void Dispose(IGlobalRenderSystem renderSystem)
        {
            renderSystem.DeviceContext.Device.DestroyPipeline(Pipeline);
            renderSystem.DeviceContext.Device.DestroyPipelineLayout(PipelineLayout);
            renderSystem.DeviceContext.Device.DestroyDescriptorSetLayout(TextureDescriptorSetLayout);
            renderSystem.DeviceContext.Device.DestroyDescriptorSetLayout(InstanceDataDescriptorSetLayout);
            renderSystem.DeviceContext.Device.DestroySampler(SamplerRasterizer);
        }
    }

    /// <summary>
    /// Translucent forward pass. Like the opaque one, except binding 1 of its output set is the
    /// translucent reflection image, the fragment shader is the glass variant, and spec constant 10
    /// carries the shadow map filter.
    /// </summary>
    public class RaytraceRasterizerTranslucent
    {
        /// <summary>
        /// Static, separate from the opaque rasterizer's field; each new instance replaces it.
        /// </summary>
        private static GpuTextureSystem _textureSystem;
        public static VkSampler SamplerRasterizer;
        public DescriptorSetLayoutEx TextureDescriptorSetLayout;
        public DescriptorSetLayoutEx InstanceDataDescriptorSetLayout;
        public static DescriptorSetLayoutEx RaytracedOutputDescriptorSetLayout;
        public VkDescriptorSet RaytracedOutputDescriptorSet;

        public VkPipelineLayout PipelineLayout;
        /// <summary>
        /// Instance field, unlike the opaque rasterizer's static pipeline.
        /// </summary>
        public VkPipeline Pipeline;
        private RaytracingRenderer _raytracingRenderer;
        
        /// <summary>
        /// Same construction order as the opaque forward pass: sampler, output layout, set from the
        /// shared pool, descriptor writes, remaining layouts, pipeline layout, then pipeline.
        /// </summary>
        public RaytraceRasterizerTranslucent(GpuTextureSystem inTextureSystem, RaytracingRenderer raytracingRenderer)
        {
            _raytracingRenderer = raytracingRenderer;

            var device = Program.GetRenderer();
            _textureSystem = inTextureSystem;

            var samplerInfo = new VkSamplerCreateInfo
            {
                MagFilter = VkFilter.Linear,
                MinFilter = VkFilter.Linear,
                MipmapMode = VkSamplerMipmapMode.Linear,
                AddressModeU = VkSamplerAddressMode.Repeat,
                AddressModeV = VkSamplerAddressMode.Repeat,
                AddressModeW = VkSamplerAddressMode.Repeat,
                MipLodBias = 0.0f,
                AnisotropyEnable = true,
                MaxAnisotropy = 8.0f,
                CompareEnable = false,
                CompareOp = VkCompareOp.Never,
                MinLod = 0.0f,
                MaxLod = 16.0f,
                BorderColor = VkBorderColor.FloatOpaqueBlack,
                UnnormalizedCoordinates = false,
            };
            SamplerRasterizer = device.Device.CreateSampler(ref samplerInfo);


            // Three fragment combined image samplers, filled by UpdateRasterizerDescriptorSet
            // below.
            RaytracedOutputDescriptorSetLayout = (device.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo()
            {
                Bindings = 
                [
                    new VkDescriptorSetLayoutBinding()
                    {
                        Binding = 0,
                        DescriptorType = VkDescriptorType.CombinedImageSampler,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    },
                    new VkDescriptorSetLayoutBinding()
                    {
                        Binding = 1,
                        DescriptorType = VkDescriptorType.CombinedImageSampler,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    },
                    new VkDescriptorSetLayoutBinding()
                    {
                        Binding = 2,
                        DescriptorType = VkDescriptorType.CombinedImageSampler,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    }
                ]
            }));

            // Allocated from the renderer's pool, which must have a free set left for it.
            RaytracedOutputDescriptorSet =
                device.Device.AllocateDescriptorSet(raytracingRenderer.DescriptorPool,
                    RaytracedOutputDescriptorSetLayout);

            // Runs after SamplerRasterizer is created, since the writes embed it.
            UpdateRasterizerDescriptorSet();

            // Build pipeline
            TextureDescriptorSetLayout = (device.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo()
            {
                Bindings = 
                [
                    new VkDescriptorSetLayoutBinding()
                    {
                        // Set 2 layout: a fragment storage buffer and a separate sampler.
                        Binding = 0,
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    },
                    new VkDescriptorSetLayoutBinding()
                    {
                        Binding = 1,
                        DescriptorType = VkDescriptorType.Sampler,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    },
                ]
            }));

            // Set 3 layout: a vertex-stage storage buffer.
            InstanceDataDescriptorSetLayout = device.Device.CreateDescriptorSetLayout(
                new DescriptorSetLayoutEx.CreateInfo()
                {
                    Bindings =
                    [
                        new VkDescriptorSetLayoutBinding
                        {
                            Binding = 0,
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Vertex,
                        }
                    ]
                });


            // Push range of PBRPushConstants.Data at offset 0 for the fragment stage.
            var pushConstantRange = new VkPushConstantRange
            {
                StageFlags = VkShaderStageFlags.Fragment,
                Offset = ByteSize.Zero,
                Size = ByteSize.Of<PBRPushConstants.Data>()
            };

            // The same eight-set order as the opaque forward pass, so the same set numbers apply
            // when binding.
            PipelineLayout = device.Device.CreatePipelineLayout(
            [
                GlobalShaderBindings.DescriptorSetLayout,
                _textureSystem.Layout,
                TextureDescriptorSetLayout,
                InstanceDataDescriptorSetLayout,
                PartSelectedRenderer.SelectedTextureDescriptorSetLayout,
                Program.GetCSMSystem().DescriptorSetLayout,
                Program.LightSystem.DescriptorSetLayout,
                RaytracedOutputDescriptorSetLayout,
            ], [pushConstantRange]);
            
            BuildRasterizationPipeline(out Pipeline);
        }

        /// <summary>
        /// Binding 0 gets the opaque indirect lighting image, 1 the translucent reflection image
        /// and 2 the opaque direct lighting image, all in ShaderReadOnlyOptimal layout.
        /// </summary>
        private unsafe void UpdateRasterizerDescriptorSet()
        {
            var deviceContext = Program.GetRenderer();

            VkDescriptorImageInfo imageInfoRaytraceColor = new VkDescriptorImageInfo
            {
                ImageView = _raytracingRenderer.OpaqueIndirectLightingImage.ImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
                Sampler = SamplerRasterizer,
            };

            // The translucent reflection image is the one binding that differs from the opaque
            // pass.
            VkDescriptorImageInfo imageInfoRaytraceAlpha = new VkDescriptorImageInfo
            {
                ImageView = _raytracingRenderer.TranslucentReflectionImage.ImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
                Sampler = SamplerRasterizer,
            };
            
            VkDescriptorImageInfo imageInfoDirectLighting = new VkDescriptorImageInfo
            {
                ImageView = _raytracingRenderer.OpaqueDirectLightingImage.ImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
                Sampler = SamplerRasterizer,
            };

            // The writes point at stack locals, so the update happens before the method returns.
            Span<VkWriteDescriptorSet> writes =
            [
                new()
                {
                    DstSet = RaytracedOutputDescriptorSet,
                    DstBinding = 0,
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    ImageInfo = &imageInfoRaytraceColor,
                },
                new()
                {
                    DstSet = RaytracedOutputDescriptorSet,
                    DstBinding = 1,
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    ImageInfo = &imageInfoRaytraceAlpha,
                },
                new()
                {
                    DstSet = RaytracedOutputDescriptorSet,
                    DstBinding = 2,
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    ImageInfo = &imageInfoDirectLighting,
                }
            ];

            deviceContext.Device.UpdateDescriptorSets(writes);
        }

        /// <summary>
        /// Same as the opaque build, plus a specialization constant on the fragment stage; the
        /// custom vertex module is destroyed after creation.
        /// </summary>
        public unsafe void BuildRasterizationPipeline(out VkPipeline outPipeline)
        {
            var renderer = Program.GetRenderer();
            var device = renderer.Device;
            var shaders = new[]
            {
                ModLibrary.Get<ShaderReference>("MeshIndirectVert"),
                ModLibrary.Get<ShaderReference>("MeshGlassIndirectRaytracedFrag")
            };

            var emissiveOptions = ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback();
            emissiveOptions.AddMacroDefinition("ENABLE_EMISSIVE"u8, ReadOnlySpan<byte>.Empty);

            Span<VkPipelineShaderStageCreateInfo> stages =
            [
                new()
                {
                    Name = "main"u8.AsPointer(),
                    Module = shaders[0].CompileVariantWithCustomOptions(emissiveOptions).Value,
                    Stage = shaders[0].Stage,
                },
                new()
                {
                    Name = "main"u8.AsPointer(),
                    Module = shaders[1].Shader.Value,
                    Stage = shaders[1].Stage,
                },
            ];
            
            // The filter setting is read each time the pipeline is built, so a changed setting
            // takes effect on Rebuild.
            int shadowMapFilter = (int)GameSettings.GetCascadedShadowMapFilter();

            // Constant ID 10 reads 4 bytes at offset 0 of the data block.
            var shadowMapFilterEntry = new VkSpecializationMapEntry()
            {
                ConstantID = 10,
                Offset = ByteSize.Zero,
                Size = ByteSize.Of<int>()
            };
            
            // Data points at the local int, which stays valid only until this method returns,
            // after the pipeline has been created.
            var shadowMapFilterSpecialisationInfo = new VkSpecializationInfo()
            {
                MapEntryCount = 1,
                MapEntries = &shadowMapFilterEntry,
                DataSize = ByteSize.Of<int>(),
                Data = &shadowMapFilter,
            };
            
            // Only the fragment stage gets the constant; the vertex stage has none.
            stages[1].SpecializationInfo = &shadowMapFilterSpecialisationInfo;

            var inputAssemblyState = new VkPipelineInputAssemblyStateCreateInfo
            {
                Topology = VkPrimitiveTopology.TriangleList,
            };
            var rasterizationState = new VkPipelineRasterizationStateCreateInfo
            {
                CullMode = VkCullModeFlags.Back,
                FrontFace = VkFrontFace.CounterClockwise,
                PolygonMode = VkPolygonMode.Fill,
                LineWidth = 1.0f,
            };

            // The same 32-byte layout as the other raster pipelines: offsets 0, 12 and 24.
            var vertexInput = new VertexInput(1, 3)
                .AddBinding(0, ByteSize.Of<float3>(2) + ByteSize.Of<float2>())
                .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat, ByteSize.Zero)
                .AddAttribute(1, 0, VkFormat.R32G32B32Sfloat, ByteSize.Of<float3>())
                .AddAttribute(2, 0, VkFormat.R32G32Sfloat, ByteSize.Of<float3>(2));

            VkGraphicsPipelineCreateInfo pipelineCi = new VkGraphicsPipelineCreateInfo
            {
                Layout = PipelineLayout,
                StageCount = stages.Length,
                Stages = stages.AsPointer(),
                DynamicState = (VkPipelineDynamicStateCreateInfo*)renderer.DynamicStateInfo,
                ViewportState = (VkPipelineViewportStateCreateInfo*)renderer.ViewportState,
                VertexInputState = (VkPipelineVertexInputStateCreateInfo*)vertexInput,
                InputAssemblyState = &inputAssemblyState,
                RasterizationState = &rasterizationState,
                DepthStencilState = (VkPipelineDepthStencilStateCreateInfo*)RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                ColorBlendState = (VkPipelineColorBlendStateCreateInfo*)Presets.BlendState.BlendColorAlpha
            };
            // Attachment formats come from the offscreen target, as in the opaque forward pass.
            Program.OffscreenTarget.SetupGraphicsPipeline(ref pipelineCi);

            outPipeline = device.CreateGraphicsPipeline(default, pipelineCi);

            device.DestroyShaderModule(stages[0].Module);
        }

        /// <summary>
        /// Replaces the pipeline, which picks up a new shadow filter setting, then points the
        /// output set at the rebuilt images.
        /// </summary>
        public void Rebuild()
        {
            var device = Program.GetRenderer();

            device.Device.DestroyPipeline(Pipeline);
            BuildRasterizationPipeline(out Pipeline);
            UpdateRasterizerDescriptorSet();
        }

        /// <summary>
        /// Destroys the pipeline, layout, three set layouts and sampler; the output set goes with
        /// the pool.
        /// </summary>
        public void Dispose(IGlobalRenderSystem renderSystem)
        {
            renderSystem.DeviceContext.Device.DestroyPipeline(Pipeline);
            renderSystem.DeviceContext.Device.DestroyPipelineLayout(PipelineLayout);
            renderSystem.DeviceContext.Device.DestroyDescriptorSetLayout(TextureDescriptorSetLayout);
            renderSystem.DeviceContext.Device.DestroyDescriptorSetLayout(InstanceDataDescriptorSetLayout);
            renderSystem.DeviceContext.Device.DestroyDescriptorSetLayout(RaytracedOutputDescriptorSetLayout);
            renderSystem.DeviceContext.Device.DestroySampler(SamplerRasterizer);
        }
    }

    /// <summary>
    /// Translucent prepass. It has the same shaders and layout as the opaque prepass, but records
    /// draws from the translucent instance data.
    /// </summary>
    public class RaytraceRasterizerPrePassTranslucent
    {
        public static VkSampler SamplerRasterizer;
        public static DescriptorSetLayoutEx TextureDescriptorSetLayout;

        public static DescriptorSetLayoutEx InstanceDataDescriptorSetLayout;

        public VkPipelineLayout PipelineLayout;
        /// <summary>
        /// Static, so all instances share one pipeline.
        /// </summary>
        public static VkPipeline Pipeline;
        private RaytracingRenderer _raytracingRenderer;
        
        /// <summary>
        /// Creates its own sampler and set layouts, then the four-set layout and the pipeline.
        /// </summary>
        public RaytraceRasterizerPrePassTranslucent(RaytracingRenderer raytracingRenderer)
        {
            _raytracingRenderer = raytracingRenderer;
            
            var device = Program.GetRenderer();
            var samplerInfo = new VkSamplerCreateInfo
            {
                MagFilter = VkFilter.Linear,
                MinFilter = VkFilter.Linear,
                MipmapMode = VkSamplerMipmapMode.Linear,
                AddressModeU = VkSamplerAddressMode.Repeat,
                AddressModeV = VkSamplerAddressMode.Repeat,
                AddressModeW = VkSamplerAddressMode.Repeat,
                MipLodBias = 0.0f,
                AnisotropyEnable = true,
                MaxAnisotropy = 8.0f,
                CompareEnable = false,
                CompareOp = VkCompareOp.Never,
                MinLod = 0.0f,
                MaxLod = 16.0f,
                BorderColor = VkBorderColor.FloatOpaqueBlack,
                UnnormalizedCoordinates = false,
            };
            SamplerRasterizer = device.Device.CreateSampler(ref samplerInfo);

            TextureDescriptorSetLayout = (device.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo()
            {
                Bindings =
                [
                    new VkDescriptorSetLayoutBinding()
                    {
                        Binding = 0,
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    },
                    new VkDescriptorSetLayoutBinding()
                    {
                        Binding = 1,
                        DescriptorType = VkDescriptorType.Sampler,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment,
                    },
                ]
            }));

            InstanceDataDescriptorSetLayout = device.Device.CreateDescriptorSetLayout(
                new DescriptorSetLayoutEx.CreateInfo()
                {
                    Bindings =
                    [
                        new VkDescriptorSetLayoutBinding
                        {
                            Binding = 0,
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Vertex,
                        }
                    ]
                });

            // Sets 0–3 only: global, textures, texture layout and instance data; no push
            // constants.
            PipelineLayout = device.Device.CreatePipelineLayout(
            [
                GlobalShaderBindings.DescriptorSetLayout,
                Program.Instance.TextureSystem.Layout,
                TextureDescriptorSetLayout,
                InstanceDataDescriptorSetLayout,
            ], []);

            BuildRasterizationPipeline(out Pipeline);
        }

        public unsafe void BuildRasterizationPipeline(out VkPipeline outPipeline)
        {
            var renderer = Program.GetRenderer();
            var device = renderer.Device;
            var shaders = new[]
            {
                ModLibrary.Get<ShaderReference>("MeshIndirectVert"),
                ModLibrary.Get<ShaderReference>("PrePassIndirectFrag")
            };

            Span<VkPipelineShaderStageCreateInfo> stages =
            [
                new()
                {
                    Name = "main"u8.AsPointer(),
                    Module = shaders[0].Shader.Value,
                    Stage = shaders[0].Stage,
                },
                new()
                {
                    Name = "main"u8.AsPointer(),
                    Module = shaders[1].Shader.Value,
                    Stage = shaders[1].Stage,
                },
            ];

            var inputAssemblyState = new VkPipelineInputAssemblyStateCreateInfo
            {
                Topology = VkPrimitiveTopology.TriangleList,
            };
            var rasterizationState = new VkPipelineRasterizationStateCreateInfo
            {
                CullMode = VkCullModeFlags.Back,
                FrontFace = VkFrontFace.CounterClockwise,
                PolygonMode = VkPolygonMode.Fill,
                LineWidth = 1.0f,
            };

            var vertexInput = new VertexInput(1, 3)
                .AddBinding(0, ByteSize.Of<float3>(2) + ByteSize.Of<float2>())
                .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat, ByteSize.Zero)
                .AddAttribute(1, 0, VkFormat.R32G32B32Sfloat, ByteSize.Of<float3>())
                .AddAttribute(2, 0, VkFormat.R32G32Sfloat, ByteSize.Of<float3>(2));

            VkGraphicsPipelineCreateInfo pipelineCi = new VkGraphicsPipelineCreateInfo
            {
                Layout = PipelineLayout,
                StageCount = stages.Length,
                Stages = stages.AsPointer(),
                DynamicState = (VkPipelineDynamicStateCreateInfo*)renderer.DynamicStateInfo,
                ViewportState = (VkPipelineViewportStateCreateInfo*)renderer.ViewportState,
                VertexInputState = (VkPipelineVertexInputStateCreateInfo*)vertexInput,
                InputAssemblyState = &inputAssemblyState,
                RasterizationState = &rasterizationState,
                DepthStencilState = (VkPipelineDepthStencilStateCreateInfo*)RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                ColorBlendState = (VkPipelineColorBlendStateCreateInfo*)Presets.BlendState.BlendNone
            };

            // Attachment formats come from OpaquePrePassData.Target, the same target as the opaque
            // prepass.
            Program.Instance.PrePassRenderer.OpaquePrePassData.Target.SetupGraphicsPipeline(ref pipelineCi);

            outPipeline = device.CreateGraphicsPipeline(default, pipelineCi);
        }

        /// <summary>
        /// Binds the pipeline, viewport and sets 0–1 with the viewport's global offset, then lets
        /// the translucent instance data record the draws.
        /// </summary>
        public void RenderRasterizationPrePass(CommandBuffer inCommandBuffer, Viewport viewport, int frameIndex)
        {
            var pipeline = Pipeline;
            inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, pipeline);
            Program.SetViewport(inCommandBuffer);
            inCommandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0,
                [GlobalShaderBindings.DescriptorSet, Program.Instance.TextureSystem.DescriptorSet ],
                [(ByteSize32)GlobalShaderBindings.DynamicOffset(viewport.Index)]);
            
            _raytracingRenderer.PartRaytracingDataTranslucent.AddCommandsPrePass(inCommandBuffer, viewport, frameIndex);
        }

        /// <summary>
        /// Only the pipeline is rebuilt, since no descriptor set here refers to resized images.
        /// </summary>
        public void Rebuild()
        {
            var device = Program.GetRenderer();

            device.Device.DestroyPipeline(Pipeline);
            BuildRasterizationPipeline(out Pipeline);
        }

        /// <summary>
        /// Destroys the static pipeline, the layout, both static set layouts and the static
        /// sampler.
        /// </summary>
        public void Dispose(IGlobalRenderSystem renderSystem)
        {
            renderSystem.DeviceContext.Device.DestroyPipeline(Pipeline);
            renderSystem.DeviceContext.Device.DestroyPipelineLayout(PipelineLayout);
            renderSystem.DeviceContext.Device.DestroyDescriptorSetLayout(TextureDescriptorSetLayout);
            renderSystem.DeviceContext.Device.DestroyDescriptorSetLayout(InstanceDataDescriptorSetLayout);
            renderSystem.DeviceContext.Device.DestroySampler(SamplerRasterizer);
        }
    }
}
