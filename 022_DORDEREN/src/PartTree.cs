/*
 * Holds one vehicle's parts as a tree under Root plus a flat part list, and keeps what is derived
 * from them: the combined module list, the module states, typed lists over both, substance stores,
 * solid motor stacks and resource managers. Parts join through TransferPart, which sets their Tree
 * and registers their modules and states. RecomputeAllDerivedData then refreshes the derived
 * values, and ReinitializeDerivedValues rebuilds everything from the part list. Serialize and
 * Deserialize round-trip the tree through PartInstance records, and Split and Merge move subtrees
 * between trees.
 */
using System;
using System.Collections.Generic;
using Ellatix.Collections;
using Ellatix.Logging;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using RenderCore;

namespace DORDEREN
{
    public partial class PartTree
    {
        /// <summary>
        /// Set only by InitializeWithRoot and Reroot; stays null on a tree made with the
        /// parameterless constructor.
        /// </summary>
        private Part _root;
        public Vehicle OwningVehicle;
        public ResourceGroupList ResourceGroupList;
        public SequenceList SequenceList;
        public SequencePerformanceList PerformanceSequences;
        public FuelLinkList FuelLinks;
        public ModuleStateList States;
        public Module<Tank>.List Tanks;
        public Module<SolidGrainSegment>.List Segments;
        public ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.StateList Moles;
        public ModuleStateful<Gimbal, GimbalState, EmptyStruct, EmptyStruct>.StateList Gimbals;
        public ModuleStateful<RocketCore, RocketCoreState, RocketCoreGlobalState, EmptyStruct>.StateList RocketCores;
        public ModuleStateful<RocketNozzle, RocketNozzleState, EmptyStruct, RocketNozzleFxState>.StateList RocketNozzles;
        public ModuleStateful<Battery, BatteryState, EmptyStruct, EmptyStruct>.StateList Batteries;
        public ModuleStateful<Generator, GeneratorState, EmptyStruct, EmptyStruct>.StateList Generators;
        public ModuleStateful<SolarPanel, SolarPanelState, EmptyStruct, EmptyStruct>.StateList SolarPanels;
        public ModuleStateful<PowerConsumer, PowerConsumerState, EmptyStruct, EmptyStruct>.StateList PowerConsumers;
        public Module<DockingPort>.List DockingPorts;
        public Module<Decoupler>.List Decouplers;
        public Module<EVADoor>.List EVADoors;
        public Module<GrabRail>.List GrabRails;
        public Module<Control>.List Controls;
        public ModuleStateful<SolarTracker, SolarTrackerState, EmptyStruct, EmptyStruct>.StateList SolarTrackers;
        public OffsetMassProperties StaticMassPropsAsmb;
        public float EngineThrottleMin;
        public bool ShowResourceWindow;
        private bool _numberTanks;
        private bool _numberBatteries;
        public bool CreateNewVehicle;
        private const int RESOURCE_WINDOW_ID_CHARS = 128;
        private static readonly float2 RESOURCE_WINDOW_SIZE = new float2(500f, 620f);

        /// <summary>
        /// Holds full parts only, without sub-parts. TransferPartSubtree adds the subtree root
        /// first, then its descendants in pre-order. Parts is a span over this list's storage, so
        /// that span must not be held across an add or remove.
        /// </summary>
        private readonly List<Part> _parts = new List<Part>();
        /// <summary>
        /// Each call to HighlightForResources appends here, so a part flagged twice is listed
        /// twice.
        /// </summary>
        private readonly List<Part> _resourceHoverHighlights = new List<Part>();
        private readonly ElectricalCircuits _electricalCircuits = new ElectricalCircuits();
        public ModuleList Modules = new ModuleList(false);
        private ISubstanceStore[] _substanceStores = Array.Empty<ISubstanceStore>();
        public bool HasUnsavedChanges = true;

        public int Count => Parts.Length;

        public ReadOnlySpan<Part> Parts => _parts.AsSpan();

        public bool Contains(Part part) => _parts.Contains(part);

        public void HighlightForResources(Part part) {
            part.HighlightedForResources = true;
            _resourceHoverHighlights.Add(part);
        }

        public Part Root => _root;

        public ElectricalCircuits ElectricalCircuits {
            get {
                // Built on demand: every read calls EnsureBuilt with this tree, while
                // RecomputeAllDerivedData and RecreateResourceManagers only mark the circuits
                // dirty.
                _electricalCircuits.EnsureBuilt(this);
                return _electricalCircuits;
            }
        }

        public ReadOnlySpan<ISubstanceStore> SubstanceStores => _substanceStores;

        public void OpenResourceWindow() => ShowResourceWindow = true;

        public void ToggleResourceWindow() => ShowResourceWindow = !ShowResourceWindow;

        /// <summary>
        /// The null assignments are overwritten at the end, where ClearAllDerivedValues gives every
        /// typed list a fresh instance. The sequence, resource-group and fuel-link lists are
        /// created once here, each linked back to this tree.
        /// </summary>
        public PartTree() {
            _root = null;
            Tanks = null;
            Segments = null;
            States = null;
            Moles = null;
            Gimbals = null;
            RocketCores = null;
            RocketNozzles = null;
            Batteries = null;
            Generators = null;
            SolarPanels = null;
            SolarTrackers = null;
            PowerConsumers = null;
            DockingPorts = null;
            Decouplers = null;
            Controls = null;
            PerformanceSequences = new SequencePerformanceList(this);
            ResourceGroupList = new ResourceGroupList(this);
            SequenceList = new SequenceList(this);
            FuelLinks = new FuelLinkList(this);
            ClearAllDerivedValues();
        }

