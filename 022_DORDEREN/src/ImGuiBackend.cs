/*
 * Holds the process-wide ImGui backends in static fields: a GLFW platform backend and a Vulkan
 * renderer backend. Initialize must run before Glfw, Vulkan or NewFrame are used, because those
 * accessors throw while the fields are null. Shutdown disposes both backends and sets them back to
 * null, so Initialize can run again afterwards.
 */
using System;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.VulkanApi;

namespace DORDEREN;

public static class ImGuiBackend
{
    static ImGuiBackendGlfwImpl? _platformBackend;
    static ImGuiBackendVulkanImpl? _rendererBackend;

    const VkSampleCountFlags SAMPLE_COUNT = VkSampleCountFlags.Count1;

    const int DESCRIPTOR_POOL_SIZE = 1000;

    public static bool InputFallthrough = false;
    /// <summary>
    /// Throws instead of returning null, so any use before Initialize or after Shutdown fails at
    /// the call site.
    /// </summary>
    public static ImGuiBackendGlfwImpl Glfw => _platformBackend ?? throw new Exception("ImGuiBackend not initialized");
    public static ImGuiBackendVulkanImpl Vulkan => _rendererBackend ?? throw new Exception("ImGuiBackend not initialized");

    public static void Initialize(GlfwWindow window, Core.Renderer renderer)
    {
        if (_platformBackend is not null)
            throw new Exception("ImGuiBackend already initialized");

        _platformBackend = new ImGuiBackendGlfwImpl(window, ImGuiBackendGlfwImpl.ClientApi.Vulkan);

        if (_rendererBackend is not null)
            throw new Exception("ImGuiBackend already initialized");

        // The swapchain image count is used as both the image count and the minimum, so ImGui
        // draws inside the renderer's main pass with single sampling.
        ImGuiBackendVulkanImpl.CreateInfo createInfo = new()
        {
            Device = renderer.Device,
            GraphicsQueue = renderer.Graphics,
            RenderPass = renderer.MainRenderPass,
            SampleCount = SAMPLE_COUNT,
            ImageCount = renderer.SwapchainImageCount,
            MinImageCount = renderer.SwapchainImageCount,
            DescriptorPoolSize = DESCRIPTOR_POOL_SIZE,
        };
        _rendererBackend = new ImGuiBackendVulkanImpl(in createInfo);
    }

    public static void Shutdown()
    {
        _platformBackend?.Dispose();
        _platformBackend = null;

        _rendererBackend?.Dispose();
        _rendererBackend = null;
    }

    public static void NewFrame()
    {
        // Reset at the start of every frame, so code that sets it for the current frame must run
        // after this call.
        InputFallthrough = false;
        Glfw.NewFrame();
        ImString.SharedStorage.Reset();
    }
}
