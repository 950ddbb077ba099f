using Ellatix.Memory;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Atmosphere.Rendering;

public partial class TransparenciesMsaaResolve
{
	/// <summary>
	/// Side of the square thread groups of the compute resolve.
	/// </summary>
	private const int RESOLVE_THREAD_GROUP_SIZE = 8;

	/// <summary>
	/// Fallback without storage access to multisampled images: two full-screen draws into the
	/// offscreen target's MSAA colour, so every sample is shaded. The first multiplies it by the
	/// transparencies' transmittance, the second adds their colour. One set holds both inputs,
	/// colour at binding 0 and transmittance at binding 1, in the General layout the resolve leaves
	/// them in.
	/// </summary>
	private void CreateFallbackGraphicsPipeline(RenderTarget offscreenTarget)
	{
		var device = _renderer.Device;
		var counts = new Utils.BindingCounts { ImageSamplers = 2 };
		_descriptorSetLayout = Utils.BuildDescriptorSetLayout(_renderer, "TransparenciesMsaaResolve.Fallback", counts, VkShaderStageFlags.Fragment);
		_descriptorPool = Utils.CreateDescriptorPool(_renderer, [counts]);
		_descriptorSet = device.AllocateDescriptorSet(_descriptorPool, _descriptorSetLayout);
		Utils.WriteDescriptorSets(_descriptorSet, default,
			[
				new VkDescriptorImageInfo { ImageView = _transparenciesMsaaColor.ColorImage.ImageView, Sampler = _pointClampedSampler, ImageLayout = VkImageLayout.General },
				new VkDescriptorImageInfo { ImageView = _transparenciesMsaaTransmittance.ColorImage.ImageView, Sampler = _pointClampedSampler, ImageLayout = VkImageLayout.General },
			],
			default, default, default, _renderer);

		_graphicsPipelineLayout = device.CreatePipelineLayout([_descriptorSetLayout]);
		_graphicsTransmittancePipeline = CreateFallbackPipeline(offscreenTarget, "TransparenciesMsaaTransmittanceFrag", Presets.BlendState.BlendMultiplicative);
		_graphicsColorPipeline = CreateFallbackPipeline(offscreenTarget, "TransparenciesMsaaColorFrag", Presets.BlendState.BlendAdditive);
	}

	private unsafe VkPipeline CreateFallbackPipeline(RenderTarget offscreenTarget, string fragmentShader,
		PtrOwner<VkPipelineColorBlendStateCreateInfo> blendState)
	{
		using var stages = RenderCore.RenderTechnique.CreateShaderStages(_renderer.Device,
			[ModLibrary.Get<ShaderReference>("ScreenspaceVert"), ModLibrary.Get<ShaderReference>(fragmentShader)]);

		var createInfo = new VkGraphicsPipelineCreateInfo
		{
			Layout = _graphicsPipelineLayout,
			StageCount = stages.Count,
			Stages = stages,
			DynamicState = _renderer.DynamicStateInfo,
			VertexInputState = Presets.VertexInput.None.Ptr,
			InputAssemblyState = Presets.InputAssembly.TriangleStrip,
			RasterizationState = Presets.Rasterization.Fill.CullNone,
			DepthStencilState = RenderingPresets.ReverseZDepthStencil.NoDepthTest,
			ColorBlendState = blendState,
		};
		offscreenTarget.SetupGraphicsPipeline(ref createInfo);
		return _renderer.Device.CreateGraphicsPipeline(default, createInfo);
	}

	private void ResolveWithGraphics(CommandBuffer commandBuffer, RenderTarget offscreenTarget)
	{
		offscreenTarget.BeginRendering(commandBuffer, default, default, VkAttachmentLoadOp.Load, VkAttachmentLoadOp.Load);

		// The whole renderer extent, as the compute path covers.
		var extent = _renderer.Extent;
		commandBuffer.SetViewport(0, [new VkViewport { Width = extent.Width, Height = extent.Height, MinDepth = 0f, MaxDepth = 1f }]);
		commandBuffer.SetScissor(0, [new VkRect2D(extent)]);
		commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _graphicsPipelineLayout, 0, [_descriptorSet], []);

		// Four strip vertices make the full-screen quad of the screen-space vertex shader.
		commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _graphicsTransmittancePipeline);
		commandBuffer.Draw(4);
		commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _graphicsColorPipeline);
		commandBuffer.Draw(4);

		offscreenTarget.EndRendering(commandBuffer);
	}
}
