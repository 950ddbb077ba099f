/*
 * Renders planetary rings for the current star system with Vulkan. The flat ring plane is drawn by
 * a compute pass in two halves, far side and near side. A volumetric dust layer is computed at
 * reduced resolution and then upscaled. Instanced 3D ring objects are culled, assigned detail
 * levels and counted by a chain of compute passes that fill indirect draw and dispatch buffers.
 * Per-body GPU data lives in PlanetToRingsRenderData, keyed by the celestial's hash, and the
 * largest mesh and impostor counts across bodies size the shared instance buffers. For each body,
 * UpdateMeshes is recorded before RenderMeshes, which draws from the buffers it fills.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ellatix;
using Ellatix.Concurrency;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering.Rings.Rendering.ShaderStructs;
using DORDEREN.Rendering.Water.Rendering;
using RenderCore;
using RenderCore.Mesh;

#endregion

namespace DORDEREN.Rendering.Rings.Rendering;

public partial class PlanetaryRingsRenderer : IDisposable
{
    /// <summary>
    /// Tile size for the 2D ring plane dispatches. The viewport is split into 8x8 pixel tiles, so a
    /// 1920x1080 viewport gives 240 x 135 groups.
    /// </summary>
    public const int COMPUTE_THREAD_GROUP_SIZE = 8;
    /// <summary>
    /// Tile size for the full-resolution volumetric upscaling dispatch, which is sized from the
    /// viewport's width and height.
    /// </summary>
    public const int VOLUMETRIC_UPSCALING_COMPUTE_THREAD_GROUP_SIZE = 8;
    /// <summary>
    /// Groups per axis for chunk culling. With CHUNKS_DIMENSION 40 this divides evenly into 10, so
    /// the 3D dispatch in UpdateMeshes launches 10x10x10 = 1000 groups.
    /// </summary>
    public const int CHUNK_CULLING_COMPUTE_THREAD_GROUP_SIZE = 4;
    public const int VOLUMETRIC_RINGS_UPSCALING_WIDTH = 2;
    public const int VOLUMETRIC_RINGS_UPSCALING_HEIGHT = 2;
    
    /// <summary>
    /// Width in texels of the one-texel-high detail texture. 1024 gives log2 = 10, plus one base
    /// level, so 11 mip levels down to a single texel.
    /// </summary>
    public const int RING_DETAIL_LUT_WIDTH = 1024;

    private int _screenWidth;
    private int _screenHeight;
    
    private int _volumetricRenderingWidth;
    private int _volumetricRenderingHeight;
    /// <summary>
    /// Group counts shared by the depth downscaling dispatch and the volumetric dispatch, so both
    /// cover the same reduced-resolution grid.
    /// </summary>
    private int2 _volumetricThreadGroups;
    
    /// <summary>
    /// Holds the reduced-resolution depth. It is barriered between the depth downscaling dispatch
    /// and the volumetric dispatch that follows it.
    /// </summary>
    private RenderImage _downscaledDepth;
    /// <summary>
    /// Reduced-resolution volumetric result. It is barriered after the volumetric dispatch and
    /// before the upscaling dispatch.
    /// </summary>
    private RenderImage _lowResolutionVolumetricRings;
    /// <summary>
    /// Full-resolution targets that the upscaling pass accesses as storage images.
    /// DestroyFrameResources does not dispose them.
    /// </summary>
    private RenderImage _sceneColor;
    private RenderImage _transparenciesColor;
    private RenderImage _transparenciesTransmittance;    
    
    private readonly Core.Renderer _renderer;
    /// <summary>
    /// Number of frames in flight. It sets the descriptor set count and the per-frame slices that
    /// every pass selects with frameIndex * RingShaderDataStride.
    /// </summary>
    private readonly int _frameCount;
    
    /// <summary>
    /// Forwards to the program-wide sun shadow technique.
    /// </summary>
    public DORDEREN.Rendering.Lighting.SunShadowTechnique GetShadowRenderer() => Program.GetShadowRenderer();

    // Material render data
    public Dictionary<KeyHash, PlanetaryRingsRenderData> PlanetToRingsRenderData = new();
    
    private ComputePipelineWrapper _2dPipeline;
    private ComputePipelineWrapper _volumetricPipeline;
    private ComputePipelineWrapper _depthDownscalingPassWrapper;
    private ComputePipelineWrapper _upscalingWrapper;
    private VkPushConstantRange _pushConstantRange;
    /// <summary>
    /// One push constant instance reused by every 2D plane dispatch. Only DrawMode is set in this
    /// class, so each call overwrites it before binding.
    /// </summary>
    private RingPushConstData _pushConstant;
    /// <summary>
    /// Shared by the per-planet descriptor sets, all four mesh compute pipelines, and set 2 of the
    /// mesh graphics layout.
    /// </summary>
    private DescriptorSetLayoutEx _ringDescriptorSetLayout;
    public const int RING_MESHES_MAX_LODS = 5;
    /// <summary>
    /// One slot per mesh LOD plus one for impostors. The indirect draw buffer holds this many
    /// commands, and the impostor command sits right after the last mesh LOD.
    /// </summary>
    public const int RING_TOTAL_MAX_LODS = 6;
    public const int RING_MESH_IMPOSTOR_VERTEX_COUNT = 8;
    /// <summary>
    /// Used to build _ringDescriptorSetLayout and passed to every PlanetaryRingsRenderData, so the
    /// layout and the per-planet pools agree on binding counts.
    /// </summary>
    private Utils.BindingCounts _bindingCounts;

    private SimpleVkTexture _ringDetailTexture;
    private VkImageView _ringDetailView;

    /// <summary>
    /// Builds the 1024x1 single-channel detail texture with a full mip chain, fills it, and creates
    /// a view covering all of its levels and layers. The caller owns both. Dispose releases the
    /// texture and destroys the view separately.
    /// </summary>
    private ValueTuple<SimpleVkTexture, VkImageView> CreateRingDetailTexture(Core.Renderer renderer)
    {
        int w = RING_DETAIL_LUT_WIDTH;
        // Number of halvings until the width reaches 1, plus the base level: 1024 gives 11.
        int mips = (int)Math.Log2(w) + 1;

        var tex = new SimpleVkTexture(
            "Planetary rings detail texture",
            renderer.Allocator,
            width: w,
            height: 1,
            depth: 1,
            arrayLayers: 1,
            format: VkFormat.R8Unorm,
            mipLevels: mips,
            flags: VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst | VkImageUsageFlags.Sampled,                
            samples: VkSampleCountFlags.Count1);

        // Contents are written before the view is made. The view itself only describes the image
        // and does not depend on its data.
        WriteDetailTexture(renderer, tex, w);
        // A 2D view type is used on a one-texel-high image, and LevelCount spans every generated
        // mip.
        var viewCreateInfo = new VkImageViewCreateInfo
        {
            Image = tex.Image,
            ViewType = VkImageViewType.Image2D,
            Format = tex.Format,
            SubresourceRange = new VkImageSubresourceRange
            {
                AspectMask = VkImageAspectFlags.Color,
                LevelCount = tex.MipMapCount,
                LayerCount = tex.ArrayLayerCount
            },
            Components = Presets.Components.Default.Value
        };
        var view = renderer.Device.CreateImageView( ref viewCreateInfo );

        return new(tex, view);
    }

    /// <summary>
    /// Fills one byte per texel with Gaussian noise. Seed 0 makes every run produce the same
    /// pattern. Each sample around mean 1 is halved and clamped to [0,1] before scaling to 0..255.
    /// For example, 1.0 becomes 0.5 and truncates to 127; 2.4 becomes 1.2, clamps to 1 and gives
    /// 255; a negative sample gives 0.
    /// </summary>
    private static void WriteDetailTexture(Core.Renderer renderer, SimpleVkTexture noiseTexture, int dimension)
    {
        Random random = new(0);
        float mean = 1.0f;
        float variance = 0.2f;
        byte[] byteData = new byte[dimension];
        for (int x = 0; x < dimension; x++)
        {
            float sample = GaussianNoiseUtils.RandomGaussianValue(random, mean, variance);
            sample = float.Clamp(sample * 0.5f, 0.0f, 1.0f);
            byteData[x] = (byte)(sample * 255.0f);
        }
                    
        // A staging pool with a single primary command buffer. The using declaration disposes it
        // when the method returns.
        using var pool = renderer.Allocator.CreateStagingPool(renderer.GraphicsAndCompute, 1, VkCommandBufferLevel.Primary);
        var cmd = pool.NextCommandBuffer();
                    cmd.Begin( VkCommandBufferUsageFlags.OneTimeSubmit );
                    // The base level must be uploaded before mips are generated, because the
                    // smaller levels are derived from it.
                    noiseTexture.UploadData( pool, cmd, byteData, [] );
                    VkUtils.GenerateMipmaps( cmd, in noiseTexture.ImageEx.AllocationInfo );
                    cmd.End();
    }

    /// <summary>
    /// Build unchanging GPU resources
    /// </summary>
    private void BuildFixedResources()
    {
        // Resource binding layout
        _bindingCounts = new Utils.BindingCounts
        {
            ImageSamplers = 3,
            UniformDynamicBuffers = 1,
            StorageBuffers = 1,
            Sets = _frameCount
        };
        
        _ringDescriptorSetLayout = Utils.BuildDescriptorSetLayout( _renderer, nameof(_ringDescriptorSetLayout), _bindingCounts );
                
        _pushConstant = new RingPushConstData();
        (_ringDetailTexture, _ringDetailView) = CreateRingDetailTexture(_renderer);
    }

    /// <summary>
    /// Chunks per axis of the culling grid: 40^3 = 64,000 chunks, each with one float4 in the chunk
    /// positions buffer, which totals 1,024,000 bytes.
    /// </summary>
    public const int CHUNKS_DIMENSION = 40;
    /// <summary>
    /// Total chunk count, computed once in the constructor.
    /// </summary>
    private readonly int _totalChunks;
    private readonly int _chunkThreadGroups;
    
    private BufferEx _chunkPositionsBuffer;
    /// <summary>
    /// Holds one VkDispatchIndirectCommand of three uints. UpdateMeshes zeroes only its third uint,
    /// at byte offset 8, before chunk culling, and the mesh culling and LOD sort passes take their
    /// group counts from it.
    /// </summary>
    private BufferEx _indirectDispatchArgsBuffer;
    private BufferEx _meshTransformsBuffer;
    private BufferEx _impostorTransformsBuffer;
    /// <summary>
    /// Seven uints zeroed at the start of every mesh culling pass. It is bound to the mesh culling,
    /// draw-command build and LOD sort pipelines.
    /// </summary>
    private BufferEx _atomicCountersBuffer;
    /// <summary>
    /// One uint per mesh instance. RenderMeshes binds it as the per-instance vertex stream at
    /// binding 0.
    /// </summary>
    private BufferEx _meshTransformReorderedIndexesBuffer;
    /// <summary>
    /// RING_TOTAL_MAX_LODS indirect draw commands: one indexed command per mesh LOD, followed by
    /// the impostor command.
    /// </summary>
    private BufferEx _indirectDrawArgsBuffer;
    private VkBufferMemoryBarrier _meshCullingClearBarrier;
    
    private VkPipelineLayout _meshesPipelineLayout;
    private VkPipeline _meshesPipeline;
    private VkPipeline _impostorPipeline;
    /// <summary>
    /// Start at 1 so buffer sizes are never zero when no body has rings. They are only raised by
    /// PopulatePlanets.
    /// </summary>
    private int _maxMeshCount = 1;
    private int _maxImpostorCount = 1;
    private DescriptorSetLayoutEx _instanceDescriptorSetLayout;
    /// <summary>
    /// Single set bound at index 1 for both graphics pipelines. It points at the whole mesh
    /// transforms buffer, so it has to be rebuilt whenever that buffer is.
    /// </summary>
    private VkDescriptorSet _instanceDescriptorSet;
    private DescriptorPoolEx _instanceDescriptorPool;
    private IRenderPassInfo _renderPassInfo;

    private ComputePipelineWrapper _chunksCullingPipeline;
    private ComputePipelineWrapper _meshesCullingPipeline;
    private ComputePipelineWrapper _buildDrawCommandsPipeline;
    private ComputePipelineWrapper _sortLodsPipeline;

    /// <summary>
    /// Supplies the bindless texture set and its layout, bound at set 3 of the mesh pipelines.
    /// </summary>
    private readonly GpuTextureSystem _textureSystem;
    
    private VkPushConstantRange _cullingPushConstantRange;
    /// <summary>
    /// Shared by all four mesh compute stages. UpdateMeshes refreshes it each call before the chunk
    /// culling bind.
    /// </summary>
    private RingCullingData _cullingPushConstant;

    private VkBufferMemoryBarrier[] _transformsReadBarrier;
    private VkBufferMemoryBarrier[] _lodSortBarriers;
    private VkBufferMemoryBarrier _indirectDispatchClearBarrier;
    private VkBufferMemoryBarrier _indirectDispatchWriteBarrier;
    private VkBufferMemoryBarrier _indirectDispatchArgsReadBarrier;
    private VkBufferMemoryBarrier _chunkPositionsReadBarrier;
    private VkBufferMemoryBarrier _atomicCountersReadWriteBarrier;
    private VkBufferMemoryBarrier _atomicCountersClearBarrier;
    private VkBufferMemoryBarrier _atomicCountersClearToReadWriteBarrier;
    
    /// <summary>
    /// Create primary rings rendering resources;
    /// </summary>
    public PlanetaryRingsRenderer(Core.Renderer renderer, int frameCount, RenderTarget offscreenTarget, IRenderPassInfo renderPassInfo, GpuTextureSystem textureSystem, RenderTarget transparenciesColor, RenderTarget transparenciesTransmittance)
    {
        // Kept for the lifetime of the renderer and used by every build and dispose step.
        _renderer = renderer;
        _frameCount = frameCount;
        _renderPassInfo = renderPassInfo;
        _textureSystem = textureSystem;
        
        // 40^3 evaluated in double and cast back: exactly 64,000.
        _totalChunks = (int)double.Pow(CHUNKS_DIMENSION, 3);
        // Per-axis group count reused for all three axes of the chunk culling dispatch.
        _chunkThreadGroups = Utils.GetComputeThreadGroups1D(CHUNKS_DIMENSION, CHUNK_CULLING_COMPUTE_THREAD_GROUP_SIZE);
        
        // Order matters here. Fixed resources provide the layout and detail view that
        // PopulatePlanets needs. PopulatePlanets then sets _maxMeshCount and _maxImpostorCount,
        // which CreateMeshBuffers sizes the instance buffers from.
        BuildFixedResources();
        PopulatePlanets();
        BuildFrameResources( offscreenTarget, transparenciesColor, transparenciesTransmittance, true );
    }

    public void PopulatePlanets()
    {
        // Maxima are reset so they reflect only the bodies found now. Buffers already created keep
        // their size until mesh resources are rebuilt.
        _maxMeshCount = 1;
        _maxImpostorCount = 1;

        // All existing per-planet data is released before the map is rebuilt, so bodies missing
        // from the current system leave no entry behind.
        foreach (var renderData in PlanetToRingsRenderData.Values)
            renderData.Dispose();

        PlanetToRingsRenderData.Clear();
        
        // PopulatePlanets
        if( Universe.CurrentSystem is null ) return;           

        // add a ring renderable per ring body
        foreach (var celestial in Universe.CurrentSystem.All.OfType<Celestial>())
        {
            // Bodies without a ring reference get no entry, so every render and update call
            // returns early for them.
            var ringReference = celestial.BodyTemplate.RingsReference;

            if (ringReference is null) 
                continue;

            // Each ringed body gets its own render data, built with the shared layout, binding
            // counts, frame count and detail view.
            PlanetaryRingsRenderData renderData = new( _renderer, ringReference, _ringDescriptorSetLayout, _bindingCounts, _frameCount, celestial, _ringDetailView, _textureSystem );
            
            // Shared buffers must fit the largest body. Two ringed planets allowing 500 and 2000
            // viewable meshes leave _maxMeshCount at 2000.
            _maxMeshCount = int.Max(_maxMeshCount, renderData.MaxViewableMeshes);
            _maxImpostorCount = int.Max(_maxImpostorCount, renderData.MaxViewableImpostors);
            
            PlanetToRingsRenderData[celestial.Hash] = renderData;
        }
    }

    /// <summary>
    /// Render a single 2D far side ring plane
    /// </summary>
    public void RenderRingFarSide( Celestial celestial, CommandBuffer inCommandBuffer, Viewport inViewport, int frameIndex )
    {
        // Returns without recording anything if the body has no rings or was not registered by
        // PopulatePlanets.
        var ringReference = celestial.BodyTemplate.RingsReference;
        if( ringReference is null || !PlanetToRingsRenderData.TryGetValue( celestial.Hash, out var renderData ) ) return;

        Camera camera = inViewport.GetCamera();
        var cameraPositionEgo = camera.GetPositionEgo( celestial );
        var sunPositionEgo = camera.GetPositionEgo( Universe.WorldSun );
        // This is the only place in this class where the body's per-frame shader data is
        // refreshed. The near side, volumetric and mesh passes read the same frameIndex slice, so
        // recording this call first keeps them on current data.
        renderData.UpdateData( cameraPositionEgo, frameIndex, celestial, sunPositionEgo );
        
        // Uses the full distance from the planet's center. If the camera is closer than
        // InnerRadius, this pass draws both halves, and RenderRingNearSideAndVolumetrics skips its
        // front pass. For example, with an inner radius of 70,000 km and the camera 60,000 km from
        // the center, both halves are drawn here.
        RingDrawMode drawMode = cameraPositionEgo.Length() < ringReference.InnerRadius ? RingDrawMode.Both : RingDrawMode.Back;
        
        using var region = inCommandBuffer.TagRegion( Profiler.GpuTag.Ring2DFarSide, celestial.Id );
        
        _pushConstant.DrawMode = (int)drawMode;
        // The dynamic offset selects this frame's slice of the ring uniform data. Frame index 2
        // reads from 2 * RingShaderDataStride.
        _2dPipeline.BindPipeline( inCommandBuffer, inViewport.Index, [renderData.GetDescriptorSet()], [(ByteSize32)(frameIndex * PlanetaryRingsRenderData.RingShaderDataStride)], _pushConstant );
        
        // One thread per viewport pixel in 8x8 groups.
        var dispatchDimension = Utils.GetComputeThreadGroups( new int2(inViewport.Width, inViewport.Height), COMPUTE_THREAD_GROUP_SIZE );
        inCommandBuffer.Dispatch( dispatchDimension.X, dispatchDimension.Y, 1 );
    }
    
    /// <summary>
    /// Render a single 2D near side ring plane and volumetrics
    /// </summary>
    public void RenderRingNearSideAndVolumetrics( Celestial celestial, CommandBuffer inCommandBuffer, Viewport inViewport, int frameIndex )
    {
        var ringReference = celestial.BodyTemplate.RingsReference;
        
        // Same early-out as the far-side pass, for unringed or unregistered bodies.
        if( ringReference is null || !PlanetToRingsRenderData.TryGetValue( celestial.Hash, out var renderData ) ) return;
    
        var cameraPositionEgo = inViewport.GetCamera().GetPositionEgo( celestial );
        
        {
            // This is the complement of the far-side test. The front half is drawn here only when
            // the far-side pass used Back mode, so neither half is drawn twice.
            if( cameraPositionEgo.Length() >= ringReference.InnerRadius )
            {
                using var region = inCommandBuffer.TagRegion( Profiler.GpuTag.Ring2DNearSide, celestial.Id );
                
                _pushConstant.DrawMode = (int)RingDrawMode.Front;
                _2dPipeline.BindPipeline( inCommandBuffer, inViewport.Index, [renderData.GetDescriptorSet()], [(ByteSize32)(frameIndex * PlanetaryRingsRenderData.RingShaderDataStride)], _pushConstant );
                
                var dispatchDimension = Utils.GetComputeThreadGroups( new int2(inViewport.Width, inViewport.Height), COMPUTE_THREAD_GROUP_SIZE );
                inCommandBuffer.Dispatch( dispatchDimension.X, dispatchDimension.Y, 1 );
            }
        }

        {
            // Distance to the ring's bounding slab. It is zero or negative when the camera is
            // inside it, so volumetrics always pass the range test there.
            var distanceFromCameraToRing = CameraDistanceToRing( inViewport.GetCamera(), ringReference, celestial );
            
            // Don't render volumetric dust if its out of range or has been disabled by gfx settings
            if( distanceFromCameraToRing > ringReference.Volume.MaxRenderDistance || !GameSettings.ShowRingsVolumetricDust() ) return;

            using var region = inCommandBuffer.TagRegion( Profiler.GpuTag.VolumetricRing, celestial.Id );

            // Need to downscale depth first
            var depthDownscaleBarrier = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);
            depthDownscaleBarrier.Add(_downscaledDepth, ImageBarrierInfo.Presets.StorageReadWriteC);
            depthDownscaleBarrier.SubmitAndFlush(inCommandBuffer);

            _depthDownscalingPassWrapper.BindPipeline( inCommandBuffer, inViewport.Index );
            // Runs at the reduced volumetric resolution rather than per screen pixel.
            inCommandBuffer.Dispatch( _volumetricThreadGroups.X, _volumetricThreadGroups.Y, 1 );
            
            // Makes the downscaled depth written by the previous dispatch visible to the
            // volumetric pass, and readies the low-resolution output image.
            var renderVolumetricBarrier = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);
            renderVolumetricBarrier.Add(_downscaledDepth, ImageBarrierInfo.Presets.StorageReadWriteC);

            renderVolumetricBarrier.Add(_lowResolutionVolumetricRings, ImageBarrierInfo.Presets.StorageReadWriteC);
            renderVolumetricBarrier.SubmitAndFlush(inCommandBuffer);
                
            _volumetricPipeline.BindPipeline( inCommandBuffer, inViewport.Index, [renderData.GetDescriptorSet()], [(ByteSize32)(frameIndex * PlanetaryRingsRenderData.RingShaderDataStride)] );
            inCommandBuffer.Dispatch( _volumetricThreadGroups.X, _volumetricThreadGroups.Y, 1 );

            // Orders the volumetric writes to the low-resolution image before the upscaling pass
            // reads it.
            renderVolumetricBarrier.Add(_lowResolutionVolumetricRings, ImageBarrierInfo.Presets.StorageReadWriteC);
            renderVolumetricBarrier.SubmitAndFlush(inCommandBuffer);

            {
                // The three full-resolution targets are barriered before the upscaling pass uses
                // them as storage images.
                var volumetricBarrier = new BarrierBatch(stackalloc VkImageMemoryBarrier2[3]);
                volumetricBarrier.Add(_sceneColor, ImageBarrierInfo.Presets.StorageReadWriteC);
                volumetricBarrier.Add(_transparenciesColor, ImageBarrierInfo.Presets.StorageReadWriteC);
                volumetricBarrier.Add(_transparenciesTransmittance, ImageBarrierInfo.Presets.StorageReadWriteC);
                volumetricBarrier.SubmitAndFlush(inCommandBuffer);
            }
            
            _upscalingWrapper.BindPipeline( inCommandBuffer, inViewport.Index, [renderData.GetDescriptorSet()], [(ByteSize32)(frameIndex * PlanetaryRingsRenderData.RingShaderDataStride)] );
            // Upscaling is dispatched over the full viewport, unlike the two preceding
            // reduced-resolution passes.
            var dispatchDimension = Utils.GetComputeThreadGroups( new int2(inViewport.Width, inViewport.Height), VOLUMETRIC_UPSCALING_COMPUTE_THREAD_GROUP_SIZE );
            inCommandBuffer.Dispatch( dispatchDimension.X, dispatchDimension.Y, 1 );
        }
    }
    
    #region Lifecycle

    /// <summary>
    /// Releases the four frame compute pipelines, the two reduced-resolution images, and all mesh
    /// rendering resources. Fixed resources and per-planet data are left alone.
    /// </summary>
    private void DestroyFrameResources()
    {
        _2dPipeline.Destroy( _renderer.Device );
        _volumetricPipeline.Destroy( _renderer.Device );
        _depthDownscalingPassWrapper.Destroy( _renderer.Device );
        _upscalingWrapper.Destroy( _renderer.Device );
        
        _downscaledDepth.Dispose();
        _lowResolutionVolumetricRings.Dispose();

        DisposeMeshRenderingResources();
    }

    /// <summary>
    /// Tear-down then rebuild with new targets. It passes false where the constructor passes true.
    /// </summary>
    public void RebuildFrameResources( RenderTarget target, RenderTarget transparenciesColor, RenderTarget transparenciesTransmittance)
    {
        DestroyFrameResources();
        BuildFrameResources( target, transparenciesColor, transparenciesTransmittance, false);
    }
    
    /// <summary>
    /// Returns the ring plane's normal, the orb frame's z axis, expressed in the celestial's Cce
    /// frame. For Equatorial rings, the node longitude and inclination define the ring frame
    /// directly relative to the Cci frame. Otherwise, the same angles are read relative to the Cce
    /// frame: that rotation is composed with the parent's Cce-to-Cci rotation, and node and
    /// inclination are re-extracted in Cci.
    /// </summary>
    public static double3 ComputeRingNormal(PlanetaryRingsReference ringReference, Celestial celestial)
    {
        // Ring orientation in orb reference frame
        doubleQuat Orb2CciQuat;

        if (ringReference.DefinitionFrame == OrbitDefinitionFrame.Equatorial)
        {
            Orb2CciQuat = Orbit.CreateOrb2ParentCci(
                ringReference.LongitudeOfAscendingNode,
                ringReference.Inclination,
                0.0
            );
        }
        else
        {
            // Orbital
            var orb2CceQuat = Orbit.CreateOrb2ParentCci(
                ringReference.LongitudeOfAscendingNode,
                ringReference.Inclination,
                0.0
            );

            // Moves the Cce-relative ring orientation into the Cci frame using the parent body's
            // transform.
            var orb2CciQuat = doubleQuat.Concatenate(orb2CceQuat, celestial.Parent.GetCce2Cci());
            
            // Only the node and inclination are reused. argP is discarded, and the frame is
            // rebuilt with a zero third angle.
            Orbit.GetPlaneAnglesFromOrb2Reference(
                orb2CciQuat,
                out var ascNodeFromMapping,
                out var inclinationFromMapping,
                out var argP
            );

            Orb2CciQuat = Orbit.CreateOrb2ParentCci(ascNodeFromMapping, inclinationFromMapping, 0);
        }

        // Transform normal from orb reference frame into celestial coordinate family
        var localRingNormal = double4.Transform(new double4(0, 0, 1, 0), Orb2CciQuat);
        // A second rotation, from the celestial's Cci into its Cce frame, gives the final normal.
        var normalInCanonicalCoordinate = double4.Transform(localRingNormal, celestial.GetCci2Cce());

        return normalInCanonicalCoordinate.XYZ;
    }

    /// <summary>
    /// Frame resources go first, including mesh pipelines that use the ring layout. Then the
    /// layout, detail texture and view are released, and finally every per-planet entry. The map
    /// itself is not cleared.
    /// </summary>
    public void Dispose()
    {
        DestroyFrameResources();
        _ringDescriptorSetLayout.Dispose();
        _ringDetailTexture.Dispose();
        _renderer.Device.DestroyImageView(_ringDetailView);

        foreach (var renderData in PlanetToRingsRenderData.Values)
        {
            renderData.Dispose();
        }
    }

    #endregion
    
    #region Mesh LODS

    /// <summary>
    /// Records the GPU culling and LOD chain for one body: chunk culling, per-mesh culling,
    /// draw-command build, then LOD sort. It returns false without recording if the body has no
    /// rings, is unregistered, or is beyond RingObjects.RenderDistance. Otherwise it returns true.
    /// </summary>
    public bool UpdateMeshes(Celestial celestial, CommandBuffer inCommandBuffer, Viewport inViewport, int inFrameIndex)
    {
        var ringReference = celestial.BodyTemplate.RingsReference;

        if( ringReference is null 
            || !PlanetToRingsRenderData.TryGetValue( celestial.Hash, out var renderData)) 
            return false;
        
        // Same distance test as RenderMeshes, so both methods agree on whether the body's meshes
        // are active.
        var distance = CameraDistanceToRing( inViewport.GetCamera(), ringReference, celestial );
        
        if( distance > ringReference.RingObjects.RenderDistance ) return false;

        {
            using var computeChunkRegion = inCommandBuffer.TagRegion( Profiler.GpuTag.RingChunkCulling );
            
            Camera camera = inViewport.GetCamera();
            // Copies all six camera frustum planes as (normal, d) for GPU culling.
            for (int i = 0; i < 6; i++)
            {
                var plane = camera.FrustumPlanesEgo[i];
                _cullingPushConstant.FrustumPlanes[i] = new float4( plane.Normal, plane.D );
            }
        
            _cullingPushConstant.SubChunkInstanceCount = renderData.ChunkInstanceCount;
            _cullingPushConstant.VolumeSize = (float)renderData.MeshAreaSize;
            _cullingPushConstant.SubchunkDim = CHUNKS_DIMENSION;
            _cullingPushConstant.RingObjectRadius = (float)ringReference.RingObjects.Size.InMeters();
            // Caps per-LOD instance counts at the buffer capacity chosen from all bodies.
            _cullingPushConstant.MaxMeshLodLevelInstances = _maxMeshCount;

            // Earlier compute accesses to the dispatch arguments must finish before the transfer
            // clear.
            inCommandBuffer.PipelineBarrier(VkPipelineStageFlags.ComputeShader, VkPipelineStageFlags.Transfer, memoryBarriers: [], bufferMemoryBarriers: [_indirectDispatchClearBarrier]);
            // Zeroes 4 bytes at byte offset 8, the third uint of the dispatch command, before
            // chunk culling runs.
            inCommandBuffer.FillBuffer(_indirectDispatchArgsBuffer.VkBuffer, ByteSize.Of<int>(2), ByteSize.Of<int>(), 0);
            // Makes the cleared value visible to the chunk culling shader.
            inCommandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.ComputeShader, memoryBarriers: [], bufferMemoryBarriers: [_indirectDispatchWriteBarrier]);

            
            _chunksCullingPipeline.BindPipeline( inCommandBuffer, inViewport.Index, [renderData.GetDescriptorSet()], [(ByteSize32)(inFrameIndex * PlanetaryRingsRenderData.RingShaderDataStride)], _cullingPushConstant );
            // 10x10x10 groups cover the 40^3 chunk grid.
            inCommandBuffer.Dispatch(_chunkThreadGroups, _chunkThreadGroups, _chunkThreadGroups );
        
            // The dispatch arguments are read as an indirect command by the mesh culling dispatch
            // below.
            inCommandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader, 
                VkPipelineStageFlags.DrawIndirect, 
                memoryBarriers: [], 
                bufferMemoryBarriers: [_indirectDispatchArgsReadBarrier]
            );
            
            // Chunk positions written by chunk culling are read by mesh culling.
            inCommandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader, 
                VkPipelineStageFlags.ComputeShader, 
                memoryBarriers: [], 
                bufferMemoryBarriers: [_chunkPositionsReadBarrier]
            );
        }

        {
            using var computeTransformRegion = inCommandBuffer.TagRegion( Profiler.GpuTag.RingMeshCulling );
            
            // Prior shader access to the counters must finish before they are cleared.
            inCommandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader, 
                VkPipelineStageFlags.Transfer, 
                memoryBarriers: [], 
                bufferMemoryBarriers: [_atomicCountersClearBarrier]
            );
            
            // All seven counters are reset to zero for this body.
            inCommandBuffer.FillBuffer(_atomicCountersBuffer.VkBuffer, ByteSize.Zero, VK.WHOLE_SIZE, 0);

            // Makes the zeroed counters visible to the mesh culling shader.
            inCommandBuffer.PipelineBarrier(
                VkPipelineStageFlags.Transfer, 
                VkPipelineStageFlags.ComputeShader, 
                memoryBarriers: [], 
                bufferMemoryBarriers: [_atomicCountersClearToReadWriteBarrier]
            );
            
            _meshesCullingPipeline.BindPipeline( inCommandBuffer, inViewport.Index, [renderData.GetDescriptorSet()], [(ByteSize32)(inFrameIndex * PlanetaryRingsRenderData.RingShaderDataStride)], _cullingPushConstant );
            // The group count comes from the GPU-written dispatch arguments, so the CPU never
            // reads back how many chunks survived.
            inCommandBuffer.DispatchIndirect(_indirectDispatchArgsBuffer.VkBuffer, ByteSize.Zero);

            // Counters written during mesh culling become visible to the draw-command build.
            inCommandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader, 
                VkPipelineStageFlags.ComputeShader, 
                memoryBarriers: [], 
                bufferMemoryBarriers: [_atomicCountersReadWriteBarrier]
            );
            
            // Separates the draw-command build, which has the dispatch arguments bound, from
            // earlier indirect reads.
            inCommandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader, 
                VkPipelineStageFlags.DrawIndirect, 
                memoryBarriers: [], 
                bufferMemoryBarriers: [_indirectDispatchArgsReadBarrier]
            );
            
            _buildDrawCommandsPipeline.BindPipeline( inCommandBuffer, inViewport.Index, [renderData.GetDescriptorSet()], [(ByteSize32)(inFrameIndex * PlanetaryRingsRenderData.RingShaderDataStride)] );
            // A single group builds the commands for the whole body.
            inCommandBuffer.Dispatch(1, 1, 1);
            
            // Sort LODS per instance
            inCommandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader, 
                VkPipelineStageFlags.ComputeShader, 
                memoryBarriers: [], 
                bufferMemoryBarriers: _lodSortBarriers
            );         

            // The sort dispatch below reads its group count from the dispatch arguments as an
            // indirect command.
            inCommandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader, 
                VkPipelineStageFlags.DrawIndirect, 
                memoryBarriers: [], 
                bufferMemoryBarriers: [_indirectDispatchArgsReadBarrier]
            );
            
            _sortLodsPipeline.BindPipeline( inCommandBuffer, inViewport.Index, [renderData.GetDescriptorSet()], [(ByteSize32)(inFrameIndex * PlanetaryRingsRenderData.RingShaderDataStride)] );
            inCommandBuffer.DispatchIndirect( _indirectDispatchArgsBuffer.VkBuffer, ByteSize.Zero );

            // Makes the indirect draw commands, mesh transforms, impostor transforms and reordered
            // indexes visible to the indirect draws and vertex stages used by RenderMeshes.
            inCommandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader, 
                VkPipelineStageFlags.DrawIndirect | VkPipelineStageFlags.VertexInput | VkPipelineStageFlags.VertexShader, 
                memoryBarriers: [], 
                bufferMemoryBarriers: [_transformsReadBarrier[0], _transformsReadBarrier[1], _transformsReadBarrier[2], _transformsReadBarrier[3]]
            );
        }
        
        return true;
    }

    /// <summary>
    /// Distance from the camera to the ring's bounding slab: an annulus from InnerRadius to
    /// OuterRadius, as thick as the largest of the three thickness values. It returns the larger of
    /// the radial gap and the vertical gap. For example, with inner 100, outer 200 and thickness
    /// 10, a camera 50 above the plane at radius 250 gets max(250-200, 50-5) = 50. At radius 150
    /// and height 2 it gets max(0, -3) = 0.
    /// </summary>
    public double CameraDistanceToRing(Camera camera, PlanetaryRingsReference ringsReference, Celestial celestial)
    {
        var normal = ComputeRingNormal( ringsReference, celestial );
        var cameraPositionEgo = camera.GetPositionEgo( celestial );
        // Only the absolute dot product and a length are taken, so the sign of this vector does
        // not affect the result.
        var planetToCamera = -cameraPositionEgo;
        
        var distanceFromCameraToPlanetPlane = double.Abs( double3.Dot(planetToCamera, normal ));
        // Removes the component along the normal, leaving the camera's in-plane distance from the
        // planet's center.
        var distanceFromPlanetCenterToCameraPlane = (planetToCamera - double3.Dot(planetToCamera, normal ) * normal).Length();
              
        var maxThickness = double.Max( 
            ringsReference.RingObjects.Thickness,
            double.Max(
                ringsReference.Volume.MinThickness, 
                ringsReference.Volume.MaxThickness));
        
        // Measured from the slab's face, not its middle plane. The value goes negative inside the
        // slab.
        var distanceFromCameraToRingPlane = distanceFromCameraToPlanetPlane - 0.5 * maxThickness;
        
        double distanceFromCylinder = 0.0;
        if( distanceFromPlanetCenterToCameraPlane >= ringsReference.OuterRadius )
        {
            // Camera is too far out from the Ring
            distanceFromCylinder = distanceFromPlanetCenterToCameraPlane - ringsReference.OuterRadius;
        }
        else if( distanceFromPlanetCenterToCameraPlane >= ringsReference.InnerRadius )
        {
            // We are in radius
            distanceFromCylinder = 0;
        }
        else
        {
            // We are inside the central hole
            distanceFromCylinder = ringsReference.InnerRadius - distanceFromPlanetCenterToCameraPlane;
        }
        
        return double.Max(distanceFromCylinder, distanceFromCameraToRingPlane);
    }
    
    /// <summary>
    /// Draws the instances UpdateMeshes prepared for this body: one indexed indirect draw per mesh
    /// LOD, then one non-indexed indirect draw for impostors. It uses the same early-outs and
    /// distance test as UpdateMeshes.
    /// </summary>
    public void RenderMeshes(Celestial celestial, CommandBuffer inCommandBuffer, Viewport inViewport, int inFrameIndex)
    {
        var ringReference = celestial.BodyTemplate.RingsReference;

        if( ringReference is null 
            || !PlanetToRingsRenderData.TryGetValue( celestial.Hash, out var renderData)) 
            return;
        
        var distance = CameraDistanceToRing( inViewport.GetCamera(), ringReference, celestial );
        
        if( distance > ringReference.RingObjects.RenderDistance ) 
            return;
        
        {
            int viewportIndex = inViewport.Index;
            // The set order matches _meshesPipelineLayout: global, instance transforms, ring data,
            // textures. The two dynamic offsets follow set order: the global viewport offset, then
            // this frame's ring slice.
            inCommandBuffer.BindDescriptorSets(
                VkPipelineBindPoint.Graphics,
                _meshesPipelineLayout,
                firstSet: 0,
                descriptorSets: [GlobalShaderBindings.DescriptorSet, _instanceDescriptorSet, renderData.GetDescriptorSet(), _textureSystem.DescriptorSet],
                dynamicOffsets: 
                [
                    (ByteSize32)GlobalShaderBindings.DynamicOffset(viewportIndex), 
                    (ByteSize32)(inFrameIndex * PlanetaryRingsRenderData.RingShaderDataStride)
                ]
            );
            
            inCommandBuffer.BindPipeline( VkPipelineBindPoint.Graphics, _meshesPipeline );            
            // Binding 0 steps once per instance, giving each instance its index into the
            // transforms.
            inCommandBuffer.BindVertexBuffer(0, _meshTransformReorderedIndexesBuffer.VkBuffer, ByteSize.Zero);

            // NumLods must stay within RING_MESHES_MAX_LODS so that the impostor command after the
            // last mesh LOD still fits in the draw buffer.
            for( int mesh_index_total = 0; mesh_index_total < ringReference.RingObjects.NumLods; mesh_index_total++ )
            {
                var mesh = renderData.MeshLods[mesh_index_total].DeviceMesh;
                
                // Bind index buffers and vertex streams
                mesh.BindIndices(inCommandBuffer);
                // Bindings 1 to 3 match the per-vertex position, normal and uv streams declared in
                // MakeMeshesVertexInput.
                mesh.BindVertexStream(inCommandBuffer, MeshAttribute.Position, 1);
                mesh.BindVertexStream(inCommandBuffer, MeshAttribute.Normal, 2);
                mesh.BindVertexStream(inCommandBuffer, MeshAttribute.Uv0, 3);
                
                // Command i is read at i * sizeof(VkDrawIndexedIndirectCommand), which is 20
                // bytes, so LOD 2 reads from byte 40.
                inCommandBuffer.DrawIndexedIndirect(_indirectDrawArgsBuffer.VkBuffer, ByteSize.Of<VkDrawIndexedIndirectCommand>(mesh_index_total), 1, (ByteSize32)ByteSize.Of<VkDrawIndexedIndirectCommand>());
            }
            
            // Now impostors
            inCommandBuffer.BindPipeline( VkPipelineBindPoint.Graphics, _impostorPipeline );            
            // Impostors take one float4 per instance at binding 0, without any per-vertex stream.
            inCommandBuffer.BindVertexBuffer(0, _impostorTransformsBuffer.VkBuffer, ByteSize.Zero);
            
            // The impostor command sits right after the mesh LOD commands. With 3 LODs it is read
            // from byte 60 as a non-indexed command.
            inCommandBuffer.DrawIndirect( _indirectDrawArgsBuffer.VkBuffer, ByteSize.Of<VkDrawIndexedIndirectCommand>(ringReference.RingObjects.NumLods), 1, (ByteSize32)ByteSize.Of<VkDrawIndirectCommand>());
        }
    }
    
    /// <summary>
    /// Releases everything CreateMeshRenderingResources builds, including both indirect buffers,
    /// the graphics pipelines and layout, the instance descriptor objects, and all four compute
    /// pipelines.
    /// </summary>
    private void DisposeMeshRenderingResources()
    {
        _meshTransformsBuffer.Dispose();
        _meshTransformReorderedIndexesBuffer.Dispose();
        _impostorTransformsBuffer.Dispose();
        _atomicCountersBuffer.Dispose();
        _indirectDrawArgsBuffer.Dispose();
        _indirectDispatchArgsBuffer.Dispose();
        _chunkPositionsBuffer.Dispose();
        
        _renderer.Device.DestroyPipeline(_meshesPipeline);
        _renderer.Device.DestroyPipeline(_impostorPipeline);
        _renderer.Device.DestroyPipelineLayout(_meshesPipelineLayout);

        _instanceDescriptorSetLayout.Dispose();
        _instanceDescriptorPool.Dispose();
        
        _meshesCullingPipeline.Destroy( _renderer.Device );
        _chunksCullingPipeline.Destroy( _renderer.Device );
        _buildDrawCommandsPipeline.Destroy( _renderer.Device );
        _sortLodsPipeline.Destroy( _renderer.Device );
    }

    /// <summary>
    /// Order matters here. Descriptors and pipelines capture buffer handles. CreateMeshPipelines
    /// also creates the two indirect buffers that the barriers reference, so barriers come last.
    /// </summary>
    private void CreateMeshRenderingResources(bool logVramUsage = false)
    {
        CreateMeshBuffers(logVramUsage);
        CreateMeshDescriptors();
        CreateMeshPipelines();
        CreateMeshBarriers();
    }
    
    private void CreateMeshBuffers(bool logVramUsage = false)
    {
        // 64 bytes per mesh instance, so 2000 instances take 128,000 bytes.
        _meshTransformsBuffer = _renderer.Allocator.CreateBuffer(
            new()
            {
                Name = $"{nameof(PlanetaryRingsRenderer)}.{nameof(_meshTransformsBuffer)}",
                BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.VertexBuffer,
                BufferSize = ByteSize.Of<float4x4>(_maxMeshCount),
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            }
        );
        
        // 4 bytes per mesh instance, also bound as an instance-rate vertex buffer.
        _meshTransformReorderedIndexesBuffer = _renderer.Allocator.CreateBuffer(
            new()
            {
                Name = $"{nameof(PlanetaryRingsRenderer)}.{nameof(_meshTransformReorderedIndexesBuffer)}",
                BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.VertexBuffer,
                BufferSize = ByteSize.Of<uint>(_maxMeshCount),
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            }
        );
        
        // 16 bytes per impostor instance.
        _impostorTransformsBuffer = _renderer.Allocator.CreateBuffer(
            new()
            {
                Name = $"{nameof(PlanetaryRingsRenderer)}.{nameof(_impostorTransformsBuffer)}",
                BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.VertexBuffer,
                BufferSize = ByteSize.Of<float4>(_maxImpostorCount),
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            }
        );
        
        // Seven uints, 28 bytes. TransferDst is needed for the FillBuffer clear in UpdateMeshes.
        _atomicCountersBuffer = _renderer.Allocator.CreateBuffer(
            new()
            {
                Name = $"{nameof(PlanetaryRingsRenderer)}.{nameof(_atomicCountersBuffer)}",
                BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst,
                BufferSize = ByteSize.Of<uint>(7),
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            }
        );


        // One float4 per chunk: 64,000 × 16 = 1,024,000 bytes, independent of the body.
        _chunkPositionsBuffer = _renderer.Allocator.CreateBuffer(
            new()
            {
                Name = $"{nameof(PlanetaryRingsRenderer)}.{nameof(_chunkPositionsBuffer)}",
                BufferUsage =  VkBufferUsageFlags.StorageBuffer,
                BufferSize = ByteSize.Of<float4>(_totalChunks),
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            }
        );
        
        // The total covers the buffers created in this method only. It excludes the indirect
        // buffers made later in CreateMeshPipelines.
        var startTotalSize = _meshTransformsBuffer.BufferSize + _meshTransformReorderedIndexesBuffer.BufferSize 
                                                     + _impostorTransformsBuffer.BufferSize + _atomicCountersBuffer.BufferSize
                                                     + _chunkPositionsBuffer.BufferSize;
        
        if(logVramUsage)
            Log.Info($"Current ring maximum meshes instances: {_maxMeshCount}, impostor instances: {_maxImpostorCount}, VRAM usage: {startTotalSize.Megabytes} MB.");
    }
    
    /// <summary>
    /// Creates a one-binding layout for a storage buffer visible to vertex and fragment stages, a
    /// pool sized for that single set, and the set itself. The set is pointed at the whole mesh
    /// transforms buffer, so CreateMeshBuffers must run first.
    /// </summary>
    private unsafe void CreateMeshDescriptors()
    {
        _instanceDescriptorSetLayout = _renderer.Device.CreateDescriptorSetLayout(new()
        {
            Bindings = stackalloc VkDescriptorSetLayoutBinding[]
            {
                new()
                {
                    Binding = 0,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    StageFlags = VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment
                }
            }
        });
        
        Utils.BindingCounts counts = new()
        {
            StorageBuffers = 1
        };
        
        // The pool is sized for one storage buffer, matching the single set allocated below.
        _instanceDescriptorPool = Utils.CreateDescriptorPool( _renderer, [counts]);

        _instanceDescriptorSet = _renderer.Device.AllocateDescriptorSet(_instanceDescriptorPool, _instanceDescriptorSetLayout);

        VkDescriptorBufferInfo transformsBufferInfo = new()
        {
            Buffer = _meshTransformsBuffer.VkBuffer,
            Offset = ByteSize.Zero,
            Range = VK.WHOLE_SIZE,
        };
        
        // Writes the transforms buffer into binding 0 of the instance set, with no copy
        // operations.
        _renderer.Device.UpdateDescriptorSets([new()
        {
            DstSet = _instanceDescriptorSet,
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            BufferInfo = &transformsBufferInfo,
            DstBinding = 0,
        }], []);
    }

    /// <summary>
    /// Creates the indirect draw and dispatch buffers, then four compute pipelines that share the
    /// ring layout and culling push constant range, then the mesh and impostor graphics pipelines.
    /// Each compute pipeline is given its own list of buffers.
    /// </summary>
    private void CreateMeshPipelines()
    {
        // RING_TOTAL_MAX_LODS indexed draw commands: 6 × 20 = 120 bytes. StorageBuffer lets
        // compute shaders write them, and IndirectBuffer lets draws read them.
        _indirectDrawArgsBuffer = _renderer.Allocator.CreateBuffer(
            new()
            {
                Name = $"{nameof(PlanetaryRingsRenderer)}.{nameof(_indirectDrawArgsBuffer)}",
                BufferUsage = VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.IndirectBuffer | VkBufferUsageFlags.StorageBuffer,
                BufferSize = ByteSize.Of<VkDrawIndexedIndirectCommand>(RING_TOTAL_MAX_LODS),
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            }
        );

        // A single dispatch command of 12 bytes. TransferDst allows the partial clear in
        // UpdateMeshes.
        _indirectDispatchArgsBuffer = _renderer.Allocator.CreateBuffer(
            new()
            {
                Name = $"{nameof(PlanetaryRingsRenderer)}.{nameof(_indirectDispatchArgsBuffer)}",
                BufferUsage = VkBufferUsageFlags.IndirectBuffer | VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst,
                BufferSize = ByteSize.Of<VkDispatchIndirectCommand>(),
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            }
        );
        
        // The range covers the whole RingCullingData struct for compute stages only.
        _cullingPushConstantRange = new()
        {
            StageFlags = VkShaderStageFlags.Compute,
            Offset = ByteSize.Zero,
            Size = ByteSize.Of<RingCullingData>()
        };
        
        _cullingPushConstant = new RingCullingData();

        // Chunk culling gets the dispatch arguments and chunk positions buffers.
        _chunksCullingPipeline = new(
            debugName: $"{nameof(PlanetaryRingsRenderer)}._chunkCullingPipeline",
            setLayouts: [_ringDescriptorSetLayout],
            pushConstantRanges: [_cullingPushConstantRange],
            framesInFlight: _frameCount,
            renderer: _renderer,
            compShader: ModLibrary.Get<ShaderReference>("RingChunkCullingCompute"),
            clampSampler: Program.PointClampedSampler,
            repeatSampler: Program.LinearClampedSampler,
            stages: VkShaderStageFlags.Compute,
            additionalViews:  [],
            buffers: [ _indirectDispatchArgsBuffer.VkBuffer, _chunkPositionsBuffer.VkBuffer ],
            specializationInfo: null,
            accelerationStructures: [],
            fragmentShaderHandleTextures: [],
            fragmentHandleSampler: default,
            uniformDynamicBuffers: [],
            uniformDynamicBufferRanges: [],
            compileOptions: null
        );
        
        // Mesh culling gets the counters, both transform buffers and the chunk positions.
        _meshesCullingPipeline = new(
            debugName: $"{nameof(PlanetaryRingsRenderer)}.{nameof(_meshesCullingPipeline)}",
            setLayouts: [_ringDescriptorSetLayout],
            pushConstantRanges: [_cullingPushConstantRange],
            framesInFlight: _frameCount,
            renderer: _renderer,
            compShader: ModLibrary.Get<ShaderReference>("RingMeshCullingCompute"),
            clampSampler: Program.PointClampedSampler,
            repeatSampler: Program.LinearClampedSampler,
            stages: VkShaderStageFlags.Compute,
            additionalViews:  [],
            buffers: [ _atomicCountersBuffer.VkBuffer, _meshTransformsBuffer.VkBuffer, _impostorTransformsBuffer.VkBuffer, _chunkPositionsBuffer.VkBuffer ],
            specializationInfo: null,
            accelerationStructures: [],
            fragmentShaderHandleTextures: [],
            fragmentHandleSampler: default,
            uniformDynamicBuffers: [],
            uniformDynamicBufferRanges: [],
            compileOptions: null
        );
        
        // The draw-command build gets the counters plus both indirect buffers.
        _buildDrawCommandsPipeline = new(
            debugName: $"{nameof(PlanetaryRingsRenderer)}.{nameof(_buildDrawCommandsPipeline)}",
            setLayouts: [_ringDescriptorSetLayout],
            pushConstantRanges: [_cullingPushConstantRange],
            framesInFlight: _frameCount,
            renderer: _renderer,
            compShader: ModLibrary.Get<ShaderReference>("BuildDrawCommandsCompute"),
            clampSampler: Program.PointClampedSampler,
            repeatSampler: Program.LinearClampedSampler,
            stages: VkShaderStageFlags.Compute,
            additionalViews:  [],
            buffers: [ _atomicCountersBuffer.VkBuffer, _indirectDrawArgsBuffer.VkBuffer, _indirectDispatchArgsBuffer.VkBuffer ],
            specializationInfo: null,
            accelerationStructures: [],
            fragmentShaderHandleTextures: [],
            fragmentHandleSampler: default,
            uniformDynamicBuffers: [],
            uniformDynamicBufferRanges: [],
            compileOptions: null
        );
        
        // The LOD sort gets the counters, draw commands, mesh transforms and reordered indexes.
        _sortLodsPipeline = new(
            debugName: $"{nameof(PlanetaryRingsRenderer)}.{nameof(_sortLodsPipeline)}",
            setLayouts: [_ringDescriptorSetLayout],
            pushConstantRanges: [_cullingPushConstantRange],
            framesInFlight: _frameCount,
            renderer: _renderer,
            compShader: ModLibrary.Get<ShaderReference>("SortMeshLodsCompute"),
            clampSampler: Program.PointClampedSampler,
            repeatSampler: Program.LinearClampedSampler,
            stages: VkShaderStageFlags.Compute,
            additionalViews:  [],
            buffers: [ _atomicCountersBuffer.VkBuffer, _indirectDrawArgsBuffer.VkBuffer, _meshTransformsBuffer.VkBuffer, _meshTransformReorderedIndexesBuffer.VkBuffer ],
            specializationInfo: null,
            accelerationStructures: [],
            fragmentShaderHandleTextures: [],
            fragmentHandleSampler: default,
            uniformDynamicBuffers: [],
            uniformDynamicBufferRanges: [],
            compileOptions: null
        );
        
        // The set order here must match the descriptor sets bound in RenderMeshes.
        _meshesPipelineLayout = _renderer.Device.CreatePipelineLayout(setLayouts:
            [GlobalShaderBindings.DescriptorSetLayout, _instanceDescriptorSetLayout, _ringDescriptorSetLayout, _textureSystem.Layout]);
        
        // The mesh and impostor pipelines share _meshesPipelineLayout, so RenderMeshes binds
        // descriptor sets only once for both.
        var shaders = RenderTechnique.CreateShaderStages(_renderer.Device, [ModLibrary.Get<ShaderReference>("RingMeshVert"), ModLibrary.Get<ShaderReference>("RingMeshFrag")]);
        _meshesPipeline = CreateMeshesPipeline(shaders, _meshesPipelineLayout, _renderPassInfo);
        
        var shadersImpostor = RenderTechnique.CreateShaderStages(_renderer.Device, [ModLibrary.Get<ShaderReference>("RingImpostorVert"), ModLibrary.Get<ShaderReference>("RingImpostorFrag")]);
        _impostorPipeline = CreateImpostorPipeline(shadersImpostor, _meshesPipelineLayout, _renderPassInfo);
    }

    /// <summary>
    /// Builds every buffer barrier used by UpdateMeshes. They hold buffer handles, so they have to
    /// be rebuilt whenever the mesh buffers are.
    /// </summary>
    private void CreateMeshBarriers()
    {
        // Covers the full 12-byte dispatch command, guarding the transfer clear against earlier
        // shader access.
        _indirectDispatchClearBarrier = Utils.CreateBarrier(
            buffer: _indirectDispatchArgsBuffer.VkBuffer,
            srcAccessFlags: VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite,
            dstAccessFlags: VkAccessFlags.TransferWrite,
            bufferSize: ByteSize.Of<VkDispatchIndirectCommand>(),
            bufferOffset: ByteSize.Zero
        );
        
        _indirectDispatchWriteBarrier = Utils.CreateBarrier(
            buffer: _indirectDispatchArgsBuffer.VkBuffer,
            srcAccessFlags: VkAccessFlags.TransferWrite,
            dstAccessFlags: VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite,
            bufferSize: ByteSize.Of<VkDispatchIndirectCommand>(),
            bufferOffset: ByteSize.Zero
        );
        
        // Shader writes to the dispatch arguments become visible to indirect command reads. It is
        // reused three times in UpdateMeshes.
        _indirectDispatchArgsReadBarrier = Utils.CreateBarrier(
            buffer: _indirectDispatchArgsBuffer.VkBuffer,
            srcAccessFlags: VkAccessFlags.ShaderWrite,
            dstAccessFlags: VkAccessFlags.IndirectCommandRead,
            bufferSize: VK.WHOLE_SIZE,
            bufferOffset: ByteSize.Zero
        );
        
        // Prior shader access to the counters must finish before the transfer clear.
        _atomicCountersClearBarrier = Utils.CreateBarrier(
            buffer: _atomicCountersBuffer.VkBuffer,
            srcAccessFlags: VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite,
            dstAccessFlags: VkAccessFlags.TransferWrite,
            bufferSize: VK.WHOLE_SIZE,
            bufferOffset: ByteSize.Zero
        );
        
        // Makes the cleared counters visible to shader reads and writes.
        _atomicCountersClearToReadWriteBarrier = Utils.CreateBarrier(
            buffer: _atomicCountersBuffer.VkBuffer,
            srcAccessFlags: VkAccessFlags.TransferWrite,
            dstAccessFlags: VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite,
            bufferSize: VK.WHOLE_SIZE,
            bufferOffset: ByteSize.Zero
        );

        // These four entries make up the final barrier of UpdateMeshes, before the graphics draws.
        _transformsReadBarrier =
        [
            Utils.CreateBarrier(
                buffer: _indirectDrawArgsBuffer.VkBuffer,
                srcAccessFlags: VkAccessFlags.ShaderWrite,
                dstAccessFlags: VkAccessFlags.IndirectCommandRead,
                bufferSize: VK.WHOLE_SIZE,
                bufferOffset: ByteSize.Zero
            ),
            Utils.CreateBarrier(
                buffer: _meshTransformsBuffer.VkBuffer,
                srcAccessFlags: VkAccessFlags.ShaderWrite,
                dstAccessFlags: VkAccessFlags.VertexAttributeRead | VkAccessFlags.ShaderRead,
                bufferSize: VK.WHOLE_SIZE,
                bufferOffset: ByteSize.Zero
            ),
            Utils.CreateBarrier(
                buffer: _impostorTransformsBuffer.VkBuffer,
                srcAccessFlags: VkAccessFlags.ShaderWrite,
                dstAccessFlags: VkAccessFlags.VertexAttributeRead | VkAccessFlags.ShaderRead,
                bufferSize: VK.WHOLE_SIZE,
                bufferOffset: ByteSize.Zero
            ),
            Utils.CreateBarrier(
                buffer: _meshTransformReorderedIndexesBuffer.VkBuffer,
                srcAccessFlags: VkAccessFlags.ShaderWrite,
                dstAccessFlags: VkAccessFlags.VertexAttributeRead | VkAccessFlags.ShaderRead,
                bufferSize: VK.WHOLE_SIZE,
                bufferOffset: ByteSize.Zero
            )
        ];

        // Chunk positions written by chunk culling, read by mesh culling.
        _chunkPositionsReadBarrier = Utils.CreateBarrier(
            buffer: _chunkPositionsBuffer.VkBuffer,
            srcAccessFlags: VkAccessFlags.ShaderWrite,
            dstAccessFlags: VkAccessFlags.ShaderRead,
            bufferSize: VK.WHOLE_SIZE, 
            bufferOffset: ByteSize.Zero);
        
        // Counter writes from mesh culling, read and updated by the draw-command build.
        _atomicCountersReadWriteBarrier = Utils.CreateBarrier(
            buffer: _atomicCountersBuffer.VkBuffer,
            srcAccessFlags: VkAccessFlags.ShaderWrite,
            dstAccessFlags: VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite,
            bufferSize: VK.WHOLE_SIZE,
            bufferOffset: ByteSize.Zero
        );

        // Used before the LOD sort. Transforms go from write to read, the reordered indexes from
        // read to write, and the counters to write.
        _lodSortBarriers = [
            Utils.CreateBarrier(
                buffer: _meshTransformsBuffer.VkBuffer,
                srcAccessFlags: VkAccessFlags.ShaderWrite,
                dstAccessFlags: VkAccessFlags.ShaderRead,
                bufferSize: VK.WHOLE_SIZE,
                bufferOffset: ByteSize.Zero
            ),
            Utils.CreateBarrier(
                buffer: _meshTransformReorderedIndexesBuffer.VkBuffer,
                srcAccessFlags: VkAccessFlags.ShaderRead,
                dstAccessFlags: VkAccessFlags.ShaderWrite,
                bufferSize: VK.WHOLE_SIZE,
                bufferOffset: ByteSize.Zero
            ),
            Utils.CreateBarrier(
                buffer: _atomicCountersBuffer.VkBuffer,
                srcAccessFlags: VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite,
                dstAccessFlags: VkAccessFlags.ShaderWrite,
                bufferSize: VK.WHOLE_SIZE,
                bufferOffset: ByteSize.Zero
            )];
    }

    #region Pipeline

        // Create the 3D rings rendering graphics pipeline
        protected unsafe VkPipeline CreateMeshesPipeline( ShaderStages inshaders, VkPipelineLayout layout, IRenderPassInfo renderPassInfo )
        {
            // With vertex input
            var vertexInput = (VkPipelineVertexInputStateCreateInfo*)Presets.VertexInput.None.Ptr;
            // Starts from an empty vertex input and swaps in the builder's result when it is not
            // null.
            var customVertexInput = MakeMeshesVertexInput();

            if( customVertexInput is not null ) vertexInput = (VkPipelineVertexInputStateCreateInfo*)customVertexInput;
            
            // Back faces are culled, depth is tested and written with reverse Z, and there is no
            // blending.
            var desc = new VkGraphicsPipelineCreateInfo
            {
                Layout = layout,
                StageCount = inshaders.Count,
                Stages = inshaders,
                DynamicState = _renderer.DynamicStateInfo,
                ViewportState = _renderer.ViewportState,
                VertexInputState = vertexInput,
                InputAssemblyState = Presets.InputAssembly.TriangleList,
                RasterizationState = Presets.Rasterization.Fill.CullBack,
                DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                ColorBlendState = Presets.BlendState.BlendNone
            };
            
            // The render pass info completes the description before creation.
            renderPassInfo.SetupGraphicsPipeline(ref desc);

            // Create & return the pipeline
            return _renderer.Device.CreateGraphicsPipeline(default, desc);
        }

        protected VertexInput? MakeMeshesVertexInput()
        {
            // Four bindings: binding 0 advances once per instance with a uint index, and bindings
            // 1 to 3 advance per vertex with position, normal and uv.
            return new VertexInput( 4, 200 )
                .AddAttributeBinding<uint>(binding: 0, location: 0, vertexInputRate: VkVertexInputRate.Instance) // Mesh instance indexes
                .AddAttributeBinding<float3>(binding: 1, location: 1)    // verticies
                .AddAttributeBinding<float3>(binding: 2, location: 2)    // normals
                .AddAttributeBinding<float2>(binding: 3, location: 3)    // uvs
                ;
        }
        
        // Create the ring impostor rendering graphics pipeline
        protected unsafe VkPipeline CreateImpostorPipeline( ShaderStages inshaders, VkPipelineLayout layout, IRenderPassInfo renderPassInfo )
        {

            // Same fallback pattern as the mesh pipeline, using the impostor vertex layout.
            VkPipelineVertexInputStateCreateInfo* vertexInput = (VkPipelineVertexInputStateCreateInfo*)Presets.VertexInput.None.Ptr;            
            var customVertexInput = MakeImpostorVertexInput();
            if( customVertexInput is not null ) vertexInput = (VkPipelineVertexInputStateCreateInfo*)customVertexInput;

            // Culling is disabled, so impostor triangles are drawn whichever way they face.
            var rasterization = new VkPipelineRasterizationStateCreateInfo(){
                PolygonMode = VkPolygonMode.Fill,
                CullMode = VkCullModeFlags.None, 
                FrontFace = VkFrontFace.Clockwise
            };
            
            // A triangle fan topology is used, unlike the triangle list of the mesh pipeline.
            var inputAssembly = new VkPipelineInputAssemblyStateCreateInfo()
            {
                Topology = VkPrimitiveTopology.TriangleFan
            };

            // Depth and blending match the mesh pipeline, so impostors and meshes write depth the
            // same way.
            var desc = new VkGraphicsPipelineCreateInfo
            {
                Layout = layout,
                StageCount = inshaders.Count,
                Stages = inshaders,
                DynamicState = _renderer.DynamicStateInfo,
                ViewportState = _renderer.ViewportState,
                VertexInputState = vertexInput,
                InputAssemblyState = &inputAssembly,
                RasterizationState = &rasterization,
                DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
                ColorBlendState = Presets.BlendState.BlendNone
            };
            
            renderPassInfo.SetupGraphicsPipeline(ref desc);
            return _renderer.Device.CreateGraphicsPipeline(default, desc);
        }
        
        protected VertexInput? MakeImpostorVertexInput()
        {
            // The only binding is one float4 per instance at binding 0. No per-vertex attribute is
            // supplied.
            return new VertexInput( 1, 200 )
                .AddAttributeBinding<float4>(binding: 0, location: 0, vertexInputRate: VkVertexInputRate.Instance)
                ;
        }

    #endregion

    #endregion
}
