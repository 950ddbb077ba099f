namespace Ellatix.VulkanApi.Vma;

/// <summary>
/// <para>struct</para>
/// <para>Represents single memory allocation.</para>
/// </summary>
/// <remarks>
/// <para><a href="https://gpuopen-librariesandsdks.github.io/VulkanMemoryAllocator/html/_vma_allocation.html">Online documentation</a></para>
/// </remarks>
public readonly struct VmaAllocation(nint handle) : IVulkanHandle, INullable
{
    /// <summary>
    /// The library's own types have no Vulkan object type, so Unknown is reported.
    /// </summary>
    public VkObjectType VkObjectType => VkObjectType.Unknown;
    public nint VkHandle { get; } = handle;

    /// <summary>
    /// A zero handle means no allocation exists.
    /// </summary>
    public bool IsNull() => VkHandle == 0;
}
