namespace Ellatix.VulkanApi.Vma;

/// <summary>
/// <para>struct</para>
/// <para>Handle to a virtual block object that allows to use core allocation algorithm without allocating any real GPU memory.</para>
/// </summary>
/// <remarks>
/// <para>Similar to VmaAllocator for standard GPU allocation.</para>
/// <para><a href="https://gpuopen-librariesandsdks.github.io/VulkanMemoryAllocator/html/_vma_virtual_block.html">Online documentation</a></para>
/// </remarks>
public readonly struct VmaVirtualBlock(nint handle) : IVulkanHandle, INullable
{
    /// <summary>
    /// Unknown is reported because a virtual block allocates no real GPU memory and has no Vulkan
    /// object type.
    /// </summary>
    public VkObjectType VkObjectType => VkObjectType.Unknown;
    public nint VkHandle { get; } = handle;

    /// <summary>
    /// A zero handle means no block was created.
    /// </summary>
    public bool IsNull() => VkHandle == 0;
}
