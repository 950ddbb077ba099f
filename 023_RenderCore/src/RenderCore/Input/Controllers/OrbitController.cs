/*
 * Keeps the camera on a sphere of radius Distance around Center, facing it. OnKey only records
 * held keys as flags, and OnFrame applies them each frame: it yaws, pitches and rolls the camera
 * and moves it nearer or farther. Cursor moves during a left-button drag set a target point, and
 * OnFrame eases toward it over several frames. After each orbit step the position is recomputed as
 * Center minus forward times Distance. Pending mouse motion is dropped on button release, Reset,
 * position changes and edits to the look-at point.
 */
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using RenderCore.Cameras;

namespace RenderCore.Input.Controllers;

public class OrbitController : CameraController
{
    /// <summary>
    /// Speed is the distance change per second for Space and LeftControl, replaced by FastSpeed
    /// while Shift is held; orbit steps do not use it.
    /// </summary>
    public float Speed { get; set; } = 50.0f;
    public float RollSpeed { get; set; } = 1.0f;

    public float FastSpeed { get; set; } = 100.0f;

    /// <summary>
    /// Bit set of held keys: set on Press or Repeat, cleared on Release.
    /// </summary>
    private Flags _flags = Flags.None;

    private const float MouseScale = 0.02f;
    private const float MinDistance = 0.1f;
    
    /// <summary>
    /// _mouseLerp runs from 0 to 1 between _start and _target; at 1 no mouse rotation is pending.
    /// </summary>
    private float _mouseLerp = 1.0f;
    private bool _firstMove = true;
    private float2 _start = float2.Zero;
    private float2 _target = float2.Zero;
    
    /// <summary>
    /// A public field so the UI can edit it by ref; assigning it alone does not move the camera.
    /// </summary>
    public float3 Center = float3.Zero;
    
    public OrbitController(Camera? camera = null, string name = "Orbit") : base(camera, name)
    {
        // Goes through the init accessor, so SetDistance clamps the value and moves the camera
        // along its current forward.
        Distance = (Camera.LocalPosition - Center).Length();
    }

    public float Distance
    {
        get => _distance;
        init => SetDistance(value);
    }

    private float _distance;
    private bool _rotating;

    [Flags]
    private enum Flags
    {
        None = 0,
        Forward = 1 << 0, 
        Backward = 1 << 1, 
        Left = 1 << 2, 
        Right = 1 << 3, 
        Up = 1 << 4, 
        Down = 1 << 5,
        Sprint = 1 << 6,
        RollLeft = 1 << 7,
        RollRight = 1 << 8 
    }

    /// <summary>
    /// Drops any smoothed mouse motion not yet applied, so the next cursor event starts fresh.
    /// </summary>
    private void ResetLerp()
    {
        _firstMove  = true;
        _mouseLerp = 1.0f;
        _start = new float2(0.0f);
        _target = new float2(0.0f);
    }

    public void SetDistance(float distance)
    {
        // Clamps to MinDistance, so scrolling to -3 gives 0.1; the camera is then put behind
        // Center along its current forward.
        _distance = MathF.Max(distance, MinDistance);
        Transform.LocalPosition = (Center - Transform.GetForward() * Distance);
    }

    public override void Reset()
    {
        // Takes the distance from the current position, then turns to face Center while keeping
        // the current up.
        _distance = (Transform.LocalPosition - Center).Length();
        Transform.LookAt(Transform.LocalPosition, Center, Transform.GetUp());
        ResetLerp();
    }

