using System.Buffers;
using Ellatix.Collections;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using BepuPhysics.CollisionDetection;
using CommunityToolkit.HighPerformance.Buffers;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Thumbnails;
using Microsoft.Extensions.Logging;

namespace DORDEREN;

public partial class VehicleEditor : IDisposable
{
    #region Class Helpers

    /// <summary>
    /// Copies newPart, just attached to connectingToPart, onto every other member of
    /// connectingToPart's symmetry. A copy is first seated on the group's first part by rotating it
    /// back around each enclosing symmetry. Copies are then made from that first tree for every
    /// other member, and each copy is joined to its source through ApplyMirrorData. doConnect picks
    /// whether each copy is also surface-connected to its new parent.
    /// </summary>
    public static void HandleInheritMirror(Part newPart, Part connectingToPart, bool doConnect = true)
    {
        // A part outside any symmetry has nothing to mirror onto, so no copies are made.
        if (!connectingToPart.SymmetryLink.HasValue)
        {
            return;
        }

        // The first part of the first symmetry group is the reference every other copy is rotated
        // from.
        Part baseConnectingPart = connectingToPart.SymmetryLink.Value.Symmetries[0].Parts[0];
        // -1 marks that newPart already hangs on the reference part; any other value is handed to
        // GetSymmetryLocation to walk back out to the reference.
        int symmetryStepsInsideGroup = baseConnectingPart == connectingToPart ? -1 : connectingToPart.SymmetryLink.Value.GetSymmetryPartIndex(connectingToPart);

        int countInNewGroups;
        int flatNewPartsCount = 0;
        if (!newPart.SymmetryLink.HasValue)
        {
            countInNewGroups = 1;
        }
        else
        {
            // When newPart has its own symmetry, the larger of its first group's order and the
            // count of parts over all its groups sizes the scratch span; otherwise one slot holds
            // newPart.
            countInNewGroups = newPart.SymmetryLink.Value.Symmetries[0].Order;
            foreach (Part.SymmetryData symmetryData in newPart.SymmetryLink.Value.Symmetries)
                flatNewPartsCount += symmetryData.Parts.Count;
        }

        using SpanOwner<Part> newMirroredParts = SpanOwner<Part>.Allocate(Math.Max(countInNewGroups, flatNewPartsCount));
        {
            // Holds, in order, the new parts that already exist on a member of the symmetry, so
            // the second phase can pair them with ApplyMirrorData instead of copying them again.
            Span<Part> localNewMirroredParts = newMirroredParts.Span;

            // Read position in localNewMirroredParts; it moves on each time a slot is paired with
            // a source tree in the second phase.
            int newlyMirroredPartsIndex = 0;
            int partsCount = 1; // Count the newly added part here.

            // The tree on the reference part that every later copy is deserialized from and
            // mirrored against.
            Part rootOfFirstNewMirroredTree = null;

            // Initially apply mirroring from the new part outward to other symmetries in newPartSymmetry
            if (symmetryStepsInsideGroup < 0)
            {
                // newPart already sits on the reference part, so it serves directly as the source
                // of every copy.
                rootOfFirstNewMirroredTree = newPart;
            }
            else if (newPart.SymmetryLink.HasValue)
            {
                // First just copy everything to a flat Span<Part>
                int writeIndex = 0;
                // Flattens newPart's own symmetry groups group by group, so the span lists every
                // part in newPart's symmetry.
                foreach (Part.SymmetryData symmetryData in newPart.SymmetryLink.Value.Symmetries)
                {
                    foreach (Part part in symmetryData.Parts)
                    {
                        localNewMirroredParts[writeIndex] = part;
                        writeIndex++;
                    }
                }

                // One fresh group based on the reference part; its Order is newPart's first-group
                // order, and each copy made below is added to its Parts.
                Part.SymmetryLinkData newGroupSymmetry = new()
                {
                    Symmetries = new()
                };
                Part.SymmetryData newLocalSymmetry = new()
                {
                    Base = baseConnectingPart,
                    Order = countInNewGroups,
                    Parts = new(),
                };
                newGroupSymmetry.Symmetries.Add(newLocalSymmetry);

                foreach (Part mirroredPart in localNewMirroredParts)
                {
                    // Attach and optionally connect new part to mirrored parent
                    {
                        uint nextId = 1;
                        // Each copy is made by serializing the part's subtree with ids counted
                        // from 1 and deserializing it into a new tree, whose root is then hung on
                        // the reference part.
                        PartTree loaded = PartTree.Deserialize(mirroredPart.GetReferenceWithChildren(ref nextId));

                        Part mirroredRoot = loaded.Root;
                        baseConnectingPart.AddChild(loaded.Root);

                        if (doConnect)
                            Part.Connection.ConnectSurfaceMount(loaded.Root, baseConnectingPart);

                        // "newGroupSymmetry" applies to mirroredRoot and everything downstream
                        rootOfFirstNewMirroredTree ??= mirroredRoot;

                        // Every copy is given the same newGroupSymmetry value, so they all list
                        // one group.
                        mirroredRoot.SymmetryLink = newGroupSymmetry;
                        mirroredRoot.SymmetryLink.Value.Symmetries[0].Parts.Add(mirroredRoot);

                        // Walks outward through nested symmetries from connectingToPart's position
                        // and undoes each step's rotation, so the copy ends up where it would sit
                        // on the reference part; the walk stops when the distance reaches zero.
                        int distanceSymmetricSymmetryUp = symmetryStepsInsideGroup;
                        while (distanceSymmetricSymmetryUp != 0)
                        {
                            var (outerGroupIndex, symmInGroup)  = connectingToPart.SymmetryLink.Value.GetSymmetryLocation(distanceSymmetricSymmetryUp);
                            Part.SymmetryData outerSymmetryData = connectingToPart.SymmetryLink.Value.Symmetries[outerGroupIndex];

                            // In group 0 the step count is the index itself: symmInGroup 2 with
                            // Order 4 gives -2, a turn of -π. In an outer group it is
                            // -(symmInGroup % (Order - 1) + 1): symmInGroup 4 with Order 3 gives
                            // -(0 + 1) = -1.
                            int transformMultiplier = outerGroupIndex == 0
                                ? -symmInGroup
                                : -(symmInGroup % (outerSymmetryData.Order - 1) + 1);  // for subsequent sequenced pairs

                            // A zero step or a whole turn leaves every part where it is, so the
                            // tree walk is skipped.
                            if (transformMultiplier != 0 && Math.Abs(transformMultiplier) != outerSymmetryData.Order)
                            {
                                // The turn axis is the group base's local X axis expressed in the
                                // vehicle frame.
                                double3 axis = Double3Ex.Transform(double3.UnitX, outerSymmetryData.Base.Asmb2VehicleAsmb);
                                doubleQuat rotation = doubleQuat.CreateFromAxisAngle(axis, ((Math.PI * 2) / outerSymmetryData.Order) * transformMultiplier);
                                PartTreeIterator treeIterator = new(mirroredRoot);

                                while (true)
                                {
                                    Part part = treeIterator.GetNextNode();
                                    if (part == null)
                                    {
                                        break;
                                    }

                                    // Each part of the copied subtree is turned about the group
                                    // base's vehicle position: its offset from that point is
                                    // rotated, and its orientation gets the same rotation on the
                                    // left.
                                    part.PositionParentAsmb = Double3Ex.Transform(part.PositionVehicleAsmb - outerSymmetryData.Base.PositionVehicleAsmb, rotation) + outerSymmetryData.Base.PositionVehicleAsmb;
                                    part.Asmb2ParentAsmb = rotation * part.Asmb2ParentAsmb;
                                }
                            }

                            // Group 0 ends the walk. For an outer group, the next distance is
                            // symmInGroup / (Order - 1): symmInGroup 4 with Order 3 gives 2 and
                            // goes on, while 1 gives 0 and stops.
                            distanceSymmetricSymmetryUp = outerGroupIndex == 0 ? 0 : symmInGroup / (outerSymmetryData.Order - 1); // for subsequent sequenced pairs
                        }
                    }
                }
            }
            else
            {
                // Slot 0 keeps the placed newPart so the second phase can join it to the reference
                // tree instead of copying onto its parent again.
                localNewMirroredParts[0] = newPart;

                // Attach and optionally connect new part to mirrored parent
                uint nextId = 1;
                // Same copy-and-rotate-back as in the branch above, for a newPart that has no
                // symmetry of its own.
                PartTree loaded = PartTree.Deserialize(newPart.GetReferenceWithChildren(ref nextId));

                Part mirroredRoot = loaded.Root;
                baseConnectingPart.AddChild(loaded.Root);

                if (doConnect)
                    Part.Connection.ConnectSurfaceMount(loaded.Root, baseConnectingPart);

                rootOfFirstNewMirroredTree ??= mirroredRoot;

                int distanceSymmetricSymmetryUp = symmetryStepsInsideGroup;
                while (distanceSymmetricSymmetryUp != 0)
                {
                    var (outerGroupIndex, symmInGroup) = connectingToPart.SymmetryLink.Value.GetSymmetryLocation(distanceSymmetricSymmetryUp);
                    Part.SymmetryData outerSymmetryData = connectingToPart.SymmetryLink.Value.Symmetries[outerGroupIndex];

                    int transformMultiplier = outerGroupIndex == 0
                        ? -symmInGroup
                        : -(symmInGroup % (outerSymmetryData.Order - 1) + 1);  // for subsequent sequenced pairs

                    if (transformMultiplier != 0 && Math.Abs(transformMultiplier) != outerSymmetryData.Order)
                    {
                        double3 axis = Double3Ex.Transform(double3.UnitX, outerSymmetryData.Base.Asmb2VehicleAsmb);
                        doubleQuat rotation = doubleQuat.CreateFromAxisAngle(axis, ((Math.PI * 2) / outerSymmetryData.Order) * transformMultiplier);
                        PartTreeIterator treeIterator = new(mirroredRoot);

                        while (true)
                        {
                            Part part = treeIterator.GetNextNode();
                            if (part == null)
                            {
                                break;
                            }

                            part.PositionParentAsmb = Double3Ex.Transform(part.PositionVehicleAsmb - outerSymmetryData.Base.PositionVehicleAsmb, rotation) + outerSymmetryData.Base.PositionVehicleAsmb;
                            part.Asmb2ParentAsmb = rotation * part.Asmb2ParentAsmb;
                        }
                    }

                    distanceSymmetricSymmetryUp = outerGroupIndex == 0 ? 0 : symmInGroup / (outerSymmetryData.Order - 1); // for subsequent sequenced pairs
                }
            }

            // Second phase: for each symmetry group of the reference part, puts a copy of the
            // first new tree on every other member, turned by that member's share of a full
            // circle.
            int symIndex = 0;
            while (symIndex < baseConnectingPart.SymmetryLink.Value.Symmetries.Count)
            {
                Part.SymmetryData symmetries = baseConnectingPart.SymmetryLink.Value.Symmetries[symIndex];
                // The mirror axis is this group base's local X axis in the vehicle frame.
                double3 axisOfMirror = Double3Ex.Transform(double3.UnitX, symmetries.Base.Asmb2VehicleAsmb);

                // A source tree without symmetry is copied once per group member; one with
                // symmetry is handled group by group through the flat-index helpers.
                if (!rootOfFirstNewMirroredTree.SymmetryLink.HasValue)
                {
                    for (int symmPartIndex = 0; symmPartIndex < symmetries.Parts.Count; symmPartIndex++)
                    {
                        // base connecting part has already been placed
                        if (symmetries.Parts[symmPartIndex] == baseConnectingPart)
                        {
                            continue;
                        }

                        partsCount++;

                        // next group, "newPart", already placed and probably needs applySymmetry
                        if (symmetries.Parts[symmPartIndex] == newPart.TreeParent)
                        {
                            // newPart's parent already carries newPart, so that part is only
                            // linked to the reference tree's symmetry; no new copy is made.
                            ApplyMirrorData(rootOfFirstNewMirroredTree, localNewMirroredParts[newlyMirroredPartsIndex], symmetries.Base, symmetries.Order);
                            newlyMirroredPartsIndex++;
                            continue;
                        }

                        // Member index k of an Order-n group sits k·2π/n around the axis: index 2
                        // of Order 4 gives π.
                        doubleQuat rotatedQuat = QuaternionEx.CreateFromAxisAngle(axisOfMirror, ((Math.PI * 2) / symmetries.Order) * symmPartIndex);

                        // Place the same tree that generated our new hookedInPart, then symmetry transform them
                        uint nextId = 1;
                        // The copy is made from the reference tree, not newPart, so it starts in
                        // the reference pose before being rotated.
                        PartTree loaded = PartTree.Deserialize(rootOfFirstNewMirroredTree.GetReferenceWithChildren(ref nextId));

                        Part mirroredRoot = loaded.Root;

                        symmetries.Parts[symmPartIndex].AddChild(loaded.Root);

                        if (doConnect)
                            Part.Connection.ConnectSurfaceMount(loaded.Root, symmetries.Parts[symmPartIndex]);

                        // Linking runs before the rotation; ApplyMirrorData pairs parts by tree
                        // order, not by position, so the order of these two steps does not change
                        // the result.
                        ApplyMirrorData(rootOfFirstNewMirroredTree, mirroredRoot, symmetries.Base, symmetries.Order);

                        // Rotates every part of the copied subtree about the group base, as in the
                        // walk-back step above.
                        PartTreeIterator treeIterator = new(mirroredRoot);
                        while (true)
                        {
                            Part part = treeIterator.GetNextNode();
                            if (part == null)
                            {
                                break;
                            }

                            part.PositionParentAsmb = Double3Ex.Transform(part.PositionVehicleAsmb - symmetries.Base.PositionVehicleAsmb, rotatedQuat) + symmetries.Base.PositionVehicleAsmb;
                            part.Asmb2ParentAsmb = rotatedQuat * part.Asmb2ParentAsmb;
                        }
                    }
                }
                else
                {
                    // The reference tree's own symmetry parts each need copies on the matching
                    // members of this group of the reference part.
                    int numberOfSymmetryGroups = rootOfFirstNewMirroredTree.SymmetryLink.Value.Symmetries.Count;

                    for (int mirroredSymmetryIndex = 0; mirroredSymmetryIndex < numberOfSymmetryGroups; mirroredSymmetryIndex++)
                    {
                        Part.SymmetryData symData = rootOfFirstNewMirroredTree.SymmetryLink.Value.Symmetries[mirroredSymmetryIndex];

                        for (int symDataPartIndx = 0; symDataPartIndx < symData.Parts.Count; symDataPartIndx++)
                        {
                            Part currAlreadySymmetricalPart = symData.Parts[symDataPartIndx];

                            // Do NOT use the symmetry parts on currAlreadySymmetricalPart.
                            // It is either the first symmetrical part, meaning we have a symmetry link from the root of the first tree,
                            // or it is symmetrical to something which is not symmetrical to the root of the first tree.

                            // Find where current part appears in the new tree
                            Part thisPartTree = currAlreadySymmetricalPart.TreeParent;
                            // Finds which group of the reference part's symmetry holds this part's
                            // parent, and where in that group.
                            var (mirrorSymmGroupIndx, key) = baseConnectingPart.SymmetryLink.Value.FindPartLocation(thisPartTree);

                            // Now find the flat index where the mirrored part should appear in connectingToPart
                            int mirroredFlatIndex =
                                baseConnectingPart.SymmetryLink.Value.ComputeMirrorParentFlatIndex(mirrorSymmGroupIndx, key, symIndex);

                            // An Order-n group has n - 1 members besides the one already carrying
                            // the part, so n - 1 copies are placed at consecutive flat indices.
                            for (int thisOrderIndex = 0; thisOrderIndex < symmetries.Order - 1; thisOrderIndex++)
                            {
                                // The parent for this copy is read from the reference part's
                                // symmetry by flat index, and the index then steps to the next
                                // member.
                                Part mirroredPart = baseConnectingPart.SymmetryLink.Value.GetPartAtFlatIndex(mirroredFlatIndex);
                                mirroredFlatIndex++;

                                // The bounds test stops pairing once every slot of
                                // localNewMirroredParts has been used; after that, even newPart's
                                // parent gets a fresh copy.
                                if (mirroredPart == newPart.TreeParent &&
                                    newlyMirroredPartsIndex < localNewMirroredParts.Length)
                                {
                                    // If the part we're mirroring to is the base of our new part, we should use the
                                    // already created mirrored part instead of creating a new one.

                                    ApplyMirrorData(currAlreadySymmetricalPart, localNewMirroredParts[newlyMirroredPartsIndex], symmetries.Base, symmetries.Order);
                                    newlyMirroredPartsIndex++;
                                    continue;
                                }

                                // Step thisOrderIndex + 1 places the first copy one share of the
                                // circle from the source: Order 3 gives 2π/3 and then 4π/3.
                                doubleQuat rotatedQuat = QuaternionEx.CreateFromAxisAngle(axisOfMirror, ((Math.PI * 2) / symmetries.Order) * (thisOrderIndex + 1));

                                // Place the same tree that generated our new hookedInPart, then symmetry transform them
                                uint nextId = 1;
                                // The copy is taken from the already symmetrical part, so its
                                // whole subtree follows into the copy.
                                PartTree loaded = PartTree.Deserialize(currAlreadySymmetricalPart.GetReferenceWithChildren(ref nextId));

                                Part mirroredRoot = loaded.Root;

                                mirroredPart.AddChild(loaded.Root);

                                if (doConnect)
                                    Part.Connection.ConnectSurfaceMount(loaded.Root, mirroredPart);

                                // Links the source tree with the copy before rotation, as in the
                                // branch above.
                                ApplyMirrorData(currAlreadySymmetricalPart, mirroredRoot, symmetries.Base, symmetries.Order);

                                PartTreeIterator treeIterator = new(mirroredRoot);
                                while (true)
                                {
                                    Part part = treeIterator.GetNextNode();
                                    if (part == null)
                                    {
                                        break;
                                    }

                                    part.PositionParentAsmb = Double3Ex.Transform(part.PositionVehicleAsmb - symmetries.Base.PositionVehicleAsmb, rotatedQuat) +
                                                              symmetries.Base.PositionVehicleAsmb;
                                    part.Asmb2ParentAsmb = rotatedQuat * part.Asmb2ParentAsmb;
                                }
                            }
                        }
                    }
                }

                // Moves on to the reference part's next symmetry group; groups are re-read by
                // index on each pass.
                symIndex++;
            }
        }

    }