        /// <summary>
        /// Sets the root only. The part is not added to the part list, its Tree is not set and no
        /// modules are registered; those steps are left to the caller.
        /// </summary>
        public static PartTree InitializeWithRoot(Part rootPart) {
            return new PartTree { _root = rootPart };
        }

        /// <summary>
        /// Adds the root to the part list but, unlike CreateFromNewPartTree, leaves the part's
        /// Tree, its module and state registration, and the derived data untouched.
        /// </summary>
        public static PartTree CreateFromNewSinglePart(Part rootPart) {
            PartTree tree = InitializeWithRoot(rootPart);
            tree._parts.Add(rootPart);
            return tree;
        }

        public static PartTree CreateFromNewPartTree(Part rootPart) {
            // An empty previous-state list is passed, so no module state from another tree is
            // carried in.
            ModuleStateList prevStates = new ModuleStateList();
            PartTree tree = InitializeWithRoot(rootPart);
            tree.TransferPartSubtree(rootPart, prevStates);
            tree.RecomputeAllDerivedData();
            return tree;
        }

        public static PartTree Deserialize(PartInstance partInstance) {
            Part rootPart = Part.RegenerateWholePartInstanceTree(partInstance);
            Part.RestoreSymmetryLinks(rootPart, partInstance);
            PartTree tree = CreateFromNewPartTree(rootPart);
            // Walks the rebuilt part tree and the saved instance tree side by side in the same
            // pre-order, pairing each part with the instance at the same position. The pairing
            // assumes both trees have the same shape and child order, and the loop stops as soon
            // as either iterator returns null.
            PartTreeIterator partIterator = new PartTreeIterator(rootPart);
            PartInstanceTreeIterator instanceIterator = new PartInstanceTreeIterator(partInstance);
            while (true) {
                Part part = partIterator.GetNextNode();
                if (part == null) {
                    break;
                }
                PartInstance instance = instanceIterator.GetNextNode();
                if (instance == null) {
                    break;
                }
                foreach (ModuleBase.SaveDataBase saveData in instance.Components) {
                    // Saved state that matches no module is logged and dropped, and loading
                    // continues.
                    if (!part.Modules.ApplySaveData(saveData, tree.States)) {
                        DefaultCategory.Log.Warning($"{SaveDataLabel(saveData)} save data for '{saveData.InstanceOf}' matched no module on part '{part.Id}'; its saved state was discarded");
                    }
                }
                // Sub-parts are paired by index: the i-th saved sub-part instance feeds the i-th
                // sub-part of the rebuilt part.
                for (int i = 0; i < (instance.SubPartInstances?.Count ?? 0); i++) {
                    Part subPart = part.SubParts[i];
                    PartInstance subInstance = instance.SubPartInstances[i];
                    foreach (ModuleBase.SaveDataBase saveData in subInstance.Components) {
                        if (!subPart.Modules.ApplySaveData(saveData, tree.States)) {
                            DefaultCategory.Log.Warning($"{SaveDataLabel(saveData)} save data for '{saveData.InstanceOf}' matched no module on sub-part '{subPart.Id}' of part '{part.Id}'; its saved state was discarded");
                        }
                    }
                }
            }
            DockingPort.ResolvePreDockRecords(rootPart, partInstance);
            // Derived data was already computed in CreateFromNewPartTree. It is computed again
            // here, after the save data and pre-dock records have been applied, and performance
            // sequences are marked dirty as well.
            tree.RecomputeAllDerivedData();
            tree.PerformanceSequences.SetDirty();
            return tree;
        }

        /// <summary>
        /// A save-data class nested inside a module type is labelled with the outer type's name,
        /// for example Tank for a class nested in Tank; a top-level class uses its own name.
        /// </summary>
        private static string SaveDataLabel(ModuleBase.SaveDataBase saveData) => saveData.GetType().DeclaringType?.Name ?? saveData.GetType().Name;

        public PartTreeData Serialize() {
            // Instance numbering starts at 1, and the counter is passed by reference into
            // GetReferenceWithChildren. Pre-dock records and fuel links are written against the
            // finished instance tree, so they come after it.
            uint nextId = 1u;
            PartInstance rootInstance = Root.GetReferenceWithChildren(ref nextId, (PartInstance)null, true);
            DockingPort.SerializePreDockRecords(Root, rootInstance);
            return new PartTreeData {
                Root = rootInstance,
                SequenceEnvironments = SequenceList.SerializeEnvironments(),
                FuelLinks = FuelLinks.Serialize(rootInstance)
            };
        }

        public static PartTree Deserialize(PartTreeData data) {
            // The part tree is rebuilt first because environments and fuel links are applied onto
            // it, and fuel links are resolved against the same saved instance tree.
            PartTree tree = Deserialize(data.Root);
            tree.SequenceList.ApplyEnvironments(data.SequenceEnvironments);
            tree.FuelLinks.ApplySaveData(data.FuelLinks, data.Root);
            return tree;
        }

