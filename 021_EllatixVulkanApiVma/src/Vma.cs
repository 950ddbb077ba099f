/*
 * Exposes the native Vulkan Memory Allocator library as raw platform-invoke entry points. Each
 * extern method is bound by its exact name to a C function in the library loaded as "vma", and
 * none of them adds managed logic. Callers create an allocator handle first and pass it to nearly
 * every other call. Pools, allocations, buffers, images and defragmentation contexts are made
 * through that handle, and each must be released with its matching destroy or free call before the
 * allocator is destroyed. The virtual-block functions are a separate group that takes a
 * VmaVirtualBlock instead of an allocator. Results come back as VkResult codes or through
 * out-pointers the caller supplies.
 */
using System.Runtime.InteropServices;
using Ellatix.Pointers;

namespace Ellatix.VulkanApi.Vma;

/// <summary>
/// Static container whose only member is the nested PInvoke class, so callers reach every binding
/// as Vma.PInvoke plus the C function name.
/// </summary>
public static class Vma
{
    /// <summary>
    /// ExactSpelling makes the runtime resolve each entry point by the literal method name, without
    /// character-set suffix probing. Every method name must therefore match the exported C symbol
    /// exactly, or the first call fails with EntryPointNotFoundException.
    /// </summary>
    public static class PInvoke
    {
        /// <summary>
        /// On VK_SUCCESS the library writes the new allocator handle to the location pAllocator
        /// points to. On any other result that handle must not be used.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCreateAllocator(Ptr<VmaAllocatorCreateInfo> pCreateInfo, Ptr<VmaAllocatorHandle> pAllocator);
        /// <summary>
        /// Every pool, allocation, buffer, image and defragmentation context made through this
        /// handle should be released first, since each one holds state inside the allocator.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaDestroyAllocator(VmaAllocatorHandle allocator);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaGetAllocatorInfo(VmaAllocatorHandle allocator, Ptr<VmaAllocatorInfo> pAllocatorInfo);
        /// <summary>
        /// The library writes the address of its own properties copy through the
        /// pointer-to-pointer. The caller reads through it but neither owns nor frees that memory,
        /// which lasts as long as the allocator.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaGetPhysicalDeviceProperties(VmaAllocatorHandle allocator, PtrPtr<VkPhysicalDeviceProperties> ppPhysicalDeviceProperties);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaGetMemoryProperties(VmaAllocatorHandle allocator, PtrPtr<VkPhysicalDeviceMemoryProperties> ppPhysicalDeviceMemoryProperties);
        /// <summary>
        /// memoryTypeIndex must be below the memory type count that vmaGetMemoryProperties reports.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaGetMemoryTypeProperties(VmaAllocatorHandle allocator, uint memoryTypeIndex, Ptr<VkMemoryPropertyFlags> pFlags);
        /// <summary>
        /// The frame index drives the allocator's per-frame budget bookkeeping. Calling it once per
        /// frame with an increasing number keeps the figures from vmaGetHeapBudgets current.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaSetCurrentFrameIndex(VmaAllocatorHandle allocator, uint frameIndex);
        /// <summary>
        /// Walks all blocks and allocations to fill the totals, so it costs more than
        /// vmaGetHeapBudgets and suits occasional diagnostics rather than per-frame use.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaCalculateStatistics(VmaAllocatorHandle allocator, Ptr<VmaTotalStatistics> pStats);
        /// <summary>
        /// pBudgets must point to an array with one VmaBudget per memory heap, not to a single
        /// struct, because the library writes an entry for every heap. For example, a device with 3
        /// heaps needs room for 3 values.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaGetHeapBudgets(VmaAllocatorHandle allocator, Ptr<VmaBudget> pBudgets);
        /// <summary>
        /// memoryTypeBits is a mask in which bit i allows memory type i, as in
        /// VkMemoryRequirements. For example, 0b0101 permits types 0 and 2. The chosen index is
        /// written to pMemoryTypeIndex, and if no allowed type fits, VK_ERROR_FEATURE_NOT_PRESENT
        /// is returned.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaFindMemoryTypeIndex(VmaAllocatorHandle allocator, uint memoryTypeBits, Ptr<VmaAllocationCreateInfo> pAllocationCreateInfo, Ptr<uint> pMemoryTypeIndex);
        /// <summary>
        /// Derives the allowed memory type bits from the buffer description instead of a caller
        /// mask, then chooses a type the same way vmaFindMemoryTypeIndex does.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaFindMemoryTypeIndexForBufferInfo(VmaAllocatorHandle allocator, Ptr<VkBufferCreateInfo> pBufferCreateInfo, Ptr<VmaAllocationCreateInfo> pAllocationCreateInfo, Ptr<uint> pMemoryTypeIndex);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaFindMemoryTypeIndexForImageInfo(VmaAllocatorHandle allocator, Ptr<VkImageCreateInfo> pImageCreateInfo, Ptr<VmaAllocationCreateInfo> pAllocationCreateInfo, Ptr<uint> pMemoryTypeIndex);
        /// <summary>
        /// Later allocations name the pool handle written to pPool in their VmaAllocationCreateInfo
        /// to draw from it. Destroy it with vmaDestroyPool only after its allocations are freed.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCreatePool(VmaAllocatorHandle allocator, Ptr<VmaPoolCreateInfo> pCreateInfo, Ptr<VmaPool> pPool);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaDestroyPool(VmaAllocatorHandle allocator, VmaPool pool);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaGetPoolStatistics(VmaAllocatorHandle allocator, VmaPool pool, Ptr<VmaStatistics> pPoolStats);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaCalculatePoolStatistics(VmaAllocatorHandle allocator, VmaPool pool, Ptr<VmaDetailedStatistics> pPoolStats);
        /// <summary>
        /// Margin checks run only when corruption detection is built into the native library.
        /// Otherwise an error code is returned instead of VK_SUCCESS.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCheckPoolCorruption(VmaAllocatorHandle allocator, VmaPool pool);
        /// <summary>
        /// Writes a pointer to the pool's own null-terminated name, or null if none is set. The
        /// caller reads the bytes but must not free them.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaGetPoolName(VmaAllocatorHandle allocator, VmaPool pool, PtrPtr<byte> ppName);
        /// <summary>
        /// pName must be a null-terminated byte string. The library keeps its own copy, so the
        /// caller's buffer may be released after the call, and null clears the name.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaSetPoolName(VmaAllocatorHandle allocator, VmaPool pool, Ptr<byte> pName);
        /// <summary>
        /// Allocates memory only and binds nothing, so the resource still needs a bind call
        /// afterwards. pAllocationInfo may be a null pointer when no details are wanted.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaAllocateMemory(VmaAllocatorHandle allocator, Ptr<VkMemoryRequirements> pVkMemoryRequirements, Ptr<VmaAllocationCreateInfo> pCreateInfo, Ptr<VmaAllocation> pAllocation, Ptr<VmaAllocationInfo> pAllocationInfo);
        /// <summary>
        /// pMemoryAllocateNext is chained into the VkMemoryAllocateInfo used for this allocation's
        /// own device memory, which lets extension structs reach vkAllocateMemory.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaAllocateDedicatedMemory(VmaAllocatorHandle allocator, Ptr<VkMemoryRequirements> pVkMemoryRequirements, Ptr<VmaAllocationCreateInfo> pCreateInfo, Ptr pMemoryAllocateNext, Ptr<VmaAllocation> pAllocation, Ptr<VmaAllocationInfo> pAllocationInfo);
        /// <summary>
        /// allocationCount sets how many handles are written to pAllocations and, when
        /// pAllocationInfo is given, how many info entries it receives. Both arrays must hold that
        /// many elements. If the call fails, no allocations from it remain.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaAllocateMemoryPages(VmaAllocatorHandle allocator, Ptr<VkMemoryRequirements> pVkMemoryRequirements, Ptr<VmaAllocationCreateInfo> pCreateInfo, nuint allocationCount, Ptr<VmaAllocation> pAllocations, Ptr<VmaAllocationInfo> pAllocationInfo);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaAllocateMemoryForBuffer(VmaAllocatorHandle allocator, VkBuffer buffer, Ptr<VmaAllocationCreateInfo> pCreateInfo, Ptr<VmaAllocation> pAllocation, Ptr<VmaAllocationInfo> pAllocationInfo);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaAllocateMemoryForImage(VmaAllocatorHandle allocator, VkImage image, Ptr<VmaAllocationCreateInfo> pCreateInfo, Ptr<VmaAllocation> pAllocation, Ptr<VmaAllocationInfo> pAllocationInfo);
        /// <summary>
        /// Passing a null allocation does nothing.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaFreeMemory(VmaAllocatorHandle allocator, VmaAllocation allocation);
        /// <summary>
        /// Frees allocationCount handles from the array and skips null entries. It pairs with
        /// vmaAllocateMemoryPages.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaFreeMemoryPages(VmaAllocatorHandle allocator, nuint allocationCount, Ptr<VmaAllocation> pAllocations);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaGetAllocationInfo(VmaAllocatorHandle allocator, VmaAllocation allocation, Ptr<VmaAllocationInfo> pAllocationInfo);
        /// <summary>
        /// Fills the extended info struct, which also reports the size of the block holding the
        /// allocation and whether the allocation has dedicated memory.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaGetAllocationInfo2(VmaAllocatorHandle allocator, VmaAllocation allocation, Ptr<VmaAllocationInfo2> pAllocationInfo);
        /// <summary>
        /// The library stores the pointer as given and never dereferences it, so whatever it points
        /// to stays owned by the caller.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaSetAllocationUserData(VmaAllocatorHandle allocator, VmaAllocation allocation, Ptr pUserData);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaSetAllocationName(VmaAllocatorHandle allocator, VmaAllocation allocation, Ptr<byte> pName);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaGetAllocationMemoryProperties(VmaAllocatorHandle allocator, VmaAllocation allocation, Ptr<VkMemoryPropertyFlags> pFlags);
        /// <summary>
        /// Mapping is reference counted per allocation, so each successful call needs exactly one
        /// vmaUnmapMemory. The pointer written through ppData stays valid until the count returns
        /// to zero, and the memory must be host-visible.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaMapMemory(VmaAllocatorHandle allocator, VmaAllocation allocation, PtrPtr ppData);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaUnmapMemory(VmaAllocatorHandle allocator, VmaAllocation allocation);
        /// <summary>
        /// offset and size are relative to the allocation, not to its device memory block, and
        /// VK_WHOLE_SIZE reaches to the allocation's end. The range is widened to
        /// nonCoherentAtomSize. Call this after CPU writes to non-coherent memory; for coherent
        /// types it does nothing.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaFlushAllocation(VmaAllocatorHandle allocator, VmaAllocation allocation, ByteSize offset, ByteSize size);
        /// <summary>
        /// Call this before the CPU reads data that the GPU wrote to non-coherent memory, using the
        /// same offset and size rules as vmaFlushAllocation.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaInvalidateAllocation(VmaAllocatorHandle allocator, VmaAllocation allocation, ByteSize offset, ByteSize size);
        /// <summary>
        /// offsets and sizes run parallel to allocations, index by index. Either array may be null,
        /// which means offset 0 and the whole size for every entry.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaFlushAllocations(VmaAllocatorHandle allocator, uint allocationCount, Ptr<VmaAllocation> allocations, Ptr<ByteSize> offsets, Ptr<ByteSize> sizes);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaInvalidateAllocations(VmaAllocatorHandle allocator, uint allocationCount, Ptr<VmaAllocation> allocations, Ptr<ByteSize> offsets, Ptr<ByteSize> sizes);
        /// <summary>
        /// Copies size bytes from host memory into the allocation at dstAllocationLocalOffset and
        /// handles mapping, flushing and unmapping itself. The allocation must be host-visible.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCopyMemoryToAllocation(VmaAllocatorHandle allocator, Ptr pSrcHostPointer, VmaAllocation dstAllocation, ByteSize dstAllocationLocalOffset, ByteSize size);
        /// <summary>
        /// Does the reverse of vmaCopyMemoryToAllocation: it invalidates the source range before
        /// copying it out to host memory.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCopyAllocationToMemory(VmaAllocatorHandle allocator, VmaAllocation srcAllocation, ByteSize srcAllocationLocalOffset, Ptr pDstHostPointer, ByteSize size);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCheckCorruption(VmaAllocatorHandle allocator, uint memoryTypeBits);
        /// <summary>
        /// Starts a defragmentation run. The caller then repeats vmaBeginDefragmentationPass and
        /// vmaEndDefragmentationPass until the end pass returns VK_SUCCESS, and finishes with
        /// vmaEndDefragmentation, which also fills the optional stats.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaBeginDefragmentation(VmaAllocatorHandle allocator, Ptr<VmaDefragmentationInfo> pInfo, Ptr<VmaDefragmentationContext> pContext);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaEndDefragmentation(VmaAllocatorHandle allocator, VmaDefragmentationContext context, Ptr<VmaDefragmentationStats> pStats);
        /// <summary>
        /// VK_SUCCESS means nothing is left to move. VK_INCOMPLETE means pPassInfo lists moves the
        /// caller must carry out before ending the pass: create the new resources, copy the data
        /// and wait for the GPU.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaBeginDefragmentationPass(VmaAllocatorHandle allocator, VmaDefragmentationContext context, Ptr<VmaDefragmentationPassMoveInfo> pPassInfo);
        /// <summary>
        /// Reads back the same pPassInfo, including any move operations the caller changed to
        /// ignore or destroy. It returns VK_INCOMPLETE while further passes remain.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaEndDefragmentationPass(VmaAllocatorHandle allocator, VmaDefragmentationContext context, Ptr<VmaDefragmentationPassMoveInfo> pPassInfo);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaBindBufferMemory(VmaAllocatorHandle allocator, VmaAllocation allocation, VkBuffer buffer);
        /// <summary>
        /// allocationLocalOffset shifts the binding within the allocation, and pNext is chained
        /// into the bind-info struct given to vkBindBufferMemory2.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaBindBufferMemory2(VmaAllocatorHandle allocator, VmaAllocation allocation, ByteSize allocationLocalOffset, VkBuffer buffer, Ptr pNext);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaBindImageMemory(VmaAllocatorHandle allocator, VmaAllocation allocation, VkImage image);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaBindImageMemory2(VmaAllocatorHandle allocator, VmaAllocation allocation, ByteSize allocationLocalOffset, VkImage image, Ptr pNext);
        /// <summary>
        /// Creates the buffer, allocates memory and binds them in one call. If any step fails,
        /// nothing remains created. Release both together with vmaDestroyBuffer.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCreateBuffer(VmaAllocatorHandle allocator, Ptr<VkBufferCreateInfo> pBufferCreateInfo, Ptr<VmaAllocationCreateInfo> pAllocationCreateInfo, Ptr<VkBuffer> pBuffer, Ptr<VmaAllocation> pAllocation, Ptr<VmaAllocationInfo> pAllocationInfo);
        /// <summary>
        /// minAlignment can only raise the alignment. For example, requesting 256 when the buffer
        /// requires 16 places the buffer on a 256-byte boundary.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCreateBufferWithAlignment(VmaAllocatorHandle allocator, Ptr<VkBufferCreateInfo> pBufferCreateInfo, Ptr<VmaAllocationCreateInfo> pAllocationCreateInfo, ByteSize minAlignment, Ptr<VkBuffer> pBuffer, Ptr<VmaAllocation> pAllocation, Ptr<VmaAllocationInfo> pAllocationInfo);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCreateDedicatedBuffer(VmaAllocatorHandle allocator, Ptr<VkBufferCreateInfo> pBufferCreateInfo, Ptr<VmaAllocationCreateInfo> pAllocationCreateInfo, Ptr pMemoryAllocateNext, Ptr<VkBuffer> pBuffer, Ptr<VmaAllocation> pAllocation, Ptr<VmaAllocationInfo> pAllocationInfo);
        /// <summary>
        /// Creates a buffer bound to an existing allocation's memory without allocating anything.
        /// Destroy it with vkDestroyBuffer rather than vmaDestroyBuffer, because the allocation
        /// stays owned elsewhere.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCreateAliasingBuffer(VmaAllocatorHandle allocator, VmaAllocation allocation, Ptr<VkBufferCreateInfo> pBufferCreateInfo, Ptr<VkBuffer> pBuffer);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCreateAliasingBuffer2(VmaAllocatorHandle allocator, VmaAllocation allocation, ByteSize allocationLocalOffset, Ptr<VkBufferCreateInfo> pBufferCreateInfo, Ptr<VkBuffer> pBuffer);
        /// <summary>
        /// Destroys the buffer and then frees the allocation. Either handle may be null.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaDestroyBuffer(VmaAllocatorHandle allocator, VkBuffer buffer, VmaAllocation allocation);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCreateImage(VmaAllocatorHandle allocator, Ptr<VkImageCreateInfo> pImageCreateInfo, Ptr<VmaAllocationCreateInfo> pAllocationCreateInfo, Ptr<VkImage> pImage, Ptr<VmaAllocation> pAllocation, Ptr<VmaAllocationInfo> pAllocationInfo);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCreateDedicatedImage(VmaAllocatorHandle allocator, Ptr<VkImageCreateInfo> pImageCreateInfo, Ptr<VmaAllocationCreateInfo> pAllocationCreateInfo, Ptr pMemoryAllocateNext, Ptr<VkImage> pImage, Ptr<VmaAllocation> pAllocation, Ptr<VmaAllocationInfo> pAllocationInfo);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCreateAliasingImage(VmaAllocatorHandle allocator, VmaAllocation allocation, Ptr<VkImageCreateInfo> pImageCreateInfo, Ptr<VkImage> pImage);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCreateAliasingImage2(VmaAllocatorHandle allocator, VmaAllocation allocation, ByteSize allocationLocalOffset, Ptr<VkImageCreateInfo> pImageCreateInfo, Ptr<VkImage> pImage);
        /// <summary>
        /// The image counterpart of vmaDestroyBuffer: it destroys the image and then frees its
        /// allocation.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaDestroyImage(VmaAllocatorHandle allocator, VkImage image, VmaAllocation allocation);
        /// <summary>
        /// A virtual block hands out offsets within a range of the size given in the create info,
        /// without touching any GPU memory.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaCreateVirtualBlock(Ptr<VmaVirtualBlockCreateInfo> pCreateInfo, Ptr<VmaVirtualBlock> pVirtualBlock);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaDestroyVirtualBlock(VmaVirtualBlock virtualBlock);
        /// <summary>
        /// Returns a Vulkan 32-bit boolean, where nonzero means empty, rather than a C# bool.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern Bool32 vmaIsVirtualBlockEmpty(VmaVirtualBlock virtualBlock);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaGetVirtualAllocationInfo(VmaVirtualBlock virtualBlock, VmaVirtualAllocation allocation, Ptr<VmaVirtualAllocationInfo> pVirtualAllocInfo);
        /// <summary>
        /// On success writes the new handle and its offset inside the block. If no free range fits,
        /// it returns VK_ERROR_OUT_OF_DEVICE_MEMORY.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern VkResult vmaVirtualAllocate(VmaVirtualBlock virtualBlock, Ptr<VmaVirtualAllocationCreateInfo> pCreateInfo, Ptr<VmaVirtualAllocation> pAllocation, Ptr<ByteSize> pOffset);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaVirtualFree(VmaVirtualBlock virtualBlock, VmaVirtualAllocation allocation);
        /// <summary>
        /// Frees every virtual allocation at once. Any user-data pointers they carried are dropped
        /// with no cleanup of what they point to.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaClearVirtualBlock(VmaVirtualBlock virtualBlock);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaSetVirtualAllocationUserData(VmaVirtualBlock virtualBlock, VmaVirtualAllocation allocation, Ptr pUserData);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaGetVirtualBlockStatistics(VmaVirtualBlock virtualBlock, Ptr<VmaStatistics> pStats);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaCalculateVirtualBlockStatistics(VmaVirtualBlock virtualBlock, Ptr<VmaDetailedStatistics> pStats);
        /// <summary>
        /// Writes a pointer to a new JSON text built by the library. A nonzero detailedMap also
        /// lists every allocation. The text must go back to vmaFreeVirtualBlockStatsString with the
        /// same block.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaBuildVirtualBlockStatsString(VmaVirtualBlock virtualBlock, PtrPtr<byte> ppStatsString, Bool32 detailedMap);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaFreeVirtualBlockStatsString(VmaVirtualBlock virtualBlock, Ptr<byte> pStatsString);
        /// <summary>
        /// The allocator-wide version of the stats text. The string must be returned to
        /// vmaFreeStatsString with the same allocator and never freed any other way.
        /// </summary>
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaBuildStatsString(VmaAllocatorHandle allocator, PtrPtr<byte> ppStatsString, Bool32 detailedMap);
        [DllImport("vma", ExactSpelling = true), LibraryImport("vma")] public static extern void vmaFreeStatsString(VmaAllocatorHandle allocator, Ptr<byte> pStatsString);
    }
}
