using System;
using System.Buffers;
using System.Collections.Generic;
using Ellatix.GlfwApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance.Buffers;

namespace DORDEREN;

public static class InputEvents
{
    /// <summary>
    /// Same value as the capacity the parameterless TypedBuffer constructor allocates.
    /// </summary>
    public const int BUFFER_MAX_EVENTS = 10;

    /// <summary>
    /// Initial capacity only. Add grows the array when it is full, so this is not an upper bound.
    /// </summary>
    public const int BUFFER_MAX_EVENTS_IACTIVATE = 500;

    public static TypedBuffer<BurnUpdateData> BurnUpdateBuffer = new ();

    public static TypedBuffer<CreateVehicleData> CreateVehicleBuffer = new ();

    public static TypedBuffer<SimSpeedData> SimSpeedBuffer = new ();

    public static TypedBuffer<ChangeTargetData> ChangeTargetBuffer = new ();

    public static TypedBuffer<ChangeControlPartData> ChangeControlPartBuffer = new ();

    public static TypedBuffer<VehicleInputData> VehicleInputBuffer = new ();

    public static TypedBuffer<AutoWarpData> AutoWarpBuffer = new ();

    public static TypedBuffer<FlightComputerInputData> FlightComputerInputBuffer = new ();

    public static TypedBuffer<VehicleResourcesChangeData> VehicleResourcesChangeBuffer = new ();

    public static TypedBuffer<VehicleDestroyData> VehicleDestroyBuffer = new ();

    public static TypedBuffer<VehicleDockingInputData> VehicleDockingInputBuffer = new ();

    public static TypedBuffer<IActivateInputData> IActivateInputBuffer = new (BUFFER_MAX_EVENTS_IACTIVATE);

    public static TypedBuffer<TeleportInputData> TeleportInputBuffer = new ();

    public static TypedBuffer<VehicleExplodeData> VehicleExplodeBuffer = new ();

    public static TypedBuffer<VehicleFlightComputerReset> VehiclesToResetFlightComputer = new ();

    public static TypedBuffer<StageChangeData> StageChangeBuffer = new ();

    public static TypedBuffer<SequenceChangeData> SequenceChangeBuffer = new ();

    public static TypedBuffer<FuelLinkChangeData> FuelLinkChangeBuffer = new ();

    public static TypedBuffer<TankMixAdoptData> TankMixAdoptBuffer = new ();

    public static TypedBuffer<TankPropellantUseChangeData> TankPropellantUseChangeBuffer = new ();

    public static TypedBuffer<IEnableInputData> IEnableInputBuffer = new ();

    public static TypedBuffer<EvaSpawnData> EvaSpawnBuffer = new ();

    public static TypedBuffer<KittenBoardData> KittenBoardBuffer = new ();

    private static void ApplyIActivateBatched()
    {
        // CompareTo orders by Operation, so Decouple, declared first, comes ahead of Engine and
        // Thruster.
        TypedBufferExtensions.Sort(ref IActivateInputBuffer);
        ReadOnlySpan<IActivateInputData> events = IActivateInputBuffer.Get();

        // With zero or one event there is nothing to group, so the bulk-change bracket and the
        // pooled allocation are skipped.
        if (events.Length <= 1)
        {
            IActivateInputBuffer.ApplyAll();
            return;
        }

        using SpanOwner<Vehicle> owner = SpanOwner<Vehicle>.Allocate(events.Length);
        Span<Vehicle> vehicles = owner.Span;
        int vehicleCount = 0;

        foreach (IActivateInputData e in events)
        {
            // Only decouples that name a vehicle are bracketed. Engine and thruster toggles apply
            // outside any bulk change.
            if (e.Operation != ActivateOp.Decouple || e.Vehicle is null)
                continue;

            // Each vehicle must be listed once so BeginBulkChange and EndBulkChange stay paired
            // per vehicle. Two decouples on one ship give one entry.
            bool alreadyListed = false;
            for (int k = 0; k < vehicleCount; k++)
            {
                if (ReferenceEquals(vehicles[k], e.Vehicle))
                {
                    alreadyListed = true;
                    break;
                }
            }

            if (!alreadyListed)
                vehicles[vehicleCount++] = e.Vehicle;
        }

        // The pooled span holds events.Length slots, but only the first vehicleCount were written.
        // Without this slice, unwritten or stale slots would reach BeginBulkChange and
        // EndBulkChange.
        vehicles = owner.Span.Slice(0, vehicleCount);

        foreach (Vehicle vehicle in vehicles)
            vehicle.Parts.BeginBulkChange();

        try
        {
            IActivateInputBuffer.ApplyAll();
        }
        finally
        {
            foreach (Vehicle vehicle in vehicles)
                vehicle.Parts.EndBulkChange();
        }
    }

