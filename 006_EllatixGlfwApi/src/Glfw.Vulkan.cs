/*
 * Forwards a Vulkan loader pointer to the private call after Log.Trace, passing it through
 * unchanged.
 */
using System.Runtime.CompilerServices;

namespace Ellatix.GlfwApi;

public static partial class Glfw
{
    public static partial class PInvoke
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void InitVulkanLoader(nint loader) {
            Log.Trace();
            _InitVulkanLoader(loader);
        }
    }
}
