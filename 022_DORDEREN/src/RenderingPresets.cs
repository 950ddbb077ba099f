/*
 * Builds reusable Vulkan create-info presets for depth/stencil state, color blending and samplers,
 * each held in a static readonly PtrOwner field. The fields are grouped into nested structs that
 * hold no instance data. Each field is built by its nested struct's type initializer before first
 * use, and every caller then shares that one instance. BlendState presets read BlendAttachment
 * fields, so touching BlendState also runs BlendAttachment's initialization first. Sampler adds
 * one method that turns an anisotropy level into one of its repeat-mode presets.
 */
using System;
using Ellatix.Memory;
using Ellatix.VulkanApi;

namespace DORDEREN;

/// <summary>
/// Holds no state of its own; its nested structs only group related preset fields under one name.
/// </summary>
public static class RenderingPresets
{
	/// <summary>
	/// Pipeline depth/stencil state presets designed for reverse-Z depth buffers.
	/// </summary>
	public struct ReverseZDepthStencil
	{
		// Depth testing with writes enabled.
		public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> DepthTestWrite = new PtrOwner<VkPipelineDepthStencilStateCreateInfo>(new VkPipelineDepthStencilStateCreateInfo
		{
			DepthTestEnable = true,
			DepthWriteEnable = true,
			DepthCompareOp = VkCompareOp.GreaterOrEqual,
			DepthBoundsTestEnable = false,
			StencilTestEnable = false
		});

		// Depth test for exact match usually combined with depth write off to avoid flickering.
		// Useful for primitives rendering over the exact terrain pieces
		public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> DepthEqualTestNoWrite = new PtrOwner<VkPipelineDepthStencilStateCreateInfo>(new VkPipelineDepthStencilStateCreateInfo
		{
			DepthTestEnable = true,
			DepthWriteEnable = false,
			DepthCompareOp = VkCompareOp.Equal,
			DepthBoundsTestEnable = false,
			StencilTestEnable = false
		});

		// Depth test without writes, reverse-Z compare.
		public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> DepthTestNoWrite = new PtrOwner<VkPipelineDepthStencilStateCreateInfo>(new VkPipelineDepthStencilStateCreateInfo
		{
			DepthTestEnable = true,
			DepthWriteEnable = false,
			DepthCompareOp = VkCompareOp.GreaterOrEqual,
			DepthBoundsTestEnable = false,
			StencilTestEnable = false
		});

		/// <summary>
		/// Uses the same depth settings as DepthTestWrite but turns stencil testing on. Front and
		/// Back both get a zero-initialized VkStencilOpState, so both faces get identical stencil
		/// settings. With reverse-Z, nearer surfaces store larger depth, so GreaterOrEqual lets a
		/// fragment at 0.7 pass over a stored 0.4 and rejects one at 0.2.
		/// </summary>
		public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> DepthTestWriteStencil = new PtrOwner<VkPipelineDepthStencilStateCreateInfo>(new VkPipelineDepthStencilStateCreateInfo
		{
			DepthTestEnable = true,
			DepthWriteEnable = true,
			DepthCompareOp = VkCompareOp.GreaterOrEqual,
			DepthBoundsTestEnable = false,
			StencilTestEnable = true,
			Front = new VkStencilOpState(),
			Back = new VkStencilOpState()
		});

		// No depth test or writes but stencil buffer enabled
		public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> DepthNoTestNoWriteStencil = new PtrOwner<VkPipelineDepthStencilStateCreateInfo>(new VkPipelineDepthStencilStateCreateInfo
		{
			DepthTestEnable = false,
			DepthWriteEnable = false,
			DepthCompareOp = VkCompareOp.GreaterOrEqual,
			DepthBoundsTestEnable = false,
			StencilTestEnable = true,
			Front = new VkStencilOpState(),
			Back = new VkStencilOpState()
		});

		// No depth test nore writes
		public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> NoDepthTest = new PtrOwner<VkPipelineDepthStencilStateCreateInfo>(new VkPipelineDepthStencilStateCreateInfo());

		/// <summary>
		/// Sets all four enables to false and leaves DepthCompareOp unassigned. When depth testing
		/// is disabled, Vulkan treats the depth test as always passing, so the compare op is never
		/// read.
		/// </summary>
		public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> NoDepthTestNoWrite = new PtrOwner<VkPipelineDepthStencilStateCreateInfo>(new VkPipelineDepthStencilStateCreateInfo
		{
			DepthTestEnable = false,
			DepthWriteEnable = false,
			DepthBoundsTestEnable = false,
			StencilTestEnable = false
		});
	}