    public static void ApplyInputEvents()
    {
        IEnableInputBuffer.ApplyAll();
        VehicleDockingInputBuffer.ApplyAll();
        ApplyIActivateBatched();
        // Sorted so burn deletions apply before additions, and additions before updates.
        TypedBufferExtensions.Sort(ref BurnUpdateBuffer);
        BurnUpdateBuffer.ApplyAll();
        CreateVehicleBuffer.ApplyAll();
        // EVA spawns apply before boarding within the same frame.
        EvaSpawnBuffer.ApplyAll();
        KittenBoardBuffer.ApplyAll();
        SimSpeedBuffer.ApplyAll();
        ChangeTargetBuffer.ApplyAll();
        ChangeControlPartBuffer.ApplyAll();
        VehicleInputBuffer.ApplyAll();
        AutoWarpBuffer.ApplyAll();
        FlightComputerInputBuffer.ApplyAll();
        VehicleResourcesChangeBuffer.ApplyAll();
        StageChangeBuffer.ApplyAll();
        SequenceChangeBuffer.ApplyAll();
        FuelLinkChangeBuffer.ApplyAll();
        TankMixAdoptBuffer.ApplyAll();
        TankPropellantUseChangeBuffer.ApplyAll();
        VehicleDestroyBuffer.ApplyAll();
        VehicleExplodeBuffer.ApplyAll();
        TeleportInputBuffer.ApplyAll();
        // Runs last because IActivateInputData, VehicleDockingInputData and
        // FlightComputerInputData queue vehicles into this buffer while they apply, and every one
        // of those buffers is applied above.
        VehiclesToResetFlightComputer.ApplyAll();
    }

    public interface IApplicable
    {
        void Apply();
    }

    public struct BurnUpdateData : IApplicable, IComparable<BurnUpdateData>
    {
        public FlightComputer FlightComputer;

        public Burn Burn;

        public bool AddBurn;

        public bool DeleteBurn;

        /// <summary>
        /// Ranks are delete 0, add 1, update 2. Sorting [update, add, delete] gives delete, add,
        /// update. The rank tests DeleteBurn first, while Apply tests AddBurn first.
        /// </summary>
        public int CompareTo(BurnUpdateData other)
        {
            int n1 = DeleteBurn
                ? 0
                : AddBurn
                    ? 1
                    : 2;
            int n2 = other.DeleteBurn
                ? 0
                : other.AddBurn
                    ? 1
                    : 2;
            return n1.CompareTo(n2);
        }

        public void Apply()
        {
            if (AddBurn)
            {
                FlightComputer.AddBurn(Burn);
            }
            else if (DeleteBurn)
            {
                FlightComputer.RemoveBurn(Burn);
            }
            else
            {
                FlightComputer.BurnUpdated(Burn);
            }
        }
    };

    public struct CreateVehicleData : IApplicable
    {
        public CelestialSystem System;

        public IParentBody Parent;

        public string Id;

        public VehicleTemplate? Template;

        public doubleQuat Body2Cce;

        public double3 BodyRates;

        public Part? Root;

        public Orbit? Orbit;

        public void Apply()
        {
            // A template places the vehicle by its situation; without one, Root and Orbit do.
            Vehicle vehicle = Template != null
                ? Template.CreateInto(System, Parent, Id)
                : Vehicle.CreateVehicle(System, Body2Cce, BodyRates, System.HomeBody, Id, Root, Orbit);
            Parent.Children.Add(vehicle);
            vehicle.UpdatePerFrameData();
            // The new vehicle takes control, and both cameras follow it.
            Program.ControlledVehicle = vehicle;
            Program.MainViewport.MapCamera.SetFollow(vehicle, false, true, false);
            Program.MainViewport.BaseCamera.SetFollow(vehicle, false, true, false);
        }
    }

