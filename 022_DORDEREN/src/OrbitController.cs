using System;
using Ellatix.GlfwApi;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Circles the followed object. The object's OrbitView holds the azimuth and elevation (in its
/// reference frame) and the zoom; the camera sits DistancePower mean radii away from it. Dragging
/// with the right mouse button turns the view, the scroll wheel zooms.
/// </summary>
public class OrbitController(Camera camera, string name = "Orbit") : Controller(camera, name)
{
    private const double MAX_ELEVATION = Math.PI / 2 - 1e-3;
    private const double MIN_DISTANCE_POWER = 1e-3;

    /// <summary>
    /// Fraction of the remaining zoom change made per second.
    /// </summary>
    private const double ZOOM_RATE = 10.0;

    /// <summary>
    /// Seconds a focus change takes to fly from the old position to the new one.
    /// </summary>
    private const double FOCUS_CHANGE_SECONDS = 0.5;

    /// <summary>
    /// The zoom shown; it eases toward the followed object's OrbitView.DistancePower. Setting it
    /// skips the easing.
    /// </summary>
    public double DistancePower = 3;

    /// <summary>
    /// Camera distance from the followed object's centre in the last frame, in metres.
    /// </summary>
    public double LastDistance { get; private set; }

    /// <summary>
    /// When set, the next frames fly the camera from where it is to its place around the newly
    /// followed object instead of jumping there.
    /// </summary>
    public bool AnimateFocusChange;

    private double _focusProgress = 1.0;
    private double3 _focusStartEcl;
    private PoseChange? _poseChange;
    private bool _rightHeld;
    private bool _dragged;
    private double2 _lastCursor;

    public override void OnFrame(Viewport inViewport, double inDeltaTime)
    {
        if (Camera.Following is not { } target)
        {
            return;
        }

        OrbitView view = target.OrbitView;
        doubleQuat frame2Ecl = view.ReferenceFrame == CameraReferenceFrame.Stars ? doubleQuat.Identity : target.GetBodyFixed2Ecl();

        if (_poseChange is { } change)
        {
            // The object was rebuilt in another frame: keep looking from the same side of it.
            double3 dirFrame = SphericalToDirection(view.Azimuth, view.Elevation);
            double3 dir = change.ApplyDirection(dirFrame);
            view.Azimuth = Math.Atan2(dir.Y, dir.X);
            view.Elevation = Math.Asin(Math.Clamp(dir.Z, -1.0, 1.0));
            _poseChange = null;
        }

        view.Elevation = Math.Clamp(view.Elevation, -MAX_ELEVATION, MAX_ELEVATION);
        view.DistancePower = Math.Max(view.DistancePower, MIN_DISTANCE_POWER);
        DistancePower += (view.DistancePower - DistancePower) * Math.Min(1.0, ZOOM_RATE * inDeltaTime);

        double distance = DistancePower * target.MeanRadius;
        double3 offsetEcl = SphericalToDirection(view.Azimuth, view.Elevation).Transform(frame2Ecl) * distance;
        double3 upEcl = double3.UnitZ.Transform(frame2Ecl);
        double3 positionEcl = target.GetPositionEcl() + offsetEcl;

        if (AnimateFocusChange)
        {
            AnimateFocusChange = false;
            _focusProgress = 0.0;
            _focusStartEcl = Camera.PositionEcl;
        }

        if (_focusProgress < 1.0)
        {
            _focusProgress = Math.Min(1.0, _focusProgress + inDeltaTime / FOCUS_CHANGE_SECONDS);
            double eased = _focusProgress * _focusProgress * (3.0 - 2.0 * _focusProgress);
            positionEcl = double3.Lerp(_focusStartEcl, positionEcl, eased);
        }

        Camera.PositionEcl = positionEcl;
        Camera.LocalRotation = Camera.LookAtRotation(target.GetPositionEcl() - positionEcl, upEcl);
        LastDistance = double3.Distance(positionEcl, target.GetPositionEcl());
    }

    /// <summary>
    /// The followed object was moved into another frame (docking, undocking): the next frame turns
    /// the view by the change so the camera keeps its side of the object.
    /// </summary>
    public void SetPoseChange(in PoseChange inPoseChange) => _poseChange = inPoseChange;

    public override bool OnMouseButton(GlfwWindow window, GlfwMouseButton button, GlfwButtonAction action, GlfwModifier mods)
    {
        if (button != GlfwMouseButton.Right)
        {
            return false;
        }

        _rightHeld = action != GlfwButtonAction.Release;
        if (_rightHeld)
        {
            _dragged = false;
            _lastCursor = Cursor.ScreenPosition;
        }

        // The release is left for others, who ask IsMouseDrag whether it ended a drag.
        return _rightHeld;
    }

    public override bool OnCursorPos(GlfwWindow window, double2 pos)
    {
        if (!_rightHeld || Camera.Following is not { } target)
        {
            return false;
        }

        double2 delta = pos - _lastCursor;
        _lastCursor = pos;
        if (delta.X == 0.0 && delta.Y == 0.0)
        {
            return true;
        }

        _dragged = true;
        double pixelsPerRadian = 250.0 * 100.0 / GameSettings.Current.Input.LookSensitivity;
        target.OrbitView.Azimuth -= delta.X / pixelsPerRadian;
        target.OrbitView.Elevation = Math.Clamp(target.OrbitView.Elevation + delta.Y / pixelsPerRadian, -MAX_ELEVATION, MAX_ELEVATION);
        return true;
    }

    public override bool OnScroll(GlfwWindow window, double2 offset)
    {
        if (Camera.Following is not { } target)
        {
            return false;
        }

        // Each step up brings the camera 20% closer.
        target.OrbitView.DistancePower = Math.Max(target.OrbitView.DistancePower * Math.Pow(1.25, -offset.Y), MIN_DISTANCE_POWER);
        return true;
    }

    public override GlfwCursorMode GetCursorMode() => _dragged && _rightHeld ? GlfwCursorMode.Disabled : GlfwCursorMode.Normal;

    public override bool IsMouseDrag() => _dragged;

    public override void CancelMouseDrag() => _dragged = false;

    public override void OnSwitchOn(CameraMode lastMode)
    {
        if (Camera.Following is { } target)
        {
            DistancePower = target.OrbitView.DistancePower;
        }
    }

    public override void OnSwitchOff(CameraMode nextMode)
    {
        _rightHeld = false;
        _dragged = false;
    }

    private static double3 SphericalToDirection(double inAzimuth, double inElevation)
        => new(Math.Cos(inElevation) * Math.Cos(inAzimuth), Math.Cos(inElevation) * Math.Sin(inAzimuth), Math.Sin(inElevation));
}
