/*
 * Drives an orbiting map camera around whatever the camera follows. The input callbacks only
 * record state in fields and flags. OnFrame reads that state once per frame to pan, rotate, zoom
 * and place the camera, then saves it for the next frame. The camera is placed Scope units from a
 * pivot, which is the followed object's position plus PositionOffsetFollowing, and is oriented by
 * the OrbitView azimuth and elevation. It moves to that pose by interpolating from
 * AnimationStartPosition while AnimationProgress rises to 1. OnSwitchOn restores the previous view
 * or picks defaults, OnSwitchOff hands vehicle control back to Program, and VehicleControlToggle
 * lets a vehicle stay under control while the map is shown.
 */
using System;
using Ellatix.Numerics;
using DORDEREN.Rendering.Sun;
using RenderCore.Input;
using Ellatix.GlfwApi;
using Ellatix.Logging;
using CoreMathEx = Ellatix.Numerics.CoreMath;

namespace DORDEREN;

/// <summary>
/// Controller for a map-style orbital camera, control implements panning, rotation, scrolling, etc
/// </summary>
public class MapController(Camera camera, string name) : Controller(camera, name)
{
    /// <summary>
    /// Each bit stands for one held map key, so several keys can be combined in _keyInputFlags at
    /// once. Center acts as a one-shot request that OnFrame clears after using it.
    /// </summary>
    [Flags]
    public enum KeyInputFlags
    {
        None = 0,
        Backward = 1 << 0,
        Forward = 1 << 1,
        Left = 1 << 2,
        Right = 1 << 3,
        Up = 1 << 4,
        Down = 1 << 5,
        Fast = 1 << 6,
        Center = 1 << 7,
        ControlVehicleToggle = 1 << 8,
    }

    /// <summary>
    /// AddFlag, ClearFlag and CheckFlag use this table to find the input action for a flag, so they
    /// can test whether a key event belongs to that flag.
    /// </summary>
    private static readonly EnumLookup<KeyInputFlags, InputAction> Lookup = new(
        [
            new(KeyInputFlags.Up, InputAction.MapUp),
            new(KeyInputFlags.Down, InputAction.MapDown),
            new(KeyInputFlags.Left, InputAction.MapLeft),
            new(KeyInputFlags.Right, InputAction.MapRight),
            new(KeyInputFlags.Backward, InputAction.MapBackward),
            new(KeyInputFlags.Forward, InputAction.MapForward),
            new(KeyInputFlags.Fast, InputAction.Sprint),
            new(KeyInputFlags.Center, InputAction.MapCenter),
            new(KeyInputFlags.ControlVehicleToggle, InputAction.MapControlVehicleToggle),
        ]);

    /// <summary>
    /// The vehicle that was controlled before or during map view; it is handed back to Program on
    /// switch-off and when vehicle control is toggled on.
    /// </summary>
    public Vehicle? PreviouslyControlledVehicle = null;
    public bool Inverted = false;
    /// <summary>
    /// Distance from the pivot to the camera; it also scales pan and zoom speed through
    /// GetScopeMovementMultiplier.
    /// </summary>
    public double Scope = 0;
    /// <summary>
    /// Pan offset of the pivot from the followed object; it is reset to zero on a target change or
    /// on centering.
    /// </summary>
    public double3 PositionOffsetFollowing = double3.Zero;
    public IFollowable? LastFollowing = null;
    /// <summary>
    /// Pose saved at the end of each frame and on switch-off; OnSwitchOn restores it when the
    /// target is unchanged.
    /// </summary>
    public double3 LastPositionCce = double3.Zero;
    public doubleQuat LastLocalRotation = doubleQuat.Identity;
    public OrbitView OrbitView = new(CameraReferenceFrame.Stars);
    /// <summary>
    /// Scroll deltas that arrive between frames are summed here; OnFrame applies them once and then
    /// zeroes this.
    /// </summary>
    public double ScrollOffsetThisFrame = 0;
    public bool TranslateMouseDragging = false;
    public bool RotateMouseDragging = false;
    /// <summary>
    /// The difference between these two positions gives the per-frame drag delta for panning and
    /// rotating.
    /// </summary>
    public double2 CursorPositionScreen = double2.Zero;
    public double2 CursorPositionScreenLastFrame = double2.Zero;
    /// <summary>
    /// When true on the next frame, the camera glides to the new target instead of calling
    /// SetDefaults; OnFrame clears it every frame.
    /// </summary>
    public bool AnimateFocusChange = false;
    /// <summary>
    /// Interpolation progress from 0 to 1. Pan, rotate and key input are processed only once it
    /// reaches 1, so starting at 1 means no animation.
    /// </summary>
    public double AnimationProgress = 1;
    public double3 AnimationStartPosition = double3.Zero;
    public double3 AnimationEndPosition = double3.Zero;
    /// <summary>
    /// True while a vehicle is flown from map view; OnKey then passes movement keys on instead of
    /// using them.
    /// </summary>
    public bool VehicleControlToggle = false;

