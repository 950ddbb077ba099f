/*
 * Describes graphics and compute pipeline creation as blittable structs whose pointer fields
 * reference caller-owned arrays. VkGraphicsPipelineCreateInfo gathers one pointer per
 * fixed-function state block, each filled separately, while VkComputePipelineCreateInfo embeds its
 * single stage by value. Each count field sizes the array its neighbouring pointer points to, and
 * that memory must stay valid until the Vulkan call consuming the struct returns. Only `new T()`
 * runs the initializer that sets SType, so values made by default, by stackalloc, as array
 * elements or as embedded fields start with SType unset.
 */
using Ellatix.Numerics;

namespace Ellatix.VulkanApi;

// Pipeline state, shader modules, samplers and image views, in VkStructs.cs's form.

public unsafe struct VkPipelineLayoutCreateInfo()
{
    public VkStructureType SType = VkStructureType.PipelineLayoutCreateInfo;
    public void* Next;
    public VkPipelineLayoutCreateFlags Flags;
    /// <summary>
    /// SetLayouts is read in set order, so the layout at index 1 describes set 1 in the shaders.
    /// </summary>
    public int SetLayoutCount;
    public VkDescriptorSetLayout* SetLayouts;
    public int PushConstantRangeCount;
    public VkPushConstantRange* PushConstantRanges;
}

public struct VkPushConstantRange
{
    public VkShaderStageFlags StageFlags;
    /// <summary>
    /// Offset and Size are byte counts that Vulkan requires to be multiples of 4; a 64-byte matrix
    /// placed after a 16-byte vector uses Offset 16 and Size 64.
    /// </summary>
    public ByteSize32 Offset;
    public ByteSize32 Size;
}

public unsafe struct VkGraphicsPipelineCreateInfo()
{
    public VkStructureType SType = VkStructureType.GraphicsPipelineCreateInfo;
    public void* Next;
    public VkPipelineCreateFlags Flags;
    public int StageCount;
    public VkPipelineShaderStageCreateInfo* Stages;
    public VkPipelineVertexInputStateCreateInfo* VertexInputState;
    public VkPipelineInputAssemblyStateCreateInfo* InputAssemblyState;
    /// <summary>
    /// State pointers for blocks Vulkan ignores may be null, for example TessellationState when
    /// Stages has no tessellation shaders.
    /// </summary>
    public VkPipelineTessellationStateCreateInfo* TessellationState;
    public VkPipelineViewportStateCreateInfo* ViewportState;
    public VkPipelineRasterizationStateCreateInfo* RasterizationState;
    public VkPipelineMultisampleStateCreateInfo* MultisampleState;
    public VkPipelineDepthStencilStateCreateInfo* DepthStencilState;
    public VkPipelineColorBlendStateCreateInfo* ColorBlendState;
    public VkPipelineDynamicStateCreateInfo* DynamicState;
    public VkPipelineLayout Layout;
    /// <summary>
    /// With dynamic rendering RenderPass is left at its default handle and a
    /// VkPipelineRenderingCreateInfo is chained through Next instead; otherwise Subpass indexes
    /// that render pass's subpasses.
    /// </summary>
    public VkRenderPass RenderPass;
    public int Subpass;
    /// <summary>
    /// BasePipelineHandle and BasePipelineIndex are read only when Flags request a derivative
    /// pipeline; Vulkan's convention for an unused index is -1.
    /// </summary>
    public VkPipeline BasePipelineHandle;
    public int BasePipelineIndex;
}

public unsafe struct VkComputePipelineCreateInfo()
{
    public VkStructureType SType = VkStructureType.ComputePipelineCreateInfo;
    public void* Next;
    public VkPipelineCreateFlags Flags;
    /// <summary>
    /// Stage is held by value and `new VkComputePipelineCreateInfo()` runs no constructor for it,
    /// so assign it a constructed VkPipelineShaderStageCreateInfo to get its SType set.
    /// </summary>
    public VkPipelineShaderStageCreateInfo Stage;
    public VkPipelineLayout Layout;
    public VkPipeline BasePipelineHandle;
    public int BasePipelineIndex;
}

