/*
 * Computes where a grabbed part's root should sit, and how it should be oriented, for three kinds
 * of snap: face or connector mate, connector stack, and seating from a surface. Each seat method
 * takes one input record and builds a rotation, mostly from VehicleEditor mount helpers combined
 * with the safe and root rotations. It then translates the root so that a chosen part-space point
 * lands on the snap target, and returns the result as a Pose.
 */
using System;
using Ellatix.Numerics;

namespace DORDEREN
{
    /// <summary>
    /// Pure snap-pose computations, independent of the editor state.
    /// </summary>
    internal static class EditorSnapMath
    {
        /// <summary>
        /// Applied row-wise: scale, then rotation, then translation.
        /// </summary>
        internal static double4x4 MatrixAsmb2ParentAsmb(double3 scale, doubleQuat rotation, double3 position) =>
            double4x4.CreateScale(scale) * double4x4.CreateFromQuaternion(rotation) * double4x4.CreateTranslation(position);

        /// <summary>
        /// Where a connector's origin world (parent) position lands for a given part placement. Two
        /// connectors share a world position when their part poses yield the same value here.
        /// </summary>
        internal static double3 ConnectorPositionParentAsmb(double3 partPosition, doubleQuat partRotation, double3 connectorPositionPartAsmb) =>
            partPosition + Double3Ex.Transform(connectorPositionPartAsmb, partRotation);

        /// <summary>
        /// Result of every seat method: the root's new position and rotation.
        /// </summary>
        internal readonly record struct Pose(double3 Position, doubleQuat Rotation);

        /// <summary>
        /// Everything SeatFaceSnap reads; it holds no editor state, so callers must gather it
        /// first.
        /// </summary>
        internal readonly record struct FaceSnapInput(
            double3 RootPosition,
            doubleQuat RootRotation,
            doubleQuat EffectiveSafeRotation,
            double3 Scale,
            (double3 min, double3 max) BoundsPartAsmb,
            double3 AlignDirectionPartAsmb,
            double3 SnapPositionParentAsmb,
            double3 SnapNormalParentAsmb,
            doubleQuat VehicleAsmb2ParentAsmb,
            double3 SnapFromPartAsmb,
            bool ConnectorSnap,
            bool RotationSnapping,
            doubleQuat SnapToParentAsmb2VehicleAsmb,
            double3 SnapToParentPositionParentAsmb);

        /// <summary>
        /// Inputs for SeatStack: the grabbed connector in part space and the target connector in
        /// vehicle space.
        /// </summary>
        internal readonly record struct StackSeatInput(
            double3 RootPosition,
            doubleQuat RootRotation,
            doubleQuat RootSafeRotation,
            doubleQuat GrabbedUserRotation,
            double3 GrabbedConnectorPositionPartAsmb,
            doubleQuat GrabbedConnectorAsmb2PartAsmb,
            double3 OtherConnectorPositionVehicleAsmb,
            doubleQuat OtherConnectorAsmb2VehicleAsmb);

        /// <summary>
        /// Inputs for SeatFromSurface; only the bounds' max Z is needed, as the attach point.
        /// </summary>
        internal readonly record struct FromSurfaceSeatInput(
            double3 RootPosition,
            doubleQuat RootRotation,
            doubleQuat EffectiveSafeRotation,
            double3 Scale,
            double BoundsMaxZ,
            doubleQuat VehicleAsmb2ParentAsmb,
            double3 OtherConnectorPositionVehicleAsmb,
            doubleQuat OtherConnectorAsmb2VehicleAsmb,
            doubleQuat OtherPartAsmb2VehicleAsmb);

