/*
 * Creates and owns the Vulkan objects for drawing generic gizmos: a descriptor set layout for a
 * vertex-stage storage buffer, a pipeline layout that puts it after the global set, and a graphics
 * pipeline. Build creates all three, Rebuild replaces only the pipeline, and Dispose destroys all
 * three.
 */
namespace DORDEREN;

using Ellatix;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

public class GenericGizmoRenderData: IGizmoRenderData
{
	public bool Canon { get; set; }
    public DescriptorSetLayoutEx InstanceDataDescriptorSetLayout { get; set; }
    public VkPipelineLayout PipelineLayout { get; set; }
    public VkPipeline Pipeline { get; set; }

	/// <summary>
	/// Set 0 in the pipeline layout is the global shader bindings and set 1 is this instance-data
	/// storage buffer, so the shaders must use the same set numbers.
	/// </summary>
	public unsafe void Build()
	{
		Core.Renderer renderer = Program.GetRenderer();
		DeviceEx device = renderer.Device;
		InstanceDataDescriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
		{
			Bindings = [new VkDescriptorSetLayoutBinding()
			{
				Binding = 0,
				DescriptorType = VkDescriptorType.StorageBuffer,
				DescriptorCount = 1,
				StageFlags = VkShaderStageFlags.Vertex
			}],
		});
		
		device = renderer.Device;

		PipelineLayout = device.CreatePipelineLayout([GlobalShaderBindings.DescriptorSetLayout,InstanceDataDescriptorSetLayout]);

		BuildPipeline();
	}

	/// <summary>
	/// Loads the vertex and fragment shaders from ModLibrary by name. This needs PipelineLayout
	/// from Build to exist already.
	/// </summary>
	public unsafe void BuildPipeline()
	{
		ShaderReference vert = ModLibrary.Get<ShaderReference>("GenericGizmoVert");
		ShaderReference frag = ModLibrary.Get<ShaderReference>("GenericGizmoFrag");

		// The stage infos are stack-allocated so that the pointers passed to Vulkan stay valid
		// until the pipeline is created within this method.
		var stages = stackalloc VkPipelineShaderStageCreateInfo[2] {
				new() {
					Name = PointerExtensions.AsPointer("main"u8),
					Module = vert.Shader.Value,
					Stage = vert.Stage
				},
				new() {
					Name = PointerExtensions.AsPointer("main"u8),
				Module = frag.Shader.Value,
				Stage = frag.Stage
				}
			};
		Span<VkPipelineShaderStageCreateInfo> spanStages = new(stages, 2);

		VkPipelineInputAssemblyStateCreateInfo inputAssemblyState = new() { Topology = VkPrimitiveTopology.TriangleList };

		// Back faces are culled and counter-clockwise winding is front-facing, so gizmo meshes
		// must wind their triangles that way or they disappear.
		VkPipelineRasterizationStateCreateInfo rasterizationState = new()
		{
			CullMode = VkCullModeFlags.Back,
			FrontFace = VkFrontFace.CounterClockwise,
			PolygonMode = VkPolygonMode.Fill,
			LineWidth = 1f,
		};

		// The sample count and attachment formats are read from current settings and the offscreen
		// target, so the pipeline must be rebuilt when either changes.
		VkPipelineMultisampleStateCreateInfo multiSampleState = new() { RasterizationSamples = GameSettings.GetSampleCount() };
		VkFormat format = Program.OffscreenTarget.ColorImage.Format;

		VkPipelineRenderingCreateInfo renderingCreateInfo = new()
		{
			ColorAttachmentCount = 1,
			ColorAttachmentFormats = &format,
			DepthAttachmentFormat = Program.OffscreenTarget.DepthImage.Format,
			StencilAttachmentFormat = VkFormat.Undefined,
			ViewMask = 0
		};

		// The pipeline uses dynamic rendering: there is no render pass, and renderingCreateInfo is
		// chained through Next. Each vertex is 32 bytes: a float3 at offset 0, a float3 at offset
		// 12 and a float2 at offset 24.
		VkGraphicsPipelineCreateInfo graphicsPipelineInfo = new()
		{
			Layout = PipelineLayout,
			Next = &renderingCreateInfo,
			RenderPass = VkRenderPass.NullHandle,
			StageCount = spanStages.Length,
			Stages = spanStages.AsPointer(),
			DynamicState = Program.GetRenderer().DynamicStateInfo,
			ViewportState = Program.GetRenderer().ViewportState,
			VertexInputState = new VertexInput(1, 3)
				.AddBinding(0, ByteSize.Of<float3>() * 2 + ByteSize.Of<float2>(), VkVertexInputRate.Vertex)
				 .AddAttribute(0, 0, VkFormat.R32G32B32Sfloat, 0)
				 .AddAttribute(1, 0, VkFormat.R32G32B32Sfloat, ByteSize.Of<float3>() * 1)
				 .AddAttribute(2, 0, VkFormat.R32G32Sfloat, ByteSize.Of<float3>() * 2),
			InputAssemblyState = &inputAssemblyState,
			RasterizationState = &rasterizationState,
			DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
			ColorBlendState = Presets.BlendState.BlendNone,
			MultisampleState = &multiSampleState,
		};
		Pipeline = Program.GetRenderer().Device.CreateGraphicsPipeline(default, graphicsPipelineInfo);
	}

	/// <summary>
	/// Only the pipeline is recreated here. The descriptor set layout and pipeline layout are kept,
	/// so their handles stay valid for users of this render data.
	/// </summary>
	public void Rebuild()
	{
		Program.GetRenderer().Device.DestroyPipeline(Pipeline);
		BuildPipeline();
	}

	public void Dispose()
	{
		Core.Renderer renderer = Program.GetRenderer();
		DeviceEx device = renderer.Device;
		// The pipeline is destroyed before the layouts it was created from.
		device.DestroyPipeline(Pipeline);
		device.DestroyPipelineLayout(PipelineLayout);
		device.DestroyDescriptorSetLayout(InstanceDataDescriptorSetLayout);
	}
}
