using Ellatix.Pointers;

namespace Ellatix.Collections;

/// <summary>
/// A growable list of T held in native memory.
/// </summary>
public interface INativeList<T> where T : unmanaged
{
    Ptr<T> Ptr { get; }
    ByteSize Stride { get; }
    ElementCount Count { get; set; }
}
