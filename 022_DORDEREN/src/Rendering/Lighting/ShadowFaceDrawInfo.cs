/*
 * Per-face shadow draw state: a dynamic offset, a viewport and a scissor rectangle, in default
 * sequential layout.
 */
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Lighting;

[StructLayout(LayoutKind.Sequential)]
public struct ShadowFaceDrawInfo
{
    public ByteSize VpDynamicOffset;
    public VkViewport Viewport;
    public VkRect2D Scissor;
}
