namespace Ellatix.VulkanApi.Vma;

/// <summary>
/// <para>struct</para>
/// <para>Represents custom memory pool.</para>
/// </summary>
/// <remarks>
/// <para><a href="https://gpuopen-librariesandsdks.github.io/VulkanMemoryAllocator/html/_vma_pool.html">Online documentation</a></para>
/// </remarks>
public readonly struct VmaPool(nint handle) : IVulkanHandle, INullable
{
    /// <summary>
    /// Library pools have no Vulkan object type, so Unknown is reported.
    /// </summary>
    public VkObjectType VkObjectType => VkObjectType.Unknown;
    public nint VkHandle { get; } = handle;

    /// <summary>
    /// A zero handle means no custom pool.
    /// </summary>
    public bool IsNull() => VkHandle == 0;
}