public unsafe struct VkPipelineShaderStageCreateInfo()
{
    public VkStructureType SType = VkStructureType.PipelineShaderStageCreateInfo;
    public void* Next;
    public VkPipelineShaderStageCreateFlags Flags;
    public VkShaderStageFlags Stage;
    public VkShaderModule Module;
    /// <summary>
    /// Name points to a null-terminated UTF-8 entry-point name such as main, which must outlive the
    /// create call.
    /// </summary>
    public byte* Name;
    public VkSpecializationInfo* SpecializationInfo;
}

public unsafe struct VkSpecializationInfo
{
    /// <summary>
    /// Each map entry copies Size bytes from Data at Offset into the constant with ConstantID; two
    /// int constants with IDs 0 and 1 at offsets 0 and 4 need DataSize 8.
    /// </summary>
    public int MapEntryCount;
    public VkSpecializationMapEntry* MapEntries;
    public ByteSize DataSize;
    public void* Data;
}

public struct VkSpecializationMapEntry
{
    public int ConstantID;
    public ByteSize32 Offset;
    public ByteSize Size;
}

public unsafe struct VkPipelineVertexInputStateCreateInfo()
{
    public VkStructureType SType = VkStructureType.PipelineVertexInputStateCreateInfo;
    public void* Next;
    public VkPipelineVertexInputStateCreateFlags Flags;
    public int VertexBindingDescriptionCount;
    public VkVertexInputBindingDescription* VertexBindingDescriptions;
    public int VertexAttributeDescriptionCount;
    public VkVertexInputAttributeDescription* VertexAttributeDescriptions;
}

public struct VkVertexInputBindingDescription
{
    public int Binding;
    /// <summary>
    /// Stride is the byte size of one element on this binding, and each attribute's Offset is its
    /// byte position inside that element; a three-float position at Offset 0 and a two-float
    /// coordinate at Offset 12 give Stride 20.
    /// </summary>
    public uint Stride;
    public VkVertexInputRate InputRate;
}

public struct VkVertexInputAttributeDescription
{
    public int Location;
    public int Binding;
    public VkFormat Format;
    public uint Offset;
}

public unsafe struct VkPipelineInputAssemblyStateCreateInfo()
{
    public VkStructureType SType = VkStructureType.PipelineInputAssemblyStateCreateInfo;
    public void* Next;
    public VkPipelineInputAssemblyStateCreateFlags Flags;
    public VkPrimitiveTopology Topology;
    public Bool32 PrimitiveRestartEnable;
}

public unsafe struct VkPipelineTessellationStateCreateInfo()
{
    public VkStructureType SType = VkStructureType.PipelineTessellationStateCreateInfo;
    public void* Next;
    public VkPipelineTessellationStateCreateFlags Flags;
    public int PatchControlPoints;
}

public unsafe struct VkPipelineViewportStateCreateInfo()
{
    public VkStructureType SType = VkStructureType.PipelineViewportStateCreateInfo;
    public void* Next;
    public VkPipelineViewportStateCreateFlags Flags;
    /// <summary>
    /// ViewportCount and ScissorCount must match; when viewports and scissors are dynamic states
    /// the pointers may be null and only the counts are read.
    /// </summary>
    public int ViewportCount;
    public VkViewport* Viewports;
    public int ScissorCount;
    public VkRect2D* Scissors;
}

