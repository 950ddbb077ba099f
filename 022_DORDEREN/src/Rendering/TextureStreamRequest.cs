using System;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering;

public enum StreamRequestStatus
{
    Pending,
    InFlight,
    Completed,
    Failed,
    Cancelled,
}

/// <summary>
/// Copy of a run of source mip levels (every layer and face) into a target image, starting at a
/// target level. Higher priorities are uploaded first. OnCompleted runs on the thread that pumps
/// the uploader once the copy has finished on the GPU.
/// </summary>
public sealed class TextureStreamRequest
{
    public required ImageEx TargetImage { get; init; }
    public required TextureMipStreamSource Source { get; init; }
    public required int SourceFirstLevel { get; init; }
    public required int LevelCount { get; init; }
    public required int TargetFirstLevel { get; init; }
    public int Priority { get; init; }
    public Action<TextureStreamRequest>? OnCompleted { get; init; }

    public StreamRequestStatus Status { get; internal set; }
}
