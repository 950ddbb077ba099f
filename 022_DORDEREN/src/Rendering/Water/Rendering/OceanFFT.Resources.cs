/*
 * Builds the descriptor sets that the ocean's compute passes use, and records one frame of wave
 * generation. CreateFftDescriptors puts every cascade of the spectrum, displacement, derivative,
 * slope and shading images, plus the max-displacement buffer, into one set.
 * CreateMipMappingPipeline exposes each mip of the displacement, slope and shading images as a
 * separate view in a second set, and builds the mip compute pipeline on that set. Both methods lay
 * their descriptor infos out binding-major in one array and point each write at its slice, so the
 * array must stay pinned until the update. GenerateWaveData then uses these resources in a fixed
 * order: entry barriers, clearing the buffer, the generation passes, read-back, and a final move
 * of the maps to the sampled state.
 */
using System;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN.Rendering.Water.Rendering
{
    public partial class OceanFFT
    {
        /// <summary>
        /// The FFT set: one storage image array per FFTRenderResourceType at the binding of its
        /// value, each holding the cascades in order, and the max-displacement buffer at
        /// MAX_DISPLACEMENT_BINDING. The images are used in General layout.
        /// </summary>
        unsafe void CreateFftDescriptors()
        {
            // Every FFTRenderResourceType value below Count is one image binding, so the enum's
            // values are the binding numbers, and Count sizes the layout, the pool and the write
            // list.
            const int imageBindings = (int)FFTRenderResourceType.Count;
            // One extra slot holds the buffer binding; MAX_DISPLACEMENT_BINDING must differ from 0
            // to Count - 1, because a layout allows each binding number only once.
            Span<VkDescriptorSetLayoutBinding> bindings = stackalloc VkDescriptorSetLayoutBinding[imageBindings + 1];
            for (int i = 0; i < imageBindings; i++)
                bindings[i] = Utils.CreateDescriptorSetLayoutBinding(i, VkDescriptorType.StorageImage, VkShaderStageFlags.Compute, OCEAN_CASCADE_COUNT);
            bindings[imageBindings] = Utils.CreateDescriptorSetLayoutBinding(MAX_DISPLACEMENT_BINDING, VkDescriptorType.StorageBuffer, VkShaderStageFlags.Compute);
            _fftDataDescriptorSetLayout = _renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = bindings });
            // MaxSets is 1 and the pool sizes equal the layout's totals exactly, so this pool can
            // serve this one set and no more.
            _fftDescriptorPool = _renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
            {
                MaxSets = 1,
                PoolSizes =
                [
                    new VkDescriptorPoolSize { Type = VkDescriptorType.StorageImage, DescriptorCount = imageBindings * OCEAN_CASCADE_COUNT },
                    new VkDescriptorPoolSize { Type = VkDescriptorType.StorageBuffer, DescriptorCount = 1 },
                ]
            });
            _fftDataDescriptorSet = _renderer.Device.AllocateDescriptorSet(_fftDescriptorPool, _fftDataDescriptorSetLayout);

            // The order of this array stands for the binding order: images[binding] is read for
            // bindings 0 to Count - 1, so it must follow the enum's order and have at least Count
            // entries.
            RenderImage[][] images = [_spectrums, _displacements, _derivatives, _slopes, _shadingData];
            // The layout is binding-major: binding b, cascade c sits at b * OCEAN_CASCADE_COUNT +
            // c, so with four cascades binding 2, cascade 1 is entry 9.
            var imageInfos = new VkDescriptorImageInfo[imageBindings * OCEAN_CASCADE_COUNT];
            for (int binding = 0; binding < imageBindings; binding++)
                for (int cascade = 0; cascade < OCEAN_CASCADE_COUNT; cascade++)
                    imageInfos[binding * OCEAN_CASCADE_COUNT + cascade] = new VkDescriptorImageInfo
                    {
                        ImageView = images[binding][cascade].ImageView,
                        ImageLayout = VkImageLayout.General
                    };
            // The range covers MaxDisplacementBufferSize bytes from the buffer's start, which is
            // the same span GenerateWaveData zero-fills each frame.
            var bufferInfo = new VkDescriptorBufferInfo { Buffer = _maxDisplacementBuffer.VkBuffer, Range = MaxDisplacementBufferSize };

            Span<VkWriteDescriptorSet> writes = stackalloc VkWriteDescriptorSet[imageBindings + 1];
            // Pinning stops the array from moving while the writes hold raw pointers into it, so
            // the update has to run inside this block.
            fixed (VkDescriptorImageInfo* imageInfoPtr = imageInfos)
            {
                // Each write covers a whole binding: it starts at that binding's first cascade in
                // imageInfos and takes OCEAN_CASCADE_COUNT consecutive entries.
                for (int binding = 0; binding < imageBindings; binding++)
                    writes[binding] = new VkWriteDescriptorSet
                    {
                        DstSet = _fftDataDescriptorSet,
                        DstBinding = binding,
                        DescriptorCount = OCEAN_CASCADE_COUNT,
                        DescriptorType = VkDescriptorType.StorageImage,
                        ImageInfo = imageInfoPtr + binding * OCEAN_CASCADE_COUNT
                    };
                // bufferInfo is a local, so its address stays valid through the update below.
                writes[imageBindings] = new VkWriteDescriptorSet
                {
                    DstSet = _fftDataDescriptorSet,
                    DstBinding = MAX_DISPLACEMENT_BINDING,
                    DescriptorCount = 1,
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    BufferInfo = &bufferInfo
                };
                _renderer.Device.UpdateDescriptorSets(writes);
            }
        }

        /// <summary>
        /// The mip set holds, per FFTMipMappingResourceType, every mip of every cascade as its own
        /// storage view, at index cascade * _fftMipLevels + mip, so one pass can read its start
        /// level and write the levels below it. The pipeline takes the shared push constants.
        /// </summary>
        unsafe void CreateMipMappingPipeline()
        {
            const int mipBindings = (int)FFTMipMappingResourceType.Count;
            // Each mip-set binding holds every mip of every cascade; with four cascades and
            // _fftMipLevels of 5, that is 20 views per binding. _fftMipLevels must already be set
            // when this runs.
            int viewsPerBinding = OCEAN_CASCADE_COUNT * _fftMipLevels;
            Span<VkDescriptorSetLayoutBinding> bindings = stackalloc VkDescriptorSetLayoutBinding[mipBindings];
            for (int i = 0; i < mipBindings; i++)
                bindings[i] = Utils.CreateDescriptorSetLayoutBinding(i, VkDescriptorType.StorageImage, VkShaderStageFlags.Compute, viewsPerBinding);
            _mipsDescriptorSetLayout = _renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = bindings });
            _mipsDescriptorPool = _renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
            {
                MaxSets = 1,
                PoolSizes = [new VkDescriptorPoolSize { Type = VkDescriptorType.StorageImage, DescriptorCount = mipBindings * viewsPerBinding }]
            });
            _mipsDescriptorSet = _renderer.Device.AllocateDescriptorSet(_mipsDescriptorPool, _mipsDescriptorSetLayout);

            // As in the FFT set, array order is binding order and must follow
            // FFTMipMappingResourceType.
            RenderImage[][] images = [_displacements, _slopes, _shadingData];
            // The entry index is binding * viewsPerBinding + cascade * _fftMipLevels + mip; with
            // four cascades and 5 levels, binding 1, cascade 2, mip 3 is 20 + 10 + 3 = 33.
            var imageInfos = new VkDescriptorImageInfo[mipBindings * viewsPerBinding];
            for (int binding = 0; binding < mipBindings; binding++)
                for (int cascade = 0; cascade < OCEAN_CASCADE_COUNT; cascade++)
                    for (int mip = 0; mip < _fftMipLevels; mip++)
                        imageInfos[binding * viewsPerBinding + cascade * _fftMipLevels + mip] = new VkDescriptorImageInfo
                        {
                            ImageView = images[binding][cascade].GetRenderView(0, mip),
                            ImageLayout = VkImageLayout.General
                        };

            Span<VkWriteDescriptorSet> writes = stackalloc VkWriteDescriptorSet[mipBindings];
            // Pinned for the same reason as in CreateFftDescriptors: the writes point into
            // imageInfos.
            fixed (VkDescriptorImageInfo* imageInfoPtr = imageInfos)
            {
                for (int binding = 0; binding < mipBindings; binding++)
                    writes[binding] = new VkWriteDescriptorSet
                    {
                        DstSet = _mipsDescriptorSet,
                        DstBinding = binding,
                        DescriptorCount = viewsPerBinding,
                        DescriptorType = VkDescriptorType.StorageImage,
                        ImageInfo = imageInfoPtr + binding * viewsPerBinding
                    };
                _renderer.Device.UpdateDescriptorSets(writes);
            }

            // Only the mip set is in the pipeline's layout, and the image lists stay empty because
            // every image the shader touches comes through that set.
            _mipMapsPipeline = new ComputePipelineWrapper(
                storageImages: [], depthImages: [], intermediateImages: [], pointSampledImages: [],
                compShader: ModLibrary.Get<ShaderReference>("OceanMipMapsCompute"),
                setLayouts: [_mipsDescriptorSetLayout],
                pushConstantRanges: [_fftPushConstantRange],
                framesInFlight: _frameCount,
                renderer: _renderer,
                debugName: "OceanRenderer._mipMapsPipeline",
                clampSampler: _pointClampSampler,
                repeatSampler: _linearClampSampler,
                stages: VkShaderStageFlags.Compute);
        }

        /// <summary>
        /// Records one frame of the ocean: the spectra for the given wind, their evolution to the
        /// current time, the inverse FFTs and the maps derived from them, their mips, and the copies
        /// PerformReadBack takes to the host. The maximum displacement is gathered anew each frame.
        /// The maps are left readable by the ocean's drawing stages.
        /// </summary>
        public void GenerateWaveData(CommandBuffer inCommandBuffer, Viewport inViewport, int frameIndex, float windSpeed,
            float windDirection, float windDirectionality, float windFetch, float depth, float gravity)
        {
            // The wind and water fields are stored before any pass is recorded, so any push of
            // _fftPushConstant below carries this frame's values.
            _fftPushConstant.windSpeed = windSpeed;
            _fftPushConstant.windDirection = windDirection;
            _fftPushConstant.windDirectionality = windDirectionality;
            _fftPushConstant.windFetch = windFetch;
            _fftPushConstant.depth = depth;
            _fftPushConstant.gravity = gravity;

            // Thread groups cover the _fftSize square in SPECTRUM_GROUP_DIMENSION tiles and go to
            // the spectrum, evolution and FFT steps; the mip step is not given them.
            var threadGroups = Utils.GetComputeThreadGroups(new int2(_fftSize, _fftSize), SPECTRUM_GROUP_DIMENSION);
            // The batch has room for three image arrays' worth of cascade barriers, so the five
            // arrays go through in two flushes, one of three and one of two.
            var barriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[3 * OCEAN_CASCADE_COUNT]);

            AddCascadeBarriers(ref barriers, _spectrums, in ImageBarrierInfo.Presets.StorageReadWriteC);
            AddCascadeBarriers(ref barriers, _displacements, in ImageBarrierInfo.Presets.StorageReadWriteC);
            AddCascadeBarriers(ref barriers, _derivatives, in ImageBarrierInfo.Presets.StorageReadWriteC);
            // Flushing here empties the batch before the slope and shading barriers are added.
            barriers.SubmitAndFlush(inCommandBuffer);
            AddCascadeBarriers(ref barriers, _slopes, in ImageBarrierInfo.Presets.StorageReadWriteC);
            AddCascadeBarriers(ref barriers, _shadingData, in ImageBarrierInfo.Presets.StorageReadWriteC);
            barriers.SubmitAndFlush(inCommandBuffer);

            // The zero fill is recorded between its two barriers and before any generation pass,
            // so this frame's maximum starts from zero.
            CommandBufferEx.PipelineBarrier2(inCommandBuffer, [], [_maxDisplacementPreFillBarrier], []);
            inCommandBuffer.FillBuffer(_maxDisplacementBuffer.VkBuffer, ByteSize.Zero, MaxDisplacementBufferSize, 0);
            CommandBufferEx.PipelineBarrier2(inCommandBuffer, [], [_maxDisplacementFillToComputeBarrier], []);

            // The steps run in data order: spectra, their evolution, the inverse FFTs, then the
            // mips of the finished maps. Each takes the same batch by reference, so all of them
            // add to and flush the one stack buffer.
            GenerateSpectrums(inCommandBuffer, inViewport, threadGroups, ref barriers);
            EvolveSpectrums(inCommandBuffer, inViewport, threadGroups, ref barriers);
            PerformFFT(inCommandBuffer, inViewport, threadGroups, ref barriers);
            GenerateMipMaps(inCommandBuffer, inViewport, ref barriers);

            // Read-back is recorded after the mips, so the copies see the final maps and this
            // frame's maximum; frameIndex is used only by these two steps.
            PrepareMaxDisplacementReadBack(inCommandBuffer, frameIndex);
            PrepareReadBackData(inCommandBuffer, frameIndex, ref barriers);

            // Only the three maps that the shared ocean set samples are moved to
            // OceanSampledState; spectra and derivatives are left in their storage state.
            AddCascadeBarriers(ref barriers, _displacements, in OceanSampledState);
            AddCascadeBarriers(ref barriers, _slopes, in OceanSampledState);
            AddCascadeBarriers(ref barriers, _shadingData, in OceanSampledState);
            barriers.SubmitAndFlush(inCommandBuffer);
        }
    }
}
