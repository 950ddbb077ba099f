using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Vma;
using RenderCore;
using RenderCore.Systems;

namespace DORDEREN;

public partial class GpuTextureSystem
{
	private readonly IVulkanContext _deviceCtx;
	private readonly BindlessTextureLibrary _bindlessTextureLib;

	public readonly DorderenVmaAllocator Allocator;

	public readonly VkSampler SamplerClamp;
	public readonly VkSampler SamplerRepeat;
	public readonly VkSampler SamplerPointClamp;

	/// <summary>
	/// Bindless indices of the samplers above, as shaders select them.
	/// </summary>
	public readonly int SamplerClampHandle;
	public readonly int SamplerRepeatHandle;
	public readonly int SamplerPointClampHandle;

	/// <summary>
	/// 1x1 fallbacks for missing texture slots: opaque white and transparent black.
	/// </summary>
	public readonly GpuTextureAssetRef DefaultWhiteTexture;
	public readonly GpuTextureAssetRef DefaultBlackTexture;

	/// <summary>
	/// The bindless set is bound without a dynamic offset.
	/// </summary>
	public ByteSize? DescriptorDynamicOffset => null;
}
