using System;
using System.Collections.Generic;

namespace DORDEREN.Atmosphere.Rendering;

public static class UpscalingPixelSequence
{
    /// <summary>
    /// Orders the cells of a gridDimensionX by gridDimensionY block so that each next cell is as
    /// far as possible, summed over wrapped distances, from all cells picked so far. Every index
    /// 0..count-1 appears exactly once, starting with 0. Takes count*count floats of memory and
    /// about count cubed time.
    /// </summary>
    public static List<int> FindOptimalSamplingSequence(int gridDimensionX, int gridDimensionY)
    {
        int count = gridDimensionX * gridDimensionY;

        float[,] distances = new float[count, count];
        for (int i = 0; i < count; i++)
        {
            for (int j = 0; j < count; j++)
            {
                distances[i, j] = CalculateMinDistance(i, j, gridDimensionX, gridDimensionY);
            }
        }

        var sequence = new List<int>();
        var remaining = new List<int>();
        for (int i = 1; i < gridDimensionX * gridDimensionY; ++i)
        {
            remaining.Add(i);
        }

        sequence.Add(0); // Start with pixel 0 as reference

        for (int i = 1; i < gridDimensionX * gridDimensionY; i++)
        {
            int bestNext = 0;
            // Starting below zero means the first candidate is always taken, even if its summed
            // distance is 0.
            float bestDist = -1f;

            // over all remaining candidates
            for (int c = 0; c < remaining.Count; ++c)
            {
                int candidate = remaining[c];

                float distance = 0f;
                for (int p = 0; p < sequence.Count; ++p)
                {
                    int previous = sequence[p];
                    distance += distances[previous, candidate]; // Total distance between candidate and all previous picks
                }

                // The comparison is strict, so on ties the earliest remaining candidate wins and
                // the order is deterministic.
                if (distance > bestDist)
                {
                    bestDist = distance;
                    bestNext = candidate;
                }
            }

            sequence.Add(bestNext);
            remaining.Remove(bestNext);
        }

        return sequence;
    }

    /// <summary>
    /// Example on a 4x4 grid: cells 0 at (0,0) and 3 at (3,0) are 3 apart directly but 1 apart
    /// across the wrap, so this returns 1.
    /// </summary>
    private static float CalculateMinDistance(int previousCellIndex, int currentCellIndex, int gridDimensionX, int gridDimensionY)
    {
        float best = float.PositiveInfinity;
        int px = previousCellIndex % gridDimensionX;
        int py = previousCellIndex / gridDimensionX;
        int cx = currentCellIndex % gridDimensionX;
        int cy = currentCellIndex / gridDimensionX;

        // this prevents an issue where the preceding pixel is the top left pixel in the texture
        // so distances measure from directly adjacent to somewhere else entirely

        // Find the distance to the closest instance of previous pixel in a torus (assuming horizontal and vertical wrapping)
        for (int x3 = -1; x3 <= +1; x3++)
        {
            for (int y3 = -1; y3 <= +1; y3++)
            {
                int sx = cx + x3 * gridDimensionX;
                int sy = cy + y3 * gridDimensionY;
                float d = MathF.Sqrt((px - sx) * (px - sx) + (py - sy) * (py - sy));
                best = MathF.Min(best, d);
            }
        }

        return best;
    }
}
