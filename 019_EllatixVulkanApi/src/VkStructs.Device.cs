/*
 * Declares the structures for querying a physical device's features, properties, limits, queue
 * families and memory, and for allocating memory that has device addresses. Queries start from the
 * fixed core blocks and go on to the 2 variants, whose Next pointer chains extension structures
 * that the driver fills in the same call. The same feature chain, with the wanted members set, is
 * then passed on when the device is created. Every SType comes from a field initializer, so each
 * struct must be built with new T() before it is chained. Fixed buffers and inline arrays
 * reproduce the C arrays in place, which keeps sizes and offsets equal to what the driver expects.
 */
using System.Runtime.CompilerServices;

namespace Ellatix.VulkanApi;

// Physical device features, properties and limits, queue families and device addresses, in VkStructs.cs's form.

public struct VkPhysicalDeviceFeatures
{
    /// <summary>
    /// The driver reads these by position, so the block must keep exactly the Vulkan order; one
    /// missing or extra Bool32 shifts every feature after it.
    /// </summary>
    public Bool32 RobustBufferAccess;
    public Bool32 FullDrawIndexUint32;
    public Bool32 ImageCubeArray;
    public Bool32 IndependentBlend;
    public Bool32 GeometryShader;
    public Bool32 TessellationShader;
    public Bool32 SampleRateShading;
    public Bool32 DualSrcBlend;
    public Bool32 LogicOp;
    public Bool32 MultiDrawIndirect;
    public Bool32 DrawIndirectFirstInstance;
    public Bool32 DepthClamp;
    public Bool32 DepthBiasClamp;
    public Bool32 FillModeNonSolid;
    public Bool32 DepthBounds;
    public Bool32 WideLines;
    public Bool32 LargePoints;
    public Bool32 AlphaToOne;
    public Bool32 MultiViewport;
    public Bool32 SamplerAnisotropy;
    public Bool32 TextureCompressionETC2;
    public Bool32 TextureCompressionASTC_LDR;
    public Bool32 TextureCompressionBC;
    public Bool32 OcclusionQueryPrecise;
    public Bool32 PipelineStatisticsQuery;
    public Bool32 VertexPipelineStoresAndAtomics;
    public Bool32 FragmentStoresAndAtomics;
    public Bool32 ShaderTessellationAndGeometryPointSize;
    public Bool32 ShaderImageGatherExtended;
    public Bool32 ShaderStorageImageExtendedFormats;
    public Bool32 ShaderStorageImageMultisample;
    public Bool32 ShaderStorageImageReadWithoutFormat;
    public Bool32 ShaderStorageImageWriteWithoutFormat;
    public Bool32 ShaderUniformBufferArrayDynamicIndexing;
    public Bool32 ShaderSampledImageArrayDynamicIndexing;
    public Bool32 ShaderStorageBufferArrayDynamicIndexing;
    public Bool32 ShaderStorageImageArrayDynamicIndexing;
    public Bool32 ShaderClipDistance;
    public Bool32 ShaderCullDistance;
    public Bool32 ShaderFloat64;
    public Bool32 ShaderInt64;
    public Bool32 ShaderInt16;
    public Bool32 ShaderResourceResidency;
    public Bool32 ShaderResourceMinLod;
    public Bool32 SparseBinding;
    public Bool32 SparseResidencyBuffer;
    public Bool32 SparseResidencyImage2D;
    public Bool32 SparseResidencyImage3D;
    public Bool32 SparseResidency2Samples;
    public Bool32 SparseResidency4Samples;
    public Bool32 SparseResidency8Samples;
    public Bool32 SparseResidency16Samples;
    public Bool32 SparseResidencyAliased;
    public Bool32 VariableMultisampleRate;
    public Bool32 InheritedQueries;
}

public unsafe struct VkPhysicalDeviceFeatures2()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceFeatures2;
    public void* Next;
    /// <summary>
    /// Embedded by value, so one call fills the core features and every structure hung off Next.
    /// </summary>
    public VkPhysicalDeviceFeatures Features;
}

