/*
 * Moves a grabbed part with the cursor each frame and, when face snapping is on, mounts it onto
 * the nearest surface under the cursor. UpdateHighlighted keeps the part at a fixed depth along
 * the camera forward axis, which scrolling changes. It drags the part's children by the same
 * offset, detaching the part from its tree and marking it FakeTranslucent while it floats, then
 * hands off to HandleSnapping. HandleSnapping ray-casts the other parts, orients the part with
 * ComputeMountQuat, reattaches it if it was floating, nudges it along the surface normal, and can
 * quantize its angle around the target. For new connections it also builds radial or inherited
 * symmetry copies. The grab preview fields (_grabPreviewPart, snap parent, connector index,
 * symmetry settings and _grabPreviewCopies) let mirrored copies follow the part without being
 * rebuilt while it stays snapped to the same parent; CaptureGrabPreview sets this state,
 * DetachGrabPreview breaks it and ClearGrabPreview resets it.
 */
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace DORDEREN
{
    public partial class VehicleEditor : IDisposable
    {
        /// <summary>
        /// Runs once per frame. It returns early when nothing is highlighted or the highlighted
        /// part is not grabbed, but only after any stale grab preview has been dropped.
        /// </summary>
        public void UpdateHighlighted(in double4x4 matrixVehicleAsmb2Ego, doubleQuat vehicleAsmb2Ego, Viewport inViewport, double inDeltaTime)
        {
            // A preview that belongs to another part, or to a released part, is cleared here
            // before the null check, so the GrabPreview flags on mirrored copies are reset even
            // when the highlight is lost.
            if (_grabPreviewPart != null && (!ReferenceEquals(_grabPreviewPart, Highlighted) || !_grabPreviewPart.Grabbed))
            {
                ClearGrabPreview();
            }

            if (Highlighted == null)
            {
                return;
            }

            if (!Highlighted.Grabbed)
            {
                return;
            }

            var camera = inViewport.GetCamera();
            var grabbedPart = Highlighted;
            // The user rotation is applied before the position is read and again after the move
            // below, so the depth and the final pose both use the rotated pose.
            ApplyGrabbedUserRotationToLivePose(Highlighted);

            var cameraForwardEcl = camera.GetForwardEcl();

            var highlightPositionEgo = Highlighted.PositionEgo(in matrixVehicleAsmb2Ego);
            // The depth is the projection of the part's ego position onto the camera forward
            // direction. Keeping it fixed makes the cursor move the part on a plane facing the
            // camera.
            var cursorDistanceScreen = double3.Dot(highlightPositionEgo, cameraForwardEcl);
            var detachedForPreview = false;

            // Scrolling changes the depth by twice the scroll offset; an offset of 0.5 pushes the
            // part 1.0 further away. The depth is clamped to double.Epsilon so it stays positive.
            if (Math.Abs(ScrollOffsetThisFrame) > 0.0)
            {
                var scrollResizeFactor = ScrollOffsetThisFrame * 2.0;
                cursorDistanceScreen += scrollResizeFactor;
                if (cursorDistanceScreen < double.Epsilon)
                {
                    cursorDistanceScreen = double.Epsilon;
                }

                if (grabbedPart != null)
                {
                    // A scroll also pulls the part out of its tree. On success the preview is
                    // cleared, the part's new tree is registered as unattached, and the part and
                    // all its children are marked translucent.
                    if (DisconnectFromTree(grabbedPart))
                    {
                        ClearGrabPreview();
                        detachedForPreview = true;
                        IsChangeStartOrEnd = true;
                        UnattachedPartTrees.Add(grabbedPart.Tree);
                        grabbedPart.FakeTranslucent = true;
                        {
                            var iter2 = new PartTreeChildrenIterator(grabbedPart);
                            while (iter2.GetNextNode() is { } child)
                            {
                                child.FakeTranslucent = true;
                            }
                        }
                    }
                }
            }

            var ray = camera.ScreenToEgoRay(CursorPositionScreen);
            // calculate new position based on previous depth
            {
                // The cursor ray is intersected with the plane at that depth: t = depth /
                // dot(direction, forward). For example, depth 10 and a dot of 0.5 give t = 20.
                // Denominators smaller than 1e-10 are raised to that magnitude, keeping their
                // sign.
                var denom = double3.Dot(ray.Direction, cameraForwardEcl);
                if (Math.Abs(denom) < 1e-10) denom = Math.Sign(denom) * 1e-10;
                var t = cursorDistanceScreen / denom;
                var cursorPositionEcl = ray.Origin + t * ray.Direction;


                // PositionParentAsmb is stored in the parent assembly space, so the cursor point
                // is taken from ego space into that space before it is assigned.
                double4x4.Invert(Highlighted.MatrixParentAsmb2Ego(in matrixVehicleAsmb2Ego), out var ego2ParentAsmb);

                var nextPositionParentAsmb = cursorPositionEcl.Transform(ego2ParentAsmb);
                // The offset is taken before the position is overwritten so the children can be
                // moved by the same amount. Both the live and the Safe position get the new value.
                var moveOffsetParentAsmb = nextPositionParentAsmb - Highlighted.PositionParentAsmb;
                Highlighted.PositionParentAsmb = nextPositionParentAsmb;
                Highlighted.PositionParentAsmbSafe = nextPositionParentAsmb;

                if (grabbedPart != null)
                {
                    // When no grab preview is active for the part, moving it detaches it from its
                    // tree. With an active preview the part stays attached, and its mirrored
                    // copies keep following it.
                    if (!IsGrabPreviewActiveFor(grabbedPart)
                        && DisconnectFromTree(grabbedPart))
                    {
                        detachedForPreview = true;
                        IsChangeStartOrEnd = true;
                        UnattachedPartTrees.Add(grabbedPart.Tree);
                        grabbedPart.FakeTranslucent = true;
                    }

                    // Every descendant moves by the part's offset. Descendants become translucent
                    // only when the part was detached this frame, either by the scroll step or by
                    // the step above.
                    var iter2 = new PartTreeChildrenIterator(grabbedPart);
                    while (iter2.GetNextNode() is { } child)
                    {
                        if (detachedForPreview)
                        {
                            child.FakeTranslucent = true;
                        }

                        child.PositionParentAsmb += moveOffsetParentAsmb;
                        child.PositionParentAsmbSafe += moveOffsetParentAsmb;
                    }
                }
            }
            ApplyGrabbedUserRotationToLivePose(Highlighted);

            // Without face snapping the part floats freely: any preview part is disconnected and
            // the preview state is cleared.
            if (!FaceSnapping)
            {
                DetachGrabPreview();
                return;
            }

            double3? alignDirectionPartAsmb = null;
            double3? snapFromPositionOverride = null;
            if (grabbedPart != null)
            {

                // The first connector flagged ToSurface decides the mount. Its local -X axis,
                // rotated by its Asmb2ParentAsmb, is turned onto the surface normal, and its
                // position becomes the snap-from point. Without such a connector, HandleSnapping
                // aligns along -Z.
                foreach (Part.Connector c in grabbedPart.Connectors)
                {
                    if ((c.Flags & Part.Connector.Flag.ToSurface) != 0)
                    {

                        alignDirectionPartAsmb = -new double3(1.0, 0.0, 0.0).Transform(c.Asmb2ParentAsmb);
                        snapFromPositionOverride = c.PositionParentAsmb;
                        break;
                    }
                }
            }
            // While Connecting, only parts with a ToSurface connector face-snap; any other part
            // stays where the cursor placed it.
            if (Connecting && grabbedPart != null && !snapFromPositionOverride.HasValue)
            {
                return;
            }

            HandleSnapping(in matrixVehicleAsmb2Ego, vehicleAsmb2Ego, camera, addConnection: true, alignDirectionPartAsmb: alignDirectionPartAsmb, snapFromPositionOverride: snapFromPositionOverride);
        }

        /// <summary>
        /// Builds a rotation that turns alignDirPartAsmb onto the snap normal, then twists it about
        /// that normal. The twist keeps a reference heading: the X axis of the third argument
        /// (falling back to its Y, then its Z axis), taken through the fourth argument and
        /// flattened onto the surface plane. The normal should be unit length, because the
        /// projection below assumes it.
        /// </summary>
        internal static doubleQuat ComputeMountQuat(double3 alignDirPartAsmb, double3 snapNormalParentAsmb, doubleQuat snapToParentAsmb2VehicleAsmb, doubleQuat vehicleAsmb2HighlightedParentAsmb)
        {
            var alignDir = alignDirPartAsmb.NormalizeOrZero();
            var d = double3.Dot(alignDir, snapNormalParentAsmb);
            double baseAngle;
            double3 axis;
            // There are three cases. Nearly parallel (dot > 0.99999) gives no rotation. Nearly
            // opposite gives 180° about any axis perpendicular to alignDir, using Z when alignDir
            // lies along Y. Otherwise the rotation is acos(dot) about the cross product. Example:
            // alignDir (0,0,-1) and normal (0,1,0) give a dot of 0, an angle of π/2 and the axis
            // (1,0,0).
            if (d > 0.99999)
            {
                baseAngle = 0.0;
                axis = double3.UnitY;
            }
            else if (d < -0.99999)
            {
                baseAngle = Math.PI;
                axis = double3.Cross(double3.UnitY, alignDir);
                if (axis.LengthSquared() < 1e-05)
                {
                    axis = double3.Cross(double3.UnitZ, alignDir);
                }
                axis = axis.NormalizeOrZero();
            }
            else
            {
                baseAngle = Math.Acos(Math.Clamp(d, -1.0, 1.0));
                axis = double3.Cross(alignDir, snapNormalParentAsmb).NormalizeOrZero();
            }

            var baseRot = QuaternionEx.AngleAxis(baseAngle, axis);
            // In HandleSnapping the third argument is the target's parent rotation, so the
            // reference heading comes from the target, not from the grabbed part.
            var currentForwardInParent = double3.UnitX.Transform(snapToParentAsmb2VehicleAsmb).Transform(vehicleAsmb2HighlightedParentAsmb).NormalizeOrZero();
            var normal = snapNormalParentAsmb;
            // project removes the component along the normal and normalizes what is left. It
            // returns zero for a vector along the normal, which is why the Y and Z fallbacks
            // exist.
            var project = new Func<double3, double3>((v) => (v - double3.Dot(v, normal) * normal).NormalizeOrZero());
            var currentFwdProj = project(currentForwardInParent);
            if (currentFwdProj.LengthSquared() < 1e-10)
            {
                // Try up vector
                var currentUpInParent = double3.UnitY.Transform(snapToParentAsmb2VehicleAsmb).Transform(vehicleAsmb2HighlightedParentAsmb).NormalizeOrZero();
                currentFwdProj = project(currentUpInParent);
                if (currentFwdProj.LengthSquared() < 1e-10)
                {
                    var currentRightInParent = double3.UnitZ.Transform(snapToParentAsmb2VehicleAsmb).Transform(vehicleAsmb2HighlightedParentAsmb).NormalizeOrZero();
                    currentFwdProj = project(currentRightInParent);
                }
            }

            var baseFwd = double3.UnitX.Transform(baseRot).NormalizeOrZero();
            var baseFwdProj = project(baseFwd);
            // The twist is the signed angle from the base forward to the reference forward about
            // the normal, computed as atan2(dot(cross, n), dot). Example: base (1,0,0), reference
            // (0,0,1) and normal (0,1,0) give a cross of (0,-1,0) and a twist of -π/2. Rotating
            // about the normal leaves the aligned direction on the normal.
            if (currentFwdProj.LengthSquared() > 1e-10 && baseFwdProj.LengthSquared() > 1e-10)
            {
                var crossp = double3.Cross(baseFwdProj, currentFwdProj);
                var dotp = double3.Dot(baseFwdProj, currentFwdProj);
                var twist = Math.Atan2(double3.Dot(crossp, normal), dotp);
                var twistRot = QuaternionEx.AngleAxis(twist, normal);
                baseRot = (twistRot * baseRot).NormalizedOrIdentity();
            }

            return baseRot;
        }

        /// <summary>
        /// Clears the GrabPreview flag on every copy root and its descendants, empties the copy
        /// list, and resets the part, the snap parent and the connector index (to -1). The saved
        /// symmetry settings are left as they are and are overwritten by the next capture.
        /// </summary>
        private void ClearGrabPreview()
        {
            foreach (var copy in _grabPreviewCopies)
            {
                var root = copy.Root;
                root.GrabPreview = false;
                var iterator = new PartTreeChildrenIterator(root);
                while (iterator.GetNextNode() is { } child)
                {
                    child.GrabPreview = false;
                }
            }
            _grabPreviewCopies.Clear();

            _grabPreviewPart = null;
            _grabPreviewSnapParent = null;
            _grabPreviewSnapConnectorIndex = -1;
        }

        /// <summary>
        /// The tree is read before Disconnect so that DirtySourceTree names the tree the part left;
        /// callers then register part.Tree as unattached. On failure nothing is changed and false
        /// is returned.
        /// </summary>
        private bool DisconnectFromTree(Part part)
        {
            var oldTree = part.Tree;

            if (!part.Disconnect(true))
                return false;

            DirtySourceTree = oldTree;

            return true;
        }

        /// <summary>
        /// Does nothing without a preview part. Otherwise it floats the part the same way a grab
        /// detach does, then clears the preview state even when the disconnect fails.
        /// </summary>
        private void DetachGrabPreview()
        {
            var part = _grabPreviewPart;
            if (part == null)
                return;

            if (DisconnectFromTree(part))
            {
                IsChangeStartOrEnd = true;
                UnattachedPartTrees.Add(part.Tree);
                part.FakeTranslucent = true;
                var iter = new PartTreeChildrenIterator(part);
                while (iter.GetNextNode() is { } child)
                {
                    child.FakeTranslucent = true;
                }
            }

            ClearGrabPreview();
        }

        /// <summary>
        /// Saves the snap parent, the connector index and the symmetry settings so HandleSnapping
        /// can tell whether the preview is still valid. For a part in a symmetry link, every other
        /// part of each symmetry is recorded as a copy and flagged GrabPreview, which keeps it out
        /// of the snapping ray cast.
        /// </summary>
        private void CaptureGrabPreview(
            Part grabbedPart,
            Part snapToPart,
            int snapConnectorIndex = -1)
        {
            ClearGrabPreview();

            _grabPreviewPart = grabbedPart;
            _grabPreviewSnapParent = snapToPart;
            _grabPreviewSnapConnectorIndex = snapConnectorIndex;
            _grabPreviewSymmetryAmount = SymmetryAmount;
            _grabPreviewInherit = InheritSymmetry;

            if (grabbedPart.SymmetryLink is not { } link)
                return;

            // rotationDelta is the mirrored rotation times the inverse grabbed rotation.
            // translationDelta is the mirrored position minus the rotated grabbed position, so
            // applying both to the grabbed root reproduces the mirrored root at capture time.
            // Example: a grabbed part at (1,0,0) and a mirror at (-1,0,0) under 180° about Y give
            // a zero translation.
            var grabWorldToParent = doubleQuat.Inverse(grabbedPart.Asmb2VehicleAsmb);
            var grabRootPosition = grabbedPart.PositionVehicleAsmb;

            foreach (var symmetry in link.Symmetries)
            {
                foreach (var mirroredPart in symmetry.Parts)
                {
                    if (ReferenceEquals(mirroredPart, grabbedPart))
                        continue;

                    var rotationDelta = QuaternionEx.NormalizeOrIdentity(
                        mirroredPart.Asmb2VehicleAsmb * grabWorldToParent);
                    var translationDelta = mirroredPart.PositionVehicleAsmb -
                        grabRootPosition.Transform(rotationDelta);

                    _grabPreviewCopies.Add(new GrabPreviewCopy
                    {
                        Root = mirroredPart,
                        Rotation = rotationDelta,
                        Translation = translationDelta,
                    });
                    mirroredPart.GrabPreview = true;
                    var iterator = new PartTreeChildrenIterator(mirroredPart);
                    while (iterator.GetNextNode() is { } child)
                    {
                        child.GrabPreview = true;
                    }
                }
            }
        }

        /// <summary>
        /// Walks the grabbed tree and each copy tree in lockstep and stops when either ends, so
        /// nodes are paired by traversal order. Each source's vehicle-space pose is passed through
        /// the copy's delta, and the Safe fields get the same values.
        /// </summary>
        private void UpdateGrabPreviewCopyTransforms(Part grabbedPart)
        {
            foreach (var copy in _grabPreviewCopies)
            {
                var sourceIterator = new PartTreeIterator(grabbedPart);
                var previewIterator = new PartTreeIterator(copy.Root);
                while (sourceIterator.GetNextNode() is { } source &&
                       previewIterator.GetNextNode() is { } preview)
                {
                    preview.PositionParentAsmb =
                        source.PositionVehicleAsmb.Transform(copy.Rotation) + copy.Translation;
                    preview.Asmb2ParentAsmb =
                        QuaternionEx.NormalizeOrIdentity(copy.Rotation * source.Asmb2VehicleAsmb);
                    preview.PositionParentAsmbSafe = preview.PositionParentAsmb;
                    preview.Asmb2ParentAsmbSafe = preview.Asmb2ParentAsmb;
                }
            }
        }

        /// <summary>
        /// Returns the PartParent of the nearest sub-part hit by the cursor ray, or null when
        /// nothing is hit. Along the way it reorients, moves and may reattach the highlighted
        /// subtree.
        /// </summary>
        public Part HandleSnapping(
            in double4x4 matrixVehicleAsmb2Ego,
            doubleQuat vehicleAsmb2Ego,
            Camera camera,
            bool addConnection = true,
            double3? alignDirectionPartAsmb = null,
            double3? snapFromPositionOverride = null)
        {
            var ray = camera.ScreenToEgoRay(CursorPositionScreen);
            // The direction is normalized so that Origin + distance * Direction below gives the
            // hit point.
            ray.Direction = ray.Direction.NormalizeOrZero();
            Part target = null;
            var distance = double.MaxValue;

            var direction = new double3();
            // The highlighted part, preview copies, the highlighted part's own descendants, and
            // parts whose template tags miss the whitelist or match the blacklist are skipped.
            // Only a strictly smaller t replaces the best hit, so on a tie the first hit found is
            // kept.
            foreach (var part in EditingSpace.AllParts)
            {

                if (ReferenceEquals(part, Highlighted))
                    continue;
                if (part.GrabPreview)
                    continue;
                if (Highlighted.IsTreeParentOf(part))
                    continue;
                var matchesWhitelist = EditorTag.MatchAny(part.Template.EditorTags.AsSpan(), _faceSnapTargetWhitelist.AsSpan());
                var matchesBlacklist = EditorTag.MatchAny(part.Template.EditorTags.AsSpan(), _faceSnapTargetBlacklist.AsSpan());
                if (!matchesWhitelist || matchesBlacklist)
                    continue;
                foreach (var subPart in part.SubParts)
                {
                    if (ReferenceEquals(subPart, Highlighted))
                        continue;

                    if (!subPart.RayCastEgoSubPart(in matrixVehicleAsmb2Ego, ray, out var t, out var _, out var _, out var hitNormal, out var _, out var _))
                        continue;
                    if (distance > t)
                    {
                        target = subPart;
                        distance = t;
                        direction = hitNormal;
                    }
                }
            }
            // With no hit the preview is broken and the part stays where UpdateHighlighted put it.
            if (target == null)
            {
                DetachGrabPreview();
                return null;
            }

            var fullTarget = target.FullPart;

            // The preview is kept only if it belongs to this part, the part is still a child of
            // the hit part, that part is the saved snap parent, no connector index was saved, and
            // both symmetry settings are unchanged.
            var keepGrabPreview =
                ReferenceEquals(_grabPreviewPart, Highlighted) &&
                ReferenceEquals(Highlighted.TreeParent, fullTarget) &&
                ReferenceEquals(_grabPreviewSnapParent, fullTarget) &&
                _grabPreviewSnapConnectorIndex < 0 &&
                _grabPreviewSymmetryAmount == SymmetryAmount &&
                _grabPreviewInherit == InheritSymmetry;
            if (!keepGrabPreview)
                DetachGrabPreview();

            var hitEcl = ray.Origin + distance * ray.Direction;
            // The hit normal goes from sub-part space to vehicle space, then into the highlighted
            // part's parent space, where the mount is computed.
            var normalWorldRaw = direction.Transform(target.Asmb2VehicleAsmb).NormalizeOrZero();
            var parentASMB = Highlighted.ParentAsmb2VehicleAsmb;
            var inverseParentASMB = doubleQuat.Inverse(parentASMB);
            var normalHighlightedParent = normalWorldRaw.Transform(inverseParentASMB).NormalizeOrZero();
            var alignDirPartAsmb = alignDirectionPartAsmb ?? new double3(0.0, 0.0, -1.0);

            var mountQuat = ComputeMountQuat(alignDirPartAsmb, normalHighlightedParent, target.PartParent.Asmb2VehicleAsmb, inverseParentASMB);

            var grabbedRotation = GetGrabbedEffectiveSafeRotation(Highlighted, Highlighted);
            // Remove grabbed rotation's influence on the snap import orientation

            var withoutGrabbedOrientation = QuaternionEx.NormalizeOrIdentity(mountQuat * grabbedRotation * doubleQuat.Inverse(Highlighted.Asmb2ParentAsmb));

            // The delta times the current rotation equals mountQuat * grabbedRotation, because the
            // inverse of the current rotation cancels out. The same delta is then applied to the
            // children.
            Highlighted.Asmb2ParentAsmb = QuaternionEx.NormalizeOrIdentity(withoutGrabbedOrientation * Highlighted.Asmb2ParentAsmb);

            {
                // Each child's offset from the part is rotated by the same delta, so the subtree
                // turns rigidly about the part's position.
                var iterator = new PartTreeChildrenIterator(Highlighted);
                while (iterator.GetNextNode() is { } child)
                {
                    var offsetP = child.PositionParentAsmb - Highlighted.PositionParentAsmb;
                    var currentRotatedP = offsetP.Transform(withoutGrabbedOrientation);
                    child.PositionParentAsmb = Highlighted.PositionParentAsmb + currentRotatedP;
                    child.Asmb2ParentAsmb = QuaternionEx.NormalizeOrIdentity(withoutGrabbedOrientation * child.Asmb2ParentAsmb);
                }
            }
            // A snap point taken from a ToSurface connector skips the bounding-box nudge below.
            var sameHitSnap = snapFromPositionOverride.HasValue;
            var snapFromPositionPartAsmb = Highlighted.FindSurfaceMountPointPartAsmb(snapFromPositionOverride);

            // hitEgo holds the surface hit in the parent assembly space, and partAttachPosParent
            // holds the part's snap point in the same space. Their difference is the translation
            // that puts the snap point on the surface.
            double4x4.Invert(Highlighted.MatrixParentAsmb2Ego(in matrixVehicleAsmb2Ego), out var ego2ParentAsmb);
            var hitEgo = hitEcl.Transform(ego2ParentAsmb);
            var partAttachPosParent = snapFromPositionPartAsmb.Transform(Highlighted.MatrixAsmb2ParentAsmb);
            var isNewConnection = false;
            // Only a floating part is attached. Its stage and its children's stages are set to the
            // target's inside a bulk change, translucency is removed, a surface-mount connection
            // is added if requested, and the result of AddChild decides whether symmetry copies
            // are made at the end.
            if (UnattachedPartTrees.Remove(Highlighted.Tree))
            {
                var newStage = fullTarget.Stage;
                var highlightedTree = Highlighted.Tree;
                highlightedTree.BeginBulkChange();
                Highlighted.SetStage(newStage);
                {
                    var iterator = new PartTreeChildrenIterator(Highlighted);
                    while (iterator.GetNextNode() is { } child)
                    {
                        child.FakeTranslucent = false;
                        child.SetStage(newStage);
                    }
                }
                highlightedTree.EndBulkChange();
                if (addConnection)
                {
                    Part.Connection.ConnectSurfaceMount(Highlighted, fullTarget);
                }

                isNewConnection = fullTarget.AddChild(Highlighted, true);

                Highlighted.FakeTranslucent = false;
            }

            // The part and every descendant get the same translation.
            var totalDelta = hitEgo - partAttachPosParent;

            {
                var iterator = new PartTreeChildrenIterator(Highlighted);
                while (iterator.GetNextNode() is { } child)
                {
                    child.PositionParentAsmb += totalDelta;
                }
            }

            Highlighted.PositionParentAsmb += totalDelta;

            // Each of the 8 corners is chosen by bits of ix: bit 0 picks X, bit 1 Y and bit 2 Z,
            // so ix 5 takes max X, min Y and max Z. The reach of the corners along the normal
            // under the current rotation is compared with their reach under mountQuat. Both maxima
            // start at 0, so negative reaches are ignored.
            if (!sameHitSnap)
            {
                var bboxes = Highlighted.BoundingBoxPartAsmb;
                var worstFront = 0.0;
                var worstBack = 0.0;

                for (var ix = 0; ix < 8; ix++)
                {
                    var point = new double3(
                        (ix & 1) == 0 ? bboxes.Item1.X : bboxes.Item2.X,
                        (ix & 2) == 0 ? bboxes.Item1.Y : bboxes.Item2.Y,
                        (ix & 4) == 0 ? bboxes.Item1.Z : bboxes.Item2.Z);
                    var point2 = (snapFromPositionPartAsmb - point) * Highlighted.Scale;
                    worstFront = Math.Max(worstFront, double3.Dot(point2.Transform(Highlighted.Asmb2ParentAsmb), normalHighlightedParent));
                    worstBack = Math.Max(worstBack, double3.Dot(point2.Transform(mountQuat), normalHighlightedParent));
                }

                var nudge = worstFront - worstBack;
                // If the current pose reaches further along the normal, the part and its children
                // are shifted along the normal by the difference.
                if (nudge > 1e-09)
                {
                    var offset = normalHighlightedParent * nudge;
                    Highlighted.PositionParentAsmb += offset;

                    {
                        var iterator = new PartTreeChildrenIterator(Highlighted);
                        while (iterator.GetNextNode() is { } child)
                        {
                            child.PositionParentAsmb += offset;
                        }
                    }
                }
            }

            // Rotation snapping measures the part's angle about the target parent's X axis,
            // through the parent's position, starting from the parent's Y axis (or Z) flattened
            // onto the plane. The angle is rounded to a multiple of SNAP_ANGLE. For example, if
            // SNAP_ANGLE were π/4, 0.9 rad would round to 0.785, a delta of -0.115.
            if (RotationSnapping && target.PartParent is { } fullTargetPart)
            {
                var normal = double3.UnitX.Transform(fullTargetPart.Asmb2VehicleAsmb).NormalizeOrZero();
                var center = fullTargetPart.PositionParentAsmb;
                var relativePosPre = Highlighted.PositionParentAsmb - center;
                var alongDirPre = double3.Dot(relativePosPre, normal);
                var tangentPostDir = relativePosPre - normal * alongDirPre;
                var tangentPostLen = tangentPostDir.Length();

                // A part lying on the axis has no defined angle and is left as it is.
                if (tangentPostLen > 1e-10)
                {
                    var tForward = double3.UnitY.Transform(fullTargetPart.Asmb2VehicleAsmb).NormalizeOrZero();
                    tForward = (tForward - double3.Dot(tForward, normal) * normal).NormalizeOrZero();

                    if (tForward.LengthSquared() < 1e-10)
                    {
                        tForward = double3.UnitZ.Transform(fullTargetPart.Asmb2VehicleAsmb).NormalizeOrZero();
                        tForward = (tForward - double3.Dot(tForward, normal) * normal).NormalizeOrZero();
                    }

                    var tCurrentPostNorm = (tangentPostDir / tangentPostLen);
                    var tSide = double3.Cross(normal, tForward).NormalizeOrZero();

                    var debugPostAngle = Math.Atan2(double3.Dot(tCurrentPostNorm, tSide), double3.Dot(tCurrentPostNorm, tForward));
                    var snappedAngle = Math.Round(debugPostAngle / SNAP_ANGLE) * SNAP_ANGLE;
                    var angleDelta = snappedAngle - debugPostAngle;

                    // The part's position, its rotation and all of its children are turned about
                    // the center by the rounding delta.
                    if (Math.Abs(angleDelta) > 1e-10)
                    {
                        var deltaRot = doubleQuat.CreateFromAxisAngle(normal, angleDelta);

                        Highlighted.PositionParentAsmb = center + relativePosPre.Transform(deltaRot);
                        Highlighted.Asmb2ParentAsmb = QuaternionEx.NormalizeOrIdentity(deltaRot * Highlighted.Asmb2ParentAsmb);

                        {
                            var postIterator = new PartTreeChildrenIterator(Highlighted);
                            while (postIterator.GetNextNode() is { } child)
                            {
                                var crelPost = child.PositionParentAsmb - center;
                                child.PositionParentAsmb = center + crelPost.Transform(deltaRot);
                                child.Asmb2ParentAsmb = QuaternionEx.NormalizeOrIdentity(deltaRot * child.Asmb2ParentAsmb);
                            }
                        }
                    }

                    // idealDir tilts the axis toward the snapped forward by the same tilt the hit
                    // normal has against the axis. When cosTilt is 0, as on the side of a
                    // cylinder, idealDir equals idealForward. Math.Max keeps rounding errors out
                    // of the square root.
                    var idealForward = (tForward * Math.Cos(snappedAngle) + tSide * Math.Sin(snappedAngle)).NormalizeOrZero();
                    var vFixed = (hitEgo - center);
                    var alongFixed = double3.Dot(vFixed, normal);
                    var tangentFixed = vFixed - normal * alongFixed;
                    var tangentFixedLen = tangentFixed.Length();
                    var cosTilt = double3.Dot(normalHighlightedParent, normal);
                    var sinTilt = Math.Sqrt(Math.Max(0.0, 1.0 - cosTilt * cosTilt));
                    var idealDir = (normal * cosTilt + idealForward * sinTilt).NormalizeOrZero();

                    // Re-aiming happens only when the normal is more than 60° from the axis and
                    // the hit lies farther from the axis than MINIMUM_POSITIVE_SCALE.
                    var safeAim = Math.Abs(cosTilt) < 0.5 && tangentFixedLen > MINIMUM_POSITIVE_SCALE;

                    if (safeAim)
                    {
                        // The subtree is rotated to the new mount about hit2, the current snap
                        // point, which stays fixed under that rotation. It is then shifted so the
                        // contact point sits at the cursor hit's height and radius, in the
                        // direction idealDir.
                        var mountQuat2 = ComputeMountQuat(alignDirPartAsmb, idealDir, target.PartParent.Asmb2VehicleAsmb, inverseParentASMB);

                        var grabbedRotation2 = GetGrabbedEffectiveSafeRotation(Highlighted, Highlighted);
                        var withoutGrabbedOrientation2 = QuaternionEx.NormalizeOrIdentity(mountQuat2 * grabbedRotation2 * doubleQuat.Inverse(Highlighted.Asmb2ParentAsmb));

                        var hit2 = snapFromPositionPartAsmb.Transform(Highlighted.MatrixAsmb2ParentAsmb);
                        Highlighted.Asmb2ParentAsmb = QuaternionEx.NormalizeOrIdentity(withoutGrabbedOrientation2 * Highlighted.Asmb2ParentAsmb);
                        Highlighted.PositionParentAsmb = hit2 + (Highlighted.PositionParentAsmb - hit2).Transform(withoutGrabbedOrientation2);

                        {
                            var iterator = new PartTreeChildrenIterator(Highlighted);
                            while (iterator.GetNextNode() is { } child)
                            {
                                var offsetP = child.PositionParentAsmb - hit2;
                                child.PositionParentAsmb = hit2 + offsetP.Transform(withoutGrabbedOrientation2);
                                child.Asmb2ParentAsmb = QuaternionEx.NormalizeOrIdentity(withoutGrabbedOrientation2 * child.Asmb2ParentAsmb);
                            }
                        }

                        // Lock cursor and snap final contact point exactly onto the cursor's Ego position
                        var desiredHitParent = center + normal * alongFixed + idealDir * tangentFixedLen;
                        var finalCorrection = desiredHitParent - hit2;

                        Highlighted.PositionParentAsmb += finalCorrection;

                        {
                            var postIterator = new PartTreeChildrenIterator(Highlighted);
                            while (postIterator.GetNextNode() is { } child)
                            {
                                child.PositionParentAsmb += finalCorrection;
                            }
                        }
                    }
                }
            }

            // FaceSnapped is set for any hit. A kept preview only refreshes its copies, and an
            // existing connection returns without creating symmetry copies.
            FaceSnapped = true;
            var newParent = target.PartParent;

            if (keepGrabPreview)
            {
                UpdateGrabPreviewCopyTransforms(Highlighted);
                return newParent;
            }

            if (!isNewConnection)
            {
                return newParent;
            }

            // For a new connection, radial symmetry serializes the part with its children
            // SymmetryAmount - 1 times. Each copy is attached and mounted, then rotated about
            // newParent's X axis by Tau / SymmetryAmount * (i + 1); with 4, the copies sit at 90°,
            // 180° and 270°.
            var tree = fullTarget.Tree;
            tree.BeginBulkChange();
            if (RadialSymmetry)
            {
                for (var i = 0; i < SymmetryAmount - 1; i++)
                {
                    var numReferences = 1u;
                    // numReferences restarts at 1 for every copy and is passed by reference into
                    // the serialization.
                    var partTree = PartTree.Deserialize(Highlighted.GetReferenceWithChildren(ref numReferences));
                    var child1 = partTree.Root;
                    newParent.AddChild(child1, true);
                    Part.Connection.ConnectSurfaceMount(child1, newParent);

                    ApplyMirrorData(Highlighted, child1, newParent, SymmetryAmount);

                    var normal = double3.UnitX;
                    normal = normal.Transform(newParent.Asmb2VehicleAsmb);

                    var rotation = QuaternionEx.CreateFromAxisAngle(normal, Math.Tau / (double)SymmetryAmount * (i + 1));

                    var iterator = new PartTreeIterator(child1);
                    while (iterator.GetNextNode() is { } child)
                    {
                        child.PositionParentAsmb = (child.PositionVehicleAsmb - newParent.PositionVehicleAsmb).Transform(rotation) + newParent.PositionVehicleAsmb;
                        child.Asmb2ParentAsmb = rotation * child.Asmb2ParentAsmb;
                    }
                }
            }

            // Inherited mirroring runs in the same bulk change on the target tree, after any
            // radial copies.
            if (InheritSymmetry && newParent != null)
            {
                HandleInheritMirror(Highlighted, newParent, true);
            }
            tree.EndBulkChange();

            // A part still grabbed captures a preview against the hit part with no connector
            // index, which meets the keep conditions on later frames while it stays on the same
            // target.
            if (Highlighted.Grabbed)
            {
                CaptureGrabPreview(Highlighted, fullTarget);
            }

            return newParent;
        }
    }
}
