/*
 * Two jobs: one updates or clears the current system's nearest orbit point, depending on cursor
 * and UI state, and one recomputes a SequencePerformanceList when it is marked dirty.
 */
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi;
using Ellatix.Concurrency.Jobs;
using Ellatix.GlfwApi;

namespace DORDEREN;

public class NearestOrbitPointJob : IJob
{
    public void Run()
    {
        // The point is recomputed only while the UI is drawn and the cursor is in normal mode.
        if (Program.DrawUI && Program.GetCursorMode() == GlfwCursorMode.Normal)
        {
            Universe.CurrentSystem?.SetNearestOrbitPoint();
        }
        else
        {
            // We are hovering over UI, but may need to clear nearest orbit point
            if (Program.DrawUI && (ImGui.IsMouseDown(ImGuiMouseButton.Left) || ImGui.IsMouseDown(ImGuiMouseButton.Right)))
            {
                // Holding a mouse button over the UI keeps the existing point, for example during
                // a drag.
                return;
            }

            if (Universe.CurrentSystem == null)
            {
                return;
            }

            // Both fields are cleared together so the point and its object never disagree.
            Universe.CurrentSystem.NearestOrbitPoint = null;
            Universe.CurrentSystem.NearestOrbitPointObject = null;
        }
    }
}

public class SequencePerformanceJob : IJob
{
    public SequencePerformanceList Target;

    public void Run()
    {
        // A null Target makes the job do nothing.
        Target?.RecomputeIfDirty();
    }
}