    /// <summary>
    /// Joins each part of part's tree to the part at the same iteration position in mirroredPart's
    /// tree. It gives both the same sequence group and records the pair in a symmetry group based
    /// on mirrorBase with the given order. The two trees must have matching structure, since
    /// pairing is by position in the walk.
    /// </summary>
    public static void ApplyMirrorData(Part part, Part mirroredPart, Part mirrorBase, int order)
    {
        PartTreeIterator ogTree = new(part);
        PartTreeIterator mirroredTree = new(mirroredPart);
        Part from;
        // The walk stops as soon as either tree runs out of parts, so any extra parts in the
        // longer tree stay unpaired.
        while ((from = ogTree.GetNextNode()) != null && mirroredTree.GetNextNode() is { } toPart)
        {
            // Assign sequence groups for pairing
            if (from.IsSequenceable)
            {
                // An existing group on the source wins, then one on the copy, else a new id:
                // source 0 and copy 7 gives 7 to both.
                int seqGroup = from.SequenceGroup > 0 ? from.SequenceGroup : (toPart.SequenceGroup > 0 ? toPart.SequenceGroup : Part.GetNextSequenceGroupId());
                if (from.SequenceGroup != seqGroup) from.SetSequenceGroup(seqGroup);
                if (toPart.SequenceGroup != seqGroup) toPart.SetSequenceGroup(seqGroup);
            }

            bool addedNewSymmetryLink = false;
            // A source without a link gets an empty one, and the flag records that the source
            // itself must be listed in the new group below.
            if (from.SymmetryLink == null)
            {
                from.SymmetryLink = new Part.SymmetryLinkData
                {
                    Symmetries = new()
                };
                addedNewSymmetryLink = true;
            }
            else
            {
                // Check if we can just use a preexisting symmetry to symmetry mirroring to part.
                // This is the case when we are e.g. adding an engine to already symmetrical parts.
                bool linkedToExistingSymmetry = false;
                // Only a group with this exact base can take the copy; a group with another base
                // does not match, and a new group is added below instead.
                for (int symIndex = 0; symIndex < from.SymmetryLink.Value.Symmetries.Count; symIndex++)
                {
                    if (from.SymmetryLink.Value.Symmetries[symIndex].Base != mirrorBase)
                    {
                        continue;
                    }

                    // The copy gets a link over the source's Symmetries and is added to the
                    // matching group, then the pair is done.
                    toPart.SymmetryLink = new Part.SymmetryLinkData()
                    {
                        Symmetries = from.SymmetryLink.Value.Symmetries,
                    };

                    from.SymmetryLink.Value.Symmetries[symIndex].Parts.Add(toPart);
                    linkedToExistingSymmetry = true;
                    break;
                }

                if (linkedToExistingSymmetry)
                {
                    continue;
                }
            }

            // A new source link lists both parts; a source that already had symmetry with other
            // bases lists only the copy in this new group.
            Part.SymmetryData trueSymmetryData = new()
            {
                Base = mirrorBase,
                Order = order,
                Parts = addedNewSymmetryLink ? [from, toPart] : [toPart]
            };

            from.SymmetryLink.Value.Symmetries.Add(trueSymmetryData);

            // Gives the copy a link over the source's Symmetries after the new group has been
            // added.
            toPart.SymmetryLink = new Part.SymmetryLinkData()
            {
                Symmetries = from.SymmetryLink.Value.Symmetries,
            };
        }
    }
#endregion

#region Editor Functionality