        /// <summary>
        /// Copies through a full save-and-load round trip, so the copy has new Part objects and
        /// holds only what Serialize writes.
        /// </summary>
        public PartTree DeepCopy() => Deserialize(Serialize());

        public void ResetCachedPosMatrixValues() {
            foreach (Part part in Parts) {
                part.ResetCachedPosMatrixValues();
                foreach (Part subPart in part.SubParts) {
                    subPart.ResetCachedPosMatrixValues();
                }
                // The box is recomputed after the cached matrices of the part and its sub-parts
                // are reset. ComputeBoundingBoxAsmb reads this cached box.
                part.BoundingBoxVehicleAsmb = part.ComputeBoundingBoxVehicleAsmb();
            }
        }

        public void ReinitializeDerivedValues() {
            // States is captured before ClearAllDerivedValues swaps in a new list, so the current
            // states can be passed on.
            ModuleStateList oldStates = States;
            ReinitializeDerivedValues(oldStates);
        }

        /// <summary>
        /// Order matters: modules are collected into the emptied list first, then states are added
        /// for them with oldStates passed as the previous states, and derived data is computed
        /// last.
        /// </summary>
        public void ReinitializeDerivedValues(ModuleStateList oldStates) {
            ClearAllDerivedValues();
            AddModulesAndStaticParts();
            AddModuleStates(oldStates);
            RecomputeAllDerivedData();
        }

        private void ClearAllDerivedValues() {
            // Modules keeps its instance and is only emptied, while States gets a new list. Each
            // typed list is created again: the plain ones over Modules and the stateful ones over
            // the new States.
            Modules.Clear();
            States = new ModuleStateList();
            Tanks = Module<Tank>.InitializeHotPathList(Modules);
            Segments = Module<SolidGrainSegment>.InitializeHotPathList(Modules);
            Moles = ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.InitializeHotPathList(States);
            Gimbals = ModuleStateful<Gimbal, GimbalState, EmptyStruct, EmptyStruct>.InitializeHotPathList(States);
            RocketCores = ModuleStateful<RocketCore, RocketCoreState, RocketCoreGlobalState, EmptyStruct>.InitializeHotPathList(States);
            RocketNozzles = ModuleStateful<RocketNozzle, RocketNozzleState, EmptyStruct, RocketNozzleFxState>.InitializeHotPathList(States);
            Batteries = ModuleStateful<Battery, BatteryState, EmptyStruct, EmptyStruct>.InitializeHotPathList(States);
            Generators = ModuleStateful<Generator, GeneratorState, EmptyStruct, EmptyStruct>.InitializeHotPathList(States);
            SolarPanels = ModuleStateful<SolarPanel, SolarPanelState, EmptyStruct, EmptyStruct>.InitializeHotPathList(States);
            SolarTrackers = ModuleStateful<SolarTracker, SolarTrackerState, EmptyStruct, EmptyStruct>.InitializeHotPathList(States);
            PowerConsumers = ModuleStateful<PowerConsumer, PowerConsumerState, EmptyStruct, EmptyStruct>.InitializeHotPathList(States);
            DockingPorts = Module<DockingPort>.InitializeHotPathList(Modules);
            Decouplers = Module<Decoupler>.InitializeHotPathList(Modules);
            EVADoors = Module<EVADoor>.InitializeHotPathList(Modules);
            GrabRails = Module<GrabRail>.InitializeHotPathList(Modules);
            Controls = Module<Control>.InitializeHotPathList(Modules);
        }

        private void AddModulesAndStaticParts() {
            // Collects modules from every full part and every sub-part; states are added
            // separately by AddModuleStates.
            for (int i = 0; i < Parts.Length; i++) {
                Part part = Parts[i];
                Modules.AddFrom(part.Modules);
                foreach (Part subPart in part.SubParts) {
                    Modules.AddFrom(subPart.Modules);
                }
            }
        }

        private void AddModuleStates(ModuleStateList oldStates) {
            Modules.AddStatesInto(States, oldStates);
        }

        public void RecomputeAllDerivedData() {
            // Circuits and fuel-link routes are only marked dirty here; the next
            // ElectricalCircuits read calls EnsureBuilt.
            _electricalCircuits.MarkDirty();
            RebuildSubstanceStores();
            RecomputeStaticMass();
            RecomputeSolidMotorStacks();
            RecomputeRocketControls();
            RefreshNozzlePlumeFx();
            ResourceGroupList.ResetCaches();
            SequenceList.ResetCaches();
            AttachedInternal.ResyncTransforms(this);
            EVADoor.ResolveAlignedSeats(this);
            FuelLinks.MarkRoutesDirty();
        }

        private void RebuildSubstanceStores() => _substanceStores = CollectSubstanceStores(Modules);

        public static ISubstanceStore[] CollectSubstanceStores(ModuleList modules) {
            // Copies every module that implements ISubstanceStore, in the list's order, into a new
            // array, so SubstanceStores does not change when the module list later does.
            List<ISubstanceStore> stores = new List<ISubstanceStore>();
            foreach (ISubstanceStore store in modules.GetUsing<ISubstanceStore>()) {
                stores.Add(store);
            }
            return stores.ToArray();
        }