    /// <summary>
    /// Returns false in every handled case, so key events are not consumed; any other action
    /// throws.
    /// </summary>
    public override bool OnKey(GlfwKeyEvent keyEvent)
    {
        (var win, var action, var key, var mods) = keyEvent;
        switch (action)
        {
            case GlfwKeyAction.Press:
            case GlfwKeyAction.Repeat:
                switch (key)
                {
                    case GlfwKey.W:
                        _flags |= Flags.Forward;
                        break;
                    case GlfwKey.S:
                        _flags |= Flags.Backward;
                        break;
                    case GlfwKey.A:
                        _flags |= Flags.Left;
                        break;
                    case GlfwKey.D:
                        _flags |= Flags.Right;
                        break;
                    case GlfwKey.Space:
                        _flags |= Flags.Up;
                        break;
                    case GlfwKey.LeftControl:
                        _flags |= Flags.Down;
                        break;
                    case GlfwKey.LeftShift:
                        _flags |= Flags.Sprint;
                        break;
                    case GlfwKey.Q:
                        _flags |= Flags.RollLeft;
                        break;
                    case GlfwKey.E:
                        _flags |= Flags.RollRight;
                        break;
                }
                break;
            case GlfwKeyAction.Release:
                switch (key)
                {
                    case GlfwKey.W:
                        _flags &= ~Flags.Forward;
                        break;
                    case GlfwKey.S:
                        _flags &= ~Flags.Backward;
                        break;
                    case GlfwKey.A:
                        _flags &= ~Flags.Left;
                        break;
                    case GlfwKey.D:
                        _flags &= ~Flags.Right;
                        break;
                    case GlfwKey.Space:
                        _flags &= ~Flags.Up;
                        break;
                    case GlfwKey.LeftControl:
                        _flags &= ~Flags.Down;
                        break;
                    case GlfwKey.LeftShift:
                        _flags &= ~Flags.Sprint;
                        break;
                    case GlfwKey.Q:
                        _flags &= ~Flags.RollLeft;
                        break;
                    case GlfwKey.E:
                        _flags &= ~Flags.RollRight;
                        break;
                }
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(action), action, null);
        }
        