    /// <summary>
    /// Runs the per-frame connector snapping for a grabbed part while connecting. The order of
    /// steps matters: a face snap already in force wins, then a connector seat. Only when neither
    /// applies and face snapping is enabled is HandleSnapping tried.
    /// </summary>
    public void UpdateConnectors(in double4x4 matrixVehicleAsmb2Ego, doubleQuat vehicleAsmb2Ego, Viewport inViewport, double inDeltaTime)
    {
        if (!Connecting || Highlighted is not { Grabbed: true } part)
            return;

        if (FaceSnapped)
        {
            return;
        }

        // Can this part connect to any existing parts?
        if (HandleConnectorConnections(in matrixVehicleAsmb2Ego, vehicleAsmb2Ego, inViewport, part))
        {
            // A seated connector fixes the part's pose this frame, so face snapping must not move
            // it.
            return;
        }

        // !FaceSnapping to disable glidy stacking.
        if (!FaceSnapping)
        {
            return;
        }

        // This handles moving the part alongside a surface mounted part
        for (int i = 0; i < part.Connectors.Count; i++)
        {
            // We do not want to snap face to surface mounted part connectors
            if ((part.Connectors[i].Flags & Part.Connector.Flag.ToSurface) != 0)
            {
                // One surface-mount connector is enough to leave the whole method, so such parts
                // are never face-snapped here.
                return;
            }
        }

        HandleSnapping(in matrixVehicleAsmb2Ego, vehicleAsmb2Ego, inViewport.GetCamera());
    }