	/// <summary>
	/// Color blend state presets.
	/// </summary>
	public struct BlendState
	{
		/// <summary>
		/// This is the only preset here whose attachment comes from the library's
		/// Ellatix.VulkanApi.Abstractions.Presets.BlendAttachment instead of this class's
		/// BlendAttachment. AttachmentCount 1 makes Vulkan read exactly one attachment state, so a
		/// pipeline using it needs exactly one color attachment in its subpass.
		/// </summary>
		public static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendAdditive = new PtrOwner<VkPipelineColorBlendStateCreateInfo>(new VkPipelineColorBlendStateCreateInfo
		{
			AttachmentCount = 1,
			Attachments = Ellatix.VulkanApi.Abstractions.Presets.BlendAttachment.BlendColorAdditive
		});

		/// <summary>
		/// Pairs a count of one with the soft additive attachment defined below. The field is
		/// marked unsafe because of the Attachments assignment.
		/// </summary>
		public static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendSoftAdditive = new PtrOwner<VkPipelineColorBlendStateCreateInfo>(new VkPipelineColorBlendStateCreateInfo
		{
			AttachmentCount = 1,
			Attachments = RenderingPresets.BlendAttachment.BlendColorSoftAdditive
		});

		/// <summary>
		/// Pairs a count of one with BlendColorMultiplicative, which darkens the target by
		/// multiplying it with the source color.
		/// </summary>
		public static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendMultiplicative = new PtrOwner<VkPipelineColorBlendStateCreateInfo>(new VkPipelineColorBlendStateCreateInfo
		{
			AttachmentCount = 1,
			Attachments = RenderingPresets.BlendAttachment.BlendColorMultiplicative
		});

		/// <summary>
		/// Pairs a count of one with standard alpha-over blending for translucent geometry drawn on
		/// top of existing color.
		/// </summary>
		public static readonly unsafe PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendColorAlphaOver = new PtrOwner<VkPipelineColorBlendStateCreateInfo>(new VkPipelineColorBlendStateCreateInfo
		{
			AttachmentCount = 1,
			Attachments = RenderingPresets.BlendAttachment.BlendColorAlpha
		});
	}

	/// <summary>
	/// Color blend attachment (non-separator) presets.
	/// </summary>
	public struct BlendAttachment
	{
		/// <summary>
		/// With blending off, the fragment's color replaces what the attachment held. The mask
		/// still lists R, G, B and A, because an empty mask would discard every write even without
		/// blending.
		/// </summary>
		public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendNone = new PtrOwner<VkPipelineColorBlendAttachmentState>(new VkPipelineColorBlendAttachmentState
		{
			BlendEnable = false,
			ColorWriteMask = VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B | VkColorComponentFlags.A
		});

		/// <summary>
		/// Color result = src * (1 - dst) + dst * dstAlpha. With src 0.5, dst 0.5 and dstAlpha 1
		/// this gives 0.25 + 0.5 = 0.75. When dstAlpha is 1 and inputs lie in 0..1, the result s +
		/// d - s*d never exceeds 1, so repeated draws approach white without overshooting. Output
		/// alpha is the source alpha, because the destination factor is Zero.
		/// </summary>
		public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendColorSoftAdditive = new PtrOwner<VkPipelineColorBlendAttachmentState>(new VkPipelineColorBlendAttachmentState
		{
			BlendEnable = true,
			SrcColorBlendFactor = VkBlendFactor.OneMinusDstColor,
			DstColorBlendFactor = VkBlendFactor.DstAlpha,
			ColorBlendOp = VkBlendOp.Add,
			SrcAlphaBlendFactor = VkBlendFactor.One,
			DstAlphaBlendFactor = VkBlendFactor.Zero,
			AlphaBlendOp = VkBlendOp.Add,
			ColorWriteMask = VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B | VkColorComponentFlags.A
		});

		/// <summary>
		/// Color result = src * srcA + dst * (1 - srcA). Alpha result = srcA + dstA * (1 - srcA).
		/// With srcA 0.25, src 1 and dst 0, the color is 0.25; with dstA 1, the alpha stays 0.25 +
		/// 0.75 = 1, so an opaque target stays opaque.
		/// </summary>
		public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendColorAlpha = new PtrOwner<VkPipelineColorBlendAttachmentState>(new VkPipelineColorBlendAttachmentState
		{
			BlendEnable = true,
			SrcColorBlendFactor = VkBlendFactor.SrcAlpha,
			DstColorBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
			ColorBlendOp = VkBlendOp.Add,
			SrcAlphaBlendFactor = VkBlendFactor.One,
			DstAlphaBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
			AlphaBlendOp = VkBlendOp.Add,
			ColorWriteMask = VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B | VkColorComponentFlags.A
		});