public unsafe struct VkPipelineRasterizationStateCreateInfo()
{
    public VkStructureType SType = VkStructureType.PipelineRasterizationStateCreateInfo;
    public void* Next;
    public VkPipelineRasterizationStateCreateFlags Flags;
    public Bool32 DepthClampEnable;
    public Bool32 RasterizerDiscardEnable;
    public VkPolygonMode PolygonMode;
    public VkCullModeFlags CullMode;
    public VkFrontFace FrontFace;
    public Bool32 DepthBiasEnable;
    /// <summary>
    /// The applied bias is DepthBiasConstantFactor times the smallest resolvable depth step plus
    /// DepthBiasSlopeFactor times the polygon's depth slope, limited by DepthBiasClamp when that is
    /// nonzero.
    /// </summary>
    public float DepthBiasConstantFactor;
    public float DepthBiasClamp;
    public float DepthBiasSlopeFactor;
    /// <summary>
    /// LineWidth has no initializer, so a constructed value leaves it at 0; Vulkan expects 1.0
    /// unless wide lines are enabled or line width is dynamic.
    /// </summary>
    public float LineWidth;
}

public unsafe struct VkPipelineMultisampleStateCreateInfo()
{
    public VkStructureType SType = VkStructureType.PipelineMultisampleStateCreateInfo;
    public void* Next;
    public VkPipelineMultisampleStateCreateFlags Flags;
    public VkSampleCountFlags RasterizationSamples;
    public Bool32 SampleShadingEnable;
    public float MinSampleShading;
    /// <summary>
    /// SampleMask may be null to keep every sample; otherwise it holds one uint per 32 samples, so
    /// 4 samples read one word and 64 samples read two.
    /// </summary>
    public uint* SampleMask;
    public Bool32 AlphaToCoverageEnable;
    public Bool32 AlphaToOneEnable;
}

public unsafe struct VkPipelineColorBlendStateCreateInfo()
{
    public VkStructureType SType = VkStructureType.PipelineColorBlendStateCreateInfo;
    public void* Next;
    public VkPipelineColorBlendStateCreateFlags Flags;
    public Bool32 LogicOpEnable;
    public VkLogicOp LogicOp;
    /// <summary>
    /// AttachmentCount must equal the color attachment count of the subpass or rendering info the
    /// pipeline targets, and BlendConstants are read only by the constant blend factors.
    /// </summary>
    public int AttachmentCount;
    public VkPipelineColorBlendAttachmentState* Attachments;
    public float4 BlendConstants;
}

public struct VkPipelineColorBlendAttachmentState
{
    public Bool32 BlendEnable;
    /// <summary>
    /// The blended color is the source color times SrcColorBlendFactor combined by ColorBlendOp
    /// with the destination color times DstColorBlendFactor; ordinary alpha blending uses source
    /// alpha, one minus source alpha and add.
    /// </summary>
    public VkBlendFactor SrcColorBlendFactor;
    public VkBlendFactor DstColorBlendFactor;
    public VkBlendOp ColorBlendOp;
    public VkBlendFactor SrcAlphaBlendFactor;
    public VkBlendFactor DstAlphaBlendFactor;
    public VkBlendOp AlphaBlendOp;
    /// <summary>
    /// ColorWriteMask has no initializer, and an empty mask writes no channel even when BlendEnable
    /// is off.
    /// </summary>
    public VkColorComponentFlags ColorWriteMask;
}

public unsafe struct VkPipelineDepthStencilStateCreateInfo()
{
    public VkStructureType SType = VkStructureType.PipelineDepthStencilStateCreateInfo;
    public void* Next;
    public VkPipelineDepthStencilStateCreateFlags Flags;
    public Bool32 DepthTestEnable;
    public Bool32 DepthWriteEnable;
    public VkCompareOp DepthCompareOp;
    public Bool32 DepthBoundsTestEnable;
    public Bool32 StencilTestEnable;
    /// <summary>
    /// Front applies to front-facing polygons as FrontFace in the rasterization state defines them,
    /// Back to the rest.
    /// </summary>
    public VkStencilOpState Front;
    public VkStencilOpState Back;
    public float MinDepthBounds;
    public float MaxDepthBounds;
}

