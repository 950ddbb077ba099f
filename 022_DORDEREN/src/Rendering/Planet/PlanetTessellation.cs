/*
 * Allocates and owns the GPU buffers and compute pipelines for a multi-stage planet terrain
 * tessellation pass in Vulkan. Each stage in PlanetTessellationMode is a variant of one compute
 * shader, picked by a preprocessor macro. All variants share the same three descriptor set layouts
 * and nine buffers. Compute work writes position, normal and color attributes, indices, an indexed
 * indirect draw command and indirect dispatch arguments. The barrier helpers order these writes
 * against earlier vertex, index and indirect reads and against each other. The buffers must exist
 * before CreateTessellationPipeline runs, because it passes their handles to the pipeline wrapper.
 */
using Ellatix.Numerics;
using Ellatix.ShaderCApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN.Rendering.Planet;

public class PlanetTessellation : IDisposable
{
	/// <summary>
	/// 1 &lt;&lt; 20 is 1,048,576 vertices. Each of the three attribute buffers holds one float4
	/// per vertex up to this count.
	/// </summary>
	public const int MAX_TESSELLATED_VERTICES = 1 << 20;
	/// <summary>
	/// 6 &lt;&lt; 20 is 6,291,456 indices, six per vertex slot. At 4 bytes per uint, the index
	/// buffer is 24 MiB.
	/// </summary>
	public const int MAX_TESSELLATED_INDICES = 6 << 20;
	/// <summary>
	/// 1 &lt;&lt; 19 is 524,288 batch entries, one uint2 each in _vertexBatchBuffer.
	/// </summary>
	public const int MAX_TESSELLATION_VERTEX_BATCHES = 1 << 19;

	private readonly Core.Renderer _renderer;
	private readonly PlanetRenderer _planetRenderer;
	private readonly PlanetFrustumCulling _frustumCulling;

	private BufferEx _counterBuffer;
	private BufferEx _indirectDrawBuffer;
	private BufferEx _indirectDispatchBuffer;
	private BufferEx _outVertexBuffer;
	private BufferEx _outNormalBuffer;
	private BufferEx _outColorBuffer;
	private BufferEx _outIndexBuffer;
	private BufferEx _patchBuffer;
	private BufferEx _vertexBatchBuffer;

	private ComputePipelineWrapper[] _tessellationPipelines;
	private readonly VkPushConstantRange _tessellationPushConstantRange;
	private PlanetTessellationData _tessellationPushConstant;
	private DescriptorPoolEx _tessellationDescriptorPool;
	private DescriptorSetLayoutEx _tessellationDescriptorSetLayout;
	private readonly VkDescriptorSet[] _tessellationDescriptorSets;
	public BufferEx OutVertexBuffer => _outVertexBuffer;
	public BufferEx OutNormalBuffer => _outNormalBuffer;
	public BufferEx OutColorBuffer => _outColorBuffer;
	public BufferEx OutIndexBuffer => _outIndexBuffer;
	public BufferEx IndirectDrawBuffer => _indirectDrawBuffer;
	public BufferEx CounterBuffer => _counterBuffer;

	/// <summary>
	/// Reads the game setting on every access, so toggling it takes effect without rebuilding
	/// anything here.
	/// </summary>
	public bool Enabled => GameSettings.ShowTerrainTessellation();
	public bool UseCompute;

