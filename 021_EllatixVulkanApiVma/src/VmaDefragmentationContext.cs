namespace Ellatix.VulkanApi.Vma;

/// <summary>
/// <para>struct</para>
/// <para>An opaque object that represents started defragmentation process.</para>
/// </summary>
/// <remarks>
/// <para><a href="https://gpuopen-librariesandsdks.github.io/VulkanMemoryAllocator/html/_vma_defragmentation_context.html">Online documentation</a></para>
/// </remarks>
public readonly struct VmaDefragmentationContext(nint handle) : IVulkanHandle, INullable
{
    /// <summary>
    /// Unknown is used because a library-defined context maps to no Vulkan object type.
    /// </summary>
    public VkObjectType VkObjectType => VkObjectType.Unknown;
    public nint VkHandle { get; } = handle;

    /// <summary>
    /// Zero means no defragmentation has been started.
    /// </summary>
    public bool IsNull() => VkHandle == 0;
}
