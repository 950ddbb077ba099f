using System;
using Ellatix.Numerics;
using DORDEREN.Rendering;

namespace DORDEREN;

public partial class Orbit
{
    /// <summary>
    /// Submits a run of ground track points as one line strip and resets the run length.
    /// </summary>
    private static void SubmitGroundTrackRun(Viewport viewport, Span<double3> positions, Span<byte4> colors, Span<float3> floatScratch, ref int count, bool depthPriority)
    {
        // A run of zero or one point draws nothing but is still reset.
        if (count > 1)
        {
            if (depthPriority)
            {
                // Pulls the run's points 0.2% toward the frame origin.
                for (int i = 0; i < count; i++)
                    positions[i] = positions[i] * GroundTrackDepthPriorityScale;
            }

            ReadOnlySpan<double3> run = positions.Slice(0, count);
            float3.PackSpan(ref run, floatScratch.Slice(0, count));
            OrbitLinePass.AddLineVertices(viewport, floatScratch.Slice(0, count), colors.Slice(0, count));
            OrbitLinePass.AddLineEnd(viewport);
        }
        count = 0;
    }
}