    private KeyInputFlags _keyInputFlags;

    /// <summary>
    /// Movement speed factor is Scope/2, with a floor of 10 so the camera can still move when
    /// zoomed in close. For example, Scope 1000 gives 500 and Scope 4 gives 10.
    /// </summary>
    public double GetScopeMovementMultiplier()
    {
        return Scope > 10 ? Scope / 2 : 10;
    }

    /// <summary>
    /// Sets the starting angles to -45° and derives Scope from the size of the followed object.
    /// Most rules only raise Scope, but the orbiter's parent radius rule assigns it directly.
    /// Example: an IParentBody with MeanRadius 1000 and SphereOfInfluence 80000 gets max(10000,
    /// 40000) = 40000.
    /// </summary>
    public void SetDefaults()
    {
        OrbitView.Elevation = -45.0 * CoreMath.Deg2Rad;
        OrbitView.Azimuth = -45.0 * CoreMath.Deg2Rad;
        Scope = 0;

        if (Camera.Following != null && Universe.IsWorldSun(Camera.Following))
            Scope = Math.Max(Scope, SunRenderer.MeshRadius * 2);

        if (Camera.Following is IOrbiter camFollowingOrbiter)
        {
            if (!MathEx.IsNaNOrInf(camFollowingOrbiter.Parent.MeanRadius)) { Scope = camFollowingOrbiter.Parent.MeanRadius * 2; }
            if (!MathEx.IsNaNOrInf(camFollowingOrbiter.Parent.SphereOfInfluence)) { Scope = Math.Max(Scope, camFollowingOrbiter.Parent.SphereOfInfluence / 8); }
        }

        if (Camera.Following != null && !MathEx.IsNaNOrInf(Camera.Following.MeanRadius))
        {
            Scope = Math.Max(Scope, Camera.Following.MeanRadius * 10);
        }

        if (Camera.Following is IParentBody camFollowingAsParent && !MathEx.IsNaNOrInf(camFollowingAsParent.SphereOfInfluence))
        {
            Scope = Math.Max(Scope, camFollowingAsParent.SphereOfInfluence / 2);
        }

        // If no rule gave a finite positive size, Scope stays 0, and this fallback keeps the
        // camera off the pivot.
        if (Scope <= 0)
        {
            Scope = 1e6;
        }
    }

