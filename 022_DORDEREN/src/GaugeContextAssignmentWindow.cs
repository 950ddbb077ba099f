/*
 * Shows a window with a table that has one row per canvas that is not code-only and one checkbox
 * column per visibility flag. Ticking or clearing a box edits that canvas's context set, copies
 * the whole set into the settings overrides and saves the settings at once. The static class holds
 * a single lazily created window instance.
 */
using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN
{
    public static class GaugeContextAssignmentWindow
    {
        private class Window : ImGuiWindow, IStaticWindow
        {
            public Window(float2 initialSize, bool lockAspectRatio = false)
                : base(initialSize, lockAspectRatio, true)
            {
                SetWindowTitle("Context Assignments");
            }

            public override void DrawContent(Viewport viewport)
            {
                ImGuiHelper.SetWindowSizeSafe(ImGuiCond.Appearing);

                ImGui.TextDisabled("Changes apply immediately and are saved to your settings file.");

                ImString tableId = "gauge_context_assignments";

                // With N flags there are N+1 columns, because the first column holds the canvas
                // id.
                int columnCount = _flags.Length + 1;
                ImGuiTableFlags tableFlags =
                    ImGuiTableFlags.Borders
                    | ImGuiTableFlags.RowBg
                    | ImGuiTableFlags.Resizable
                    | ImGuiTableFlags.ScrollX
                    | ImGuiTableFlags.ScrollY
                    | ImGuiTableFlags.SizingStretchProp;

                // ImGui pairs EndTable only with a BeginTable that returned true, so returning
                // early here skips EndTable.
                if (!ImGui.BeginTable(tableId, columnCount, tableFlags))
                    return;

                // This freezes the canvas column and the header row so names stay visible while
                // scrolling.
                ImGui.TableSetupScrollFreeze(1, 1);
                ImGui.TableSetupColumn("Canvas", ImGuiTableColumnFlags.NoHide | ImGuiTableColumnFlags.WidthStretch);

                for (int i = 0; i < _flags.Length; i++)
                    ImGui.TableSetupColumn(_flags[i].ToString(), ImGuiTableColumnFlags.WidthFixed, 70f);

                ImGui.TableHeadersRow();

                foreach (var canvas in GaugeCanvas.AllCanvases)
                {
                    if (canvas.IsCodeOnly)
                        continue;

                    ImGui.TableNextRow();

                    ImGui.TableNextColumn();
                    ImGui.Text(canvas.Id);

                    foreach (var flag in _flags)
                    {
                        ImGui.TableNextColumn();
                        // Every checkbox uses the same "##flag" label, so this canvas-and-flag
                        // scope keeps their IDs distinct.
                        ImGui.PushID($"{canvas.Id}_{flag}");

                        bool has = canvas.VisibleInContext.Contains(flag);

                        if (ImGui.Checkbox("##flag", ref has))
                            SetFlag(canvas, flag, has);

                        ImGui.PopID();
                    }
                }

                ImGui.EndTable();
            }
        }

        private static void SetFlag(GaugeCanvas canvas, GaugeVisibilityFlag flag, bool has)
        {
            if (has)
                canvas.VisibleInContext.Add(flag);
            else
                canvas.VisibleInContext.Remove(flag);

            // The entry for this canvas id is replaced by a new collection holding the full
            // current set, not just the changed flag.
            GameSettings.Current.GaugeContextOverrides[canvas.Id] = [.. canvas.VisibleInContext];
            GameSettings.Current.Save();
        }

        private static readonly float2 _size = new(950, 420);
        /// <summary>
        /// The column order follows the enum's value order.
        /// </summary>
        private static readonly GaugeVisibilityFlag[] _flags = Enum.GetValues<GaugeVisibilityFlag>();

        private static Window? _instance;
        public static bool IsOpen => _instance?.IsShown ?? false;

        /// <summary>
        /// The first call only creates the window; later calls toggle the existing instance.
        /// </summary>
        public static void Toggle()
        {
            if (_instance == null)
                _instance = new(_size);
            else
                _instance.Toggle();
        }
    }
}
