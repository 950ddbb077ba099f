/*
 * Drives an in-vehicle camera that sits at a seat of the followed vehicle and turns with mouse
 * motion. OnSwitchOn must run first: it records the vehicle in LastFollowing, picks the seat, sets
 * the starting rotation and sets SwitchThisFrame. Each OnFrame then places the camera at the seat,
 * smooths cursor motion, carries the look along with the vehicle's rotation since the last frame,
 * and keeps it in the seat's forward half and away from its up axis. OnKey cycles seats. Following
 * another vehicle, or a vehicle with no seats, moves the viewport to its next camera mode.
 */
using System;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore.Input;

namespace DORDEREN;

public class IVAController(Camera camera, string name) : Controller(camera, name)
{
    public double2 CursorPositionScreen;
    public double2 LastCursorPositionScreen;

    /// <summary>
    /// Cursor moves from the three frames before this one. OnFrame averages them with the current
    /// move, so a single jump is spread over four frames.
    /// </summary>
    public double2[] LastCursorDiffs = [default,default,default];
    public doubleQuat LastLocalRotation = doubleQuat.Identity;
    /// <summary>
    /// The vehicle's assembly-to-CCE rotation at the end of the last frame. The change since then
    /// is applied to the look so it turns with the vehicle.
    /// </summary>
    public doubleQuat LastFollowingAsmb2Cce = doubleQuat.Identity;
    /// <summary>
    /// Holds the vehicle chosen by OnSwitchOn. OnFrame leaves the mode when the camera follows
    /// anything else, and OnKey reads seats from it.
    /// </summary>
    public IFollowable? LastFollowing = null!;
    public IVASeat Seat;

    /// <summary>
    /// Set by OnSwitchOn so the next OnFrame skips the look update while LastCursorPositionScreen
    /// still holds an old position.
    /// </summary>
    public bool SwitchThisFrame = false;