    /// <summary>
    /// Turning control off remembers the current vehicle and deactivates it. Turning it on works
    /// only if a vehicle is remembered, and it clears held flags, because OnKey ignores movement
    /// releases while the toggle is on and those keys would otherwise stay stuck.
    /// </summary>
    public void ToggleVehicleControl()
    {
        if (VehicleControlToggle)
        {
            VehicleControlToggle = false;
            PreviouslyControlledVehicle = Program.ControlledVehicle;
            Program.IsControlledVehicleActive = false;
        }
        else if (PreviouslyControlledVehicle != null)
        {
            VehicleControlToggle = true;
            Program.ControlledVehicle = PreviouslyControlledVehicle;
            Program.IsControlledVehicleActive = true;
            ClearFlags();
        }
    }
    /// <summary>
    /// Each frame runs in this order: handle a target change, sync vehicle control, apply input
    /// only when no animation is running, compute the target pose and interpolate toward it, then
    /// save state.
    /// </summary>
    public override void OnFrame(Viewport inViewport, double inDeltaTime)
    {
        if (Camera.Following == null)
        {
            // Need to switch to free look if we lost follow target.
            Program.SetCameraMode(CameraMode.Free);
        }
        else
        {
            if (Camera.Following != LastFollowing || AnimateFocusChange)
            {
                // Target followable changed this frame; initialize position state
                if (AnimateFocusChange)
                {
                    // The glide starts from the previous target's position plus LastPositionCce,
                    // and progress restarts at 0.
                    var start = (LastFollowing != null) ? LastFollowing.GetPositionEcl() + LastPositionCce : LastPositionCce;
                    var end = Camera.Following.GetPositionEcl() + LastPositionCce - PositionOffsetFollowing;
                    AnimationStartPosition = start;
                    AnimationEndPosition = end;
                    AnimationProgress = 0;
                }
                else
                {
                    SetDefaults();
                }

                // Puts the pivot on the new target.
                PositionOffsetFollowing = double3.Zero;
            }

            {
                // Controlled vehicle changed this frame
                if (Program.ControlledVehicle != null && Program.ControlledVehicle != PreviouslyControlledVehicle)
                {
                    // Remembers a vehicle selected elsewhere, so that centering and switch-off use
                    // it.
                    PreviouslyControlledVehicle = Program.ControlledVehicle;
                }

                if (!VehicleControlToggle)
                {
                    // If a vehicle is controlled while stuck in map mode, we need
                    // to unset ControlledVehicle, so it doesn't try any camera stuff.
                    Program.IsControlledVehicleActive = false;
                }
                else
                {
                    // Vehicle control with map screen
                    Program.ControlledVehicle = PreviouslyControlledVehicle;
                    Program.IsControlledVehicleActive = true;
                }

                // If we're done animating the focus transition, then do normal map control functions, such as look and translate.
                if (AnimationProgress >= 1)
                {
                    // Panning moves a point Scope units ahead through NDC by the cursor delta and
                    // converts the result back into a camera-space offset. Only the parts along
                    // the camera's up and right axes are kept, so the pivot slides in the view
                    // plane.
                    if (TranslateMouseDragging)
                    {
                        double3 translateClipSpace = (Camera.ScreenToNdc(CursorPositionScreen, 0) - Camera.ScreenToNdc(CursorPositionScreenLastFrame, 0));
                        double screenMovementDistance = (translateClipSpace).LengthSquared();
                        // A zero cursor move skips the conversions.
                        if (!screenMovementDistance.Equals(0))
                        {
                            double3 pivot = Camera.GetForwardEcl() * Scope;
                            double3 centerNdc = Camera.EgoToNdcDouble(pivot);

                            // Translate the center to move the mouse the same amount in the clip space.
                            double3 newCenterNdc = centerNdc + translateClipSpace;

                            // Convert from NDC to camera movement offset required to satisfy that translation
                            double3 positionOffset = Camera.NdcToEgo(newCenterNdc);

                            // Project the 3-dimensional movement to the camera up and right axis.
                            PositionOffsetFollowing -= positionOffset.Project(Camera.GetUpEcl());
                            PositionOffsetFollowing -= positionOffset.Project(Camera.GetRightEcl());
                        }
                    }
                    if (RotateMouseDragging && (CursorPositionScreenLastFrame - CursorPositionScreen).Length() != 0)
                    {
                        double2 cursorDelta = CursorPositionScreen - CursorPositionScreenLastFrame;

                        // Rotation uses 0.003 rad per pixel, so a 100 px drag turns 0.3 rad.
                        // Elevation is clamped to ±π/2 so the view cannot flip over the pole.
                        OrbitView.Azimuth -= cursorDelta.X * 0.003;
                        OrbitView.Elevation -= cursorDelta.Y * 0.003;
                        OrbitView.Elevation = Math.Clamp(OrbitView.Elevation, -CoreMath.Pi / 2, CoreMath.Pi / 2);

                        // Normalize
                        if (Math.Abs(OrbitView.Azimuth) > MathEx.TwoPi)
                        {
                            // C# % keeps the sign of the dividend, so -7.0 becomes about -0.717,
                            // which stays within (-2π, 2π).
                            OrbitView.Azimuth = OrbitView.Azimuth % MathEx.TwoPi;
                        }
                    }
                    // The Up, Down, Left and Right keys drop the Z part of the camera's forward or
                    // right axis and renormalize it. Movement therefore stays in the ecliptic XY
                    // plane whatever the camera's tilt.
                    double3 worldTranslationVector = double3.Zero;
                    if ((_keyInputFlags & KeyInputFlags.Up) != 0)
                    {
                        var contribution = Camera.GetForwardEcl();
                        contribution.Z = 0;
                        contribution = contribution.NormalizeOrZero();
                        worldTranslationVector += contribution;
                    }

                    if ((_keyInputFlags & KeyInputFlags.Down) != 0)
                    {
                        var contribution = -Camera.GetForwardEcl();
                        contribution.Z = 0;
                        contribution = contribution.NormalizeOrZero();
                        worldTranslationVector += contribution;
                    }

                    if ((_keyInputFlags & KeyInputFlags.Left) != 0)
                    {
                        var contribution = -Camera.GetRightEcl();
                        contribution.Z = 0;
                        contribution = contribution.NormalizeOrZero();
                        worldTranslationVector += contribution;
                    }

                    if ((_keyInputFlags & KeyInputFlags.Right) != 0)
                    {
                        var contribution = Camera.GetRightEcl();
                        contribution.Z = 0;
                        contribution = contribution.NormalizeOrZero();
                        worldTranslationVector += contribution;
                    }

                    if ((_keyInputFlags & KeyInputFlags.Backward) != 0)
                    {
                        // The Backward and Forward keys move only along ecliptic Z, with the sign
                        // taken from the Z part of the camera's up axis.
                        var contribution = -Camera.GetUpEcl();
                        contribution.X = 0;
                        contribution.Y = 0;
                        contribution = contribution.NormalizeOrZero();
                        worldTranslationVector += contribution;
                    }

                    if ((_keyInputFlags & KeyInputFlags.Forward) != 0)
                    {
                        var contribution = Camera.GetUpEcl();
                        contribution.X = 0;
                        contribution.Y = 0;
                        contribution = contribution.NormalizeOrZero();
                        worldTranslationVector += contribution;
                    }

                    // Opposite keys cancel each other out. Speed is the multiplier per second, and
                    // Fast multiplies it by 10. Example: Scope 1000 with Up held for 0.016 s moves
                    // 500 × 0.016 = 8 units.
                    if (!worldTranslationVector.IsNearlyZero())
                    {
                        if ((_keyInputFlags & KeyInputFlags.Fast) != 0)
                            worldTranslationVector *= 10;
                        PositionOffsetFollowing += worldTranslationVector * GetScopeMovementMultiplier() * inDeltaTime;
                    }

                    // Zoom step is scroll × multiplier × 0.2, and Fast doubles it. One notch of 1
                    // at Scope 1000 adds 100, or 200 with Fast.
                    if (!MathEx.IsNearlyZero(ScrollOffsetThisFrame))
                    {
                        var newScope = ScrollOffsetThisFrame * GetScopeMovementMultiplier() * 0.2;
                        if ((_keyInputFlags & KeyInputFlags.Fast) != 0)
                            newScope *= 2;
                        Scope += newScope;
                    }

                    // Centering runs only when a vehicle is remembered and either a pan offset
                    // exists or the camera follows something else. With no offset, the first press
                    // switches the follow to the vehicle; otherwise it clears the offset. The flag
                    // is cleared so each press acts once.
                    if ((_keyInputFlags & KeyInputFlags.Center) != 0 && PreviouslyControlledVehicle != null &&
                        (!PositionOffsetFollowing.IsExactlyZero() || Camera.Following != PreviouslyControlledVehicle))
                    {
                        if (PositionOffsetFollowing.IsExactlyZero())
                        {
                            Camera.SetFollow(PreviouslyControlledVehicle, Camera.TidalLocking, false, false);
                            TimedAlert.Create($"Viewing {PreviouslyControlledVehicle.Id}", Color.Preset.Cyan, 3);
                        }

                        var start = Camera.Following.GetPositionEcl() + LastPositionCce;
                        var end = start;
                        if (LastFollowing != null) { end = LastFollowing.GetPositionEcl() + LastPositionCce; }

                        AnimationProgress = 0;
                        PositionOffsetFollowing = double3.Zero;
                        // The animation restarts from the camera position relative to the previous
                        // frame's target, or relative to the current target if there was none.
                        AnimationStartPosition = end;
                        _keyInputFlags &= ~KeyInputFlags.Center;
                    }
                }
            }

            // Update scope to ensure it's big enough to contain target followable.
            if (!MathEx.IsNaNOrInf(Camera.Following.MeanRadius))
                Scope = Math.Max(Scope, Camera.Following.MeanRadius);

            // Calculate offset position
            double3 xAxis = double3.UnitX;
            double3 zAxis = double3.UnitZ;
            double3 center = Camera.Following.GetPositionEcl() + PositionOffsetFollowing;
            double distance = Scope;
            // Builds the view frame. viewX is UnitX turned by azimuth about Z, viewY is horizontal
            // and perpendicular to it, viewZ is viewX tilted by elevation about viewY, and
            // viewYReal is the recomputed up axis. At azimuth 0 and elevation 0, viewX = X and
            // viewY = -Y.
            double3 viewX = xAxis.Transform(QuaternionEx.AngleAxis(OrbitView.Azimuth, zAxis));
            double3 viewY = double3.Cross(viewX, zAxis).Normalized();
            double3 viewZ = viewX.Transform(QuaternionEx.AngleAxis(OrbitView.Elevation, viewY));
            double3 viewYReal = double3.Cross(viewY, viewZ).Normalized();
            var rotation = Camera.LookAtRotation(viewZ, viewYReal);
            // The camera is placed Scope units from the pivot along the rotated -Z axis.
            AnimationEndPosition = center - (-double3.UnitZ).Transform(rotation) * distance;

            // Animate camera transition from the position at the time of switching to
            // this controller, to the expected map pivot position of the target.
            AnimationProgress = double.Clamp(AnimationProgress + inDeltaTime / GameSettings.Current.Interface.CameraJumpTime, 0, 1);
            // A full transition takes CameraJumpTime seconds. At progress 1 the interpolation
            // returns the end position exactly, so the camera then tracks the pivot directly.
            Camera.PositionEcl = double3.Lerp(AnimationStartPosition, AnimationEndPosition, AnimationProgress);
            Camera.LocalRotation = rotation;

            // Saved so that the next frame can detect a target change, and so that OnSwitchOn or
            // centering can start from this pose.
            LastFollowing = Camera.Following;
            LastPositionCce = Camera.PositionCce;
            LastLocalRotation = Camera.LocalRotation;
            ScrollOffsetThisFrame = 0;
            // The next frame measures its drag delta from this position.
            CursorPositionScreenLastFrame = CursorPositionScreen;
            AnimateFocusChange = false;
        }
    }

