using Ellatix.Numerics;

namespace DORDEREN.Rendering.Lighting;

public class RadixSorter<T> where T : unmanaged, IRadixSortable
{
    private const int BITS_PER_PASS = 8;
    private const int RADIX = 1 << BITS_PER_PASS;
    /// <summary>
    /// Eight passes of 8 bits cover a 64-bit key, with 256 buckets per byte.
    /// </summary>
    private const int PASSES = 8;
    private readonly int[] _counts = new int[RADIX];
    private readonly int[] _bucketStart = new int[RADIX];

}