    public override void OnFrame(Viewport inViewport, double inDeltaTime)
    {
        if (Camera.Following is not Vehicle activeVehicle)
        {
            Program.HoveredViewport.NextCameraMode();
            return;
        }

        if (!ReferenceEquals(activeVehicle, LastFollowing))
        {
            Program.HoveredViewport.NextCameraMode();
            return;
        }

        CursorPositionScreen = Cursor.ScreenPosition;

        // The seat offset goes from assembly to body coordinates and is rotated into CCE, then
        // added to the vehicle's ECL position.
        double3 seatOffsetAsmb = Seat.Parent.PositionVehicleAsmbOffset(Seat.PositionAsmb);
        Camera.PositionEcl = activeVehicle.GetPositionEcl() + activeVehicle.PosAsmbToBody(seatOffsetAsmb).Transform(activeVehicle.Body2Cce);

        if (!SwitchThisFrame)
        {
            double2 movementAccum = default;

            if ((!ImGui.GetIO().KeyAlt && !Program.IsWindowOpen))
            {

                var currentDiff = CursorPositionScreen - LastCursorPositionScreen;


                // Shifts the history left while summing it. With history [a, b, c] and current
                // move d, the sum is a+b+c+d and the history becomes [b, c, d].
                for (int i = 0; i < LastCursorDiffs.Length; i++)
                {
                    movementAccum += LastCursorDiffs[i];
                    if (i + 1 < LastCursorDiffs.Length)
                    {
                        LastCursorDiffs[i] = LastCursorDiffs[i + 1];
                    }
                }

                LastCursorDiffs[^1] = currentDiff;
                movementAccum += currentDiff;

                // Divides by four: the three stored moves plus this one.
                movementAccum /= (LastCursorDiffs.Length + 1);
            }
            else
            {
                // While Alt is held or a window is open the cursor is free, so the history is
                // cleared and the look gets no motion this frame.
                for (int i = 0; i < LastCursorDiffs.Length; i++)
                {
                    LastCursorDiffs[i] = default;
                }
            }
            


            // address too high senstivity being too fast
            double sensitivity = 1.0 / (GameSettings.Current.Input.LookSensitivity / 100.0);
            // yaw
            var yAlign = doubleQuat.Identity;
            // Sensitivity is 100 / LookSensitivity. A setting of 100 turns a 250 px move into 1
            // radian, and a setting of 200 turns it into 2 radians.
            if (movementAccum.X != 0.0) yAlign = doubleQuat.CreateFromAxisAngle(Camera.GetUpEcl(), movementAccum.X / (-250.0 * sensitivity));

            // pitch
            var xAlign = doubleQuat.Identity;
            if (movementAccum.Y != 0.0) xAlign = doubleQuat.CreateFromAxisAngle(Camera.GetRightEcl(), movementAccum.Y / (-250.0 * sensitivity));

            // The rotation the vehicle made since the last frame.
            var followingAsmb2FromLast = (activeVehicle.Asmb2Cce * LastFollowingAsmb2Cce.Inverse());

            // direction you are currently going
            var lookDir = DORDEREN.Camera.ForwardView.Transform(followingAsmb2FromLast * (yAlign * xAlign * Camera.LocalRotation));

            // direction of the seat's forward vector
            var seatDir = Seat.ForwardAxisAsmb
                          .Transform(activeVehicle.Asmb2Cce * Seat.Parent.Asmb2VehicleAsmb)
                          .Normalized();

            var align = double.Clamp(
                double3.Dot(lookDir, seatDir), -1.0, 1.0);

            // Looking more than 90° from the seat's forward direction turns the look back by the
            // excess. For example, a dot of -0.5 is 120°, so the look turns 30° about the axis
            // perpendicular to both.
            if (align < 0)
            {
                double fullInputDelta = double.Abs(MathEx.SafeAcos(align) - MathEx.SafeAcos(0));

                // guard against zero-length axes (parallel vectors) which would produce NaN rotations
                double3 rotationAxis = double3.Cross(lookDir, seatDir).NormalizeOrZero();
                if (fullInputDelta != 0 && rotationAxis.Length() != 0)
                {
                    double deltaMultiplierAlign = 1.0;

                    double quatAngle = fullInputDelta * deltaMultiplierAlign;

                    var deltaQuat = doubleQuat.CreateFromAxisAngle(
                        rotationAxis,
                        quatAngle);

                    lookDir = lookDir.Transform(deltaQuat);
                }
            }

            // now do the same thing but for the up axis to look around on the x axis 
            var upDir = Seat.UpAxisAsmb
                        .Transform(activeVehicle.Asmb2Cce * Seat.Parent.Asmb2VehicleAsmb);

            double newAlign = double3.Dot(lookDir, upDir);

            // Keeps the look at least acos(0.9), about 25.8°, from the seat's up axis and from its
            // opposite. A dot of 0.95 (18.2°) gives a turn of 18.2° − 25.8° = −7.6°, and a dot of
            // −0.95 gives +7.6°.
            if (double.Abs(newAlign) > 0.9) // 0.9 is ~25 degrees
            {
                double fullInputNewDelta = MathEx.SafeAcos(newAlign) - MathEx.SafeAcos(0.9 * Math.Sign(newAlign));

                // guard against zero-length axes (parallel vectors) which would produce NaN rotations
                double3 rotationAxisNew = double3.Cross(lookDir, upDir).NormalizeOrZero();
                if (fullInputNewDelta != 0 && rotationAxisNew.Length() != 0)
                {


                    var deltaQuatNew = doubleQuat.CreateFromAxisAngle(
                        rotationAxisNew,
                        fullInputNewDelta);

                    lookDir = lookDir.Transform(deltaQuatNew);
                }
            }

            // calculate the new quat

            var up2Up2Look = double3.Cross(lookDir, upDir).Normalized();

            // The camera's up is the seat's up with its part along the look removed. The clamp
            // above keeps the two from being parallel, so these cross products are not zero.
            var up2Up = double3.Cross(up2Up2Look, lookDir).Normalized();

            var quat = Camera.LookAtRotation(lookDir, up2Up);

            Camera.LocalRotation = quat;

        }
        // Stored on every frame, switch frames included, so the next frame's cursor move and
        // vehicle rotation are measured from here.
        LastCursorPositionScreen = CursorPositionScreen;
        LastLocalRotation = Camera.LocalRotation;
        LastFollowingAsmb2Cce = activeVehicle.Asmb2Cce;
        SwitchThisFrame = false;
    }