        /// <summary>Pose for the face / connector-to-connector ("mate") snap types.</summary>
        internal static Pose SeatFaceSnap(in FaceSnapInput input)
        {
            double3 snapNormalParentAsmb = input.SnapNormalParentAsmb;
            double3 rootPosition = input.RootPosition;
            // Rotation that aligns the part's align direction with the snap normal.
            doubleQuat mountRotation = VehicleEditor.ComputeMountQuat(input.AlignDirectionPartAsmb, snapNormalParentAsmb, input.SnapToParentAsmb2VehicleAsmb, input.VehicleAsmb2ParentAsmb);
            // For unit quaternions the inverse root and root cancel, so this is mountRotation *
            // EffectiveSafeRotation; the normalizations absorb drift.
            doubleQuat rotation = QuaternionEx.NormalizeOrIdentity(QuaternionEx.NormalizeOrIdentity(mountRotation * input.EffectiveSafeRotation * doubleQuat.Inverse(input.RootRotation)) * input.RootRotation);
            // Finds where the part's snap-from point falls under the new rotation and scale at the
            // current root; the next line moves the root so that point lands exactly on the snap
            // position (a point at (1,0,0) with the target at (3,0,0) shifts the root by +2 in X).
            double3 snapFromParentAsmb = Double3Ex.Transform(input.SnapFromPartAsmb, MatrixAsmb2ParentAsmb(input.Scale, rotation, rootPosition));
            rootPosition += input.SnapPositionParentAsmb - snapFromParentAsmb;
            // Depth correction applies to face snaps only; connector snaps keep the exact point
            // match.
            if (!input.ConnectorSnap)
            {
                (double3 min, double3 max) boundsPartAsmb = input.BoundsPartAsmb;
                double snappedDepth = 0.0;
                double mountedDepth = 0.0;
                // Visits the eight bounding-box corners; bit 0 picks X, bit 1 Y and bit 2 Z from
                // max instead of min, so i = 5 gives (max.X, min.Y, max.Z).
                for (int i = 0; i < 8; i++)
                {
                    double3 corner = new double3(((i & 1) == 0) ? boundsPartAsmb.min.X : boundsPartAsmb.max.X, ((i & 2) == 0) ? boundsPartAsmb.min.Y : boundsPartAsmb.max.Y, ((i & 4) == 0) ? boundsPartAsmb.min.Z : boundsPartAsmb.max.Z);
                    // Vector from the corner to the snap-from point, scaled so depths are in
                    // parent units.
                    double3 cornerPartToSnappedPos = (input.SnapFromPartAsmb - corner) * input.Scale;
                    // Each depth is the largest corner projection behind the snap point along the
                    // normal, with and without the safe rotation; both start at 0, so only
                    // positive depths count.
                    snappedDepth = Math.Max(snappedDepth, double3.Dot(Double3Ex.Transform(cornerPartToSnappedPos, rotation), snapNormalParentAsmb));
                    mountedDepth = Math.Max(mountedDepth, double3.Dot(Double3Ex.Transform(cornerPartToSnappedPos, mountRotation), snapNormalParentAsmb));
                }

                // If the safe rotation sinks the box deeper than the bare mount does, the root
                // moves out along the normal by the difference; it is never pulled in.
                double depthCorrection = snappedDepth - mountedDepth;
                if (depthCorrection > 1E-9)
                {
                    rootPosition += snapNormalParentAsmb * depthCorrection;
                }
            }

            if (!input.RotationSnapping)
            {
                return new Pose(rootPosition, rotation);
            }

            // The axis is the snap-to parent's local X. The root's offset from that parent's
            // position splits into an axial part and a radial part.
            double3 axis = Double3Ex.NormalizeOrZero(Double3Ex.Transform(double3.UnitX, input.SnapToParentAsmb2VehicleAsmb));
            double3 snapToParentPositionParentAsmb = input.SnapToParentPositionParentAsmb;
            double3 offset = rootPosition - snapToParentPositionParentAsmb;
            double axialOffset = double3.Dot(offset, axis);
            double3 radialOffset = offset - axis * axialOffset;
            double radialLength = radialOffset.Length();
            // A root lying on the axis has no angle to snap, so the pose is returned unchanged.
            if (radialLength <= 1E-10)
            {
                return new Pose(rootPosition, rotation);
            }

            // A reference direction perpendicular to the axis, taken from the parent's Y; if Y
            // projects to almost nothing, the parent's Z is used instead.
            double3 basisY = Double3Ex.NormalizeOrZero(Double3Ex.Transform(double3.UnitY, input.SnapToParentAsmb2VehicleAsmb));
            basisY = Double3Ex.NormalizeOrZero(basisY - double3.Dot(basisY, axis) * axis);
            if (basisY.LengthSquared() < 1E-10)
            {
                basisY = Double3Ex.NormalizeOrZero(Double3Ex.Transform(double3.UnitZ, input.SnapToParentAsmb2VehicleAsmb));
                basisY = Double3Ex.NormalizeOrZero(basisY - double3.Dot(basisY, axis) * axis);
            }

            // Completes a right-handed frame (axis, basisY, basisZ) for measuring the angle around
            // the axis.
            double3 basisZ = Double3Ex.NormalizeOrZero(double3.Cross(axis, basisY));
            double3 radialDirection = radialOffset / radialLength;
            // Angle of the radial offset in the basisY/basisZ plane, in (-π, π].
            double angle = Math.Atan2(double3.Dot(radialDirection, basisZ), double3.Dot(radialDirection, basisY));
            // Rounds to 15° (π/12) steps: 0.3 rad / 0.2618 ≈ 1.146 rounds to 1, giving a snapped
            // angle of 0.2618 and an angleDelta of about -0.038.
            double snappedAngle = Math.Round((angle / (Math.PI / 12.0))) * (Math.PI / 12.0);
            double angleDelta = snappedAngle - angle;
            // Rotates both the root offset and the part rotation about the axis through the parent
            // position, so the part orbits to the snapped angle.
            if (Math.Abs(angleDelta) > 1E-10)
            {
                doubleQuat snapRotation = doubleQuat.CreateFromAxisAngle(axis, angleDelta);
                rootPosition = snapToParentPositionParentAsmb + Double3Ex.Transform(offset, snapRotation);
                rotation = QuaternionEx.NormalizeOrIdentity(snapRotation * rotation);
            }

            // Unit radial direction at the snapped angle.
            double3 snappedRadialDirection = Double3Ex.NormalizeOrZero(basisY * Math.Cos(snappedAngle) + basisZ * Math.Sin(snappedAngle));
            double3 snapOffset = input.SnapPositionParentAsmb - snapToParentPositionParentAsmb;
            double snapAxial = double3.Dot(snapOffset, axis);
            double3 snapRadial = snapOffset - axis * snapAxial;
            double snapRadialLength = snapRadial.Length();
            // The corrected normal keeps the original axial component but turns its radial part
            // toward the snapped direction; with normalAxial = 0 it equals snappedRadialDirection.
            double normalAxial = double3.Dot(snapNormalParentAsmb, axis);
            double normalRadial = Math.Sqrt(Math.Max(0.0, 1.0 - normalAxial * normalAxial));
            double3 correctedNormal = Double3Ex.NormalizeOrZero(axis * normalAxial + snappedRadialDirection * normalRadial);
            // Re-mounting is done only for mostly radial normals (|axial| < 0.5) with the snap
            // point off the axis; otherwise, or if a value is NaN, the orbited pose stands.
            if (!(Math.Abs(normalAxial) < 0.5) || !(snapRadialLength > 1E-06))
            {
                return new Pose(rootPosition, rotation);
            }

            // The correction is the rotation that takes the current rotation to a fresh mount
            // against the corrected normal.
            doubleQuat correction = QuaternionEx.NormalizeOrIdentity(VehicleEditor.ComputeMountQuat(input.AlignDirectionPartAsmb, correctedNormal, input.SnapToParentAsmb2VehicleAsmb, input.VehicleAsmb2ParentAsmb) * input.EffectiveSafeRotation * doubleQuat.Inverse(rotation));
            // Rotating about the snap-from point keeps that point fixed, so the pivot is still
            // where it lands afterwards.
            double3 pivot = Double3Ex.Transform(input.SnapFromPartAsmb, MatrixAsmb2ParentAsmb(input.Scale, rotation, rootPosition));
            rotation = QuaternionEx.NormalizeOrIdentity(correction * rotation);
            rootPosition = pivot + Double3Ex.Transform(rootPosition - pivot, correction);
            // The target keeps the snap point's axial and radial distances but sits at the snapped
            // angle; the root shifts by target minus pivot.
            double3 target = snapToParentPositionParentAsmb + axis * snapAxial + snappedRadialDirection * snapRadialLength;
            rootPosition += target - pivot;
            return new Pose(rootPosition, rotation);
        }

