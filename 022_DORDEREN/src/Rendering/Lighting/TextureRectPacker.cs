using Ellatix.Numerics;

namespace DORDEREN.Rendering.Lighting;

/// <summary>
/// Skyline bottom-left rectangle packer keeping a list of skyline segments.
/// </summary>
public class TextureRectPacker
{
    /// <summary>Packed rectangle: atlas-relative XY coords, width and height.</summary>
    public readonly struct PackRect
    {
        public readonly uint X, Y, W, H;
        public PackRect(uint inX, uint inY, uint inW, uint inH) { X = inX; Y = inY; W = inW; H = inH; }

        /// <summary>Convert to a normalized scissor rect: (x, y, width, height) divided by the atlas size.</summary>
        public float4 ToScissor(float atlasSize) => new(
            (float)X / atlasSize, (float)Y / atlasSize,
            (float)W / atlasSize, (float)H / atlasSize);
    }

    /// <summary>A skyline segment: top edge at Y spanning [X, X+Width).</summary>
    public readonly struct Segment
    {
        /// <summary>
        /// The list stays sorted by X with no gaps, and the widths add up to AtlasSize. Each
        /// segment is free from Y up to the top of the atlas.
        /// </summary>
        public readonly uint X, Y, Width;
        public Segment(uint inX, uint inY, uint inWidth) { X = inX; Y = inY; Width = inWidth; }
    }

    public readonly uint AtlasSize;

    // Packing state
    readonly List<Segment> _segments;

    // Introspection
    public IReadOnlyList<Segment> Segments => _segments;
    public int PackedCount { get; private set; }

    /// <summary>
    /// Initialize a packer for an atlas of the given size.
    /// </summary>
    public TextureRectPacker(uint inAtlasSize)
    {
        AtlasSize = inAtlasSize;
        // Start with one flat segment at height zero spanning the whole width. An empty list would
        // make every search fail.
        _segments = new List<Segment>(64) { new Segment(0, 0, inAtlasSize) };
    }

    /// <summary>Reset all state to the initial empty skyline.</summary>
    public void Reset()
    {
        _segments.Clear();
        _segments.Add(new Segment(0, 0, AtlasSize));
        // PackedCount counts only successful TryPack calls, so it is cleared along with the
        // skyline.
        PackedCount = 0;
    }

    /// <summary>
    /// Check if a rectangle of given size could possibly fit.
    /// Fast filter before calling TryPack.
    /// </summary>
    public bool CanFit(uint inWidth, uint inHeight)
    {
        // Zero-size and oversize rectangles are rejected before the search. Calling
        // FindBestPosition directly skips this guard.
        if (inWidth == 0 || inHeight == 0 || inWidth > AtlasSize || inHeight > AtlasSize)
        {
            return false;
        }

        return FindBestPosition(inWidth, inHeight, out _, out _, out _);
    }

    /// <summary>
    /// Attempt to pack a rectangle of given size.
    /// Returns the packed rect coordinates on success.
    /// </summary>
    public bool TryPack(uint inWidth, uint inHeight, out PackRect outRect)
    {
        outRect = default;

        if (inWidth == 0 || inHeight == 0 || inWidth > AtlasSize || inHeight > AtlasSize)
        {
            return false;
        }

        uint bestX, bestY;
        int bestSegIdx;

        if (!FindBestPosition(inWidth, inHeight, out bestX, out bestY, out bestSegIdx))
        {
            return false;
        }

        outRect = new PackRect(bestX, bestY, inWidth, inHeight);
        AddSkylineLevel(bestSegIdx, outRect);
        PackedCount++;
        return true;
    }

    /// <summary>
    /// Find the skyline segment and position for the best placement using BL heuristic.
    /// Outputs: the best X position, Y position, and segment index where the rect would go.
    /// </summary>
    public bool FindBestPosition(
        uint inWidth, uint inHeight,
        out uint outBestX, out uint outBestY, out int outBestSegIdx)
    {
        outBestX = 0;
        // Starting at MaxValue means the first segment that fits always replaces the defaults.
        // outBestSegIdx stays -1 when nothing fits.
        outBestY = uint.MaxValue;
        outBestSegIdx = -1;

        uint bestWaste = uint.MaxValue;

        for (int i = 0; i < _segments.Count; i++)
        {
            if (!CanFitAt(i, inWidth, inHeight, out uint fitY, out uint waste))
            {
                continue;
            }

            // Order of preference is lowest resulting Y, then leftmost X, then least wasted area.
            if (fitY < outBestY || (fitY == outBestY && _segments[i].X < outBestX)
                || (fitY == outBestY && _segments[i].X == outBestX && waste < bestWaste))
            {
                outBestY = fitY;
                outBestX = _segments[i].X;
                outBestSegIdx = i;
                bestWaste = waste;
            }
        }

        return outBestSegIdx >= 0;
    }