    /// <summary>
    /// A mutable struct: the static fields must be used in place or passed by ref, as the Sort call
    /// does. A copy keeps its own Count, so applying or resetting a copy leaves the field's events
    /// pending. A default-initialised buffer has no array and cannot Add.
    /// </summary>
    public struct TypedBuffer<T> where T : struct, IApplicable
    {
        private T[] _events;

        public int Count;

        public TypedBuffer()
        {
            Count = 0;
            _events = new T[10];
        }

        public TypedBuffer(int capacity)
        {
            Count = 0;
            _events = new T[capacity];
        }

        public void Add(T data)
        {
            if (Count == _events.Length)
            {
                // Doubles the array, so 10 grows to 20 and then 40. A buffer built with capacity 0
                // stays at length 0 and the write below goes out of range, so capacity must be
                // positive.
                Array.Resize(ref _events, _events.Length * 2);
            }

            _events[Count++] = data;
        }

        public readonly ReadOnlySpan<T> Get()
        {
            // The span has a fixed length and covers the array as it was. Entries added later, or
            // moved by a resize, are not visible through it.
            return new ReadOnlySpan<T>(_events, 0, Count);
        }

        public void Reset()
        {
            Count = 0;
        }

        public void Sort(Comparison<T> comparison)
        {
            // Only the first Count entries are sorted. Array.Sort is not stable, so events that
            // compare equal may change their relative order.
            Array.Sort(_events, 0, Count, Comparer<T>.Create(comparison));
        }

        public void ApplyAll()
        {
            ReadOnlySpan<T> span = Get();

            // Each Apply runs on a copy of the stored struct, so changes it makes to its own
            // fields are not kept in the buffer.
            foreach (T e in span)
            {
                e.Apply();
            }

            // Reset runs only after every Apply has returned. Events added to this same buffer
            // from inside an Apply raise Count and are then dropped here without being applied. If
            // an Apply throws, Count is left unchanged.
            Reset();
        }
    }

    public struct KittenBoardData : IApplicable
    {
        public KittenEva Kitten;
        public Vehicle Host;
        public EVADoor Door;

        public void Apply()
        {
            // Either side may have been disposed between queuing and this point, and boarding is
            // skipped then.
            if (Kitten.IsDisposed || Host.IsDisposed)
                return;

            if (!Kitten.CanBoardDoor(Host, Door))
                return;

            Kitten.BoardVehicle(Host, Door);
        }
    }

    public struct EvaSpawnData : IApplicable
    {
        public EVADoor Door;
        public Vehicle Vehicle;
        public IVASeat? Seat;
        public KittenRosterEntryData RosterEntry;

        public Camera? Camera;

        public void Apply()
        {
            Door.SpawnEva(Vehicle, Seat, RosterEntry, Camera);
        }
    }

    public struct IEnableInputData : IApplicable
    {
        public IEnable Target;

        public bool IsEnabled;

        public void Apply() => Target.SetIsEnabled(IsEnabled);
    }

    public struct TankMixAdoptData : IApplicable
    {
        public Tank Tank;
        public ReactantMix Mix;

        public void Apply() => Tank.AdoptTransferMix(Mix);
    }

    public struct TankPropellantUseChangeData : IApplicable
    {
        public Tank Tank;
        public bool Enabled;

        public void Apply()
        {
            // Returns early when nothing changes, which avoids rebuilding the resource managers.
            if (Tank.PropellantUseEnabled == Enabled)
                return;

            Tank.PropellantUseEnabled = Enabled;

            // Resource managers are rebuilt before the performance sequences are marked dirty.
            Tank.Parent.FullPart.Tree.RecreateResourceManagers();
            Tank.Parent.FullPart.Tree.PerformanceSequences.SetDirty();
        }
    }

    public enum StageOp
    {
        AssignPart,
        Add,
        Remove,
        Reorder,
        Recalculate
    }

    public struct StageChangeData : IApplicable
    {
        public StageOp Operation;

