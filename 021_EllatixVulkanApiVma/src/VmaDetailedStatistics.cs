using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix;

namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaDetailedStatistics" />
[StructLayout(LayoutKind.Explicit, Size = 64)]
public struct VmaDetailedStatistics
{
    /// <summary>
    /// Basic statistics.
    /// </summary>
    [FieldOffset(0)]
    public VmaStatistics Statistics;

    /// <summary>
    /// Number of free ranges of memory between allocations.
    /// </summary>
    [FieldOffset(24)]
    public uint UnusedRangeCount;

    /// <summary>
    /// Smallest allocation size. <see cref="ByteSize.MaxValue" /> if there are 0 allocations.
    /// </summary>
    [FieldOffset(32)]
    public ByteSize AllocationSizeMin;

    /// <summary>
    /// Largest allocation size. 0 if there are 0 allocations.
    /// </summary>
    [FieldOffset(40)]
    public ByteSize AllocationSizeMax;

    /// <summary>
    /// Smallest empty range size. <see cref="ByteSize.MaxValue" /> if there are 0 empty ranges.
    /// </summary>
    [FieldOffset(48)]
    public ByteSize UnusedRangeSizeMin;

    /// <summary>
    /// Largest empty range size. 0 if there are 0 empty ranges.
    /// </summary>
    [FieldOffset(56)]
    public ByteSize UnusedRangeSizeMax;
}

/// <inheritdoc cref="VmaDetailedStatistics" />
[InlineArray(32)]
public struct VmaDetailedStatistics_32
{
    public VmaDetailedStatistics Data;
}

/// <inheritdoc cref="VmaDetailedStatistics" />
[InlineArray(16)]
public struct VmaDetailedStatistics_16
{
    public VmaDetailedStatistics Data;
}
