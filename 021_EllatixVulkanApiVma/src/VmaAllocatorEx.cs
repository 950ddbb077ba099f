/*
 * Exposes the native memory-allocator entry points as generic extension methods on any
 * IVmaAllocator, turning managed arguments into the pointers each PInvoke function expects. Out
 * and ref parameters are pinned with fixed so the native side writes straight into the caller's
 * variables. Struct inputs arrive by value and go out as the address of that stack copy. Spans go
 * out as the address of their first element, and Ptr<T> out slots are cast to raw
 * pointer-to-pointer slots. The class keeps no state. Handles returned by the Create, Allocate and
 * Begin calls are what the matching Destroy, Free and End calls later take, and VkResult values
 * come back unchanged.
 */
using System;using System.Runtime.CompilerServices;using Ellatix.Pointers;namespace Ellatix.VulkanApi.Vma;

/// <summary>
/// Every method is generic over T with the IVmaAllocator constraint, so for a struct allocator the
/// VkHandle read is a constrained call with no boxing. AggressiveInlining lets the JIT reduce each
/// wrapper to little more than the native call itself.
/// </summary>
public static unsafe class VmaAllocatorEx
{
    /// <inheritdoc cref="Vma.PInvoke.vmaGetAllocatorInfo"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetAllocatorInfo<T>(this T allocator, out VmaAllocatorInfo pAllocatorInfo) where T : IVmaAllocator
    {
        {
            // In C# taking &pAllocatorInfo counts as assigning the out parameter, so if the native
            // call writes nothing the caller's variable keeps its earlier contents. fixed pins the
            // variable in case it sits in a heap object such as an array element or class field.
            fixed (VmaAllocatorInfo* ptr = &pAllocatorInfo)
            {
                // The pinned address is valid only inside the fixed block, so the native side may
                // use it only for the duration of this call.
                PInvoke.vmaGetAllocatorInfo(allocator.VkHandle, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaGetPhysicalDeviceProperties"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetPhysicalDeviceProperties<T>(this T allocator, out Ptr<VkPhysicalDeviceProperties> ppPhysicalDeviceProperties) where T : IVmaAllocator
    {
        {
            // Only an address lands in the caller's Ptr<VkPhysicalDeviceProperties>. The
            // properties themselves stay in memory the native side owns and are not copied.
            fixed (Ptr<VkPhysicalDeviceProperties>* ptr = &ppPhysicalDeviceProperties)
            {
                // The cast treats the caller's Ptr<VkPhysicalDeviceProperties> as a raw pointer
                // slot, which is where the native function stores its address.
                PInvoke.vmaGetPhysicalDeviceProperties(allocator.VkHandle, (VkPhysicalDeviceProperties**)ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaGetMemoryProperties"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetMemoryProperties<T>(this T allocator, out Ptr<VkPhysicalDeviceMemoryProperties> ppPhysicalDeviceMemoryProperties) where T : IVmaAllocator
    {
        {
            // The memoryHeapCount and memoryTypeCount fields of the referenced struct give the
            // sizes other calls here need: the span length for GetHeapBudgets and the index range
            // for GetMemoryTypeProperties.
            fixed (Ptr<VkPhysicalDeviceMemoryProperties>* ptr = &ppPhysicalDeviceMemoryProperties)
            {
                // Same cast as above; the caller receives a pointer to native-owned memory
                // properties rather than a copy.
                PInvoke.vmaGetMemoryProperties(allocator.VkHandle, (VkPhysicalDeviceMemoryProperties**)ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaGetMemoryTypeProperties"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetMemoryTypeProperties<T>(this T allocator, uint memoryTypeIndex, out VkMemoryPropertyFlags pFlags) where T : IVmaAllocator
    {
        {
            fixed (VkMemoryPropertyFlags* ptr = &pFlags)
            {
                // memoryTypeIndex is passed through as given and should lie below the
                // memoryTypeCount reported through GetMemoryProperties. With 5 memory types, valid
                // indices are 0 through 4.
                PInvoke.vmaGetMemoryTypeProperties(allocator.VkHandle, memoryTypeIndex, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaSetCurrentFrameIndex"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetCurrentFrameIndex<T>(this T allocator, uint frameIndex) where T : IVmaAllocator
    {
        // frameIndex is a plain value. Nothing here stores or increments it, so the caller
        // supplies the current index each time it changes.
        PInvoke.vmaSetCurrentFrameIndex(allocator.VkHandle, frameIndex);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCalculateStatistics"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CalculateStatistics<T>(this T allocator, out VmaTotalStatistics pStats) where T : IVmaAllocator
    {
        {
            // The whole VmaTotalStatistics is written in place through the pinned address.
            fixed (VmaTotalStatistics* ptr = &pStats)
            {
                PInvoke.vmaCalculateStatistics(allocator.VkHandle, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaGetHeapBudgets"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetHeapBudgets<T>(this T allocator, Span<VmaBudget> pBudgets) where T : IVmaAllocator
    {
        {
            // For an empty span GetPinnableReference returns a null reference, so fixed yields a
            // null pointer; otherwise it is the address of element 0. The length is not sent, and
            // the native side writes one VmaBudget per memory heap. With 3 heaps the span needs at
            // least 3 elements.
            fixed (VmaBudget* ptr = &pBudgets.GetPinnableReference())
            {
                PInvoke.vmaGetHeapBudgets(allocator.VkHandle, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaFindMemoryTypeIndex"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult FindMemoryTypeIndex<T>(this T allocator, uint memoryTypeBits, VmaAllocationCreateInfo pAllocationCreateInfo, out uint pMemoryTypeIndex) where T : IVmaAllocator
    {
        {
            // Only the out index is pinned. The create info is a by-value parameter on this
            // method's stack, so taking its address needs no fixed and the native side sees that
            // copy.
            fixed (uint* ptr = &pMemoryTypeIndex)
            {
                // memoryTypeBits is a mask where bit i allows memory type i, so 0b101 permits
                // types 0 and 2. The VkResult is returned as is, and on failure pMemoryTypeIndex
                // holds whatever the native call left in it.
                return PInvoke.vmaFindMemoryTypeIndex(allocator.VkHandle, memoryTypeBits, &pAllocationCreateInfo, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaFindMemoryTypeIndexForBufferInfo"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult FindMemoryTypeIndexForBufferInfo<T>(this T allocator, VkBufferCreateInfo pBufferCreateInfo, VmaAllocationCreateInfo pAllocationCreateInfo, out uint pMemoryTypeIndex) where T : IVmaAllocator
    {
        {
            // Both create infos are copies, but any pointers inside them, such as pNext chains or
            // queue family arrays, are copied as bare addresses. Whatever they point to must stay
            // valid until the call returns.
            fixed (uint* ptr = &pMemoryTypeIndex)
            {
                // The buffer description is evaluated on the native side to choose a type; no
                // buffer handle is created or returned here.
                return PInvoke.vmaFindMemoryTypeIndexForBufferInfo(allocator.VkHandle, &pBufferCreateInfo, &pAllocationCreateInfo, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaFindMemoryTypeIndexForImageInfo"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult FindMemoryTypeIndexForImageInfo<T>(this T allocator, VkImageCreateInfo pImageCreateInfo, VmaAllocationCreateInfo pAllocationCreateInfo, out uint pMemoryTypeIndex) where T : IVmaAllocator
    {
        {
            fixed (uint* ptr = &pMemoryTypeIndex)
            {
                // Same flow as the buffer variant, with an image description taking the place of
                // the buffer one.
                return PInvoke.vmaFindMemoryTypeIndexForImageInfo(allocator.VkHandle, &pImageCreateInfo, &pAllocationCreateInfo, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCreatePool"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CreatePool<T>(this T allocator, VmaPoolCreateInfo pCreateInfo, out VmaPool pPool) where T : IVmaAllocator
    {
        {
            // pPool receives the new pool handle. The pool statistics, name and corruption calls
            // below take it as their pool argument, and DestroyPool releases it.
            fixed (VmaPool* ptr = &pPool)
            {
                return PInvoke.vmaCreatePool(allocator.VkHandle, &pCreateInfo, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaDestroyPool"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void DestroyPool<T>(this T allocator, VmaPool pool) where T : IVmaAllocator
    {
        // The handle is passed by value, so the caller's copy still holds the old value after
        // destruction and must not be used again.
        PInvoke.vmaDestroyPool(allocator.VkHandle, pool);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaGetPoolStatistics"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetPoolStatistics<T>(this T allocator, VmaPool pool, out VmaStatistics pPoolStats) where T : IVmaAllocator
    {
        {
            fixed (VmaStatistics* ptr = &pPoolStats)
            {
                // Fills the shorter VmaStatistics; CalculatePoolStatistics below fills the larger
                // VmaDetailedStatistics for the same pool.
                PInvoke.vmaGetPoolStatistics(allocator.VkHandle, pool, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCalculatePoolStatistics"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CalculatePoolStatistics<T>(this T allocator, VmaPool pool, out VmaDetailedStatistics pPoolStats) where T : IVmaAllocator
    {
        {
            fixed (VmaDetailedStatistics* ptr = &pPoolStats)
            {
                PInvoke.vmaCalculatePoolStatistics(allocator.VkHandle, pool, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCheckPoolCorruption"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CheckPoolCorruption<T>(this T allocator, VmaPool pool) where T : IVmaAllocator
    {
        // Nothing is pinned here; the result code is the only output.
        return PInvoke.vmaCheckPoolCorruption(allocator.VkHandle, pool);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaGetPoolName"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetPoolName<T>(this T allocator, VmaPool pool, out Ptr<byte> ppName) where T : IVmaAllocator
    {
        {
            // The bytes of the name are not copied. ppName receives an address of a
            // zero-terminated string that lives in native memory.
            fixed (Ptr<byte>* ptr = &ppName)
            {
                // The cast stores the native char pointer directly into the caller's Ptr<byte>
                // slot.
                PInvoke.vmaGetPoolName(allocator.VkHandle, pool, (byte**)ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaSetPoolName"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetPoolName<T>(this T allocator, VmaPool pool, ReadOnlySpan<byte> pName) where T : IVmaAllocator
    {
        {
            // The span's bytes are handed over in place, with nothing copied and no terminator
            // appended. The native side reads a C string from element 0, so the ending zero byte
            // must lie inside the span. An empty span passes a null pointer.
            fixed (byte* ptr = &pName.GetPinnableReference())
            {
                PInvoke.vmaSetPoolName(allocator.VkHandle, pool, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaAllocateMemory"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult AllocateMemory<T>(this T allocator, VkMemoryRequirements pVkMemoryRequirements, VmaAllocationCreateInfo pCreateInfo, out VmaAllocation pAllocation, out VmaAllocationInfo pAllocationInfo) where T : IVmaAllocator
    {
        {
            // Both out parameters are pinned in nested fixed blocks. Both pins hold until the
            // return inside the inner block completes, which is after the native call has written
            // the handle and the info.
            fixed (VmaAllocationInfo* ptr = &pAllocationInfo)
            {
                fixed (VmaAllocation* ptr2 = &pAllocation)
                {
                    // The requirements and create info are by-value copies. For example, a
                    // VkMemoryRequirements with size 65536, alignment 256 and memoryTypeBits 0b11
                    // reaches the native side unchanged through the address of that copy.
                    return PInvoke.vmaAllocateMemory(allocator.VkHandle, &pVkMemoryRequirements, &pCreateInfo, ptr2, ptr);
                }
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaAllocateDedicatedMemory"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult AllocateDedicatedMemory<T>(this T allocator, VkMemoryRequirements pVkMemoryRequirements, VmaAllocationCreateInfo pCreateInfo, Ptr pMemoryAllocateNext, out VmaAllocation pAllocation, out VmaAllocationInfo pAllocationInfo) where T : IVmaAllocator
    {
        {
            // pMemoryAllocateNext is a raw Ptr passed through untouched. Nothing it points to is
            // pinned here, so the caller keeps that memory in place for the duration of the call.
            fixed (VmaAllocationInfo* ptr = &pAllocationInfo)
            {
                fixed (VmaAllocation* ptr2 = &pAllocation)
                {
                    return PInvoke.vmaAllocateDedicatedMemory(allocator.VkHandle, &pVkMemoryRequirements, &pCreateInfo, pMemoryAllocateNext, ptr2, ptr);
                }
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaAllocateMemoryPages"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult AllocateMemoryPages<T>(this T allocator, VkMemoryRequirements pVkMemoryRequirements, VmaAllocationCreateInfo pCreateInfo, nuint allocationCount, Span<VmaAllocation> pAllocations, Span<VmaAllocationInfo> pAllocationInfo) where T : IVmaAllocator
    {
        {
            // allocationCount is sent separately from the span lengths, so each span needs at
            // least that many elements. With allocationCount 4, the native side writes 4 handles
            // into pAllocations and 4 infos into pAllocationInfo.
            fixed (VmaAllocationInfo* ptr = &pAllocationInfo.GetPinnableReference())
            {
                // The pins are taken in the reverse of parameter order, which has no effect; only
                // the pointer order in the call matters.
                fixed (VmaAllocation* ptr2 = &pAllocations.GetPinnableReference())
                {
                    // An empty pAllocationInfo span becomes a null pointer, which is what reaches
                    // the native call in that case.
                    return PInvoke.vmaAllocateMemoryPages(allocator.VkHandle, &pVkMemoryRequirements, &pCreateInfo, allocationCount, ptr2, ptr);
                }
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaAllocateMemoryForBuffer"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult AllocateMemoryForBuffer<T>(this T allocator, VkBuffer buffer, VmaAllocationCreateInfo pCreateInfo, out VmaAllocation pAllocation, out VmaAllocationInfo pAllocationInfo) where T : IVmaAllocator
    {
        {
            fixed (VmaAllocationInfo* ptr = &pAllocationInfo)
            {
                fixed (VmaAllocation* ptr2 = &pAllocation)
                {
                    // The buffer must already exist, since its requirements are read on the native
                    // side. Binding the memory to it is a separate step, for instance
                    // BindBufferMemory below.
                    return PInvoke.vmaAllocateMemoryForBuffer(allocator.VkHandle, buffer, &pCreateInfo, ptr2, ptr);
                }
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaAllocateMemoryForImage"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult AllocateMemoryForImage<T>(this T allocator, VkImage image, VmaAllocationCreateInfo pCreateInfo, out VmaAllocation pAllocation, out VmaAllocationInfo pAllocationInfo) where T : IVmaAllocator
    {
        {
            fixed (VmaAllocationInfo* ptr = &pAllocationInfo)
            {
                fixed (VmaAllocation* ptr2 = &pAllocation)
                {
                    // Same as the buffer variant; BindImageMemory below attaches the resulting
                    // allocation to the image.
                    return PInvoke.vmaAllocateMemoryForImage(allocator.VkHandle, image, &pCreateInfo, ptr2, ptr);
                }
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaFreeMemory"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void FreeMemory<T>(this T allocator, VmaAllocation allocation) where T : IVmaAllocator
    {
        // Frees one allocation handle; FreeMemoryPages below frees a batch in one call.
        PInvoke.vmaFreeMemory(allocator.VkHandle, allocation);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaFreeMemoryPages"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void FreeMemoryPages<T>(this T allocator, nuint allocationCount, Span<VmaAllocation> pAllocations) where T : IVmaAllocator
    {
        {
            // As with AllocateMemoryPages, only the first element's address and allocationCount
            // reach the native side. Freeing 4 pages needs a span holding those 4 handles.
            fixed (VmaAllocation* ptr = &pAllocations.GetPinnableReference())
            {
                PInvoke.vmaFreeMemoryPages(allocator.VkHandle, allocationCount, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaGetAllocationInfo"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetAllocationInfo<T>(this T allocator, VmaAllocation allocation, out VmaAllocationInfo pAllocationInfo) where T : IVmaAllocator
    {
        {
            fixed (VmaAllocationInfo* ptr = &pAllocationInfo)
            {
                // Reads current information for an existing allocation into the pinned out struct.
                PInvoke.vmaGetAllocationInfo(allocator.VkHandle, allocation, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaGetAllocationInfo2"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetAllocationInfo2<T>(this T allocator, VmaAllocation allocation, out VmaAllocationInfo2 pAllocationInfo) where T : IVmaAllocator
    {
        {
            fixed (VmaAllocationInfo2* ptr = &pAllocationInfo)
            {
                // Same pattern, filling the VmaAllocationInfo2 layout instead of
                // VmaAllocationInfo.
                PInvoke.vmaGetAllocationInfo2(allocator.VkHandle, allocation, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaSetAllocationUserData"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetAllocationUserData<T>(this T allocator, VmaAllocation allocation, Ptr pUserData) where T : IVmaAllocator
    {
        // pUserData is stored as a raw address and nothing here keeps its target alive. Managed
        // data behind it has to stay pinned, or be native memory, while the allocation carries it.
        PInvoke.vmaSetAllocationUserData(allocator.VkHandle, allocation, pUserData);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaSetAllocationName"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetAllocationName<T>(this T allocator, VmaAllocation allocation, ReadOnlySpan<byte> pName) where T : IVmaAllocator
    {
        {
            fixed (byte* ptr = &pName.GetPinnableReference())
            {
                // Same rule as SetPoolName: the terminating zero must be within the span, and an
                // empty span sends a null pointer.
                PInvoke.vmaSetAllocationName(allocator.VkHandle, allocation, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaGetAllocationMemoryProperties"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetAllocationMemoryProperties<T>(this T allocator, VmaAllocation allocation, out VkMemoryPropertyFlags pFlags) where T : IVmaAllocator
    {
        {
            fixed (VkMemoryPropertyFlags* ptr = &pFlags)
            {
                // Returns the property flags of the memory type the allocation ended up in,
                // written through the pinned address.
                PInvoke.vmaGetAllocationMemoryProperties(allocator.VkHandle, allocation, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaMapMemory"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult MapMemory<T>(this T allocator, VmaAllocation allocation, PtrPtr ppData) where T : IVmaAllocator
    {
        // ppData is already a native address of a pointer slot, so nothing is pinned and the
        // mapped address is written there. Maps are counted per allocation, so each successful
        // MapMemory is paired with an UnmapMemory on the same allocation.
        return PInvoke.vmaMapMemory(allocator.VkHandle, allocation, ppData);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaUnmapMemory"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void UnmapMemory<T>(this T allocator, VmaAllocation allocation) where T : IVmaAllocator
    {
        // Releases one map reference taken by MapMemory on this allocation.
        PInvoke.vmaUnmapMemory(allocator.VkHandle, allocation);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaFlushAllocation"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult FlushAllocation<T>(this T allocator, VmaAllocation allocation, ByteSize offset, ByteSize size) where T : IVmaAllocator
    {
        // offset and size are relative to the start of the allocation. For example, offset 256 and
        // size 1024 cover allocation bytes 256 through 1279.
        return PInvoke.vmaFlushAllocation(allocator.VkHandle, allocation, offset, size);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaInvalidateAllocation"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult InvalidateAllocation<T>(this T allocator, VmaAllocation allocation, ByteSize offset, ByteSize size) where T : IVmaAllocator
    {
        // Same offset and size rules as FlushAllocation, applied in the host-read direction.
        return PInvoke.vmaInvalidateAllocation(allocator.VkHandle, allocation, offset, size);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaFlushAllocations"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult FlushAllocations<T>(this T allocator, uint allocationCount, Span<VmaAllocation> allocations, Span<ByteSize> offsets, Span<ByteSize> sizes) where T : IVmaAllocator
    {
        {
            // Three spans are pinned in nested blocks, and all three addresses stay valid until
            // the native call returns.
            fixed (ByteSize* ptr = &sizes.GetPinnableReference())
            {
                fixed (ByteSize* ptr2 = &offsets.GetPinnableReference())
                {
                    fixed (VmaAllocation* ptr3 = &allocations.GetPinnableReference())
                    {
                        // allocationCount sets how many entries the native side reads from each
                        // pointer. With count 2, allocations needs 2 handles, and offsets and
                        // sizes need 2 values each unless they are empty and so passed as null.
                        return PInvoke.vmaFlushAllocations(allocator.VkHandle, allocationCount, ptr3, ptr2, ptr);
                    }
                }
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaInvalidateAllocations"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult InvalidateAllocations<T>(this T allocator, uint allocationCount, Span<VmaAllocation> allocations, Span<ByteSize> offsets, Span<ByteSize> sizes) where T : IVmaAllocator
    {
        {
            fixed (ByteSize* ptr = &sizes.GetPinnableReference())
            {
                fixed (ByteSize* ptr2 = &offsets.GetPinnableReference())
                {
                    fixed (VmaAllocation* ptr3 = &allocations.GetPinnableReference())
                    {
                        // Mirrors FlushAllocations, including the count rule and null pointers
                        // from empty spans.
                        return PInvoke.vmaInvalidateAllocations(allocator.VkHandle, allocationCount, ptr3, ptr2, ptr);
                    }
                }
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCopyMemoryToAllocation"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CopyMemoryToAllocation<T>(this T allocator, Ptr pSrcHostPointer, VmaAllocation dstAllocation, ByteSize dstAllocationLocalOffset, ByteSize size) where T : IVmaAllocator
    {
        // Copies size bytes from pSrcHostPointer into the allocation starting at
        // dstAllocationLocalOffset. The source address is not pinned here, so it must already
        // point at fixed or native memory.
        return PInvoke.vmaCopyMemoryToAllocation(allocator.VkHandle, pSrcHostPointer, dstAllocation, dstAllocationLocalOffset, size);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCopyAllocationToMemory"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CopyAllocationToMemory<T>(this T allocator, VmaAllocation srcAllocation, ByteSize srcAllocationLocalOffset, Ptr pDstHostPointer, ByteSize size) where T : IVmaAllocator
    {
        // The reverse copy: size bytes from the allocation at srcAllocationLocalOffset land at
        // pDstHostPointer, which must be fixed or native memory large enough for them.
        return PInvoke.vmaCopyAllocationToMemory(allocator.VkHandle, srcAllocation, srcAllocationLocalOffset, pDstHostPointer, size);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCheckCorruption"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CheckCorruption<T>(this T allocator, uint memoryTypeBits) where T : IVmaAllocator
    {
        // memoryTypeBits selects which memory types to check, with bit i meaning type i; for
        // example, 0b1000 checks only type 3.
        return PInvoke.vmaCheckCorruption(allocator.VkHandle, memoryTypeBits);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaBeginDefragmentation"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult BeginDefragmentation<T>(this T allocator, VmaDefragmentationInfo pInfo, out VmaDefragmentationContext pContext) where T : IVmaAllocator
    {
        {
            // pContext receives the defragmentation context. BeginDefragmentationPass and
            // EndDefragmentationPass take it in turn, and EndDefragmentation finally consumes it.
            fixed (VmaDefragmentationContext* ptr = &pContext)
            {
                // pInfo is a by-value copy; its address is valid only for this call.
                return PInvoke.vmaBeginDefragmentation(allocator.VkHandle, &pInfo, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaEndDefragmentation"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void EndDefragmentation<T>(this T allocator, VmaDefragmentationContext context, out VmaDefragmentationStats pStats) where T : IVmaAllocator
    {
        {
            fixed (VmaDefragmentationStats* ptr = &pStats)
            {
                // Ends the defragmentation run for context and writes the totals into the pinned
                // pStats.
                PInvoke.vmaEndDefragmentation(allocator.VkHandle, context, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaBeginDefragmentationPass"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult BeginDefragmentationPass<T>(this T allocator, VmaDefragmentationContext context, out VmaDefragmentationPassMoveInfo pPassInfo) where T : IVmaAllocator
    {
        {
            fixed (VmaDefragmentationPassMoveInfo* ptr = &pPassInfo)
            {
                // A VK_INCOMPLETE result means the pass holds moves to perform before
                // EndDefragmentationPass. VK_SUCCESS means there is nothing more to move.
                return PInvoke.vmaBeginDefragmentationPass(allocator.VkHandle, context, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaEndDefragmentationPass"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult EndDefragmentationPass<T>(this T allocator, VmaDefragmentationContext context, ref VmaDefragmentationPassMoveInfo pPassInfo) where T : IVmaAllocator
    {
        {
            // ref rather than out, because the native side reads what BeginDefragmentationPass
            // stored in pPassInfo, along with any edits the caller made, and can write it back.
            fixed (VmaDefragmentationPassMoveInfo* ptr = &pPassInfo)
            {
                return PInvoke.vmaEndDefragmentationPass(allocator.VkHandle, context, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaBindBufferMemory"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult BindBufferMemory<T>(this T allocator, VmaAllocation allocation, VkBuffer buffer) where T : IVmaAllocator
    {
        // Binds the whole allocation to buffer with no offset; BindBufferMemory2 below adds an
        // offset and a pNext chain.
        return PInvoke.vmaBindBufferMemory(allocator.VkHandle, allocation, buffer);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaBindBufferMemory2"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult BindBufferMemory2<T>(this T allocator, VmaAllocation allocation, ByteSize allocationLocalOffset, VkBuffer buffer, Ptr pNext) where T : IVmaAllocator
    {
        // allocationLocalOffset is relative to the allocation. pNext is passed through as a raw
        // Ptr and is not pinned here.
        return PInvoke.vmaBindBufferMemory2(allocator.VkHandle, allocation, allocationLocalOffset, buffer, pNext);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaBindImageMemory"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult BindImageMemory<T>(this T allocator, VmaAllocation allocation, VkImage image) where T : IVmaAllocator
    {
        // Image counterpart of BindBufferMemory.
        return PInvoke.vmaBindImageMemory(allocator.VkHandle, allocation, image);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaBindImageMemory2"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult BindImageMemory2<T>(this T allocator, VmaAllocation allocation, ByteSize allocationLocalOffset, VkImage image, Ptr pNext) where T : IVmaAllocator
    {
        // Image counterpart of BindBufferMemory2, with the same offset and pNext handling.
        return PInvoke.vmaBindImageMemory2(allocator.VkHandle, allocation, allocationLocalOffset, image, pNext);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCreateBuffer"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CreateBuffer<T>(this T allocator, VkBufferCreateInfo pBufferCreateInfo, VmaAllocationCreateInfo pAllocationCreateInfo, out VkBuffer pBuffer, out VmaAllocation pAllocation, out VmaAllocationInfo pAllocationInfo) where T : IVmaAllocator
    {
        {
            // Three out values are pinned, so one native call can write the buffer, its allocation
            // and the allocation info into the caller's variables.
            fixed (VmaAllocationInfo* ptr = &pAllocationInfo)
            {
                fixed (VmaAllocation* ptr2 = &pAllocation)
                {
                    fixed (VkBuffer* ptr3 = &pBuffer)
                    {
                        // The pair written to pBuffer and pAllocation is what DestroyBuffer below
                        // takes back.
                        return PInvoke.vmaCreateBuffer(allocator.VkHandle, &pBufferCreateInfo, &pAllocationCreateInfo, ptr3, ptr2, ptr);
                    }
                }
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCreateBufferWithAlignment"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CreateBufferWithAlignment<T>(this T allocator, VkBufferCreateInfo pBufferCreateInfo, VmaAllocationCreateInfo pAllocationCreateInfo, ByteSize minAlignment, out VkBuffer pBuffer, out VmaAllocation pAllocation, out VmaAllocationInfo pAllocationInfo) where T : IVmaAllocator
    {
        {
            fixed (VmaAllocationInfo* ptr = &pAllocationInfo)
            {
                fixed (VmaAllocation* ptr2 = &pAllocation)
                {
                    fixed (VkBuffer* ptr3 = &pBuffer)
                    {
                        // minAlignment is passed alongside the create infos; for example, 4096
                        // asks for the allocation to start on a 4096-byte boundary.
                        return PInvoke.vmaCreateBufferWithAlignment(allocator.VkHandle, &pBufferCreateInfo, &pAllocationCreateInfo, minAlignment, ptr3, ptr2, ptr);
                    }
                }
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCreateDedicatedBuffer"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CreateDedicatedBuffer<T>(this T allocator, VkBufferCreateInfo pBufferCreateInfo, VmaAllocationCreateInfo pAllocationCreateInfo, Ptr pMemoryAllocateNext, out VkBuffer pBuffer, out VmaAllocation pAllocation, out VmaAllocationInfo pAllocationInfo) where T : IVmaAllocator
    {
        {
            fixed (VmaAllocationInfo* ptr = &pAllocationInfo)
            {
                fixed (VmaAllocation* ptr2 = &pAllocation)
                {
                    fixed (VkBuffer* ptr3 = &pBuffer)
                    {
                        // pMemoryAllocateNext is passed through unpinned, like in
                        // AllocateDedicatedMemory.
                        return PInvoke.vmaCreateDedicatedBuffer(allocator.VkHandle, &pBufferCreateInfo, &pAllocationCreateInfo, pMemoryAllocateNext, ptr3, ptr2, ptr);
                    }
                }
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCreateAliasingBuffer"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CreateAliasingBuffer<T>(this T allocator, VmaAllocation allocation, VkBufferCreateInfo pBufferCreateInfo, out VkBuffer pBuffer) where T : IVmaAllocator
    {
        {
            fixed (VkBuffer* ptr = &pBuffer)
            {
                // Creates a buffer over memory of an existing allocation. Only pBuffer is written,
                // and no new allocation handle comes back.
                return PInvoke.vmaCreateAliasingBuffer(allocator.VkHandle, allocation, &pBufferCreateInfo, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCreateAliasingBuffer2"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CreateAliasingBuffer2<T>(this T allocator, VmaAllocation allocation, ByteSize allocationLocalOffset, VkBufferCreateInfo pBufferCreateInfo, out VkBuffer pBuffer) where T : IVmaAllocator
    {
        {
            fixed (VkBuffer* ptr = &pBuffer)
            {
                // allocationLocalOffset places the buffer inside the allocation; for example, 512
                // starts it 512 bytes in.
                return PInvoke.vmaCreateAliasingBuffer2(allocator.VkHandle, allocation, allocationLocalOffset, &pBufferCreateInfo, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaDestroyBuffer"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void DestroyBuffer<T>(this T allocator, VkBuffer buffer, VmaAllocation allocation) where T : IVmaAllocator
    {
        // Takes both handles that CreateBuffer returned and releases them together.
        PInvoke.vmaDestroyBuffer(allocator.VkHandle, buffer, allocation);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCreateImage"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CreateImage<T>(this T allocator, VkImageCreateInfo pImageCreateInfo, VmaAllocationCreateInfo pAllocationCreateInfo, out VkImage pImage, out VmaAllocation pAllocation, out VmaAllocationInfo pAllocationInfo) where T : IVmaAllocator
    {
        {
            fixed (VmaAllocationInfo* ptr = &pAllocationInfo)
            {
                fixed (VmaAllocation* ptr2 = &pAllocation)
                {
                    fixed (VkImage* ptr3 = &pImage)
                    {
                        // Same three-pin flow as CreateBuffer, producing an image instead of a
                        // buffer.
                        return PInvoke.vmaCreateImage(allocator.VkHandle, &pImageCreateInfo, &pAllocationCreateInfo, ptr3, ptr2, ptr);
                    }
                }
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCreateDedicatedImage"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CreateDedicatedImage<T>(this T allocator, VkImageCreateInfo pImageCreateInfo, VmaAllocationCreateInfo pAllocationCreateInfo, Ptr pMemoryAllocateNext, out VkImage pImage, out VmaAllocation pAllocation, out VmaAllocationInfo pAllocationInfo) where T : IVmaAllocator
    {
        {
            fixed (VmaAllocationInfo* ptr = &pAllocationInfo)
            {
                fixed (VmaAllocation* ptr2 = &pAllocation)
                {
                    fixed (VkImage* ptr3 = &pImage)
                    {
                        // Dedicated image variant; pMemoryAllocateNext is passed through unpinned.
                        return PInvoke.vmaCreateDedicatedImage(allocator.VkHandle, &pImageCreateInfo, &pAllocationCreateInfo, pMemoryAllocateNext, ptr3, ptr2, ptr);
                    }
                }
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCreateAliasingImage"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CreateAliasingImage<T>(this T allocator, VmaAllocation allocation, VkImageCreateInfo pImageCreateInfo, out VkImage pImage) where T : IVmaAllocator
    {
        {
            fixed (VkImage* ptr = &pImage)
            {
                // Image counterpart of CreateAliasingBuffer; only pImage is written.
                return PInvoke.vmaCreateAliasingImage(allocator.VkHandle, allocation, &pImageCreateInfo, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCreateAliasingImage2"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CreateAliasingImage2<T>(this T allocator, VmaAllocation allocation, ByteSize allocationLocalOffset, VkImageCreateInfo pImageCreateInfo, out VkImage pImage) where T : IVmaAllocator
    {
        {
            fixed (VkImage* ptr = &pImage)
            {
                // The offset places the image inside the existing allocation, as in
                // CreateAliasingBuffer2.
                return PInvoke.vmaCreateAliasingImage2(allocator.VkHandle, allocation, allocationLocalOffset, &pImageCreateInfo, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaDestroyImage"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void DestroyImage<T>(this T allocator, VkImage image, VmaAllocation allocation) where T : IVmaAllocator
    {
        // Takes the image and allocation pair from CreateImage and releases both.
        PInvoke.vmaDestroyImage(allocator.VkHandle, image, allocation);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCreateVirtualBlock"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult CreateVirtualBlock<T>(this T allocator, VmaVirtualBlockCreateInfo pCreateInfo, out VmaVirtualBlock pVirtualBlock) where T : IVmaAllocator
    {
        {
            fixed (VmaVirtualBlock* ptr = &pVirtualBlock)
            {
                // A virtual block hands out offsets inside a range whose size comes from the
                // create info, without device memory behind it. The handle written to
                // pVirtualBlock is the one the virtual calls below take.
                return PInvoke.vmaCreateVirtualBlock(&pCreateInfo, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaDestroyVirtualBlock"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void DestroyVirtualBlock<T>(this T allocator, VmaVirtualBlock virtualBlock) where T : IVmaAllocator
    {
        // Destroys the block handle, which must not be used afterwards.
        PInvoke.vmaDestroyVirtualBlock(virtualBlock);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaIsVirtualBlockEmpty"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Bool32 IsVirtualBlockEmpty<T>(this T allocator, VmaVirtualBlock virtualBlock) where T : IVmaAllocator
    {
        // A nonzero Bool32 means the block currently holds no allocations.
        return PInvoke.vmaIsVirtualBlockEmpty(virtualBlock);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaGetVirtualAllocationInfo"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetVirtualAllocationInfo<T>(this T allocator, VmaVirtualBlock virtualBlock, VmaVirtualAllocation allocation, out VmaVirtualAllocationInfo pVirtualAllocInfo) where T : IVmaAllocator
    {
        {
            fixed (VmaVirtualAllocationInfo* ptr = &pVirtualAllocInfo)
            {
                // Reads the offset, size and user data of one virtual allocation into the pinned
                // struct.
                PInvoke.vmaGetVirtualAllocationInfo(virtualBlock, allocation, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaVirtualAllocate"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VkResult VirtualAllocate<T>(this T allocator, VmaVirtualBlock virtualBlock, VmaVirtualAllocationCreateInfo pCreateInfo, out VmaVirtualAllocation pAllocation, out ByteSize pOffset) where T : IVmaAllocator
    {
        {
            // Two out values are pinned: the allocation handle and its offset.
            fixed (ByteSize* ptr = &pOffset)
            {
                fixed (VmaVirtualAllocation* ptr2 = &pAllocation)
                {
                    // pOffset receives where the new range starts within the block, in the same
                    // units as the block size.
                    return PInvoke.vmaVirtualAllocate(virtualBlock, &pCreateInfo, ptr2, ptr);
                }
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaVirtualFree"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void VirtualFree<T>(this T allocator, VmaVirtualBlock virtualBlock, VmaVirtualAllocation allocation) where T : IVmaAllocator
    {
        // Returns one range to the block; ClearVirtualBlock below releases every allocation at
        // once.
        PInvoke.vmaVirtualFree(virtualBlock, allocation);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaClearVirtualBlock"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ClearVirtualBlock<T>(this T allocator, VmaVirtualBlock virtualBlock) where T : IVmaAllocator
    {
        // After this every handle previously allocated from the block is stale.
        PInvoke.vmaClearVirtualBlock(virtualBlock);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaSetVirtualAllocationUserData"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetVirtualAllocationUserData<T>(this T allocator, VmaVirtualBlock virtualBlock, VmaVirtualAllocation allocation, Ptr pUserData) where T : IVmaAllocator
    {
        // As with SetAllocationUserData, only the raw address is stored and its target is not kept
        // alive here.
        PInvoke.vmaSetVirtualAllocationUserData(virtualBlock, allocation, pUserData);
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaGetVirtualBlockStatistics"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void GetVirtualBlockStatistics<T>(this T allocator, VmaVirtualBlock virtualBlock, out VmaStatistics pStats) where T : IVmaAllocator
    {
        {
            fixed (VmaStatistics* ptr = &pStats)
            {
                // Fills the shorter statistics for the block; the call below fills the detailed
                // form.
                PInvoke.vmaGetVirtualBlockStatistics(virtualBlock, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaCalculateVirtualBlockStatistics"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CalculateVirtualBlockStatistics<T>(this T allocator, VmaVirtualBlock virtualBlock, out VmaDetailedStatistics pStats) where T : IVmaAllocator
    {
        {
            fixed (VmaDetailedStatistics* ptr = &pStats)
            {
                // Fills VmaDetailedStatistics for the block through the pinned address.
                PInvoke.vmaCalculateVirtualBlockStatistics(virtualBlock, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaBuildVirtualBlockStatsString"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void BuildVirtualBlockStatsString<T>(this T allocator, VmaVirtualBlock virtualBlock, out Ptr<byte> ppStatsString, Bool32 detailedMap) where T : IVmaAllocator
    {
        {
            // The native side allocates the string and writes its address into ppStatsString. That
            // memory is released with FreeVirtualBlockStatsString on the same block.
            fixed (Ptr<byte>* ptr = &ppStatsString)
            {
                PInvoke.vmaBuildVirtualBlockStatsString(virtualBlock, (byte**)ptr, detailedMap);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaFreeVirtualBlockStatsString"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void FreeVirtualBlockStatsString<T>(this T allocator, VmaVirtualBlock virtualBlock, ReadOnlySpan<byte> pStatsString) where T : IVmaAllocator
    {
        {
            fixed (byte* ptr = &pStatsString.GetPinnableReference())
            {
                // The span has to start at the exact address BuildVirtualBlockStatsString wrote,
                // because only the address of its first byte reaches the native free.
                PInvoke.vmaFreeVirtualBlockStatsString(virtualBlock, ptr);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaBuildStatsString"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void BuildStatsString<T>(this T allocator, out Ptr<byte> ppStatsString, Bool32 detailedMap) where T : IVmaAllocator
    {
        {
            fixed (Ptr<byte>* ptr = &ppStatsString)
            {
                // Same ownership as the virtual variant: the returned string belongs to the native
                // side until FreeStatsString releases it.
                PInvoke.vmaBuildStatsString(allocator.VkHandle, (byte**)ptr, detailedMap);
            }
        }
    }

    /// <inheritdoc cref="Vma.PInvoke.vmaFreeStatsString"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void FreeStatsString<T>(this T allocator, ReadOnlySpan<byte> pStatsString) where T : IVmaAllocator
    {
        {
            fixed (byte* ptr = &pStatsString.GetPinnableReference())
            {
                // Only the first byte's address is passed, so the span must begin at the address
                // BuildStatsString returned. An empty span sends a null pointer.
                PInvoke.vmaFreeStatsString(allocator.VkHandle, ptr);
            }
        }
    }
}
