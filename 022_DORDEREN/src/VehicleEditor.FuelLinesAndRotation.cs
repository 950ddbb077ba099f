/*
 * Provides the vehicle editor's fuel-line tools and the rotation helpers for grabbed and selected
 * parts. A fuel line is made in two clicks: the first part is kept in _fuelLinePairFirst, and
 * TryCompleteFuelLinePairing either links two existing ports or hands off to
 * TrySpawnPortAndCompletePairing, which builds a port where the cursor ray meets the clicked
 * surface. Each frame UpdateFuelHover fills the hover fields (_hoveredFuelLink,
 * _hoveredFuelSegment, _hoveredFuelNodeIndex, _hoveredFuelPointVehicleAsmb).
 * TryHandleFuelLinkClick, the draw methods and the node gizmo then read those fields together with
 * SelectedFuelLink and SelectedFuelNodeIndex, which ValidateFuelSelection keeps consistent with
 * the current parts tree. The rotation helpers treat a part's safe pose as its base and apply
 * GrabbedUserRotation on top of it; StoreLivePoseAsSafe and ApplyGrabbedUserRotationToLivePose are
 * inverses of each other.
 */
using Ellatix.GlfwApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using DORDEREN;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DORDEREN
{
    /// <summary>
    /// Editor class that manages the state of the vehicle editing session.
    /// </summary>
    public partial class VehicleEditor : IDisposable
    {
        /// <summary>Completes a fuel-line pairing with the second clicked part</summary>
        private void TryCompleteFuelLinePairing(Part secondPart)
        {
            // The null-forgiving operator relies on the caller having already recorded a first
            // part in _fuelLinePairFirst before the second click arrives.
            Part first = _fuelLinePairFirst!;
            FuelPort? firstPort = FuelPort.GetForPart(first);
            if (firstPort == null)
            {
                // First part no longer has a port; cancel the pairing
                _fuelLinePairFirst = null;
                return;
            }

            // Rejecting a part here does not clear _fuelLinePairFirst, so the pairing stays armed
            // and the user can click another part. The same holds for the endpoint and length
            // checks below.
            if (secondPart.Tree != first.Tree)
            {
                TimedAlert.Create("Fuel line endpoints must be on the same vehicle", Color.Red);
                return;
            }

            // Compares the endpoints that FuelLinkList resolves for the two parts rather than the
            // parts themselves, so two different clicked parts that resolve to one endpoint are
            // also rejected.
            if (FuelLinkList.EffectiveEndpoint(first) == FuelLinkList.EffectiveEndpoint(secondPart))
            {
                TimedAlert.Create("Both fuel ports are on the same part", Color.Red);
                return;
            }

            // If there's no port, auto-spawn one at the cursor ray/part intersection and complete the pairing
            FuelPort? secondPort = FuelPort.GetForPart(secondPart);
            // The spawn path runs its own checks. It clears the pairing only when it succeeds, so
            // any of its early returns leaves the first part armed.
            if (secondPort == null)
            {
                TrySpawnPortAndCompletePairing(first, firstPort, secondPart);
                return;
            }

            // Unlike the other refusals, a duplicate link also cancels the pairing, so the next
            // click starts a new pair.
            if (first.Tree.FuelLinks.Find(first, secondPart) != null)
            {
                TimedAlert.Create("These parts already share a fuel line", Color.Red);
                _fuelLinePairFirst = null;
                return;
            }

            // Enforces maximum length
            double distanceMeters = (secondPort.GetAnchorVehicleAsmb() - firstPort.GetAnchorVehicleAsmb()).Length();
            // The limit is the smaller of the two ports' MaxLength. For example, with limits of 5
            // and 3 and anchors 4 m apart, 4 > 3 is rejected with "Fuel line too long: 4.0 m (max
            // 3.0 m)".
            float maximumDistanceMeters = MathF.Min(firstPort.MaxLength, secondPort.MaxLength);
            if (distanceMeters > maximumDistanceMeters)
            {
                TimedAlert.Create(
                    $"Fuel line too long: {distanceMeters:F1} m (max {maximumDistanceMeters:F1} m)",
                    Color.Red);
                return;
            }

            // Both branches create a two-way link (FuelLinkFlow.Both); only the symmetry handling
            // differs.
            if (InheritSymmetry)
            {
                first.Tree.FuelLinks.AddWithSymmetry(first, secondPart, FuelLinkFlow.Both);
            }
            else
            {
                first.Tree.FuelLinks.Add(first, secondPart, FuelLinkFlow.Both);
            }

            // Warn about a questionable pairing
            if (TryGetFuelPairingWarning(first, secondPart, out string warning))
            {
                TimedAlert.Create(warning, Color.Yellow);
            }

            // Reached only after a link has been added, so a completed pairing never stays armed.
            _fuelLinePairFirst = null;
        }

        /// <summary>
        /// Spawns a fuel port child on the clicked part at the cursor position and connects it to the first part to form a pairing.
        /// </summary>
        private void TrySpawnPortAndCompletePairing(Part firstPart, FuelPort firstPort, Part clickedPart)
        {
            // Only one port child is spawned per part. The user is sent to the existing port,
            // whose click then takes the port-to-port path in TryCompleteFuelLinePairing.
            if (HasFuelPortChild(clickedPart))
            {
                TimedAlert.Create("That part already has a fuel port - click the port instead", Color.Red);
                return;
            }

            PartTemplate template;
            try
            {
                // Any exception from the library lookup is treated as "no port template", and the
                // pairing stays armed.
                template = ModLibrary.Get<PartTemplate>(FUEL_PORT_TEMPLATE_ID);
            }
            catch
            {
                TimedAlert.Create("That part has no fuel port", Color.Red);
                return;
            }

            // Find where cursor intersects the real part geometry
            Camera? camera = EditorCamera;
            // Without an editor camera there is no cursor ray, so the method exits silently and
            // leaves the pairing armed.
            if (camera == null)
            {
                return;
            }

            double4x4 matrixAsmb2Ego = EditingSpace.GetMatrixAsmb2Ego(camera);
            Ray ray = camera.ScreenToEgoRay(CursorPositionScreen);
            ray.Direction = ray.Direction.NormalizeOrZero();

            // The hit may land on a part other than clickedPart (hitPart). The returned position
            // and normal are converted with hitPart's transforms below, not clickedPart's. A miss
            // returns without any alert.
            if (!clickedPart.RayCastEgo(
                    in matrixAsmb2Ego,
                    ray,
                    out _,
                    out _,
                    out double3 positionIntersected,
                    out double3 normalIntersected,
                    out _,
                    out _,
                    out Part hitPart,
                    out _))
            {
                return;
            }

            // Surface geometry is vehicle-asmb
            double3 surfacePositionAsmb = Double3Ex.Transform(
                positionIntersected,
                hitPart.MatrixAsmb2VehicleAsmb);
            // The normal is turned only by hitPart's rotation (Asmb2VehicleAsmb) and not by the
            // full matrix used for the position, so translation does not shift it.
            double3 surfaceNormalAsmb = Double3Ex.Transform(
                normalIntersected,
                hitPart.Asmb2VehicleAsmb).NormalizeOrZero();

            // A normal that normalizes to zero cannot orient the port, so the spawn is abandoned.
            if (surfaceNormalAsmb.LengthSquared() < 1e-10)
            {
                return; // degenerate
            }

            // Enforce the maximum length
            double effectiveMaximumDistanceMeters = firstPort.MaxLength;
            // The limit is the smaller of the first port's MaxLength and the first
            // FuelPort.TemplateData found in the template. If the template has none, only the
            // first port's limit applies.
            foreach (ModuleBase.TemplateDataBase t in template.Components)
            {
                if (t is FuelPort.TemplateData fpt)
                {
                    effectiveMaximumDistanceMeters = Math.Min(effectiveMaximumDistanceMeters, fpt.MaxLength);
                    break;
                }
            }

            // The new port's anchor does not exist yet, so the distance is measured to the surface
            // hit point. Example: first limit 4, template limit 2.5, hit point 3 m away: 3 > 2.5,
            // so the spawn is refused.
            double distanceToTheoreticalAnchorMeters
                = (surfacePositionAsmb - firstPort.GetAnchorVehicleAsmb()).Length();
            if (distanceToTheoreticalAnchorMeters > effectiveMaximumDistanceMeters)
            {
                TimedAlert.Create(
                    $"Fuel line too long: {distanceToTheoreticalAnchorMeters:F1} m (max {effectiveMaximumDistanceMeters:F1} m)",
                    Color.Red);
                return;
            }

            // Orientation for the new port from the surface normal
            doubleQuat mountQuat = ComputeMountQuat(
                new double3(0.0, 0.0, -1.0),
                surfaceNormalAsmb,
                clickedPart.Asmb2VehicleAsmb,
                doubleQuat.Identity);

            Part fuelPort = new Part(template.Id, template);
            // Must run the tree init before the connect
            fuelPort.Tree.ReinitializeDerivedValues();

            // The rotation must be set before the position, because the offset below rotates the
            // port's surface mount point by mountQuat.
            fuelPort.Asmb2ParentAsmb = mountQuat;
            // Offset the port so its surface mount point sits on the clicked surface
            fuelPort.PositionParentAsmb = surfacePositionAsmb
                - Double3Ex.Transform(
                    fuelPort.FindSurfaceMountPointPartAsmb(),
                    mountQuat);

            // Copying the live pose into the safe pose gives the grab and rotation helpers, which
            // rebuild poses from the safe values, the placed pose as their base.
            fuelPort.Asmb2ParentAsmbSafe = fuelPort.Asmb2ParentAsmb;
            fuelPort.PositionParentAsmbSafe = fuelPort.PositionParentAsmb;
            // The new port takes the clicked part's stage.
            fuelPort.SetStage(clickedPart.Stage);

            // Connect it to behave like part attached normally
            Part.Connection.Connect(clickedPart, fuelPort);
            // Once the port is a child of clickedPart, HasFuelPortChild reports it on later
            // clicks, which blocks a second spawn on the same part.
            clickedPart.AddChild(fuelPort);

            // The link runs from the first part to the newly made port, not to clickedPart itself.
            if (InheritSymmetry)
            {
                firstPart.Tree.FuelLinks.AddWithSymmetry(firstPart, fuelPort, FuelLinkFlow.Both);
            }
            else
            {
                firstPart.Tree.FuelLinks.Add(firstPart, fuelPort, FuelLinkFlow.Both);
            }

            if (TryGetFuelPairingWarning(firstPart, fuelPort, out string warning))
            {
                TimedAlert.Create(warning, Color.Yellow);
            }

            // Flags the edit as a change, as DropGrabbedPart does, and then disarms the pairing.
            IsChangeStartOrEnd = true;
            _fuelLinePairFirst = null;
        }

        // Draws pairing feedback
        private void DrawFuelLinePairingFeedback(in double4x4 matrixVehicleAsmb2Ego)
        {
            Part? first = _fuelLinePairFirst;
            // Nothing is drawn when no pairing is armed or when the first part belongs to a tree
            // other than the one being edited.
            if (first == null || first.Tree != EditingSpace.Parts)
            {
                return;
            }

            FuelPort? firstPort = FuelPort.GetForPart(first);
            if (firstPort == null)
            {
                return;
            }

            // This anchor, in ego space, is the start of every line drawn below and the centre of
            // the fallback sphere.
            double3 firstPositionEgo = Double3Ex.Transform(firstPort.GetAnchorVehicleAsmb(), matrixVehicleAsmb2Ego);

            // A candidate must be a Part other than the first one and on the same tree. Anything
            // else falls through to the sphere.
            if (Highlighted is Part candidate && candidate != first && candidate.Tree == first.Tree)
            {
                FuelPort? candidatePort = FuelPort.GetForPart(candidate);
                if (candidatePort != null)
                {
                    // Existing port: line drawn anchor to anchor
                    double3 candidatePositionEgo = Double3Ex.Transform(candidatePort.GetAnchorVehicleAsmb(), matrixVehicleAsmb2Ego);
                    double distanceMeters = (candidatePort.GetAnchorVehicleAsmb() - firstPort.GetAnchorVehicleAsmb()).Length();
                    // The line is green when the anchor-to-anchor distance is within the smaller
                    // port limit and the two resolved endpoints differ, the same checks
                    // TryCompleteFuelLinePairing uses; otherwise it is red.
                    bool valid = distanceMeters <= MathF.Min(firstPort.MaxLength, candidatePort.MaxLength)
                        && FuelLinkList.EffectiveEndpoint(candidate) != FuelLinkList.EffectiveEndpoint(first);

                    Program.GizmosRenderer.DrawLine(
                        firstPositionEgo,
                        candidatePositionEgo,
                        valid ? new float4(0f, 1f, 0f, 1f) : new float4(1f, 0f, 0f, 1f));
                    return;
                }

                // No existing port: line from the anchor to where the cursor's ray hits the part's surface
                if (EditorCamera is Camera camera)
                {
                    Ray ray = camera.ScreenToEgoRay(CursorPositionScreen);
                    ray.Direction = ray.Direction.NormalizeOrZero();

                    // If the ray misses the candidate, or there is no camera, the code falls
                    // through to the sphere at the first anchor.
                    if (candidate.RayCastEgo(
                            in matrixVehicleAsmb2Ego,
                            ray,
                            out _,
                            out _,
                            out double3 positionIntersected,
                            out double3 _,
                            out _,
                            out _,
                            out Part hitPart,
                            out _))
                    {
                        double3 surfacePositionAsmb = Double3Ex.Transform(
                            positionIntersected,
                            hitPart.MatrixAsmb2VehicleAsmb);
                        double3 surfacePositionEgo = Double3Ex.Transform(surfacePositionAsmb, matrixVehicleAsmb2Ego);
                        double distanceMeters = (surfacePositionAsmb - firstPort.GetAnchorVehicleAsmb()).Length();
                        // The preview is green only when the hit point is within the first port's
                        // limit, the first part's resolved endpoint is not the candidate, and the
                        // candidate has no port child yet.
                        bool valid = distanceMeters <= firstPort.MaxLength
                            && FuelLinkList.EffectiveEndpoint(first) != candidate
                            && !HasFuelPortChild(candidate);

                        Program.GizmosRenderer.DrawLine(
                            firstPositionEgo,
                            surfacePositionEgo,
                            valid ? new float4(0f, 1f, 0f, 1f) : new float4(1f, 0f, 0f, 1f));
                        return;
                    }
                }
            }

            // Otherwise mark the first part's anchor
            Program.GizmosRenderer.DrawSphere(firstPositionEgo, radiusMeters: 0.2f, new float4(0f, 1f, 0f, 0.8f));
        }

        /// <summary>Checks if a specific part has a fuel port as a child of that part.</summary>
        private static bool HasFuelPortChild(Part part)
        {
            // Returns true at the first child that has a FuelPort. A part with no children yields
            // false.
            foreach (Part child in part.TreeChildren)
            {
                if (FuelPort.GetForPart(child) != null)
                {
                    return true;
                }
            }

            return false;
        }

        // Looks for a fuel link near where cursor ray point on its hose, closer than the part the ray hit.
        private void UpdateFuelHover(
            Ray ray,
            in double4x4 matrixVehicleAsmb2Ego,
            double partDistance,
            ref Part? newSelectable)
        {
            // The hover state is cleared on every call, so a link hovered last frame never
            // lingers. -1 means "no segment" or "no node".
            _hoveredFuelLink = null;
            _hoveredFuelSegment = -1;
            _hoveredFuelNodeIndex = -1;

            // The selection is validated first, so the node loop below never reads a removed link
            // or an out-of-range node.
            ValidateFuelSelection();

            // A node gizmo handle should always take priority over hose hover
            if (HighlightedGizmo != null)
            {
                // Leaves the hover cleared and newSelectable untouched, so the gizmo's own hover
                // wins.
                return;
            }

            if (EditingSpace.Parts == null)
            {
                return;
            }

            // Starting from the hit part's distance means a handle or hose wins only if it is
            // nearer. Example: part at 10, node at 7: the node wins and closestDistance becomes 7.
            double closestDistance = partDistance;

            // First, previously selected fuel link's node handles
            if (SelectedFuelLink is FuelLink selectedLink)
            {
                // Node handles are tested only for the selected link, and the nearest handle hit
                // is kept.
                for (int nodeIndex = 0; nodeIndex < selectedLink.UserNodeCount; ++nodeIndex)
                {
                    double3 nodeEgo = Double3Ex.Transform(
                        selectedLink.GetUserNodeVehicleAsmb(nodeIndex),
                        matrixVehicleAsmb2Ego);
                    var handle = new BoundingSphere3D(nodeEgo, FUEL_NODE_HANDLE_RADIUS);

                    if (ray.Raycast(handle, out double distance, out _) && distance < closestDistance)
                    {
                        closestDistance = distance;
                        _hoveredFuelNodeIndex = nodeIndex;
                        _hoveredFuelLink = selectedLink;
                    }
                }
            }

            // Then hose cylinders need to live in vehicle-asmb
            double4x4.Invert(matrixVehicleAsmb2Ego, out double4x4 matrixEgo2VehicleAsmb);
            double3 rayOriginAsmb = Double3Ex.Transform(ray.Origin, matrixEgo2VehicleAsmb);
            double3 rayDirectionAsmb = Double3Ex.Transform(ray.Origin + ray.Direction, matrixEgo2VehicleAsmb) - rayOriginAsmb;
            var rayAsmb = new Ray(rayOriginAsmb, rayDirectionAsmb);

            // Hoses are picked only when no node handle was hit, so node handles take priority
            // over the hose beneath them. The hose must still be nearer than the current closest
            // distance.
            if (_hoveredFuelNodeIndex < 0
                && EditingSpace.Parts.FuelLinks.TryPickHose(
                    rayAsmb,
                    maxDistance: 0.23f,
                    out FuelLink fuelLink,
                    out int segmentIndex,
                    out double3 pointOnHoseVehicleAsmb,
                    out double hitDistance)
                && hitDistance < closestDistance)
            {
                _hoveredFuelLink = fuelLink;
                _hoveredFuelSegment = segmentIndex;
                // The point on the hose is kept so that a click can insert a user node there and
                // the draw pass can preview it.
                _hoveredFuelPointVehicleAsmb = pointOnHoseVehicleAsmb;
            }

            // This stops a vehicle part behind from highlighting
            if (_hoveredFuelLink != null)
            {
                // Through the ref parameter, a hovered link stops the part behind it from becoming
                // selectable.
                newSelectable = null;
            }
        }

        // Node-handled gizmo

        private void UpdateFuelNodeGizmo(
            in double4x4 matrixVehicleAsmb2Ego,
            doubleQuat vehicleAsmb2Ego,
            Viewport inViewport)
        {
            // Each viewport has its own segment array. Segments 0, 1 and 2 are the three drag
            // handles.
            GenericGizmo.PerSegmentData[] segments = FuelNodeGizmo.GetSegmentDataByViewport(inViewport);

            ValidateFuelSelection();
            // With no valid selected node, all three handles are switched off and nothing else is
            // updated.
            if (SelectedFuelLink is not FuelLink link || SelectedFuelNodeIndex < 0 || SelectedFuelNodeIndex >= link.UserNodeCount)
            {
                segments[0].Active = false;
                segments[1].Active = false;
                segments[2].Active = false;
                return;
            }

            // Every handle starts from the vehicle rotation. UpdateSelectedFuelNode drags along
            // each segment's rotated X axis, so the quarter turns below give the three handles
            // different drag directions.
            doubleQuat body2Cce = vehicleAsmb2Ego;
            double3 nodeEgo = Double3Ex.Transform(link.GetUserNodeVehicleAsmb(SelectedFuelNodeIndex), matrixVehicleAsmb2Ego);

            // Pitch handle, drawn red
            segments[0].PositionEgo = nodeEgo;
            segments[0].Body2Cce = body2Cce;
            segments[0].Scale = new double3(2.0, 2.0, 2.0);
            segments[0].Color = new double4(1.0, 0.0, 0.0, 0.85);
            segments[0].Active = true;

            // Yaw handle, drawn green
            segments[1].PositionEgo = nodeEgo;
            // Turned a quarter turn about the base frame's Z axis, which is first carried into ego
            // space by body2Cce.
            segments[1].Body2Cce = doubleQuat.CreateFromAxisAngle(
                Double3Ex.Transform(double3.UnitZ, body2Cce), double.Pi / 2.0) * body2Cce;
            segments[1].Scale = new double3(2.0, 2.0, 2.0);
            segments[1].Color = new double4(0.0, 1.0, 0.0, 0.85);
            segments[1].Active = true;

            // Roll handle, drawn blue
            segments[2].PositionEgo = nodeEgo;
            // Turned a quarter turn about the base frame's -Y axis, also carried into ego space by
            // body2Cce.
            segments[2].Body2Cce = doubleQuat.CreateFromAxisAngle(
                Double3Ex.Transform(-double3.UnitY, body2Cce), double.Pi / 2.0) * body2Cce;
            segments[2].Scale = new double3(2.0, 2.0, 2.0);
            segments[2].Color = new double4(0.0, 0.0, 1.0, 0.85);
            segments[2].Active = true;

            // The hovered handle's colour is blended halfway toward GIZMO_HIGHLIGHT.
            if (HighlightedGizmo == FuelNodeGizmo && HighlightedGizmoSegmentIndex >= 0)
            {
                segments[HighlightedGizmoSegmentIndex].Color = double4.Lerp(segments[HighlightedGizmoSegmentIndex].Color, GIZMO_HIGHLIGHT, 0.5);
            }
        }

        private void UpdateSelectedFuelNode(in double4x4 matrixVehicleAsmb2Ego, Viewport inViewport)
        {
            // Same guard as the gizmo update, so the node index used below is always within the
            // link's user nodes.
            if (EditingSpace.Parts == null
                || SelectedFuelLink is not FuelLink link
                || SelectedFuelNodeIndex < 0
                || SelectedFuelNodeIndex >= link.UserNodeCount)
            {
                return;
            }

            Camera camera = inViewport.GetCamera();

            // Cursor position last frame on the near plane
            double3 prevOnNearPlane = camera.ScreenToEgoNearPlane(CursorPositionScreenLastFrame);
            double distanceToNode = prevOnNearPlane.Length();
            if (distanceToNode <= 0.0)
            {
                return;
            }

            double3 current = camera.ScreenToEgoNearPlane(CursorPositionScreen);
            double3 delta = current - prevOnNearPlane;
            // No cursor motion since last frame means nothing to move.
            if (delta.NormalizeOrZero().Length() == 0.0)
            {
                return;
            }

            // Project cursor delta onto the picked gizmo axis
            GenericGizmo.PerSegmentData[] segments = FuelNodeGizmo.GetSegmentDataByViewport(inViewport);
            // HighlightedGizmoSegmentIndex is not range-checked here. The method relies on being
            // called only while one of the three fuel-node handles is highlighted.
            double3 worldAxis = Double3Ex.NormalizeOrZero(
                Double3Ex.Transform(double3.UnitX, segments[HighlightedGizmoSegmentIndex].Body2Cce));
            if (worldAxis.Length() == 0.0)
            {
                return;
            }

            // Only the part of the cursor motion that lies along the handle axis is kept.
            double3 movementAlongAxis = double3.Dot(delta, worldAxis) * worldAxis;

            double3 positionEgo = Double3Ex.Transform(link.GetUserNodeVehicleAsmb(SelectedFuelNodeIndex), matrixVehicleAsmb2Ego);

            // Scale by node distance
            double scale = positionEgo.Length() / distanceToNode;
            // This is the node's new ego position, not a displacement.
            double3 movementEgo = positionEgo + movementAlongAxis * scale;

            // MoveUserNode works in vehicle-asmb
            double4x4.Invert(matrixVehicleAsmb2Ego, out double4x4 matrixEgo2VehicleAsmb);
            EditingSpace.Parts.FuelLinks.MoveUserNode(
                link,
                SelectedFuelNodeIndex,
                Double3Ex.Transform(movementEgo, matrixEgo2VehicleAsmb));
        }

        // Selection / editing click handling
        private bool TryHandleFuelLinkClick()
        {
            // Returning false while a gizmo is highlighted or a pairing is armed leaves the click
            // to other handlers. A true result means this method consumed the click.
            if (HighlightedGizmo != null || _fuelLinePairFirst != null)
            {
                return false;
            }

            if (EditingSpace.Parts == null)
            {
                return false;
            }

            // Under cursor is already selected fuel link's node, select it for a move
            if (SelectedFuelLink != null && _hoveredFuelNodeIndex >= 0)
            {
                SelectedFuelNodeIndex = _hoveredFuelNodeIndex;
                return true;
            }

            if (_hoveredFuelLink is FuelLink hoveredLink)
            {
                // Clicking a different hose selects it, clears any node selection and deselects
                // parts.
                if (hoveredLink != SelectedFuelLink)
                {
                    // Clicked another hose, best to select it and deselect any selected parts
                    SelectedFuelLink = hoveredLink;
                    SelectedFuelNodeIndex = -1;
                    Selected = null;
                }
                else if (_hoveredFuelSegment >= 0)
                {
                    // Clicked on already selected hose; insert user node
                    if (EditingSpace.Parts.FuelLinks.InsertUserNode(hoveredLink, _hoveredFuelSegment, _hoveredFuelPointVehicleAsmb))
                    {
                        SelectedFuelNodeIndex = _hoveredFuelSegment;
                    }
                }

                // The click is consumed whenever a hose was hovered, even when nothing changed.
                return true;
            }

            // Empty space click deselects
            SelectedFuelLink = null;
            SelectedFuelNodeIndex= -1;
            return false;
        }

        // Highlights the highlighted link and every user-placed node handle
        private void DrawFuelLinkEditingFeedback(in double4x4 matrixVehicleAsmb2Ego)
        {
            if (EditingSpace.Parts == null)
            {
                return;
            }

            // Validated again because links may have changed since the hover pass.
            ValidateFuelSelection();

            // Hover highlight for a link that is not selected
            if (_hoveredFuelLink is FuelLink hoveredLink && hoveredLink != SelectedFuelLink)
            {
                // Hovered links that are not selected are drawn in a pale yellow. The selected
                // link gets its own, stronger colour below.
                DrawHosePolyline(
                    hoveredLink,
                    in matrixVehicleAsmb2Ego,
                    new float4(0.9f, 0.9f, 0.3f, 0.9f));
            }

            // The selected link with user path hilited with its nodes
            if (SelectedFuelLink is not FuelLink selectedLink)
            {
                return;
            }

            DrawHosePolyline(
                selectedLink,
                in matrixVehicleAsmb2Ego,
                new float4(1f, 0.8f, 0.2f, 1f));

            for (int nodeIndex = 0; nodeIndex < selectedLink.UserNodeCount; ++nodeIndex)
            {
                double3 positionEgo = Double3Ex.Transform(
                    selectedLink.GetUserNodeVehicleAsmb(nodeIndex),
                    matrixVehicleAsmb2Ego);

                bool isSelectedNode = nodeIndex == SelectedFuelNodeIndex;
                bool isHoveredNode = _hoveredFuelLink == selectedLink && nodeIndex == _hoveredFuelNodeIndex;

                // The radius factor is 1.15 for the selected node, 1.05 for the hovered node and
                // 0.9 otherwise. The selected state wins if a node is both.
                float radius = (float)(FUEL_NODE_HANDLE_RADIUS
                    * (isSelectedNode ? 1.15 : (isHoveredNode ? 1.05 : 0.9)));
                float4 color = isSelectedNode
                    ? new float4(1f, 0.55f, 0.1f, 1f)
                    : (isHoveredNode ? new float4(1f, 0.9f, 0.4f, 1f) : new float4(0.85f, 0.85f, 0.9f, 0.95f));

                Program.GizmosRenderer.DrawSphere(positionEgo, radius, color);
            }

            // Shows where a click will add a new user node (no node under cursor)
            if (_hoveredFuelLink == selectedLink && _hoveredFuelNodeIndex < 0 && _hoveredFuelSegment >= 0)
            {
                Program.GizmosRenderer.DrawSphere(
                    Double3Ex.Transform(_hoveredFuelPointVehicleAsmb, matrixVehicleAsmb2Ego),
                    (float)FUEL_NODE_HANDLE_RADIUS * 0.7f,
                    new float4(0.4f, 1f, 0.5f, 0.9f));
            }
        }

        /// <summary>Draws polyline for a hose into ego space</summary>
        private void DrawHosePolyline(FuelLink link, in double4x4 matrixVehicleAsmb2Ego, float4 color)
        {
            // Routes are built before they are read. The null-forgiving operator relies on callers
            // having already checked EditingSpace.Parts.
            EditingSpace.Parts!.FuelLinks.EnsureRoutes();
            FuelLinkRoute route = link.Route;
            int waypointCount = route.WaypointCount;
            // A route with fewer than two waypoints has no segment to draw.
            if (waypointCount < 2)
            {
                return;
            }

            double3 previous = Double3Ex.Transform(route.ResolveWaypoint(0), matrixVehicleAsmb2Ego);
            // Draws one line per consecutive pair of waypoints. Four waypoints give three lines.
            for (int waypointIndex = 1; waypointIndex < waypointCount; ++waypointIndex)
            {
                double3 current = Double3Ex.Transform(route.ResolveWaypoint(waypointIndex), matrixVehicleAsmb2Ego);
                Program.GizmosRenderer.DrawLine(previous, current, color);
                previous = current;
            }
        }

        /// <summary>Deselect whenever a fuel link or a node on it is stale.</summary>
        private void ValidateFuelSelection()
        {
            // No link selected means no node can be selected either.
            if (SelectedFuelLink == null)
            {
                SelectedFuelNodeIndex = -1;
                return;
            }

            if (EditingSpace.Parts == null)
            {
                SelectedFuelLink = null;
                SelectedFuelNodeIndex = -1;
                return;
            }

            // Selected fuel link is part of this parts set, deselect if not
            bool linkStillExists = false;
            // Searches by reference. A link that was removed from the current tree, or that
            // belongs to another tree, deselects.
            foreach (FuelLink fuelLink in EditingSpace.Parts.FuelLinks.Links)
            {
                if (fuelLink == SelectedFuelLink)
                {
                    linkStillExists = true;
                    break;
                }
            }

            if (!linkStillExists)
            {
                SelectedFuelLink = null;
                SelectedFuelNodeIndex = -1;
                return;
            }

            // Node index can change after something changes on the link
            if (SelectedFuelNodeIndex >= SelectedFuelLink.UserNodeCount)
            {
                SelectedFuelNodeIndex = -1;
            }
        }

        /// <summary>Records the scroll offset this frame while a grabbed part is held with Ctrl</summary>
        public bool OnScroll(GlfwWindow window, double2 offset)
        {
            // Scroll input is taken only while Ctrl is held on a grabbed, highlighted part.
            // Several scroll events in one frame add up, and returning true consumes the event.
            if (ControlHeld && Highlighted != null && Highlighted.Grabbed)
            {
                ScrollOffsetThisFrame += offset.Y;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores the live pose of the entire grabbed subtree as its safe pose,
        /// with the grabbed part's user rotation removed.
        /// </summary>
        /// <param name="grabbedPart">The user grabbed part</param>
        private static void StoreLivePoseAsSafe(Part grabbedPart)
        {
            // The safe pose is the live pose with the user rotation taken out: safe rotation =
            // inverse(user) × live rotation.
            doubleQuat grabbedAsmb2Safe = doubleQuat.Inverse(grabbedPart.GrabbedUserRotation);

            grabbedPart.PositionParentAsmbSafe = grabbedPart.PositionParentAsmb;
            grabbedPart.Asmb2ParentAsmbSafe = QuaternionEx.NormalizeOrIdentity(
                grabbedAsmb2Safe * grabbedPart.Asmb2ParentAsmb);

            // Child offsets from the grabbed part are rotated back by the same inverse. Feeding
            // the result to ApplyGrabbedUserRotationToLivePose with the same user rotation
            // rebuilds the current live pose.
            var iterator = new PartTreeChildrenIterator(grabbedPart);
            while (iterator.GetNextNode() is Part child)
            {
                double3 safeOffset = child.PositionParentAsmb - grabbedPart.PositionParentAsmb;
                child.PositionParentAsmbSafe = grabbedPart.PositionParentAsmb
                    + Double3Ex.Transform(safeOffset, grabbedAsmb2Safe);
                child.Asmb2ParentAsmbSafe = QuaternionEx.NormalizeOrIdentity(
                    grabbedAsmb2Safe * child.Asmb2ParentAsmb);
            }
        }

        /// <summary>When a grabbed part is left, record its live pose as the new safe home</summary>
        private void DropGrabbedPart()
        {
            // Only a highlighted part that is currently grabbed can be dropped.
            if (Highlighted is not Part grabbedPart || !grabbedPart.Grabbed)
            {
                return;
            }

            // The live pose is folded into the safe pose before the grab flag is cleared.
            StoreLivePoseAsSafe(grabbedPart);

            // Release the grab
            grabbedPart.Grabbed = false;
            IsChangeStartOrEnd = true;
        }

        // Composes a part's own safe rotation with the grabbed part's effective rotation.
        private static doubleQuat GetGrabbedEffectiveSafeRotation(Part grabbedPart, Part part)
        {
            // The grabbed part's user rotation is applied on top of the part's safe rotation and
            // the result is normalized. It is used for the grabbed part and for each part in its
            // subtree.
            return QuaternionEx.NormalizeOrIdentity(grabbedPart.GrabbedUserRotation * part.Asmb2ParentAsmbSafe);
        }

        /// <summary>Rotates a grabbed subtree around the anchor by its user quaternion</summary>
        private void ApplyGrabbedUserRotationToLivePose(Part grabbedPart)
        {
            // The grabbed part keeps its safe position and acts as the pivot; only its rotation
            // changes.
            grabbedPart.PositionParentAsmb = grabbedPart.PositionParentAsmbSafe;
            grabbedPart.Asmb2ParentAsmb = GetGrabbedEffectiveSafeRotation(grabbedPart, grabbedPart);

            // Rotates the whole subtree around the anchor
            var iterator = new PartTreeChildrenIterator(grabbedPart);
            while (iterator.GetNextNode() is Part child)
            {
                // Each child's safe offset from the pivot is rotated by the user rotation, so the
                // subtree swings rigidly around the grabbed part.
                double3 safeOffset = child.PositionParentAsmbSafe - grabbedPart.PositionParentAsmbSafe;
                child.PositionParentAsmb = grabbedPart.PositionParentAsmbSafe
                    + Double3Ex.Transform(safeOffset, grabbedPart.GrabbedUserRotation);
                child.Asmb2ParentAsmb = GetGrabbedEffectiveSafeRotation(grabbedPart, child);
            }
        }

        // Resets the grabbed part's safe rotation to identity and counter-rotates the safe poses of its subtree
        private static void ResetGrabbedPartRotationBaseline(Part grabbedPart)
        {
            // Example: if the safe rotation is 90° about Z, the grabbed part becomes identity and
            // every child is turned -90° about the grabbed part's safe position. This keeps the
            // subtree's arrangement relative to the grabbed part.
            doubleQuat baselineToIdentity = doubleQuat.Inverse(grabbedPart.Asmb2ParentAsmbSafe);

            grabbedPart.Asmb2ParentAsmbSafe = doubleQuat.Identity;
            var iterator = new PartTreeChildrenIterator(grabbedPart);
            while (iterator.GetNextNode() is Part child)
            {
                child.Asmb2ParentAsmbSafe = QuaternionEx.NormalizeOrIdentity(
                    baselineToIdentity * child.Asmb2ParentAsmbSafe);

                double3 safeOffset = child.PositionParentAsmbSafe
                    - grabbedPart.PositionParentAsmbSafe;
                child.PositionParentAsmbSafe = grabbedPart.PositionParentAsmbSafe
                    + Double3Ex.Transform(safeOffset, baselineToIdentity);
            }
        }

        public void EditorResetRotation()
        {
            // On the grabbed path only the user rotation and the safe poses change. The live pose
            // is not rebuilt here.
            if (Highlighted != null && Highlighted.Grabbed)
            {
                // Clears all manual rotation
                Highlighted.GrabbedUserRotation = doubleQuat.Identity;
                ResetGrabbedPartRotationBaseline(Highlighted);
                return;
            }

            if (Selected is not Part selected)
            {
                return;
            }

            // Falls back to identity when no surface mount can be computed, for example with no
            // parent, no camera, a connector attachment or no hit.
            if (!TryComputeAttachedMountQuat(selected, out doubleQuat newQuat))
            {
                newQuat = doubleQuat.Identity;
            }

            // delta is the rotation that turns the old rotation into the new one. It is applied to
            // every child below.
            doubleQuat delta = QuaternionEx.NormalizeOrIdentity(
                newQuat * doubleQuat.Inverse(selected.Asmb2ParentAsmb));

            // Apply the new rotation about the connection pivot
            double3 pivotLocalOffset = GetConnectionPivotLocalOffset(selected);
            // The pivot is placed with the old rotation and the position is then recomputed with
            // the new one, so the pivot stays put. Swapping these two steps would move the pivot.
            double3 pivotWorld = selected.PositionParentAsmb
                + Double3Ex.Transform(pivotLocalOffset, selected.Asmb2ParentAsmb);
            selected.Asmb2ParentAsmb = newQuat;
            selected.PositionParentAsmb = pivotWorld
                - Double3Ex.Transform(pivotLocalOffset, selected.Asmb2ParentAsmb);

            // Rotate the subtree with the part about the pivot
            var iterator = new PartTreeChildrenIterator(selected);
            while (iterator.GetNextNode() is Part child)
            {
                child.Asmb2ParentAsmb = QuaternionEx.NormalizeOrIdentity(
                    delta * child.Asmb2ParentAsmb);

                double3 offset = child.PositionParentAsmb - pivotWorld;
                child.PositionParentAsmb = pivotWorld + Double3Ex.Transform(offset, delta);
            }
        }

        /// <summary>
        /// Computes a surface-attached part's mount rotation from where a ray from the part toward its parent hits the parent
        /// </summary>
        private bool TryComputeAttachedMountQuat(Part part, out doubleQuat mountQuat)
        {
            mountQuat = doubleQuat.Identity;

            // Attached-mount rotation needs a parent and a camera to cast the ray from.
            Part? parent = part.TreeParent;
            if (parent == null || EditorCamera == null)
            {
                return false;
            }

            // Default mount axis is -Z
            double3 mountLocal = new(0.0, 0.0, -1.0);

            // A part connected to its parent by a connector is left alone; a surface connector sets the mount axis
            for (int i = 0; i < part.Connectors.Count; ++i)
            {
                Part.Connector connector = part.Connectors[i];
                if (connector.Connection?.OtherConnector(connector) is Part.Connector other && other.Parent == parent)
                {
                    return false;
                }

                if ((connector.Flags & Part.Connector.Flag.ToSurface) != 0)
                {
                    mountLocal = -Double3Ex.Transform(
                        new double3(1.0, 0.0, 0.0), connector.Asmb2ParentAsmb);
                }
            }

            double4x4 matrixAsmb2Ego = EditingSpace.GetMatrixAsmb2Ego(EditorCamera);
            double3 partWorld = part.PositionEgo(in matrixAsmb2Ego);
            double3 parentWorld = parent.PositionEgo(in matrixAsmb2Ego);

            // The ray runs from the part's centre toward the parent's centre. Coinciding positions
            // give no direction, so the method fails.
            double3 dir = (parentWorld - partWorld).NormalizeOrZero();
            if (dir.LengthSquared() < 1e-10)
            {
                return false;
            }

            // Hit the parent from the part center
            var ray = new Ray(partWorld, dir);
            Part? hitPart = null;
            double distance = double.MaxValue;
            double3 hitNormalOnPart = default;
            // The nearest hit among the parent's SubParts is kept, along with the normal at that
            // hit.
            foreach (Part other in parent.SubParts)
            {
                if (other.RayCastEgoSubPart(
                        in matrixAsmb2Ego,
                        ray,
                        out double hitDistanceEgo,
                        out _,
                        out _,
                        out double3 hitNormal,
                        out _,
                        out _))
                {
                    if (distance > hitDistanceEgo)
                    {
                        hitPart = other;
                        distance = hitDistanceEgo;
                        hitNormalOnPart = hitNormal;
                    }
                }
            }

            if (hitPart == null)
            {
                return false;
            }

            // The hit normal is carried to vehicle-asmb by hitPart's rotation, then by the inverse
            // of part.ParentAsmb2VehicleAsmb. A zero result fails.
            doubleQuat parentVehicleAsmb2Parent = doubleQuat.Inverse(part.ParentAsmb2VehicleAsmb);
            double3 surfaceNormalInPartFrame = Double3Ex.NormalizeOrZero(Double3Ex.Transform(
                Double3Ex.Transform(hitNormalOnPart, hitPart.Asmb2VehicleAsmb),
                parentVehicleAsmb2Parent));
            if (surfaceNormalInPartFrame.LengthSquared() < 1e-10)
            {
                return false;
            }

            mountQuat = ComputeMountQuat(
                mountLocal,
                surfaceNormalInPartFrame,
                parent.Asmb2VehicleAsmb,
                parentVehicleAsmb2Parent);
            return true;
        }

        /// <summary>
        /// Turns the other connector's frame half a turn about its forward axis, giving the orientation that mates with it.
        /// </summary>
        internal static doubleQuat ComputeMatedConnectorRotation(doubleQuat otherConnectorAsmb2VehicleAsmb)
        {
            // The other connector's +Z axis is carried into the tree frame, and the frame is
            // turned half a turn (τ/2) about it.
            double3 otherForwardInTreeFrame =
                Double3Ex.Transform(new double3(0.0, 0.0, 1.0), otherConnectorAsmb2VehicleAsmb);
            doubleQuat flipAboutOtherForward
                = doubleQuat.CreateFromAxisAngle(otherForwardInTreeFrame, Math.Tau / 2.0);
            return flipAboutOtherForward * otherConnectorAsmb2VehicleAsmb;
        }

        /// <summary>
        /// Finds the first connector on the grabbed part that mates with a connector on its parent.
        /// It measures how far the grabbed connector is turned from the mated reference and keeps
        /// only the part returned by GetTwistAboutAxis about the other connector's X axis. That
        /// twist becomes the user rotation and is folded into the safe pose. The method returns
        /// false with no parent or no such connector.
        /// </summary>
        private static bool TryRecoverMatedConnectorTwist(Part grabbedPart)
        {
            Part? parentPart = grabbedPart.TreeParent;
            if (parentPart == null)
            {
                return false;
            }

            for (int connectorIndex = 0; connectorIndex < grabbedPart.Connectors.Count; ++connectorIndex)
            {
                Part.Connector grabbedConnector = grabbedPart.Connectors[connectorIndex];
                if (grabbedConnector.Connection?.OtherConnector(grabbedConnector)
                        is not Part.Connector otherConnector
                    || otherConnector.Parent != parentPart)
                {
                    continue;
                }

                doubleQuat otherConnectorAsmb2VehicleAsmb = otherConnector.Asmb2VehicleAsmb;

                double3 connectorAxisInTreeFrame = Double3Ex.Transform(
                    new double3(1.0, 0.0, 0.0),
                    otherConnectorAsmb2VehicleAsmb);
                doubleQuat mateReference = ComputeMatedConnectorRotation(otherConnectorAsmb2VehicleAsmb);
                doubleQuat fullTwist
                    = grabbedConnector.Asmb2VehicleAsmb * QuaternionEx.Inverse(mateReference);

                grabbedPart.GrabbedUserRotation = QuaternionEx.GetTwistAboutAxis(fullTwist, connectorAxisInTreeFrame);
                StoreLivePoseAsSafe(grabbedPart);
                return true;
            }

            return false;
        }
    }
}