    /// <summary>
    /// Clears the grab, highlight and selection flags on the highlighted part and Selected on the
    /// parts its children iterator yields; with nothing highlighted, nothing changes.
    /// </summary>
    private void ClearHighlightedState()
    {
        if (Highlighted == null)
            return;

        Highlighted.Grabbed = false;
        Highlighted.Highlighted = false;
        Highlighted.Selected = false;

        PartTreeChildrenIterator childrenIterator = new(Highlighted);
        while (true)
        {
            Part child = childrenIterator.GetNextNode();
            if (child == null)
            {
                break;
            }

            child.Selected = false;
        }
    }

#endregion

#region Rendering

    /// <summary>
    /// <para>
    ///     Called by the host after gathering interaction and positioning of the gizmo
    ///     for the editing space, but before actually rendering its UI.
    /// </para>
    /// <para>
    ///     Good place to add render UI objects ahead of the scene graph being traversed.
    /// </para>
    /// </summary>
    /// <param name="viewport"></param>
    /// <param name="deltaTime"></param>
    public void OnPreRender(Viewport viewport, double deltaTime)
    {
        // The dynamic thumbnail only renders while the part grid is open; otherwise the hover is
        // cleared so a reopened window starts without a stale preview.
        if (ShowPartWindow)
        {
            DynamicThumbnail?.Render(deltaTime);
        }
        else
        {
            SetHoveredPartTemplate(null);
        }

        Camera camera = viewport.GetCamera();
        // The rotation and matrix from the vehicle assembly frame to the ego frame are computed
        // once and passed to every drawing call below.
        doubleQuat vehicleAsmb2Ego = EditingSpace.Asmb2Ecl;
        double4x4 matrixVehicleAsmb2Ego = EditingSpace.GetMatrixAsmb2Ego(camera);

        // While a part is grabbed in connect mode, rings mark free connectors it could seat on,
        // and its own free connectors.
        if (Connecting && Highlighted is { Grabbed: true })
        {
            // Check whether the grabbed part has any connector that is not surface mounted.
            bool haveNonSurfaceConnector = false;

            foreach (Part.Connector connector in Highlighted.Connectors)
            {
                
                if ((connector.Flags & Part.Connector.Flag.ToSurface) != 0)
                    continue;
                
                haveNonSurfaceConnector = true;

                break;
            }
            
            // Only draw if we actually have a connector, I see no reason to stack surface mounted parts.
            if (haveNonSurfaceConnector)
            {
                // Render compatible connectors
                foreach (Part.Connector connector in Highlighted.Connectors)
                {
                    // Every other part's connectors are tested against each of the grabbed part's
                    // connectors, so a target connector compatible with several of them is queued
                    // once per match.
                    foreach (Part part in EditingSpace.AllParts)
                    {
                        if (part == Highlighted)
                        {
                            continue;
                        }

                        foreach (Part.Connector inverseConnector in part.Connectors)
                        {
                            // Make sure we're highlighting connectors compatible with the just grabbed part only if they're compatible with the just grabbed part
                            if (!connector.CanConnect(inverseConnector))
                            {
                                continue;
                            }

                            // Connectors that already have a connection are skipped inside
                            // SetConnectorRenderData, so only free targets get a ring.
                            SetConnectorRenderData(in matrixVehicleAsmb2Ego, vehicleAsmb2Ego, inverseConnector, viewport);
                        }
                    }
                }
            }

            // The grabbed part's own free connectors are ringed even when it has only
            // surface-mount connectors.
            foreach (Part.Connector connector in Highlighted.Connectors)
            {
                SetConnectorRenderData(in matrixVehicleAsmb2Ego, vehicleAsmb2Ego, connector, viewport);
            }
        }

        // Rings in _connectorHighlights are drawn whether or not a part is grabbed.
        foreach (Part.Connector connector in _connectorHighlights)
            DrawConnectorRing(in matrixVehicleAsmb2Ego, vehicleAsmb2Ego, connector, viewport, CONNECTOR_RING);

        // The translate, rotate and scale gizmos are updated in turn, each with the same frame
        // transforms and delta time.
        UpdateTranslateGizmo(in matrixVehicleAsmb2Ego, vehicleAsmb2Ego, viewport, deltaTime);
        UpdateRotationGizmo(in matrixVehicleAsmb2Ego, vehicleAsmb2Ego, viewport, deltaTime);
        UpdateScaleGizmo(in matrixVehicleAsmb2Ego, vehicleAsmb2Ego, viewport, deltaTime);

        UpdateFuelNodeGizmo(in matrixVehicleAsmb2Ego, vehicleAsmb2Ego, viewport);
        DrawFuelLinePairingFeedback(in matrixVehicleAsmb2Ego);
        DrawFuelLinkEditingFeedback(in matrixVehicleAsmb2Ego);
    }