        /// <summary>Pose for the "stack" / seat-on-target snap (mating a connector pair).</summary>
        internal static Pose SeatStack(in StackSeatInput input)
        {
            // The grabbed connector's axis, expressed in part space.
            double3 axis = Double3Ex.Transform(double3.UnitX, input.GrabbedConnectorAsmb2PartAsmb);
            // Keeps only the user's spin about the connector axis, measured in the safe-rotation
            // frame, so the other components of the user rotation are dropped.
            doubleQuat twist = QuaternionEx.GetTwistAboutAxis(doubleQuat.Inverse(input.RootSafeRotation) * input.GrabbedUserRotation * input.RootSafeRotation, axis);
            // Orients the grabbed connector to mate the other connector, then reapplies the kept
            // twist.
            doubleQuat rotation = QuaternionEx.NormalizeOrIdentity(VehicleEditor.ComputeMatedConnectorRotation(input.OtherConnectorAsmb2VehicleAsmb) * doubleQuat.Inverse(input.GrabbedConnectorAsmb2PartAsmb) * twist * doubleQuat.Inverse(input.RootRotation)) * input.RootRotation;
            // Moves the root so the grabbed connector lands on the other connector's position;
            // scale is not applied here.
            double3 connectorPosition = ConnectorPositionParentAsmb(input.RootPosition, rotation, input.GrabbedConnectorPositionPartAsmb);
            return new Pose(input.RootPosition - (connectorPosition - input.OtherConnectorPositionVehicleAsmb), rotation);
        }

