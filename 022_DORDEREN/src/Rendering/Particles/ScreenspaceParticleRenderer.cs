/*
 * Renders particles as a screen-space volumetric effect through a chain of compute passes whose
 * shaders are looked up by name, then composites the low-resolution color and depth result in a
 * fragment pass against full-resolution depth. The constructor allocates long-lived state:
 * samplers, push-constant ranges, a device-local gather buffer sized from the particle allocation,
 * one host-mapped range buffer per frame in flight, and a 3D Worley noise volume built once on the
 * GPU. Each frame, emitters call ResetFrame and then AddDrawCommand to queue instance ranges, and
 * WriteRangeBuffer packs that frame's list into its mapped buffer with prefix sums. Rebuild
 * destroys the pipelines, tile buffer and low-res targets and calls CreateResources again, while
 * the noise, samplers, gather buffer and range buffers are kept.
 */
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using RenderCore;

namespace DORDEREN.Rendering.Particles;

public partial class ScreenspaceParticleRenderer<TUpdate, TRender>
    : IParticleRenderer, IDisposable
    where TUpdate : unmanaged, IParticleUpdateData
    where TRender : unmanaged, IParticleRenderData
{
    /// <summary>
    /// Mirrors one range-buffer entry; four uints with Pack 4 give 16 bytes, and _pad fills the
    /// fourth uint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct GpuEmitterRange
    {
        public uint FirstInstance; // DrawCommandwise offset.
        public uint Count;
        /// <summary>
        /// Sum of the Count values of all earlier entries, so entry i covers flat indices
        /// CumulativeStart up to CumulativeStart + Count - 1.
        /// </summary>
        public uint CumulativeStart;
        private uint _pad;
    }

    private const int MAX_GATHERED = 8192;
    private const int TILE_SIZE = 8;
    private const int MAX_PER_TILE = 63;
    private const int DOWNSCALE = 4;
    private const int MAX_GATHERED_SPEC_ID = 20;
    private const int THREAD_GROUP_SIZE = 8;
    private const int LINEAR_THREAD_GROUP_SIZE = 64;
    private const int NOISE_TEXTURE_DIMENSION = 128;
    private const int NOISE_COMPUTE_THREAD_GROUP_SIZE = 8;
    private const int GATHER_ENTRY_SIZE_UINTS = 8; // See Particles/Gather/gatherparticles.comp
    private const int GATHER_BUFFER_HEADER_UINTS = 4; // See Particles/Gather/gatherparticles.comp
    /// <summary>
    /// Each tile takes one leading uint plus MAX_PER_TILE slots, 64 uints in total.
    /// </summary>
    private const int TILE_SIZE_UINTS = 1 + MAX_PER_TILE; // See Particles/Cluster/clusterparticles.comp
    private const int RANGE_BUFFER_HEADER_UINTS = 4; // See Particles/Raymarch/volumetricparticles.frag

    private readonly IGlobalRenderSystem _renderSystem;
    private readonly ParticleDataBuffer<TUpdate, TRender> _dataBuffer;
    private readonly Renderer _renderer;
    private readonly int _framesInFlight;

    private readonly ShaderReference _gatherShader;
    private readonly ShaderReference _binShader;
    private readonly ShaderReference _raymarchShader;
    private readonly ShaderReference _downscaleDepthShader;

    /// <summary>
    /// Full mip chain for the cube: log2(128) = 7, plus one gives 8 levels, from 128 down to 1.
    /// </summary>
    private readonly int _noiseMipLevels = (int)Math.Log2(NOISE_TEXTURE_DIMENSION) + 1;
    private RenderImage _worleyNoise3DTarget = null!;

    private RenderImage _lowResColorTarget = null!;
    private RenderImage _lowResDepthTarget = null!;

    private ComputePipelineWrapper _depthDownscaleWrapper = null!;
    private ComputePipelineWrapper[] _gatherWrappers = null!;
    private ComputePipelineWrapper _binWrapper = null!;
    private ComputePipelineWrapper[] _raymarchWrappers = null!;

    private DescriptorPoolEx _compositeDescriptorPool = null!;
    private DescriptorSetLayoutEx _compositeDescriptorSetLayout = null!;
    private VkDescriptorSet _compositeDescriptorSet;
    private VkPipelineLayout _compositePipelineLayout;
    private VkPipeline _compositePipeline;

    private readonly VkSampler _pointClampSampler;
    private readonly VkSampler _linearClampSampler;
    private readonly VkSampler _noiseTextureSampler;

    private readonly VkPushConstantRange _gatherPushConstantRange;
    private readonly VkPushConstantRange _binPushConstantRange;
    private readonly VkPushConstantRange _raymarchPushConstantRange;

    private readonly BufferEx _gatherBuffer;
    private BufferEx _tileBuffer;

    private readonly BufferEx[] _rangeBuffers;
    private readonly MappedMemory[] _rangeMaps;
    /// <summary>
    /// One list per frame in flight of (FirstInstance, InstanceCount) pairs taken from queued draw
    /// commands; each frame has its own list so one frame's ranges never mix with another's.
    /// </summary>
    private readonly List<int2>[] _drawRanges;

    private int2 _lowResDim;
    /// <summary>
    /// Hold the sizes sent in the LowResDim and TileGrid fields of the push data below.
    /// </summary>
    private int2 _tileGrid;

    /// <summary>
    /// Push data layouts; the push-constant ranges built in the constructor take their sizes from
    /// these structs, 12, 16 and 4 bytes, so a field added here changes the range too.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct GatherPushData
    {
        public int2 LowResDim;
        public int MaxParticlesPerEmitter;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct BinPushData
    {
        public int2 LowResDim;
        public int2 TileGrid;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct RaymarchPushData
    {
        public int MaxParticlesPerEmitter;
    }

    public ScreenspaceParticleRenderer(
        IGlobalRenderSystem renderSystem,
        ParticleDataBuffer<TUpdate, TRender> dataBuffer)
    {
        _renderSystem = renderSystem;
        _dataBuffer = dataBuffer;
        // _framesInFlight comes from the renderer and sets how many range buffers and draw lists
        // are created below.
        _renderer = Program.GetRenderer();
        _framesInFlight = _renderer.MaxFramesInFlight;

        _gatherShader = ModLibrary.Get<ShaderReference>("GatherParticlesCompute");
        _binShader = ModLibrary.Get<ShaderReference>("ClusterParticlesCompute");
        _raymarchShader = ModLibrary.Get<ShaderReference>("VolumetricParticlesCompute");
        _downscaleDepthShader = ModLibrary.Get<ShaderReference>("DownscaleDepthCompute");

        // Samplers are created before GenerateWorleyNoise runs, because its compute wrappers take
        // the point and linear clamp samplers.
        _pointClampSampler = _renderer.Device.CreateSampler(Presets.Sampler.SamplerPointClamped);
        _linearClampSampler = _renderer.Device.CreateSampler(Presets.Sampler.SamplerLinearClamped);
        // MaxLod is set from the mip level count so sampling can reach the smaller levels of the
        // noise volume.
        _noiseTextureSampler = _renderer.Device.CreateSampler(Presets.Sampler.SamplerLinearRepeat with
        {
            MaxLod = _noiseMipLevels,
        });

        _gatherPushConstantRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Compute,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<GatherPushData>(),
        };

        _binPushConstantRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Compute,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<BinPushData>(),
        };

        _raymarchPushConstantRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Compute,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = (ByteSize32)ByteSize.Of<RaymarchPushData>(),
        };

        DorderenVmaAllocator allocator = renderSystem.DeviceContext.Allocator;

        // Size is 4 header uints plus 8 uints per allocated particle; for 1000 particles that is
        // 8004 uints, or 32016 bytes.
        _gatherBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "ScreenspaceVolumetricParticles.GatherBuffer",
            BufferSize = ByteSize.Of<uint>((4 + _dataBuffer.AllocatedParticleCount * GATHER_ENTRY_SIZE_UINTS)),
            BufferUsage = VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.StorageBuffer,
            AllocPreference = MemoryPreference.PreferGpu,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
        });

        _drawRanges = new List<int2>[_framesInFlight];
        _rangeBuffers = new BufferEx[_framesInFlight];
        _rangeMaps = new MappedMemory[_framesInFlight];

        for (int i = 0; i < _framesInFlight; i++)
        {
            _drawRanges[i] = new List<int2>(64);
            // Host-visible and host-coherent memory lets the CPU write ranges through the
            // persistent map without explicit flushes; with one buffer per frame, writing frame N
            // leaves the buffers of other frames untouched.
            _rangeBuffers[i] = allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = $"ScreenspaceVolumetricParticles.RangeBuffer[{i}]",
                // Header: [emitterCount, totalInstances, reserved, reserved] + one entry per emitter.
                BufferSize = ByteSize.Of<uint>(RANGE_BUFFER_HEADER_UINTS) +
                             ByteSize.Of<GpuEmitterRange>(dataBuffer.Capacity),
                BufferUsage = VkBufferUsageFlags.StorageBuffer,
                AllocPreference = MemoryPreference.PreferGpu,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible |
                                          VkMemoryPropertyFlags.HostCoherent,
            });
            // Each buffer is mapped once here and the mapping is kept for the renderer's lifetime;
            // WriteRangeBuffer writes through it.
            _rangeMaps[i] = _rangeBuffers[i].Map();
        }

        // Noise generation must come before CreateResources; it is a blocking one-time GPU job.
        GenerateWorleyNoise();
        CreateResources();
    }

    /// <summary>
    /// Builds the fragment-stage set for compositing; it reads the low-res color and depth targets,
    /// so those images must exist before this is called.
    /// </summary>
    private void CreateCompositeResources()
    {
        var counts = new Utils.BindingCounts()
        {
            ImageSamplers = 3, // low res color, low res depth, full res depth.
        };

        _compositeDescriptorSetLayout = Utils.BuildDescriptorSetLayout(
            _renderer,
            "ScreenspaceVolumetricParticles.CompositeLayout",
            counts,
            VkShaderStageFlags.Fragment);
        _compositeDescriptorPool = Utils.CreateDescriptorPool(_renderer, [counts]);
        _compositeDescriptorSet = _renderer.Device.AllocateDescriptorSet(_compositeDescriptorPool,
            _compositeDescriptorSetLayout);

        VkDescriptorSet set = _compositeDescriptorSet;
        Span<VkDescriptorImageInfo> imageInfos =
        [
            new()
            {
                // Color is sampled linearly to smooth the upscale, while both depth inputs use
                // point sampling so values are not averaged across edges.
                ImageView = _lowResColorTarget.ImageView,
                ImageLayout = VkImageLayout.General,
                Sampler = _linearClampSampler,
            },
            new()
            {
                ImageView = _lowResDepthTarget.ImageView,
                ImageLayout = VkImageLayout.General,
                Sampler = _pointClampSampler,
            },
            new()
            {
                ImageView = Program.OffscreenTarget.DepthImage.ImageView,
                ImageLayout = VkImageLayout.DepthStencilReadOnlyOptimal,
                Sampler = _pointClampSampler,
            },
        ];

        Utils.WriteDescriptorSets(set, [], imageInfos, [], [], [], _renderer);

        // Set 0 is the global shader bindings and set 1 is this composite set, so shaders must use
        // that set order.
        _compositePipelineLayout = _renderer.Device.CreatePipelineLayout([
            (VkDescriptorSetLayout)GlobalShaderBindings.DescriptorSetLayout,
            (VkDescriptorSetLayout)_compositeDescriptorSetLayout,
        ]);

        BuildCompositePipeline();
    }

    /// <summary>
    /// Frees only objects that Rebuild recreates; samplers, noise volume, gather buffer and range
    /// buffers stay alive across a rebuild.
    /// </summary>
    private void DestroyResources()
    {
        DeviceEx device = _renderer.Device;

        // Pipeline and layout are destroyed before the pool and set layout they were built from.
        device.DestroyPipeline(_compositePipeline);
        device.DestroyPipelineLayout(_compositePipelineLayout);
        device.DestroyDescriptorPool(_compositeDescriptorPool);
        device.DestroyDescriptorSetLayout(_compositeDescriptorSetLayout);

        _depthDownscaleWrapper.Destroy(device);
        foreach (ComputePipelineWrapper wrapper in _gatherWrappers)
        {
            wrapper.Destroy(device);
        }

        _binWrapper.Destroy(device);
        foreach (ComputePipelineWrapper wrapper in _raymarchWrappers)
        {
            wrapper.Destroy(device);
        }

        _tileBuffer.Dispose();
        _lowResColorTarget.Dispose();
        _lowResDepthTarget.Dispose();
    }

    /// <summary>
    /// Builds the noise volume synchronously: a seed upload, a first compute pass into a 32-bit
    /// float volume, a second pass into the 8-bit final volume, mip generation, then a fence wait
    /// before temporaries are freed.
    /// </summary>
    private void GenerateWorleyNoise()
    {
        _worleyNoise3DTarget = RenderImage.CreateVolumeStorage(_renderer,
            "ScreenspaceVolumetricParticles Worley Noise 3D",
            new VkExtent3D(NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION),
            VkFormat.R8Unorm,
            _noiseMipLevels);

        // Holds a single uint2 seed that both noise passes bind as a storage buffer.
        BufferEx initialNoiseSeedBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "ScreenspaceVolumetricParticlesGenerateWorleyNoiseStorageBuffer",
            BufferUsage = VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.StorageBuffer,
            BufferSize = ByteSize.Of<uint2>(),
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
        });

        Span<uint2> initialNoiseSeed = [new uint2(0, uint.MaxValue)];
        using (StagingPool pool = _renderer.Allocator.CreateStagingPool(_renderer.GraphicsAndCompute, 1))
        {
            BufferEx stagingBuffer = pool.AddStagingBuffer<uint2>(initialNoiseSeed);
            CommandBuffer command = pool.NextCommandBuffer();

            command.Begin();
            command.CopyBuffer(stagingBuffer.VkBuffer, initialNoiseSeedBuffer.VkBuffer, ByteSize.Of<uint2>());
            command.End();

            // Waits so the seed is on the GPU before the noise passes record and submit their own
            // work.
            pool.Submit().Wait();
        }

        // Intermediate float volume with one mip level; it is used only inside this method and
        // disposed at the end.
        RenderImage initialGTarget = RenderImage.CreateVolumeStorage(_renderer,
            "ScreenspaceVolumetricParticles Worley Noise Initial",
            new VkExtent3D(NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION),
            VkFormat.R32Sfloat,
            1);

        ComputePipelineWrapper sparseWrapper = new(
            storageImages: [initialGTarget],
            depthImages: [],
            intermediateImages: [],
            pointSampledImages: [],
            compShader: ModLibrary.Get<ShaderReference>("GenerateWorleyNoiseCompute"),
            setLayouts: [],
            pushConstantRanges: [],
            framesInFlight: _framesInFlight,
            renderer: _renderer,
            debugName: "ScreenspaceVolumetricParticles.GenerateNoisePass",
            clampSampler: _pointClampSampler,
            repeatSampler: _linearClampSampler,
            stages: VkShaderStageFlags.Compute,
            additionalViews: [],
            buffers: [initialNoiseSeedBuffer.VkBuffer]); // To generate initial seeds.

        // Second pass to turn into the final texture.
        ComputePipelineWrapper postProcessWrapper = new(
            storageImages: [initialGTarget, _worleyNoise3DTarget],
            depthImages: [],
            intermediateImages: [],
            pointSampledImages: [],
            compShader: ModLibrary.Get<ShaderReference>("PostProcessNoiseCompute"),
            setLayouts: [],
            pushConstantRanges: [],
            framesInFlight: _framesInFlight,
            renderer: _renderer,
            debugName: "ScreenspaceVolumetricParticles.PostProcessWorleyNoise",
            clampSampler: _pointClampSampler,
            repeatSampler: _linearClampSampler,
            stages: VkShaderStageFlags.Compute,
            additionalViews: [],
            buffers: [initialNoiseSeedBuffer.VkBuffer]);

        DeviceEx device = _renderer.Device;
        CommandBuffer cmd = device.AllocateCommandBuffer(new VkCommandBufferAllocateInfo
        {
            CommandPool = _renderer.GraphicsAndComputeCommandPool,
            Level = VkCommandBufferLevel.Primary,
        });

        // X and Y come from Utils.GetComputeThreadGroups over the 128x128 face with group size 8,
        // while Z is the full depth of 128, one group per slice.
        int3 groups =
            new int3(Utils.GetComputeThreadGroups(new int2(NOISE_TEXTURE_DIMENSION, NOISE_TEXTURE_DIMENSION),
                    NOISE_COMPUTE_THREAD_GROUP_SIZE),
                NOISE_TEXTURE_DIMENSION);

        cmd.Begin();

        // Initial pass.
        BarrierBatch barriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);
        // Makes the intermediate volume ready for storage writes before the first dispatch.
        barriers.Add(initialGTarget,
                ImageBarrierInfo.Presets.StorageWriteC);
        barriers.SubmitAndFlush(cmd);

        sparseWrapper.BindPipeline(cmd, 0);
        cmd.Dispatch(groups.X, groups.Y, groups.Z);

        // The intermediate becomes readable and the final volume writable before the second pass,
        // so the second dispatch reads the first pass's finished output.
        barriers.Add(initialGTarget,
                ImageBarrierInfo.Presets.StorageReadC);
        barriers.Add(_worleyNoise3DTarget,
                ImageBarrierInfo.Presets.StorageWriteC);
        barriers.SubmitAndFlush(cmd);

        // Post process for final texture.
        postProcessWrapper.BindPipeline(cmd, 0);
        cmd.Dispatch(groups.X, groups.Y, groups.Z);

        // Mips are generated after the post-process writes level 0, filling the 8 levels the noise
        // sampler can reach.
        _worleyNoise3DTarget.GenerateMipmaps(cmd);

        // Leaves the noise volume in a read state for later passes.
        barriers.Add(_worleyNoise3DTarget,
                ImageBarrierInfo.Presets.StorageReadC);
        barriers.SubmitAndFlush(cmd);

        cmd.End();

        VkFence fence = device.CreateFence();
        _renderer.Graphics.Submit(
            waitSemaphores: [],
            waitDstStageMask: [],
            commandBuffers: [cmd],
            signalSemaphores: [],
            fence: fence);

        // Blocking here keeps the temporary wrappers, image and seed buffer alive until the GPU is
        // done with them; they are freed just after.
        device.WaitForFence(fence);
        device.DestroyFence(fence);
        device.FreeCommandBuffers(_renderer.GraphicsAndComputeCommandPool, [cmd]);

        sparseWrapper.Destroy(device);
        postProcessWrapper.Destroy(device);
        initialGTarget.Dispose();
        initialNoiseSeedBuffer.Dispose();
    }

    public MeshDrawInfo RegisterMesh(ParticleMeshReference meshRef)
    {
        // No mesh is drawn; an index count above zero keeps the info valid, so emitters still
        // queue their instance ranges here.
        return new MeshDrawInfo(
            indexCount: 1,
            firstIndex: 0,
            vertexOffset: 0);
    }

    /// <summary>
    /// Only FirstInstance and InstanceCount are kept; the index fields of the command are ignored,
    /// matching RegisterMesh's placeholder mesh.
    /// </summary>
    public void AddDrawCommand(int frameIndex, VkDrawIndexedIndirectCommand command)
    {
        _drawRanges[frameIndex].Add(new int2(command.FirstInstance, command.InstanceCount));
    }

    /// <summary>
    /// Must run before a frame's draw commands are added; otherwise the previous use of that frame
    /// slot leaves its ranges in the list and they are written again.
    /// </summary>
    public void ResetFrame(int frameIndex)
    {
        _drawRanges[frameIndex].Clear();
    }

    /// <summary>
    /// Calls CreateResources again after DestroyResources has released the pipelines, tile buffer
    /// and low-res targets.
    /// </summary>
    public void Rebuild()
    {
        DestroyResources();
        CreateResources();
    }

    /// <summary>
    /// Writes the frame's ranges after the 4-uint header, each with a prefix sum of the counts
    /// before it, and returns the total instance count.
    /// </summary>
    private int WriteRangeBuffer(int frameIndex)
    {
        List<int2> ranges = _drawRanges[frameIndex];
        Span<uint> header = _rangeMaps[frameIndex].AsSpan<uint>();
        Span<GpuEmitterRange> entries = _rangeMaps[frameIndex].Offset(ByteSize.Of<uint>(RANGE_BUFFER_HEADER_UINTS))
            .AsSpan<GpuEmitterRange>();

        // Example: ranges (0,10), (50,5), (100,0) give CumulativeStart 0, 10 and 15, and a total
        // of 15.
        uint cumulative = 0;
        for (int i = 0; i < ranges.Count; i++)
        {
            // Zero-count ranges still get an entry, so entry indices match the order of queued
            // draw commands.
            entries[i] = new GpuEmitterRange
            {
                FirstInstance = (uint)ranges[i].X,
                Count = (uint)ranges[i].Y,
                CumulativeStart = cumulative,
            };
            cumulative += (uint)ranges[i].Y;
        }

        // Header uint 0 is the emitter count and uint 1 the total instance count; an empty list
        // writes 0 and 0 and returns 0.
        header[0] = (uint)ranges.Count;
        header[1] = cumulative;
        return (int)cumulative;
    }
}
