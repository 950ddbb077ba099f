/*
 * Each frame, poses the camera relative to the target it follows: with DockingConnector set on a
 * Vehicle target, it sits on the connector axis looking along it; otherwise it sits at
 * CameraOffset from the target, looking along CameraRotation with up taken from the reference
 * frame in the target's OrbitView. GetFrame2Ecl maps target type and frame to a rotation, using
 * GetCarousel2Cce for the Parent frame.
 */
using System;
using Ellatix.Numerics;
using RenderCore.Input;

namespace DORDEREN;

public class FixedController : Controller
{
  /// <summary>
  /// Added straight to the target's position; it is not rotated by the reference frame.
  /// </summary>
  public double3 CameraOffset;
  /// <summary>
  /// Used as a look direction vector, not as angles; it must not be parallel to the frame's Z axis,
  /// or the cross products that derive up are zero.
  /// </summary>
  public double3 CameraRotation;
  public Part.Connector DockingConnector;

  private const double DOCKING_CAMERA_STANDOFF_M = 0.1;

  public FixedController(Camera camera, string name = "Fixed") : base(camera, name)
  {
  }

  public override void OnFrame(Viewport inViewport, double inDeltaTime)
  {
    // Without a followed target nothing is updated and the camera keeps its last pose.
    if (this.Camera.Following is not { } focused)
    {
      return;
    }

    if (DockingConnector is not null &&
        focused is Vehicle vehicle)
    {
      // vehicle body -> ECL at current time
      var bodyToEcl = QuaternionEx.Concatenate(
          DockingConnector.Asmb2VehicleAsmb,
          vehicle.Asmb2Cce);

      // connector axes in ECL
      var connectorForwardEcl =
          Double3Ex.Transform(new double3(1.0, 0.0, 0.0), bodyToEcl);

      // The connector's local +X is the view direction and its local -Z is the camera's up.
      var connectorUpEcl =
          Double3Ex.Transform(new double3(0.0, 0.0, -1.0), bodyToEcl);

      // place camera along connector axis, backed off by a small standoff
      this.Camera.LocalRotation = Camera.LookAtRotation(
          connectorForwardEcl,
          connectorUpEcl);

      // Vehicle position plus the connector's assembly position converted to body coordinates and
      // rotated by Body2Cce, then pushed DOCKING_CAMERA_STANDOFF_M along the forward axis.
      this.Camera.PositionEcl =
          vehicle.GetPositionEcl() +
          Double3Ex.Transform(
                 vehicle.PosAsmbToBody(DockingConnector.PositionVehicleAsmb),
                 vehicle.Body2Cce) +
          connectorForwardEcl * DOCKING_CAMERA_STANDOFF_M;

      return;
    }

    var view = focused.OrbitView;
    var frame2Ecl = this.GetFrame2Ecl(focused, view.ReferenceFrame);
    // The frame's Z axis; right and up are built from it and CameraRotation so that up ends
    // perpendicular to the look direction.
    var forward = Double3Ex.Transform(double3.UnitZ, frame2Ecl);
    var right = Double3Ex.Normalized(double3.Cross(this.CameraRotation, forward));
    var up = Double3Ex.Normalized(double3.Cross(right, this.CameraRotation));
    var rotationInEcl = Camera.LookAtRotation(this.CameraRotation, up);

    var cameraPosition = focused.GetPositionEcl() + this.CameraOffset;

    this.Camera.PositionEcl = cameraPosition;
    this.Camera.LocalRotation = rotationInEcl;
  }

