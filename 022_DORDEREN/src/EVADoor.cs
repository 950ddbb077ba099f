using System;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Logging;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>A door through which a seated kitten leaves the vehicle on EVA.</summary>
public partial class EVADoor :
    Module<EVADoor>,
    IDisposable
{
    /// <summary>Template seat reference. Resolved to an IVASeat during ResolveAlignedSeats.</summary>
    public string SeatId = string.Empty;

    /// <summary>
    /// Seat this EVA door is co-located with. Resolved from SeatId by ResolveAlignedSeats.
    /// Null if no matching seat exists on the same part.
    /// </summary>
    public IVASeat AlignedSeat;

    /// <summary>Extra distance beyond the kitten's bounding radius at which a free-floating EVA kitten spawns.</summary>
    private const double SPAWN_CLEARANCE = 0.25;

    /// <summary>
    /// Adds at most one door per part, and only when the template declares one. AlignedSeat stays
    /// null until ResolveAlignedSeats runs over the whole tree.
    /// </summary>
    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        if (template.EVADoor is null)
        {
            return;
        }

        var door = new EVADoor
        {
            Parent = part,
            SeatId = template.EVADoor.SeatId,
        };
        part.Modules.Add(door);
    }

    /// <summary>
    /// For each EVADoor in the tree, finds the IVA seat whose template id matches the door's SeatId and whose
    /// full part, or that part's tree parent, is the door's full part.
    /// </summary>
    public static void ResolveAlignedSeats(PartTree tree)
    {
        // Safe to run again after the tree changes, because every door's alignment is rebuilt from
        // SeatId on each pass.
        var doors = tree.EVADoors.Modules;
        for (var i = 0; i < doors.Length; i++)
        {
            var door = doors[i];
            // Cleared first so a door whose seat is no longer in the tree ends up null rather than
            // keeping the old seat. A door with no SeatId is left unaligned.
            door.AlignedSeat = null;
            if (string.IsNullOrEmpty(door.SeatId))
            {
                continue;
            }

            var doorTreeRoot = door.Parent.FullPart;
            var seats = tree.Modules.Get<IVASeat>();
            for (var j = 0; j < seats.Length; j++)
            {
                var seat = seats[j];
                if (seat.TemplateId != door.SeatId)
                {
                    continue;
                }

                var seatTreeRoot = seat.Parent.FullPart;
                // The seat's own full part is compared with the door's full part, and so is its
                // tree parent when it has one.
                var seatRoot = seatTreeRoot.TreeParent ?? seatTreeRoot;
                if (!ReferenceEquals(seatRoot, doorTreeRoot) && !ReferenceEquals(seatTreeRoot, doorTreeRoot))
                {
                    continue;
                }

                door.AlignedSeat = seat;
                // The first matching seat wins; later seats with the same template id are ignored.
                break;
            }
        }
    }

    private bool _wasHovered = false;

    /// <summary>
    /// EVA button is shown for the seat directly aligned with this door; if no seat is aligned, the EVA is sourced
    /// from the vehicle's first occupied seat instead and the kitten spawns near this door.
    /// </summary>
    public bool ShowContextMenu(Vehicle vehicle)
    {
        // Without an aligned seat the button acts for the first occupied seat. It is hidden when
        // there is none or its kitten is not in the roster.
        IVASeat resolvedSeat = AlignedSeat ?? vehicle.GetFirstOccupiedSeat();
        KittenRosterEntryData rosterEntry = resolvedSeat != null && resolvedSeat.AssignedKittenHash != KeyHash.Zero
            ? Universe.KittenRoster.Find(resolvedSeat.AssignedKittenHash)
            : null;
        if (rosterEntry is null)
        {
            // Drops the highlight this door set while hovered, so it does not stick after the
            // button stops being drawn.
            if (_wasHovered)
            {
                Parent.Highlighted = false;
                _wasHovered = false;
            }

            return false;
        }

        // ImGui uses the text after "###" as the widget id. The id stays tied to the part instance
        // while the visible name varies, and two doors showing the same kitten name do not
        // collide.
        ImString label = $"EVA {rosterEntry.Name}###{Parent.InstanceId}";
        if (ImGuiHelper.DrawButton(label))
        {
            var camera = Program.GetHoveredCamera();
            // The spawn is only queued here; the vehicle and crew are not changed while the menu
            // is being drawn.
            InputEvents.EvaSpawnBuffer.Add(new InputEvents.EvaSpawnData
            {
                Door = this,
                Vehicle = vehicle,
                Seat = resolvedSeat,
                RosterEntry = rosterEntry,
                Camera = camera,
            });
            Parent.Highlighted = false;
            _wasHovered = false;
            return true;
        }

        // The highlight is only cleared if this door set it, so highlighting of the part from
        // elsewhere is left alone.
        if (global::Ellatix.ImGuiApi.Extensions.ImGuiDorderenEx.IsItemHovered())
        {
            Parent.Highlighted = true;
            _wasHovered = true;
        }
        else if (_wasHovered)
        {
            Parent.Highlighted = false;
            _wasHovered = false;
        }

        return false;
    }

    /// <summary>
    /// Pick a door aligned to the given seat, or else the vehicle's first door, and request an EVA.
    /// </summary>
    public static bool PerformEvaForSeat(Vehicle vehicle, IVASeat seat)
    {
        if (seat.AssignedKittenHash == KeyHash.Zero)
        {
            return false;
        }
        var rosterEntry = Universe.KittenRoster.Find(seat.AssignedKittenHash);
        if (rosterEntry is null)
        {
            return false;
        }
        EVADoor aligned = null;
        EVADoor fallback = null;
        var doors = vehicle.Parts.EVADoors.Modules;
        for (var i = 0; i < doors.Length; i++)
        {
            var door = doors[i];
            // The fallback is always the first door in the list, whichever seat it is aligned to.
            if (fallback is null)
            {
                fallback = door;
            }
            if (ReferenceEquals(door.AlignedSeat, seat))
            {
                aligned = door;
                break;
            }
        }
        var spawnDoor = aligned ?? fallback;
        if (spawnDoor is null)
        {
            return false;
        }
        var camera = Program.GetHoveredCamera();
        InputEvents.EvaSpawnBuffer.Add(new InputEvents.EvaSpawnData
        {
            Door = spawnDoor,
            Vehicle = vehicle,
            Seat = seat,
            RosterEntry = rosterEntry,
            Camera = camera,
        });
        return true;
    }

    /// <summary>
    /// Spawns the EVA kitten for the given seat, makes the camera follow it, takes control of it
    /// and carries the vehicle's orbit view over to it.
    /// </summary>
    public void SpawnEva(Vehicle vehicle, IVASeat seat, KittenRosterEntryData rosterEntry, Camera camera)
    {
        // The request was queued earlier, so the vehicle may have been disposed or the seat
        // emptied since then.
        if (vehicle.IsDisposed || seat.AssignedKittenHash == KeyHash.Zero)
        {
            return;
        }

        var kitten = CreateKittenEva(vehicle, seat, rosterEntry);
        if (kitten is null)
        {
            return;
        }

        // Read before control moves to the kitten, for the zoom rescale below.
        var priorRadius = vehicle.MeanRadius;

        DefaultCategory.Log.Info($"following celestial '{kitten.Id}'");

        camera.SetFollow(kitten, true, true, true);

        DefaultCategory.Log.Info($"Controlling '{kitten.Id}'");

        Program.ControlledVehicle = kitten;

        // Seed the kitten's orbit view from the vehicle, scaling the zoom by the ratio of their radii.
        kitten.OrbitView.Azimuth = vehicle.OrbitView.Azimuth;
        kitten.OrbitView.Elevation = vehicle.OrbitView.Elevation;
        // Keeps the view scaled to the new target. Example: vehicle radius 10 and kitten radius
        // 0.5 multiply DistancePower by 20.
        kitten.OrbitView.DistancePower *= priorRadius / kitten.MeanRadius;

        // Keeps the main viewport's controller in step with the kitten's own orbit view.
        Program.MainViewport.OrbitController.DistancePower = kitten.OrbitView.DistancePower;

        kitten.UpdateAfterPartTreeModification();
    }

    /// <summary>
    /// Takes the kitten out of the vehicle's crew and builds its EVA vehicle with a backpack next to this door,
    /// attached to a nearby grab node when one is found.
    /// </summary>
    private KittenEva CreateKittenEva(Vehicle vehicle, IVASeat seat, KittenRosterEntryData rosterEntry)
    {
        // Fetched before crew removal, so a missing backpack template returns early and leaves the
        // kitten in its seat.
        var backPack = GetBackPackPart();
        if (backPack is null)
        {
            return null;
        }

        // Remove the kitten from the vehicle's crew.
        vehicle.RemoveCrew(seat.AssignedKittenHash);

        // Crew removal and the roster transfer happen before the kitten exists. Nothing after this
        // point returns null.
        rosterEntry.TransferToVehicle("EVA");

        // If a grab node is available, the EVA spawns already attached to it; otherwise it floats free.
        bool spawnOnLadder = TryFindDoorGrabNode(out var ladderHost, out var ladderNodeIndex, out var ladderAnchorHost, out var ladderBody2HostBody);

        // When ladder-attached, combine the grab node's orientation with the vehicle's; otherwise inherit
        // the vehicle orientation.
        doubleQuat spawnCceOrientation = spawnOnLadder
            ? doubleQuat.Concatenate(doubleQuat.Unpack(ladderBody2HostBody), vehicle.Body2Cce)
            : vehicle.Body2Cce;

        var kitten = new KittenEva(
            Universe.CurrentSystem,
            rosterEntry.Character,
            spawnCceOrientation,
            vehicle.BodyRates,
            vehicle.Parent,
            rosterEntry.Name,
            backPack,
            vehicle.Orbit);

        // Captured before the kitten is placed. The kitten keeps the vehicle's velocity and state
        // time; only its position is offset.
        var priorState = vehicle.Orbit.StateVectors;

        // Ladder-attached spawn places the kitten's CoM at the grab anchor; free-floating spawn places it
        // out from the door.
        double3 relativeSpawnPositionAsmb;
        if (spawnOnLadder)
        {
            // The grab anchor is relative to the kitten's CoM, so the kitten's CoM ends up on the
            // anchor.
            relativeSpawnPositionAsmb = ladderAnchorHost - kitten.CenterOfMassAsmb;
            kitten.RequestLadderAttach(vehicle.Id, ladderHost.InstanceId, ladderNodeIndex);
        }
        else
        {
            relativeSpawnPositionAsmb = ComputeFreeFloatSpawnPositionAsmb(vehicle, kitten);
        }

        // Offset in vehicle asmb, transformed into CCI and added to the vehicle's position.
        var deltaPositionCci = Double3Ex.Transform(
            kitten.CenterOfMassAsmb - vehicle.CenterOfMassAsmb + relativeSpawnPositionAsmb,
            vehicle.GetAsmb2Cci());

        // Built at the vehicle's state time with the same velocity, so at the moment of spawn the
        // kitten only differs from the vehicle in position.
        var kittenOrbit = Orbit.CreateFromStateCci(
            vehicle.Parent,
            priorState.StateTime,
            priorState.PositionCci + deltaPositionCci,
            priorState.VelocityCci,
            vehicle.OrbitColor);

        kitten.Teleport(kittenOrbit);

        // Registered with the parent body only after its orbit has been set by Teleport.
        vehicle.Parent.Children.Add(kitten);

        kitten.UpdatePerFrameData();
        return kitten;
    }

    /// <summary>
    /// The grab-rail node of this door's vehicle nearest the door and within grab reach of it, with
    /// the pose a kitten takes there: the rail's part, the node, the anchor in vehicle asmb (the
    /// node stood off its surface by the ladder standoff) and the kitten's rotation in the host
    /// body axes, which are the vehicle asmb axes. False when no node is in reach.
    /// </summary>
    private bool TryFindDoorGrabNode(out Part host, out int nodeIndex, out double3 anchorAsmb, out floatQuat kitten2HostBody)
    {
        host = null;
        nodeIndex = 0;
        anchorAsmb = double3.Zero;
        kitten2HostBody = floatQuat.Identity;

        var tuning = KittenLocomotionTuning.Current;
        var doorAsmb = Parent.PositionVehicleAsmb;
        double bestDistance = tuning.GrabReachRadius;
        GrabRail bestRail = null;
        foreach (var rail in Parent.Tree.GrabRails.Modules)
        {
            for (var k = 0; k < rail.Nodes.Count && k < GrabRail.MAX_NODES; k++)
            {
                var distance = (NodeAsmb(rail, k) - doorAsmb).Length();
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestRail = rail;
                    nodeIndex = k;
                }
            }
        }

        if (bestRail == null)
            return false;

        // The whole rail, so the pose takes its tangent from the node's neighbours.
        var count = Math.Min(bestRail.Nodes.Count, GrabRail.MAX_NODES);
        Span<LadderNode> nodes = stackalloc LadderNode[count];
        for (var k = 0; k < count; k++)
        {
            nodes[k].PositionHostBody = (float3)NodeAsmb(bestRail, k);
            nodes[k].NormalHostBody = (float3)Double3Ex.Transform(bestRail.Nodes[k].NormalValue, bestRail.Parent.Asmb2VehicleAsmb);
        }

        LadderMath.ComputeAnchorPose(nodes, nodeIndex, tuning.LadderStandoff, out var anchor, out kitten2HostBody);
        anchorAsmb = anchor;
        host = bestRail.Parent;
        return true;
    }

    private static double3 NodeAsmb(GrabRail rail, int nodeIndex) =>
        Double3Ex.Transform(rail.Nodes[nodeIndex].PositionValue, rail.Parent.Asmb2VehicleAsmb) + rail.Parent.PositionVehicleAsmb;

    /// <summary>
    /// Spawn position in vehicle asmb for a kitten that is not attached to a ladder: out from the door,
    /// at the kitten's bounding radius plus clearance.
    /// </summary>
    private double3 ComputeFreeFloatSpawnPositionAsmb(Vehicle vehicle, KittenEva kitten)
    {
        // Direction from the door's full part to the door, else from the vehicle CoM to the door, else +Y.
        double3 doorCenterOfMassAsmb = Parent.PositionVehicleAsmb;
        // Tried first: the door part's offset from its full part. It is zero when the door sits on
        // the full part itself or at its origin.
        double3 toDoor = doorCenterOfMassAsmb - Parent.FullPart.PositionVehicleAsmb;
        double3 direction = Double3Ex.NormalizeOrZero(toDoor);
        if (direction.LengthSquared() == 0d)
        {
            // Second choice is away from the vehicle CoM. +Y is used only when the door is also at
            // the CoM.
            direction = Double3Ex.NormalizeOrZero(doorCenterOfMassAsmb - vehicle.CenterOfMassAsmb);
            if (direction.LengthSquared() == 0d)
            {
                direction = double3.UnitY;
            }
        }

        // Example: a bounding radius of 0.6 places the spawn point 0.85 m out from the door.
        return doorCenterOfMassAsmb + direction * (kitten.BoundingSphereRadiusBody + SPAWN_CLEARANCE);
    }

    private Part GetBackPackPart()
    {
        // Looked up by a fixed key; null when no loaded mod provides the part.
        var template = ModLibrary.AllParts.Find(KeyHash.Make("KittenBackPackPart"));
        if (template is null)
        {
            return null;
        }

        var part = new Part(template.Id, template, null, null);
        part.Tree.ReinitializeDerivedValues();
        part.Tree.RecreateResourceManagers();
        // Resource managers are rebuilt a second time when ReconfigureTanks returns true, so they
        // match the reconfigured tanks.
        if (part.Tree.ReconfigureTanks())
        {
            part.Tree.RecreateResourceManagers();
        }

        // Filled after the managers are final, so the backpack starts full.
        part.Tree.RefillConsumables();
        return part;
    }
}