		// Multiplicative standard premultiplied (correct out: out.rgb = src.rgb * dst.rgb, out.a = src.a)
		public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendColorMultiplicative = new PtrOwner<VkPipelineColorBlendAttachmentState>(new VkPipelineColorBlendAttachmentState
		{
			BlendEnable = true,
			SrcColorBlendFactor = VkBlendFactor.DstColor,
			DstColorBlendFactor = VkBlendFactor.Zero,
			ColorBlendOp = VkBlendOp.Add,
			SrcAlphaBlendFactor = VkBlendFactor.One,
			DstAlphaBlendFactor = VkBlendFactor.Zero,
			AlphaBlendOp = VkBlendOp.Add,
			ColorWriteMask = VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B | VkColorComponentFlags.A
		});
	}

	/// <summary>
	/// Every preset sets all its sampler fields explicitly. The four anisotropic presets differ
	/// from LinearRepeat only in AnisotropyEnable and MaxAnisotropy.
	/// </summary>
	public struct Sampler
	{
		/// <summary>
		/// Returns one of the static repeat presets chosen by anisotropyLevel. It never builds a
		/// new create-info.
		/// </summary>
		public static PtrOwner<VkSamplerCreateInfo> GetLinearRepeatSampler(int anisotropyLevel)
		{
			// Levels 0 and 1 both map to LinearRepeat, which has anisotropy disabled. Powers of
			// two up to 16 map to their matching preset. Any other value, such as 3 or 32, throws
			// ArgumentOutOfRangeException.
			return anisotropyLevel switch
			{
				0 => LinearRepeat, 
				1 => LinearRepeat, 
				2 => LinearRepeatAniso2, 
				4 => LinearRepeatAniso4, 
				8 => LinearRepeatAniso8, 
				16 => LinearRepeatAniso16, 
				_ => throw new ArgumentOutOfRangeException("anisotropyLevel", "Invalid anisotropy level. Valid values are 0, 2, 4, 8, or 16."), 
			};
		}

		/// <summary>
		/// MaxLod 1000 is far above any real mip count, so no mip level is clamped away.
		/// MaxAnisotropy, CompareOp and BorderColor are ignored here because anisotropy and compare
		/// are disabled, and Repeat never samples the border.
		/// </summary>
		public static readonly PtrOwner<VkSamplerCreateInfo> LinearRepeat = new PtrOwner<VkSamplerCreateInfo>(new VkSamplerCreateInfo
		{
			MagFilter = VkFilter.Linear,
			MinFilter = VkFilter.Linear,
			MipmapMode = VkSamplerMipmapMode.Linear,
			AddressModeU = VkSamplerAddressMode.Repeat,
			AddressModeV = VkSamplerAddressMode.Repeat,
			AddressModeW = VkSamplerAddressMode.Repeat,
			MipLodBias = 0f,
			AnisotropyEnable = false,
			MaxAnisotropy = 0f,
			CompareEnable = false,
			CompareOp = VkCompareOp.Never,
			MinLod = 0f,
			MaxLod = 1000f,
			BorderColor = VkBorderColor.FloatOpaqueBlack,
			UnnormalizedCoordinates = false
		});

		/// <summary>
		/// Vulkan requires the samplerAnisotropy device feature whenever AnisotropyEnable is true,
		/// and MaxAnisotropy must not exceed the device's maxSamplerAnisotropy limit.
		/// </summary>
		public static readonly PtrOwner<VkSamplerCreateInfo> LinearRepeatAniso2 = new PtrOwner<VkSamplerCreateInfo>(new VkSamplerCreateInfo
		{
			MagFilter = VkFilter.Linear,
			MinFilter = VkFilter.Linear,
			MipmapMode = VkSamplerMipmapMode.Linear,
			AddressModeU = VkSamplerAddressMode.Repeat,
			AddressModeV = VkSamplerAddressMode.Repeat,
			AddressModeW = VkSamplerAddressMode.Repeat,
			MipLodBias = 0f,
			AnisotropyEnable = true,
			MaxAnisotropy = 2f,
			CompareEnable = false,
			CompareOp = VkCompareOp.Never,
			MinLod = 0f,
			MaxLod = 1000f,
			BorderColor = VkBorderColor.FloatOpaqueBlack,
			UnnormalizedCoordinates = false
		});

		/// <summary>
		/// This is the level-4 variant; the same device feature and limit rules apply.
		/// </summary>
		public static readonly PtrOwner<VkSamplerCreateInfo> LinearRepeatAniso4 = new PtrOwner<VkSamplerCreateInfo>(new VkSamplerCreateInfo
		{
			MagFilter = VkFilter.Linear,
			MinFilter = VkFilter.Linear,
			MipmapMode = VkSamplerMipmapMode.Linear,
			AddressModeU = VkSamplerAddressMode.Repeat,
			AddressModeV = VkSamplerAddressMode.Repeat,
			AddressModeW = VkSamplerAddressMode.Repeat,
			MipLodBias = 0f,
			AnisotropyEnable = true,
			MaxAnisotropy = 4f,
			CompareEnable = false,
			CompareOp = VkCompareOp.Never,
			MinLod = 0f,
			MaxLod = 1000f,
			BorderColor = VkBorderColor.FloatOpaqueBlack,
			UnnormalizedCoordinates = false
		});