        public PartTree PartTree;

        public ResourceGroupList ResourceGroupList;

        public ResourceGroup Stage;

        public ResourceGroup InsertBefore;

        public Part Part;

        public int Number;

        public void Apply()
        {
            // AssignPart and Reorder do not recompute derived data, while Add, Remove and
            // Recalculate do.
            switch (Operation)
            {
                case StageOp.AssignPart:
                    Part.SetStage(Number);
                    break;
                case StageOp.Add:
                    ResourceGroupList.Add(new ResourceGroup(PartTree, Number));
                    PartTree.RecomputeAllDerivedData();
                    break;
                case StageOp.Remove:
                    ResourceGroupList.Remove(Stage);
                    PartTree.RecomputeAllDerivedData();
                    break;
                case StageOp.Reorder:
                    ResourceGroupList.MoveStage(Stage, InsertBefore);
                    break;
                case StageOp.Recalculate:
                    ResourceGroupList.CalculateStages(false);
                    PartTree.RecomputeAllDerivedData();
                    break;
            }
        }
    }

    public enum SequenceOp
    {
        Add,
        Remove,
        Reorder,
        PlacePart,
        PlaceGroup,
        PlaceModule,
        PlacePartNewSequence,
        PlaceGroupNewSequence,
        PlaceModuleNewSequence,
        SetEnvironment
    }

    public enum SequencePlaceMode
    {
        First,
        Last,
        OnTarget,
        After
    }

    public struct SequenceChangeData : IApplicable
    {
        public SequenceOp Operation;

        public PartTree PartTree;

        public SequenceList SequenceList;

        public Sequence? Sequence;

        public Sequence? InsertBefore;

        public Part? Part;

        public Part? Target;

        public List<Part>? Group;

        public Sequence? FromSequence;

        public ISequenced? Module;

        public SequencePlaceMode Mode;

        public int Number;

        public PerformanceEnvironment Environment;

        /// <summary>
        /// A null sequence or list counts as not live, so a null reference makes the placing
        /// operations skip.
        /// </summary>
        private bool IsLive(Sequence? sequence)
        {
            if (sequence is not null)
            {
                var seq = sequence;
                var lst = SequenceList;
                if (lst is not null)
                    return lst.Contains(seq);
            }

            return false;
        }

        private bool IsLive(Part? part)
        {
            if (part is not null)
            {
                var prt = part;
                var tree = PartTree;
                if (tree is not null)
                    return tree.Contains(prt);
            }

            return false;
        }

        /// <summary>
        /// Removes dead parts from the shared List itself, not from a copy. It walks backwards so
        /// RemoveAt does not skip the element after a removed one. It returns false for a null list
        /// or one emptied by pruning.
        /// </summary>
        private bool PruneGroupToLive()
        {
            var list = Group;
            if (list is null)
                return false;

            for (var i = list.Count - 1; i >= 0; --i)
            {
                if (!IsLive(list[i]))
                    list.RemoveAt(i);
            }

            return list.Count > 0;
        }

        /// <summary>
        /// Target is read only by OnTarget and After. First and Last ignore it and always pass.
        /// </summary>
        private bool TargetIsLive()
        {
            switch (Mode)
            {
                case SequencePlaceMode.OnTarget:
                case SequencePlaceMode.After:
                    return IsLive(Target);
                default:
                    return true;
            }
        }

