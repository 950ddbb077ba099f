using System.Runtime.InteropServices;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaTotalStatistics" />
[StructLayout(LayoutKind.Explicit, Size = 3136)]
public struct VmaTotalStatistics
{
    /// <inheritdoc cref="VmaTotalStatistics.memoryType" />
    [FieldOffset(0)]
    public VmaDetailedStatistics_32 MemoryType;

    /// <inheritdoc cref="VmaTotalStatistics.memoryHeap" />
    [FieldOffset(2048)]
    public VmaDetailedStatistics_16 MemoryHeap;

    /// <inheritdoc cref="VmaTotalStatistics.total" />
    [FieldOffset(3072)]
    public VmaDetailedStatistics Total;
}