    public bool IsControlling(Vehicle vehicle) => VehicleControlToggle && vehicle == PreviouslyControlledVehicle;

    public override GlfwCursorMode GetCursorMode()
    {
        // Disabled cursor mode in GLFW hides the cursor while rotating, so a drag is not stopped
        // by the window edge.
        return RotateMouseDragging ? GlfwCursorMode.Disabled : GlfwCursorMode.Normal;
    }

    public override bool OnKey(GlfwKeyEvent keyEvent)
    {
        var (window, action, key, mods) = keyEvent;

        // These two actions are checked before the VehicleControlToggle test, so they still work
        // while a vehicle is flown.
        if (Input.MatchPressed(keyEvent, InputAction.ToggleMap))
        {
            Program.HoveredViewport.SetCameraMode(CameraMode.Orbit);
            return true;
        }
        else if (Input.MatchPressed(keyEvent, InputAction.MapControlVehicleToggle))
        {
            ToggleVehicleControl();
            return true;
        }

        // While flying, movement keys return false so they reach other handlers.
        if (VehicleControlToggle)
            return false;
        
        // Press and repeat events set flags, and the first matching flag consumes the event.
        if (action != GlfwKeyAction.Release)
        {
            if (AddFlag(keyEvent, KeyInputFlags.Backward)) return true;
            if (AddFlag(keyEvent, KeyInputFlags.Forward)) return true;
            if (AddFlag(keyEvent, KeyInputFlags.Left)) return true;
            if (AddFlag(keyEvent, KeyInputFlags.Right)) return true;
            if (AddFlag(keyEvent, KeyInputFlags.Up)) return true;
            if (AddFlag(keyEvent, KeyInputFlags.Down)) return true;
            if (AddFlag(keyEvent, KeyInputFlags.Fast)) return true;
            if (CheckFlag(keyEvent, KeyInputFlags.Center))
            {
                // Center is set only on Press, so holding the key does not trigger it again, but
                // repeat events are still consumed.
                if (action == GlfwKeyAction.Press) AddFlag(keyEvent, KeyInputFlags.Center);
                return true;
            }
        }
        else
        {
            // A release clears the flag that matches the key.
            if (ClearFlag(keyEvent, KeyInputFlags.Backward)) return true;
            if (ClearFlag(keyEvent, KeyInputFlags.Forward)) return true;
            if (ClearFlag(keyEvent, KeyInputFlags.Left)) return true;
            if (ClearFlag(keyEvent, KeyInputFlags.Right)) return true;
            if (ClearFlag(keyEvent, KeyInputFlags.Up)) return true;
            if (ClearFlag(keyEvent, KeyInputFlags.Down)) return true;
            if (ClearFlag(keyEvent, KeyInputFlags.Fast)) return true;
            if (ClearFlag(keyEvent, KeyInputFlags.Center)) return true;
        }

        return false;
    }