        public void Apply()
        {
            switch (Operation)
            {
                case SequenceOp.Add:
                    SequenceList.Add(new Sequence(PartTree, Number));
                    PartTree.RecomputeAllDerivedData();
                    break;
                case SequenceOp.Remove:
                    SequenceList.Remove(Sequence!);
                    PartTree.RecomputeAllDerivedData();
                    break;
                case SequenceOp.Reorder:
                    SequenceList.MoveSequence(Sequence!, InsertBefore!);
                    break;
                case SequenceOp.PlacePart:
                    // A queued part, sequence or target may no longer be in the tree or list by
                    // the time this runs. Such an event is dropped, not applied.
                    if (!IsLive(Part) || !IsLive(Sequence) || !IsLive(FromSequence) ||
                        !TargetIsLive())
                        break;
                    switch (Mode)
                    {
                        case SequencePlaceMode.First:
                            SequenceList.MovePartFirst(Part!, FromSequence!.Number, Sequence!);
                            break;
                        case SequencePlaceMode.Last:
                            SequenceList.MovePartLast(Part!, FromSequence!.Number, Sequence!);
                            break;
                        case SequencePlaceMode.OnTarget:
                            SequenceList.DropPartOnTarget(Part!, FromSequence!.Number, Target!,
                                Sequence!);
                            break;
                        case SequencePlaceMode.After:
                            SequenceList.DropPartAfter(Part!, FromSequence!.Number, Target!,
                                Sequence!);
                            break;
                    }

                    break;
                case SequenceOp.PlaceGroup:
                    // PruneGroupToLive comes last, so the group is trimmed only when every other
                    // check has passed.
                    if (!IsLive(Sequence) || !IsLive(FromSequence) || !TargetIsLive() ||
                        !PruneGroupToLive())
                        break;
                    switch (Mode)
                    {
                        case SequencePlaceMode.First:
                            SequenceList.MoveGroupFirst(Group!, FromSequence!.Number, Sequence!);
                            break;
                        case SequencePlaceMode.Last:
                            SequenceList.MoveGroupLast(Group!, FromSequence!.Number, Sequence!);
                            break;
                        case SequencePlaceMode.OnTarget:
                            SequenceList.DropGroupOnTarget(Group!, FromSequence!.Number, Target!,
                                Sequence!);
                            break;
                        case SequencePlaceMode.After:
                            SequenceList.DropGroupAfter(Group!, FromSequence!.Number, Target!,
                                Sequence!);
                            break;
                    }

                    break;
                case SequenceOp.PlaceModule:
                    if (!IsLive(Part) || !IsLive(Sequence))
                        break;
                    SequenceList.MoveModule(Module!, Part!, Sequence!.Number);
                    break;
                case SequenceOp.PlacePartNewSequence:
                {
                    if (!IsLive(Part) || !IsLive(FromSequence))
                        break;
                    // The new sequence must be in the list before the part is moved into it.
                    // Derived data is recomputed after both steps.
                    var newSequence = new Sequence(PartTree, Number);
                    SequenceList.Add(newSequence);
                    SequenceList.MovePartLast(Part!, FromSequence!.Number, newSequence);
                    PartTree.RecomputeAllDerivedData();
                    break;
                }
                case SequenceOp.PlaceGroupNewSequence:
                {
                    if (!IsLive(FromSequence) || !PruneGroupToLive())
                        break;
                    var newSequence = new Sequence(PartTree, Number);
                    SequenceList.Add(newSequence);
                    SequenceList.MoveGroupLast(Group!, FromSequence!.Number, newSequence);
                    PartTree.RecomputeAllDerivedData();
                    break;
                }
                case SequenceOp.PlaceModuleNewSequence:
                {
                    if (!IsLive(Part))
                        break;
                    var newSequence = new Sequence(PartTree, Number);
                    SequenceList.Add(newSequence);
                    SequenceList.MoveModule(Module!, Part!, newSequence.Number);
                    PartTree.RecomputeAllDerivedData();
                    break;
                }
                // Changes the environment without recomputing derived data.
                case SequenceOp.SetEnvironment:
                    if (!IsLive(Sequence))
                        break;
                    Sequence!.Environment = Environment;
                    break;
            }
        }
    }

    public enum FuelLinkOp
    {
        Add,
        Remove,
        SetEnabled,
        SetFlow
    }

    public struct FuelLinkChangeData : IApplicable
    {
        public FuelLinkOp Operation;

        public PartTree PartTree;

        public FuelLink Link;

        public Part PartA;

        public Part PartB;

        public FuelLinkFlow Flow;

        public bool Enabled;

        public void Apply()
        {
            switch (Operation)
            {
                case FuelLinkOp.Add:
                    // Added with symmetry, so one event may create more than one link.
                    PartTree.FuelLinks.AddWithSymmetry(PartA, PartB, Flow);
                    break;
                case FuelLinkOp.Remove:
                    PartTree.FuelLinks.Remove(Link);
                    break;
                case FuelLinkOp.SetEnabled:
                    PartTree.FuelLinks.SetEnabled(Link, Enabled);
                    break;
                case FuelLinkOp.SetFlow:
                    PartTree.FuelLinks.SetFlow(Link, Flow);
                    break;
            }
        }
    }

