using Ellatix;
using Ellatix.Pointers;

namespace RenderCore.Systems;

/// <summary>
///     Like a ring buffer, but fixed and discardable - don't allocate from here unless it doesn't go stale.
///     No meaningful allocations / frees, an amortized allocator
/// </summary>
public interface IFixedAllocator
{
    /// <summary>
    /// Total capacity of the region; allocations never grow it.
    /// </summary>
    ByteSize TotalSize { get; }

    ByteSize Alignment { get; }
    /// <summary>
    /// Returns a pointer to the reserved bytes and reports through offset where they start inside
    /// the region, so callers can bind the backing buffer at that offset.
    /// </summary>
    Ptr Allocate(ByteSize size, out ByteSize offset);
}
