/*
 * Draws a full-screen loading view with its own ImGui frame and Vulkan submit. Loading.Current is
 * the shared instance: State sets the headline, Task and PushTask add named entries under a lock,
 * and each of these calls then tries to render one frame. Only the main thread renders, so calls
 * from other threads just change state that appears on the next main-thread frame. A LoadTask
 * matches its entry by a hash of its name and removes it on Pop or Dispose, so a using block
 * scopes an entry.
 */
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.GlfwApi;
using Ellatix.Numerics;
using RenderCore;

namespace DORDEREN;

public readonly struct LoadTask : IEquatable<LoadTask>, IDisposable
{
    private readonly KeyHash _hash;
    private readonly Loading _parent;

    public           string  Name { get; }

    public LoadTask(string task)
    {
        // Throws when no Loading exists yet. Equality uses only the name hash, so two tasks built
        // from the same string match.
        _parent   = Loading.Current ?? throw new InvalidOperationException("LoadWindow not initialized");
        _hash     = KeyHash.Make(task.AsSpan());
        Name = task;
    }
    public bool Equals(LoadTask? other) => other != null && _hash == other.Value._hash;
    public override bool Equals(object? obj) => obj is not null && obj.GetType() == GetType() && Equals((LoadTask)obj);
    public override int GetHashCode() => (int)_hash.Code;
    public bool Equals(LoadTask other)
    {
        return _hash == other._hash;
    }
    public void Pop() => _parent.Pop(this);
    public void Dispose() => Pop();
}

public class SetupTaskBase
{
    public static void Text(string text, float4 color, TextAlignment alignment = TextAlignment.Left)
    {
        ImGui.PushStyleColor(ImGuiCol.Text, ref color);
        Text(text, alignment);
        ImGui.PopStyleColor();
    }

    public static void Text(string test, TextAlignment alignment = TextAlignment.Left)
    {
        if (alignment != TextAlignment.Left)
        {
            // Centered and right-aligned text place the cursor using the full row width, which is
            // the available space plus the current X. Example: in an 800-wide row with 200-wide
            // text, centering puts the cursor at 300 and right alignment at 600.
            var windowWidth = ImGui.GetContentRegionAvail().X + ImGui.GetCursorPosX();

            switch (alignment)
            {
                case TextAlignment.Center:
                    ImGui.SetCursorPosX(windowWidth / 2.0f - ImGui.CalcTextSize(test).X / 2.0f);
                    break;
                case TextAlignment.Right:
                    ImGui.SetCursorPosX(windowWidth - ImGui.CalcTextSize(test).X);
                    break;
            }
        }
        ImGui.Text(test);
    }
}

public class Loading : SetupTaskBase
{
    private readonly Core.Renderer _renderer;

    public static void State(string state)
    {
        if (Current == null)
            return;
        Current.StateText = state;
        Current.OnFrame();
    }

    public static LoadTask PushTask(LoadTask task)
    {
        if (Current == null)
            return task;

        lock (Current._tasks)
        {
            Current._tasks.Add(task);
        }
        Current.OnFrame();
        return task;
    }

    public static LoadTask Task(string task) =>
            Current == null ? new(task) : PushTask(new(task));

    public static void PopTask(LoadTask task)
    {
        Current?.Pop(task);
    }

    public void Pop(LoadTask task)
    {
        lock (_tasks)
        {
            // Scans from the end, so the newest matching entry is removed, and removes only one,
            // leaving any same-named duplicates listed.
            for(int i = _tasks.Count-1; i >= 0; --i)
            {
                if (_tasks[i].Equals(task) == false)
                    continue;
                _tasks.RemoveAt(i);
                break; // Only one for now
            }
        }
    }

    public static void PopTask(string task)
    {
        // Checks Current first, because building a LoadTask with no Loading throws.
        if (Current == null) return;

        PopTask(new LoadTask(task));
    }
    
    public static Loading? Current { get; private set; }

    private readonly string _uiTitle = "Loading";
    private List<LoadTask> _tasks = new(5);
    public string StateText { get; set; } = "Loading";

    private bool _show = true;
    
    public Loading()
    {
        _renderer = Program.GetRenderer();
        // One frame is drawn before Current is set, so the loading view appears at once.
        OnFrame();
        Current = this;
    }