    public struct VehicleFlightComputerReset : IApplicable
    {
        public Vehicle Vehicle;

        public void Apply()
        {
            Vehicle.FlightComputer.ReadUpdatedVehicleConfiguration(Vehicle);
        }
    }

    public struct TeleportInputData : IApplicable
    {
        public Vehicle Vehicle;

        public Orbit Orbit;

        public doubleQuat? Body2Cce;

        public double3? BodyRates;

        public void Apply()
        {
            // The burn plan is cleared before the teleport, and the transfer planner is reset
            // after it.
            Vehicle.FlightComputer.BurnPlan.Clear();
            Vehicle.Teleport(Orbit, Body2Cce, BodyRates);
            TransferPlanner.ResetPlanner();
        }
    }

    public enum ActivateOp
    {
        Decouple,
        Engine,
        Thruster
    }

    public struct IActivateInputData : IApplicable, IComparable<IActivateInputData>
    {
        public ActivateOp Operation;

        public Vehicle? Vehicle;

        public Decoupler Decoupler;

        public EngineController EngineController;

        public ThrusterController ThrusterController;

        public bool ActivationState;

        public int CompareTo(IActivateInputData other) => Operation.CompareTo(other.Operation);

        public void Apply()
        {
            switch (Operation)
            {
                case ActivateOp.Decouple:
                    if (Vehicle != null)
                        Decoupler.Decouple(Vehicle);
                    break;
                case ActivateOp.Engine:
                    EngineController.IsActive = ActivationState;
                    break;
                case ActivateOp.Thruster:
                    ThrusterController.IsActive = ActivationState;
                    break;
            }

            // Engine and thruster events without a vehicle still toggle, but queue no
            // flight-computer reset.
            if (Vehicle == null)
                return;

            // Skips queuing when this vehicle Id is already pending, so each vehicle's flight
            // computer is refreshed at most once per frame.
            foreach (VehicleFlightComputerReset pending in VehiclesToResetFlightComputer.Get())
            {
                if (pending.Vehicle.Id == Vehicle.Id)
                    return;
            }

            VehiclesToResetFlightComputer.Add(new VehicleFlightComputerReset { Vehicle = Vehicle });
        }
    }

    public struct VehicleDockingInputData : IApplicable
    {
        public Vehicle Vehicle;

        public Vehicle NearbyVehicle;

        public DockingPort DockingPort;

        public DockingPort NearbyDockingPort;

        public bool Undock;