		/// <summary>
		/// This is the level-8 variant. Creating it fails validation on devices whose anisotropy
		/// limit is below 8.
		/// </summary>
		public static readonly PtrOwner<VkSamplerCreateInfo> LinearRepeatAniso8 = new PtrOwner<VkSamplerCreateInfo>(new VkSamplerCreateInfo
		{
			MagFilter = VkFilter.Linear,
			MinFilter = VkFilter.Linear,
			MipmapMode = VkSamplerMipmapMode.Linear,
			AddressModeU = VkSamplerAddressMode.Repeat,
			AddressModeV = VkSamplerAddressMode.Repeat,
			AddressModeW = VkSamplerAddressMode.Repeat,
			MipLodBias = 0f,
			AnisotropyEnable = true,
			MaxAnisotropy = 8f,
			CompareEnable = false,
			CompareOp = VkCompareOp.Never,
			MinLod = 0f,
			MaxLod = 1000f,
			BorderColor = VkBorderColor.FloatOpaqueBlack,
			UnnormalizedCoordinates = false
		});

		/// <summary>
		/// This is the level-16 variant, the highest one GetLinearRepeatSampler accepts.
		/// </summary>
		public static readonly PtrOwner<VkSamplerCreateInfo> LinearRepeatAniso16 = new PtrOwner<VkSamplerCreateInfo>(new VkSamplerCreateInfo
		{
			MagFilter = VkFilter.Linear,
			MinFilter = VkFilter.Linear,
			MipmapMode = VkSamplerMipmapMode.Linear,
			AddressModeU = VkSamplerAddressMode.Repeat,
			AddressModeV = VkSamplerAddressMode.Repeat,
			AddressModeW = VkSamplerAddressMode.Repeat,
			MipLodBias = 0f,
			AnisotropyEnable = true,
			MaxAnisotropy = 16f,
			CompareEnable = false,
			CompareOp = VkCompareOp.Never,
			MinLod = 0f,
			MaxLod = 1000f,
			BorderColor = VkBorderColor.FloatOpaqueBlack,
			UnnormalizedCoordinates = false
		});

		/// <summary>
		/// ClampToEdge on all axes makes a coordinate of 1.3 sample the last texel, and -0.2
		/// samples the first; BorderColor is still unused. GetLinearRepeatSampler cannot return
		/// this preset, so it has no anisotropic versions.
		/// </summary>
		public static readonly PtrOwner<VkSamplerCreateInfo> LinearClampSampler = new PtrOwner<VkSamplerCreateInfo>(new VkSamplerCreateInfo
		{
			MagFilter = VkFilter.Linear,
			MinFilter = VkFilter.Linear,
			MipmapMode = VkSamplerMipmapMode.Linear,
			AddressModeU = VkSamplerAddressMode.ClampToEdge,
			AddressModeV = VkSamplerAddressMode.ClampToEdge,
			AddressModeW = VkSamplerAddressMode.ClampToEdge,
			MipLodBias = 0f,
			AnisotropyEnable = false,
			MaxAnisotropy = 0f,
			CompareEnable = false,
			CompareOp = VkCompareOp.Never,
			MinLod = 0f,
			MaxLod = 1000f,
			BorderColor = VkBorderColor.FloatOpaqueBlack,
			UnnormalizedCoordinates = false
		});

		/// <summary>
		/// Uses nearest filtering and nearest mip selection, so texels are never blended. U
		/// repeats, so 1.25 samples like 0.25, while V and W clamp, so 1.25 samples the edge texel.
		/// </summary>
		public static readonly PtrOwner<VkSamplerCreateInfo> PlanetPoint = new PtrOwner<VkSamplerCreateInfo>(new VkSamplerCreateInfo
		{
			MagFilter = VkFilter.Nearest,
			MinFilter = VkFilter.Nearest,
			MipmapMode = VkSamplerMipmapMode.Nearest,
			AddressModeU = VkSamplerAddressMode.Repeat,
			AddressModeV = VkSamplerAddressMode.ClampToEdge,
			AddressModeW = VkSamplerAddressMode.ClampToEdge,
			MipLodBias = 0f,
			AnisotropyEnable = false,
			MaxAnisotropy = 0f,
			CompareEnable = false,
			CompareOp = VkCompareOp.Never,
			MinLod = 0f,
			MaxLod = 1000f,
			BorderColor = VkBorderColor.FloatOpaqueBlack,
			UnnormalizedCoordinates = false
		});
	}
}