    public override bool OnScroll(GlfwWindow window, double2 offset)
    {
        // Negated, so positive wheel Y shrinks Scope and zooms in. Summed because several events
        // can arrive in one frame.
        ScrollOffsetThisFrame += -offset.Y;
        return true;
    }

    public override bool OnCursorPos(GlfwWindow window, double2 pos)
    {
        CursorPositionScreen = pos;
        // Returns false so other handlers also receive the cursor position.
        return false;
    }

    public override bool OnMouseButton(GlfwWindow window, GlfwMouseButton button, GlfwButtonAction action, GlfwModifier mods)
    {
        if (action != GlfwButtonAction.Release)
        {
            if (button == GlfwMouseButton.Middle)
            {
                // A drag starts with no modifiers or with any set that includes Shift: Ctrl alone
                // is refused, but Ctrl+Shift is accepted. Panning and rotating exclude each other.
                if (mods != GlfwModifier.None && (mods & GlfwModifier.Shift) == 0)
                    return false;
                TranslateMouseDragging = true;
                RotateMouseDragging = false;
                return true;
            }

            if (button == GlfwMouseButton.Right)
            {
                if (mods != GlfwModifier.None && (mods & GlfwModifier.Shift) == 0)
                    return false;
                RotateMouseDragging = true;
                TranslateMouseDragging = false;
                return true;
            }
        }
        else
        {
            // A release ends the drag whatever modifiers are held.
            if (button == GlfwMouseButton.Middle)
            {
                TranslateMouseDragging = false;
                return true;
            }

            if (button == GlfwMouseButton.Right)
            {
                RotateMouseDragging = false;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sets up the map view. Without a target it follows the hovered viewport's target or falls
    /// back to free look. It restores the saved pose when the target is unchanged, or resets the
    /// offset and calls SetDefaults, and it turns the grid on.
    /// </summary>
    public override void OnSwitchOn(CameraMode lastMode)
    {
        Camera.NoRotation = true;
        if (Camera.Following == null)
        {
            // Use thing mouse is hovering over as the initial focus, if mouse isn't over something, then switch to free look.
            if (Program.HoveredViewport.BaseCamera.Following is IFollowable hoveredFollowable)
                Camera.SetFollow(hoveredFollowable, false, true, true);
            else
            {
                Program.SetCameraMode(CameraMode.Free);
                return;
            }
        }

        // Check if we want the last position of this map view or to move to somewhere along the
        // trajectory of a valid orbit.
        bool validLast = Camera.Following != null && LastFollowing == Camera.Following;

        // Remembers the active vehicle so that OnSwitchOff and toggling can hand it back.
        PreviouslyControlledVehicle = Program.ControlledVehicle;
        if (!VehicleControlToggle)
        {
            // If a vehicle is controlled while stuck in map mode, we need
            // to unset ControlledVehicle, so it doesn't try any camera stuff.
            Program.IsControlledVehicleActive = false;
        }

        // The exact previous pose is reused only when the same target is followed again.
        if (validLast)
        {
            Camera.PositionCce = LastPositionCce;
            Camera.LocalRotation = LastLocalRotation;
        }
        else
        {
            PositionOffsetFollowing = new double3(0, 0, 0);
            SetDefaults();
        }

        LastFollowing = Camera.Following;

        Program.GridFlag = true;
    }

    /// <summary>
    /// Reactivates the remembered vehicle and saves the pose for the next OnSwitchOn. It also
    /// resets cursor, flags and drags, so nothing stays held when map view returns.
    /// </summary>
    public override void OnSwitchOff(CameraMode nextMode)
    {
        Program.GridFlag = false;
        Program.ControlledVehicle = PreviouslyControlledVehicle;
        Program.IsControlledVehicleActive = true;
        LastFollowing = Camera.Following;
        LastPositionCce = Camera.PositionCce;
        Camera.NoRotation = false;
        CursorPositionScreen = double2.Zero;
        CursorPositionScreenLastFrame = double2.Zero;
        ClearFlags();
        RotateMouseDragging = false;
        TranslateMouseDragging = false;
    }

    /// <summary>
    /// Returns whether the event belongs to the flag's action, and sets the flag if so.
    /// </summary>
    private bool AddFlag(GlfwKeyEvent keyEvent, KeyInputFlags flag)
    {
        var keyAction = Lookup.Get(flag);
        if (!Input.Contains(keyEvent, keyAction))
            return false;

        _keyInputFlags |= flag;
        return true;
    }

    /// <summary>
    /// Same test as AddFlag, but removes the flag instead of setting it.
    /// </summary>
    private bool ClearFlag(GlfwKeyEvent keyEvent, KeyInputFlags flag)
    {
        var keyAction = Lookup.Get(flag);
        if (!Input.Contains(keyEvent, keyAction))
            return false;

        _keyInputFlags &= ~flag;
        return true;
    }

    private void ClearFlags()
    {
        _keyInputFlags = KeyInputFlags.None;
    }

    /// <summary>
    /// Same test as AddFlag without changing any flags; OnKey uses it so that it can choose to set
    /// Center only on Press.
    /// </summary>
    private bool CheckFlag(GlfwKeyEvent keyEvent, KeyInputFlags flag)
    {
        var keyAction = Lookup.Get(flag);
        if (!Input.Contains(keyEvent, keyAction))
            return false;

        return true;
    }
}