	/// <summary>
	/// Builds the pipeline for one mode and stores it at index (int)mode. The pipeline array
	/// therefore needs at least as many slots as the highest mode value plus one. A mode not
	/// matched in the switch compiles with no stage macro.
	/// </summary>
	private void CreateTessellationPipeline(DescriptorSetLayoutEx celestialLayout, GpuTextureSystem textureSystem, Core.Renderer renderer,
		int frameCount, PlanetTessellationMode mode)
	{
		var compileOptions = ShaderModuleUtils.CloneDefaultCompileOptions();
		switch (mode)
		{
			case PlanetTessellationMode.PreparePatchDispatch:
				compileOptions.AddMacroDefinition("PREPARE_PATCH_DISPATCH"u8);
				break;
			case PlanetTessellationMode.SetupPatches:
				compileOptions.AddMacroDefinition("SETUP_PATCHES"u8);
				break;
			case PlanetTessellationMode.PrepareVertexDispatch:
				compileOptions.AddMacroDefinition("PREPARE_VERTEX_DISPATCH"u8);
				break;
			case PlanetTessellationMode.Tessellate:
				compileOptions.AddMacroDefinition("TESSELLATE"u8);
				break;
		}

		// Set order is this class's layout, then celestialLayout, then the texture system layout.
		// Every mode gets the identical buffer list, so the variants can share the same bindings.
		_tessellationPipelines[(int) mode] = new ComputePipelineWrapper(
			default,
			default,
			default,
			default,
			ModLibrary.Get<ShaderReference>("PlanetComputeTessellation"),
			[_tessellationDescriptorSetLayout, celestialLayout, textureSystem.Layout],
			[_tessellationPushConstantRange],
			frameCount,
			renderer,
			nameof(PlanetTessellation) + ".TessellationPass",
			default,
			default,
			VkShaderStageFlags.Compute,
			default,
			[
				_counterBuffer.VkBuffer,
				_indirectDrawBuffer.VkBuffer,
				_indirectDispatchBuffer.VkBuffer,
				_outVertexBuffer.VkBuffer,
				_outNormalBuffer.VkBuffer,
				_outColorBuffer.VkBuffer,
				_outIndexBuffer.VkBuffer,
				_patchBuffer.VkBuffer,
				_vertexBatchBuffer.VkBuffer,
			],
			compileOptions: compileOptions);
	}

	/// <summary>
	/// Creates all nine buffers in device-local memory, then seeds the indirect draw command
	/// through a blocking staging upload.
	/// </summary>
	private void CreateBuffers()
	{
		var allocator = _renderer.Allocator;
		var device = _renderer.Device;

		_counterBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo
		{
			Name = $"{nameof(PlanetTessellation)}.CounterBuffer",
			BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.TransferSrc,
			BufferSize = ByteSize.Of<PlanetTessellationCounters>(),
			AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
		});
		
