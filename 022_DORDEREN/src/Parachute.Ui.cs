using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

public partial class Parachute
{
    /// <summary>
    /// The chute section of the part window, drawn once per part by its first canopy: the
    /// cluster's state line, arm, disarm, deploy and cut buttons (greyed out, with the reason on
    /// hover, unless the vehicle is the controlled one and can be controlled) and, while no canopy
    /// has left the bay, the diameter.
    /// </summary>
    public override bool OnDrawUi(Vehicle vehicle, Camera camera, Viewport inViewport, in double4x4 matrixAsmb2Ego)
    {
        if (!IsPrimaryOnPart)
            return false;

        ReadOnlySpan<Parachute> chutes = Parent.Modules.Get<Parachute>();

        Span<char> buffer = stackalloc char[128];
        var status = new Core.SpanBuilder(buffer);
        status.Append(IsDrogue ? "Drogue: ".AsSpan() : "Parachute: ".AsSpan());
        AppendClusterState(chutes, ref status);
        ImGui.Text(status);

        var controllable = vehicle == Program.ControlledVehicle && vehicle.IsControllable;

        if (AnyArmable(chutes) && DrawGatedButton("Arm"u8, controllable))
        {
            foreach (var chute in chutes)
                chute.Arm();
        }

        if (AnyInState(chutes, ChuteState.Armed))
        {
            ImGui.SameLine();
            if (DrawGatedButton("Disarm"u8, controllable))
            {
                foreach (var chute in chutes)
                    chute.Disarm();
            }
        }

        if (AnyDeployable(chutes))
        {
            ImGui.SameLine();
            if (DrawGatedButton("Deploy"u8, controllable))
            {
                foreach (var chute in chutes)
                    chute.Deploy();
            }
        }

        if (AnyWithCanopy(chutes))
        {
            ImGui.SameLine();
            if (DrawGatedButton("Cut"u8, controllable))
            {
                foreach (var chute in chutes)
                    chute.CutAway();
            }
        }

        if (PartCanTuneDiameter)
        {
            var diameter = Tuning.DiameterM;
            if (ImGui.DragFloat("Diameter (m)"u8, ref diameter, 0.05f, Tuning.MinDiameterM, Tuning.MaxDiameterM))
                SetDiameter(diameter);
        }

        return true;
    }
}