    /// <summary>
    /// Seats the grabbed part by a connector. A free connector of the part that lies within the
    /// capture radius on screen of a compatible free connector of the vehicle is stacked onto it;
    /// failing that, the part hangs by the top of its bounds from the best-scored from-surface
    /// connector near the cursor. A new seat attaches the part, with its sibling or inherited
    /// symmetry copies, and keeps it attached as a grab preview while it stays seated; a lost seat
    /// detaches it again. Returns true while the part is seated.
    /// </summary>
    private bool HandleConnectorConnections(in double4x4 matrixVehicleAsmb2Ego, doubleQuat vehicleAsmb2Ego, Viewport viewport, Part part)
    {
        Camera camera = viewport.GetCamera();
        // A preview counts as connector-seated only while it belongs to this part and recorded a
        // connector index; that is what lets an unchanged seat be kept.
        bool connectorPreview = IsGrabPreviewActiveFor(part) && _grabPreviewSnapConnectorIndex >= 0;
        // Turns vehicle-frame values into the part's parent frame for the from-surface seat.
        doubleQuat vehicleAsmb2ParentAsmb = doubleQuat.Inverse(part.ParentAsmb2VehicleAsmb);

        // Stack: the pair whose connectors lie closest together on screen. The pair the part is
        // seated on counts as free.
        Part.Connector? own = null, other = null;
        int ownIndex = -1;
        // Starting at the capture radius means only pairs closer than that radius on screen can be
        // chosen.
        double bestDistSq = FROM_SURFACE_CAPTURE_RADIUS_SQ;
        for (int i = 0; i < part.Connectors.Count; i++)
        {
            Part.Connector connector = part.Connectors[i];
            // Surface-mount connectors are not stacked; they are left to the from-surface search
            // below.
            if ((connector.Flags & Part.Connector.Flag.ToSurface) != 0)
                continue;
            double2 ownScreen = camera.EgoToScreenDouble(connector.PositionEgo(in matrixVehicleAsmb2Ego));
            foreach (Part otherPart in EditingSpace.AllParts)
            {
                // The part itself, grab-preview copies and parts below the grabbed part are
                // excluded, so the part cannot stack onto its own copies or children.
                if (ReferenceEquals(otherPart, part) || otherPart.GrabPreview || part.IsTreeParentOf(otherPart))
                    continue;
                foreach (Part.Connector otherConnector in otherPart.Connectors)
                {
                    // A connector already joined to this exact target stays a candidate even if
                    // CanConnect rejects it because it is occupied.
                    bool seated = connector.Connection is { } connection && connection.OtherConnector(connector) == otherConnector;
                    if (!seated && !connector.CanConnect(otherConnector))
                        continue;
                    double distSq = (camera.EgoToScreenDouble(otherConnector.PositionEgo(in matrixVehicleAsmb2Ego)) - ownScreen).LengthSquared();
                    // Off-screen connectors give NaN, which never compares as closer.
                    if (distSq < bestDistSq)
                    {
                        bestDistSq = distSq;
                        own = connector;
                        other = otherConnector;
                        ownIndex = i;
                    }
                }
            }
        }

        if (own != null && other != null)
        {
            // The seat is unchanged only if the preview came from a stack snap, on the same own
            // connector, and that connector is still connected.
            bool seatedHere = connectorPreview && _lastFromSurfaceConnectorPart == null && _grabPreviewSnapConnectorIndex == ownIndex && own.Connection != null;
            if (!seatedHere)
                DetachGrabPreview();

            // Moves the part and its subtree so its chosen connector meets the target connector,
            // keeping the user's extra rotation.
            MoveGrabbedSubtree(part, EditorSnapMath.SeatStack(new EditorSnapMath.StackSeatInput(
                part.PositionParentAsmb,
                part.Asmb2ParentAsmb,
                part.Asmb2ParentAsmbSafe,
                part.GrabbedUserRotation,
                own.PositionParentAsmb,
                own.Asmb2ParentAsmb,
                other.PositionVehicleAsmb,
                other.Asmb2VehicleAsmb)));
            // Records the stacking connector and forgets any from-surface choice, so a later
            // from-surface pick gets no hysteresis bonus from an old seat.
            _connectorSnappedConnector = own;
            _lastFromSurfaceConnectorPart = null;
            _lastFromSurfaceConnectorIndex = -1;

            // The preview copies follow the grabbed part's new pose, and no new attach happens.
            if (seatedHere)
            {
                UpdateGrabPreviewCopyTransforms(part);
                return true;
            }

            Part mount = other.Parent;
            // If the join fails the part has still been moved, and true is returned so face
            // snapping does not move it again this frame.
            if (!AttachSeatedPart(part, mount))
                return true;
            Part.Connection.Connect(own, other);

            // Sibling and symmetry copies are made inside one bulk change on the mount's tree, and
            // tanks are reconfigured only after it closes.
            mount.Tree.BeginBulkChange();
            HandleSiblingConnectors(part, ownIndex, other);
            if (InheritSymmetry)
                HandleInheritMirror(part, mount, false);
            mount.Tree.EndBulkChange();
            // The tanks take the propellant of the engines they now feed.
            mount.Tree.ResourceGroupList.ResetCachesAndReconfigureTanks();

            // Keeps the seat as a grab preview, marked with the part's own connector index.
            CaptureGrabPreview(part, mount, ownIndex);
            return true;
        }

        // From surface: candidates near the cursor, scored by their distance from it, how much
        // they face the camera and how far behind the nearest one they lie.
        _fromSurfaceCandidates.Clear();
        // Depth is measured along the camera's forward direction and used to favour the nearest
        // connectors.
        double3 cameraForward = camera.GetForwardEcl();
        double minDepth = double.MaxValue;
        foreach (Part otherPart in EditingSpace.AllParts)
        {
            if (ReferenceEquals(otherPart, part) || otherPart.GrabPreview || part.IsTreeParentOf(otherPart))
                continue;
            for (int j = 0; j < otherPart.Connectors.Count; j++)
            {
                Part.Connector connector = otherPart.Connectors[j];
                if ((connector.Flags & Part.Connector.Flag.FromSurface) == 0)
                    continue;
                // A connector already in use is skipped unless the other end of its connection is
                // the grabbed part.
                if (connector.Connection is { } connection && connection.OtherConnector(connector) != part)
                    continue;
                double3 positionEgo = connector.PositionEgo(in matrixVehicleAsmb2Ego);
                double screenDistSq = (camera.EgoToScreenDouble(positionEgo) - CursorPositionScreen).LengthSquared();
                // The negated test also drops NaN distances from off-screen connectors.
                if (!(screenDistSq <= FROM_SURFACE_CAPTURE_RADIUS_SQ))
                    continue;
                double depth = double3.Dot(positionEgo, cameraForward);
                minDepth = Math.Min(minDepth, depth);
                // FacingDot is the cosine between the connector's X axis and the direction from
                // the connector toward the ego origin; it is 1 when the axis points straight
                // there.
                _fromSurfaceCandidates.Add(new FromSurfaceCandidate
                {
                    OtherPart = otherPart,
                    ConnectorIndex = j,
                    ScreenDistSq = screenDistSq,
                    FacingDot = double3.Dot(Double3Ex.Transform(double3.UnitX, connector.Asmb2Ego(vehicleAsmb2Ego)), Double3Ex.NormalizeOrZero(-positionEgo)),
                    Depth = depth,
                });
            }
        }

        int best = -1;
        double bestScore = double.MaxValue;
        for (int k = 0; k < _fromSurfaceCandidates.Count; k++)
        {
            FromSurfaceCandidate candidate = _fromSurfaceCandidates[k];
            // The lowest score wins. A candidate at half the radius adds 0.25 times the cursor
            // weight, facing subtracts up to the facing weight, and the depth term adds nothing
            // when minDepth is not positive: depth 12 with minDepth 10 adds 0.2 times the depth
            // weight.
            double score = FROM_SURFACE_WEIGHT_CURSOR * candidate.ScreenDistSq / FROM_SURFACE_CAPTURE_RADIUS_SQ
                           - FROM_SURFACE_WEIGHT_FACING * candidate.FacingDot
                           + FROM_SURFACE_WEIGHT_DEPTH * (minDepth > 0.0 ? (candidate.Depth - minDepth) / minDepth : 0.0);
            // The connector chosen last frame gets a bonus, so close scores do not flip between
            // two connectors.
            if (ReferenceEquals(candidate.OtherPart, _lastFromSurfaceConnectorPart) && candidate.ConnectorIndex == _lastFromSurfaceConnectorIndex)
                score -= FROM_SURFACE_HYSTERESIS_BIAS;
            if (score < bestScore)
            {
                bestScore = score;
                best = k;
            }
        }

        // No candidate in range: any connector preview is dropped, the memory is cleared, and
        // false lets face snapping run.
        if (best < 0)
        {
            if (connectorPreview)
                DetachGrabPreview();
            _lastFromSurfaceConnectorPart = null;
            _lastFromSurfaceConnectorIndex = -1;
            return false;
        }

        FromSurfaceCandidate chosen = _fromSurfaceCandidates[best];
        Part.Connector surfaceConnector = chosen.OtherPart.Connectors[chosen.ConnectorIndex];
        // The seat is unchanged when the preview exists and the same connector on the same part
        // wins again.
        bool hangingHere = connectorPreview && ReferenceEquals(_lastFromSurfaceConnectorPart, chosen.OtherPart) && _lastFromSurfaceConnectorIndex == chosen.ConnectorIndex;
        if (!hangingHere)
            DetachGrabPreview();

        // Hangs the part below the connector by the top of its bounding box, using its scale and
        // its safe rotation.
        MoveGrabbedSubtree(part, EditorSnapMath.SeatFromSurface(new EditorSnapMath.FromSurfaceSeatInput(
            part.PositionParentAsmb,
            part.Asmb2ParentAsmb,
            GetGrabbedEffectiveSafeRotation(part, part),
            part.Scale,
            part.BoundingBoxPartAsmb.Max.Z,
            vehicleAsmb2ParentAsmb,
            surfaceConnector.PositionVehicleAsmb,
            surfaceConnector.Asmb2VehicleAsmb,
            chosen.OtherPart.Asmb2VehicleAsmb)));
        // Remembered for the hysteresis bonus and for recognising an unchanged seat next frame.
        _lastFromSurfaceConnectorPart = chosen.OtherPart;
        _lastFromSurfaceConnectorIndex = chosen.ConnectorIndex;

        if (hangingHere)
        {
            UpdateGrabPreviewCopyTransforms(part);
            return true;
        }

        // A failed join still returns true, so the moved part is not face-snapped this frame.
        if (!AttachSeatedPart(part, chosen.OtherPart))
            return true;
        // Connects the part itself to the surface connector; no sibling copies are made for a
        // from-surface seat.
        Part.Connection.Connect(part, surfaceConnector);

        if (InheritSymmetry)
        {
            chosen.OtherPart.Tree.BeginBulkChange();
            HandleInheritMirror(part, chosen.OtherPart, false);
            chosen.OtherPart.Tree.EndBulkChange();
        }

        // Keeps the seat as a grab preview, marked with the surface connector's index on the
        // mount.
        CaptureGrabPreview(part, chosen.OtherPart, chosen.ConnectorIndex);
        return true;
    }