		_indirectDrawBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo
		{
			Name = $"{nameof(PlanetTessellation)}.IndirectDrawBuffer",
			BufferUsage = VkBufferUsageFlags.IndirectBuffer | VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.TransferDst,
			BufferSize = ByteSize.Of<VkDrawIndexedIndirectCommand>(),
			AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
		});

		// Holds two dispatch commands. IndirectDispatchBarrier selects one of them by byte offset.
		_indirectDispatchBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo
		{
			Name = $"{nameof(PlanetTessellation)}.IndirectDispatchBuffer",
			BufferUsage = VkBufferUsageFlags.IndirectBuffer | VkBufferUsageFlags.StorageBuffer,
			BufferSize = ByteSize.Of<VkDispatchIndirectCommand>(2),
			AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
		});

		// Reserves one uint4 per terrain triangle (index count / 3). Math.Max keeps the size at
		// least one element when the count is below 3, since Vulkan rejects zero-size buffers. For
		// example, 2 indices gives 2 / 3 = 0, so one element is allocated.
		_patchBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo
		{
			Name = $"{nameof(PlanetTessellation)}.PatchBuffer",
			BufferUsage = VkBufferUsageFlags.StorageBuffer,
			BufferSize = Math.Max(1, PlanetMeshLibrary.MaxTerrainIndexCount / 3) * ByteSize.Of<uint4>(),
			AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
		});

		_vertexBatchBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo
		{
			Name = $"{nameof(PlanetTessellation)}.VertexBatchBuffer",
			BufferUsage = VkBufferUsageFlags.StorageBuffer,
			BufferSize = MAX_TESSELLATION_VERTEX_BATCHES * ByteSize.Of<uint2>(),
			AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
		});

		_outVertexBuffer = CreateVertexAttributeBuffer($"{nameof(PlanetTessellation)}.OutVertexBuffer");
		_outNormalBuffer = CreateVertexAttributeBuffer($"{nameof(PlanetTessellation)}.OutNormalBuffer");
		_outColorBuffer = CreateVertexAttributeBuffer($"{nameof(PlanetTessellation)}.OutColorBuffer");

		// Uses both StorageBuffer and IndexBuffer usage so compute can write indices and a draw
		// can bind the same memory as its index buffer.
		_outIndexBuffer = allocator.CreateBuffer(new BufferEx.CreateInfo
		{
			Name = $"{nameof(PlanetTessellation)}.OutIndexBuffer",
			BufferUsage = VkBufferUsageFlags.StorageBuffer | VkBufferUsageFlags.IndexBuffer,
			BufferSize = MAX_TESSELLATED_INDICES * ByteSize.Of<uint>(),
			AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
		});

		using var stagingPool = allocator.CreateStagingPool(_renderer.GraphicsAndCompute, 1);

		// IndexCount 0 with InstanceCount 1 makes an indirect draw issued before any tessellation
		// has run draw nothing.
		var staging = stagingPool.AddStagingBuffer(stackalloc[]
		{
			new VkDrawIndexedIndirectCommand { IndexCount = 0, InstanceCount = 1, FirstIndex = 0, VertexOffset = 0, FirstInstance = 0 }
		});
		
		var commandBuffer = stagingPool.NextCommandBuffer();
		commandBuffer.Begin();
		commandBuffer.CopyBuffer(staging.VkBuffer, _indirectDrawBuffer.VkBuffer, ByteSize.Of<VkDrawIndexedIndirectCommand>());
		commandBuffer.End();
		
		// Blocks until the copy completes. The staging pool is disposed at the end of the method,
		// so the upload must finish before then.
		stagingPool.Submit().Wait();
	}

	private BufferEx CreateVertexAttributeBuffer(string name)
	{
		return _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
		{
			Name = name,
			BufferUsage = VkBufferUsageFlags.VertexBuffer | VkBufferUsageFlags.StorageBuffer,
			BufferSize = MAX_TESSELLATED_VERTICES * ByteSize.Of<float4>(),
			AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
		});
	}

	/// <summary>
	/// Emitted before the compute stages write. The first barrier keeps compute writes to the
	/// attribute and index buffers from overtaking earlier vertex-input and vertex-shader reads.
	/// The second does the same for the indirect buffers read at the DrawIndirect stage. The third
	/// orders earlier compute reads of the counter, patch and batch buffers before new compute or
	/// transfer writes.
	/// </summary>
	private void WaitForPreviousViewportReads(CommandBuffer commandBuffer)
	{
		commandBuffer.PipelineBarrier(
			VkPipelineStageFlags.VertexInput | VkPipelineStageFlags.VertexShader,
			VkPipelineStageFlags.ComputeShader,
			default,
			default,
			[
				Utils.CreateBarrier(_outVertexBuffer.VkBuffer, VkAccessFlags.VertexAttributeRead | VkAccessFlags.ShaderRead,
					VkAccessFlags.ShaderWrite, VK.WHOLE_SIZE, ByteSize.Zero, -1,
					-1),
				Utils.CreateBarrier(_outNormalBuffer.VkBuffer, VkAccessFlags.VertexAttributeRead | VkAccessFlags.ShaderRead,
					VkAccessFlags.ShaderWrite, VK.WHOLE_SIZE, ByteSize.Zero,  -1,
					-1),
				Utils.CreateBarrier(_outColorBuffer.VkBuffer, VkAccessFlags.VertexAttributeRead | VkAccessFlags.ShaderRead,
					VkAccessFlags.ShaderWrite, VK.WHOLE_SIZE, ByteSize.Zero,  -1,
					-1),
				Utils.CreateBarrier(_outIndexBuffer.VkBuffer, VkAccessFlags.IndexRead,
					VkAccessFlags.ShaderWrite, VK.WHOLE_SIZE, ByteSize.Zero,  -1,
					-1),
			]);
		commandBuffer.PipelineBarrier(
			VkPipelineStageFlags.DrawIndirect,
			VkPipelineStageFlags.ComputeShader | VkPipelineStageFlags.Transfer,
			default,
			default,
			[
				Utils.CreateBarrier(_indirectDrawBuffer.VkBuffer, VkAccessFlags.IndirectCommandRead,
					VkAccessFlags.ShaderWrite, ByteSize.Of<VkDrawIndexedIndirectCommand>(), ByteSize.Zero, -1,
					-1),
				Utils.CreateBarrier(_indirectDispatchBuffer.VkBuffer, VkAccessFlags.IndirectCommandRead,
					VkAccessFlags.ShaderWrite, VK.WHOLE_SIZE, ByteSize.Zero,  -1,
					-1),
			]);
		commandBuffer.PipelineBarrier(
			VkPipelineStageFlags.ComputeShader,
			VkPipelineStageFlags.ComputeShader | VkPipelineStageFlags.Transfer,
			default,
			default,
			[
				Utils.CreateBarrier(_counterBuffer.VkBuffer, VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite,
					VkAccessFlags.ShaderWrite | VkAccessFlags.TransferWrite, ByteSize.Of<PlanetTessellationCounters>(), ByteSize.Zero, -1, -1),
				Utils.CreateBarrier(_patchBuffer.VkBuffer, VkAccessFlags.ShaderRead,
					VkAccessFlags.ShaderWrite, VK.WHOLE_SIZE, ByteSize.Zero, -1, -1),
				Utils.CreateBarrier(_vertexBatchBuffer.VkBuffer, VkAccessFlags.ShaderRead,
					VkAccessFlags.ShaderWrite, VK.WHOLE_SIZE, ByteSize.Zero, -1, -1),
			]);
	}

	/// <summary>
	/// Makes one dispatch command written by compute visible to an indirect dispatch, whose
	/// arguments Vulkan reads at the DrawIndirect stage. Offset zero selects the first command. An
	/// offset of one VkDispatchIndirectCommand (12 bytes: three uint32 group counts) selects the
	/// second.
	/// </summary>
	private void IndirectDispatchBarrier(CommandBuffer commandBuffer, ByteSize offset)
	{
		commandBuffer.PipelineBarrier(
			VkPipelineStageFlags.ComputeShader,
			VkPipelineStageFlags.DrawIndirect,
			default,
			default,
			[
				Utils.CreateBarrier(_indirectDispatchBuffer.VkBuffer, VkAccessFlags.ShaderWrite,
					VkAccessFlags.IndirectCommandRead, ByteSize.Of<VkDispatchIndirectCommand>(), offset, -1, -1),
			],
			default);
	}

	/// <summary>
	/// Sums the allocated sizes of all nine buffers. It starts from ByteSize.Zero so every addition
	/// is done in ByteSize.
	/// </summary>
	public ByteSize GetVramUsageMb() =>
		ByteSize.Zero +
		_counterBuffer.BufferSize +
		_indirectDrawBuffer.BufferSize +
		_indirectDispatchBuffer.BufferSize +
		_outVertexBuffer.BufferSize +
		_outNormalBuffer.BufferSize +
		_outColorBuffer.BufferSize +
		_outIndexBuffer.BufferSize +
		_patchBuffer.BufferSize +
		_vertexBatchBuffer.BufferSize;

	/// <summary>
	/// Destroys the pipelines before the descriptor set layout they were created with. Destroying
	/// the pool also releases the descriptor sets allocated from it. The buffers are disposed last.
	/// </summary>
	public void Dispose()
	{
		var device = _renderer.Device;
		foreach (var info in _tessellationPipelines) info.Destroy(device);
		device.DestroyDescriptorSetLayout(_tessellationDescriptorSetLayout);
		device.DestroyDescriptorPool(_tessellationDescriptorPool);
		_counterBuffer.Dispose();
		_indirectDrawBuffer.Dispose();
		_indirectDispatchBuffer.Dispose();
		_outVertexBuffer.Dispose();
		_outNormalBuffer.Dispose();
		_outColorBuffer.Dispose();
		_outIndexBuffer.Dispose();
		_patchBuffer.Dispose();
		_vertexBatchBuffer.Dispose();
	}
}
