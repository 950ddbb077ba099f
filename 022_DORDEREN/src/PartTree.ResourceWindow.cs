/*
 * Draws an ImGui window that lists the tree's tanks, batteries and fuel links. It can also write
 * list numbers over those parts in the 3D view. Hover highlights are cleared at the start of every
 * call and set again only for rows hovered in this frame, so they last one frame. Tanks and
 * batteries are listed in the order Modules.Get returns them. The on-screen numbers come from a
 * second Modules.Get call after the window is drawn, so the numbers match the list rows.
 */
using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN
{
    public partial class PartTree
    {
        /// <summary>
        /// The tree's resource window while it is open: every tank with its contents and every
        /// battery with its charge (hovering a row highlights the part), the fuel lines, and two
        /// toggles that number the tanks and batteries on screen in the order they are listed.
        /// Highlights set by hovered rows last one frame.
        /// </summary>
        public void DrawResourceWindow(Viewport viewport, in double4x4 matrixAsmb2Ego)
        {
            // Highlights are cleared before the early return below. Without this, a closed window
            // or a missing root would leave the last hovered part highlighted.
            foreach (Part highlighted in _resourceHoverHighlights)
                highlighted.HighlightedForResources = false;
            _resourceHoverHighlights.Clear();

            if (!ShowResourceWindow || _root is null)
                return;

            // The title is built in a stack buffer of RESOURCE_WINDOW_ID_CHARS characters. Display
            // name, marker and instance id must fit in it together.
            Span<char> buffer = stackalloc char[RESOURCE_WINDOW_ID_CHARS];
            var title = new Core.SpanBuilder(buffer);
            title.Append("Resources: ");
            title.Append(_root.DisplayName);
            // The text after "###" is the window's id, one per tree.
            title.Append("###resources");
            title.Append(_root.InstanceId);

            // FirstUseEver applies the default size only the first time. After that ImGui keeps
            // the size the user chose.
            ImGui.SetNextWindowSize(RESOURCE_WINDOW_SIZE, ImGuiCond.FirstUseEver);
            ImString titleText = title;
            // Passing ShowResourceWindow by ref lets the window's close button set it to false,
            // and the window then stays closed from the next frame on.
            if (ImGui.Begin(in titleText, ref ShowResourceWindow))
            {
                ImGui.Checkbox("Number Tanks"u8, ref _numberTanks);
                ImGui.SameLine();
                ImGui.Checkbox("Number Batteries"u8, ref _numberBatteries);

                var sectionFlags = ImGuiTreeNodeFlags.SpanAllColumns | ImGuiTreeNodeFlags.DefaultOpen;
                var tanks = Modules.Get<Tank>();
                if (!tanks.IsEmpty && ImGui.CollapsingHeader("Tanks"u8, sectionFlags))
                {
                    var moleStates = Moles.States;
                    for (int i = 0; i < tanks.Length; i++)
                    {
                        Tank tank = tanks[i];
                        // The visible label changes as the tank fills. A fill of 0.5 shows as 50
                        // percent with format P0. The id after "###" stays the same, so the node's
                        // open or closed state is kept while the percentage changes.
                        ImString header = $"{i + 1}: {tank.Parent.DisplayName} ({tank.FilledFraction(moleStates):P0})###tank{tank.InstanceId}";
                        bool open = ImGui.TreeNode(header);
                        // This check must come right after TreeNode so that it tests the header
                        // row and not an item drawn inside the node.
                        if (ImGui.IsItemHovered())
                            HighlightForResources(tank.Parent.FullPart);
                        if (open)
                        {
                            // TreePop runs only when TreeNode returned true, which keeps ImGui's
                            // push and pop calls paired.
                            tank.DrawStateInfo(moleStates, tank.Parent.InstanceId, tank.Parent.FullPart.InstanceId, sectionFlags);
                            ImGui.TreePop();
                        }
                    }
                }

                var batteries = Modules.Get<Battery>();
                if (!batteries.IsEmpty && ImGui.CollapsingHeader("Batteries"u8, sectionFlags))
                {
                    var batteryStates = Batteries.States;
                    for (int i = 0; i < batteries.Length; i++)
                    {
                        Battery battery = batteries[i];
                        ImString header = $"{i + 1}: {battery.Parent.DisplayName}###battery{battery.InstanceId}";
                        bool open = ImGui.TreeNode(header);
                        if (ImGui.IsItemHovered())
                            HighlightForResources(battery.Parent.FullPart);
                        if (open)
                        {
                            // Each battery reads its own entry in the shared state array, found by
                            // its StatesIdx.
                            battery.DrawStateInfo(in batteryStates[battery.StatesIdx]);
                            ImGui.TreePop();
                        }
                    }
                }

                // A null collection and an empty one are both skipped.
                if (FuelLinks is { Count: > 0 } fuelLinks)
                    fuelLinks.DrawFuelLinksSection(sectionFlags);
            }

            // End is called whether Begin returned true or false, as ImGui requires.
            ImGui.End();

            // The numbers are drawn after End, onto the main overlay rather than into the window,
            // so they still show when the window is collapsed.
            if (_numberTanks)
                DrawResourceNumbers(Modules.Get<Tank>(), viewport, in matrixAsmb2Ego, Color.Cyan.AsByte4);
            if (_numberBatteries)
                DrawResourceNumbers(Modules.Get<Battery>(), viewport, in matrixAsmb2Ego, Color.Yellow.AsByte4);
        }

        /// <summary>Writes each module's list number over its part on the main overlay.</summary>
        private static void DrawResourceNumbers<TModule>(Span<TModule> modules, Viewport viewport,
            in double4x4 matrixAsmb2Ego, byte4 color) where TModule : Module<TModule>, IDisposable
        {
            var drawList = ImGuiHelper.GetMainOverlayDrawList();
            var camera = viewport.GetCamera();
            for (int i = 0; i < modules.Length; i++)
            {
                // The part is projected from assembly space into ego space with the caller's
                // matrix, then to the camera's screen.
                var positionEgo = modules[i].Parent.PositionEgo(in matrixAsmb2Ego);
                // The camera gives coordinates relative to the viewport. Adding the viewport
                // position turns them into the overlay's coordinates.
                var screen = viewport.Position + camera.EgoToScreen(positionEgo, true);
                // A NaN X means the part could not be projected, so no number is drawn for it.
                if (float.IsNaN(screen.X))
                    continue;
                // The numbers start at 1, the same as the list headers, so the first module shows
                // as "1".
                ImString number = $"{i + 1}";
                drawList.AddText(screen, color, in number);
            }
        }
    }
}