public unsafe struct VkPhysicalDeviceVulkan13Features()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceVulkan13Features;
    public void* Next;
    /// <summary>
    /// Members such as DynamicRendering and Synchronization2 repeat the single-feature structs
    /// below, and Vulkan forbids a device creation chain that holds this struct together with any
    /// of those.
    /// </summary>
    public Bool32 RobustImageAccess;
    public Bool32 InlineUniformBlock;
    public Bool32 DescriptorBindingInlineUniformBlockUpdateAfterBind;
    public Bool32 PipelineCreationCacheControl;
    public Bool32 PrivateData;
    public Bool32 ShaderDemoteToHelperInvocation;
    public Bool32 ShaderTerminateInvocation;
    public Bool32 SubgroupSizeControl;
    public Bool32 ComputeFullSubgroups;
    public Bool32 Synchronization2;
    public Bool32 TextureCompressionASTC_HDR;
    public Bool32 ShaderZeroInitializeWorkgroupMemory;
    public Bool32 DynamicRendering;
    public Bool32 ShaderIntegerDotProduct;
    public Bool32 Maintenance4;
}

public unsafe struct VkPhysicalDeviceDescriptorIndexingFeatures()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceDescriptorIndexingFeatures;
    public void* Next;
    public Bool32 ShaderInputAttachmentArrayDynamicIndexing;
    public Bool32 ShaderUniformTexelBufferArrayDynamicIndexing;
    public Bool32 ShaderStorageTexelBufferArrayDynamicIndexing;
    public Bool32 ShaderUniformBufferArrayNonUniformIndexing;
    public Bool32 ShaderSampledImageArrayNonUniformIndexing;
    public Bool32 ShaderStorageBufferArrayNonUniformIndexing;
    public Bool32 ShaderStorageImageArrayNonUniformIndexing;
    public Bool32 ShaderInputAttachmentArrayNonUniformIndexing;
    public Bool32 ShaderUniformTexelBufferArrayNonUniformIndexing;
    public Bool32 ShaderStorageTexelBufferArrayNonUniformIndexing;
    public Bool32 DescriptorBindingUniformBufferUpdateAfterBind;
    public Bool32 DescriptorBindingSampledImageUpdateAfterBind;
    public Bool32 DescriptorBindingStorageImageUpdateAfterBind;
    public Bool32 DescriptorBindingStorageBufferUpdateAfterBind;
    public Bool32 DescriptorBindingUniformTexelBufferUpdateAfterBind;
    public Bool32 DescriptorBindingStorageTexelBufferUpdateAfterBind;
    public Bool32 DescriptorBindingUpdateUnusedWhilePending;
    /// <summary>
    /// PartiallyBound allows bindings to hold unwritten descriptors as long as the shader never
    /// reaches them.
    /// </summary>
    public Bool32 DescriptorBindingPartiallyBound;
    public Bool32 DescriptorBindingVariableDescriptorCount;
    public Bool32 RuntimeDescriptorArray;
}

public unsafe struct VkPhysicalDeviceDynamicRenderingFeatures()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceDynamicRenderingFeatures;
    public void* Next;
    public Bool32 DynamicRendering;
}

public unsafe struct VkPhysicalDeviceSynchronization2Features()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceSynchronization2Features;
    public void* Next;
    public Bool32 Synchronization2;
}

public unsafe struct VkPhysicalDeviceShaderDrawParametersFeatures()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceShaderDrawParametersFeatures;
    public void* Next;
    public Bool32 ShaderDrawParameters;
}

public unsafe struct VkPhysicalDeviceMultiviewFeatures()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceMultiviewFeatures;
    public void* Next;
    public Bool32 Multiview;
    public Bool32 MultiviewGeometryShader;
    public Bool32 MultiviewTessellationShader;
}

