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

    /// <summary>
    /// Sorts by ascending RadixKey in place (most significant byte first, each byte's buckets
    /// filled by cycling items into place, then each bucket sorted on the next byte), so no
    /// second buffer is needed.
    /// </summary>
    public void Sort(Span<T> items) => Sort(items, PASSES - 1);

    private void Sort(Span<T> items, int pass)
    {
        if (items.Length < 2 || pass < 0)
            return;

        int shift = pass * BITS_PER_PASS;
        Array.Clear(_counts);
        foreach (var item in items)
            _counts[Digit(item, shift)]++;

        Span<int> bucketEnd = stackalloc int[RADIX];
        int sum = 0;
        for (int bucket = 0; bucket < RADIX; bucket++)
        {
            _bucketStart[bucket] = sum;
            sum += _counts[bucket];
            bucketEnd[bucket] = sum;
        }

        for (int bucket = 0; bucket < RADIX; bucket++)
        {
            while (_bucketStart[bucket] < bucketEnd[bucket])
            {
                var item = items[_bucketStart[bucket]];
                int digit = Digit(item, shift);
                // The item in hand goes to the next free slot of its bucket, taking out the item
                // there, until one belonging here turns up.
                while (digit != bucket)
                {
                    (item, items[_bucketStart[digit]]) = (items[_bucketStart[digit]], item);
                    _bucketStart[digit]++;
                    digit = Digit(item, shift);
                }

                items[_bucketStart[bucket]++] = item;
            }
        }

        int start = 0;
        for (int bucket = 0; bucket < RADIX; bucket++)
        {
            Sort(items[start..bucketEnd[bucket]], pass - 1);
            start = bucketEnd[bucket];
        }
    }

    private static int Digit(in T item, int shift) => (int)((item.RadixKey >> shift) & (RADIX - 1));

}
