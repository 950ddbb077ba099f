namespace Ellatix.VulkanApi.Vma;

/// <summary>
/// <para>function pointer type</para>
/// <para>Callback function called before vkFreeMemory.</para>
/// </summary>
/// <remarks>
/// <para>The method signature is equivalent to:</para>
/// <code lang="c">void (* PFN_vmaFreeDeviceMemoryFunction)(VmaAllocator VMA_NOT_NULL allocator, uint32_t memoryType, VkDeviceMemory VMA_NOT_NULL_NON_DISPATCHABLE memory, VkDeviceSize size, void* VMA_NULLABLE pUserData)</code>
/// <para><a href="https://gpuopen-librariesandsdks.github.io/VulkanMemoryAllocator/html/_vma_free_device_memory_function.html">Online documentation</a></para>
/// </remarks>
public readonly unsafe struct VmaFreeDeviceMemoryFunction
{
    /// <summary>
    /// <para>function pointer type</para>
    /// <para>Callback function called before vkFreeMemory.</para>
    /// </summary>
    /// <remarks>
    /// <para>The method signature is equivalent to:</para>
    /// <code lang="c">void (* PFN_vmaFreeDeviceMemoryFunction)(VmaAllocator VMA_NOT_NULL allocator, uint32_t memoryType, VkDeviceMemory VMA_NOT_NULL_NON_DISPATCHABLE memory, VkDeviceSize size, void* VMA_NULLABLE pUserData)</code>
    /// <para><a href="https://gpuopen-librariesandsdks.github.io/VulkanMemoryAllocator/html/_vma_free_device_memory_function.html">Online documentation</a></para>
    /// </remarks>
    public readonly delegate* unmanaged[Cdecl]<VmaAllocatorHandle, u32, VkDeviceMemory, ByteSize, Ptr, void> Invoke;

    /// <summary>
    /// No null check is made; the allocator calls this before vkFreeMemory, so the handle must
    /// still be valid when the callback runs.
    /// </summary>
    public VmaFreeDeviceMemoryFunction(delegate* unmanaged[Cdecl]<VmaAllocatorHandle, u32, VkDeviceMemory, ByteSize, Ptr, void> handle)
    {
        Invoke = handle;
    }

    /// <summary>
    /// This is an unchecked reinterpretation: the native function must match the argument order
    /// allocator, memory type, memory, size, user data and use Cdecl.
    /// </summary>
    public static explicit operator VmaFreeDeviceMemoryFunction(PfnVkVoidFunction func)
        => new((delegate* unmanaged[Cdecl]<VmaAllocatorHandle, u32, VkDeviceMemory, ByteSize, Ptr, void>) func.Invoke);
}
