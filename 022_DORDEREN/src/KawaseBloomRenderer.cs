/*
 * Runs a compute bloom chain. Downsample passes shrink the render target's colour image step by
 * step into RGBA16F storage images, with an optional threshold on the first pass. Upsample passes
 * then walk back up, each writing into the next larger image and finally into the colour image.
 * Blur parameters live in one host-visible uniform buffer with one aligned slot per frame, bound
 * as a dynamic uniform at frameIndex times the slot size. Build creates all resources and Dispose
 * frees them, while RebuildFrameResources does both around a new target. A frame's slot must be
 * written by UpdateShaderPass before Render reads it.
 */
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using RenderCore;

namespace DORDEREN;

public class KawaseBloomRenderer : IDisposable
{
	private readonly string _debugName;
	
    private DescriptorPoolEx _descriptorPool;
    private DescriptorSetLayoutEx _descriptorSetLayout;
    private VkDescriptorSet _descriptorSet;
    private BufferEx _bloomBuffers;
    private Renderer _renderer;
    private int _blurView = 0;
    public bool DebugEnabled = false;

    private ShaderReference _upscaleShader;
    private ShaderReference _downscaleShader;
    private ShaderReference _downscaleThresholdShader;

	private ComputePipelineWrapper[] _upscalingWrappers;
	private ComputePipelineWrapper[] _downscalingWrappers;

	private RenderImage[] _renderingTargets;
	private int2[] _renderingTargetSizes;
	private DORDEREN.Rendering.RenderTarget _renderTarget;

	private ByteSize _kawaseDataAlignedSize;
	private int _frameCount;
	private VkSampler _linearClampSampler;
	/// <summary>
	/// When true, the first downsample uses the plain shader and binds no data set, so no threshold
	/// is applied.
	/// </summary>
	bool _isGlobalNotThresholded = false;

	private float _blurSize = 70.0f;
	private float _blurScalar = 0.4f;
	private float _blurOriginalScalar = 0.6f;
	private float _blurThreshold = 5.0f;
	private float _blurMixLerp = 1.0f;
	/// <summary>
	/// _numberOfPasses is the count currently built and _updateNumberOfPasses the requested one.
	/// Starting at 0 makes the first Init allocate for any nonzero request.
	/// </summary>
	private int _numberOfPasses = 0;
	private int _updateNumberOfPasses = 6;
	private int _heightLimit = 100;

	public KawaseBloomRenderer(Renderer renderer, DORDEREN.Rendering.RenderTarget renderTarget, VkSampler linearClampSampler, int frameCount, string debugName, int numberOfPasses, bool globalDefaults = false)
	{
		// The debug name is required because it prefixes the buffer and pipeline names.
		if (string.IsNullOrEmpty(debugName))
			throw new ArgumentNullException("debugName cannot be null or empty. Debug name is 'debugName'");
		_debugName = debugName;
		_updateNumberOfPasses = numberOfPasses;
		_linearClampSampler = linearClampSampler;
		_isGlobalNotThresholded = globalDefaults;
		_renderer = renderer;
		_renderTarget = renderTarget;
		_downscaleShader = ModLibrary.Get<ShaderReference>("KawaseDownsampleCompute");
		_upscaleShader = ModLibrary.Get<ShaderReference>("KawaseUpsampleComposeCompute");
		_downscaleThresholdShader = ModLibrary.Get<ShaderReference>("KawaseDownsampleThresholdCompute");
		_frameCount = frameCount;

		Build();
	}

    public void CreateRenderingTarget(int2 resolution, int index)
    {
        _renderingTargets[index] = RenderImage.CreateColorStorage(_renderer, $"Kawase Blur RenderTarget - pass number {index}", new VkExtent2D(resolution.X, resolution.Y), VkFormat.R16G16B16A16Sfloat, 1);
	}

	/// <summary>
	/// Reallocates the per-pass arrays only when the requested count differs from the built one.
	/// Otherwise Build overwrites the existing entries. The size array has one extra entry because
	/// index 0 is the full extent.
	/// </summary>
	public void Init()
	{
		if (_numberOfPasses == _updateNumberOfPasses) return;

		_numberOfPasses = _updateNumberOfPasses;
		_downscalingWrappers = new ComputePipelineWrapper[_numberOfPasses];
		_upscalingWrappers = new ComputePipelineWrapper[_numberOfPasses];
		_renderingTargets = new RenderImage[_numberOfPasses];
		_renderingTargetSizes = new int2[_numberOfPasses + 1];
	}


