using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

public partial class ResourceGroupList
{
    /// <summary>
    /// The resource groups in order, each a header (its number and what it holds) over its parts.
    /// A part dragged onto another group moves there; a header dragged onto another group goes
    /// before it. "Add Group" appends a group and an empty group can be removed. Hovering a group
    /// or a part highlights it on the vehicle.
    /// </summary>
    public void DrawResourceGroupContent(in StagingDrawContext ctx)
    {
        float2 mouse = ImGui.GetMousePos();
        bool dragging = _draggedPart != null || _draggedStage != null;
        ResourceGroup? target = null;
        ResourceGroup? removed = null;
        int highest = 0;
        Span<char> buffer = stackalloc char[64];

        foreach (var stage in _stages)
        {
            highest = Math.Max(highest, stage.Number);
            ImGui.PushID(stage.Number);
            float top = ImGui.GetCursorScreenPos().Y;

            var label = new Core.SpanBuilder(buffer);
            label.Append("GROUP ".AsSpan());
            label.Append(stage.Number);
            if (stage.ContainsEngine) label.Append("  engines".AsSpan());
            if (stage.ContainsTank) label.Append("  tanks".AsSpan());
            if (stage.ContainsDecoupler) label.Append("  decouplers".AsSpan());
            ImGui.Selectable(label, ReferenceEquals(stage, _draggedStage));
            if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left) && !dragging)
                _draggedStage = stage;
            stage.Highlight = ImGui.IsItemHovered();
            if (stage.Parts.IsEmpty && Count > 1)
            {
                ImGui.SameLine();
                if (ImGui.SmallButton("x"u8))
                    removed = stage;
            }

            ImGui.Indent();
            foreach (var part in stage.Parts)
            {
                ImGui.PushID((int)part.InstanceId);
                ImGui.Selectable(part.DisplayName, ReferenceEquals(part, _draggedPart));
                if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left) && !dragging)
                    _draggedPart = part;
                if (ImGui.IsItemHovered())
                    part.HighlightedForResources = true;
                ImGui.PopID();
            }
            ImGui.Unindent();

            float bottom = ImGui.GetCursorScreenPos().Y;
            if (dragging && mouse.Y >= top && mouse.Y < bottom)
            {
                target = stage;
                var min = new float2(ImGui.GetWindowPos().X, top);
                ImGui.GetWindowDrawList().AddRect(min, new float2(min.X + ImGui.GetWindowSize().X, bottom), ConsoleStyle.PendingU32);
            }
            ImGui.PopID();
        }

        if (ImGui.Button("Add Group"u8))
            EnqueueAddGroup(highest + 1);
        if (removed != null)
            EnqueueRemoveGroup(removed);

        // The drop lands when the button is let go.
        if (dragging && !ImGui.IsMouseDown(ImGuiMouseButton.Left))
        {
            if (target != null && _draggedPart != null && _draggedPart.Stage != target.Number)
                EnqueueAssignPartToGroup(_draggedPart, target.Number);
            else if (target != null && _draggedStage != null && !ReferenceEquals(target, _draggedStage))
                EnqueueReorderGroup(_draggedStage, target);
            _draggedPart = null;
            _draggedStage = null;
        }
    }
}