    /// <summary>
    /// Check if a rectangle can be placed starting at skyline segment <paramref name="inSegIdx"/>.
    /// Returns the Y position and the wasted area under the rectangle.
    /// </summary>
    public bool CanFitAt(int inSegIdx, uint inWidth, uint inHeight, out uint outFitY, out uint outWaste)
    {
        outFitY = ComputeFitY(inSegIdx, inWidth);
        outWaste = ComputeWaste(inSegIdx, inWidth, outFitY);
        // Fit Y and waste are computed even for positions that run past the right edge. Only the
        // return value says whether they are usable.
        return outFitY + inHeight <= AtlasSize && (_segments[inSegIdx].X + inWidth <= AtlasSize);
    }

    /// <summary>
    /// Find the max Y among segments covering [segIdx.x, segIdx.x + width).
    /// </summary>
    public uint ComputeFitY(int inSegIdx, uint inWidth)
    {
        uint left = _segments[inSegIdx].X;
        uint right = left + inWidth;
        uint maxY = 0;

        for (int i = inSegIdx; i < _segments.Count; i++)
        {
            Segment seg = _segments[i];
            // Segments are sorted by X, so the first one starting at or past the right edge ends
            // the scan.
            if (seg.X >= right)
            {
                break;
            }
            maxY = Math.Max(maxY, seg.Y);
        }

        return maxY;
    }

    /// <summary>
    /// Compute the total area wasted under the rect at (segIdx, fitY).
    /// </summary>
    public uint ComputeWaste(int inSegIdx, uint inWidth, uint inFitY)
    {
        uint left = _segments[inSegIdx].X;
        uint right = left + inWidth;
        uint waste = 0;

        for (int i = inSegIdx; i < _segments.Count; i++)
        {
            Segment seg = _segments[i];
            if (seg.X >= right)
            {
                break;
            }
            uint segEnd = Math.Min(seg.X + seg.Width, right);
            uint segStart = Math.Max(seg.X, left);
            // inFitY is the maximum Y over these same segments, so the subtraction cannot go below
            // zero. For example, with segments (X 0, Y 4, W 2) and (X 2, Y 1, W 3) and width 4
            // from segment 0, fitY is 4 and waste is 0*2 + 3*2 = 6.
            waste += (inFitY - seg.Y) * (segEnd - segStart);
        }

        return waste;
    }

    /// <summary>
    /// Add a new skyline segment and update overlapping existing segments.
    /// </summary>
    public void AddSkylineLevel(int inAnchorSegIdx, PackRect inPlaced)
    {
        // The rectangle starts at the anchor's X. After the insert, the anchor moves to index+1
        // and is covered from its left edge. The loop below removes or clips everything up to
        // rightEdge.
        uint newY = inPlaced.Y + inPlaced.H;
        uint newX = inPlaced.X;
        uint rightEdge = inPlaced.X + inPlaced.W;

        // Insert the new segment before the anchor
        _segments.Insert(inAnchorSegIdx, new Segment(newX, newY, inPlaced.W));

        // Trim overlapping segments after the anchor
        int i = inAnchorSegIdx + 1;
        while (i < _segments.Count)
        {
            Segment seg = _segments[i];
            if (seg.X >= rightEdge)
            {
                break;
            }

            uint segEnd = seg.X + seg.Width;

            if (segEnd <= rightEdge)
            {
                // Segment fully covered — remove it
                _segments.RemoveAt(i);
            }
            else
            {
                // Segment partially covered — clip it
                _segments[i] = new Segment(rightEdge, seg.Y, segEnd - rightEdge);
                // Only the last covered segment can extend past rightEdge, so clipping it ends the
                // scan.
                break;
            }
        }

        // The new top may sit at the same height as a neighbour on either side.
        MergeSegments();
    }

    /// <summary>
    /// Merge adjacent skyline segments at the same height into one.
    /// This keeps the skyline list short.
    /// </summary>
    public void MergeSegments()
    {
        int i = 0;
        // i is not advanced after a merge, so a run of three or more equal heights collapses into
        // one segment.
        while (i < _segments.Count - 1)
        {
            Segment a = _segments[i];
            Segment b = _segments[i + 1];

            if (a.Y == b.Y)
            {
                _segments[i] = new Segment(a.X, a.Y, a.Width + b.Width);
                _segments.RemoveAt(i + 1);
            }
            else
            {
                i++;
            }
        }
    }

    // Monitoring

    /// <summary>
    /// Fraction of atlas area already packed (0.0 = empty, 1.0 = full), computed from the skyline.
    /// All area below the skyline counts as used, including gaps left under placed rectangles.
    /// </summary>
    public float Occupancy()
    {
        uint totalArea = 0;
        foreach (var segment in _segments)
        {
            // Each skyline segment at height Y leaves width W free from Y to AtlasSize
            totalArea += (AtlasSize - segment.Y) * segment.Width;
        }
        // For example, an atlas of size 8 with one segment at Y 2 spanning 8 has free area 6*8 =
        // 48, giving occupancy 1 - 48/64 = 0.25.
        return 1.0f - ((float)totalArea / (float)(AtlasSize * AtlasSize));
    }

    public int SegmentCount => _segments.Count;
}
