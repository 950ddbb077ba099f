/*
 * Simulates an ocean surface on the GPU as five cascades of FFT wave maps and carries their
 * displacement back to the CPU for height queries. BuildFrameResources sizes every map from the
 * ocean quality setting, builds the compute pipelines, then zeroes the maps and the readback
 * buffers. The pass methods record spectrum generation, spectrum evolution, a horizontal and a
 * vertical FFT pass, post-processing and mip generation, each ending in barriers over all
 * cascades, and all of them push one shared FFTData struct that is edited between binds.
 * Displacement mip 0 and the max-displacement buffer are copied into per-frame device-local
 * buffers, then on the compute queue into host-visible buffers that ReadBackMaxDisplacement,
 * SampleDisplacement and FindWaveHeight read. Rebuild recreates everything that depends on the map
 * size, while the max-displacement buffers live from the constructor to Dispose.
 */
using System;
using System.Linq;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using DORDEREN.Atmosphere.Rendering;
using DORDEREN.Rendering.Water.Rendering;
using DORDEREN.Rendering.Water.Rendering.ShaderStructs;
using static DORDEREN.Rendering.Water.Rendering.GaussianNoiseUtils;
using RenderCore;

namespace DORDEREN.Rendering.Water.Rendering
{
    public partial class OceanFFT : IDisposable
    {
        /// <summary>
        /// Five cascades, because Count is the fifth member of FFTRenderResourceType. Every
        /// per-cascade array below has this many entries, and each dispatch uses it as its Z size,
        /// one slice per cascade.
        /// </summary>
        public const int OCEAN_CASCADE_COUNT = (int)FFTRenderResourceType.Count;
        /// <summary>
        /// Number of frames in flight, fixed at construction. It sets how many per-frame staging
        /// buffers exist and the readback ring length of _frameCount + 1, so Rebuild can reuse the
        /// arrays the constructor sized from it.
        /// </summary>
        int _frameCount;
        Renderer _renderer = null!;

        /// <summary>
        /// Both samplers come from the caller and are never destroyed here; every compute pipeline
        /// receives them.
        /// </summary>
        VkSampler _pointClampSampler;
        VkSampler _linearClampSampler;

        // resource
        RenderCore.SimpleVkTexture _gaussianNoiseTexture = null!;
        /// <summary>
        /// View over the Gaussian noise texture, handed to the spectrum-generation pipeline as an
        /// additional view. It is destroyed with the texture in DestroyFrameResources.
        /// </summary>
        VkImageView _gaussianNoiseView;

        /// <summary>
        /// BuildFrameResources creates all five pipelines and DestroyFrameResources destroys them.
        /// Each pipeline shares the same push-constant range, and each is built with _frameCount
        /// frames in flight.
        /// </summary>
        ComputePipelineWrapper _generateSpectrumsPipeline = null!;
        ComputePipelineWrapper _evolveSpectrumPipeline = null!;
        ComputePipelineWrapper _fftPipeline = null!;
        ComputePipelineWrapper _postFftPipeline = null!;
        ComputePipelineWrapper _mipMapsPipeline = null!;

        DescriptorSetLayoutEx _fftDataDescriptorSetLayout = null!;
        DescriptorSetLayoutEx _mipsDescriptorSetLayout = null!;
        /// <summary>
        /// _fftDataDescriptorSet is bound by the generate, evolve, FFT and post-FFT passes, and
        /// _mipsDescriptorSet only by the compute mip pass.
        /// </summary>
        VkDescriptorSet _fftDataDescriptorSet;
        VkDescriptorSet _mipsDescriptorSet;

        /// <summary>
        /// These pools are destroyed directly through the device in DestroyFrameResources.
        /// </summary>
        DescriptorPoolEx _fftDescriptorPool = null!;
        DescriptorPoolEx _mipsDescriptorPool = null!;

        // resource handles
        RenderImage[] _spectrums = null!;
        /// <summary>
        /// Together with _spectrums, these arrays hold one image per cascade. Displacement,
        /// derivative, slope and shading maps are _fftSize square with _fftMipLevels mips;
        /// spectrums keep a single mip.
        /// </summary>
        RenderImage[] _displacements = null!;
        RenderImage[] _derivatives = null!;
        RenderImage[] _slopes = null!;
        RenderImage[] _shadingData = null!;

        /// <summary>
        /// One range covering the whole FFTData struct for the compute stage. Every pipeline takes
        /// this range, so any pass can push the full struct.
        /// </summary>
        readonly VkPushConstantRange _fftPushConstantRange;
        /// <summary>
        /// Shared mutable push-constant state. inverseFFT is set once in the constructor, while
        /// precisionSplitTime, verticalFFTPass, startMipLevel and endMipLevel are overwritten just
        /// before the bind that needs them. Any other field a pass reads still holds whatever an
        /// earlier pass left there.
        /// </summary>
        FFTData _fftPushConstant;

        /// <summary>
        /// Byte size of each displacement staging and readback buffer, set in
        /// CreateDisplacementReadBackBuffers from _fftSize.
        /// </summary>
        ByteSize _readBackBufferSize;
        /// <summary>
        /// The state ClearMaps leaves the maps in: General layout, readable and writable from
        /// compute, vertex, tessellation-evaluation and fragment shaders.
        /// </summary>
        static readonly ImageBarrierInfo OceanSampledState = new(
            VkImageLayout.General,
            VkAccessFlags2.ShaderRead | VkAccessFlags2.ShaderWrite,
            VkPipelineStageFlags2.ComputeShader | VkPipelineStageFlags2.FragmentShader | VkPipelineStageFlags2.TessellationEvaluationShader | VkPipelineStageFlags2.VertexShader
        );
        /// <summary>
        /// The state the displacement images are moved to before PrepareReadBackData copies mip 0
        /// out of them: General layout, read by transfer.
        /// </summary>
        static readonly ImageBarrierInfo DisplacementReadbackState = new(
            VkImageLayout.General,
            VkAccessFlags2.TransferRead,
            VkPipelineStageFlags2.Transfer
        );
        /// <summary>
        /// _fftSize is the texel edge length taken from the quality setting. _fftMipLevels is the
        /// truncated log2 of it plus one, so 256 gives 9 levels, down to 1 by 1.
        /// </summary>
        int _fftSize;
        int _fftMipLevels;
        /// <summary>
        /// Cascade i tiles SmallestCascadeSize * CascadeToCascadeScaleFactor^i world units, which
        /// gives 2, 28, 392, 5488 and 76832 for the five cascades.
        /// </summary>
        public static readonly float SmallestCascadeSize = 2f;
        public static readonly float CascadeToCascadeScaleFactor = 14f;

