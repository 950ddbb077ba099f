/*
 * Uploads textures to the GPU and registers each in a bindless texture library, returning the slot
 * index inside a named asset reference. The constructor creates three samplers and registers them
 * with the same library. It then creates white and black blank defaults, which the material system
 * uses as fallbacks. Textures arrive by three routes: TryAddTexture from a CPU asset,
 * TryAddBlankTexture from one RGBA colour, and CreateAsset from a ModLibrary entry. Each route
 * uploads through a short-lived staging pool, then binds the image view. Dispose calls DisposeAll
 * before destroying the samplers.
 */
using System;
using System.Linq;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.VulkanApi.Vma;
using MemoryPack.Internal;
using RenderCore;
using RenderCore.Systems;

namespace DORDEREN
{
	using Core;

	public partial class GpuTextureSystem : AssetManager<GpuTextureAssetRef>, IDisposable, IHandleManager<int>, IDescriptorSetWrapper, IDescriptorSetLayoutWrapper
	{
		public int MaxTextures => _bindlessTextureLib.MaxTextures;
		public VkDescriptorSetLayout Layout => _bindlessTextureLib.DescriptorSetLayout;
		public VkDescriptorSet DescriptorSet => _bindlessTextureLib.DescriptorSet;
		public GpuTextureSystem(RenderCore.IGlobalRenderSystem rs, BindlessTextureLibrary bindlessTextureLib) : base(1024)
		{
			_deviceCtx = rs.DeviceContext;
			Allocator = rs.Globals.Allocator;
			_bindlessTextureLib = bindlessTextureLib;

			// Create samplers
			var clampSamplerInfo = Ellatix.VulkanApi.Abstractions.Presets.Sampler.SamplerLinearClamped;
			// Overriding MinLod and MaxLod to -1000 and 1000 leaves mip selection effectively
			// unclamped by the sampler; the same is done for all three.
			clampSamplerInfo.MaxLod = 1000f;
			clampSamplerInfo.MinLod = -1000f;
			SamplerClamp = _deviceCtx.Device.CreateSampler(ref clampSamplerInfo);
			// BindSampler returns the sampler's index in the bindless library, and asset
			// references store that index rather than the VkSampler.
			SamplerClampHandle = _bindlessTextureLib.BindSampler(SamplerClamp);

			var repeatSamplerInfo = Ellatix.VulkanApi.Abstractions.Presets.Sampler.SamplerLinearRepeat;
			repeatSamplerInfo.MaxLod = 1000f;
			repeatSamplerInfo.MinLod = -1000f;
			SamplerRepeat = _deviceCtx.Device.CreateSampler(ref repeatSamplerInfo);
			SamplerRepeatHandle = _bindlessTextureLib.BindSampler(SamplerRepeat);

			var nearestSamplerInfo = Ellatix.VulkanApi.Abstractions.Presets.Sampler.SamplerPointClamped;
			nearestSamplerInfo.MaxLod = 1000f;
			nearestSamplerInfo.MinLod = -1000f;
			SamplerPointClamp = _deviceCtx.Device.CreateSampler(ref nearestSamplerInfo);
			SamplerPointClampHandle = _bindlessTextureLib.BindSampler(SamplerPointClamp);

			// Blank textures
			AssetName whiteTextureName = "DefaultWhiteTexture";
			TryAddBlankTexture(whiteTextureName, new byte4(255, 255, 255, 255));
			DefaultWhiteTexture = GetOrLoad(whiteTextureName);

			AssetName blackTextureName = "DefaultBlackTexture";
			// Unlike the white default, the black one has alpha 0, so it is transparent as well as
			// black.
			TryAddBlankTexture(blackTextureName, new byte4(0, 0, 0, 0));
			DefaultBlackTexture = GetOrLoad(blackTextureName);
		}

		public int AddSampler(VkSampler sampler)
		{
			return _bindlessTextureLib.BindSampler(sampler);
		}

		/// <summary>
		/// Binds texture using a read-only layout chosen for sampling from its aspect.
		/// For textures that are STORAGE, use Fragment_Density_Map_OPTIMAL if density map, or else GENERAL
		/// </summary>
		public int BindTexture(SimpleVkTexture texture)
		{
			// The layout comes from SampledLayoutFor, and the returned int is the bindless slot
			// shaders index with.
			return _bindlessTextureLib.AddTexture(texture.ImageView, SampledLayoutFor(texture));
		}

		/// <summary>
		/// Binds with custom layout (for example GENERAL for storage images)
		/// </summary>
		public int BindTexture(SimpleVkTexture texture, VkImageLayout layout)
		{
			return _bindlessTextureLib.AddTexture(texture.ImageView, layout);
		}

