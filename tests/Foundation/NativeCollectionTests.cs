/*
 * Covers the native collections and sizes: a growable typed list, a byte list split into elements
 * of a fixed stride, an index pool that hands out and recycles slots, and ByteSize alignment. Each
 * test checks the contents after growth or reuse and the state left behind by Clear or Dispose.
 */
using Ellatix;
using Ellatix.Collections;
using Xunit;

namespace Tests.Foundation;

public class NativeCollectionTests
{
    [Fact]
    public void NativeListGrowsKeepingItsItemsAndFreesOnDispose()
    {
        // Starting at capacity 2 makes the hundred adds grow the buffer several times, so the
        // checks below show that growth keeps earlier items.
        var list = new NativeList<int>((ElementCount)2);
        for (var i = 0; i < 100; i++)
            list.Add(i * 3);

        Assert.Equal(100, (int)list.Count);
        Assert.True(list.Capacity >= 100);
        Assert.Equal(297, list[99]);
        Assert.Equal(Enumerable.Range(0, 100).Select(i => i * 3), list.AsSpan().ToArray());
        Assert.True(list.Contains(150));
        // Index 100 equals Count, so it is one past the last item.
        Assert.Throws<ArgumentOutOfRangeException>(() => list[100]);

        list.Clear();
        Assert.True(list.IsEmpty);
        list.Dispose();
        Assert.True(list.Ptr.IsNull());
        Assert.Equal(0, (int)list.Capacity);
    }

    [Fact]
    public void NativeStrideListTakesWholeElementsOfItsStride()
    {
        using var indices = new NativeStrideList(ByteSize.Of<ushort>(), default);
        indices.AddRange<ushort>([1, 2, 3]);
        indices.Add((ushort)4);

        Assert.Equal(4, (int)indices.Count);
        Assert.Equal(ByteSize.Of<ushort>() * 4, ByteSize.Of(indices));
        Assert.Equal([1, 2, 3, 4], indices.AsSpan<ushort>().ToArray());
        // Three bytes are not a whole number of two-byte elements.
        Assert.Throws<ArgumentException>(() => indices.AddRange<byte>([1, 2, 3]));

        // The same bytes seen with a four-byte stride make two elements.
        var asPairs = indices.AsNativeSpan().WithStride(ByteSize.Of<uint>());
        using var copy = NativeStrideList.FromSpan(asPairs);
        Assert.Equal(2, (int)copy.Count);
        // Read little-endian, bytes 01 00 02 00 become 0x00020001 and bytes 03 00 04 00 become
        // 0x00040003.
        Assert.Equal([0x0002_0001u, 0x0004_0003u], copy.AsSpan<uint>().ToArray());
    }

    [Fact]
    public void FreeListIndexPoolReusesFreedSlotsAndGrowsOnlyWhenAllowed()
    {
        // Capacity 2 with growth turned off, so a third Add has no slot.
        var fixedPool = new FreeListIndexPool(2, false);
        Assert.Equal(0, fixedPool.Add());
        Assert.Equal(1, fixedPool.Add());
        Assert.False(fixedPool.TryAdd(out _));
        Assert.Throws<InvalidOperationException>(() => fixedPool.Add());

        fixedPool.Remove(0);
        // The freed slot 0 comes back before any other.
        Assert.Equal(0, fixedPool.Add());

        var growingPool = new FreeListIndexPool(1);
        growingPool.Add();
        Assert.Equal(1, growingPool.Add());
        Assert.True(growingPool.Capacity >= 2);

        growingPool.Clear();
        Assert.Equal(0, growingPool.Add());
    }

    [Fact]
    public void ByteSizeAlignsUpToAMultiple()
    {
        Assert.Equal((ByteSize)256, ((ByteSize)200).AlignTo((ByteSize)256));
        Assert.Equal((ByteSize)256, ((ByteSize)256).AlignTo((ByteSize)256));
        Assert.Equal((ByteSize)512, ((ByteSize)257).AlignTo((ByteSize)256));
        // Aligning to zero leaves the size as it is, while 257 above goes up to the next multiple,
        // 512.
        Assert.Equal((ByteSize)7, ((ByteSize)7).AlignTo(ByteSize.Zero));
    }
}
