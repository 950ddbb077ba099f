/*
 * Turns mouse clicks and per-frame cursor movement into edits of vehicle parts through three
 * gizmos: translate, rotate and scale. OnMouseButton decides what a click means: grabbing a gizmo
 * handle, ending a drag, duplicating a part, pairing fuel lines, selecting a part, picking up or
 * dropping a part, or toggling a context menu. Each frame the Update*Gizmo methods lay out the
 * handle segments around the selected part. While a handle is held, UpdateSelected turns the
 * cursor's near-plane movement into translation along an axis, rotation about the part's
 * connection pivot, or a quantized uniform scale. Translation and rotation also move every part
 * below the edited one. All three edits are mirrored onto symmetry counterparts. A press on a
 * handle resets the shared drag state (_rotationSnap* and _scaleDragRaw), and the drag updates
 * then build on it.
 */
using System;
using Ellatix.GlfwApi;
using Ellatix.Numerics;

namespace DORDEREN;

public partial class VehicleEditor : IDisposable
{
    /// <summary>
    /// Recomputes the grabbed part's Asmb2ParentAsmbSafe with its mount orientation and user rotation taken back
    /// out, and carries the same correction into the safe pose of every part below it.
    /// </summary>
    private void RecoverGrabbedUserRotation(Part grabbedPart)
    {
        // When the mated-connector path succeeds, it has set the pose itself, so the mount-based
        // correction below is skipped. When no mount quaternion can be computed, the method
        // returns and leaves the safe poses untouched.
        if (TryRecoverMatedConnectorTwist(grabbedPart))
            return;

        if (!TryComputeAttachedMountQuat(grabbedPart, out var mountQuat))
            return;

        var inverseMount = doubleQuat.Inverse(mountQuat);
        var inverseUserRotation = doubleQuat.Inverse(grabbedPart.GrabbedUserRotation);
        // Composed so the mount orientation is undone first and the user rotation second, the same
        // order the loop uses when it transforms child position offsets.
        var deltaRotation = inverseUserRotation * inverseMount;

        // Only the Safe copy is written; the live Asmb2ParentAsmb keeps the pose the part has
        // while held.
        grabbedPart.Asmb2ParentAsmbSafe = QuaternionEx.NormalizeOrIdentity(deltaRotation * grabbedPart.Asmb2ParentAsmb);

        var iterator = new PartTreeChildrenIterator(grabbedPart);

        while (iterator.GetNextNode() is { } child)
        {
            child.Asmb2ParentAsmbSafe =
                QuaternionEx.NormalizeOrIdentity(deltaRotation * child.Asmb2ParentAsmb);

            // Children are turned about the grabbed part's position, which itself stays put: each
            // offset from it is corrected and then added back.
            var positionOffset = child.PositionParentAsmb - grabbedPart.PositionParentAsmb;
            child.PositionParentAsmbSafe = grabbedPart.PositionParentAsmb +
                                           Double3Ex.Transform(Double3Ex.Transform(positionOffset, inverseMount),
                                               inverseUserRotation);
        }
    }