		/// <summary>
		/// Picks a read-only layout from the aspect mask. A colour image gives
		/// ShaderReadOnlyOptimal, Depth alone gives DepthReadOnlyOptimal, and Depth plus Stencil
		/// gives DepthStencilReadOnlyOptimal. A stencil-only mask has no Depth bit and so falls
		/// into the first case.
		/// </summary>
		static VkImageLayout SampledLayoutFor(SimpleVkTexture inTexture)
		{
			// "DEPTH" aspect check.
			var aspect = inTexture.SubresourceRange.AspectMask;

			// If it's not a depth image, default to SHADER_READ_ONLY_OPTIMAL
			if ((aspect & VkImageAspectFlags.Depth) == 0)
				return VkImageLayout.ShaderReadOnlyOptimal;

			// Depth-only images use DEPTH_READ_ONLY_OPTIMAL.
			if ((aspect & VkImageAspectFlags.Stencil) == 0)
			{
				return VkImageLayout.DepthReadOnlyOptimal;
			}
			// Depth/stencil images use DEPTH_STENCIL_READ_ONLY_OPTIMAL.
			return VkImageLayout.DepthStencilReadOnlyOptimal;
		}

		public bool TryAddTexture(AssetName name, TextureAsset cpuTexture, bool repeat = false)
		{
			// An existing name returns false before any GPU work, so nothing is uploaded or bound.
			if (AssetMap.ContainsKey(name))
				return false;

			// The using declaration disposes the staging pool when the method returns, after the
			// texture has been built from it.
			using var pool = ImGuiPlanet.CreateStagingPool(_deviceCtx, 1, VkCommandBufferLevel.Primary);

			var gpuTexture = new SimpleVkTexture(Allocator, pool, cpuTexture);

			var bindIndex = BindTexture(gpuTexture);

			// repeat picks the repeat sampler's handle; otherwise the clamped sampler is paired
			// with the texture.
			var assetRef = new GpuTextureAssetRef(name, gpuTexture, this, bindIndex, repeat ? SamplerRepeatHandle : SamplerClampHandle);

			// If registration fails, the GPU texture is disposed and false is returned.
			if (!TryAdd(assetRef))
			{
				gpuTexture.Dispose();
				return false;
			}

			return true;
		}

		public bool TryAddBlankTexture(AssetName name, byte4 colour)
		{
			if (AssetMap.ContainsKey(name))
				return false;

			using var pool = ImGuiPlanet.CreateStagingPool(_deviceCtx, 1, VkCommandBufferLevel.Primary);

			// R8G8B8A8Unorm matches the four bytes of a byte4 colour. TransferDst usage allows the
			// upload below, and Sampled allows shader reads.
			var gpuTexture = new SimpleVkTexture($"{name} - Blank color texture", Allocator, 1, 1, 1, VkFormat.R8G8B8A8Unorm, 1, 1, false, VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst | VkImageUsageFlags.Sampled);

			var cb = pool.NextCommandBuffer();

			cb.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
			// Recording happens between Begin and End on a buffer marked OneTimeSubmit; the
			// colour's bytes are passed as a span.
			gpuTexture.UploadData(pool, cb, colour.AsSpan(), new[] { 4 });
			cb.End();

			var bindIndex = BindTexture(gpuTexture);

			var assetRef = new GpuTextureAssetRef(name, gpuTexture, this, bindIndex, SamplerClampHandle);

			if (!TryAdd(assetRef))
			{
				gpuTexture.Dispose();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Fails with ArgumentException unless ModLibrary holds a non-null TextureReference for the
		/// name. Textures loaded this way are paired with the clamped sampler.
		/// </summary>
		protected override GpuTextureAssetRef CreateAsset(AssetName id)
		{
			if (!ModLibrary.TryGet<TextureReference>(id.ToString(), out var materialRef) || materialRef == null)
				throw new ArgumentException($"ID {id} is not a valid {nameof(TextureReference)}");

			using var pool = ImGuiPlanet.CreateStagingPool(_deviceCtx, 1, VkCommandBufferLevel.Primary);
			var gpuTexture = new SimpleVkTexture(Allocator, pool, materialRef.TextureAsset);
			var bindIndex = BindTexture(gpuTexture);
			return new GpuTextureAssetRef(id, gpuTexture, this, bindIndex, SamplerClampHandle);
		}

		/// <summary>
		/// Returns a bindless slot to the library, the release half of IHandleManager&lt;int&gt;.
		/// </summary>
		public void Free(int handle)
		{
			_bindlessTextureLib.FreeTexture(handle);
		}

		/// <summary>
		/// Assets are disposed before the three samplers they reference by handle are destroyed.
		/// </summary>
		public void Dispose()
		{
			DisposeAll();
			_deviceCtx.Device.DestroySampler(SamplerClamp);
			_deviceCtx.Device.DestroySampler(SamplerRepeat);
			_deviceCtx.Device.DestroySampler(SamplerPointClamp);
		}

		VkDescriptorSetLayout IDescriptorSetLayoutWrapper.DescriptorSetLayout => Layout;
	}
}
