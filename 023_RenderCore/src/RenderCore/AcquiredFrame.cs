/*
 * Carries the outcome of acquiring a frame. FrameAcquireResult pairs a FrameResult status with an
 * AcquiredFrame, which bundles the frame's resources and its command buffer. Both types
 * deconstruct, so callers can unpack the status and frame first, then the resources and command
 * buffer.
 */
using System;
using System.Diagnostics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace RenderCore;

public struct FrameAcquireResult
{
    public FrameResult Result;
    public AcquiredFrame Value;

    public void Deconstruct(out FrameResult result, out AcquiredFrame value)
    {
        result = Result;
        value = Value;
    }
}

public readonly struct AcquiredFrame
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly FrameResources _resources;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly CommandBuffer _commandBuffer;

    public AcquiredFrame(FrameResources inFrameResources, CommandBuffer inCommandBuffer)
    {
        _resources = inFrameResources;
        _commandBuffer = inCommandBuffer;
    }

    /// <summary>
    /// A default AcquiredFrame holds null resources, and reading them here throws instead of
    /// returning null.
    /// </summary>
    public FrameResources Resources => _resources ?? throw new NullReferenceException("inFrameResources");
    public CommandBuffer CommandBuffer => _commandBuffer;

    public void Deconstruct(out FrameResources resources, out CommandBuffer commandBuffer)
    {
        // Goes through the Resources property, so deconstructing a default frame throws too.
        resources = Resources;
        commandBuffer = CommandBuffer;
    }
}