        internal void RecomputeSolidMotorStacks() {
            // Runs in three passes. It clears each segment's motor and unburnable mass, then
            // resolves and claims a stack for each solid motor. Finally, any segment left without
            // a motor is configured with no propellant and the default geometry, unless it has a
            // manual geometry.
            bool inEditor = Program.Editor != null;
            foreach (SolidGrainSegment segment in Segments.Modules) {
                segment.UnburnableGrainMass = 0f;
                segment.Motor = null;
            }
            Dictionary<SolidGrainSegment, SolidMotor> segmentOwners = new Dictionary<SolidGrainSegment, SolidMotor>();
            foreach (SolidMotor motor in RocketCores.GetUsing<SolidMotor>()) {
                motor.Stack = ResolveSolidMotorStack(motor);
                motor.UnburnableGrainMass = 0f;
                motor.InitialBurnableGrainMass = 0f;
                if (motor.Stack.IsValid) {
                    foreach (SolidGrainSegment segment in motor.Stack.Segments) {
                        // A segment already claimed by an earlier motor puts both motors in error,
                        // each naming the other's part, and claiming stops. Segments this motor
                        // claimed before the clash keep it as their Motor. The earlier motor was
                        // already configured in its own iteration; only its Stack is replaced.
                        if (segmentOwners.TryGetValue(segment, out SolidMotor owner)) {
                            motor.Stack = new SolidMotorStack { Segments = motor.Stack.Segments, ErrorMessage = "Grain shared with " + owner.Parent.FullPart.Template.DisplayName };
                            owner.Stack = new SolidMotorStack { Segments = owner.Stack.Segments, ErrorMessage = "Grain shared with " + motor.Parent.FullPart.Template.DisplayName };
                            break;
                        }
                        segmentOwners[segment] = motor;
                        segment.Motor = motor;
                    }
                }
                if (!motor.Stack.IsValid) {
                    continue;
                }
                foreach (SolidGrainSegment segment in motor.Stack.Segments) {
                    // A segment's manual geometry, when set, overrides the motor's default; the
                    // propellant always comes from the motor.
                    segment.ConfigureFor(motor.Propellant, segment.ManualGeometry ?? motor.DefaultGeometry, inEditor);
                }
                // A non-null result from ResizeNozzles is treated as an error. It replaces the
                // stack's error while keeping its segments, and unburnable grain and exhaust
                // effects are then not refreshed.
                string nozzleError = motor.ResizeNozzles();
                if (nozzleError != null) {
                    motor.Stack = new SolidMotorStack { Segments = motor.Stack.Segments, ErrorMessage = nozzleError };
                } else {
                    motor.RefreshUnburnableGrain();
                    motor.Rocket.RefreshExhaustFx();
                }
            }
            foreach (SolidGrainSegment segment in Segments.Modules) {
                if (segment.Motor == null) {
                    segment.ConfigureFor(null, segment.ManualGeometry ?? GrainGeometryLibrary.Default, inEditor);
                }
            }
        }

        private static bool IsSegmentStackJoint(Part.Connection connection) => connection.HasCapabilities(ConnectorCapability.SolidMotorCase);

        private static SolidMotorStack ResolveSolidMotorStack(SolidMotor motor) {
            // Starts from the motor's own feed segments, then searches depth-first from the motor
            // part. The first hop follows only SolidMotorCase joints that are declared feed
            // connections; later hops follow any SolidMotorCase joint. A reached part with no
            // grain segment in its subtree is marked visited but not expanded. Example: motor M
            // feeding S1, joined to S2, joined to nozzle part N, gives M's feed segments plus
            // those of S1 and S2, and the search stops at N.
            List<SolidGrainSegment> segments = new List<SolidGrainSegment>(motor.FeedSegments);
            Part motorPart = motor.Parent.FullPart;
            // The motor part is pre-marked as visited, so a chain that loops back to it is not
            // entered again.
            HashSet<ulong> visited = new HashSet<ulong> { motorPart.InstanceId };
            Stack<Part> pending = new Stack<Part>();
            foreach (Part.Connection connection in motorPart.Connections) {
                if (IsSegmentStackJoint(connection) && IsDeclaredFeedConnection(motor, connection)) {
                    pending.Push(connection.OtherPart(motorPart));
                }
            }
            while (pending.Count > 0) {
                Part part = pending.Pop();
                if (!visited.Add(part.InstanceId)) {
                    continue;
                }
                Span<SolidGrainSegment> partSegments = part.SubtreeModules.Get<SolidGrainSegment>();
                if (partSegments.IsEmpty) {
                    continue;
                }
                foreach (SolidGrainSegment segment in partSegments) {
                    segments.Add(segment);
                }
                foreach (Part.Connection connection in part.Connections) {
                    if (IsSegmentStackJoint(connection)) {
                        pending.Push(connection.OtherPart(part));
                    }
                }
            }
            if (segments.Count == 0) {
                return new SolidMotorStack { Segments = Array.Empty<SolidGrainSegment>(), ErrorMessage = "No grain segments" };
            }
            return new SolidMotorStack { Segments = segments.ToArray(), ErrorMessage = null };
        }