    /// <summary>
    /// Moves the grabbed part to a pose in its parent frame; the parts below it follow rigidly.
    /// </summary>
    private static void MoveGrabbedSubtree(Part part, EditorSnapMath.Pose pose)
    {
        // The change of orientation from the old pose to the new one, normalized, so the children
        // can be carried along by the same turn.
        doubleQuat delta = QuaternionEx.NormalizeOrIdentity(pose.Rotation * doubleQuat.Inverse(part.Asmb2ParentAsmb));
        double3 oldPosition = part.PositionParentAsmb;
        part.PositionParentAsmb = pose.Position;
        part.Asmb2ParentAsmb = pose.Rotation;

        PartTreeChildrenIterator iterator = new(part);
        while (iterator.GetNextNode() is { } child)
        {
            // Each child keeps its offset from the part turned by delta: an offset of (1,0,0)
            // under a quarter turn about Z becomes (0,1,0) from the new position.
            child.PositionParentAsmb = pose.Position + Double3Ex.Transform(child.PositionParentAsmb - oldPosition, delta);
            child.Asmb2ParentAsmb = QuaternionEx.NormalizeOrIdentity(delta * child.Asmb2ParentAsmb);
        }
    }

    /// <summary>
    /// Joins the floating tree of the grabbed part to target, as a face snap does: the part and
    /// its children take the target's stage and turn opaque. False when the part is not floating
    /// or the join fails.
    /// </summary>
    private bool AttachSeatedPart(Part part, Part target)
    {
        // Only a part whose tree is still in the floating list can be joined; this removal takes
        // the tree off that list before AddChild runs.
        if (!UnattachedPartTrees.Remove(part.Tree))
            return false;

        PartTree tree = part.Tree;
        tree.BeginBulkChange();
        // The stage and opacity changes are grouped in one bulk change on the floating tree.
        part.SetStage(target.Stage);
        PartTreeChildrenIterator iterator = new(part);
        while (iterator.GetNextNode() is { } child)
        {
            child.FakeTranslucent = false;
            child.SetStage(target.Stage);
        }
        tree.EndBulkChange();

        // Attaching happens after the stage is set; the part is made opaque whether or not
        // AddChild succeeds.
        bool attached = target.AddChild(part, true);
        part.FakeTranslucent = false;
        return attached;
    }

