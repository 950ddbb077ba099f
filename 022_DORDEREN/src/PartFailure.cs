using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public static partial class PartFailure
{
    // What proportion of a vehicle's parts may fail in a single step before it is treated as
    // wholesale structural failure.
    public const double WholeVehicleFailureFraction = 0.5;

    public const int MinimumPartsForWholeVehicleFailure = 2;
    public const int MaximumVehiclesPerBubble = 30;
    public const int MaximumDebrisPieces = 12;
    public const int MaximumDebrisPiecesOnPartFailure = 2;
    public const double DebrisChanceOnPartFailure = 0.5;
    public const double DebrisSeparationSpeed = 1.5;

    // Debris pieces shed from a failed part's own model components.
    public const int MaximumSubPartDebris = 2;

    // Each sub-part debris piece takes at most this share of the failed part's mass.
    public const double MaximumSubPartMassFraction = 0.25;

    // Lower bound for a sub-part debris piece's mass, so a nearly mass-free component still gets one.
    public const float MinimumSubPartDebrisMassKg = 5f;

    private const int MAX_ISOLATION_SPLITS = 64;

    // Reused working sets, cleared at the top of every walk.
    private static readonly List<Part> _subtree = new List<Part>();
    private static readonly List<Part> _candidates = new List<Part>();
    private static readonly List<Part> _shedRoots = new List<Part>();
    private static readonly List<Part> _subPartCandidates = new List<Part>();
    private static readonly List<Vehicle> _bubbleVehicles = new();

    // A part fails when the pressure accumulated on its contacts crosses the part's own tolerance.
    // Detection touches no physics and no scene, so a failure found mid-step is staged and acted
    // on afterwards.
    public static void Detect(VehicleUpdateState vehicleState)
    {
        // A pending event is left alone, so a second detection in the same step can never
        // overwrite failures already staged.
        if (vehicleState.DestructionEvent != null || vehicleState.PartFailureEvent != null)
        {
            return;
        }

        // Kittens and vehicles on rails are never checked, so contact pressure on them never
        // raises a failure.
        if (vehicleState.IsKitten || vehicleState.GetReadOnlyProps().Situation.IsOnRails())
        {
            return;
        }

        ref BepuHandles handles = ref vehicleState.BepuHandles;
        Span<Part> parts = handles.ContactParts;
        Span<double> accumulators = handles.ContactAccumulators;
        List<Part>? failed = null;

        for (int i = 0; i < parts.Length; i++)
        {
            // Parts attached internally never fail on their own pressure; they only go with the
            // part that holds them.
            if (PartStructuralLimits.HasFailed(PartStructuralLimits.AccumulatedPressure(accumulators[i]), parts[i].CrashTolerancePascals) && !parts[i].IsAttachedInternal)
            {
                (failed ??= new List<Part>()).Add(parts[i]);
            }
        }

        if (failed == null)
        {
            return;
        }

        vehicleState.PartFailureEvent = new PartFailureEvent
        {
            FailedParts = failed,
            DestroyWholeVehicle = TrippedTheFragmentGuard(failed.Count, vehicleState.ReadOnlyVehicle.Parts.Count)
        };
    }

    // Losing half a vehicle's parts at once, or at least the minimum count, means the whole
    // structure has gone.
    public static bool TrippedTheFragmentGuard(int failedCount, int partCount)
    {
        // For example, 10 parts need 5 failures, but 3 parts need only 2, because the minimum
        // wins. A single-part vehicle never trips the guard.
        return failedCount >= Math.Max(MinimumPartsForWholeVehicleFailure, (int)(partCount * WholeVehicleFailureFraction));
    }

    // How many bubble slots must be freed so that isolating a part across its connections never
    // pushes the bubble past its vehicle cap.
    public static int SlotsNeeded(int bubbleVehicleCount, int connectionCount)
    {
        // Splitting across n connections adds n - 1 vehicles to the bubble, since one piece is the
        // vehicle left holding the part.
        int windows = Math.Max(0, connectionCount - 1);
        // For example, 29 vehicles and 4 connections give 3 windows, and 29 + 3 - 30 means 2 slots
        // to free. The result is never negative and never more than the windows.
        return Math.Clamp(bubbleVehicleCount + windows - MaximumVehiclesPerBubble, 0, windows);
    }

    // Detach subtrees from the failing vehicle as debris and return the heaviest fragment.
    // keepAttached is never shed, nor is any part above it in the tree.
    public static Vehicle? ShedDebris(Vehicle source, int maxPieces, Part? keepAttached = null, bool hostIsDoomed = true)
    {
        // A vehicle counting no bubble vehicles is treated as outside any bubble and sheds
        // nothing.
        if (source.IsDisposed || source is KittenEva || source.BubbleVehicleCount <= 0)
        {
            return null;
        }

        // Sheds only as many pieces as the bubble cap leaves room for.
        int pieces = DebrisPiecesAllowed(source.BubbleVehicleCount, maxPieces, hostIsDoomed);
        if (pieces <= 0)
        {
            return null;
        }

        // Filling _candidates clears it first, and the walk uses _subtree, so this method cannot
        // be re-entered while another walk is running.
        CollectDebrisRoots(source.Parts, _candidates, keepAttached);

        // Pick before mutating any of them, since splitting the first root off changes the tree
        // the next one is read from.
        PickDebrisRoots(_candidates, pieces, new Random((int)source.Hash.Code), _shedRoots);

        // The centre of mass is read once, before any split changes it, so every piece is pushed
        // out from the same point.
        double3 centerOfMassAsmb = source.CenterOfMassAsmb;

        Vehicle? displaced = null;
        // Part changes are batched across all the splits, and the finally block ends the batch
        // even if a split throws.
        source.Parts.BeginBulkChange();
        try
        {
            foreach (Part shedRoot in _shedRoots)
            {
                Vehicle? fragment = Shed(source, shedRoot, centerOfMassAsmb);
                if (fragment != null && (displaced == null || fragment.TotalMass > displaced.TotalMass))
                {
                    displaced = fragment;
                }
            }
        }
        finally
        {
            source.Parts.EndBulkChange();
        }

        // These lists are shared statics, so they are emptied before returning to keep no stale
        // parts alive.
        _candidates.Clear();
        _shedRoots.Clear();
        return displaced;
    }

    // Deterministic per vehicle and failure, so the same failure always rolls the same way.
    public static bool RollForDebris(KeyHash vehicleHash, int failureOrdinal, double chance)
    {
        if (chance <= 0d)
        {
            return false;
        }

        if (chance >= 1d)
        {
            return true;
        }

        // The hash and the ordinal are mixed by multiplication with wrapping int arithmetic, so
        // successive failures on one vehicle get different seeds.
        Random random = new Random((int)vehicleHash.Code * -1640531535 + failureOrdinal * -2048144777);
        return random.NextDouble() < chance;
    }

    public static int DebrisPiecesAllowed(int bubbleVehicleCount, int maxPieces, bool hostIsDoomed = true)
    {
        // A doomed host will be destroyed, which returns one slot. For example, a full bubble of
        // 30 with a doomed host allows 1 piece.
        int capacity = MaximumVehiclesPerBubble - bubbleVehicleCount + (hostIsDoomed ? 1 : 0);
        return Math.Clamp(maxPieces, 0, Math.Max(0, capacity));
    }

    // Roots of every subtree the host can give up through a single connection to its tree parent,
    // with no control part or occupied seat inside it.
    public static void CollectDebrisRoots(PartTree tree, List<Part> destination, Part? keepAttached = null)
    {
        destination.Clear();
        foreach (Part candidate in tree.Parts)
        {
            // Sub-parts, internally attached parts and the tree root can never be debris roots.
            if (candidate.IsSubPart || candidate.IsAttachedInternal || candidate.TreeParent is not { } parent)
            {
                continue;
            }

            // The part the host is about to cut open at has to stay with the host.
            if (keepAttached != null && (candidate == keepAttached || candidate.IsTreeParentOf(keepAttached)))
            {
                continue;
            }

            // CollectShareableSubtree must run first, because TryFindSoleCrossing reads the
            // _subtree it fills.
            if (CollectShareableSubtree(candidate) && TryFindSoleCrossing(candidate, parent, out _))
            {
                destination.Add(candidate);
            }
        }

        _subtree.Clear();
    }

    // Keeps the roots that do not overlap an already-chosen root, up to `count`, after a shuffle
    // so the order is not biased toward either end of the list.
    public static void PickDebrisRoots(List<Part> candidates, int count, Random random, List<Part> destination)
    {
        destination.Clear();
        if (count <= 0)
        {
            return;
        }

        // The caller's list is shuffled in place.
        random.Shuffle(CollectionsMarshal.AsSpan(candidates));

        foreach (Part candidate in candidates)
        {
            if (destination.Count >= count)
            {
                return;
            }

            // Roots are taken in shuffled order, so a subtree nested inside one already chosen is
            // skipped rather than shed twice.
            if (!OverlapsAny(candidate, destination))
            {
                destination.Add(candidate);
            }
        }
    }

    // Two roots overlap when they are the same part or one is inside the other's subtree.
    private static bool OverlapsAny(Part candidate, List<Part> chosen)
    {
        foreach (Part kept in chosen)
        {
            if (ReferenceEquals(kept, candidate) || kept.IsTreeParentOf(candidate) || candidate.IsTreeParentOf(kept))
            {
                return true;
            }
        }

        return false;
    }

    // Detach root's subtree from source as its own debris vehicle, pushed radially outward.
    private static Vehicle? Shed(Vehicle source, Part shedRoot, double3 centerOfMassAsmb)
    {
        if (shedRoot.TreeParent is not { } host)
        {
            return null;
        }

        // Both checks run again, because earlier sheds in the same batch may have changed this
        // subtree or its crossing.
        if (!CollectShareableSubtree(shedRoot) || !TryFindSoleCrossing(shedRoot, host, out Part.Connection? crossing))
        {
            return null;
        }

        // A root sitting at the centre of mass gets a zero direction, so it is split off without a
        // push direction.
        double3 separation = (shedRoot.PositionParentAsmb - centerOfMassAsmb).NormalizeOrZero();

        // Shed parts leave their symmetry groups before the split, so they do not stay grouped
        // with parts on the host.
        foreach (var part in _subtree)
        {
            part.RemoveFromSymmetryGroups();
        }

        Vehicle? debris = source.Split(crossing,
            OutwardEndpointOf(crossing, shedRoot, separation),
            0.0,
            out _);

        if (debris == null)
        {
            DefaultCategory.Log.Info($"Could not shed part '{shedRoot.Id}' out of vehicle '{source.Id}' as debris");
            return null;
        }

        debris.MarkAsDebris();
        Kick(source, debris, separation);
        return debris;
    }

    private static Part.Connection.IConnector OutwardEndpointOf(Part.Connection crossing, Part shedRoot, double3 outwardAsmb)
    {
        Part.Connection.IConnector first = crossing.Connectors[0];
        Part.Connection.IConnector second = crossing.Connectors[1];

        // Returns the endpoint whose axis points most along the outward direction. A tie goes to
        // the first connector.
        return SeparationDot(first, shedRoot, outwardAsmb) >= SeparationDot(second, shedRoot, outwardAsmb)
            ? first
            : second;
    }

    private static double SeparationDot(Part.Connection.IConnector endpoint, Part shedRoot, double3 outwardAsmb)
    {
        // The connector's X axis in vehicle space is flipped on the shed root's side, so both
        // endpoints are measured in the same sense.
        return double3.Dot((endpoint.ConnectionPart == shedRoot ? -1d : 1d) * Double3Ex.Transform(double3.UnitX, endpoint.Asmb2VehicleAsmb),
            outwardAsmb);
    }

    // Fills _subtree with root and everything it carries, and refuses the shed if any of it is a
    // control part or holds an assigned seat.
    private static bool CollectShareableSubtree(Part root)
    {
        _subtree.Clear();
        _subtree.Add(root);

        PartTreeChildrenIterator iterator = new PartTreeChildrenIterator(root);
        while (true)
        {
            Part? next = iterator.GetNextNode();
            if (next == null)
            {
                break;
            }

            _subtree.Add(next);
        }

        foreach (var part in _subtree)
        {
            if (part.SubtreeModules.HasAny<Control>())
            {
                return false;
            }

            foreach (var seat in part.SubtreeModules.Get<IVASeat>())
            {
                // A KeyHash.Zero seat counts as empty; any other value keeps the subtree attached.
                if (seat.AssignedKittenHash != KeyHash.Zero)
                {
                    return false;
                }
            }
        }

        return true;
    }

    // Exactly one connection may cross out of the subtree, and it must join root to its tree parent.
    private static bool TryFindSoleCrossing(Part root, Part treeParent, [NotNullWhen(true)] out Part.Connection? crossing)
    {
        crossing = null;
        int count = 0;

        foreach (Part part in _subtree)
        {
            if (!CountCrossings(part, ref count, ref crossing))
            {
                return false;
            }

            foreach (Part child in part.SubParts)
            {
                if (!CountCrossings(child, ref count, ref crossing))
                {
                    return false;
                }
            }
        }

        // No crossing means the subtree is cut off from the host already, and more than one means
        // it is still held at several points. Either way nothing is shed.
        if (count != 1 || crossing == null)
        {
            return false;
        }

        Part a = crossing.Connectors[0].ConnectionPart;
        Part b = crossing.Connectors[1].ConnectionPart;

        return (ReferenceEquals(a, root) && ReferenceEquals(b, treeParent))
            || (ReferenceEquals(b, root) && ReferenceEquals(a, treeParent));
    }

    private static bool CountCrossings(Part part, ref int count, ref Part.Connection? crossing)
    {
        foreach (Part.Connection connection in part.Connections)
        {
            // Connections are resolved to the full part, so a sub-part's joint counts as its
            // owner's. The lookup is a linear list search.
            if (!_subtree.Contains(connection.OtherPart(part).FullPart))
            {
                if (++count > 1)
                {
                    return false;
                }

                crossing = connection;
            }
        }

        return true;
    }

    // Spawns a few debris pieces from the destroyed part's own model components, each with a mass
    // scaled by its share of the part's volume.
    internal static void ShedSubPartDebris(Vehicle host, Part destroyed)
    {
        int pieces = DebrisPiecesAllowed(host.BubbleVehicleCount, MaximumSubPartDebris);
        if (pieces <= 0)
        {
            return;
        }

        CollectSubPartDebris(destroyed, _subPartCandidates);
        if (_subPartCandidates.Count <= 0)
        {
            return;
        }

        // The shuffle is seeded from the part's id, so the same part always sheds the same
        // components.
        new Random((int)KeyHash.Make(destroyed.Id.AsSpan()).Code).Shuffle(CollectionsMarshal.AsSpan(_subPartCandidates));

        double partVolume = destroyed.BoundingBoxVolumeCubicMetres;
        int spawned = 0;

        for (int i = 0; i < _subPartCandidates.Count && spawned < pieces; i++)
        {
            var candidate = _subPartCandidates[i];
            // Components with no mesh extents are skipped and do not use up a piece.
            if (!candidate.TryComputeOwnMeshExtentsAsmb(out double3 extentsAsmb))
            {
                continue;
            }

            double subPartVolume = extentsAsmb.X * extentsAsmb.Y * extentsAsmb.Z;
            float massKg = SubPartDebrisMassKg(destroyed.ComputeSubtreeInertMass(), partVolume, subPartVolume);
            if (host.SpawnSubPartDebris(candidate, extentsAsmb, massKg, DebrisSeparationSpeed) != null)
            {
                spawned++;
            }
        }

        _subPartCandidates.Clear();
    }

    // Drawn, collidable sub-parts that are neither control parts nor seats.
    public static void CollectSubPartDebris(Part part, List<Part> destination)
    {
        destination.Clear();
        foreach (Part subPart in part.SubParts)
        {
            if (subPart.Modules.HasAny<PartModelModule>()
                && subPart.Modules.HasAny<MeshViewModule>()
                && subPart.Modules.HasAny<ColliderModule>()
                && !subPart.Modules.HasAny<Control>()
                && !subPart.Modules.HasAny<IVASeat>())
            {
                destination.Add(subPart);
            }
        }
    }

    // Mass of one sub-part debris piece: its volume share of the part, capped, with a floor.
    public static float SubPartDebrisMassKg(float partInertMassKg, double partVolume, double subPartVolume)
    {
        if (partInertMassKg <= 0f)
        {
            return 0f;
        }

        float minimum = Math.Min(MinimumSubPartDebrisMassKg, partInertMassKg);
        if (partVolume <= 0.0 || subPartVolume <= 0.0)
        {
            return minimum;
        }

        // For example, 200 kg of inert mass, a part volume of 8 and a component volume of 1 give
        // 25 kg. A component volume of 4 is capped at a quarter, giving 50 kg. A 3 kg part floors
        // at 3 kg, not 5.
        double fraction = Math.Clamp(subPartVolume / partVolume, 0.0, MaximumSubPartMassFraction);
        return Math.Max(minimum, (float)(partInertMassKg * fraction));
    }

    // A connection to a part attached internally to this one is not a structural joint, so it is
    // never severed when isolating this part.
    public static bool HoldsAttachedInternal(Part part, Part.Connection connection)
    {
        Part other = connection.OtherPart(part).FullPart;
        // Only a part attached internally and hanging directly beneath this part counts. An
        // internally attached parent still gets severed.
        return other.IsAttachedInternal
            && ReferenceEquals(other.TreeParent, part);
    }

    public static int SeverableConnectionCount(Part part)
    {
        int count = 0;
        foreach (Part.Connection connection in part.Connections)
        {
            if (!HoldsAttachedInternal(part, connection))
            {
                count++;
            }
        }
        return count;
    }

    private static Part.Connection? NextSeverableConnection(Part part)
    {
        foreach (Part.Connection connection in part.Connections)
        {
            if (!HoldsAttachedInternal(part, connection))
            {
                return connection;
            }
        }

        return null;
    }

    // Severs the part's connections one at a time with a full vehicle split, collecting every
    // fragment that no longer holds the part, then destroys the vehicle left holding it.
    internal static void IsolateAndDestroy(Vehicle vehicle, Part part, List<Vehicle> fragments)
    {
        part.RemoveFromSymmetryGroups();
        // Slots are freed before any split, because each split adds a vehicle to the bubble.
        EvictDebris(vehicle, SlotsNeeded(vehicle.BubbleVehicleCount, SeverableConnectionCount(part)));

        Vehicle current = vehicle;
        int severed = 0;

        // The connection is looked up again after every split, since the split changes this part's
        // connections. The cap stops the loop if a connection never goes away.
        while (NextSeverableConnection(part) is { } connection)
        {
            if (++severed > MAX_ISOLATION_SPLITS)
            {
                DefaultCategory.Log.Error($"Gave up isolating part '{part.Id}' after {MAX_ISOLATION_SPLITS} splits");
                Abandon(part);
                return;
            }

            Vehicle? fragment = current.Split(connection, SplitEndpointFor(connection, part), 0.0, out _);
            if (fragment == null)
            {
                DefaultCategory.Log.Error($"Could not split part '{part.Id}' out of vehicle '{current.Id}'");
                Abandon(part);
                return;
            }

            // Whichever side still holds the part becomes the vehicle split next. The other side
            // is kept as a surviving fragment.
            if (fragment.Parts.Contains(part))
            {
                fragments.Add(current);
                current = fragment;
            }
            else
            {
                fragments.Add(fragment);
            }
        }

        // Component debris is thrown before the vehicle holding the part is destroyed, while the
        // part still exists.
        ShedSubPartDebris(current, part);

        // By now the vehicle should hold only the failed part, and any crew aboard are killed.
        Universe.DestroyVehicle(current, CrewDisposition.Kill);
    }

    // Frees bubble slots by destroying the lightest expendable vehicles.
    private static void EvictDebris(Vehicle host, int slotsNeeded)
    {
        if (slotsNeeded <= 0)
        {
            return;
        }

        _bubbleVehicles.Clear();
        host.CollectBubbleVehicles(_bubbleVehicles);

        int freed = 0;
        while (freed < slotsNeeded)
        {
            Vehicle? victim = null;
            float victimMass = float.PositiveInfinity;
            // Each round evicts the lightest expendable vehicle still not followed by a camera.
            for (int i = 0; i < _bubbleVehicles.Count; i++)
            {
                Vehicle candidate = _bubbleVehicles[i];
                if (candidate.TotalMass >= victimMass || !IsEvictableDebris(candidate, host))
                {
                    continue;
                }

                victim = candidate;
                victimMass = candidate.TotalMass;
            }

            if (victim == null)
            {
                break;
            }

            // The victim is taken out of the working list so it is not picked again.
            _bubbleVehicles.RemoveAt(_bubbleVehicles.IndexOf(victim));
            Universe.DestroyVehicle(victim, CrewDisposition.EndMission);
            freed++;
        }

        _bubbleVehicles.Clear();

        if (freed < slotsNeeded)
        {
            // Eviction can fall short when too few vehicles are expendable, and the breakup then
            // carries on anyway.
            DefaultCategory.Log.Warning($"Freed only {freed} of {slotsNeeded} slots - '{host.Id}' is breaking up past {MaximumVehiclesPerBubble} vehicles");
        }
    }

    // Destroys every expendable debris vehicle in the host's bubble, unwatched ones first.
    public static int DestroyBubbleDebris(Vehicle host)
    {
        _bubbleVehicles.Clear();
        host.CollectBubbleVehicles(_bubbleVehicles);

        // Watched debris is still destroyed, but only after the unwatched pass.
        int destroyed = DestroyDebrisPass(host, followedByCamera: false)
            + DestroyDebrisPass(host, followedByCamera: true);

        _bubbleVehicles.Clear();
        return destroyed;
    }

    // Every expendable debris vehicle in the system, unwatched before watched.
    public static void CollectSystemDebris(CelestialSystem system, List<Vehicle> destination)
    {
        CollectSystemDebrisPass(system, destination, followedByCamera: false);
        CollectSystemDebrisPass(system, destination, followedByCamera: true);
    }

    private static void CollectSystemDebrisPass(CelestialSystem system, List<Vehicle> destination, bool followedByCamera)
    {
        ReadOnlySpan<Astronomical> astronomicals = system.All.AsSpan();
        for (int i = 0; i < astronomicals.Length; i++)
        {
            if (astronomicals[i] is not Vehicle candidate || !candidate.IsDebris || !IsExpendable(candidate) || IsFollowedByAnyCamera(candidate) != followedByCamera)
            {
                continue;
            }

            destination.Add(candidate);
        }
    }

    private static int DestroyDebrisPass(Vehicle host, bool followedByCamera)
    {
        int destroyed = 0;
        for (int i = 0; i < _bubbleVehicles.Count; i++)
        {
            Vehicle candidate = _bubbleVehicles[i];
            // The host itself is never destroyed here, since IsExpendable rejects it.
            if (!candidate.IsDebris || !IsExpendable(candidate, host) || IsFollowedByAnyCamera(candidate) != followedByCamera)
            {
                continue;
            }

            Universe.DestroyVehicle(candidate, CrewDisposition.EndMission);
            destroyed++;
        }

        return destroyed;
    }

    private static bool IsEvictableDebris(Vehicle candidate, Vehicle? host)
    {
        return IsExpendable(candidate, host) && !IsFollowedByAnyCamera(candidate);
    }

    private static bool IsExpendable(Vehicle candidate, Vehicle? host = null)
    {
        if (candidate.IsDisposed || ReferenceEquals(candidate, host))
        {
            return false;
        }

        if (candidate is KittenEva || candidate.IsControllable)
        {
            return false;
        }

        // The player's controlled vehicle is never expendable, even when it has no controls.
        if (ReferenceEquals(candidate, Program.ControlledVehicle))
        {
            return false;
        }

        foreach (var seat in candidate.Crew)
        {
            if (seat.AssignedKittenHash != KeyHash.Zero)
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsFollowedByAnyCamera(Vehicle candidate)
    {
        foreach (var view in ViewportRegistry.GameViews)
        {
            // Character portrait views are ignored, so a portrait looking at a vehicle does not
            // protect it.
            if (view.Is(ViewportType.CharacterPortrait))
            {
                continue;
            }

            if (ReferenceEquals(view.BaseCamera.Following, candidate))
            {
                return true;
            }

            if (ReferenceEquals(view.MapCamera.Following, candidate))
            {
                return true;
            }
        }

        return false;
    }

    private static Part.Connection.IConnector SplitEndpointFor(Part.Connection connection, Part part)
    {
        // Picks the endpoint on the part's side. If neither endpoint is the part, the first
        // connector is used.
        return connection.Connectors[1].ConnectionPart == part ? connection.Connectors[1] : connection.Connectors[0];
    }

    // Last resort when a part cannot be isolated: clears its accumulated contact pressure so a
    // later detection pass can raise the failure again if the overstress is still real.
    private static void Abandon(Part part)
    {
        Vehicle? vehicle = part.Tree.OwningVehicle;
        if (vehicle == null || vehicle.IsDisposed)
        {
            return;
        }

        // The part stays attached, and only its pressure record is reset.
        vehicle.ClearContactAccumulator(part);
    }
}
