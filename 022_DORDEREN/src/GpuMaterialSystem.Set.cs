using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

public partial class GpuMaterialSystem
{
	public readonly RenderCore.IGlobalRenderSystem RenderSystem;
	public readonly GpuTextureSystem TextureSystem;

	/// <summary>
	/// One storage buffer binding holding every material.
	/// </summary>
	public readonly DescriptorSetLayoutEx DescriptorSetLayout;
	public readonly VkDescriptorSet DescriptorSet;

	/// <summary>
	/// The material set is bound without a dynamic offset.
	/// </summary>
	public ByteSize? DescriptorDynamicOffset => null;
}