  private doubleQuat GetFrame2Ecl(IFollowable focused, CameraReferenceFrame referenceFrame)
  {
    var rot = doubleQuat.Identity;

    switch (focused)
    {
      case Vehicle vehicle:
        switch (referenceFrame)
        {
          case CameraReferenceFrame.Surface:
            // Nullable .Value throws InvalidOperationException if GetEnu2Cce returns null; the
            // same holds for GetLvlh2Cce below.
            rot = vehicle.GetEnu2Cce()!.Value;
            break;

          case CameraReferenceFrame.Orbit:
            // "standard" orbit camera has X down.
            // Flip the X so orbit can look "with" the orbit.
            rot = doubleQuat.Concatenate(
                doubleQuat.CreateFromAxisAngle(double3.UnitX, Math.PI),
                vehicle.GetLvlh2Cce()!.Value
            );
            break;

          case CameraReferenceFrame.Parent:
            rot = GetCarousel2Cce(vehicle);
            break;

          case CameraReferenceFrame.Stars:
            rot = doubleQuat.Identity;
            break;

          case CameraReferenceFrame.Chase:
            // Flip the X so chase can look "backwards"
            rot = doubleQuat.Concatenate(
                doubleQuat.CreateFromAxisAngle(double3.UnitX, Math.PI),
                vehicle.Body2Cce
            );
            break;
          // Poles here, and any frame not listed for a Celestial, keep the identity set at the
          // start.
          case CameraReferenceFrame.Poles:
            break;
        }

        break;

      case Celestial celestial:
        switch (referenceFrame)
        {
          case CameraReferenceFrame.Surface:
            rot = celestial.GetCcf2Cce();
            break;

          case CameraReferenceFrame.Parent:
            rot = GetCarousel2Cce(celestial);
            break;

          case CameraReferenceFrame.Poles:
            rot = celestial.GetCci2Cce();
            break;

          case CameraReferenceFrame.Stars:
            rot = doubleQuat.Identity;
            break;
        }

        break;

      case VehicleEditingSpace space:
        // An editing space ignores the reference frame and always combines its Asmb2Ecl rotation
        // with a half turn about X.
        rot = doubleQuat.Concatenate(
            doubleQuat.CreateFromAxisAngle(double3.UnitX, Math.PI),
            space.Asmb2Ecl
        );
        break;

      default:
        rot = doubleQuat.Identity;
        break;
    }

    return rot;
  }

  private doubleQuat GetCarousel2Cce(IOrbiter celestial)
  {
    var cbodyCci2Cce = celestial.Orbit.Parent.GetCci2Cce();
    var posInCbody = Double3Ex.Transform(celestial.Orbit.StateVectors.PositionCci, cbodyCci2Cce);
    var velInCbody = Double3Ex.Transform(celestial.Orbit.StateVectors.VelocityCci, cbodyCci2Cce);
    var hInCbody = double3.Cross(posInCbody, velInCbody);
    var oldDist = posInCbody.Length();
    var newDist = hInCbody.Length();

    // Returns identity when the orbiter sits at the parent's centre or moves purely radially,
    // since the basis below needs non-zero position and angular momentum.
    if (MathEx.IsNearlyZero(oldDist) || MathEx.IsNearlyZero(newDist))
      return doubleQuat.Identity;

    var vbody = -posInCbody / oldDist;
    var wbody = hInCbody / newDist;
    var ubody = Double3Ex.Normalized(double3.Cross(wbody, vbody));
    // Rows are v (toward the parent), u and w (orbit normal). Example: position (1, 0, 0) and
    // velocity (0, 1, 0) give v = (-1, 0, 0), w = (0, 0, 1) and u = w × v = (0, -1, 0).
    var rot = doubleQuat.CreateFromRotationMatrix(
            new double4x4(
                vbody.X, vbody.Y, vbody.Z, 0,
                ubody.X, ubody.Y, ubody.Z, 0,
                wbody.X, wbody.Y, wbody.Z, 0,
                0, 0, 0, 1
            )
            );

    return rot;
  }

  public override bool OnKey(GlfwKeyEvent keyEvent)
  {
    return false;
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

  public override void OnSwitchOn(CameraMode lastMode)
  {
    TimedAlert.Create($"Fixed Camera", Ellatix.Numerics.Color.Yellow, 3.0);
  }
}