        private static bool IsDeclaredFeedConnection(SolidMotor motor, Part.Connection connection) {
            // Compares by reference with the connection each feed connector currently holds.
            foreach (Part.Connector connector in motor.FeedConnectors) {
                if (ReferenceEquals(connector.Connection, connection)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Puts resource groups and sequences into bulk mode together; EndBulkChange takes both out
        /// in the same order.
        /// </summary>
        public void BeginBulkChange() {
            ResourceGroupList.BeginBulkStageUpdate();
            SequenceList.BeginBulkChange();
        }

        public void EndBulkChange() {
            ResourceGroupList.EndBulkStageUpdate();
            SequenceList.EndBulkChange();
        }

        internal void RebuildResourceGraphs() {
            RecomputeSolidMotorStacks();
            RecreateResourceManagers();
        }

        /// <summary>Set once the flow managers have been built; see EnsureResourceManagersBuilt.</summary>
        private bool _resourceManagersBuilt;

        /// <summary>
        /// Builds the flow managers if they have not been built yet, so a core asked for its
        /// manager before the first rebuild still gets one.
        /// </summary>
        public void EnsureResourceManagersBuilt() {
            if (!_resourceManagersBuilt) {
                RecreateResourceManagers();
            }
        }

        internal void RecreateResourceManagers() {
            // Set first: the hosts read their managers while they are recreated.
            _resourceManagersBuilt = true;
            _electricalCircuits.MarkDirty();
            // Each tank's consumer list is emptied before the hosts rebuild, so entries from an
            // earlier build do not remain; GetCandidateMixes later reads these lists.
            foreach (Tank tank in Modules.Get<Tank>()) {
                tank.AvailableConsumers.Clear();
            }
            foreach (IFlowManagerHost host in Modules.GetUsing<IFlowManagerHost>()) {
                host.RecreateManager(this);
            }
            RecomputeTotalFillFraction();
            Moles.GetMutableGlobalStateForInitialization().ValuesUpdated = true;
        }

        public bool ReconfigureTanks() {
            // Each non-manual tank takes the candidate with the smallest consumer distance, and
            // larger total flow breaks ties; on an exact tie the first candidate wins. Example:
            // candidates (distance 2, flow 10), (1, 3) and (1, 5) give the third. A tank with no
            // candidates is assigned null. Returns true if any Assign call reported a change.
            List<TankMixCandidate> candidates = new List<TankMixCandidate>();
            bool changed = false;
            foreach (Tank tank in Modules.Get<Tank>()) {
                if (tank.IsManuallyAssigned) {
                    continue;
                }
                GetCandidateMixes(tank, candidates);
                ReactantMix bestMix = null;
                int bestDistance = int.MaxValue;
                float bestFlow = float.MinValue;
                foreach (TankMixCandidate candidate in candidates) {
                    if (candidate.MinDistance < bestDistance || candidate.MinDistance == bestDistance && candidate.TotalFlow > bestFlow) {
                        bestMix = candidate.Mix;
                        bestDistance = candidate.MinDistance;
                        bestFlow = candidate.TotalFlow;
                    }
                }
                changed |= tank.Assign(bestMix, false);
            }
            return changed;
        }

        internal void GetCandidateMixes(Tank tank, List<TankMixCandidate> results) {
            // Sorts the tank's reachable consumers into groups and blends one candidate per group.
            // A consumer with no reactants, or whose role is not in the tank's affinity, gets
            // group -1 and is left out. Any other consumer joins the group of the first earlier
            // grouped consumer whose mix shares its reactant set, or else opens a new group.
            // Example: if A and C share a set and B shares with neither, the groups are 0, 1, 0,
            // giving two candidates.
            results.Clear();
            List<(ResourceManager, int)> available = tank.AvailableConsumers;
            int count = available.Count;
            if (count == 0) {
                return;
            }
            // The group indices live in a pooled buffer that the using block returns.
            using (SpanOwner<int> owner = SpanOwner<int>.Allocate(count)) {
                Span<int> groups = owner.Span;
                int groupCount = 0;
                for (int i = 0; i < count; i++) {
                    groups[i] = -1;
                    ResourceManager manager = available[i].Item1;
                    if (manager.Mix.Reactants.Length == 0) {
                        continue;
                    }
                    if (!ConsumerRoleExtensions.IsSet(tank.RoleAffinity, manager.Consumer.Role)) {
                        continue;
                    }
                    for (int j = 0; j < i; j++) {
                        if (groups[j] >= 0 && available[j].Item1.Mix.SharesReactantSet(manager.Mix)) {
                            groups[i] = groups[j];
                            break;
                        }
                    }
                    if (groups[i] < 0) {
                        groups[i] = groupCount++;
                    }
                }
                for (int group = 0; group < groupCount; group++) {
                    results.Add(BlendGroup(available, groups, group));
                }
            }
        }

        private static TankMixCandidate BlendGroup(List<(ResourceManager, int)> available, ReadOnlySpan<int> group, int groupIndex) {
            // The first member fixes the reactant count, hashes and phases, and every member's
            // reactants are read by the same index. Each fraction is the rate-weighted mean of the
            // members' fractions, or the plain mean when all rates are zero, and the fractions are
            // then scaled to sum to 1. Example: rates 3 and 1 with fractions 0.8/0.2 and 0.6/0.4
            // give (3·0.8+1·0.6)/4 = 0.75 and 0.25.
            int first = 0;
            while (group[first] != groupIndex) {
                first++;
            }
            ReadOnlySpan<Reactant> templateReactants = available[first].Item1.Mix.Reactants;
            int reactantCount = templateReactants.Length;
            Span<float> weightedFractions = stackalloc float[reactantCount];
            Span<float> summedFractions = stackalloc float[reactantCount];
            float totalFlow = 0f;
            int memberCount = 0;
            int minDistance = int.MaxValue;
            for (int i = first; i < available.Count; i++) {
                if (group[i] != groupIndex) {
                    continue;
                }
                (ResourceManager manager, int distance) = available[i];
                float rate = manager.Consumer.MaxConsumptionRate;
                ReadOnlySpan<Reactant> reactants = manager.Mix.Reactants;
                for (int r = 0; r < reactantCount; r++) {
                    weightedFractions[r] += rate * reactants[r].MassFraction;
                    summedFractions[r] += reactants[r].MassFraction;
                }
                totalFlow += rate;
                memberCount++;
                minDistance = Math.Min(minDistance, distance);
            }
            Reactant[] blended = new Reactant[reactantCount];
            float fractionSum = 0f;
            for (int r = 0; r < reactantCount; r++) {
                // memberCount is at least 1, because the scan starts at the group's first member,
                // so the plain mean never divides by zero.
                float fraction = totalFlow > 0f ? weightedFractions[r] / totalFlow : summedFractions[r] / memberCount;
                blended[r] = new Reactant { Hash = templateReactants[r].Hash, MassFraction = fraction, SubstancePhase = templateReactants[r].SubstancePhase };
                fractionSum += fraction;
            }
            // If every fraction is zero, the values are left unscaled.
            if (fractionSum > 0f) {
                for (int r = 0; r < reactantCount; r++) {
                    blended[r].MassFraction /= fractionSum;
                }
            }
            return new TankMixCandidate { Mix = new ReactantMix(blended, null), MinDistance = minDistance, TotalFlow = totalFlow };
        }

        public void RefreshStaticMass() => RecomputeStaticMass();

        public void RefillConsumables() {
            ResourceManager.RefillAllTanks(this);
        }

        public float TotalFillFraction => Moles.GlobalState.TotalFillFraction;

        public void RecomputeTotalFillFraction() => Mole.RecomputeTotalFillFraction(ref Moles.GetMutableGlobalStateForInitialization(), Moles.Modules, Moles.States);

        public float ComputeBoundingSphereRadius(float3 centerSphereAsmb) {
            // Returns the largest distance from centerSphereAsmb to any mesh vertex in the tree,
            // or 0 for an empty tree. The children iterator never yields the root, so the root is
            // measured first.
            if (Root == null) {
                return 0f;
            }
            float radius = ComputeBoundingSphereRadius(Root, centerSphereAsmb);
            PartTreeChildrenIterator iterator = new PartTreeChildrenIterator(Root);
            while (true) {
                Part part = iterator.GetNextNode();
                if (part == null) {
                    break;
                }
                radius = float.Max(radius, ComputeBoundingSphereRadius(part, centerSphereAsmb));
            }
            return radius;
        }

        private static float ComputeBoundingSphereRadius(Part part, float3 centerSphereAsmb) {
            // Each sub-part's assembly-to-vehicle matrix is combined with a shift by
            // -centerSphereAsmb, so a transformed vertex's length is its distance from the center.
            // Only the first mesh view of each sub-part is measured, and a part with no sub-parts
            // contributes 0.
            float3 offset = -centerSphereAsmb;
            double4x4 translation = double4x4.CreateTranslation(double3.Unpack(ref offset, default(Unpack.Float)));
            if (part == null || part.SubParts.Length <= 0) {
                return 0f;
            }
            float radius = 0f;
            foreach (Part subPart in part.SubParts) {
                Span<MeshViewModule> meshViews = subPart.Modules.Get<MeshViewModule>();
                if (meshViews.IsEmpty) {
                    continue;
                }
                double4x4 subPartToCenter = subPart.MatrixAsmb2VehicleAsmb * translation;
                float4x4 transform = float4x4.Pack(ref subPartToCenter);
                MeshReference meshReference = meshViews[0].MeshView;
                if (meshReference != null && ((Ellatix.Render.Mesh.Mesh<MeshAttribute>)meshReference.Get().HostMesh).TryGetVertexList(default(MeshAttribute), out NativeStrideList vertexList)) {
                    foreach (float3 vertex in Ellatix.Render.Mesh.NativeStrideListExtensions.ToSpan<float3>(vertexList)) {
                        radius = float.Max(radius, Float3Ex.Transform(vertex, transform).Length());
                    }
                }
            }
            return radius;
        }

        /// <summary>
        /// Min starts at double.MaxValue and max at double.MinValue, so the first part's cached box
        /// replaces them. With no parts, each axis keeps its start value and is reset to 0, giving
        /// a zero-size box at the origin.
        /// </summary>
        public (double3, double3) ComputeBoundingBoxAsmb() {
            (double3, double3) box = (new double3(double.MaxValue), new double3(double.MinValue));
            for (int i = 0; i < Count; i++) {
                (double3, double3) partBox = Parts[i].BoundingBoxVehicleAsmb;
                box.Item1.X = double.Min(box.Item1.X, partBox.Item1.X);
                box.Item1.Y = double.Min(box.Item1.Y, partBox.Item1.Y);
                box.Item1.Z = double.Min(box.Item1.Z, partBox.Item1.Z);
                box.Item2.X = double.Max(box.Item2.X, partBox.Item2.X);
                box.Item2.Y = double.Max(box.Item2.Y, partBox.Item2.Y);
                box.Item2.Z = double.Max(box.Item2.Z, partBox.Item2.Z);
            }
            if (box.Item1.X == double.MaxValue) box.Item1.X = 0d;
            if (box.Item1.Y == double.MaxValue) box.Item1.Y = 0d;
            if (box.Item1.Z == double.MaxValue) box.Item1.Z = 0d;
            if (box.Item2.X == double.MinValue) box.Item2.X = 0d;
            if (box.Item2.Y == double.MinValue) box.Item2.Y = 0d;
            if (box.Item2.Z == double.MinValue) box.Item2.Z = 0d;
            return box;
        }

        public OffsetMassProperties ComputePropellantMassPropertiesAsmb() {
            return ComputePropellantMassPropertiesAsmb(SubstanceStores, Moles.States);
        }

        public void UpdateRenderData(in double4x4 matrixAsmb2Ego, bool isEditedVehicle, Viewport viewport, int frameIndex) {
            // Model, dynamic-model and glass modules are updated in that order, then lights, then
            // parachute canopies (only when present, using the player delta time), and fuel links
            // last.
            foreach (PartModelModule module in Modules.Get<PartModelModule>()) {
                module.UpdateRenderData(in matrixAsmb2Ego, isEditedVehicle, viewport, frameIndex);
            }
            foreach (PartModelDynamicModule module in Modules.Get<PartModelDynamicModule>()) {
                module.UpdateRenderData(in matrixAsmb2Ego, isEditedVehicle, viewport, frameIndex);
            }
            foreach (PartModelGlassModule module in Modules.Get<PartModelGlassModule>()) {
                module.UpdateRenderData(in matrixAsmb2Ego, isEditedVehicle, viewport, frameIndex);
            }
            foreach (LightModule light in Modules.Get<LightModule>()) {
                light.UpdateRenderData(in matrixAsmb2Ego, viewport, isEditedVehicle, frameIndex);
            }
            foreach (Parachute chute in Modules.Get<Parachute>()) {
                if (chute.HasCanopy) chute.DrawCanopy(default, Program.GetPlayerDeltaTime(), in matrixAsmb2Ego);
            }
            FuelLinks.UpdateRenderData(in matrixAsmb2Ego, viewport, frameIndex);
        }

        public void UpdateFromTaskResults(in VehicleUpdateData updateData) {
            updateData.Updaters.UpdateBulkStates();
        }

        public OffsetMassProperties ComputeInertMassPropertiesAsmb() {
            return StaticMassPropsAsmb;
        }

        public doubleQuat SetRootPose(double3 rootPositionVehicleAsmb, doubleQuat rootAsmb2VehicleAsmb) {
            // rotation concatenates the inverse of the current root orientation with the requested
            // one. Each descendant is rotated by it about the old root position, moved to the new
            // root position, normalized, and has its Safe copies matched; the root is then set
            // directly. Example: with an unchanged orientation, rotation is identity and every
            // part just shifts by the new root position minus the old one.
            double3 oldRootPosition = Root.PositionParentAsmb;
            doubleQuat rotation = QuaternionEx.Concatenate(doubleQuat.Inverse(Root.Asmb2ParentAsmb), rootAsmb2VehicleAsmb);
            PartTreeChildrenIterator iterator = new PartTreeChildrenIterator(Root);
            while (true) {
                Part part = iterator.GetNextNode();
                if (part == null) {
                    break;
                }
                part.Asmb2ParentAsmb = QuaternionEx.NormalizeOrIdentity(doubleQuat.Concatenate(part.Asmb2ParentAsmb, rotation));
                part.PositionParentAsmb = rootPositionVehicleAsmb + Double3Ex.Transform(part.PositionParentAsmb - oldRootPosition, rotation);
                part.Asmb2ParentAsmbSafe = part.Asmb2ParentAsmb;
                part.PositionParentAsmbSafe = part.PositionParentAsmb;
            }
            Root.Asmb2ParentAsmb = rootAsmb2VehicleAsmb;
            Root.PositionParentAsmb = rootPositionVehicleAsmb;
            Root.Asmb2ParentAsmbSafe = rootAsmb2VehicleAsmb;
            Root.PositionParentAsmbSafe = rootPositionVehicleAsmb;
            ResetCachedPosMatrixValues();
            return rotation;
        }

        /// <summary>
        /// Keeps the root position, sets its orientation to identity, and returns the inverse of
        /// the rotation applied to the tree.
        /// </summary>
        public doubleQuat NormalizeRootRotation() => doubleQuat.Inverse(SetRootPose(Root.PositionParentAsmb, doubleQuat.Identity));

        public bool Reroot(Part newRoot) {
            // Returns false for a part that is not in this tree. A part without a tree parent
            // returns true with no change, even if it is not the current Root.
            if (!Contains(newRoot)) {
                return false;
            }
            if (newRoot.TreeParent == null) {
                return true;
            }
            Part child = newRoot;
            Part parent = newRoot.TreeParent;
            // Walks from the new root up to the old one and reverses each link. A former parent
            // drops its former child, gains its own former parent as a child, and becomes a child
            // of the node below it. Example: R→A→B rerooted at B gives B→A→R. The flat part list
            // and derived data are left unchanged.
            _root = newRoot;
            Root.TreeParent = null;
            child.TreeChildren.Add(parent);
            while (parent != null) {
                parent.TreeChildren.Remove(child);
                if (parent.TreeParent != null) {
                    parent.TreeChildren.Add(parent.TreeParent);
                }
                Part nextParent = parent.TreeParent;
                parent.TreeParent = child;
                child = parent;
                parent = nextParent;
            }
            return true;
        }

        public Part Find(ulong id) {
            // Linear search over full parts by InstanceId; sub-parts are not searched, and a miss
            // returns null.
            foreach (Part part in Parts) {
                if (part.InstanceId == id) {
                    return part;
                }
            }
            return null;
        }

        public void ResetStaging() {
            // Shifts stages so the lowest becomes 0; a lowest stage of 0 or below changes nothing.
            // Example: stages 3, 4, 5 become 0, 1, 2, inside one bulk stage update.
            int offset = Math.Max(ResourceGroupList.GetLowestStageNumber(), 0);
            if (offset == 0) {
                return;
            }
            ResourceGroupList.BeginBulkStageUpdate();
            foreach (Part part in Parts) {
                part.SetStage(part.Stage - offset);
            }
            ResourceGroupList.EndBulkStageUpdate();
        }

        public bool Split(Part part, bool recomputeDerivedData = true) {
            // Detaches part from its parent and moves its whole subtree into a new tree rooted at
            // it, which is then reachable through part.Tree. Returns false if part belongs to
            // another tree.
            if (part.Tree != this) {
                return false;
            }
            Part parent = part.TreeParent;
            if (parent != null) {
                parent.TreeChildren.Remove(part);
                part.TreeParent = null;
            }
            PartTree newTree = InitializeWithRoot(part);
            return TransferPartSubtreeTo(newTree, part, recomputeDerivedData);
        }

        public bool Merge(Part parentPart, Part childPart, bool recomputeDerivedData = true) {
            // Fails if childPart is already in this tree, parentPart is not, or the link already
            // exists. Otherwise childPart is unlinked from its old parent and hung under
            // parentPart, and its old tree moves the subtree here.
            if (childPart.Tree == this || parentPart.Tree != this || parentPart.TreeChildren.Contains(childPart)) {
                return false;
            }
            Part oldParent = childPart.TreeParent;
            if (oldParent != null) {
                oldParent.TreeChildren.Remove(childPart);
            }
            childPart.TreeParent = parentPart;
            parentPart.TreeChildren.Add(childPart);
            return childPart.Tree.TransferPartSubtreeTo(this, childPart, recomputeDerivedData);
        }

        private bool TransferPartSubtreeTo(PartTree newTree, Part part, bool recomputeDerivedData = true) {
            // Order matters. The transfer sets each moved part's Tree to newTree, passing this
            // tree's States as the previous states, and fuel links are then split between the
            // trees. This tree then drops the moved modules and states, and RemoveTransferredParts
            // relies on the changed Tree values to drop the parts. With recomputeDerivedData
            // false, neither tree's derived data is recomputed.
            if (part.Tree != this) {
                return false;
            }
            newTree.TransferPartSubtree(part, States);
            FuelLinks.PartitionAfterTransfer(newTree.FuelLinks);
            if (recomputeDerivedData) {
                newTree.RecomputeAllDerivedData();
            }
            Modules.RemoveFrom(newTree.Modules);
            States.RemoveFrom(newTree.Modules);
            RemoveTransferredParts();
            if (recomputeDerivedData) {
                RecomputeAllDerivedData();
            }
            return true;
        }

        private bool TransferPartSubtree(Part part, ModuleStateList prevStates) {
            // The subtree root is added first, then its descendants in pre-order. If the root
            // already belongs here, nothing moves and false is returned; a descendant already here
            // is skipped on its own.
            if (!TransferPart(part, prevStates)) {
                return false;
            }
            PartTreeChildrenIterator iterator = new PartTreeChildrenIterator(part);
            while (true) {
                Part child = iterator.GetNextNode();
                if (child == null) {
                    break;
                }
                TransferPart(child, prevStates);
            }
            return true;
        }

        private bool TransferPart(Part part, ModuleStateList prevStates) {
            // Refusing parts already in this tree keeps duplicates out of the part list. Sub-parts
            // get the same Tree and have their modules and states registered, but only the full
            // part goes into _parts.
            if (part.Tree == this) {
                return false;
            }
            _parts.Add(part);
            part.Tree = this;
            part.Modules.AddStatesInto(States, prevStates);
            Modules.AddFrom(part.Modules);
            foreach (Part subPart in part.SubParts) {
                subPart.Tree = this;
                subPart.Modules.AddStatesInto(States, prevStates);
                Modules.AddFrom(subPart.Modules);
            }
            return true;
        }

        private void RemoveTransferredParts() {
            // Compacts the list in place, keeping the order, then trims the tail. Example: [A, B,
            // C, D] with B and D moved gives kept = 2 and [A, C].
            int kept = 0;
            for (int i = 0; i < _parts.Count; i++) {
                Part part = _parts[i];
                if (part.Tree == this) {
                    _parts[kept++] = part;
                }
            }
            _parts.RemoveRange(kept, _parts.Count - kept);
        }

        public void Dispose() {
            // Only full parts are disposed directly here.
            foreach (Part part in Parts) {
                part.Dispose();
            }
        }
    }
}
