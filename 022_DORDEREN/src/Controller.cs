using System;
using Ellatix.GlfwApi;
using Ellatix.Numerics;
using RenderCore.Input;

namespace DORDEREN;

/// <summary>
/// One camera mode of a viewport: moves its camera each frame and takes the input events the
/// viewport forwards while the mode is active. Each handler returns whether it used the event.
/// </summary>
public abstract class Controller(Camera camera, string name)
{
    public Camera Camera = camera;
    public readonly string Name = name;

    public abstract void OnFrame(Viewport inViewport, double inDeltaTime);

    public virtual void OnDrawUi(Viewport inViewport)
    {
    }

    /// <summary>
    /// Called when the viewport switches to this controller's mode, after the previous one was
    /// switched off.
    /// </summary>
    public virtual void OnSwitchOn(CameraMode lastMode)
    {
    }

    public virtual void OnSwitchOff(CameraMode nextMode)
    {
    }

    public virtual bool OnKey(GlfwKeyEvent keyEvent) => false;

    public virtual bool OnMouseButton(GlfwWindow window, GlfwMouseButton button, GlfwButtonAction action, GlfwModifier mods) => false;

    public virtual bool OnCursorPos(GlfwWindow window, double2 pos) => false;

    public virtual bool OnScroll(GlfwWindow window, double2 offset) => false;

    public virtual bool OnGamepadConnected(int inGamepad) => false;

    public virtual bool OnGamepadDisconnected(int inGamepad) => false;

    public virtual bool OnCursorEnter(Guid inGuid, bool inEntered) => false;

    public virtual GlfwCursorMode GetCursorMode() => GlfwCursorMode.Normal;

    /// <summary>
    /// True while the mouse button that turns the camera has moved since it went down, so its
    /// release ends a drag rather than clicking.
    /// </summary>
    public virtual bool IsMouseDrag() => false;

    public virtual void CancelMouseDrag()
    {
    }
}