        /// <summary>Pose for the "from surface" seat.</summary>
        internal static Pose SeatFromSurface(in FromSurfaceSeatInput input)
        {
            // The other connector's X axis, first in vehicle space and then in parent space.
            double3 connectorAxis = Double3Ex.NormalizeOrZero(Double3Ex.Transform(Double3Ex.NormalizeOrZero(Double3Ex.Transform(double3.UnitX, input.OtherConnectorAsmb2VehicleAsmb)), input.VehicleAsmb2ParentAsmb));
            // The attach point is on the part's Z axis at the top of its bounds.
            double3 attachPointPartAsmb = new double3(0.0, 0.0, input.BoundsMaxZ);
            // Mounts the part so its -Z faces along the connector axis, with the safe rotation
            // applied.
            doubleQuat rotation = QuaternionEx.NormalizeOrIdentity(QuaternionEx.NormalizeOrIdentity(VehicleEditor.ComputeMountQuat(new double3(0.0, 0.0, -1.0), connectorAxis, input.OtherPartAsmb2VehicleAsmb, input.VehicleAsmb2ParentAsmb) * input.EffectiveSafeRotation * doubleQuat.Inverse(input.RootRotation)) * input.RootRotation);
            // Translates the root so the scaled and rotated attach point coincides with the other
            // connector's position.
            double3 attachPointParentAsmb = Double3Ex.Transform(attachPointPartAsmb, MatrixAsmb2ParentAsmb(input.Scale, rotation, input.RootPosition));
            return new Pose(input.RootPosition - (attachPointParentAsmb - input.OtherConnectorPositionVehicleAsmb), rotation);
        }
    }
}
