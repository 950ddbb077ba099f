using Ellatix.ImGuiApi;

namespace DORDEREN;

public partial class ChuteTuningWindow
{
    /// <summary>
    /// The cloth mode in use and one selectable row per chute on the controlled vehicle with its
    /// state, fill and disreef progress; clicking a row selects that chute for the panels below.
    /// </summary>
    private void DrawLiveState(Span<Parachute> chutes)
    {
        ImGui.TextDisabled("Live State"u8);

        ImString mode = $"Cloth mode: {ClothModeLabel(ChuteClothSystem.CurrentMode)}";
        ImGui.Text(in mode);

        if (chutes.IsEmpty)
        {
            ImGui.TextWrapped("No chutes on the controlled vehicle."u8);
            return;
        }

        for (var i = 0; i < chutes.Length; i++)
        {
            var chute = chutes[i];
            ImString row = $"{chute.Parent.DisplayName}{(chute.IsDrogue ? " (drogue)" : "")}: {Parachute.StateLabel(chute.State)}   fill {chute.Fill:F2}   disreef {chute.DisreefProgress:F2}";
            ImGui.PushID(i);
            if (ImGui.Selectable(row, ReferenceEquals(chute, _selected)))
                _selected = chute;
            ImGui.PopID();
        }
    }
}