        const int SPECTRUM_GROUP_DIMENSION = 8; // needs to match with compute shader
        const int MIP_MAP_GROUP_DIMENSION = 16;
        /// <summary>
        /// FindWaveHeight takes at most 40 samples and stops once the horizontal error is within
        /// 0.02.
        /// </summary>
        const int MAX_WAVE_QUERY_ITERATIONS = 40;
        const float WAVE_QUERY_PRECISION_M = 0.02f;
        /// <summary>
        /// Mip levels written by one compute mip pass: log2(16) = 4.
        /// </summary>
        static readonly int MipLevelsPerPass = int.Log2(MIP_MAP_GROUP_DIMENSION);
        /// <summary>
        /// The noise texture and the spectrums use two half channels. The other maps use four half
        /// channels, 8 bytes per texel, which the readback size and ReadDisplacementTexel's
        /// indexing assume.
        /// </summary>
        const VkFormat _twoChannelFormat = VkFormat.R16G16Sfloat;
        const VkFormat _fourChannelFormat = VkFormat.R16G16B16A16Sfloat;

        #region Displacement Readback

        /// <summary>
        /// Compute-pool handle whose per-frame command buffers PerformReadBack records into. It is
        /// acquired at the end of BuildFrameResources and released in DestroyFrameResources.
        /// </summary>
        CommandBufferPool.CommandBufferPoolHandle _asyncComputeHandle;
        /// <summary>
        /// Host-visible ring of _frameCount + 1 slots with one buffer per cascade, stored at slot *
        /// 5 + cascade. Each buffer is mapped once at creation, and SampleDisplacementCascade reads
        /// it through the mapping.
        /// </summary>
        MappedMemory[] _displacementReadBackMemoryArray = null!;
        BufferEx[] _displacementReadbackBufferArray = null!;
        /// <summary>
        /// Device-local staging with one buffer per frame and cascade, at frameIndex * 5 + cascade.
        /// PrepareReadBackData fills these from the images, and PerformReadBack copies them into
        /// the ring.
        /// </summary>
        BufferEx[] _displacementLocalArray = null!;
        /// <summary>
        /// _displacementWriteSlot is the ring slot receiving the next copy. _displacementStableSlot
        /// is the slot after it, modulo the ring length, which is the slot written longest ago;
        /// sampling reads only that slot.
        /// </summary>
        int _displacementWriteSlot;
        int _displacementStableSlot;

        // MaxDisplacementBuffer: 5 float bit-representations read back into _maxDisplacementReadBackMemoryArray.
        BufferEx _maxDisplacementBuffer;
        /// <summary>
        /// Device-local storage buffer holding five uints, one float bit pattern per cascade. It is
        /// created once in the constructor and survives Rebuild.
        /// </summary>
        public BufferEx MaxDisplacementBuffer => _maxDisplacementBuffer;
        /// <summary>
        /// Per-frame copies of the max-displacement buffer. PrepareMaxDisplacementReadBack fills
        /// the device-local one, PerformReadBack copies it to the host-visible one, and
        /// ReadBackMaxDisplacement reads that host-visible copy.
        /// </summary>
        BufferEx[] _maxDisplacementLocalArray = null!;
        BufferEx[] _maxDisplacementReadbackArray = null!;
        MappedMemory[] _maxDisplacementReadBackMemoryArray = null!;

        /// <summary>
        /// Three barriers over the whole max-displacement buffer. They are built once, after the
        /// buffer exists, since each one captures its handle.
        /// </summary>
        VkBufferMemoryBarrier2 _maxDisplacementPreFillBarrier;
        VkBufferMemoryBarrier2 _maxDisplacementFillToComputeBarrier;
        VkBufferMemoryBarrier2 _maxDisplacementComputeToReadBarrier;

        const int MAX_DISPLACEMENT_BINDING = 5;
        /// <summary>
        /// Five uints, which is 20 bytes.
        /// </summary>
        static readonly ByteSize MaxDisplacementBufferSize = ByteSize.Of<uint>((ElementCount)(int)FFTRenderResourceType.Count);

        /// <summary>
        /// Sum of the five per-cascade values from the host buffer of the frame index last passed
        /// to PerformReadBack. It is 0 until a copy lands, because those buffers start zeroed.
        /// </summary>
        public float MeasuredMaxDisplacement { get; private set; }

        /// <summary>
        /// Of these members only Count is read here, as the number of cascades and the length of
        /// every per-cascade array.
        /// </summary>
        public enum FFTRenderResourceType
        {
            Spectrum,
            Displacement,
            Derivatives,
            Slopes,
            ShadingData,
            Count,
        }
        public enum FFTMipMappingResourceType
        {
            Displacement,
            Slopes,
            ShadingData,
            Count,
        }

        #endregion
        /// <summary>
        /// Rebuild swaps in new arrays and disposes the images held by the old ones, so callers
        /// must fetch these properties again after it.
        /// </summary>
        public RenderImage[] Displacements => _displacements;
        public RenderImage[] Slopes => _slopes;
        public RenderImage[] ShadingData => _shadingData;

        /// <summary>
        /// The constructor sizes the readback arrays once for the fixed frame count. It creates the
        /// max-displacement buffer and its barriers before BuildFrameResources creates everything
        /// that depends on _fftSize.
        /// </summary>
        public OceanFFT(Renderer renderer,
                        int inFrameCount,
                        VkSampler pointClampSampler,
                        VkSampler linearClampSampler,
                        VkSampler linearRepeatAnisotropicSampler)
        {
            _renderer = renderer;
            _frameCount = inFrameCount;
            _pointClampSampler = pointClampSampler;
            _linearClampSampler = linearClampSampler;
            _fftPushConstantRange = new VkPushConstantRange
            {
                StageFlags = VkShaderStageFlags.Compute,
                Offset = ByteSize.Zero,
                Size = ByteSize.Of<FFTData>()
            };
            _fftPushConstant = new FFTData();
            // Nothing here resets inverseFFT, so every dispatch pushes it as 1.
            _fftPushConstant.inverseFFT = 1;

            // The ring needs _frameCount + 1 slots per cascade, and the staging needs one buffer
            // per frame per cascade. With 2 frames that is 15 readback buffers and 10 staging
            // buffers.
            _displacementReadbackBufferArray = new BufferEx[(int)FFTRenderResourceType.Count * (_frameCount + 1)];
            _displacementLocalArray = new BufferEx[(int)FFTRenderResourceType.Count * _frameCount];
            _displacementReadBackMemoryArray = new MappedMemory[(int)FFTRenderResourceType.Count * (_frameCount + 1)];
            CreateMaxDisplacementBuffer();
            BuildFrameResources();
        }
        /// <summary>
        /// Destroys and recreates every size-dependent resource from the current settings. The
        /// max-displacement buffers and the sampler references are kept.
        /// </summary>
        public void Rebuild() // to be used after a reset for things like quality level change
        {
            DestroyFrameResources();
            BuildFrameResources();
        }

