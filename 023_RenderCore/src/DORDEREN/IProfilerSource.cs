using Ellatix.ImGuiApi;

namespace DORDEREN;

/// <summary>
/// Common interface for anything that produces <see cref="ProfilerFrame"/> data.
/// </summary>
public interface IProfilerSource {

    /// <summary>Raw name of the source.</summary>
    public string Name { get; }

    /// <summary>Display name, suitable for use directly as an Im* label.</summary>
    public ImString ImDisplayName { get; }

    /// <summary>Ring buffer of captured frames.</summary>
    public ProfilerFrame[] Frames { get; }

    /// <summary>The frame currently being written.</summary>
    public int CurrentFrameIndex { get; }

    /// <summary>Index of the last fully completed frame.</summary>
    public int LastCompleteFrameIndex { get; }

    /// <summary>Whether this source is actively producing frames.</summary>
    public bool IsActive { get; set; }

    /// <summary>Whether this source is paused.</summary>
    public bool Paused { get; set; }
}
