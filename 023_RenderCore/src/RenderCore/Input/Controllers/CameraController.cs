/*
 * Base for controllers that move a camera directly: the camera itself is the moved transform. It
 * draws an ImGui panel where the position can be edited or copied and the forward, up and right
 * axes are shown read-only, and subclasses react to edits through OnPositionChanged.
 */
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Core;

namespace RenderCore.Input.Controllers;

public abstract class CameraController : Controller
{
    /// <summary>
    /// The same camera is passed as both camera and transform, so writing Transform.LocalPosition
    /// moves the camera.
    /// </summary>
    protected CameraController(Cameras.Camera camera, string name = "Camera") : base(camera, camera, name)
    {
        
    }
    
    public override void OnDrawUi()
    {
        var res = ImGui.Begin("Planet Demo", ImGuiWindowFlags.None);
        if (res is true)
        {
            if (ImGui.CollapsingHeader("Controller", ImGuiTreeNodeFlags.DefaultOpen))
            {
                ImGui.LabelText("Controller", Name);
                
                float3 newPosition = Transform.LocalPosition;
                // Only an edited field is written back, and OnPositionChanged runs after the new
                // position is already stored.
                if (ImGui.InputFloat3("Position", ref newPosition))
                {
                    Transform.LocalPosition = newPosition;
                    OnPositionChanged();
                }

                ImGui.SameLine();
                if (ImGui.Button("copy"))
                {
                    string valueString = $"{newPosition.X}, {newPosition.Y}, {newPosition.Z}";
                    ImGui.SetClipboardText(valueString);
                }

                float3 forward = Transform.GetForward(), up = Transform.GetUp(), right = Transform.GetRight();
                ImGui.BeginDisabled();
                ImGui.InputFloat3("Forward", ref forward);
                ImGui.InputFloat3("Up", ref up);
                ImGui.InputFloat3("Right", ref right);
                ImGui.EndDisabled();
            }
        }
        // End is called even when Begin returns false, as ImGui expects every Begin to be paired
        // with End.
        ImGui.End();
    }

    protected abstract void OnPositionChanged();
}
