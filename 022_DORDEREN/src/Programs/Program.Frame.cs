using Ellatix.GlfwApi;
using Ellatix.VulkanApi;
using DORDEREN.Networking;
using RenderCore;

namespace DORDEREN;

/// <summary>
/// One frame: events, the rebuilds asked for, the UI, then the frame recorded and presented. Before
/// the system loads, the start screens draw over a blank background.
/// </summary>
public partial class Program
{
    private unsafe void RunFrame(double inDeltaTime)
    {
        Glfw.PollEvents();
        if (_window.ShouldClose)
        {
            RequestExit();
            return;
        }

        if (_fontRebuildScheduled)
        {
            _fontRebuildScheduled = false;
            FontManager.RegenerateFonts();
        }

        ImGuiBackend.NewFrame();
        ImGui.NewFrame();
        ImGuiHelper.StartFrame();
        ImGuiHelper.BlankBackground(ImGuiHelper.GetMainOverlayDrawList());
        Popup.DrawAll();
        ConsoleWindow.Draw();
        ImGui.Render();

        Network.Tick();
        GameAudio.Update(inDeltaTime);

        var (result, acquired) = _renderer.TryAcquireNextFrame();
        if (result != FrameResult.Success)
        {
            OnSwapchainRebuilt();
            return;
        }

        var (frame, commandBuffer) = acquired;
        commandBuffer.Reset();
        commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
        VkRenderPassBeginInfo passInfo = new()
        {
            RenderPass = MainPass.Pass,
            Framebuffer = frame.Framebuffer,
            RenderArea = new(_renderer.Extent),
            ClearValues = (VkClearValue*)MainPass.ClearValues.Ptr,
            ClearValueCount = MainPass.ClearValues.Count,
        };
        commandBuffer.BeginRenderPass(ref passInfo, VkSubpassContents.Inline);
        ImGuiBackend.Vulkan.RenderDrawData(commandBuffer);
        commandBuffer.EndRenderPass();
        commandBuffer.End();

        if (_renderer.TrySubmitFrame() != FrameResult.Success)
            OnSwapchainRebuilt();

        if (_startPopup is { Active: false })
        {
            _startPopup = null;
            LoadGame();
        }
    }

    /// <summary>The swapchain was rebuilt: its render pass goes to the main pass and the UI.</summary>
    private void OnSwapchainRebuilt()
    {
        _renderer.Device.WaitIdle();
        MainPass.Pass = _renderer.MainRenderPass;
        ImGuiBackend.Vulkan.UpdateMainRenderPass(_renderer.MainRenderPass);
    }
}
