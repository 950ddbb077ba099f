using Ellatix.Collections;
using Ellatix.Numerics;

namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// A 2D texture atlas partitioner
///
/// Textures are placed in square, power-of-two sized slots. Slots of the
/// same size share a row of the atlas.
/// </summary>
public class Atlas2DPartitioner : IRecycleImageViewPartitioner, Memory.ISize2D
{
    /// <summary>
    /// How many pixel rows of the atlas are not yet assigned to a row
    /// </summary>
    protected int RemainingSpace;

    /// <summary>
    /// The backing partition
    /// </summary>
    public ImageViewPartitionInfo BackingPartition { get; set; }

    /// <summary>
    /// The rows in the atlas
    /// </summary>
    protected readonly List<Row> Rows = [];

    /// <summary>
    /// The size of the atlas
    /// </summary>
    public int AtlasSize { get; private set; }

    /// <inheritdoc/>
    public int Width => AtlasSize;

    /// <inheritdoc/>
    public int Height => AtlasSize;

    /// <summary>
    /// Creates a new atlas partitioner
    /// </summary>
    public Atlas2DPartitioner(ImageViewPartitionInfo backingPartition)
    {
        // The atlas is assumed square and sized by the image width; the image height is never
        // read.
        BackingPartition = backingPartition;

        AtlasSize = backingPartition.Image.Extent.Width;

        // Rows are stacked from the top, so the next new row starts at AtlasSize minus
        // RemainingSpace.
        RemainingSpace = AtlasSize;
    }

    private static bool AllocateRow(Row row, out int2 offset)
    {
        // The pool index chosen becomes the slot column; an index at or past TotalSlots means the
        // row is full.
        var free = row.FreeListIndexPool.Add();
        if (free >= row.TotalSlots)
        {
            offset = new int2();
            return false;
        }

        offset = new int2(row.TexSize * free, row.YPos);
        return true;
    }

    private bool TryAllocate(int width, int height, out int x, out int y)
    {
        var size = System.Math.Max(width, height);
        // The request is rounded up to a power-of-two square; 40 by 20 becomes a 64 pixel slot.
        size = 1 << (int)System.Math.Ceiling(System.Math.Log2(size));

        // Existing rows of the same slot size are tried first, and a new row is opened only when
        // all of them are full.
        foreach (var row in Rows.Where(row => row.TexSize == size))
        {
            if (AllocateRow(row, out var pos) == false)
            {
                continue;
            }

            x = pos.X;
            y = pos.Y;
            return true;
        }

        if (size > RemainingSpace)
        {
            x = -1;
            y = -1;
            return false;
        }

        // A new row is exactly as tall as its slot size, and its first allocation must succeed
        // because it is empty.
        Rows.Add(new Row(AtlasSize - RemainingSpace, size, AtlasSize));
        RemainingSpace -= size;

        if (AllocateRow(Rows[^1], out var pos2) == false)
        {
            throw new Exception("AtlasAllocator: Internal error");
        }

        x = pos2.X;
        y = pos2.Y;

        return true;
    }

    private void Free(int x, int y)
    {
        foreach (var row in Rows)
        {
            // Rows are found by their Y position alone, so the Y of a freed partition must be a
            // row's YPos exactly.
            if (y != row.YPos)
            {
                continue;
            }

            // The X offset divided by the slot size gives back the slot index that AllocateRow
            // used.
            var slot = x / row.TexSize;
            row.FreeListIndexPool.Remove(slot);

            return;
        }

        throw new Exception("AtlasAllocator: Invalid offset");
    }

    /// <summary>
    /// Resets the atlas to a new backing partition
    /// </summary>
    public void Reset(ImageViewPartitionInfo info)
    {
        BackingPartition = info;
        AtlasSize = info.Image.Extent.Width;
        // Rows are cleared, so the whole new backing partition is available.
        Rows.Clear();
        RemainingSpace = AtlasSize;
    }

    /// <inheritdoc/>
    public bool TryCreatePartition(in ImageViewPartitionInfo.CreateInfo createInfo, out ImageViewPartitionInfo partition)
    {
        if (createInfo.Extent.Depth != 1)
        {
            throw new ArgumentException("Depth must be 1");
        }

        if (createInfo.LayerCount != 1)
        {
            throw new ArgumentException("LayerCount must be 1");
        }

        if (!TryAllocate(createInfo.Extent.Width, createInfo.Extent.Height, out var x, out var y))
        {
            partition = default;
            return false;
        }

        // The partition keeps the backing image and array layer and only changes the extent and
        // the pixel offset into the atlas.
        partition = BackingPartition with
        {
            Partitioner = this,
            Extent = createInfo.Extent,
            Offset = new VkOffset3D
            {
                X = x,
                Y = y,
                Z = 0,
            },
            ArrayCount = 1,
            ArrayOffset = BackingPartition.ArrayOffset
        };

        return true;
    }

    /// <inheritdoc/>
    public void FreePartition(in ImageViewPartitionInfo inAllocation)
    {
        Free(inAllocation.Offset.X, inAllocation.Offset.Y);
    }

    /// <inheritdoc/>
    void IRecycleImageViewPartitioner.FreePartition(in ImageViewPartitionInfo inAllocation)
    {
        FreePartition(in inAllocation);
    }

    /// <inheritdoc/>
    bool IImageViewPartitioner.TryCreatePartition(in ImageViewPartitionInfo.CreateInfo createInfo, out ImageViewPartitionInfo partition)
    {
        return TryCreatePartition(in createInfo, out partition);
    }

    /// <summary>
    /// Represents a row in the atlas
    /// </summary>
    protected class Row
    {
        public readonly int YPos;

        public readonly int TotalSlots;

        /// <summary>
        /// How big each texture is (in pixels). This is a power of 2
        /// </summary>
        public readonly int TexSize;

        /// <summary>
        /// The slots in use in the row
        /// </summary>
        public readonly FreeListIndexPool FreeListIndexPool;

        /// <summary>
        /// Creates a new row
        /// </summary>
        public Row(int yPos, int texSize, int atlasSize)
        {
            YPos = yPos;
            TotalSlots = atlasSize / texSize;
            TexSize = texSize;
            FreeListIndexPool = new FreeListIndexPool(atlasSize / texSize, false);
        }
    }
}
