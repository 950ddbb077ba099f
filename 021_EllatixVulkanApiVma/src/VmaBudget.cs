using System.Runtime.InteropServices;
using Ellatix;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaBudget" />
[StructLayout(LayoutKind.Explicit, Size = 40)]
public struct VmaBudget
{
    /// <inheritdoc cref="VmaStatistics" />
    [FieldOffset(0)]
    public VmaStatistics Statistics;

    /// <summary>
    /// Estimated current memory usage of the program, in bytes.
    /// </summary>
    /// <remarks>
    /// Fetched from <c>VK_EXT_memory_budget</c> extension. if available. It might be different on different platforms, so it should not be taken too seriously.
    /// </remarks>
    [FieldOffset(24)]
    public ByteSize Usage;

    /// <summary>
    /// Estimated amount of memory available to the program, in bytes.
    /// </summary>
    /// <remarks>
    /// Fetched from <c>VK_EXT_memory_budget</c> extension. if available. It might be different on different platforms, so it should not be taken too seriously.
    /// </remarks>
    [FieldOffset(32)]
    public ByteSize Budget;
}