    /// <summary>
    /// Puts a copy of the engine on each sibling connector of the mount connector it was seated on,
    /// arranged evenly about the mount's X axis. Each copy is joined in symmetry with the engine
    /// and, where possible, connected to the sibling connector it lands on.
    /// </summary>
    private void HandleSiblingConnectors(Part engine, int engineConnectorIndex, Part.Connector mountConnector)
    {
        Part mount = mountConnector.Parent;
        // The rented array holds at least the mount's connector count, enough for any set of
        // siblings.
        Part.Connector[] siblingScratch = ArrayPool<Part.Connector>.Shared.Rent(mount.Connectors.Count);
        Span<Part.Connector> candidates = mount.Template.GetSiblingConnectors(mountConnector, siblingScratch);
        if (candidates.IsEmpty) return;
        // The engine plus its copies form the symmetry order: three siblings give Order 4, with
        // copies at π/2, π and 3π/2.
        int orderWithEngine = candidates.Length + 1;
        double3 axis = Double3Ex.Transform(double3.UnitX, mount.Asmb2VehicleAsmb);
        double3 mountPosition = mount.PositionVehicleAsmb;
        for (int i = 0; i < candidates.Length; i++)
        {
            uint nextId = 1;
            // Each copy is a fresh tree deserialized from the engine's subtree, hung on the mount
            // and put in the mount's stage.
            PartTree tree = PartTree.Deserialize(engine.GetReferenceWithChildren(ref nextId));
            Part newEngine = tree.Root;
            mount.AddChild(newEngine);
            newEngine.SetStage(mount.Stage);
            // Pairing happens before rotation, since ApplyMirrorData matches parts by tree order
            // only.
            ApplyMirrorData(engine, newEngine, mount, orderWithEngine);
            doubleQuat rotation = doubleQuat.CreateFromAxisAngle(axis, (Math.PI * 2.0 / orderWithEngine) * (i + 1));
            PartTreeIterator iterator = new(newEngine);
            while (true)
            {
                Part part = iterator.GetNextNode();
                if (part == null) break;
                // Rotates each part of the copy about the mount's vehicle position and makes it
                // opaque.
                part.PositionParentAsmb = Double3Ex.Transform(part.PositionVehicleAsmb - mountPosition, rotation) + mountPosition;
                part.Asmb2ParentAsmb = rotation * part.Asmb2ParentAsmb;
                part.FakeTranslucent = false;
            }

            // The copy's connector at the engine's seated index is the one that should now face a
            // sibling connector.
            Part.Connector newEngineConnector = newEngine.Connectors[engineConnectorIndex];
            // A copy is connected only if a sibling connector lies within the match tolerance of
            // its connector and accepts it; otherwise it stays attached to the mount but not
            // connected.
            Part.Connector clone = FindCoincidentConnector(newEngineConnector, candidates);
            if (clone != null && clone.CanConnect(newEngineConnector))
                Part.Connection.Connect(clone, newEngineConnector);
        }
        ArrayPool<Part.Connector>.Shared.Return(siblingScratch, clearArray: false);
    }
    
    /// <summary>
    /// Returns the first candidate whose vehicle-frame position lies within MINIMUM_POSITIVE_SCALE
    /// squared distance of the connector, or null if none does.
    /// </summary>
    private static Part.Connector FindCoincidentConnector(Part.Connector connector, Span<Part.Connector> candidates)
    {
        double3 position = connector.PositionVehicleAsmb;
        foreach (Part.Connector candidate in candidates)
            if ((candidate.PositionVehicleAsmb - position).LengthSquared() <= MINIMUM_POSITIVE_SCALE)
                return candidate;
        return null;
    }

    /// <summary>
    /// Queues a ring only for a free connector; connected ones get none.
    /// </summary>
    private void SetConnectorRenderData(in double4x4 matrixVehicleAsmb2Ego, doubleQuat vehicleAsmb2Ego, Part.Connector connector, Viewport viewport)
    {
        if (connector.Connection != null)
        {
            return;
        }
        
        DrawConnectorRing(in matrixVehicleAsmb2Ego, vehicleAsmb2Ego, connector, viewport, CONNECTOR_RING);
    }

    private void DrawConnectorRing(in double4x4 matrixVehicleAsmb2Ego, doubleQuat vehicleAsmb2Ego, Part.Connector connector, Viewport viewport, double4 color)
    {
        // Takes a single-use circle gizmo with one instance per viewport and fills it with the
        // connector's orientation, position, scale and colour.
        var seg = GenericGizmo.Static.GetSingleUse(ModLibrary.Get<MeshReference>("CircleMesh"), GenericGizmo.Static.GenericGizmoRenderData, 1);
        var data = seg.GetSegmentDataByViewport(viewport);
        data[0].Active = true;
        data[0].Body2Cce = connector.Asmb2Ego(vehicleAsmb2Ego);
        data[0].PositionEgo = connector.PositionEgo(in matrixVehicleAsmb2Ego);
        data[0].Scale = connector.Scale;
        data[0].Color = color;
    }

    /// <summary>
    /// Queues the vehicle, the floating trees, an enclosure mesh and six spotlights for one
    /// viewport and frame.
    /// </summary>
    public void UpdateRenderData(in double4x4 matrixVehicleAsmb2Ego, Viewport viewport, int frameIndex)
    {
        // The vehicle being built and the trees not yet attached to it share the assembly frame.
        EditingSpace.Parts?.UpdateRenderData(in matrixVehicleAsmb2Ego, true, viewport, frameIndex);
        foreach (var tree in UnattachedPartTrees)
            tree.UpdateRenderData(in matrixVehicleAsmb2Ego, true, viewport, frameIndex);

        // The translation of the vehicle-to-ego matrix, so the enclosure and lights are centred on
        // the vehicle assembly origin as seen in the ego frame.
        double3 cameraPositionEcef = matrixVehicleAsmb2Ego.Translation;
        
        // Asmb overlay.
        {
            // The enclosure mesh is scaled by 150 about that centre; its colour has zero alpha.
            double4x4 matrixEnclosure = double4x4.CreateScale(new double3(150.0, 150.0, 150.0)) * double4x4.CreateTranslation(cameraPositionEcef);
            var renderEnclosure = matrixEnclosure.PackFloat4x4();

            GenericMeshRenderer.AddInstance(_enclosureMesh, new GenericMeshRenderer.InstanceData()
            {
                ModelMatrix = renderEnclosure,
                Color = new float4(1f, 1f, 1f, 0f)
            }, new GenericMeshRenderer.PerDrawData()
            {
                AlbedoTextureIndex = _defaultAlbedo.BindlessHandle,
                NormalTextureIndex = _defaultNormalMap.BindlessHandle,
                PbrTextureIndex = _defaultPbrMap.BindlessHandle,
            }, viewport, frameIndex);

            // Light cross
            float3 lightColor = new float3(0.85f, 0.9f, 1f);

            float3 localShipBodyColor = new float3(0.25f, 0.5f, 1.0f);
            
            (double3 position, double3 direction)[] directions =
            [
                (new double3(130.0, 0, 0),  new double3(-1.0, 0, 0)),
                (new double3(-130.0, 0, 0), new double3(1.0, 0, 0)),
                (new double3(0, 130.0, 0),  new double3(0, -1.0, 0)),
                (new double3(0, -130.0, 0), new double3(0, 1.0, 0)),
                (new double3(0, 0, 130.0),  new double3(0, 0, -1.0)),
                (new double3(0, 0, -130.0), new double3(0, 0, 1.0)),
            ];

            foreach (var direction in directions.AsSpan())
            {
                float3 color = lightColor;
                // Only the light placed on -Z, shining along +Z, takes the body colour; the other
                // five use the light colour.
                if (direction.direction.Equals(new double3(0, 0, 1.0)))
                    color = localShipBodyColor;
                
                // The content's plain lighting adds a light's colour times its intensity as it is,
                // with no exposure: an intensity of one lights a part fully.
                Program.LightSystem.CreateLightInstance(Rendering.Lighting.Light.CreateSpotLight(cameraPositionEcef + direction.position, direction.direction,
                    380.0f, 0.8f, 0.4f, color, 1f, Rendering.Lighting.ELightFlags.None), viewport);
            }
        }
    }
#endregion

#region Part Window

