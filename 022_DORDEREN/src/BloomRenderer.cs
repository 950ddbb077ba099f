/*
 * Runs a two-pass compute bloom over one render target's colour image: a vertical pass and then a
 * horizontal-and-compose pass are dispatched over the viewport, and each pass binds the scene
 * colour image and a float blur image. The blur settings sit in one host-visible, host-coherent
 * uniform buffer that holds one aligned slot per frame in flight. UpdateShaderPass writes a
 * frame's slot, and Render picks that slot through a dynamic offset. Build creates every GPU
 * object, Dispose frees them all, and RebuildFrameResources does both around a change of target.
 */
using Ellatix.Logging;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using Ellatix.Numerics;

namespace DORDEREN
{
    /// <summary>
    /// This class renders the bloom effect for cockpit, global visuals or telescoping
    /// </summary>
    public partial class BloomRenderer : IDisposable
    {
        /// <summary>
        /// Rounded up to the minimum uniform-buffer offset alignment so that frameIndex * stride is
        /// always a legal dynamic offset; for example, a 16-byte struct with a 256-byte alignment
        /// gives a stride of 256, and frame 2 reads at 512.
        /// </summary>
        public static readonly Ellatix.ByteSize BloomRenderDataStride = Ellatix.ByteSizeExtensions.AlignTo(Ellatix.ByteSize.Of<BloomRendererData>(), Rendering.Utils.MinUniformBufferOffsetAlignment);
        private readonly string _debugName;

        private DescriptorPoolEx _descriptorPool;
        private DescriptorSetLayoutEx _descriptorSetLayout;
        private VkDescriptorSet _descriptorSet;
        private Core.Renderer _renderer;

        private RenderTarget _renderTarget;
        private RenderImage _bloomBlurTarget;
        private VkSampler _linearClampSampler;
        private int _frameCount;

        private ShaderReference _verticalComputeShader;
        private ShaderReference _horizontalComposeComputeShader;

        private ComputePipelineWrapper _horizontalComposeWrapper;
        private ComputePipelineWrapper _verticalWrapper;

        private BufferEx _bloomBuffers;
        private MappedMemory _bloomMemory;

        /// <summary>
        /// Starting blur settings, which reach the GPU only once UpdateShaderPass copies them into
        /// a frame slot.
        /// </summary>
        private float _blurSize = 70.0f;
        private float _blurScalar = 1f;
        private float _blurOriginalScalar = 1f;
        private float _blurThreshold = 5f;
        public bool DebugEnabled;

        /// <summary>
        /// Build runs at once, so both named compute shaders must be resolvable through ModLibrary
        /// before this is called.
        /// </summary>
        public BloomRenderer(Core.Renderer renderer, RenderTarget renderTarget, VkSampler linearClampSampler, int frameCount, string debugName, bool globalBloom = false)
        {
            // The debug name prefixes every resource name made here, so an empty one is refused.
            if (string.IsNullOrEmpty(debugName))
                throw new ArgumentNullException("debugName cannot be null or empty. Debug name is 'debugName'");

            _debugName = debugName;
            _renderer = renderer;
            _renderTarget = renderTarget;
            _linearClampSampler = linearClampSampler;
            _frameCount = frameCount;

            _verticalComputeShader = ModLibrary.Get<ShaderReference>("GlobalVerticalBlurBloomCompute");
            _horizontalComposeComputeShader = ModLibrary.Get<ShaderReference>("GlobalHorizontalBlurComposeBloomCompute");
            Build();
        }
        #region Initialization
        public void CreateRenderTarget()
        {
            // Sized to the full renderer extent, not to a viewport, and created again only through
            // Build.
            _bloomBlurTarget = RenderImage.CreateColorStorage(_renderer, _debugName + " Bloom Blur", new VkExtent2D(_renderer.Extent.Width, _renderer.Extent.Height), VkFormat.R16G16B16A16Sfloat);
        }

        /// <summary>
        /// Makes the blur image, the per-frame data (one aligned slot per frame, bound as a dynamic
        /// uniform buffer in set 2) and both passes. Each pass has the scene colour at binding 0
        /// and the blur image at binding 1 of its own set, both as storage images.
        /// </summary>
        private unsafe void Build()
        {
            CreateRenderTarget();
            var device = _renderer.Device;

            // One dynamic uniform binding, so a single set serves every frame and only the
            // bind-time offset changes.
            _descriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
            {
                Bindings = [new VkDescriptorSetLayoutBinding { Binding = 0, DescriptorType = VkDescriptorType.UniformBufferDynamic, DescriptorCount = 1, StageFlags = VkShaderStageFlags.Compute }]
            });
            // The pool holds exactly one set of one descriptor, which matches the single
            // AllocateDescriptorSet call below.
            _descriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
            {
                MaxSets = 1,
                PoolSizes = [new VkDescriptorPoolSize { Type = VkDescriptorType.UniformBufferDynamic, DescriptorCount = 1 }]
            });
            _descriptorSet = device.AllocateDescriptorSet(_descriptorPool, _descriptorSetLayout);

