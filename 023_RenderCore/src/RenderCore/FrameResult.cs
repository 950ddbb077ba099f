/*
 * Two-valued frame outcome: Success, which is the default, or NeedsResize.
 */
namespace RenderCore;

public enum FrameResult
{
    Success,
    NeedsResize,
};