    /// <summary>
    /// Changes the thumbnail only when the hovered template actually differs, so an unchanged hover
    /// costs nothing.
    /// </summary>
    private void SetHoveredPartTemplate(PartTemplate inPartTemplate)
    {
        if (ReferenceEquals(_hoveredPartTemplate, inPartTemplate))
            return;

        _hoveredPartTemplate = inPartTemplate;
        DynamicThumbnail?.SetSelectedPart(inPartTemplate);
    }

    /// <summary>
    /// Creates and registers the part window, then orders the editor tags: All first, Hidden last,
    /// the rest by ordinal comparison of Tag.
    /// </summary>
    public static void Initialize()
    {
        _partWindow = new PartWindow();
        ImGuiWindow.RegisterStaticWindow(_partWindow);

        _editorTags.Sort((a, b) =>
        {
            if (a == EditorTag.All)
                return -1;
            if (b == EditorTag.All)
                return 1;

            if (a == EditorTag.Hidden)
                return 1;
            if (b == EditorTag.Hidden)
                return -1;

            return string.Compare(a.Tag, b.Tag, StringComparison.Ordinal);
        });
    }

    /// <summary>
    /// False while no editor exists or the window is absent, even if a grid flag was set.
    /// </summary>
    public static bool ShowPartWindow => Program.Editor != null && _partWindow?.IsGridShown == true;

#endregion

#region Camera Toolbar

    /// <summary>
    /// A NaN azimuth marks the straight up and down presets, which are told apart by the sign of
    /// Elevation.
    /// </summary>
    private record struct CameraSnapView(double Azimuth, double Elevation);

    /// <summary>
    /// The nav ball is 4.5 text lines tall, spacing included, so it follows the font size.
    /// </summary>
    private static float GetCameraNavBallDiameter() => ImGui.GetTextLineHeightWithSpacing() * 4.5f;

    /// <summary>
    /// The toolbar is the nav ball plus the window's top and bottom padding.
    /// </summary>
    public static float GetCameraToolbarHeight() => GetCameraNavBallDiameter() + ImGui.GetStyle().WindowPadding.Y * 2.0f;

    private static float GetCameraToolbarSegmentLabelWidth()
    {
        ConsoleStyle.PushLabelFont();
        float fontSize = ImGui.GetFontSize();
        ConsoleStyle.PopFont();

        // A negative cached width means never measured; a different label font size also forces
        // measuring the widest mode or projection label again.
        if (_cameraToolbarSegmentLabelWidth < 0.0f || fontSize != _cameraToolbarSegmentLabelFontSize)
        {
            float width = 0.0f;
            foreach (string label in _cameraModeSegments)
                width = MathF.Max(width, ConsoleWidgets.ButtonWidth(label.AsSpan()));
            foreach (string label in _projectionSegments)
                width = MathF.Max(width, ConsoleWidgets.ButtonWidth(label.AsSpan()));

            _cameraToolbarSegmentLabelWidth = width;
            _cameraToolbarSegmentLabelFontSize = fontSize;
        }

        return _cameraToolbarSegmentLabelWidth;
    }

    private void ApplyCameraSnap(in CameraSnapView snap)
    {
        // NaN azimuth selects the vertical snap: a negative elevation looks down, anything else
        // looks up.
        if (double.IsNaN(snap.Azimuth))
            SnapCameraVerticalView(lookDown: snap.Elevation < 0.0);
        else
            SnapCameraSideView(snap.Azimuth);
    }

    /// <summary>Does the live camera match this view preset? Elevation alone decides the vertical presets.</summary>
    private bool IsCurrentCameraView(in CameraSnapView snap)
    {
        // Elevation must be within 0.02 radians; the vertical presets ignore azimuth.
        OrbitView orbitView = EditingSpace.OrbitView;
        if (Math.Abs(orbitView.Elevation - snap.Elevation) > 0.02)
            return false;

        // IEEERemainder folds the azimuth difference into ±π, so 6.27 against 0 gives about -0.013
        // and counts as a match.
        return double.IsNaN(snap.Azimuth)
            || Math.Abs(Math.IEEERemainder(orbitView.Azimuth - snap.Azimuth, Math.PI * 2.0)) < 0.02;
    }

    /// <summary>
    /// Rotates the orbit view around the vehicle to a side view at <paramref name="azimuthTarget"/>,
    /// taking the shortest path from the current azimuth.
    /// </summary>
    private void SnapCameraSideView(double azimuthTarget)
    {
        OrbitView orbitView = EditingSpace.OrbitView;
        orbitView.Elevation = 0.0;
        // Picks the copy of the target nearest the current azimuth: current 7.0 and target 0.5
        // give 0.5 + 2π ≈ 6.78, a turn of about -0.22 instead of -6.5.
        orbitView.Azimuth = azimuthTarget + Math.PI * 2.0 *
                            Math.Round((orbitView.Azimuth - azimuthTarget) / (Math.PI * 2.0));
    }

    private void SnapCameraVerticalView(bool lookDown)
    {
        // Straight down is -π/2 elevation and straight up is +π/2; azimuth is left as it was.
        EditingSpace.OrbitView.Elevation = lookDown ? -Math.PI / 2.0 : Math.PI / 2.0;
    }

#endregion

#region Part Asmb Axis Gizmos

    /// <summary>
    /// When part axes are enabled, draws each part's assembly axes as screen-space lines, half the
    /// part's radius long, from the part's origin.
    /// </summary>
    private void DrawPartAsmbAxisGizmos(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego)
    {
        if (!Program.DrawPartAxes)
            return;

        Camera camera = inViewport.GetCamera();
        float2 viewportPos = inViewport.Position;
        ImDrawListPtr drawList = ImGuiHelper.GetMainOverlayDrawList();

        foreach (Part part in EditingSpace.AllParts)
        {
            // Parts with zero or negative radius draw nothing.
            double lineLength = part.Radius * 0.5;
            if (lineLength <= 0.0)
                continue;

            double3 vehiclePosition = part.PositionVehicleAsmb;
            doubleQuat partAsmbOrientation = part.Asmb2VehicleAsmb; // Assemblage -> Vehicle

            // Screen positions are offset by the viewport position; a NaN X marks a point that
            // cannot be projected, and such an origin or axis tip is skipped.
            float2 originScreen = viewportPos + camera.EgoToScreen(Double3Ex.Transform(vehiclePosition, matrixVehicleAsmb2Ego));
            if (float.IsNaN(originScreen.X))
                continue;

            foreach ((double3 localDir, byte4 axisColor) in _asmbAxisGizmoAxes)
            {
                // Each axis tip is the direction from _asmbAxisGizmoAxes scaled to the line length
                // and turned by the part's assembly orientation.
                double3 vehiclePoint = vehiclePosition + Double3Ex.Transform(localDir * lineLength, partAsmbOrientation);
                float2 axisScreen = viewportPos + camera.EgoToScreen(Double3Ex.Transform(vehiclePoint, matrixVehicleAsmb2Ego));
                if (float.IsNaN(axisScreen.X))
                    continue;

                ImGuiHelper.DrawLine(drawList, originScreen, axisScreen, axisColor);
            }
        }
    }

#endregion
}