    /// <summary>
    /// Returns true when the click was handled here. The order of the left-release branches sets
    /// priority: ending a gizmo drag, then Alt-duplicate, fuel-link click, pending fuel-line
    /// pairing, select-in-gizmo-mode, and finally pick-up or drop.
    /// </summary>
    public bool OnMouseButton(GlfwWindow window, GlfwMouseButton button, GlfwButtonAction action, GlfwModifier mods)
    {
        // While free-looking, the left button only reaches the editor to drop a part that is held.
        if (button == GlfwMouseButton.Left && IsFreeCameraLooking && Highlighted is not { Grabbed: true })
            return false;

        // The press starts the drag and resets the snap state. It seeds _scaleDragRaw with the
        // selected part's current uniform scale, or 1 with no selection, so a scale drag continues
        // from where the part already is.
        if (button == GlfwMouseButton.Left && action == GlfwButtonAction.Press
            && HighlightedGizmo != null && !GizmoGrabbed)
        {
            GizmoGrabbed = true;
            _rotationSnapAccumulator = 0d;
            _rotationSnapAligned = false;
            _scaleDragRaw = Selected != null ? new ScaleFactors(Selected.Scale).Scale : 1d;
            return true;
        }

        if (button == GlfwMouseButton.Left && action == GlfwButtonAction.Release)
        {
            if (GizmoGrabbed)
            {
                // The expensive refresh after a scale drag runs once, on release, rather than on
                // every frame of the drag.
                var wasScaling = ReferenceEquals(HighlightedGizmo, ScaleGizmo);
                GizmoGrabbed = false;

                if (wasScaling && Selected is { } scaledPart)
                {
                    var tanksChanged = false;
                    // The non-short-circuit |= makes every part refresh its tanks, while one
                    // reported change is enough to rebuild the resource managers.
                    ForEachPartWithSymmetry(scaledPart, part => tanksChanged |= part.RefreshTankContents());
                    if (tanksChanged)
                        scaledPart.Tree.RecreateResourceManagers();
                    scaledPart.Tree.RecomputeAllDerivedData();
                    scaledPart.Tree.PerformanceSequences.SetDirty();
                }

                return true;
            }

            if ((mods & GlfwModifier.Alt) != 0 && HighlightedGizmo == null && Highlighted is { Grabbed: false })
            {
                DuplicateHighlightedPart();
                return true;
            }

            if (TryHandleFuelLinkClick())
                return true;

            // While a first fuel-line end is pending, a release on a different part tries to
            // finish the pair. A release on the same part keeps the pairing pending, and a release
            // on empty space cancels it. Every case consumes the click.
            if (_fuelLinePairFirst != null && HighlightedGizmo == null)
            {
                var pairTarget = Highlighted;
                if (pairTarget != null && !ReferenceEquals(pairTarget, _fuelLinePairFirst))
                    TryCompleteFuelLinePairing(pairTarget);
                else if (Highlighted == null)
                    _fuelLinePairFirst = null;
                return true;
            }

            // With any gizmo mode on, clicking a part only selects it; it is not picked up.
            if (AnyGizmoEnabled && HighlightedGizmo == null && Highlighted != null && !GizmoGrabbed)
            {
                Selected = Highlighted;
                return true;
            }

            if (Highlighted != null)
            {
                // Storing the live pose as safe happens before the toggle, so both pick-up and
                // drop record the pose the part has at this moment.
                StoreLivePoseAsSafe(Highlighted);
                Highlighted.Grabbed = !Highlighted.Grabbed;

                if (Highlighted.Grabbed)
                {
                    Highlighted.Highlighted = false;
                    Highlighted.Selected = false;

                    var deselectIterator = new PartTreeChildrenIterator(Highlighted);
                    while (deselectIterator.GetNextNode() is { } child)
                        child.Selected = false;
                }

                IsChangeStartOrEnd = true;

                // After a pick-up, the held part ends neither highlighted nor selected, while
                // every part below it ends selected.
                var grabbedPart = Highlighted;
                if (grabbedPart.Grabbed)
                {
                    // Runs after StoreLivePoseAsSafe, so when it succeeds it overwrites that safe
                    // rotation with the one that has the user rotation removed.
                    RecoverGrabbedUserRotation(grabbedPart);

                    var selectIterator = new PartTreeChildrenIterator(grabbedPart);
                    while (selectIterator.GetNextNode() is { } child)
                        child.Selected = true;
                }

                return true;
            }
        }

        if (button == GlfwMouseButton.Right && action == GlfwButtonAction.Release)
        {
            var controller = Program.HoveredViewport.GetActiveController();
            // A right release that ends a camera drag is not treated as a click.
            if (controller.IsMouseDrag())
                return false;

            controller.CancelMouseDrag();

            if (Highlighted is { Grabbed: true })
                return false;

            // Toggles the menu. If Remove finds a menu equal to this new one, that menu closes;
            // otherwise the new one is added.
            if (Highlighted?.IsSubPart == false)
            {
                var partMenu = new PartMenu { Part = Highlighted };
                if (!PartMenus.Remove(partMenu))
                    PartMenus.Add(partMenu);
                return true;
            }

            if (Highlighted?.IsSubPart == true)
            {
                var subPartMenu = new SubPartMenu { SubPart = Highlighted };
                if (!SubPartMenus.Remove(subPartMenu))
                    SubPartMenus.Add(subPartMenu);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A part without a tree parent pivots on its own origin. Any other part pivots on its surface
    /// mount point, given in its own assembly frame.
    /// </summary>
    private static double3 GetConnectionPivotLocalOffset(Part part) =>
        part.TreeParent == null ? double3.Zero : part.FindSurfaceMountPointPartAsmb(null);

    /// <summary>
    /// Each segment's local X is its handle axis, because the drag code reads UnitX of Body2Cce.
    /// Segment 0 keeps the gizmo rotation, giving X. Segment 1 is turned 90° about the gizmo's Z,
    /// which carries X onto Y. Segment 2 is turned 90° about −Y, which carries X onto +Z.
    /// </summary>
    public void UpdateTranslateGizmo(in double4x4 matrixVehicleAsmb2Ego, doubleQuat vehicleAsmb2Ego,
        Viewport inViewport, double inDeltaTime)
    {
        if (!TranslateGizmoEnabled || Selected == null)
            return;

        var camera = inViewport.GetCamera();
        doubleQuat gizmoRotation;
        var showDepthAxis = true;

        // Unlocked, the gizmo follows either the vehicle assembly frame or the part's own frame.
        // Locked with no target, it follows the camera. Locked with a target, it follows that
        // part's frame.
        if (!TranslateGizmoLocked)
        {
            gizmoRotation = GizmoIsASMBFrame ? vehicleAsmb2Ego : Selected.Asmb2Ego(vehicleAsmb2Ego);
        }
        else if (TranslateLockedSelected == null)
        {
            // Locked to the screen: only the two screen-plane axes.
            gizmoRotation = camera.WorldRotation;
            showDepthAxis = false;
        }
        else
        {
            gizmoRotation = TranslateLockedSelected.Asmb2Ego(vehicleAsmb2Ego);
        }

        var segments = TranslateGizmo.GetSegmentDataByViewport(inViewport);
        var positionEgo = Selected.PositionEgo(in matrixVehicleAsmb2Ego);

        segments[0].PositionEgo = positionEgo;
        segments[0].Body2Cce = gizmoRotation;
        segments[0].Scale = new double3(2d, 2d, 2d);
        segments[0].Color = new double4(1d, 0d, 0d, 0.75);
        segments[0].Active = true;

        segments[1].PositionEgo = positionEgo;
        segments[1].Body2Cce =
            doubleQuat.CreateFromAxisAngle(Double3Ex.Transform(double3.UnitZ, gizmoRotation), Math.PI / 2d) *
            gizmoRotation;
        segments[1].Scale = new double3(2d, 2d, 2d);
        segments[1].Color = new double4(0d, 1d, 0d, 0.75);
        segments[1].Active = true;

        if (showDepthAxis)
        {
            segments[2].PositionEgo = positionEgo;
            segments[2].Body2Cce =
                doubleQuat.CreateFromAxisAngle(Double3Ex.Transform(-double3.UnitY, gizmoRotation), Math.PI / 2d) *
                gizmoRotation;
            segments[2].Scale = new double3(2d, 2d, 2d);
            segments[2].Color = new double4(0d, 0d, 1d, 0.75);
            segments[2].Active = true;
        }
        else
        {
            segments[2].Active = false;
        }

        // The highlighted segment's color is blended halfway toward GIZMO_HIGHLIGHT; the red axis
        // (1,0,0,0.75), for example, moves half the distance to that color.
        if (ReferenceEquals(HighlightedGizmo, TranslateGizmo))
            segments[HighlightedGizmoSegmentIndex].Color =
                double4.Lerp(segments[HighlightedGizmoSegmentIndex].Color, GIZMO_HIGHLIGHT, 0.5);
    }

    public void UpdateRotationGizmo(in double4x4 matrixVehicleAsmb2Ego, doubleQuat vehicleAsmb2Ego,
        Viewport inViewport, double inDeltaTime)
    {
        // Either the axis rings or the screen-space ring alone is enough to lay out this gizmo.
        if (!(RotationGizmoEnabled || ScreenSpaceRotationEnabled) || Selected == null)
            return;

        var camera = inViewport.GetCamera();
        var segments = RotationGizmo.GetSegmentDataByViewport(inViewport);
        var pivotOffset = GetConnectionPivotLocalOffset(Selected);
        // The rings are centred on the connection pivot rather than the part origin, the same
        // pivot UpdateSelectedRotation turns about.
        var pivotParentAsmb = Selected.PositionParentAsmb + Double3Ex.Transform(pivotOffset, Selected.Asmb2ParentAsmb);
        var pivotEgo = Double3Ex.Transform(pivotParentAsmb, matrixVehicleAsmb2Ego);
        var gizmoRotation = GizmoIsASMBFrame ? vehicleAsmb2Ego : Selected.Asmb2Ego(vehicleAsmb2Ego);

        if (RotationGizmoEnabled)
        {
            // Rings seen almost edge-on are hidden.
            segments[0].PositionEgo = pivotEgo;
            segments[0].Body2Cce = gizmoRotation;
            segments[0].Scale = new double3(2d, 2d, 2d);
            segments[0].Color = new double4(1d, 0d, 0d, 0.75);
            // Each ring's normal is its local Y. The unit normal is dotted with the unnormalized
            // pivot position, so the test also scales with distance: at distance 10, a ring stays
            // visible while |cos| of the angle between its normal and the position is at least
            // 0.015.
            var ringNormal = Double3Ex.NormalizeOrZero(Double3Ex.Transform(double3.UnitY, segments[0].Body2Cce));
            var facing = Math.Abs(double3.Dot(ringNormal, segments[0].PositionEgo));
            segments[0].Active = facing >= 0.15;

            segments[1].PositionEgo = pivotEgo;
            segments[1].Body2Cce =
                doubleQuat.CreateFromAxisAngle(Double3Ex.Transform(-double3.UnitZ, gizmoRotation), Math.PI / 2d) *
                gizmoRotation;
            segments[1].Scale = new double3(2d, 2d, 2d);
            segments[1].Color = new double4(0d, 1d, 0d, 0.75);
            ringNormal = Double3Ex.NormalizeOrZero(Double3Ex.Transform(double3.UnitY, segments[1].Body2Cce));
            facing = Math.Abs(double3.Dot(ringNormal, segments[1].PositionEgo));
            segments[1].Active = facing >= 0.15;

            segments[2].PositionEgo = pivotEgo;
            segments[2].Body2Cce =
                doubleQuat.CreateFromAxisAngle(Double3Ex.Transform(-double3.UnitY, gizmoRotation), Math.PI / 2d) *
                gizmoRotation;
            segments[2].Scale = new double3(2d, 2d, 2d);
            segments[2].Color = new double4(0d, 0d, 1d, 0.75);
            ringNormal = Double3Ex.NormalizeOrZero(Double3Ex.Transform(double3.UnitY, segments[2].Body2Cce));
            facing = Math.Abs(double3.Dot(ringNormal, segments[2].PositionEgo));
            segments[2].Active = facing >= 0.15;
        }

        if (ScreenSpaceRotationEnabled)
        {
            segments[3].PositionEgo = pivotEgo;
            // The screen-space ring is built from the camera rotation turned 90° about the
            // camera's up. Its scale of 2.1 places it just outside the axis rings of scale 2.
            segments[3].Body2Cce = doubleQuat.CreateFromAxisAngle(camera.GetUpEcl(), Math.PI / 2d) * camera.WorldRotation;
            segments[3].Scale = new double3(2.1, 2.1, 2.1);
            segments[3].Color = new double4(0.36, 0.36, 0.36, 0.75);
            segments[3].Active = true;
        }

        if (ReferenceEquals(HighlightedGizmo, RotationGizmo))
            segments[HighlightedGizmoSegmentIndex].Color =
                double4.Lerp(segments[HighlightedGizmoSegmentIndex].Color, GIZMO_HIGHLIGHT, 0.5);
    }

    public void UpdateScaleGizmo(in double4x4 matrixVehicleAsmb2Ego, doubleQuat vehicleAsmb2Ego,
        Viewport inViewport, double inDeltaTime)
    {
        if (!ScaleGizmoEnabled || Selected == null)
            return;

        // The scale gizmo always uses the part's own frame and ignores the lock and assembly-frame
        // options.
        var gizmoRotation = Selected.Asmb2Ego(vehicleAsmb2Ego);
        var segments = ScaleGizmo.GetSegmentDataByViewport(inViewport);
        var positionEgo = Selected.PositionEgo(in matrixVehicleAsmb2Ego);

        segments[0].PositionEgo = positionEgo;
        segments[0].Body2Cce = gizmoRotation;
        segments[0].Scale = new double3(2d, 2d, 2d);
        segments[0].Color = new double4(1d, 0d, 0d, 0.75);
        segments[0].Active = true;

        segments[1].PositionEgo = positionEgo;
        segments[1].Body2Cce =
            doubleQuat.CreateFromAxisAngle(Double3Ex.Transform(double3.UnitZ, gizmoRotation), Math.PI / 2d) *
            gizmoRotation;
        segments[1].Scale = new double3(2d, 2d, 2d);
        segments[1].Color = new double4(0d, 1d, 0d, 0.75);
        segments[1].Active = true;

        segments[2].PositionEgo = positionEgo;
        segments[2].Body2Cce =
            doubleQuat.CreateFromAxisAngle(Double3Ex.Transform(-double3.UnitY, gizmoRotation), Math.PI / 2d) *
            gizmoRotation;
        segments[2].Scale = new double3(2d, 2d, 2d);
        segments[2].Color = new double4(0d, 0d, 1d, 0.75);
        segments[2].Active = true;

        if (ReferenceEquals(HighlightedGizmo, ScaleGizmo))
            segments[HighlightedGizmoSegmentIndex].Color =
                double4.Lerp(segments[HighlightedGizmoSegmentIndex].Color, GIZMO_HIGHLIGHT, 0.5);
    }

    public void UpdateSelected(in double4x4 matrixVehicleAsmb2Ego, doubleQuat vehicleAsmb2Ego, Viewport inViewport,
        double inDeltaTime)
    {
        // Runs only while a handle is held. The fuel-node gizmo is dispatched before the check on
        // Selected.
        if (HighlightedGizmo == null || !GizmoGrabbed)
            return;

        if (ReferenceEquals(HighlightedGizmo, FuelNodeGizmo))
        {
            UpdateSelectedFuelNode(in matrixVehicleAsmb2Ego, inViewport);
            return;
        }

        if (Selected == null)
            return;

        if (ReferenceEquals(HighlightedGizmo, TranslateGizmo))
            UpdateSelectedTranslate(in matrixVehicleAsmb2Ego, inViewport);
        else if (ReferenceEquals(HighlightedGizmo, RotationGizmo))
            UpdateSelectedRotation(vehicleAsmb2Ego, inViewport);
        else if (ReferenceEquals(HighlightedGizmo, ScaleGizmo))
            UpdateSelectedScale(in matrixVehicleAsmb2Ego, inViewport);
    }

    private void UpdateSelectedTranslate(in double4x4 matrixVehicleAsmb2Ego, Viewport inViewport)
    {
        var camera = inViewport.GetCamera();
        // The cursor positions from the last and current frame become points on the camera's near
        // plane in ego space; their difference is the drag for this frame.
        var lastCursorNear = camera.ScreenToEgoNearPlane(CursorPositionScreenLastFrame);
        var nearDistance = lastCursorNear.Length();
        var cursorNear = camera.ScreenToEgoNearPlane(CursorPositionScreen);
        var cursorDelta = cursorNear - lastCursorNear;

        if (Double3Ex.NormalizeOrZero(cursorDelta).Length().Equals(0d))
            return;

        var segments = TranslateGizmo.GetSegmentDataByViewport(inViewport);
        // The handle axis is the held segment's local X, matching the layout in
        // UpdateTranslateGizmo.
        var axis = Double3Ex.NormalizeOrZero(
            Double3Ex.Transform(double3.UnitX, segments[HighlightedGizmoSegmentIndex].Body2Cce));
        if (axis.Length() == 0d)
            return;

        // Project the cursor move onto the axis and scale it from the near plane out to the part's distance.
        var axisDelta = double3.Dot(cursorDelta, axis) * axis;
        var selectedEgo = Selected.PositionEgo(in matrixVehicleAsmb2Ego);
        var selectedDistance = selectedEgo.Length();
        // Turns near-plane movement into movement at the part's depth. With the near point 0.1
        // away and the part 20 away, the factor is 200, so a 0.001 cursor shift moves the part
        // 0.2.
        var depthScale = selectedDistance / nearDistance;
        var targetEgo = selectedEgo + axisDelta * depthScale;
        // The target is brought back into the parent's assembly frame, because that frame is where
        // PositionParentAsmb is stored.
        double4x4.Invert(Selected.MatrixParentAsmb2Ego(in matrixVehicleAsmb2Ego), out var egoToParentAsmb);
        var targetParentAsmb = Double3Ex.Transform(targetEgo, egoToParentAsmb);
        // The same parent-frame offset moves every descendant, and their safe positions are set
        // equal to the live ones.
        var offset = targetParentAsmb - Selected.PositionParentAsmb;
        Selected.PositionParentAsmb = targetParentAsmb;

        var iterator = new PartTreeChildrenIterator(Selected);
        while (iterator.GetNextNode() is { } child)
        {
            child.PositionParentAsmb += offset;
            child.PositionParentAsmbSafe = child.PositionParentAsmb;
        }

        if (Selected.SymmetryLink is not { } link)
            return;

        foreach (var symmetry in link.Symmetries)
        {
            foreach (var other in symmetry.Parts)
            {
                if (ReferenceEquals(Selected, other))
                    continue;

                // A counterpart moves by the offset turned through the symmetry rotation between
                // the two parts, so mirrored copies move in their own direction; their descendants
                // follow by the same amount.
                var symmetryRotation = link.GetSymmetryRotationRelativeTo(other, Selected);
                var otherOffset = Double3Ex.Transform(offset, symmetryRotation);
                other.PositionParentAsmb += otherOffset;
                other.PositionParentAsmbSafe = other.PositionParentAsmb;

                var otherIterator = new PartTreeChildrenIterator(other);
                while (otherIterator.GetNextNode() is { } otherChild)
                {
                    otherChild.PositionParentAsmb += otherOffset;
                    otherChild.PositionParentAsmbSafe = otherChild.PositionParentAsmb;
                }
            }
        }
    }

    private void UpdateSelectedRotation(doubleQuat vehicleAsmb2Ego, Viewport inViewport)
    {
        var camera = inViewport.GetCamera();
        var lastCursorNear = camera.ScreenToEgoNearPlane(CursorPositionScreenLastFrame);
        var cursorNear = camera.ScreenToEgoNearPlane(CursorPositionScreen);
        var cursorDelta = cursorNear - lastCursorNear;

        if (Double3Ex.NormalizeOrZero(cursorDelta).Length().Equals(0d))
            return;

        var lastLength = lastCursorNear.Length();
        var length = cursorNear.Length();
        // The angle between the two cursor rays, found from their normalized dot product through
        // SafeAcos. It is always non-negative, so the signs below supply the direction.
        var angle = MathEx.SafeAcos(double3.Dot(lastCursorNear, cursorNear) / (lastLength * length));

        var segments = RotationGizmo.GetSegmentDataByViewport(inViewport);
        var segmentRotation = segments[HighlightedGizmoSegmentIndex].Body2Cce;
        var axisEgo = Double3Ex.NormalizeOrZero(Double3Ex.Transform(double3.UnitX, segmentRotation));
        if (axisEgo.Length() == 0d)
            return;

        var gizmoPosition = segments[HighlightedGizmoSegmentIndex].PositionEgo;
        // dragSign tells which way the cursor moved around the gizmo centre. facingSign flips the
        // result according to whether the axis points along or against the cursor ray.
        var tangent = double3.Cross(gizmoPosition, lastCursorNear - gizmoPosition);
        var dragSign = Math.Sign(double3.Dot(cursorDelta, tangent));
        var facingSign = Math.Sign(double3.Dot(axisEgo, lastCursorNear));
        // The axis is taken into the parent's assembly frame, because Asmb2ParentAsmb is stored
        // relative to the parent.
        var axisParentAsmb = Double3Ex.Transform(axisEgo, doubleQuat.Inverse(Selected.ParentAsmb2Ego(vehicleAsmb2Ego)));
        var deltaAngle = angle * dragSign * facingSign;

        if (RotationSnapping)
        {
            // Snap the total twist about the axis, counted from the twist the part had when the drag began.
            if (!_rotationSnapAligned)
            {
                _rotationSnapAligned = true;
                var rotationVector = new double3(Selected.Asmb2ParentAsmb.X, Selected.Asmb2ParentAsmb.Y,
                    Selected.Asmb2ParentAsmb.Z);
                var twistComponent = double3.Dot(rotationVector, axisParentAsmb);
                _rotationSnapInitialTwist = 2d * Math.Atan2(twistComponent, Selected.Asmb2ParentAsmb.W);
                _rotationSnapAccumulator = 0d;
                _rotationSnapAppliedTotal = 0d;
            }

            // The cursor angle counts four times toward the snap. If initial twist plus
            // accumulator reaches 1.6 steps, it rounds to 2 steps. step is the difference from the
            // rotation already applied, so each frame turns the part only by the change.
            _rotationSnapAccumulator += deltaAngle * 4d;
            var snappedTwist = Math.Round((_rotationSnapInitialTwist + _rotationSnapAccumulator) / SNAP_ANGLE) *
                               SNAP_ANGLE;
            var targetTotal = snappedTwist - _rotationSnapInitialTwist;
            var step = targetTotal - _rotationSnapAppliedTotal;
            // With no new snap step reached, the method returns before touching any pose.
            if (Math.Abs(step) < 1e-10)
                return;

            _rotationSnapAppliedTotal += step;
            deltaAngle = step;
        }

        var rotation = doubleQuat.CreateFromAxisAngle(axisParentAsmb, deltaAngle);
        var pivotOffset = GetConnectionPivotLocalOffset(Selected);
        // The pivot is fixed before the part turns, and the position is then recomputed so the
        // pivot stays still. With a pivot offset of (0,1,0) and a half turn about X, the offset
        // becomes (0,−1,0), so the part's origin shifts by 2 along Y.
        var pivot = Selected.PositionParentAsmb + Double3Ex.Transform(pivotOffset, Selected.Asmb2ParentAsmb);
        Selected.Asmb2ParentAsmb = doubleQuat.Multiply(rotation, Selected.Asmb2ParentAsmb);
        Selected.PositionParentAsmb = pivot - Double3Ex.Transform(pivotOffset, Selected.Asmb2ParentAsmb);

        var iterator = new PartTreeChildrenIterator(Selected);
        while (iterator.GetNextNode() is { } child)
        {
            // Descendants turn by the same rotation about the same pivot, in both orientation and
            // position.
            child.Asmb2ParentAsmb = doubleQuat.Multiply(rotation, child.Asmb2ParentAsmb);
            var childOffset = child.PositionParentAsmb - pivot;
            var rotatedOffset = Double3Ex.Transform(childOffset, rotation);
            child.PositionParentAsmb = pivot + rotatedOffset;
        }

        if (Selected.SymmetryLink is not { } link)
            return;

        foreach (var symmetry in link.Symmetries)
        {
            foreach (var other in symmetry.Parts)
            {
                if (ReferenceEquals(Selected, other))
                    continue;

                // Each counterpart turns by the same angle about its mirrored axis, around its own
                // connection pivot rather than the selected part's.
                var symmetryRotation = link.GetSymmetryRotationRelativeTo(other, Selected);
                var otherAxis = Double3Ex.Transform(axisParentAsmb, symmetryRotation);
                var otherRotation = doubleQuat.CreateFromAxisAngle(otherAxis, deltaAngle);
                var otherPivotOffset = GetConnectionPivotLocalOffset(other);
                var otherPivot = other.PositionParentAsmb + Double3Ex.Transform(otherPivotOffset, other.Asmb2ParentAsmb);
                other.Asmb2ParentAsmb = doubleQuat.Multiply(otherRotation, other.Asmb2ParentAsmb);
                other.PositionParentAsmb = otherPivot - Double3Ex.Transform(otherPivotOffset, other.Asmb2ParentAsmb);

                var otherIterator = new PartTreeChildrenIterator(other);
                while (otherIterator.GetNextNode() is { } otherChild)
                {
                    otherChild.Asmb2ParentAsmb = doubleQuat.Multiply(otherRotation, otherChild.Asmb2ParentAsmb);
                    var otherChildOffset = otherChild.PositionParentAsmb - otherPivot;
                    otherChild.PositionParentAsmb = otherPivot + Double3Ex.Transform(otherChildOffset, otherRotation);
                }
            }
        }
    }

    private void UpdateSelectedScale(in double4x4 matrixVehicleAsmb2Ego, Viewport inViewport)
    {
        var camera = inViewport.GetCamera();
        var lastCursorNear = camera.ScreenToEgoNearPlane(CursorPositionScreenLastFrame);
        var nearDistance = lastCursorNear.Length();
        var cursorNear = camera.ScreenToEgoNearPlane(CursorPositionScreen);
        var cursorDelta = cursorNear - lastCursorNear;

        if (Double3Ex.NormalizeOrZero(cursorDelta).Length().Equals(0d))
            return;

        var segments = ScaleGizmo.GetSegmentDataByViewport(inViewport);
        var axis = Double3Ex.NormalizeOrZero(
            Double3Ex.Transform(double3.UnitX, segments[HighlightedGizmoSegmentIndex].Body2Cce));
        if (axis.Length() == 0d)
            return;

        // Movement is measured as in translation. The sign of the move along the axis decides
        // whether the scale grows or shrinks: with the part 10 away and the near point 0.1 away, a
        // 0.002 move along the axis adds 0.2 to the raw scale.
        var axisDelta = double3.Dot(cursorDelta, axis) * axis;
        var selectedEgo = Selected.PositionEgo(in matrixVehicleAsmb2Ego);
        var selectedDistance = selectedEgo.Length();
        var depthScale = selectedDistance / nearDistance;
        var scaledDelta = axisDelta * depthScale;
        var dragAmount = scaledDelta.Length();
        var dragSign = Math.Sign(double3.Dot(cursorDelta, axis));
        var (minScale, maxScale) = ScaleBoundsFor(Selected);

        // The raw scale is kept unquantized between frames, so small movements add up until they
        // cross a quantization step.
        _scaleDragRaw = Math.Clamp(_scaleDragRaw + dragAmount * dragSign, minScale, maxScale);
        var scaled = QuantizeScale(Selected, _scaleDragRaw);
        // When the quantized scale has not changed, the parts are left alone.
        if (scaled.Equals(new ScaleFactors(Selected.Scale).Scale))
            return;

        ForEachPartWithSymmetry(Selected, part =>
        {
            part.Scale = new double3(scaled, scaled, scaled);
            part.RefreshScaleAndReposition();
        });
        // Static mass is refreshed once for the tree, after the part and all its counterparts have
        // been rescaled.
        Selected.Tree.RefreshStaticMass();
    }

    private static (double Min, double Max) ScaleBoundsFor(Part part) =>
        part.IsSubPart ? (MINIMUM_POSITIVE_SCALE, double.PositiveInfinity) : (0.5, 2d);

    private static void ForEachPartWithSymmetry(Part part, Action<Part> action)
    {
        // The action runs on the part first, then on each counterpart once for every time it
        // appears in the link's symmetries, skipping the part itself.
        action(part);

        if (part.SymmetryLink is not { } link)
            return;

        foreach (var symmetry in link.Symmetries)
        {
            foreach (var other in symmetry.Parts)
            {
                if (!ReferenceEquals(other, part))
                    action(other);
            }
        }
    }

    /// <summary>
    ///     Rounds a scale to steps that change the part's largest diameter by a quarter unit, kept within its bounds.
    /// </summary>
    private static double QuantizeScale(Part part, double rawScale)
    {
        var largestDiameter = part.Template.FindLargestDiameter();
        // A part with no positive largest diameter gets the raw scale back unchanged, with neither
        // rounding nor bounds applied.
        if (largestDiameter <= 0d)
            return rawScale;

        // Steps are counted from a scale of 1, so 1 is always reachable. With a diameter of 2, the
        // step is 0.125: raw 1.3 gives 2.4 steps, which rounds to 2, giving 1.25. The bounds 0.5
        // and 2 become −4 and 8 steps.
        var step = 0.25 / largestDiameter;
        var (minScale, maxScale) = ScaleBoundsFor(part);
        var steps = Math.Clamp(Math.Round((rawScale - 1d) / step), Math.Ceiling((minScale - 1d) / step),
            Math.Floor((maxScale - 1d) / step));
        return 1d + steps * step;
    }
}