        public void Apply()
        {
            if (Undock)
            {
                // Camera and control state are captured before Undock, because the undocked
                // vehicle is known only after the call.
                Camera camera = Program.GetHoveredCamera();
                bool cameraFollowsVehicle = ReferenceEquals(camera.Following, Vehicle);
                bool vehicleControlled = ReferenceEquals(Program.ControlledVehicle, Vehicle);

                Vehicle? undocked = DockingPort.Undock(Vehicle, out PoseChange poseChange);
                if (undocked != null)
                {
                    if (cameraFollowsVehicle)
                    {
                        camera.SetFollow(undocked, true, false, true);
                        Program.GetOrbitController().SetPoseChange(in poseChange);
                    }

                    if (vehicleControlled)
                        Program.ControlledVehicle = undocked;
                }
            }
            else
            {
                Camera camera = Program.GetHoveredCamera();
                bool cameraFollowsVehicle = ReferenceEquals(camera.Following, Vehicle);
                bool cameraFollowsEither = cameraFollowsVehicle || ReferenceEquals(camera.Following, NearbyVehicle);
                bool eitherControlled = ReferenceEquals(Program.ControlledVehicle, Vehicle) ||
                                        ReferenceEquals(Program.ControlledVehicle, NearbyVehicle);
                // Read before Dock, which returns the combined vehicle that replaces Vehicle.
                OrbitView orbitView = Vehicle.OrbitView;
                double meanRadius = Vehicle.MeanRadius;

                Vehicle? docked = DockingPort.Dock(Vehicle, NearbyVehicle, NearbyDockingPort, out PoseChange poseChange);
                if (docked != null)
                {
                    if (cameraFollowsEither)
                    {
                        if (cameraFollowsVehicle)
                        {
                            docked.OrbitView = orbitView;
                            // Rescales zoom by the radius ratio. Radius 10 docking into a combined
                            // radius of 20 halves DistancePower.
                            docked.OrbitView.DistancePower *= meanRadius / docked.MeanRadius;
                        }

                        camera.SetFollow(docked, true, false, true);

                        // The pose change is applied only when the camera followed Vehicle, not
                        // when it followed NearbyVehicle.
                        if (cameraFollowsVehicle)
                            Program.GetOrbitController().SetPoseChange(in poseChange);
                    }

                    if (eitherControlled)
                        Program.ControlledVehicle = docked;
                }
            }

            if (Vehicle == null)
                return;

            // Queues one reset per vehicle Id. Only Vehicle is queued, never the docked or
            // undocked result.
            foreach (VehicleFlightComputerReset pending in VehiclesToResetFlightComputer.Get())
            {
                if (pending.Vehicle.Id == Vehicle.Id)
                    return;
            }

            VehiclesToResetFlightComputer.Add(new VehicleFlightComputerReset { Vehicle = Vehicle });
        }
    }

    public struct FlightComputerInputData : IApplicable
    {
        public Vehicle Vehicle;

        public bool Toggle;

        public Enum EnumValue;

        public SoundReference? Sound;

        public void Apply()
        {
            // The sound plays at 0.5 volume before the enum changes.
            if (Sound != null)
                GameAudio.Play2DSound(Sound, out _, 0.5f, false);

            if (Toggle)
                Vehicle.ToggleEnum(EnumValue);
            else
                Vehicle.SetEnum(EnumValue);

            foreach (VehicleFlightComputerReset pending in VehiclesToResetFlightComputer.Get())
            {
                if (pending.Vehicle.Id == Vehicle.Id)
                    return;
            }

            VehiclesToResetFlightComputer.Add(new VehicleFlightComputerReset { Vehicle = Vehicle });
        }
    }

    /// <summary>
    /// Destroys a vehicle as a crash does: one explosion sized by its propellant (1 MJ per kg),
    /// then the destruction event that moves the cameras to the wreckage, kills the crew and
    /// disposes the vehicle.
    /// </summary>
    public struct VehicleExplodeData : IApplicable
    {
        public Vehicle Vehicle;

        public void Apply()
        {
            // A vehicle destroyed by something else before the buffer applies is skipped.
            if (Vehicle.IsDisposed)
                return;

            var propellantMass = Vehicle.PropellantMass;
            var context = new ExplosionContext
            {
                Vehicle = Vehicle,
                PropellantMassKg = propellantMass,
                IntensityJ = propellantMass * 1e6f,
                AmbientPressurePa = Vehicle.PhysicsEnvironment.AtmosphericPressure,
                Cause = VehicleDestructionCause.Collision,
            };
            ExplosionSystem.SpawnForDestruction(in context);
            Universe.DestroyVehicleFromEvent(Vehicle, new VehicleDestructionEvent
            {
                Cause = VehicleDestructionCause.Collision,
                PeakGLoad = 0f,
                PeakDynamicPressure = 0f,
            });
        }
    }

    public struct VehicleDestroyData : IApplicable
    {
        public Vehicle Vehicle;

        public bool Recovered;

