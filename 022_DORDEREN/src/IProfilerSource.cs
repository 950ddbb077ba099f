/*
 * Profiler data source: a name, display name, array of CPU frames with current and last complete
 * indices, and active and paused flags.
 */
using Ellatix.ImGuiApi;

namespace DORDEREN;
public interface IProfilerSource
{
    string Name { get; }
    ImString ImDisplayName { get; }
    CpuFrame[] Frames { get; }
    int CurrentFrameIndex { get; }
    int LastCompleteFrameIndex { get; }
    bool IsActive { get; set; }
    bool Paused { get; set; }
}