public unsafe struct VkPhysicalDeviceBufferDeviceAddressFeatures()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceBufferDeviceAddressFeatures;
    public void* Next;
    /// <summary>
    /// Must be enabled, and the allocation must carry the device-address flag in
    /// VkMemoryAllocateFlagsInfo, before a buffer's address can be queried with
    /// VkBufferDeviceAddressInfo.
    /// </summary>
    public Bool32 BufferDeviceAddress;
    public Bool32 BufferDeviceAddressCaptureReplay;
    public Bool32 BufferDeviceAddressMultiDevice;
}

/// <summary>
/// Makes sense only when the portability subset extension is present; each false member marks a
/// capability that such a device lacks.
/// </summary>
public unsafe struct VkPhysicalDevicePortabilitySubsetFeaturesKHR()
{
    public VkStructureType SType = VkStructureType.PhysicalDevicePortabilitySubsetFeaturesKHR;
    public void* Next;
    public Bool32 ConstantAlphaColorBlendFactors;
    public Bool32 Events;
    public Bool32 ImageViewFormatReinterpretation;
    public Bool32 ImageViewFormatSwizzle;
    public Bool32 ImageView2DOn3DImage;
    public Bool32 MultisampleArrayImage;
    public Bool32 MutableComparisonSamplers;
    public Bool32 PointPolygons;
    public Bool32 SamplerMipLodBias;
    public Bool32 SeparateStencilMaskRef;
    public Bool32 ShaderSampleRateInterpolationFunctions;
    public Bool32 TessellationIsolines;
    public Bool32 TessellationPointMode;
    public Bool32 TriangleFans;
    public Bool32 VertexAttributeAccessBeyondStride;
}

public unsafe struct VkPhysicalDeviceRayQueryFeaturesKHR()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceRayQueryFeaturesKHR;
    public void* Next;
    public Bool32 RayQuery;
}

public unsafe struct VkPhysicalDeviceRayTracingPipelineFeaturesKHR()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceRayTracingPipelineFeaturesKHR;
    public void* Next;
    public Bool32 RayTracingPipeline;
    public Bool32 RayTracingPipelineShaderGroupHandleCaptureReplay;
    public Bool32 RayTracingPipelineShaderGroupHandleCaptureReplayMixed;
    public Bool32 RayTracingPipelineTraceRaysIndirect;
    public Bool32 RayTraversalPrimitiveCulling;
}

public unsafe struct VkPhysicalDeviceAccelerationStructureFeaturesKHR()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceAccelerationStructureFeaturesKHR;
    public void* Next;
    /// <summary>
    /// Ray tracing pipelines and ray queries also need AccelerationStructure enabled.
    /// </summary>
    public Bool32 AccelerationStructure;
    public Bool32 AccelerationStructureCaptureReplay;
    public Bool32 AccelerationStructureIndirectBuild;
    public Bool32 AccelerationStructureHostCommands;
    public Bool32 DescriptorBindingAccelerationStructureUpdateAfterBind;
}

public unsafe struct VkPhysicalDeviceProperties
{
    public VkVersion ApiVersion;
    public uint DriverVersion;
    public uint VendorID;
    public int DeviceID;
    public VkPhysicalDeviceType DeviceType;
    /// <summary>
    /// DeviceName is null-terminated UTF-8 inside 256 bytes; PipelineCacheUUID is 16 raw bytes
    /// compared against saved pipeline cache data, not text.
    /// </summary>
    public fixed byte DeviceName[256];
    public fixed byte PipelineCacheUUID[16];
    /// <summary>
    /// Embedded by value, so the limits sit at a fixed offset inside the properties.
    /// </summary>
    public VkPhysicalDeviceLimits Limits;
    public VkPhysicalDeviceSparseProperties SparseProperties;
}

public unsafe struct VkPhysicalDeviceProperties2()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceProperties2;
    public void* Next;
    public VkPhysicalDeviceProperties Properties;
}