	/// <summary>
	/// Makes the chain and its passes. Each target halves the one before it, unless that would
	/// take its height under the height limit, where the chain keeps the last size. A downsample
	/// pass writes its target (storage, binding 0) from the larger image sampled linearly
	/// (binding 1); an upsample pass writes the larger image (binding 0) from its target sampled
	/// linearly (binding 1). The per-frame data is a dynamic uniform buffer in set 2.
	/// </summary>
	private unsafe void Build()
	{
		// Init must run first so the arrays match _numberOfPasses before they are filled.
		Init();
		var device = _renderer.Device;
		// Each frame slot is padded to the minimum uniform offset alignment so that dynamic
		// offsets are legal. A hypothetical 40-byte struct with 64-byte alignment gives 64-byte
		// slots, so frame 2 starts at 128.
		_kawaseDataAlignedSize = ByteSize.Of<KawaseBloomRendererData>().AlignTo(Utils.MinUniformBufferOffsetAlignment);

		_renderingTargetSizes[0] = new int2(_renderer.Extent.Width, _renderer.Extent.Height);
		for (var i = 0; i < _numberOfPasses; i++)
		{
			var size = new int2(Math.Max(1, _renderingTargetSizes[i].X / 2), Math.Max(1, _renderingTargetSizes[i].Y / 2));
			// With a 1920×1080 extent and a limit of 100, sizes run 960×540, 480×270 and 240×135.
			// The next halving gives 120×67, whose height is under 100, so every later target
			// stays 240×135. A limit of 0 or less disables this.
			_renderingTargetSizes[i + 1] = _heightLimit > 0 && size.Y < _heightLimit ? _renderingTargetSizes[i] : size;
			CreateRenderingTarget(_renderingTargetSizes[i + 1], i);
		}

		_descriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
		{
			Bindings = [new VkDescriptorSetLayoutBinding { Binding = 0, DescriptorType = VkDescriptorType.UniformBufferDynamic, DescriptorCount = 1, StageFlags = VkShaderStageFlags.Compute }]
		});
		_descriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
		{
			MaxSets = 1,
			PoolSizes = [new VkDescriptorPoolSize { Type = VkDescriptorType.UniformBufferDynamic, DescriptorCount = 1 }]
		});
		_descriptorSet = device.AllocateDescriptorSet(_descriptorPool, _descriptorSetLayout);
		_bloomBuffers = device.CreateBuffer(new BufferEx.CreateInfo
		{
			Name = _debugName + " Kawase Data",
			BufferUsage = VkBufferUsageFlags.UniformBuffer,
			BufferSize = _kawaseDataAlignedSize * _frameCount,
			AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
		});

		// Offset stays zero and Range covers one struct. The per-frame slot is chosen by the
		// dynamic offset at bind time.
		var bufferInfo = new VkDescriptorBufferInfo { Buffer = _bloomBuffers.VkBuffer, Offset = ByteSize.Zero, Range = ByteSize.Of<KawaseBloomRendererData>() };
		device.UpdateDescriptorSets([new VkWriteDescriptorSet
		{
			DstSet = _descriptorSet,
			DstBinding = 0,
			DescriptorCount = 1,
			DescriptorType = VkDescriptorType.UniformBufferDynamic,
			BufferInfo = &bufferInfo
		}]);

		for (var i = 0; i < _numberOfPasses; i++)
		{
			// Pass 0 reads the scene colour image, and each later pass reads the previous pass's
			// target.
			var larger = i == 0 ? _renderTarget.ColorImage! : _renderingTargets[i - 1];
			// Only the first downsample of the thresholded bloom reads the data set, as Render
			// binds it.
			var thresholded = i == 0 && !_isGlobalNotThresholded;
			_downscalingWrappers[i] = new ComputePipelineWrapper([_renderingTargets[i]], intermediateImages: [larger],
				compShader: thresholded ? _downscaleThresholdShader : _downscaleShader, setLayouts: thresholded ? [_descriptorSetLayout] : [],
				framesInFlight: _frameCount, renderer: _renderer, debugName: $"{_debugName}.Downsample{i}",
				clampSampler: _linearClampSampler, repeatSampler: _linearClampSampler);
			// Upsampling writes the larger image from this pass's target and always binds the data
			// set.
			_upscalingWrappers[i] = new ComputePipelineWrapper([larger], intermediateImages: [_renderingTargets[i]],
				compShader: _upscaleShader, setLayouts: [_descriptorSetLayout],
				framesInFlight: _frameCount, renderer: _renderer, debugName: $"{_debugName}.Upsample{i}",
				clampSampler: _linearClampSampler, repeatSampler: _linearClampSampler);
		}
	}

	public void Render(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
	{
		// Two barriers fit because the batch is flushed once per pass.
		var batch = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);

		// Downscaling
		for (var i = 0; i < _numberOfPasses; i++)
		{
		    var src = i == 0 ? _renderTarget.ColorImage : _renderingTargets[i - 1];
		    var dst = _renderingTargets[i];
			batch.Add(
				src,
				ImageBarrierInfo.Presets.StorageReadC
			);

		    batch.Add(
		        dst,
		        ImageBarrierInfo.Presets.StorageWriteC
		    );
		    batch.SubmitAndFlush(commandBuffer);

			
			// This branch must match Build, where only this wrapper was created with the data set
			// layout.
			if (i == 0 && !_isGlobalNotThresholded)
			{
				_downscalingWrappers[i].BindPipeline(commandBuffer, viewport.Index, [_descriptorSet], [_kawaseDataAlignedSize * frameIndex]);
			}
			else
			{
				_downscalingWrappers[i].BindPipeline(commandBuffer, viewport.Index);
			}

		    // Groups of 8 cover the destination target's size, sizes[i + 1].
		    var dispatch = Utils.GetComputeThreadGroups(_renderingTargetSizes[i + 1], 8);
		    commandBuffer.Dispatch(dispatch.X, dispatch.Y, 1);
		}

		// Upscaling

		for (var i = _numberOfPasses - 1; i >= 0; i--)
		{

			// Runs from the smallest target back to pass 0, so each result feeds the next larger
			// image. Pass 0 writes the colour image at the full size sizes[0].
			var src = i == 0 ? _renderTarget.ColorImage : _renderingTargets[i - 1];
			batch.Add(
				_renderingTargets[i],
				ImageBarrierInfo.Presets.StorageReadC
			);

		    batch.Add(
		        src,
		        ImageBarrierInfo.Presets.StorageReadWriteC
		    );

			batch.SubmitAndFlush(commandBuffer);

			_upscalingWrappers[i].BindPipeline(commandBuffer, viewport.Index, [_descriptorSet], [_kawaseDataAlignedSize * frameIndex]);
		    var dispatch = Utils.GetComputeThreadGroups(_renderingTargetSizes[i], 8);
		    commandBuffer.Dispatch(dispatch.X, dispatch.Y, 1);
		}
	}

	public void SetHeightLimit(int heightLimit)
	{
        _heightLimit = heightLimit;
	}

	public void SetNumberOfPasses(int numberOfPasses)
	{
		// The new count takes effect only at the next Build, for example through
		// RebuildFrameResources.
		if (numberOfPasses < 1)
		{
			throw new ArgumentOutOfRangeException("numberOfPasses", "Number of passes must be between greater than 1.");
		}
		_updateNumberOfPasses = numberOfPasses;
	}

	public void Dispose()
	{
		// Frees resources for the built count. The render target's colour image belongs to the
		// caller and is not disposed.
		for (var i = 0; i < _numberOfPasses; i++)
		{
			_renderingTargets[i].Dispose();

			_downscalingWrappers[i].Destroy(_renderer.Device);
			_upscalingWrappers[i].Destroy(_renderer.Device);
		}
		_bloomBuffers.Dispose();
		_descriptorPool.Dispose();
		_descriptorSetLayout.Dispose();
	}

	public void RebuildFrameResources(DORDEREN.Rendering.RenderTarget renderTarget)
	{
		Dispose();

		_renderTarget = renderTarget;

		Build();
	}

	public void SetBlurSettings(float blurSize, float blurScalar, float blurOriginalScalar, float blurThreshold, float blurMixLerp)
	{
		_blurSize = blurSize;
		_blurScalar = blurScalar;
		_blurOriginalScalar = blurOriginalScalar;
		_blurThreshold = blurThreshold;
		_blurMixLerp = blurMixLerp;

		// Only slot 0 is rewritten here. Other frame slots keep their old values until
		// UpdateShaderPass is called with their indices.
		UpdateShaderPass(0);
	}

	public void UpdateShaderPass(int frameIndex)
	{
		// Maps just this frame's slot, and the Dispose call after the write releases the mapping.
		var blurData = _bloomBuffers.Map(new()
		{
			Region = new()
			{
				Offset = _kawaseDataAlignedSize * frameIndex,
				Size = ByteSize.Of<KawaseBloomRendererData>()
			}
		});
		// The blur size in pixels becomes a fraction of the extent, e.g. 70 / 1920 ≈ 0.036.
		// ScreenHeight comes from sizes[0], the extent at the last Build.
		blurData.As<KawaseBloomRendererData>() = new()
		{
			BlurSizeX = _blurSize / _renderer.Extent.Width,
			BlurSizeY = _blurSize / _renderer.Extent.Height,
			BlurScalar = _blurScalar,
			BlurOriginalScalar = _blurOriginalScalar,
			BlurThreshold = _blurThreshold,
			BlurView = _blurView,
			ScreenHeight = _renderingTargetSizes[0].Y,
			BlurMixLerp = _blurMixLerp,
		};
		blurData.Dispose();
	}
}
