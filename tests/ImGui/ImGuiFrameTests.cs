using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Xunit;

namespace Tests.ImGui;

using ImGui = Ellatix.ImGuiApi.ImGui;

// ImGui keeps one current context per process, so its tests run one at a time.
[Collection("ImGui")]
public unsafe class ImGuiFrameTests
{
    [Fact]
    public void OneFrameWithAWindowAndWidgetsRendersAndKeepsTheIoState()
    {
        var ctx = ImGui.CreateContext();
        ImGui.SetCurrentContext(ctx);
        try
        {
            var io = ImGui.GetIO();
            io.Ptr->DisplaySize = new float2(1280, 720);
            io.Ptr->DeltaTime = 1f / 50f;

            ImGui.NewFrame();
            var value = 0.5f;
            var check = true;
            Assert.True(ImGui.Begin("Tools", ImGuiWindowFlags.NoCollapse));
            ImGui.Text($"Frame {ImGui.GetFrameCount()}");
            ImGui.SameLine();
            Assert.False(ImGui.Button("Apply"));
            Assert.False(ImGui.DragFloat("Value", ref value, 0.1f, 0f, 1f));
            ImGui.Checkbox("Enabled", ref check);
            var open = ImGui.CollapsingHeader("Details", ImGuiTreeNodeFlags.DefaultOpen);
            ImGui.End();
            ImGui.Render();

            Assert.True(open);
            Assert.Equal(0.5f, value);
            Assert.True(check);
            Assert.Equal(1, ImGui.GetFrameCount());
            Assert.Equal(new float2(1280, 720), io.Ptr->DisplaySize);
            Assert.Equal(50f, io.Ptr->Framerate, 3);
            Assert.Equal(1, io.Ptr->MetricsActiveWindows);
            Assert.True(ctx.Ptr == io.Ptr->Ctx.Ptr);
            ref var drawData = ref ImGui.GetDrawData();
            Assert.True(drawData.Valid);
            Assert.Equal(0, drawData.CmdListsCount);
            Assert.Equal(new float2(1280, 720), drawData.DisplaySize);
        }
        finally
        {
            ImGui.DestroyContext(ctx);
        }
    }

    [Fact]
    public void ClickingACheckboxTogglesItAndIdsFollowTheIdStack()
    {
        var ctx = ImGui.CreateContext();
        ImGui.SetCurrentContext(ctx);
        try
        {
            var io = ImGui.GetIO();
            io.Ptr->DisplaySize = new float2(800, 600);
            var check = false;
            ImGuiID first = default, second = default;
            float2 min = default, max = default;

            // Frame 1 finds the checkbox, frame 2 presses the mouse on it, frame 3 releases it.
            for (var frame = 0; frame < 3; frame++)
            {
                if (frame > 0)
                {
                    io.Ptr->MousePos = (min + max) * 0.5f;
                    io.Ptr->MouseDown[0] = frame == 1;
                }
                ImGui.NewFrame();
                ImGui.Begin("Panel");
                ImGui.PushID(1);
                first = ImGui.GetID("same");
                ImGui.Checkbox("Check", ref check);
                min = ImGui.GetItemRectMin();
                max = ImGui.GetItemRectMax();
                ImGui.PopID();
                ImGui.PushID(2);
                second = ImGui.GetID("same");
                ImGui.PopID();
                ImGui.End();
                ImGui.Render();
                Assert.Equal(frame == 2, check);
            }

            Assert.NotEqual(first, second);
            Assert.Equal(ImGui.GetID("a###b"), ImGui.GetID("c###b"));
        }
        finally
        {
            ImGui.DestroyContext(ctx);
        }
    }
}