public unsafe struct VkPhysicalDeviceLimits
{
    public int MaxImageDimension1D;
    public int MaxImageDimension2D;
    public int MaxImageDimension3D;
    public int MaxImageDimensionCube;
    public int MaxImageArrayLayers;
    public int MaxTexelBufferElements;
    public int MaxUniformBufferRange;
    public int MaxStorageBufferRange;
    /// <summary>
    /// Total bytes of push constants across all ranges; for example, 128 holds two 64-byte
    /// matrices.
    /// </summary>
    public uint MaxPushConstantsSize;
    public int MaxMemoryAllocationCount;
    public int MaxSamplerAllocationCount;
    public ulong BufferImageGranularity;
    public ulong SparseAddressSpaceSize;
    /// <summary>
    /// Set numbers that shaders use must be below this.
    /// </summary>
    public int MaxBoundDescriptorSets;
    public int MaxPerStageDescriptorSamplers;
    public int MaxPerStageDescriptorUniformBuffers;
    public int MaxPerStageDescriptorStorageBuffers;
    public int MaxPerStageDescriptorSampledImages;
    public int MaxPerStageDescriptorStorageImages;
    public int MaxPerStageDescriptorInputAttachments;
    public int MaxPerStageResources;
    public int MaxDescriptorSetSamplers;
    public int MaxDescriptorSetUniformBuffers;
    public int MaxDescriptorSetUniformBuffersDynamic;
    public int MaxDescriptorSetStorageBuffers;
    public int MaxDescriptorSetStorageBuffersDynamic;
    public int MaxDescriptorSetSampledImages;
    public int MaxDescriptorSetStorageImages;
    public int MaxDescriptorSetInputAttachments;
    public int MaxVertexInputAttributes;
    public int MaxVertexInputBindings;
    public uint MaxVertexInputAttributeOffset;
    public uint MaxVertexInputBindingStride;
    public int MaxVertexOutputComponents;
    public int MaxTessellationGenerationLevel;
    public uint MaxTessellationPatchSize;
    public int MaxTessellationControlPerVertexInputComponents;
    public int MaxTessellationControlPerVertexOutputComponents;
    public int MaxTessellationControlPerPatchOutputComponents;
    public int MaxTessellationControlTotalOutputComponents;
    public int MaxTessellationEvaluationInputComponents;
    public int MaxTessellationEvaluationOutputComponents;
    public int MaxGeometryShaderInvocations;
    public int MaxGeometryInputComponents;
    public int MaxGeometryOutputComponents;
    public int MaxGeometryOutputVertices;
    public int MaxGeometryTotalOutputComponents;
    public int MaxFragmentInputComponents;
    public int MaxFragmentOutputAttachments;
    public int MaxFragmentDualSrcAttachments;
    public int MaxFragmentCombinedOutputResources;
    public uint MaxComputeSharedMemorySize;
    /// <summary>
    /// The three entries are for x, y and z; a workgroup of 16 by 16 by 1 is 256 invocations, which
    /// must also fit under MaxComputeWorkGroupInvocations.
    /// </summary>
    public fixed uint MaxComputeWorkGroupCount[3];
    public int MaxComputeWorkGroupInvocations;
    public fixed uint MaxComputeWorkGroupSize[3];
    public uint SubPixelPrecisionBits;
    public uint SubTexelPrecisionBits;
    public uint MipmapPrecisionBits;
    public uint MaxDrawIndexedIndexValue;
    public int MaxDrawIndirectCount;
    public float MaxSamplerLodBias;
    public float MaxSamplerAnisotropy;
    public int MaxViewports;
    public fixed uint MaxViewportDimensions[2];
    /// <summary>
    /// The minimum and maximum values a viewport corner may reach.
    /// </summary>
    public fixed float ViewportBoundsRange[2];
    public uint ViewportSubPixelBits;
    /// <summary>
    /// nuint matches C size_t, so this field and the offsets after it change with the process
    /// bitness exactly as the C struct does.
    /// </summary>
    public nuint MinMemoryMapAlignment;
    public ulong MinTexelBufferOffsetAlignment;
    /// <summary>
    /// Uniform buffer offsets bound to descriptors must be multiples of this; with 256, a 100-byte
    /// block placed per frame uses offsets 0, 256 and 512.
    /// </summary>
    public ulong MinUniformBufferOffsetAlignment;
    public ulong MinStorageBufferOffsetAlignment;
    public int MinTexelOffset;
    public uint MaxTexelOffset;
    public int MinTexelGatherOffset;
    public uint MaxTexelGatherOffset;
    public float MinInterpolationOffset;
    public float MaxInterpolationOffset;
    public uint SubPixelInterpolationOffsetBits;
    public int MaxFramebufferWidth;
    public int MaxFramebufferHeight;
    public int MaxFramebufferLayers;
    public VkSampleCountFlags FramebufferColorSampleCounts;
    public VkSampleCountFlags FramebufferDepthSampleCounts;
    public VkSampleCountFlags FramebufferStencilSampleCounts;
    public VkSampleCountFlags FramebufferNoAttachmentsSampleCounts;
    public int MaxColorAttachments;
    public VkSampleCountFlags SampledImageColorSampleCounts;
    public VkSampleCountFlags SampledImageIntegerSampleCounts;
    public VkSampleCountFlags SampledImageDepthSampleCounts;
    public VkSampleCountFlags SampledImageStencilSampleCounts;
    public VkSampleCountFlags StorageImageSampleCounts;
    public int MaxSampleMaskWords;
    public Bool32 TimestampComputeAndGraphics;
    /// <summary>
    /// Nanoseconds per timestamp tick; with a period of 2.0, timestamps 5000 and 8000 lie 6000 ns
    /// apart.
    /// </summary>
    public float TimestampPeriod;
    public int MaxClipDistances;
    public int MaxCullDistances;
    public int MaxCombinedClipAndCullDistances;
    public int DiscreteQueuePriorities;
    /// <summary>
    /// Each holds the smallest and the largest supported value.
    /// </summary>
    public fixed float PointSizeRange[2];
    public fixed float LineWidthRange[2];
    public float PointSizeGranularity;
    public float LineWidthGranularity;
    public Bool32 StrictLines;
    public Bool32 StandardSampleLocations;
    public ulong OptimalBufferCopyOffsetAlignment;
    public ulong OptimalBufferCopyRowPitchAlignment;
    /// <summary>
    /// Flush and invalidate ranges on non-coherent memory must be aligned to this; with 64, a
    /// 10-byte range at byte 100 widens to bytes 64 to 127.
    /// </summary>
    public ulong NonCoherentAtomSize;
}

