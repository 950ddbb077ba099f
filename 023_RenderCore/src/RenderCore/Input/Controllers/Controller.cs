/*
 * Shared base for input controllers. It receives frame updates and window input events, and holds
 * the camera and transform it moves. Reset runs whenever control is taken and after a position set
 * through the terminal action. The window input handlers return false unless a subclass overrides
 * them, while gamepad, cursor-enter-by-id, frame, UI and reset behaviour must be supplied by each
 * subclass.
 */
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Numerics;
using Core;
using RenderCore.Cameras;
using ImGui = Ellatix.ImGuiApi.ImGui;

namespace RenderCore.Input.Controllers;

public abstract class Controller : IReceivesFrameUpdate, IKeyListener, IMouseButtonListener, IScrollListener, ICursorPosListener, ICursorEnterListener
{
    public double3 Position;
    protected readonly Transform Transform;
    protected readonly string Name;
    public Camera Camera;
    private bool _controlling;
    public bool Controlling
    {
        get => _controlling; 
        set
        {
            // Assigning the current value does nothing, so Reset runs only on a switch from false
            // to true.
            if (_controlling == value) return;
            _controlling = value;
            if (_controlling) { Reset(); }
        }
    }
    
    protected Controller(Camera camera, Transform transform, string name)
    {
        // A null camera is replaced by a new one, and a null transform falls back to that camera.
        Camera = camera ?? new Camera();
        Transform = transform ?? Camera;
        Name = name;
    }
    
    public virtual bool OnKey(GlfwKeyEvent keyEvent) => false;

    public virtual bool OnMouseButton(GlfwWindow window, GlfwMouseButton button, GlfwButtonAction action, GlfwModifier mods) => false;

    public virtual bool OnCursorPos(GlfwWindow window, double2 pos) => false;

    public virtual bool OnCursorEnter(GlfwWindow window, bool entered) => false;

    public virtual bool OnScroll(GlfwWindow window, double2 offset) => false;
    public abstract bool OnGamepadConnected(int inGamepad);
    public abstract bool OnGamepadDisconnected(int inGamepad);
    public abstract bool OnCursorEnter(Guid inGuid, bool inEntered);

    public virtual GlfwCursorMode GetCursorMode() => GlfwCursorMode.Normal;

    [TerminalAction("setposition", "Set the controller position")]
    public void SetPosition(float x, float y, float z)
    {
        Transform.LocalPosition = new(x, y, z);
        // Reset follows the move, in the same way as when control is taken.
        Reset();
    }

    public abstract void OnFrame(double inDeltaTime);
    
    public abstract void OnDrawUi();

    public abstract void Reset();
}
