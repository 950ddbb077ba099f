using Ellatix.GlfwApi;
using Ellatix.Numerics;
using RenderCore.Input;

namespace DORDEREN;

/// <summary>
/// Free camera: the translate keys move it along its own axes, dragging with the right mouse
/// button turns it. In the editor the editor's free-camera keys move it up and down and change
/// its speed, and the scroll wheel moves it forward when the setting asks for that.
/// </summary>
public class FlyController(Camera camera, string name = "Free") : Controller(camera, name)
{
    [System.Flags]
    private enum Move
    {
        None = 0,
        Forward = 1 << 0,
        Backward = 1 << 1,
        Left = 1 << 2,
        Right = 1 << 3,
        Up = 1 << 4,
        Down = 1 << 5,
        Fast = 1 << 6,
        Slow = 1 << 7,
    }

    private static readonly (InputAction Action, Move Move)[] Bindings =
    [
        (InputAction.TranslateForward, Move.Forward),
        (InputAction.TranslateBackward, Move.Backward),
        (InputAction.TranslateLeft, Move.Left),
        (InputAction.TranslateRight, Move.Right),
        (InputAction.TranslateUp, Move.Up),
        (InputAction.TranslateDown, Move.Down),
        (InputAction.CameraUp, Move.Up),
        (InputAction.CameraDown, Move.Down),
        (InputAction.Sprint, Move.Fast),
        (InputAction.EditorFreeCamUp, Move.Up),
        (InputAction.EditorFreeCamDown, Move.Down),
        (InputAction.EditorFreeCamFast, Move.Fast),
        (InputAction.EditorFreeCamSlow, Move.Slow),
    ];

    /// <summary>
    /// Metres per second at normal speed; the scroll wheel scales it.
    /// </summary>
    public double Speed = 10.0;

    private Move _move;
    private double2 _lastCursor;
    private double _scrollThisFrame;

    public bool IsRightMouseHeld { get; private set; }

    /// <summary>
    /// True once the cursor has moved while the right button is held.
    /// </summary>
    public bool IsLooking { get; private set; }

    public override void OnFrame(Viewport inViewport, double inDeltaTime)
    {
        double speed = Speed * ((_move & Move.Fast) != 0 ? 10.0 : 1.0) * ((_move & Move.Slow) != 0 ? 0.1 : 1.0);
        double3 direction = double3.Zero;
        if ((_move & Move.Forward) != 0) direction += Camera.GetForwardEcl();
        if ((_move & Move.Backward) != 0) direction -= Camera.GetForwardEcl();
        if ((_move & Move.Right) != 0) direction += Camera.GetRightEcl();
        if ((_move & Move.Left) != 0) direction -= Camera.GetRightEcl();
        if ((_move & Move.Up) != 0) direction += Camera.GetUpEcl();
        if ((_move & Move.Down) != 0) direction -= Camera.GetUpEcl();

        double3 translation = direction * (speed * inDeltaTime);
        if (_scrollThisFrame != 0.0 && Program.Editor != null && GameSettings.Current.Input.EditorFreeCamScrollMove)
        {
            // One scroll step moves a tenth of a second at the current speed.
            translation += Camera.GetForwardEcl() * (_scrollThisFrame * speed * 0.1);
        }
        else if (_scrollThisFrame != 0.0)
        {
            Speed = double.Max(Speed * double.Pow(1.25, _scrollThisFrame), 0.01);
        }

        _scrollThisFrame = 0.0;
        Camera.Translate(translation);
    }

    public override bool OnKey(GlfwKeyEvent keyEvent)
    {
        foreach (var (action, move) in Bindings)
        {
            if (!Input.Contains(keyEvent, action))
            {
                continue;
            }

            _move = keyEvent.Action == GlfwKeyAction.Release ? _move & ~move : _move | move;
            return true;
        }

        return false;
    }

    public override bool OnMouseButton(GlfwWindow window, GlfwMouseButton button, GlfwButtonAction action, GlfwModifier mods)
    {
        if (button != GlfwMouseButton.Right)
        {
            return false;
        }

        IsRightMouseHeld = action != GlfwButtonAction.Release;
        if (IsRightMouseHeld)
        {
            IsLooking = false;
            _lastCursor = Cursor.ScreenPosition;
        }

        // The release is left for others, who ask IsMouseDrag whether it ended a look.
        return IsRightMouseHeld;
    }

    public override bool OnCursorPos(GlfwWindow window, double2 pos)
    {
        if (!IsRightMouseHeld)
        {
            return false;
        }

        double2 delta = pos - _lastCursor;
        _lastCursor = pos;
        if (delta.X == 0.0 && delta.Y == 0.0)
        {
            return true;
        }

        IsLooking = true;
        // As in IVA: 250 px per radian at a look sensitivity of 100.
        double pixelsPerRadian = 250.0 * 100.0 / GameSettings.Current.Input.LookSensitivity;
        var yaw = doubleQuat.CreateFromAxisAngle(Camera.GetUpEcl(), -delta.X / pixelsPerRadian);
        var pitch = doubleQuat.CreateFromAxisAngle(Camera.GetRightEcl(), -delta.Y / pixelsPerRadian);
        var forward = Camera.GetForwardEcl().Transform(yaw * pitch);
        var up = Camera.GetUpEcl().Transform(yaw * pitch);
        Camera.LocalRotation = Camera.LookAtRotation(forward, up);
        return true;
    }

    public override bool OnScroll(GlfwWindow window, double2 offset)
    {
        _scrollThisFrame += offset.Y;
        return true;
    }

    public override GlfwCursorMode GetCursorMode() => IsLooking ? GlfwCursorMode.Disabled : GlfwCursorMode.Normal;

    public override bool IsMouseDrag() => IsLooking;

    public override void CancelMouseDrag() => IsLooking = false;

    public override void OnSwitchOff(CameraMode nextMode)
    {
        _move = Move.None;
        IsRightMouseHeld = false;
        IsLooking = false;
    }
}
