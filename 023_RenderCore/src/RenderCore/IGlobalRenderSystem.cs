/*
 * Bundles the Vulkan device context, the GLFW window and shared render globals behind one
 * interface.
 */
using Ellatix.GlfwApi;
using Ellatix.Memory;
using DORDEREN;
using RenderCore.Systems;

namespace RenderCore;

public interface IGlobalRenderSystem
{
    IVulkanContext DeviceContext { get; }
    GlfwWindow Window { get; }
    RenderGlobals Globals { get; }
}
