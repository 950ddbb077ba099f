/*
 * Runs a minimal frame loop before the game starts, used to confirm newly found mods. The
 * constructor creates one ConfirmModPopup for each manifest mod marked New, draws one frame, and
 * only then publishes itself as Current. Each OnFrame polls GLFW, builds an ImGui frame, and
 * records a render pass that holds only ImGui draw data. Show stays true while any popup is still
 * Active.
 */
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;

public class ConfirmMods : SetupTaskBase
{
	public bool Show
	{
		get
		{
			foreach (var popup in _popups)
			{
				if (popup.Active)
					return true;
			}

			return false;
		}
	}

	public static ConfirmMods? Current { get; private set; }

	private List<ConfirmModPopup> _popups = new();
	private readonly Core.Renderer _renderer;
	private readonly string _uiTitle = "Confirm Mods";

	public ConfirmMods()
	{
		_renderer = Program.GetRenderer();
		foreach (var mod in ModLibrary.Manifest.Mods)
		{
			if (!mod.New)
				continue;

			ConfirmModPopup popup = ConfirmModPopup.Create(mod);
			_popups.Add(popup);
		}

		OnFrame();
		Current = this;
	}

	public void DrawUi()
	{
		if (!Show)
			return;

		ImGuiHelper.BlankBackground(ImGuiHelper.GetMainOverlayDrawList());
		Popup.DrawAll();
	}

	public unsafe void OnFrame()
	{
		// GLFW event polling and window access must happen on the main thread; calls from other
		// threads do nothing.
		if (!Program.IsMainThread())
			return;

		Glfw.PollEvents();

		if (Program.GetWindow().ShouldClose)
		{
			// Closing the window during mod confirmation ends the process with exit code 0.
			Environment.Exit(0);
			return;
		}

		ImGuiBackend.NewFrame();

		ImGui.NewFrame();
		ImGuiHelper.StartFrame();
		DrawUi();
		ImGui.Render();

		var io = ImGui.GetIO();
		// With multi-viewport enabled, ImGui's extra platform windows are updated and drawn as
		// well.
		if ((io.ConfigFlags & ImGuiConfigFlags.ViewportsEnable) != 0)
		{
			ImGui.UpdatePlatformWindows();
			ImGui.RenderPlatformWindowsDefault();
		}

		// Any result other than Success rebuilds the renderer and skips this frame's drawing.
		var(result, frame) = _renderer.TryAcquireNextFrame();
		if (result != RenderCore.FrameResult.Success)
		{
			PartialRebuild();
			return;
		}

		var (res, cmdBuffer) = frame;
		VkSubpassContents contents = VkSubpassContents.Inline;
		var beginInfo = new VkRenderPassBeginInfo
		{
			RenderPass = Program.MainPass.Pass, Framebuffer = res.Framebuffer,
			RenderArea = new VkRect2D(_renderer.Extent), ClearValues = Program.MainPass.ClearValues.Ptr,
			ClearValueCount = Program.MainPass.ClearValues.Count
		};

		// The frame's command buffer is reset and re-recorded every frame as a one-time submit.
		cmdBuffer.Reset();
		cmdBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
		cmdBuffer.BeginRenderPass(ref beginInfo, contents);
		ImGuiBackend.Vulkan.RenderDrawData(cmdBuffer);
		cmdBuffer.EndRenderPass();
		cmdBuffer.End();

		result = _renderer.TrySubmitFrame();
		if (result != RenderCore.FrameResult.Success)
		{
			PartialRebuild();
		}
	}

	/// <summary>
	/// Rebuilds the renderer with the configured present mode and waits for the device to go idle.
	/// It then hands the new main render pass to Program and the ImGui Vulkan backend, and
	/// schedules the program-wide renderer rebuild.
	/// </summary>
	public void PartialRebuild()
	{
		_renderer.Rebuild(GameSettings.GetPresentMode());
		_renderer.Device.WaitIdle();
		Program.MainPass.Pass = _renderer.MainRenderPass;
		ImGuiBackend.Vulkan.UpdateMainRenderPass(_renderer.MainRenderPass);
		Program.ScheduleRendererRebuild();
	}
}
