namespace Ellatix.VulkanApi.Vma;

/// <summary>
/// <para>function pointer type</para>
/// <para>Callback function called after successful vkAllocateMemory.</para>
/// </summary>
/// <remarks>
/// <para>The method signature is equivalent to:</para>
/// <code lang="c">void (* PFN_vmaAllocateDeviceMemoryFunction)(VmaAllocator VMA_NOT_NULL allocator, uint32_t memoryType, VkDeviceMemory VMA_NOT_NULL_NON_DISPATCHABLE memory, VkDeviceSize size, void* VMA_NULLABLE pUserData)</code>
/// <para><a href="https://gpuopen-librariesandsdks.github.io/VulkanMemoryAllocator/html/_vma_allocate_device_memory_function.html">Online documentation</a></para>
/// </remarks>
public readonly unsafe struct VmaAllocateDeviceMemoryFunction
{
    /// <summary>
    /// <para>function pointer type</para>
    /// <para>Callback function called after successful vkAllocateMemory.</para>
    /// </summary>
    /// <remarks>
    /// <para>The method signature is equivalent to:</para>
    /// <code lang="c">void (* PFN_vmaAllocateDeviceMemoryFunction)(VmaAllocator VMA_NOT_NULL allocator, uint32_t memoryType, VkDeviceMemory VMA_NOT_NULL_NON_DISPATCHABLE memory, VkDeviceSize size, void* VMA_NULLABLE pUserData)</code>
    /// <para><a href="https://gpuopen-librariesandsdks.github.io/VulkanMemoryAllocator/html/_vma_allocate_device_memory_function.html">Online documentation</a></para>
    /// </remarks>
    public readonly delegate* unmanaged[Cdecl]<VmaAllocatorHandle, u32, VkDeviceMemory, ByteSize, Ptr, void> Invoke;

    /// <summary>
    /// The pointer is stored as given, so a null pointer is accepted here and callers must not
    /// invoke Invoke without checking it; the allocator calls it after a successful
    /// vkAllocateMemory.
    /// </summary>
    public VmaAllocateDeviceMemoryFunction(delegate* unmanaged[Cdecl]<VmaAllocatorHandle, u32, VkDeviceMemory, ByteSize, Ptr, void> handle)
    {
        Invoke = handle;
    }

    /// <summary>
    /// The cast reinterprets the untyped pointer without checking its signature, so the native
    /// function must take exactly these five arguments with the Cdecl convention, or calls will
    /// corrupt the stack.
    /// </summary>
    public static explicit operator VmaAllocateDeviceMemoryFunction(PfnVkVoidFunction func)
        => new((delegate* unmanaged[Cdecl]<VmaAllocatorHandle, u32, VkDeviceMemory, ByteSize, Ptr, void>) func.Invoke);
}