public unsafe struct VkPhysicalDeviceMemoryProperties2()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceMemoryProperties2;
    public void* Next;
    /// <summary>
    /// Chain VkPhysicalDeviceMemoryBudgetPropertiesEXT on Next to get heap budgets in the same
    /// call.
    /// </summary>
    public VkPhysicalDeviceMemoryProperties MemoryProperties;
}

public unsafe struct VkPhysicalDeviceMemoryBudgetPropertiesEXT()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceMemoryBudgetPropertiesEXT;
    public void* Next;
    /// <summary>
    /// Indexed by heap like MemoryHeaps; only entries below MemoryHeapCount hold data.
    /// </summary>
    public fixed ulong HeapBudget[16];
    public fixed ulong HeapUsage[16];
}

public unsafe struct VkPhysicalDeviceRayTracingPipelinePropertiesKHR()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceRayTracingPipelinePropertiesKHR;
    public void* Next;
    public ByteSize32 ShaderGroupHandleSize;
    public int MaxRayRecursionDepth;
    public uint MaxShaderGroupStride;
    public int ShaderGroupBaseAlignment;
    public uint ShaderGroupHandleCaptureReplaySize;
    public int MaxRayDispatchInvocationCount;
    /// <summary>
    /// A shader binding table record stride is the handle size plus the record data, rounded up to
    /// this, and each region starts at a multiple of ShaderGroupBaseAlignment; a 32-byte handle
    /// with 8 bytes of data and an alignment of 32 gives a 64-byte stride.
    /// </summary>
    public uint ShaderGroupHandleAlignment;
    public uint MaxRayHitAttributeSize;
}

