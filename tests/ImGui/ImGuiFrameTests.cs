/*
 * Runs real ImGui frames in a fresh context per test and checks what the library hands back: draw
 * data for a window with widgets, text typed into an input line, a mouse click toggling a
 * checkbox, a combo inside a modal, wheel scrolling, table column widths and the content region
 * width. Input is fed before NewFrame, either as queued events or by writing the IO state
 * directly, and results are read during the frame or after Render. Each test destroys its context
 * in finally, so the next one starts clean.
 */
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
        // Every test makes and selects its own context, as ImGui calls act on the current one.
        var ctx = ImGui.CreateContext();
        ImGui.SetCurrentContext(ctx);
        try
        {
            var io = ImGui.GetIO();
            io.Ptr->DisplaySize = new float2(1280, 720);
            // A frame of 1/50 s: the framerate check below expects 50 from this.
            io.Ptr->DeltaTime = 1f / 50f;

            ImGui.NewFrame();
            var value = 0.5f;
            var check = true;
            Assert.True(ImGui.Begin("Tools", ImGuiWindowFlags.NoCollapse));
            var windowMin = ImGui.GetWindowPos();
            // The window rect, from position plus size, bounds every vertex checked at the end.
            var windowMax = windowMin + ImGui.GetWindowSize();
            ImGui.Text($"Frame {ImGui.GetFrameCount()}");
            ImGui.SameLine();
            // No mouse input was given, so neither the button nor the drag reports a change, and
            // value stays 0.5.
            Assert.False(ImGui.Button("Apply"));
            Assert.False(ImGui.DragFloat("Value", ref value, 0.1f, 0f, 1f));
            ImGui.Checkbox("Enabled", ref check);
            // DefaultOpen makes the header open on its first frame without a click.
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
            Assert.Equal(new float2(1280, 720), drawData.DisplaySize);

            // The window's one list: background, title, frames and text, all within its rect, its
            // commands drawing with the font atlas, which asks the backend to create it.
            var list = Assert.Single(drawData.CmdLists.AsSpan().ToArray());
            // With a single list, the frame's totals are that list's counts.
            Assert.Equal(drawData.TotalVtxCount, list.VtxBuffer.Count);
            Assert.Equal(drawData.TotalIdxCount, list.IdxBuffer.Count);
            var texture = Assert.Single(drawData.Textures.Value.AsSpan().ToArray());
            Assert.Equal(ImTextureStatus.WantCreate, texture.Status);
            Assert.Equal(ImTextureFormat.RGBA32, texture.Ptr->Format);
            // Alpha strictly between 0 and 255 shows the atlas holds antialiased edges, not only
            // fully clear or solid pixels.
            Assert.Contains(texture.GetPixels().AsSpan<byte>(texture.GetSizeInBytes()).ToArray(), alpha => alpha is > 0 and < 255);
            var elements = 0u;
            foreach (var command in list.CmdBuffer)
            {
                Assert.True(command.TexRef._TexData.Ptr == texture.Ptr);
                elements += command.ElemCount;
            }
            // The commands' element counts add up to every index, so no index is left undrawn.
            Assert.Equal((uint)drawData.TotalIdxCount, elements);
            Assert.True(drawData.TotalVtxCount > 100);
            foreach (var vertex in list.VtxBuffer)
                Assert.True(vertex.pos.X >= windowMin.X && vertex.pos.Y >= windowMin.Y && vertex.pos.X <= windowMax.X && vertex.pos.Y <= windowMax.Y, $"{vertex.pos} outside the window");
        }
        finally
        {
            ImGui.DestroyContext(ctx);
        }
    }

    /// <summary>Values formatted into an interpolated ImString stand in its text, between its literals.</summary>
    [Fact]
    public void AnInterpolatedImStringKeepsTheValuesFormattedIntoIt()
    {
        // Two formatted ints and the literal text between them, the double space included.
        ImString text = $"{60} fps  {17} ms";
        Assert.Equal("60 fps  17 ms", text.ToString());
    }

    [Fact]
    public void AnInputLineWithEnterReturnsTrueAnswersOnEnterOnly()
    {
        var ctx = ImGui.CreateContext();
        ImGui.SetCurrentContext(ctx);
        try
        {
            var io = ImGui.GetIO();
            io.Ptr->DisplaySize = new float2(800, 600);
            var input = new ImInputString(64);
            float2 min = default, max = default;

            // A click on the line (press and release within one frame) activates it; then a key a
            // frame, then Enter, pressed and released within one frame.
            for (var frame = 0; frame < 8; frame++)
            {
                // Frame 0 only lays the line out; its rect, kept in min and max, is where frame 1
                // clicks.
                if (frame == 1)
                {
                    io.AddMousePosEvent((min.X + max.X) / 2, (min.Y + max.Y) / 2);
                    io.AddMouseButtonEvent(0, true);
                    io.AddMouseButtonEvent(0, false);
                }
                // One character a frame: frames 3 to 6 type t, i, m and e.
                if (frame is >= 3 and < 7) io.AddInputCharacter("time"[frame - 3]);
                if (frame == 7)
                {
                    io.AddKeyEvent(ImGuiKey.Enter, true);
                    io.AddKeyEvent(ImGuiKey.Enter, false);
                }
                ImGui.NewFrame();
                ImGui.Begin("Console");
                var entered = ImGui.InputText("##line", input, ImGuiInputTextFlags.EnterReturnsTrue);
                min = ImGui.GetItemRectMin();
                max = ImGui.GetItemRectMax();
                ImGui.End();
                ImGui.Render();
                // EnterReturnsTrue keeps typing silent, so InputText is true on the Enter frame
                // only.
                Assert.Equal(frame == 7, entered);
            }

            Assert.Equal("time", input.ToString());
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
                    // Here the IO state is written directly: the button is held down on frame 1
                    // and let go on frame 2, at the centre of the rect found the frame before.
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
                // The toggle happens on release, so check stays false until frame 2.
                Assert.Equal(frame == 2, check);
            }

            // The same label under pushed IDs 1 and 2 hashes to different IDs.
            Assert.NotEqual(first, second);
            // With ###, only the text after it is hashed, so both labels give the ID of b.
            Assert.Equal(ImGui.GetID("a###b"), ImGui.GetID("c###b"));
        }
        finally
        {
            ImGui.DestroyContext(ctx);
        }
    }

    /// <summary>A click as the game's input gives one: pressed and released within one frame.</summary>
    private static void Click(ImGuiIOPtr io, float2 at)
    {
        // All three events are queued for the next NewFrame; as the combo test shows, the release
        // is only seen a frame after the press.
        io.AddMousePosEvent(at.X, at.Y);
        io.AddMouseButtonEvent(0, true);
        io.AddMouseButtonEvent(0, false);
    }

    [Fact]
    public void AComboInAModalOpensOverItAndPicksWhileTheWindowUnderTheModalTakesNoClick()
    {
        var ctx = ImGui.CreateContext();
        ImGui.SetCurrentContext(ctx);
        try
        {
            var io = ImGui.GetIO();
            io.Ptr->DisplaySize = new float2(800, 600);
            string[] types = ["Sandbox", "Testing"];
            var current = 1;
            var underPressed = false;
            float2 combo = default, pick = default;
            // One entry per frame records whether the combo list was open.
            var open = new bool[8];

            // As the start popup: a window under a modal, the combo in a child region of it. The
            // combo is clicked at frame 1 (released at 2), its first item at 3, the window under
            // the modal at 5.
            for (var frame = 0; frame < 8; frame++)
            {
                if (frame == 1) Click(io, combo);
                if (frame == 3) Click(io, pick);
                // The modal, centred on (400, 300) at 300 by 200, spans x 250..550 and y 200..400;
                // (30, 300) is outside it but on the Under button.
                if (frame == 5) Click(io, new float2(30, 300));
                ImGui.NewFrame();
                ImGui.SetNextWindowPos(float2.Zero, ImGuiCond.Always);
                ImGui.SetNextWindowSize(new float2(800, 600), ImGuiCond.Always);
                ImGui.Begin("Under");
                underPressed |= ImGui.Button("Under", new float2(780, 560));
                ImGui.End();
                // Asking every frame keeps the modal open, as BeginPopupModal returning true each
                // frame shows.
                ImGui.OpenPopup("Config");
                ImGui.SetNextWindowPos(new float2(400, 300), ImGuiCond.Always, new float2(0.5f, 0.5f));
                ImGui.SetNextWindowSize(new float2(300, 200), ImGuiCond.Always);
                Assert.True(ImGui.BeginPopupModal("Config"));
                ImGui.BeginChild("Region");
                open[frame] = ImGui.BeginCombo("Type", types[current]);
                // The combo's centre is stored for the click on the next frame.
                combo = (ImGui.GetItemRectMin() + ImGui.GetItemRectMax()) * 0.5f;
                if (open[frame])
                {
                    for (var i = 0; i < types.Length; i++)
                    {
                        if (ImGui.Selectable(types[i], i == current)) current = i;
                        // The first item's position can only be taken while the list is open; the
                        // pick at frame 3 needs it from frame 2.
                        if (i == 0) pick = (ImGui.GetItemRectMin() + ImGui.GetItemRectMax()) * 0.5f;
                    }
                    ImGui.EndCombo();
                }
                ImGui.EndChild();
                ImGui.EndPopup();
                ImGui.Render();
            }

            // Open from the release at frame 2 until the pick's release at frame 4 closes it, so
            // false again from frame 5.
            Assert.Equal([false, false, true, true, true, false, false, false], open);
            Assert.Equal(0, current);
            // The modal blocks input to the window under it, so the click at frame 5 never presses
            // the button.
            Assert.False(underPressed);
        }
        finally
        {
            ImGui.DestroyContext(ctx);
        }
    }

    [Fact]
    public void TheWheelOverAWindowTallerThanItsContentAreaScrollsItWithinItsContents()
    {
        var ctx = ImGui.CreateContext();
        ImGui.SetCurrentContext(ctx);
        try
        {
            var io = ImGui.GetIO();
            io.Ptr->DisplaySize = new float2(800, 600);
            var scroll = new float[16];
            var max = 0f;

            // Forty lines in a window 150 high; the wheel turns down over a child at its top that has
            // nothing to scroll, so its parent window scrolls, a frame at a time, up to its end.
            for (var frame = 0; frame < 16; frame++)
            {
                if (frame >= 2)
                {
                    // Wheel input is queued from frame 2 on, one notch down a frame; NewFrame
                    // applies it, so scroll[2], read after Begin, has already moved.
                    io.AddMousePosEvent(100, 95);
                    io.AddMouseWheelEvent(0, -1);
                }
                ImGui.NewFrame();
                ImGui.SetNextWindowPos(new float2(50, 50), ImGuiCond.Always);
                ImGui.SetNextWindowSize(new float2(200, 150), ImGuiCond.Always);
                ImGui.Begin("Lines");
                scroll[frame] = ImGui.GetScrollY();
                ImGui.BeginChild("Header", new float2(0, 30));
                ImGui.Text("header");
                ImGui.EndChild();
                for (var i = 0; i < 40; i++)
                    ImGui.Text($"line {i}");
                // Read after the forty lines are submitted, so it covers all of them.
                max = ImGui.GetScrollMaxY();
                ImGui.End();
                ImGui.Render();
            }

            Assert.Equal(0f, scroll[1]);
            Assert.True(scroll[2] > 0);
            Assert.True(scroll[3] > scroll[2]);
            Assert.True(max > scroll[3]);
            // Fourteen notches are more than the content needs, so scrolling has stopped at its
            // maximum by frame 15.
            Assert.Equal(max, scroll[15]);
        }
        finally
        {
            ImGui.DestroyContext(ctx);
        }
    }

    [Fact]
    public void TableColumnsTakeTheirFixedWidthsAndShareTheRestByWeightEachCellWithinItsColumn()
    {
        var ctx = ImGui.CreateContext();
        ImGui.SetCurrentContext(ctx);
        try
        {
            var io = ImGui.GetIO();
            io.Ptr->DisplaySize = new float2(800, 600);
            var left = new float[3];
            var avail = new float[3];

            ImGui.NewFrame();
            ImGui.SetNextWindowSize(new float2(416, 300), ImGuiCond.Always);
            ImGui.Begin("Roster");
            var tableLeft = ImGui.GetCursorScreenPos().X;
            // The table spans the window's available width from this left edge.
            var tableWidth = ImGui.GetContentRegionAvail().X;
            Assert.True(ImGui.BeginTable("kittens", 3));
            // A fixed column of 100 and two stretch columns weighted 1 and 3: the width left over,
            // W, splits as W/4 and 3W/4.
            ImGui.TableSetupColumn("Name", ImGuiTableColumnFlags.WidthFixed, 100f);
            ImGui.TableSetupColumn("Missions", ImGuiTableColumnFlags.WidthStretch, 1f);
            ImGui.TableSetupColumn("Distance", ImGuiTableColumnFlags.WidthStretch, 3f);
            ImGui.TableNextRow();
            for (var i = 0; i < 3; i++)
            {
                ImGui.TableNextColumn();
                left[i] = ImGui.GetCursorScreenPos().X;
                avail[i] = ImGui.GetContentRegionAvail().X;
                ImGui.Text("0 m");
            }
            ImGui.EndTable();
            ImGui.End();
            ImGui.Render();

            var padding = ImGui.GetStyle().CellPadding.X * 2;
            Assert.Equal(100f, avail[0]);
            // Each stretch column's width includes its cell padding on both sides, so avail plus
            // padding is what is compared in the 1 : 3 ratio.
            Assert.Equal(3 * (avail[1] + padding), avail[2] + padding, 2);
            Assert.True(left[1] >= left[0] + avail[0] && left[2] >= left[1] + avail[1]);
            // The last column's content ends half a padding short of the table's right edge.
            Assert.Equal(tableLeft + tableWidth, left[2] + avail[2] + padding / 2, 2);
        }
        finally
        {
            ImGui.DestroyContext(ctx);
        }
    }

    [Fact]
    public void TheContentRegionWidthOfAWindowAwayFromTheOriginIsItsAvailableWidth()
    {
        var ctx = ImGui.CreateContext();
        ImGui.SetCurrentContext(ctx);
        try
        {
            ImGui.GetIO().Ptr->DisplaySize = new float2(800, 600);
            ImGui.NewFrame();
            // Placed at (200, 100), away from the origin, so the helper's width is checked where
            // the window position is not zero.
            ImGui.SetNextWindowPos(new float2(200, 100));
            ImGui.SetNextWindowSize(new float2(300, 200));
            ImGui.Begin("Settings");
            var avail = ImGui.GetContentRegionAvail().X;
            var width = DORDEREN.ImGuiHelper.GetWindowContentRegionWidth();
            ImGui.End();
            ImGui.Render();

            Assert.Equal(avail, width, 2);
        }
        finally
        {
            ImGui.DestroyContext(ctx);
        }
    }
}