        return false;
    }

    /// <summary>
    /// Only the left button is handled and reported as consumed; other buttons return false.
    /// </summary>
    public override bool OnMouseButton(GlfwWindow window, GlfwMouseButton button, GlfwButtonAction action, GlfwModifier mods)
    {
        switch (action)
        {
            case GlfwButtonAction.Release:
                if (button == GlfwMouseButton.Left)
                {
                    // Clearing the lerp makes the camera stop at once instead of finishing the
                    // glide.
                    _rotating = false;
                    ResetLerp();
                    return true;
                }
                break;
            case GlfwButtonAction.Press:
                if (button == GlfwMouseButton.Left)
                {
                    _rotating = true;
                    return true;
                }
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(action), action, null);
        }

        return false;
    }

    private float2 GetCurrent()
    {
        // The point reached so far on the way from _start to _target.
        return float2.Lerp(_start, _target, _mouseLerp);
    }
    
    /// <summary>
    /// Advances progress by amount, capped at 1, and returns only the part covered now: start
    /// (0,0), target (1,0), progress 0.5 and amount 0.3 return (0.3,0).
    /// </summary>
    private float2 Lerp(float amount)
    {
        float2 prev = GetCurrent();
        _mouseLerp = MathF.Min(_mouseLerp + amount, 1.0f);
        float2 cur = GetCurrent();

        return cur - prev;
    }
    
    public override bool OnCursorPos(GlfwWindow window, double2 pos)
    {
        if (!_rotating)
            return false;

        // Starting from the current eased point keeps motion not yet applied.
        _start = GetCurrent();
        // Scaling by 0.02 makes 50 pixels of cursor travel one radian.
        _target = float2.Pack(pos) * MouseScale;
        _mouseLerp = 0.0f;

        // The first event only sets a reference point, so the absolute cursor position does not
        // cause a jump.
        if (_firstMove)
        {
            _firstMove = false;
            _start = _target;
            _mouseLerp = 1.0f;
        }

        return true;
    }

    public override bool OnScroll(GlfwWindow window, double2 offset)
    {
        // Positive scroll Y moves one unit closer per notch.
        SetDistance(Distance - (float)offset.Y);
        
        return true;
    }

    public override bool OnGamepadConnected(int inGamepad)
    {
        return false;
    }

    public override bool OnGamepadDisconnected(int inGamepad)
    {
        return false;
    }

    public override bool OnCursorEnter(Guid inGuid, bool entered)
    {
        return false;
    }

    public override void OnFrame(double inDeltaTime)
    {
        var dt = (float) inDeltaTime;
        
        if (_flags != Flags.None)
        {
            var move = float2.Zero;
            var sprint = (_flags & Flags.Sprint) != 0;
            var speed = sprint ? FastSpeed : Speed;
            // The angle step grows with distance: at Distance 200 and dt 1/60 it is about 0.00265
            // radians, doubled while sprinting.
            var step = dt * Distance / 200.0f / float.Tau * (sprint ? 2.0f : 1.0f);

            // Space moves the camera toward Center and LeftControl moves it away, scaled by speed.
            if ((_flags & Flags.Up) != 0)
                SetDistance(Distance - speed * dt);

            if ((_flags & Flags.Down) != 0)
                SetDistance(Distance + speed * dt);

            if ((_flags & Flags.Left) != 0)
                move.X -= step;
            if ((_flags & Flags.Right) != 0)
                move.X += step;
            
            if ((_flags & Flags.Forward) != 0)
                move.Y += step;
            if ((_flags & Flags.Backward) != 0)
                move.Y -= step;

            var dx = move.X;
            // Y is negated before pitching; the mouse path negates both axes.
            var dy = -move.Y;
            // Yaw about the camera's own up, then pitch about its right axis taken after the yaw;
            // normalizing keeps the quaternion from drifting.
            var rotY = floatQuat.CreateFromAxisAngle(Transform.GetUp(), dx);
            Transform.LocalRotation = floatQuat.Normalize(floatQuat.Multiply(rotY, Transform.LocalRotation));
            var rotX = floatQuat.CreateFromAxisAngle(Transform.GetRight(), dy);
            Transform.LocalRotation = floatQuat.Normalize(floatQuat.Multiply(rotX, Transform.LocalRotation));

            // Puts the camera back on the sphere so it still faces Center.
            Transform.LocalPosition = (Center - Transform.GetForward() * Distance);
        }

        var rollLeft = (_flags & Flags.RollLeft) != 0;
        var rollRight = (_flags & Flags.RollRight) != 0;

        // XOR means holding both roll keys cancels; rolling about forward leaves the position
        // unchanged.
        if (rollLeft ^ rollRight)
        {
            var roll = RollSpeed * dt * (rollRight ? -1.0f : 1.0f);
            var rot = floatQuat.CreateFromAxisAngle(Transform.GetForward(), roll);
            Transform.LocalRotation = floatQuat.Normalize(floatQuat.Multiply(rot, Transform.LocalRotation));
        }

        if (_mouseLerp < 1.0f)
        {
            // Progress grows by 10 times dt, so at 60 frames per second a target is reached in six
            // frames.
            var dt2 = Lerp(dt * 10.0f);
            var dx = -dt2.X;
            var dy = -dt2.Y;
            var rotY = floatQuat.CreateFromAxisAngle(Transform.GetUp(), dx);
            Transform.LocalRotation = floatQuat.Normalize(floatQuat.Multiply(rotY, Transform.LocalRotation));
            var rotX = floatQuat.CreateFromAxisAngle(Transform.GetRight(), dy);
            Transform.LocalRotation = floatQuat.Normalize(floatQuat.Multiply(rotX, Transform.LocalRotation));

            Transform.LocalPosition = Center - Transform.GetForward() * Distance;
        }
    }

    /// <summary>
    /// An outside position change makes any pending smoothed motion invalid.
    /// </summary>
    protected override void OnPositionChanged()
    {
        ResetLerp();
    }
 
    public override void OnDrawUi()
    {
        base.OnDrawUi();
        
        if (ImGui.Begin("Planet Demo")){
            if (ImGui.CollapsingHeader("Controller", ImGuiTreeNodeFlags.DefaultOpen))
            {
                // Editing the point turns the camera toward it using world up, then updates the
                // distance from the unchanged position.
                if (ImGui.InputFloat3("Look At", ref Center))
                {
                    Transform.LookAt(Transform.LocalPosition, Center, World.Up);
                    _distance = (Transform.LocalPosition - Center).Length();
                    ResetLerp();
                }
            }
        }
        // Called even when Begin returns false, as ImGui requires after every Begin.
        ImGui.End();
    }
    
    public override GlfwCursorMode GetCursorMode()
    {
        // The cursor is hidden and captured only while a left-button drag is active.
        return _rotating ? GlfwCursorMode.Disabled : GlfwCursorMode.Normal;
    }
}
