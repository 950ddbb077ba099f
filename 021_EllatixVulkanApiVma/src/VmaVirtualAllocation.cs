namespace Ellatix.VulkanApi.Vma;

/// <summary>
/// <para>struct</para>
/// <para>Represents single memory allocation done inside VmaVirtualBlock.</para>
/// </summary>
/// <remarks>
/// <para>Similar to VmaAllocation for standard GPU allocations.</para>
/// <para><a href="https://gpuopen-librariesandsdks.github.io/VulkanMemoryAllocator/html/_vma_virtual_allocation.html">Online documentation</a></para>
/// </remarks>
public readonly struct VmaVirtualAllocation(nint handle) : IVulkanHandle, INullable
{
    /// <summary>
    /// Unknown is used because a virtual allocation is not backed by any Vulkan object.
    /// </summary>
    public VkObjectType VkObjectType => VkObjectType.Unknown;
    public nint VkHandle { get; } = handle;

    /// <summary>
    /// Zero marks an empty virtual allocation handle.
    /// </summary>
    public bool IsNull() => VkHandle == 0;
}
