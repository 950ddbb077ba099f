/*
 * Two settings for a frame queue limit: no limit (0) or one frame (1).
 */
namespace Core;

public enum FrameQueueLimit {
    Unlimited = 0,
    OneFrame = 1,
}