            // One aligned slot per frame in flight: stride times frameCount.
            _bloomBuffers = device.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = _debugName + " Bloom Data",
                BufferUsage = VkBufferUsageFlags.UniformBuffer,
                BufferSize = BloomRenderDataStride * _frameCount,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
            });
            // Stays mapped for the buffer's whole lifetime and is unmapped only in Dispose.
            _bloomMemory = _bloomBuffers.Map();

            // The range is the unaligned struct size at offset zero; the per-frame offset is added
            // when the pipeline is bound.
            var bufferInfo = new VkDescriptorBufferInfo { Buffer = _bloomBuffers.VkBuffer, Offset = Ellatix.ByteSize.Zero, Range = Ellatix.ByteSize.Of<BloomRendererData>() };
            device.UpdateDescriptorSets([new VkWriteDescriptorSet
            {
                DstSet = _descriptorSet,
                DstBinding = 0,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.UniformBufferDynamic,
                BufferInfo = &bufferInfo
            }]);

            // Both wrappers capture the current colour image and blur image, so a new target takes
            // effect only after a rebuild.
            _verticalWrapper = new ComputePipelineWrapper([_renderTarget.ColorImage, _bloomBlurTarget], compShader: _verticalComputeShader,
                setLayouts: [_descriptorSetLayout], framesInFlight: _frameCount, renderer: _renderer, debugName: _debugName + ".Vertical",
                clampSampler: _linearClampSampler, repeatSampler: _linearClampSampler);
            _horizontalComposeWrapper = new ComputePipelineWrapper([_renderTarget.ColorImage, _bloomBlurTarget], compShader: _horizontalComposeComputeShader,
                setLayouts: [_descriptorSetLayout], framesInFlight: _frameCount, renderer: _renderer, debugName: _debugName + ".HorizontalCompose",
                clampSampler: _linearClampSampler, repeatSampler: _linearClampSampler);
        }
        #endregion
        #region Render

        /// <summary>
        /// Performs bloom rendering on the provided command buffer for the specified viewport.
        /// </summary>
        public void Render(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
        {
            // Dispatch size follows the viewport, which can be smaller than the blur image made at
            // the full extent.
            int viewportWidth = viewport.Width;
            int viewportHeight = viewport.Height;
            
            //Initial image transitions
            BarrierBatch batch = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);
            // Moves both images to storage read/write before the vertical pass touches them.
            batch.Add(_renderTarget.ColorImage, ImageBarrierInfo.Presets.StorageReadWriteC);
            batch.Add(_bloomBlurTarget, ImageBarrierInfo.Presets.StorageReadWriteC);
            batch.SubmitAndFlush(commandBuffer);


            // The dynamic offset selects this frame's settings slot, so frameIndex must be below
            // the frame count given at construction.
            _verticalWrapper.BindPipeline(commandBuffer, viewport.Index, [_descriptorSet], [(Ellatix.ByteSize32)(BloomRenderDataStride * frameIndex)]);
            // With 8-wide groups, a 1920x1080 viewport needs 240 by 135 groups.
            int2 threadGroups = Rendering.Utils.GetComputeThreadGroups(new int2(viewportWidth, viewportHeight), 8);
            commandBuffer.Dispatch(threadGroups.X, threadGroups.Y, 1);

            //Barrier to ensure the previous compute shader has finished
            batch.Add(_bloomBlurTarget, ImageBarrierInfo.Presets.StorageReadC);
            batch.SubmitAndFlush(commandBuffer);

            _horizontalComposeWrapper.BindPipeline(commandBuffer, viewport.Index, [_descriptorSet], [(Ellatix.ByteSize32)(BloomRenderDataStride * frameIndex)]);
            threadGroups = Rendering.Utils.GetComputeThreadGroups(new int2(viewportWidth, viewportHeight), 8);
            commandBuffer.Dispatch(threadGroups.X, threadGroups.Y, 1);
        }
        #endregion
        #region Cleanup

        /// <summary>
        /// Destroys the pipelines before the images and descriptor objects they use, and unmaps
        /// before disposing the buffer. Fields are not cleared; Build overwrites them.
        /// </summary>
        public void Dispose()
        {
            _horizontalComposeWrapper.Destroy(_renderer.Device);
            _verticalWrapper.Destroy(_renderer.Device);
            _bloomBlurTarget.Dispose();

            _descriptorPool.Dispose();
            _descriptorSetLayout.Dispose();
            
            _bloomMemory.Unmap();
            _bloomBuffers.Dispose();
        }
        #endregion
        #region Rebuild
        /// <summary>
        /// Rebuilds the bloom renderer with a new render target.
        /// </summary>
        /// <param name="renderTarget">The new render target.</param>
        public void RebuildFrameResources(RenderTarget renderTarget)
        {
            // The new buffer holds no settings until UpdateShaderPass runs for each frame index,
            // although the private setting fields are kept.
            Dispose();

            _renderTarget = renderTarget;

            Build();
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Sets the blur settings for the bloom renderer, all centered around luminance values between 0 and 1.
        /// </summary>
        public void SetBlurSettings(float blurSize, float blurScalar, float blurOriginalScalar, float blurThreshold)
        {
            _blurSize = blurSize;
            _blurScalar = blurScalar;
            _blurOriginalScalar = blurOriginalScalar;
            _blurThreshold = blurThreshold;

            // Refreshes only slot 0; the other slots pick up the values when UpdateShaderPass is
            // called with their frame index.
            UpdateShaderPass(0);
        }

        public void UpdateShaderPass(int frameIndex)
        {
            // Writes go straight into the mapped host-coherent memory at frameIndex * stride, with
            // no flush needed.
            ref BloomRendererData bloom = ref _bloomMemory.Offset(frameIndex * BloomRenderDataStride).As<BloomRendererData>();
            bloom.BlurSize = _blurSize;
            bloom.BlurScalar = _blurScalar;
            bloom.BlurOriginalScalar = _blurOriginalScalar;
            bloom.BlurThreshold = _blurThreshold;
        }
        #endregion
    }
}