public struct VkStencilOpState
{
    public VkStencilOp FailOp;
    public VkStencilOp PassOp;
    public VkStencilOp DepthFailOp;
    public VkCompareOp CompareOp;
    /// <summary>
    /// The test compares Reference AND CompareMask with the stored value AND CompareMask using
    /// CompareOp; WriteMask limits which bits the chosen operation changes.
    /// </summary>
    public uint CompareMask;
    public uint WriteMask;
    public uint Reference;
}

public unsafe struct VkPipelineDynamicStateCreateInfo()
{
    public VkStructureType SType = VkStructureType.PipelineDynamicStateCreateInfo;
    public void* Next;
    public VkPipelineDynamicStateCreateFlags Flags;
    public int DynamicStateCount;
    /// <summary>
    /// Each listed state comes from command buffer calls, and the pipeline's baked value for it is
    /// ignored.
    /// </summary>
    public VkDynamicState* DynamicStates;
}

public unsafe struct VkShaderModuleCreateInfo()
{
    public VkStructureType SType = VkStructureType.ShaderModuleCreateInfo;
    public void* Next;
    public VkShaderModuleCreateFlags Flags;
    /// <summary>
    /// CodeSize counts bytes and must be a multiple of 4, while Code points to 32-bit SPIR-V words;
    /// a 1024-word module needs CodeSize 4096.
    /// </summary>
    public ByteSize CodeSize;
    public int* Code;
}

public unsafe struct VkSamplerCreateInfo()
{
    public VkStructureType SType = VkStructureType.SamplerCreateInfo;
    public void* Next;
    public VkSamplerCreateFlags Flags;
    public VkFilter MagFilter;
    public VkFilter MinFilter;
    public VkSamplerMipmapMode MipmapMode;
    public VkSamplerAddressMode AddressModeU;
    public VkSamplerAddressMode AddressModeV;
    public VkSamplerAddressMode AddressModeW;
    public float MipLodBias;
    public Bool32 AnisotropyEnable;
    /// <summary>
    /// MaxAnisotropy is read only when AnisotropyEnable is set, and CompareOp only when
    /// CompareEnable is set.
    /// </summary>
    public float MaxAnisotropy;
    public Bool32 CompareEnable;
    public VkCompareOp CompareOp;
    public float MinLod;
    public float MaxLod;
    public VkBorderColor BorderColor;
    public Bool32 UnnormalizedCoordinates;
}

public struct VkComponentMapping
{
    public VkComponentSwizzle R;
    public VkComponentSwizzle G;
    public VkComponentSwizzle B;
    public VkComponentSwizzle A;
}

public unsafe struct VkImageViewCreateInfo()
{
    public VkStructureType SType = VkStructureType.ImageViewCreateInfo;
    public void* Next;
    public VkImageViewCreateFlags Flags;
    public VkImage Image;
    public VkImageViewType ViewType;
    public VkFormat Format;
    public VkComponentMapping Components;
    public VkImageSubresourceRange SubresourceRange;
}

public struct VkImageSubresourceRange
{
    public VkImageAspectFlags AspectMask;
    /// <summary>
    /// The range covers LevelCount mips from BaseMipLevel and LayerCount layers from
    /// BaseArrayLayer; BaseMipLevel 2 with LevelCount 3 selects mips 2, 3 and 4.
    /// </summary>
    public int BaseMipLevel;
    public int LevelCount;
    public int BaseArrayLayer;
    public int LayerCount;
}

public struct VkOffset3D(int x, int y, int z)
{
    public int X = x;
    public int Y = y;
    public int Z = z;
}

public unsafe struct VkPipelineRenderingCreateInfo()
{
    public VkStructureType SType = VkStructureType.PipelineRenderingCreateInfo;
    public void* Next;
    /// <summary>
    /// ViewMask 0 turns multiview off; otherwise bit i enables view i, and ColorAttachmentFormats
    /// holds ColorAttachmentCount formats in attachment order.
    /// </summary>
    public int ViewMask;
    public int ColorAttachmentCount;
    public VkFormat* ColorAttachmentFormats;
    public VkFormat DepthAttachmentFormat;
    public VkFormat StencilAttachmentFormat;
}