        public void BuildFrameResources()
        {
            // The quality value is used directly as the texture edge length. Math.Log2 is
            // truncated, so 256 gives 9 levels and a non-power-of-two such as 300 also gives 9.
            _fftSize = (int)GameSettings.Current.Graphics.OceanSimQuality;
            _fftMipLevels = (int)Math.Log2(_fftSize) + 1;
            (_gaussianNoiseTexture, _gaussianNoiseView) = CreateGaussianNoiseTexture(_renderer, _fftSize);

            // A fresh array is made per build, so references to the previous arrays keep pointing
            // at images that DestroyFrameResources disposed.
            _spectrums = new RenderImage[(int)FFTRenderResourceType.Count];
            _displacements = new RenderImage[(int)FFTRenderResourceType.Count];
            _derivatives = new RenderImage[(int)FFTRenderResourceType.Count];
            _slopes = new RenderImage[(int)FFTRenderResourceType.Count];
            _shadingData = new RenderImage[(int)FFTRenderResourceType.Count];

            // The spectrum images get one mip and one layer, so only the other four map kinds
            // carry a mip chain.
            VkExtent2D size = new(_fftSize, _fftSize);
            for (int i = 0; i < (int)FFTRenderResourceType.Count; i++)
            {
                _spectrums[i] = RenderImage.CreateColorStorage(_renderer, $"Ocean FFT Spectrum {i}", size, _twoChannelFormat, 1, 1);
                _displacements[i] = RenderImage.CreateColorStorage(_renderer, $"Ocean FFT Displacement {i}", size, _fourChannelFormat, inMipLevels: _fftMipLevels);
                _derivatives[i] = RenderImage.CreateColorStorage(_renderer, $"Ocean FFT Derivatives {i}", size, _fourChannelFormat, inMipLevels: _fftMipLevels);
                _slopes[i] = RenderImage.CreateColorStorage(_renderer, $"Ocean FFT Slopes {i}", size, _fourChannelFormat, inMipLevels: _fftMipLevels);
                _shadingData[i] = RenderImage.CreateColorStorage(_renderer, $"Ocean FFT Shading Data {i}", size, _fourChannelFormat, inMipLevels: _fftMipLevels);
            }

            // This runs before the pipelines below, which take _fftDataDescriptorSetLayout as
            // their set layout.
            CreateFftDescriptors();

            // Spectrum generation gets the Gaussian noise through additionalViews. No images are
            // listed in its other image slots.
            _generateSpectrumsPipeline = new ComputePipelineWrapper(
                storageImages: [], depthImages: [], intermediateImages: [], pointSampledImages: [],
                compShader: ModLibrary.Get<ShaderReference>("GenerateSpectrumCompute"),
                setLayouts: [_fftDataDescriptorSetLayout],
                pushConstantRanges: [_fftPushConstantRange],
                framesInFlight: _frameCount,
                renderer: _renderer,
                debugName: "OceanRenderer._generateSpectrumsPipeline",
                clampSampler: _pointClampSampler,
                repeatSampler: _linearClampSampler,
                stages: VkShaderStageFlags.Compute,
                additionalViews: [_gaussianNoiseView]);

            // Evolution lists the spectrum images as intermediate images, unlike the other
            // pipelines.
            _evolveSpectrumPipeline = new ComputePipelineWrapper(
                storageImages: [],
                depthImages: [],
                intermediateImages: [.. _spectrums],
                pointSampledImages: [],
                compShader: ModLibrary.Get<ShaderReference>("EvolveSpectrumCompute"),
                setLayouts: [_fftDataDescriptorSetLayout],
                pushConstantRanges: [_fftPushConstantRange],
                framesInFlight: _frameCount,
                renderer: _renderer,
                debugName: "OceanRenderer._evolveSpectrumPipeline",
                clampSampler: _pointClampSampler,
                repeatSampler: _linearClampSampler,
                stages: VkShaderStageFlags.Compute);

            // A local copy of _fftSize, so its address can go into the specialization data. It and
            // specializationEntry are stack locals, so the pointers in specializationInfo stay
            // valid only until this method returns; the pipeline is therefore built inside the
            // same block.
            int fftSize = _fftSize;
            // Specialization constant 0 of the FFT shader receives the transform length as a
            // single int.
            VkSpecializationMapEntry specializationEntry = new()
            {
                ConstantID = 0,
                Offset = ByteSize.Zero,
                Size = ByteSize.Of<int>()
            };
            unsafe
            {
                // One entry mapping the whole 4-byte data block to constant 0.
                VkSpecializationInfo specializationInfo = new()
                {
                    MapEntryCount = 1,
                    MapEntries = &specializationEntry,
                    DataSize = ByteSize.Of<int>(),
                    Data = &fftSize // pointer to /actual data/
                };

                // This is the only pipeline that bakes _fftSize into the shader, so a size change
                // needs the rebuild that Rebuild performs.
                _fftPipeline = new ComputePipelineWrapper(
                    storageImages: [],
                    depthImages: [],
                    intermediateImages: [],
                    pointSampledImages: [],
                    compShader: ModLibrary.Get<ShaderReference>("FFTCompute"),
                    setLayouts: [_fftDataDescriptorSetLayout],
                    pushConstantRanges: [_fftPushConstantRange],
                    framesInFlight: _frameCount,
                    renderer: _renderer,
                    debugName: "OceanRenderer.fftPipeline",
                    clampSampler: _pointClampSampler,
                    repeatSampler: _linearClampSampler,
                    stages: VkShaderStageFlags.Compute,
                    specializationInfo: specializationInfo);
            }

            // Post-processing uses the same set layout and push range as the FFT passes.
            _postFftPipeline = new ComputePipelineWrapper(
                storageImages: [],
                depthImages: [],
                intermediateImages: [],
                pointSampledImages: [],
                compShader: ModLibrary.Get<ShaderReference>("PostProcessFFTCompute"),
                setLayouts: [_fftDataDescriptorSetLayout],
                pushConstantRanges: [_fftPushConstantRange],
                framesInFlight: _frameCount,
                renderer: _renderer,
                debugName: "OceanRenderer._postFftPipeline",
                clampSampler: _pointClampSampler,
                repeatSampler: _linearClampSampler,
                stages: VkShaderStageFlags.Compute);

            // ClearMaps needs the images created above, and CreateDisplacementReadBackBuffers
            // needs _fftSize. The compute handle is acquired last.
            CreateMipMappingPipeline();
            CreateDisplacementReadBackBuffers();
            ClearMaps();
            _asyncComputeHandle = _renderer.ComputeCommandBufferPool.AcquireHandle();
        }
        /// <summary>
        /// The maps start at zero, flat water, as the read-back buffers do: what samples them before
        /// (or without) the passes writing them reads no waves.
        /// </summary>
        unsafe void ClearMaps()
        {
            // One-shot pool with one primary command buffer. Submit().Wait() at the end blocks
            // until the clears finish, so the maps are zero before any frame uses them.
            using var pool = _renderer.Allocator.CreateStagingPool(_renderer.GraphicsAndCompute, 1, VkCommandBufferLevel.Primary);
            var commandBuffer = pool.NextCommandBuffer();
            commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
            // Spectrums are not in this list, so they are not cleared here.
            RenderImage[][] maps = [_displacements, _derivatives, _slopes, _shadingData];
            // Five barrier slots on the stack, exactly one map set. Flushing after each set keeps
            // the batch from overfilling.
            var barriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[OCEAN_CASCADE_COUNT]);
            // The default VkClearColorValue is zero in every channel.
            VkClearColorValue zero = default;
            foreach (var map in maps)
            {
                // Each set is transitioned to OceanSampledState, whose layout is General, and
                // submitted before the clears, which name General as the current layout. The maps
                // stay in that state afterwards.
                AddCascadeBarriers(ref barriers, map, in OceanSampledState);
                barriers.SubmitAndFlush(commandBuffer);
                foreach (var image in map)
                    commandBuffer.ClearColorImage(image.Image, VkImageLayout.General, &zero, new ReadOnlySpan<VkImageSubresourceRange>(image.SubresourceRange));
            }
            commandBuffer.End();
            pool.Submit().Wait();
        }
        void CreateDisplacementReadBackBuffers()
        {
            // The size is texels times four halves; a 256 map gives 256 * 256 * 8 = 524288 bytes
            // per buffer.
            _readBackBufferSize = _fftSize * _fftSize * ByteSize.Of<Half>((ElementCount)4);

            // readback ring: N+1 slot
            for (int i = 0; i < (int)FFTRenderResourceType.Count * (_frameCount + 1); i++)
            {
                // Host-visible and host-coherent, so the CPU reads through the mapping without an
                // explicit invalidate.
                _displacementReadbackBufferArray[i] = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
                {
                    Name = "OceanRenderer._displacementReadbackBufferArray" + i,
                    BufferUsage = VkBufferUsageFlags.TransferDst,
                    BufferSize = _readBackBufferSize,
                    AllocRequiredProperties = VkMemoryPropertyFlags.HostCoherent | VkMemoryPropertyFlags.HostVisible
                });
                // Each buffer stays mapped until DestroyFrameResources unmaps it.
                _displacementReadBackMemoryArray[i] = _displacementReadbackBufferArray[i].Map();
                // Zeroed so that sampling before the first copy lands reads flat water.
                _displacementReadBackMemoryArray[i].AsSpan<byte>().Fill(0);
            }
            for (int i = 0; i < (int)FFTRenderResourceType.Count * _frameCount; i++)
            {
                // Usable as transfer source and destination: it receives the image copy and the
                // zero fill, and feeds the copy into the ring.
                _displacementLocalArray[i] = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
                {
                    Name = "OceanRenderer._displacementLocalArray" + i,
                    BufferUsage = VkBufferUsageFlags.TransferSrc | VkBufferUsageFlags.TransferDst,
                    BufferSize = _readBackBufferSize,
                    AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
                });
            }
            // Records a zero fill of every staging buffer, over the full readback size.
            ZeroFillBuffers(_displacementLocalArray, _readBackBufferSize);
        }
        void CreateMaxDisplacementBuffer()
        {
            // The buffer allows storage access plus transfer in both directions, so shaders can
            // write it and it can be filled and copied out.
            _maxDisplacementBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "OceanFFT._maxDisplacementBuffer",
                BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.TransferSrc,
                BufferSize = MaxDisplacementBufferSize,
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            });
            // The pre-fill barrier orders earlier compute and transfer reads before a transfer
            // write. The fill-to-compute barrier orders that write before shader reads and writes.
            // The compute-to-read barrier orders shader writes before compute reads and transfer
            // reads.
            _maxDisplacementPreFillBarrier = CreateMaxDisplacementBarrier(VkPipelineStageFlags2.ComputeShader | VkPipelineStageFlags2.Transfer, VkAccessFlags2.TransferRead | VkAccessFlags2.ShaderRead, VkPipelineStageFlags2.Transfer, VkAccessFlags2.TransferWrite);
            _maxDisplacementFillToComputeBarrier = CreateMaxDisplacementBarrier(VkPipelineStageFlags2.Transfer, VkAccessFlags2.TransferWrite, VkPipelineStageFlags2.ComputeShader, VkAccessFlags2.ShaderRead | VkAccessFlags2.ShaderWrite);
            _maxDisplacementComputeToReadBarrier = CreateMaxDisplacementBarrier(VkPipelineStageFlags2.ComputeShader, VkAccessFlags2.ShaderWrite, VkPipelineStageFlags2.ComputeShader | VkPipelineStageFlags2.Transfer, VkAccessFlags2.TransferRead | VkAccessFlags2.ShaderRead);
            // One staging buffer and one host buffer per frame in flight, indexed by frameIndex.
            _maxDisplacementLocalArray = new BufferEx[_frameCount];
            _maxDisplacementReadbackArray = new BufferEx[_frameCount];
            _maxDisplacementReadBackMemoryArray = new MappedMemory[_frameCount];

            for (int i = 0; i < _frameCount; i++)
            {
                _maxDisplacementLocalArray[i] = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
                {
                    Name = "OceanFFT._maxDisplacementLocalArray" + i,
                    BufferUsage = VkBufferUsageFlags.TransferSrc | VkBufferUsageFlags.TransferDst,
                    BufferSize = MaxDisplacementBufferSize,
                    AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
                });
                _maxDisplacementReadbackArray[i] = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
                {
                    Name = "OceanFFT._maxDisplacementReadbackArray" + i,
                    BufferUsage = VkBufferUsageFlags.TransferDst,
                    BufferSize = MaxDisplacementBufferSize,
                    AllocRequiredProperties = VkMemoryPropertyFlags.HostCoherent | VkMemoryPropertyFlags.HostVisible
                });
                // Each host buffer is mapped for the object's lifetime and unmapped only in
                // Dispose.
                _maxDisplacementReadBackMemoryArray[i] = _maxDisplacementReadbackArray[i].Map();

                // all barries are fully appliable after first frame
                _maxDisplacementReadBackMemoryArray[i].AsSpan<uint>().Fill(0);
            }
            ZeroFillBuffers(_maxDisplacementLocalArray, MaxDisplacementBufferSize);
        }
        /// <summary>
        /// Records one FillBuffer of value 0 over the first size bytes of each buffer, using a
        /// one-time command buffer from a staging pool that is disposed when the method returns.
        /// </summary>
        void ZeroFillBuffers(BufferEx[] buffers, ByteSize size)
        {
            using Ellatix.VulkanApi.Abstractions.StagingPool pool = _renderer.Allocator.CreateStagingPool(_renderer.GraphicsAndCompute);
            CommandBuffer commandBuffer = pool.NextCommandBuffer();

            commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
            for (int i = 0; i < buffers.Length; i++)
                commandBuffer.FillBuffer(buffers[i].VkBuffer, ByteSize.Zero, size, 0);
            commandBuffer.End();
        }
        /// <summary>
        /// Each barrier covers the whole buffer from offset 0. Both queue family indices are
        /// ignored, so no ownership transfer takes place.
        /// </summary>
        VkBufferMemoryBarrier2 CreateMaxDisplacementBarrier(
            VkPipelineStageFlags2 srcStage,
            VkAccessFlags2 srcAccess,
            VkPipelineStageFlags2 dstStage,
            VkAccessFlags2 dstAccess) => new()
            {
                SrcStageMask = srcStage,
                SrcAccessMask = srcAccess,
                DstStageMask = dstStage,
                DstAccessMask = dstAccess,
                SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                Buffer = _maxDisplacementBuffer.VkBuffer,
                Offset = ByteSize.Zero,
                Size = MaxDisplacementBufferSize
            };
        /// <summary>
        /// Adds exactly five barriers, one per cascade. inImages needs at least five entries, and
        /// the batch needs room for five.
        /// </summary>
        static void AddCascadeBarriers(ref BarrierBatch inBatch, RenderImage[] inImages, in ImageBarrierInfo inState)
        {
            for (int i = 0; i < (int)FFTRenderResourceType.Count; i++)
                inBatch.Add(inImages[i], inState);
        }
        /// <summary>
        /// Copies the whole max-displacement buffer into this frame's staging buffer. It relies on
        /// _maxDisplacementComputeToReadBarrier having been recorded first, as PerformFFT does,
        /// since that barrier includes transfer reads.
        /// </summary>
        void PrepareMaxDisplacementReadBack(CommandBuffer inCommandBuffer, int frameIndex)
        {
            var maxDisplacementCopy = new VkBufferCopy
            {
                SrcOffset = ByteSize.Zero,
                DstOffset = ByteSize.Zero,
                Size = MaxDisplacementBufferSize
            };
            inCommandBuffer.CopyBuffer(_maxDisplacementBuffer.VkBuffer, _maxDisplacementLocalArray[frameIndex].VkBuffer, maxDisplacementCopy);
        }
        void PrepareReadBackData(CommandBuffer inCommandBuffer, int frameIndex, ref BarrierBatch inBarriers)
        {
            // Only mip 0, the full _fftSize square. Row length and image height of 0 mean the rows
            // are tightly packed, which gives the 8-bytes-per-texel layout that
            // ReadDisplacementTexel indexes.
            var copyDesc = new VkBufferImageCopy
            {
                BufferOffset = ByteSize.Zero,
                BufferRowLength = 0,
                BufferImageHeight = 0,
                ImageSubresource = new VkImageSubresourceLayers
                {
                    AspectMask = VkImageAspectFlags.Color,
                    MipLevel = 0,
                    BaseArrayLayer = 0,
                    LayerCount = 1
                },
                ImageOffset = new VkOffset3D { X = 0, Y = 0, Z = 0 },
                ImageExtent = new VkExtent3D { Width = _fftSize, Height = _fftSize, Depth = 1 }
            };

            using (inCommandBuffer.TagRegion(Profiler.GpuTag.OceanReadbackPrepare))
            {
                // Moves all five displacement images to the transfer-read state and flushes the
                // batch before the copies are recorded.
                AddCascadeBarriers(ref inBarriers, _displacements, in DisplacementReadbackState);
                inBarriers.SubmitAndFlush(inCommandBuffer);

                for (int i = 0; i < (int)FFTRenderResourceType.Count; i++)
                {
                    // Cascade i goes to staging buffer frameIndex * 5 + i. The images are left in
                    // DisplacementReadbackState.
                    inCommandBuffer.CopyImageToBuffer(_displacements[i].Image, VkImageLayout.General,
                        _displacementLocalArray[frameIndex * (int)FFTRenderResourceType.Count + i].VkBuffer, copyDesc);
                }
            }
        }
        /// <summary>
        /// First reads the max displacement from this frame's host buffer, which holds the result
        /// of an earlier submission for the same frameIndex. The readback slots advance only when
        /// readDisplacements is set. With 2 frames and a ring of 3, the write slot goes 1, 2, 0
        /// while the stable slot goes 2, 0, 1, so the slot being read was written two advances
        /// earlier. Then the copies are recorded and submitted on the compute queue.
        /// </summary>
        public unsafe void PerformReadBack(int frameIndex, bool readDisplacements)
        {
            MeasuredMaxDisplacement = ReadBackMaxDisplacement(frameIndex);

            if (readDisplacements)
            {
                _displacementWriteSlot = (_displacementWriteSlot + 1) % (_frameCount + 1);
                _displacementStableSlot = (_displacementWriteSlot + 1) % (_frameCount + 1);
            }
            CommandBuffer commandBuffer = _asyncComputeHandle.CommandBuffer(frameIndex);
            commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
            using (commandBuffer.TagRegion(Profiler.GpuTag.OceanReadback))
            {
                // One barrier for the max-displacement host buffer, plus one per cascade when
                // displacements are copied: 1 or 6 in total.
                int barrierCount = readDisplacements ? 1 + (int)FFTRenderResourceType.Count : 1;
                VkBufferMemoryBarrier2* barrierArr = stackalloc VkBufferMemoryBarrier2[barrierCount];
                // A copy-to-copy write-after-write barrier on the destination, which orders this
                // copy after an earlier copy into the same buffer.
                barrierArr[0] = new VkBufferMemoryBarrier2
                {
                    SrcStageMask = VkPipelineStageFlags2.Copy,
                    SrcAccessMask = VkAccessFlags2.TransferWrite,
                    DstStageMask = VkPipelineStageFlags2.Copy,
                    DstAccessMask = VkAccessFlags2.TransferWrite,
                    Buffer = _maxDisplacementReadbackArray[frameIndex].VkBuffer,
                    Offset = ByteSize.Zero,
                    Size = MaxDisplacementBufferSize,
                    SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                };
                if (readDisplacements)
                {
                    for (int i = 0; i < (int)FFTRenderResourceType.Count; i++)
                    {
                        // The same write-after-write ordering, applied to each cascade's buffer in
                        // the slot about to be written.
                        barrierArr[1 + i] = new VkBufferMemoryBarrier2
                        {
                            SrcStageMask = VkPipelineStageFlags2.Copy,
                            SrcAccessMask = VkAccessFlags2.TransferWrite,
                            DstStageMask = VkPipelineStageFlags2.Copy,
                            DstAccessMask = VkAccessFlags2.TransferWrite,
                            Buffer = _displacementReadbackBufferArray[(int)FFTRenderResourceType.Count * _displacementWriteSlot + i].VkBuffer,
                            Offset = ByteSize.Zero,
                            Size = _readBackBufferSize,
                            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                        };
                    }
                }
                VkDependencyInfo readBackDependencyInfo = new VkDependencyInfo
                {
                    BufferMemoryBarrierCount = barrierCount,
                    BufferMemoryBarriers = barrierArr
                };
                commandBuffer.PipelineBarrier2(ref readBackDependencyInfo);
            
                var maxDisplacementCopy = new VkBufferCopy
                {
                    SrcOffset = ByteSize.Zero,
                    DstOffset = ByteSize.Zero,
                    Size = MaxDisplacementBufferSize
                };
                // Moves what PrepareMaxDisplacementReadBack staged for this frame into the
                // host-visible buffer that ReadBackMaxDisplacement reads on a later call.
                commandBuffer.CopyBuffer(_maxDisplacementLocalArray[frameIndex].VkBuffer, _maxDisplacementReadbackArray[frameIndex].VkBuffer, maxDisplacementCopy);
                if (readDisplacements)
                {
                    var displacementCopy = new VkBufferCopy
                    {
                        SrcOffset = ByteSize.Zero,
                        DstOffset = ByteSize.Zero,
                        Size = _readBackBufferSize
                    };
                    for (int i = 0; i < (int)FFTRenderResourceType.Count; i++)
                    {
                        // Staging buffer frameIndex * 5 + i goes to ring buffer writeSlot * 5 + i,
                        // never to the stable slot being sampled.
                        commandBuffer.CopyBuffer(_displacementLocalArray[frameIndex * (int)FFTRenderResourceType.Count + i].VkBuffer,
                            _displacementReadbackBufferArray[(int)FFTRenderResourceType.Count * _displacementWriteSlot + i].VkBuffer, displacementCopy);
                    }
                }
            }
            commandBuffer.End();
            // The empty arrays passed here are the wait and signal lists, so any ordering against
            // the graphics work that filled the staging buffers is up to the caller.
            _renderer.ComputeCommandBufferPool.Submit(_asyncComputeHandle, _renderer.Compute, frameIndex, [], []);
        }
        /// <summary>
        /// Reinterprets each of the five uints as float bits and sums them. It reads host memory
        /// directly, so it returns zeros until a copy for this frame index has landed.
        /// </summary>
        float ReadBackMaxDisplacement(int frameIndex)
        {
            Span<uint> maxDisplacementSpan = _maxDisplacementReadBackMemoryArray[frameIndex].AsSpan<uint>();
            float maxDisplacement = 0;
            for (int i = 0; i < (int)FFTRenderResourceType.Count; i++)
            {
                maxDisplacement += BitConverter.UInt32BitsToSingle(maxDisplacementSpan[i]);
            }
            return maxDisplacement;
        }
        /// <summary>
        /// Index 2 gives 2 * 14^2 = 392.
        /// </summary>
        public static double GetCascadeSize(int index)
        {
            return SmallestCascadeSize * Math.Pow(CascadeToCascadeScaleFactor, index);
        }
        /// <summary>
        /// C# % keeps the sign of the dividend, so -1 % 256 is -1 and gets shifted to 255, while
        /// 256 % 256 gives 0.
        /// </summary>
        int WrapIndex(int value, int size)
        {
            int i = value % size;
            return i < 0 ? i + size : i;
        }

        // Raw half → double displacement at an integer texel.
        double3 ReadDisplacementTexel(int tx, int ty, Span<Half> data)
        {
            // Row-major texel index with four halves per texel. Only the first three channels are
            // read, as x, y and z.
            int idx = ty * _fftSize + tx;
            int b = idx * 4;
            float r = (float)data[b];
            float g = (float)data[b + 1];
            float b2 = (float)data[b + 2];
            return new double3(r, g, b2);
        }
        /// <summary>
        /// Bilinear filtering with wrap-around. For example, with size 256 and uv.X = 0.001,
        /// texFsize = -0.244, texF = -1 and the blend is 0.756, so texels 255 and 0 are mixed. A uv
        /// of 1.0 gives 255.5, which blends 255 and 0 evenly.
        /// </summary>
        double3 SampleDisplacementCascade(double2 uv, int index) // bilinear with wrap-around
        {
            // Only the stable ring slot is read, so the data comes from a completed copy rather
            // than from the slot currently being written.
            Span<Half> data = _displacementReadBackMemoryArray[_displacementStableSlot * (int)FFTRenderResourceType.Count + index].AsSpan<Half>();
            // The 0.5 shift puts texel centres at whole coordinates, so a uv at a texel centre
            // returns that texel unblended.
            double texFsize = uv.X * _fftSize - 0.5;
            double texGsize = uv.Y * _fftSize - 0.5;
            int texF = (int)Math.Floor(texFsize);
            int texG = (int)Math.Floor(texGsize);
            double blendUnitX = texFsize - texF;
            double blendUnitY = texGsize - texG;

            int tx0 = WrapIndex(texF, _fftSize);
            int ty0 = WrapIndex(texG, _fftSize);
            int tx1 = WrapIndex(texF + 1, _fftSize);
            int ty1 = WrapIndex(texG + 1, _fftSize);

            double3 d00 = ReadDisplacementTexel(tx0, ty0, data);
            double3 d10 = ReadDisplacementTexel(tx1, ty0, data);
            double3 d01 = ReadDisplacementTexel(tx0, ty1, data);
            double3 d11 = ReadDisplacementTexel(tx1, ty1, data);

            double3 lerpX0 = d00 + blendUnitX * (d10 - d00);
            double3 lerpX1 = d01 + blendUnitX * (d11 - d01);
            return lerpX0 + blendUnitY * (lerpX1 - lerpX0);
        }
        /// <summary>
        /// Sums all five cascades. Each uses the position divided by its cascade size, plus that
        /// cascade's offset, so one texture repeat spans GetCascadeSize(i) units. A position x of
        /// 14 gives uv.x 0.5 plus offset in cascade 1, whose size is 28.
        /// </summary>
        public double3 SampleDisplacement(double2 planarPosition, OceanRenderData oceanRenderData)
        {
            double3 summedOutput = double3.Zero;
            for (int i = 0; i < OCEAN_CASCADE_COUNT; i++)
            {
                float2 cascadeOffset = oceanRenderData.CascadeOffsets[i].XY;
                double2 uv = planarPosition / GetCascadeSize(i) + double2.Unpack(ref cascadeOffset);
                summedOutput += SampleDisplacementCascade(uv, i);
            }
            return summedOutput;
        }
        public double FindWaveHeight(double2 targetPosition, OceanRenderData oceanRenderData)
        {
            // Fixed-point: sample the displacement at the current guess and move the guess
            // by the remaining error. Converges when guess + D(guess) == targetPosition.
            double2 guess = targetPosition;
            // The threshold is squared so it compares with LengthSquared without a square root:
            // 0.02^2 = 0.0004.
            float ignoreThreshold = WAVE_QUERY_PRECISION_M * WAVE_QUERY_PRECISION_M;
            double3 displacement = double3.Zero;
            for (int i = 0; i < MAX_WAVE_QUERY_ITERATIONS; i++)
            {
                displacement = SampleDisplacement(guess, oceanRenderData);
                double2 mapped = guess + displacement.XY;
                double2 error = targetPosition - mapped;
                if (error.LengthSquared() <= ignoreThreshold) break;
                // If all 40 iterations pass without meeting the threshold, the returned height is
                // the Z sampled at the last guess before this final correction.
                guess += error;
            }
            return displacement.Z;
        }

        #region fft

        void GenerateSpectrums(CommandBuffer inCommandBuffer, Viewport inViewport, int2 threadGroups, ref BarrierBatch inBarriers)
        {
            using (inCommandBuffer.TagRegion(Profiler.GpuTag.OceanGenerateSpectrums))
            {
                // The caller supplies the thread group counts; Z runs over the five cascades.
                _generateSpectrumsPipeline.BindPipeline(inCommandBuffer, inViewport.Index, [_fftDataDescriptorSet], [], _fftPushConstant);
                inCommandBuffer.Dispatch(threadGroups.X, threadGroups.Y, OCEAN_CASCADE_COUNT);

                // Barriers on the spectrum images, so the next pass sees the generated spectrums.
                AddCascadeBarriers(ref inBarriers, _spectrums, in ImageBarrierInfo.Presets.StorageReadWriteC);
                inBarriers.SubmitAndFlush(inCommandBuffer);
            }
        }
        void EvolveSpectrums(CommandBuffer inCommandBuffer, Viewport inViewport, int2 threadGroups, ref BarrierBatch inBarriers)
        {
            using (inCommandBuffer.TagRegion(Profiler.GpuTag.OceanEvolveSpectrums))
            {
                // The elapsed time, a double, is sent through SplitDoubleTo4Floats into
                // precisionSplitTime instead of as a single float, just before this bind pushes
                // it.
                _fftPushConstant.precisionSplitTime = Utils.SplitDoubleTo4Floats(Universe.GetElapsedSeconds());
                _evolveSpectrumPipeline.BindPipeline(inCommandBuffer, inViewport.Index, [_fftDataDescriptorSet], [], _fftPushConstant);
                inCommandBuffer.Dispatch(threadGroups.X, threadGroups.Y, OCEAN_CASCADE_COUNT);
                // Evolution's results are read by the FFT passes through the displacement and
                // derivative maps, so those maps are the ones barriered here.
                AddCascadeBarriers(ref inBarriers, _displacements, in ImageBarrierInfo.Presets.StorageReadWriteC);
                AddCascadeBarriers(ref inBarriers, _derivatives, in ImageBarrierInfo.Presets.StorageReadWriteC);
                inBarriers.SubmitAndFlush(inCommandBuffer);
            }
        }
        void PerformFFT(CommandBuffer inCommandBuffer, Viewport inViewport, int2 spectrumThreadGroups, ref BarrierBatch inBarriers)
        {
            using (inCommandBuffer.TagRegion(Profiler.GpuTag.OceanFft))
            {
                // Horizontal pass. The grid is 1 by _fftSize workgroups per cascade slice, and the
                // transform length comes from specialization constant 0.
                _fftPushConstant.verticalFFTPass = 0;
                _fftPipeline.BindPipeline(inCommandBuffer, inViewport.Index, [_fftDataDescriptorSet], [], _fftPushConstant);
                inCommandBuffer.Dispatch(1, _fftSize, OCEAN_CASCADE_COUNT);
                AddCascadeBarriers(ref inBarriers, _displacements, in ImageBarrierInfo.Presets.StorageReadWriteC);
                AddCascadeBarriers(ref inBarriers, _derivatives, in ImageBarrierInfo.Presets.StorageReadWriteC);
                inBarriers.SubmitAndFlush(inCommandBuffer);

                // Vertical IFFT pass: operates on the horizontal pass result.
                _fftPushConstant.verticalFFTPass = 1;
                // The pipeline is bound again so that the changed verticalFFTPass is pushed;
                // without it, the second dispatch would reuse the earlier push values.
                _fftPipeline.BindPipeline(inCommandBuffer, inViewport.Index, [_fftDataDescriptorSet], [], _fftPushConstant);
                inCommandBuffer.Dispatch(1, _fftSize, OCEAN_CASCADE_COUNT);
                // Barriers after the vertical pass, so the post-processing pass sees the finished
                // transform.
                AddCascadeBarriers(ref inBarriers, _displacements, in ImageBarrierInfo.Presets.StorageReadWriteC);
                AddCascadeBarriers(ref inBarriers, _derivatives, in ImageBarrierInfo.Presets.StorageReadWriteC);
                inBarriers.SubmitAndFlush(inCommandBuffer);
            }
            using (inCommandBuffer.TagRegion(Profiler.GpuTag.OceanPostProcessFft))
            {
                _postFftPipeline.BindPipeline(inCommandBuffer, inViewport.Index, [_fftDataDescriptorSet], [], _fftPushConstant);
                // Post-processing dispatches over the spectrum grid. Its outputs in the slope and
                // shading maps are barriered next.
                inCommandBuffer.Dispatch(spectrumThreadGroups.X, spectrumThreadGroups.Y, OCEAN_CASCADE_COUNT);
                AddCascadeBarriers(ref inBarriers, _slopes, in ImageBarrierInfo.Presets.StorageReadWriteC);
                AddCascadeBarriers(ref inBarriers, _shadingData, in ImageBarrierInfo.Presets.StorageReadWriteC);
                inBarriers.SubmitAndFlush(inCommandBuffer);
                // Makes earlier compute writes to the max-displacement buffer visible to later
                // compute reads and to the transfer read in PrepareMaxDisplacementReadBack.
                CommandBufferEx.PipelineBarrier2(inCommandBuffer,
                    [],
                    [_maxDisplacementComputeToReadBarrier],
                    []);
            }
        }
        /// <summary>
        /// Each pass writes up to four levels. With 256 and 9 levels, the passes cover 0 to 4 and
        /// then 4 to 8, and the loop ends at level 8, the last one. Derivatives are not mipmapped
        /// here.
        /// </summary>
        void GenerateMipMaps(CommandBuffer inCommandBuffer, Viewport inViewport, ref BarrierBatch inBarriers)
        {
            using (inCommandBuffer.TagRegion(Profiler.GpuTag.OceanMipmaps))
            {
                int passStartMipLevel = 0;
                while (passStartMipLevel < _fftMipLevels - 1)
                {
                    int passEndMipLevel = Math.Min(passStartMipLevel + MipLevelsPerPass, _fftMipLevels - 1);
                    _fftPushConstant.startMipLevel = passStartMipLevel;
                    _fftPushConstant.endMipLevel = passEndMipLevel;
                    // The thread groups are derived from the edge length of the pass's start
                    // level, size >> start, in groups of 16.
                    int threadGroups = Utils.GetComputeThreadGroups1D(_fftSize >> passStartMipLevel, MIP_MAP_GROUP_DIMENSION);
                    // The mip pass binds _mipsDescriptorSet and pushes the start and end levels
                    // just set.
                    _mipMapsPipeline.BindPipeline(inCommandBuffer, inViewport.Index, [_mipsDescriptorSet], [], _fftPushConstant);
                    inCommandBuffer.Dispatch(threadGroups, threadGroups, OCEAN_CASCADE_COUNT);
                    AddCascadeBarriers(ref inBarriers, _displacements, in ImageBarrierInfo.Presets.StorageReadWriteC);
                    AddCascadeBarriers(ref inBarriers, _slopes, in ImageBarrierInfo.Presets.StorageReadWriteC);
                    AddCascadeBarriers(ref inBarriers, _shadingData, in ImageBarrierInfo.Presets.StorageReadWriteC);
                    inBarriers.SubmitAndFlush(inCommandBuffer);

                    passStartMipLevel = passEndMipLevel;
                }
            }
        }
        /// <summary>
        /// Builds the same chains with RenderImage.GenerateMipmaps per image for displacement,
        /// slopes and shading data, then applies one barrier batch at the end.
        /// </summary>
        void GenerateMipMapsSlow(CommandBuffer inCommandBuffer, ref BarrierBatch inBarriers)
        {
            using (inCommandBuffer.TagRegion(Profiler.GpuTag.OceanMipmaps))
            {
                for (int i = 0; i < OCEAN_CASCADE_COUNT; i++)
                {
                    _displacements[i].GenerateMipmaps(inCommandBuffer);
                    _slopes[i].GenerateMipmaps(inCommandBuffer);
                    _shadingData[i].GenerateMipmaps(inCommandBuffer);
                }
                AddCascadeBarriers(ref inBarriers, _displacements, in ImageBarrierInfo.Presets.StorageReadWriteC);
                AddCascadeBarriers(ref inBarriers, _slopes, in ImageBarrierInfo.Presets.StorageReadWriteC);
                AddCascadeBarriers(ref inBarriers, _shadingData, in ImageBarrierInfo.Presets.StorageReadWriteC);
                inBarriers.SubmitAndFlush(inCommandBuffer);
            }
        }

        #endregion

        #region sbuild

        (RenderCore.SimpleVkTexture, VkImageView) CreateGaussianNoiseTexture(Renderer renderer, int size)
        {
            // A single mip, single layer two-channel half texture. Transfer usage lets UploadData
            // write it, and sampled usage lets the pipeline read it.
            RenderCore.SimpleVkTexture tex = new($"{nameof(OceanFFT)} - noise texture", renderer.Allocator, size, size, 1, _twoChannelFormat, 1, 1, false, VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst | VkImageUsageFlags.Sampled);
            WriteGaussianNoiseTexture(renderer, tex, size);
            // The view covers every mip and layer of the texture, which here means one of each.
            var view = renderer.Device.CreateImageView(new VkImageViewCreateInfo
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
                Components = Presets.Components.Default.Value,
            });

            return (tex, view);
        }
        static void WriteGaussianNoiseTexture(Renderer renderer, RenderCore.SimpleVkTexture noiseTexture, int size)
        {
            // A fixed seed of 0, so every build produces the same noise for a given size.
            Random random = new Random(0);
            // Four bytes per texel: two halves of two bytes each.
            byte[] gaussianNoiseData = new byte[size * size * 2 * 2]; // two half-precision channels per texel
            for (int i = 0; i < size; i++) // x
            {
                for (int j = 0; j < size; j++) // y
                {
                    float2 point = RandomGaussianVector(random);
                    // Row-major with i as x and j as y, matching the texture's layout.
                    int startIndex = (j * size + i) * 2 * 2;
                    Utils.WriteHalfInByteArray(point.X, startIndex, gaussianNoiseData);
                    Utils.WriteHalfInByteArray(point.Y, startIndex + 2, gaussianNoiseData);
                }
            }
            using Ellatix.VulkanApi.Abstractions.StagingPool pool = renderer.Allocator.CreateStagingPool(renderer.GraphicsAndCompute);
            CommandBuffer commandBuffer = pool.NextCommandBuffer();

            commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
            // Records the upload of the noise bytes through the same staging pool, which is
            // disposed at the end of the method.
            noiseTexture.UploadData(pool, commandBuffer, gaussianNoiseData, []);
            commandBuffer.End();
        }

        #endregion


        /// <summary>
        /// Frees the size-dependent resources first, then the max-displacement buffers that only
        /// the constructor creates. The host buffers are unmapped before their buffers are
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            DestroyFrameResources();

            _maxDisplacementBuffer.Dispose();
            for (int i = 0; i < _frameCount; i++)
            {
                _maxDisplacementReadBackMemoryArray[i].Unmap();
                _maxDisplacementReadbackArray[i].Dispose();
                _maxDisplacementLocalArray[i].Dispose();
            }
        }

        /// <summary>
        /// Tears down everything BuildFrameResources made and releases the compute handle it
        /// acquired. Rebuild calls this and then BuildFrameResources, so every field here must be
        /// populated before it runs.
        /// </summary>
        void DestroyFrameResources()
        {
            _fftDataDescriptorSetLayout.Dispose();
            _mipsDescriptorSetLayout.Dispose();
            _asyncComputeHandle.Release();

            _renderer.Device.DestroyDescriptorPool(_fftDescriptorPool);
            _renderer.Device.DestroyDescriptorPool(_mipsDescriptorPool);

            _generateSpectrumsPipeline.Destroy(_renderer.Device);
            _evolveSpectrumPipeline.Destroy(_renderer.Device);
            _fftPipeline.Destroy(_renderer.Device);
            _postFftPipeline.Destroy(_renderer.Device);
            _mipMapsPipeline.Destroy(_renderer.Device);

            _gaussianNoiseTexture.Dispose();
            _renderer.Device.DestroyImageView(_gaussianNoiseView);

            // Mapped readback memory is unmapped before its buffer is disposed, for every ring
            // entry, using the constructor-sized array length.
            for (int i = 0; i < _displacementReadBackMemoryArray.Length; i++)
            {
                _displacementReadBackMemoryArray[i].Unmap();
                _displacementReadbackBufferArray[i].Dispose();
            }
            for (int i = 0; i < _displacementLocalArray.Length; i++)
            {
                _displacementLocalArray[i].Dispose();
            }

            for (int i = 0; i < (int)FFTRenderResourceType.Count; i++)
            {
                _spectrums[i].Dispose();
                _displacements[i].Dispose();
                _derivatives[i].Dispose();
                _slopes[i].Dispose();
                _shadingData[i].Dispose();
            }
        }
    }
}