        public void Apply()
        {
            if (ReferenceEquals(Program.ControlledVehicle, Vehicle))
            {
                Universe.SeekNextVehicle(SeekDirection.Forward);

                // Still controlling the same vehicle after seeking means no other vehicle was
                // found, so the cameras fall back to the home body.
                IParentBody? homeBody = ReferenceEquals(Program.ControlledVehicle, Vehicle)
                    ? Universe.CurrentSystem?.HomeBody
                    : null;

                if (homeBody != null)
                {
                    Viewport viewport = Program.HoveredViewport;
                    Camera camera = viewport.BaseCamera;
                    // The map camera is moved only when it was following the same object as the
                    // base camera.
                    if (camera.Following != null && ReferenceEquals(viewport.MapCamera.Following, camera.Following))
                        viewport.MapCamera.SetFollow(homeBody, true, true, false);
                    camera.SetFollow(homeBody, true, true, true);
                }
            }

            // Crew are killed unless the vehicle was recovered.
            if (!Recovered)
                Vehicle.KillCrew();

            // Logged before DestroyVehicle, while Vehicle.Id can still be read.
            DefaultCategory.Log.Info($"'{Vehicle.Id}' destroyed");
            Universe.DestroyVehicle(Vehicle);
        }
    }

    public struct VehicleResourcesChangeData : IApplicable
    {
        public Vehicle Vehicle;

        public bool Refill;

        public bool Empty;

        public bool Control;

        public void Apply()
        {
            // Flags take precedence in order: Refill, then Empty, then Control. Only one action
            // runs.
            if (Refill)
            {
                Vehicle.RefillConsumables();
                DefaultCategory.Log.Info($"all consumables for '{Vehicle.Id}' refilled");
            }
            else if (Empty)
            {
                Vehicle.DepleteConsumables();
                DefaultCategory.Log.Info($"all consumables for '{Vehicle.Id}' depleted");
            }
            else if (Control)
            {
                DefaultCategory.Log.Info($"Controlling '{Vehicle.Id}'");
                Program.ControlledVehicle = Vehicle;
            }
        }
    }

    public struct VehicleInputData : IApplicable
    {
        public Vehicle Vehicle;

        public InputAction Action;

        public GlfwKeyAction KeyAction;

        public GlfwModifier Modifiers;

        public void Apply() => Vehicle.ProcessInput(Action, KeyAction, Modifiers);
    }

    public struct ChangeTargetData : IApplicable
    {
        public Vehicle Vehicle;

        public IOrbiter? Target;

        public Part? TargetPart;

        public void Apply()
        {
            if (Target != null)
            {
                Universe.SetTarget(Vehicle, Target, TargetPart);
                TimedAlert.Create("Target Set: " + Target.Id, Color.Cyan, 3d);
            }
            else
            {
                Universe.UnsetTarget(Vehicle);
                TimedAlert.Create("Target Unset.", Color.Cyan, 3d);
            }
        }
    }

    public struct ChangeControlPartData : IApplicable
    {
        public Vehicle Vehicle;

        public Part? ControlPart;

        public Part.Connector? ControlConnector;

        public void Apply()
        {
            Vehicle.SetControlPart(ControlPart, ControlConnector);

            // The alert reports the control part and connector the vehicle holds after the call,
            // not the values requested.
            Part? controlPart = Vehicle.ControlPart;
            if (controlPart == null)
            {
                TimedAlert.Create("Control Point Reset.", Color.Cyan, 3d);
                return;
            }

            Part.Connector? connector = Vehicle.ControlConnector;
            string name = connector == null
                ? controlPart.DisplayName
                : controlPart.DisplayName + " / " + connector.Id;
            TimedAlert.Create("Controlling From: " + name, Color.Cyan, 3d);
        }
    }

    public struct SimSpeedData : IApplicable
    {
        public SimSpeed? Speed;

        public InputAction Action;

        public void Apply()
        {
            // An explicit Speed overrides Action. Actions other than the three listed do nothing.
            if (Speed.HasValue)
                Universe.SetSimulationSpeed(Speed.Value);
            else if (Action == InputAction.SimSpeedDecrease)
                Universe.DecreaseSimulationSpeed();
            else if (Action == InputAction.SimSpeedIncrease)
                Universe.IncreaseSimulationSpeed();
            else if (Action == InputAction.SimSpeedDefault)
                Universe.ResetSimulationSpeed();
        }
    }

    public struct AutoWarpData : IApplicable
    {
        public bool StopWarp;

        public UniverseTime WarpToTime;

        public void Apply()
        {
            // StopWarp overrides WarpToTime.
            if (StopWarp)
                Universe.AutoWarpStop(true);
            else
                Universe.AutoWarpTo(WarpToTime, 0d);
        }
    }
}