    public unsafe void OnFrame()
    {
        // ImGui and the Vulkan frame are touched only on the main thread; calls from other threads
        // return here.
        if(Program.IsMainThread() == false)
            return;
        
        Glfw.PollEvents();


        if (Program.GetWindow().ShouldClose)
        {
            // Closing the window during loading ends the process with exit code 0.
            Environment.Exit(0);
        }
        else
        {
            ImGuiBackend.NewFrame();
            ImGui.NewFrame();
            ImGuiHelper.StartFrame();

            DrawUi();

            ImGui.Render();

            if (ImGui.GetIO().ConfigFlags.IsSet(ImGuiConfigFlags.ViewportsEnable))
            {
                ImGui.UpdatePlatformWindows();
                ImGui.RenderPlatformWindowsDefault();
            }

            var (frameResult, acquiredFrame) = _renderer.TryAcquireNextFrame();

            // A failed acquire or submit rebuilds the swapchain and drops this frame.
            if (frameResult != FrameResult.Success)
            {
                PartialRebuild();
                return;
            }

            var (frame, cmd) = acquiredFrame;

            VkSubpassContents contents = VkSubpassContents.Inline;

            VkRenderPassBeginInfo passInfo = new()
            {
                RenderPass      = Program.MainPass.Pass,
                Framebuffer     = frame.Framebuffer,
                RenderArea      = new(_renderer.Extent),
                ClearValues     = (VkClearValue*)Program.MainPass.ClearValues.Ptr,
                ClearValueCount = Program.MainPass.ClearValues.Count
            };

            cmd.Reset();
            cmd.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
            cmd.BeginRenderPass(ref passInfo, contents);

            ImGuiBackend.Vulkan.RenderDrawData(cmd);

            cmd.EndRenderPass();
            cmd.End();

            FrameResult result = _renderer.TrySubmitFrame();

            if(result != FrameResult.Success)
            {
                PartialRebuild();
            }
        }
    }

    public void DrawUi()
    {
        if (_show == false) return;
        
        ImGuiHelper.BlankBackground(ImGuiHelper.GetMainOverlayDrawList());
        
        ImGui.SetNextWindowViewport(ImGui.GetMainViewport().ID);
        var viewport = ImGui.GetMainViewport();
        ImGui.SetNextWindowPos(viewport.Pos);

        ImGui.Begin(_uiTitle, ImGuiWindowFlags.NoBackground |
                              ImGuiWindowFlags.NoInputs |
                              ImGuiWindowFlags.NoCollapse |
                              ImGuiWindowFlags.NoMove |
                              ImGuiWindowFlags.NoDecoration |
                              ImGuiWindowFlags.NoSavedSettings);
        
        var sizeInt = Program.GetWindow().Size;
        var size = new float2(sizeInt.X,sizeInt.Y);
        ImGui.SetWindowSize(size);
        
        ImGuiHelper.SetCurrentWindowToCenter();

        var half = size / 2;
        // Starts one text line above the vertical middle, so the state text sits just above the
        // center.
        ImGui.SetCursorPosY(half.Y - ImGui.GetTextLineHeightWithSpacing());
        
        Text(StateText, TextAlignment.Center);
        if(((Core.DORDERENDeviceContextEx)Program.GetRenderer()).GetDeviceLocalMemoryUsage(out var used, out var budget))
        {
            Text($"VRAM: ~{used} / ~{budget}", TextAlignment.Center);
        }
        
        // Locked because other threads can add or remove tasks while this loop reads the list.
        lock(_tasks)
        {
            foreach (var task in _tasks)
            {
                Text(task.Name, Ellatix.Numerics.Color.Gray, TextAlignment.Center);
            }
        }
        
        ImGui.End();
    }

    public void PartialRebuild()
    {
        // Rebuilds with the current present mode and waits for the device to go idle before
        // handing the new main render pass to Program and the ImGui backend, then schedules a full
        // renderer rebuild.
        _renderer.Rebuild(GameSettings.GetPresentMode());
        ((Core.DORDERENDeviceContextEx)_renderer).Device.WaitIdle();

        Program.MainPass.Pass = _renderer.MainRenderPass;
        ImGuiBackend.Vulkan.UpdateMainRenderPass(_renderer.MainRenderPass);
        Program.ScheduleRendererRebuild();
    }
}