public unsafe struct VkPhysicalDeviceAccelerationStructurePropertiesKHR()
{
    public VkStructureType SType = VkStructureType.PhysicalDeviceAccelerationStructurePropertiesKHR;
    public void* Next;
    public ulong MaxGeometryCount;
    public ulong MaxInstanceCount;
    public ulong MaxPrimitiveCount;
    public int MaxPerStageDescriptorAccelerationStructures;
    public int MaxPerStageDescriptorUpdateAfterBindAccelerationStructures;
    public int MaxDescriptorSetAccelerationStructures;
    public int MaxDescriptorSetUpdateAfterBindAccelerationStructures;
    /// <summary>
    /// Scratch addresses passed to acceleration structure builds must be multiples of this.
    /// </summary>
    public int MinAccelerationStructureScratchOffsetAlignment;
}

public struct VkQueueFamilyProperties
{
    public VkQueueFlags QueueFlags;
    /// <summary>
    /// The most queues that device creation may request from this family.
    /// </summary>
    public int QueueCount;
    /// <summary>
    /// Zero means the family's queues write no timestamps; otherwise only this many low bits count,
    /// so with 36 values wrap after 2^36 ticks.
    /// </summary>
    public uint TimestampValidBits;
    /// <summary>
    /// Image transfers on this family must use offsets and extents that are multiples of this; all
    /// zeros means whole mip levels only.
    /// </summary>
    public VkExtent3D MinImageTransferGranularity;
}

public unsafe struct VkMemoryAllocateFlagsInfo()
{
    public VkStructureType SType = VkStructureType.MemoryAllocateFlagsInfo;
    public void* Next;
    public VkMemoryAllocateFlags Flags;
    /// <summary>
    /// Read only when Flags includes the device-mask bit; allocations used for device addresses
    /// need the device-address flag here.
    /// </summary>
    public uint DeviceMask;
}

public unsafe struct VkBufferDeviceAddressInfo()
{
    public VkStructureType SType = VkStructureType.BufferDeviceAddressInfo;
    public void* Next;
    public VkBuffer Buffer;
}

public struct VkPhysicalDeviceMemoryProperties
{
    public int MemoryTypeCount;
    /// <summary>
    /// Only the first MemoryTypeCount of the 32 entries hold data; bit i of a resource's
    /// memoryTypeBits refers to MemoryTypes[i], so 0b0110 allows types 1 and 2.
    /// </summary>
    public MemoryTypeArray MemoryTypes;
    public int MemoryHeapCount;
    public MemoryHeapArray MemoryHeaps;

    /// <summary>
    /// InlineArray repeats _element0 into 32 contiguous entries, matching the C array;
    /// MemoryHeapArray's 16 matches the heap array and HeapBudget.
    /// </summary>
    [InlineArray(32)]
    public struct MemoryTypeArray
    {
        private VkMemoryType _element0;
    }

    [InlineArray(16)]
    public struct MemoryHeapArray
    {
        private VkMemoryHeap _element0;
    }
}

public struct VkMemoryType
{
    public VkMemoryPropertyFlags PropertyFlags;
    /// <summary>
    /// An index into MemoryHeaps; several types may share one heap and so draw from the same space.
    /// </summary>
    public int HeapIndex;
}

public struct VkMemoryHeap
{
    /// <summary>
    /// Bytes in the whole heap, not free bytes; current usage comes from
    /// VkPhysicalDeviceMemoryBudgetPropertiesEXT.
    /// </summary>
    public ulong Size;
    public VkMemoryHeapFlags Flags;
}