    public override bool OnKey(GlfwKeyEvent keyEvent)
    {
        if (LastFollowing is not Vehicle activeVehicle)
        {
            return false;
        }

        // Moves to the seat after the current one, wrapping to the first. If the current seat is
        // no longer on the vehicle nothing changes, but the key is still consumed.
        if (keyEvent.Action == GlfwKeyAction.Press && Input.Matches(keyEvent, InputAction.IVASwitchToNextSeat))
        {
            var seats = activeVehicle.Parts.Modules.Get<IVASeat>();

            for (var index = 0; index < seats.Length; index++)
            {
                var seat = seats[index];

                if (!ReferenceEquals(seat, Seat))
                {
                    continue;
                }

                if (index + 1 < seats.Length)
                {
                    Seat = seats[index + 1];
                    break;
                }

                Seat = seats[0];
                break;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Clicks are never consumed in this mode.
    /// </summary>
    public override bool OnMouseButton(GlfwWindow window, GlfwMouseButton button, GlfwButtonAction action, GlfwModifier mods)
    {
        return false;
    }

    public override void OnSwitchOn(CameraMode lastMode)
    {
        if (Camera.Following is not Vehicle activeVehicle)
        {
            Program.HoveredViewport.NextCameraMode();
            return;
        }

        // Compared before LastFollowing is overwritten. It decides whether the previous seat and
        // rotation are restored.
        var lastFollowSame = ReferenceEquals(LastFollowing, activeVehicle);
        LastFollowing = activeVehicle;

        var seats = activeVehicle.Parts.Modules.Get<IVASeat>();

        // A vehicle with no seats has nowhere to put the camera.
        if (seats.IsEmpty)
        {
            Program.HoveredViewport.NextCameraMode();
            return;
        }

        // Returning to the same vehicle keeps the seat if it still exists and restores the last
        // look rotation.
        if (lastFollowSame)
        {
            var found = false;
            foreach (var seat in seats)
            {
                if (!ReferenceEquals(seat, Seat))
                {
                    continue;
                }

                found = true;
                break;
            }
            if (!found)
            {
                Seat = seats[0];
            }

            Camera.LocalRotation = LastLocalRotation;
        }
        else
        {
            // A new vehicle starts at its first seat, looking along that seat's forward axis with
            // its up axis, both rotated into CCE.
            Seat = seats[0];
            var forwardAxisAsmb = Seat.ForwardAxisAsmb
                .Transform(activeVehicle.Asmb2Cce * Seat.Parent.Asmb2VehicleAsmb);
            var upAxisAsmb = Seat.UpAxisAsmb
                .Transform(activeVehicle.Asmb2Cce * Seat.Parent.Asmb2VehicleAsmb);

            Camera.LocalRotation = DORDEREN.Camera.LookAtRotation(forwardAxisAsmb, upAxisAsmb);
        }

        TimedAlert.Create("IVA Camera", Color.Yellow);

        SwitchThisFrame = true;
    }

    public override void OnSwitchOff(CameraMode lastMode)
    {

    }

    /// <summary>
    /// Frees the cursor under the same condition that makes OnFrame ignore mouse motion.
    /// </summary>
    public override GlfwCursorMode GetCursorMode() => (ImGui.GetIO().KeyAlt || Program.IsWindowOpen)
        ? GlfwCursorMode.Normal
        : GlfwCursorMode.Disabled;

    public override void OnDrawUi(Viewport inViewport)
    {

    }
}
