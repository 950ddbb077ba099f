using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using CommunityToolkit.HighPerformance;
using static Ellatix.Logging.DefaultCategory;
namespace DORDEREN;

/// <summary>
/// Base class for modules that have additional state within the part's module tree.
/// </summary>
/// <typeparam name="TModule">Type of the stateless data in this module.</typeparam>
/// <typeparam name="TState">Type of the universal persistent state.</typeparam>
/// <typeparam name="TGlobalState">Type of the global state shared between all modules of this type in the current tree.</typeparam>
/// <typeparam name="TFxState">Type of the effects dependent state.</typeparam>
public abstract partial class ModuleStateful<TModule, TState, TGlobalState, TFxState>
    : Module<TModule>, IDisposable
    where TModule : ModuleStateful<TModule, TState, TGlobalState, TFxState>, IDisposable
    where TState : unmanaged
    where TGlobalState : unmanaged
    where TFxState : struct
{
    /// <summary>
    /// Index of the state for this module in the bulk state list from the tree.
    /// Should never be written to from outside the StateTypeSyncFunction.
    /// </summary>
    public int StatesIdx;

    /// <summary>
    /// Called from AddNew after StatesIdx is assigned; the values it produces become the module's
    /// initial entries in both state lists.
    /// </summary>
    public abstract void CreateStates(out TState state, out TFxState fxState);

    /// <summary>
    /// Called when adding a new module of this type to a part, before <see cref="Part.ModuleAdded"/>.
    /// Registers the module and initializes the state for this type.
    /// </summary>
    /// <param name="part">The part to add this module to.</param>
    public override void AddNewTo(Part part)
    {
        // Base registration runs first, then the state slots are added for this module.
        base.AddNewTo(part);
        part.Tree.States.AddNew<TModule, TState, TGlobalState, TFxState>((TModule)this);
    }

    /// <summary>
    /// Called when removing a module of this template type from a part, before <see cref="Part.ModuleRemoved"/>.
    /// Removes the state for this module from the bulk state lists.
    /// </summary>
    /// <param name="part">The part to remove this module from.</param>
    public override void RemoveFrom(Part part)
    {
        // The base removal runs before the state list drops this module, mirroring the order in
        // AddNewTo.
        base.RemoveFrom(part);
        part.Tree.States.Remove<TModule, TState, TGlobalState, TFxState>((TModule)this);
    }

    protected ModuleStateful()
    {
        // -1 marks a module that is not yet in any state list. Index-based lookups with it throw
        // until AddNew assigns a real index.
        StatesIdx = -1;
    }

    protected ModuleStateful(string templateId) : base(templateId)
    {
        StatesIdx = -1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void AddStatesInto(Module<TModule>.List typeList, ModuleStateList newStates, ModuleStateList oldStates)
    {
        newStates.AddFrom<TModule, TState, TGlobalState, TFxState>(typeList, oldStates);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool TryGetFrom(ModuleStateList states, out StateList typeStates)
    {
        return states.TryGetTypeList<TModule, TState, TGlobalState, TFxState>(out typeStates);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool TryGetOrCreateFrom(ModuleStateUpdaters updaters, out StateUpdater updater)
    {
        return updaters.TryGetOrCreateTypeStateUpdater<TModule, TState, TGlobalState, TFxState>(out updater);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static StateList InitializeHotPathList(ModuleStateList states)
    {
        return states.InitializeHotPathList<TModule, TState, TGlobalState, TFxState>();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static StateUpdater InitializeHotPathUpdater(ModuleStateUpdaters updaters)
    {
        return updaters.InitializeHotPathUpdater<TModule, TState, TGlobalState, TFxState>();
    }

    /// <summary>
    /// Helper class for initializing and accessing state data, this is structured
    /// separately from the module list so that we can sync both together
    /// </summary>
    public sealed partial class StateList : IModuleTypeStateList
    {
        private readonly Module<TModule>.List _modules = new();
        /// <summary>
        /// States are stored apart from _modules but always at matching indices; all size changes
        /// go through StateSync to keep that alignment.
        /// </summary>
        private readonly List<TState> _states = [];
        private readonly List<TFxState> _fxStates = [];
        /// <summary>
        /// One value shared by every module of this type in the tree; it is replaced only by
        /// AddFrom on an empty list, by initialization through
        /// GetMutableGlobalStateForInitialization, or by UpdateBulkStates.
        /// </summary>
        private TGlobalState _globalState = new();

        /// <inheritdoc/>
        public Span<TModule> Modules => _modules.Modules;

        /// <inheritdoc/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModuleList.SegmentEnumerator<TSub> GetUsing<TSub>() where TSub : class => _modules.GetUsing<TSub>();

        /// <summary>
        /// Span of state data associated with this type of module.
        /// </summary>
        public ReadOnlySpan<TState> States => _states.AsSpan();

        /// <summary>
        /// Span of effects state data associated with this type of module.
        /// </summary>
        public Span<TFxState> FxStates => _fxStates.AsSpan();

        /// <inheritdoc/>
        public int NumModules => _modules.NumModules;

        /// <inheritdoc/>
        public IEnumerable<int> ModuleIdxs => Enumerable.Range(0, NumModules);

        /// <inheritdoc/>
        public ModuleAndStateEnumerator ModulesAndStates => new(this);

        /// <inheritdoc/>
        public ModuleAndAllStatesEnumerator ModulesAndAllStates => new(this);

        /// <inheritdoc/>
        public AllStatesEnumerator AllStates => new(this);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModuleAndStateEnumerator GetModulesAndStates(ReadOnlySpan<TModule> modules)
        {
            return new ModuleAndStateEnumerator(this, modules);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModuleAndAllStatesEnumerator GetModulesAndAllStates(ReadOnlySpan<TModule> modules)
        {
            return new ModuleAndAllStatesEnumerator(this, modules);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddNew(TModule module)
        {
            // Add runs the StateSync callbacks, which append the state slots before the returned
            // index is used below.
            var idx = _modules.Add(module, new StateSync(this));
            // StatesIdx is set before CreateStates runs, so CreateStates can already look up this
            // module by its index.
            module.StatesIdx = idx;
            module.CreateStates(out var initialState, out var initialFxState);
            _states[idx] = initialState;
            _fxStates[idx] = initialFxState;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddFrom(Module<TModule>.List modules, StateList oldStates)
        {
            // The old global state is adopted only when this list starts empty; when merging into
            // a list that already has modules, its own global state is kept.
            if (NumModules <= 0)
            {
                _globalState = oldStates._globalState;
            }

            var modSpan = modules.Modules;
            for (var i = 0; i < modSpan.Length; ++i)
            {
                var module = modSpan[i];
                Add(module, oldStates);
            }
        }

        /// <summary>
        /// Clones the segments, but doesn't clone the module state.
        /// Global state remains unchaged.
        /// </summary>
        /// <param name="modules">Segments of modules unique to this part.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddNewFrom(Module<TModule>.List modules)
        {
            var modSpan = modules.Modules;
            for (var i = 0; i < modSpan.Length; ++i)
            {
                var module = modSpan[i];
                AddNew(module);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RemoveFrom(ModuleList otherModules)
        {
            if (otherModules.TryGetTypeList<TModule>(out var segments))
            {
                RemoveFrom(segments);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Remove(TModule module)
        {
            _modules.Remove(module, new StateSync(this));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RemoveFrom(Module<TModule>.List otherModules)
        {
            _modules.RemoveFrom(otherModules, new StateSync(this));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Clear()
        {
            // Modules' StatesIdx values and the global state are left as they are.
            _modules.Clear();
            _states.Clear();
            _fxStates.Clear();
        }

        /// <summary>
        /// Bulk updates the state data for all modules of this type.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void UpdateBulkStates(StateUpdater updater)
        {
            // The global state is taken before the checks below, so a step that changed only the
            // global state, or whose per-module states were rejected, still keeps its global
            // change.
            _globalState = updater.GlobalState;

            if (!updater.HasNewStates())
            {
                return;
            }

            var currentStates = _states.AsSpan();
            var newStates = updater.GetNewStates();

            // The lengths differ when modules were added or removed after GetNewStates sized the
            // buffer. The per-module writes of that step are then discarded rather than applied to
            // the wrong modules.
            if (newStates.Length != currentStates.Length)
            {
                Log.Error($"Attempted to update {currentStates.Length} {typeof(TState)} states from a list of size {newStates.Length}");
                return;
            }

            // Writes in place into the list's backing array, so spans already taken from States
            // see the new values.
            newStates.CopyTo(currentStates);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetIdxById(ulong instanceId, out int moduleIdx)
        {
            return _modules.TryGetIdxById(instanceId, out moduleIdx);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetById(ulong instanceId, out TModule module)
        {
            return _modules.TryGetById(instanceId, out module);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TModule GetModuleByIdx(int index)
        {
            return _modules[index];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ref TFxState GetFxState(TModule module)
        {
            return ref GetFxStateByIdx(module.StatesIdx);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ref TFxState GetFxStateByIdx(int index)
        {
            // The span is taken fresh on each call, because a span kept across an add or remove
            // can point to a stale backing array after the list resizes.
            return ref FxStates[index];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModuleAndStateRef GetModuleAndState(TModule module) => GetModuleAndStateByIdx(module.StatesIdx);


        /// <summary>
        /// Gets a mutable struct by ref that can be used to initialize the globally shared data.
        /// If modified during runtime this state will NOT be automatically synced, you must apply all changes during initialization.
        /// </summary>
        public ref TGlobalState GetMutableGlobalStateForInitialization()
        {
            return ref _globalState;
        }

        /// <summary>
        /// Gets an immutable module and state pair, as well as a mutable state by ref that can be used during initialization.
        /// If modified during runtime the state will NOT be automatically synced, you must apply all changes during initialization.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModuleAndAllMutableStatesRef GetModuleAndAllMutableStatesForInitialization(TModule module)
        {
            return GetModuleAndAllMutableStatesForInitializationByIdx(module.StatesIdx);
        }


        /// <summary>
        /// Gets immutable module, state, and effects state.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModuleAndAllStatesRef GetModuleAndAllStates(TModule module)
        {
            return GetModuleAndAllStatesByIdx(module.StatesIdx);
        }

        /// <summary>
        /// Gets immutable state, and mutable effects state.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public AllStatesRef GetAllStates(TModule module)
        {
            return GetAllStatesByIdx(module.StatesIdx);
        }

        /// <summary>
        /// Keeps _states and _fxStates at the same length and order as _modules, so one index
        /// addresses a module's entries in all three lists.
        /// </summary>
        private readonly struct StateSync(StateList owner) : Module<TModule>.List.ISegmentCallbacks
        {
            public void OnAppend()
            {
                // Adds placeholder entries for the new module; AddNew then overwrites them through
                // the list indexer, which would throw if no entry existed yet at that index.
                owner._states.Add(default);
                owner._fxStates.Add(default);
            }

            /// <summary>
            /// Copies both states from the old slot to the new one and repoints the module at 'to',
            /// so the module list has to have placed it there before this call.
            /// </summary>
            public void OnMove(int from, int to)
            {
                owner._states[to] = owner._states[from];
                owner._fxStates[to] = owner._fxStates[from];
                owner._modules[to].StatesIdx = to;
            }

            /// <summary>
            /// Drops the last 'count' entries of both lists; a count larger than the list gives a
            /// negative start and RemoveRange throws.
            /// </summary>
            public void OnTruncateTail(int count)
            {
                var newSize = owner._states.Count - count;
                owner._states.RemoveRange(newSize, count);
                owner._fxStates.RemoveRange(newSize, count);
            }
        }

        /// <summary>
        /// Enumerates over all modules of type <typeparamref name="TModule"/> and associated state.
        /// </summary>
        public ref struct ModuleAndStateEnumerator
        {
            private int ModuleIndex;
            private readonly ReadOnlySpan<TModule> Modules;
            private readonly ReadOnlySpan<TState> States;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public ModuleAndStateEnumerator(StateList moduleList) : this(moduleList, moduleList.Modules)
            {
            }

            /// <summary>
            /// 'modules' may be a subset of the list's modules, while States always covers the
            /// whole list.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public ModuleAndStateEnumerator(StateList moduleList, ReadOnlySpan<TModule> modules)
            {
                // Starts at -1 so the first MoveNext lands on index 0.
                ModuleIndex = -1;
                Modules = modules;
                States = moduleList.States;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public ModuleAndStateEnumerator(StateUpdater updater) : this(updater, updater.Modules)
            {
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public ModuleAndStateEnumerator(StateUpdater updater, ReadOnlySpan<TModule> modules)
            {
                ModuleIndex = -1;
                Modules = modules;
                // Reads through the updater, so iteration shows this step's new states once any
                // have been requested.
                States = updater.GetReadOnlyStates();
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool MoveNext()
            {
                ModuleIndex++;
                return ModuleIndex < Modules.Length;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public readonly ModuleAndStateEnumerator GetEnumerator() => this;

            public readonly ModuleAndStateRef Current
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get => new() { Module = Modules[ModuleIndex], State = ref States[Modules[ModuleIndex].StatesIdx] };
            }
        }

        /// <summary>
        /// Enumerates over all modules of type <typeparamref name="TModule"/> and associated state.
        /// </summary>
        public ref struct ModuleAndAllStatesEnumerator
        {
            private int ModuleIndex;
            private readonly ReadOnlySpan<TModule> Modules;
            private readonly ReadOnlySpan<TState> States;
            private readonly Span<TFxState> FxStates;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public ModuleAndAllStatesEnumerator(StateList moduleList) : this(moduleList, moduleList.Modules)
            {
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public ModuleAndAllStatesEnumerator(StateList moduleList, ReadOnlySpan<TModule> modules)
            {
                ModuleIndex = -1;
                Modules = modules;
                States = moduleList.States;
                FxStates = moduleList.FxStates;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool MoveNext()
            {
                ModuleIndex++;
                return ModuleIndex < Modules.Length;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public readonly ModuleAndAllStatesEnumerator GetEnumerator() => this;

            public readonly ModuleAndAllStatesRef Current
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get => new()
                {
                    Module = Modules[ModuleIndex],
                    State = ref States[Modules[ModuleIndex].StatesIdx],
                    FxState = ref FxStates[Modules[ModuleIndex].StatesIdx],
                };
            }
        }

        public ref struct AllStatesEnumerator
        {
            /// <summary>
            /// Starts at -1 so the first MoveNext lands on index 0.
            /// </summary>
            private int StateIndex;
            private readonly ReadOnlySpan<TState> States;
            private readonly Span<TFxState> FxStates;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public AllStatesEnumerator(StateList stateList)
            {
                StateIndex = -1;
                States = stateList.States;
                FxStates = stateList.FxStates;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool MoveNext()
            {
                // Bounded by the state count rather than the module count; StateSync keeps the two
                // equal.
                StateIndex++;
                return StateIndex < States.Length;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public readonly AllStatesEnumerator GetEnumerator() => this;

            public readonly AllStatesRef Current
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get => new() { State = ref States[StateIndex], FxState = ref FxStates[StateIndex] };
            }
        }

        /// <summary>
        /// Includes mutable and immutable ref all locally stored state for a module of type <typeparamref name="TModule"/>.
        /// </summary>
        public ref struct AllStatesRef
        {
            public required ref readonly TState State;
            public required ref TFxState FxState;
        }

        /// <summary>
        /// Includes all locally stored mutable state related to a module of type <typeparamref name="TModule"/>,
        /// as well as both mutable and immutable state used on the main app thread.
        /// </summary>
        public ref struct ModuleAndAllMutableStatesRef
        {
            /// <summary>
            /// Immutable ref to the module represented by this state.
            /// </summary>
            public required TModule Module;

            /// <summary>
            /// Mutable ref to the state for the module.
            /// </summary>
            public required ref TState State;

            public required ref TFxState FxState;
        }

        /// <summary>
        /// Includes all locally stored state related to a module of type <typeparamref name="TModule"/>.
        /// </summary>
        public ref struct ModuleAndAllStatesRef
        {
            public required TModule Module;
            public required ref readonly TState State;
            public required ref TFxState FxState;
        }

        /// <summary>
        /// Includes all locally stored state related to a module of type <typeparamref name="TModule"/>.
        /// </summary>
        public ref struct ModuleAndStateRef
        {
            /// <summary>
            /// Immutable ref to the module represented by this state.
            /// </summary>
            public required TModule Module;

            /// <summary>
            /// Immutable ref to the state for the module.
            /// </summary>
            public required ref readonly TState State;
        }
    }

    /// <summary>
    /// Helper class for updating state
    /// </summary>
    public sealed class StateUpdater : IModuleTypeStateUpdater, IDisposable
    {
        /// <summary>
        /// Shared pool: rented arrays may be longer than requested and may hold data from other
        /// renters, so only the sliced, freshly copied range is ever exposed.
        /// </summary>
        private static readonly ArrayPool<TState> STATE_ARRAY_POOL = ArrayPool<TState>.Shared;

        private readonly StateList _readOnlyTypeStates;
        private TState[] _newStatesBuffer;
        private TGlobalState _newGlobalState;
        private int _numNewStates;

        /// <inheritdoc/>
        public int NumModules => _readOnlyTypeStates.NumModules;

        /// <inheritdoc/>
        public ReadOnlySpan<TModule> Modules => _readOnlyTypeStates.Modules;

        /// <inheritdoc/>
        public StateList.ModuleAndStateEnumerator ModulesAndReadOnlyStates => new(this);

        /// <summary>
        /// Returned by ref so a step edits the pending copy directly; the copy is applied only by
        /// UpdateBulkStates.
        /// </summary>
        public ref TGlobalState GlobalState => ref _newGlobalState;

        public StateUpdater(StateList typeStates)
        {
            _readOnlyTypeStates = typeStates;
            // Sized to the module count at construction; Prepare grows it if modules are added
            // later.
            _newStatesBuffer = STATE_ARRAY_POOL.Rent(_readOnlyTypeStates.NumModules);
            Prepare();
        }

        /// <summary>
        /// -1 means nothing has been requested yet, while 0 is a valid count for a type with no
        /// modules, so the test is &gt;= 0 and not &gt; 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool HasNewStates() => _numNewStates >= 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ReadOnlySpan<TState> GetReadOnlyStates()
        {
            if (HasNewStates())
            {
                // Once new states exist, reads go to the buffer so they see this step's own
                // writes. The pooled array can be longer than requested, hence the slice.
                return _newStatesBuffer.AsSpan()[.._numNewStates];
            }

            return _readOnlyTypeStates.States;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Span<TState> GetNewStates()
        {
            if (!HasNewStates())
            {
                // Set count before copy to ensure that the span will be valid
                // even if there are no modules
                _numNewStates = _readOnlyTypeStates.NumModules;
                var existingStates = _readOnlyTypeStates.States;
                // The buffer may hold leftovers from an earlier step or an earlier renter, since
                // arrays are returned uncleared. Copying every current state first means untouched
                // modules keep their old values when the buffer is applied.
                existingStates.CopyTo(_newStatesBuffer.AsSpan()[.._numNewStates]);
            }

            return _newStatesBuffer.AsSpan()[.._numNewStates];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetModuleIdxById(ulong instanceId, out int moduleIdx)
        {
            return _readOnlyTypeStates.TryGetIdxById(instanceId, out moduleIdx);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetModuleById(ulong instanceId, out TModule module)
        {
            return _readOnlyTypeStates.TryGetById(instanceId, out module);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TModule GetModuleByIdx(int index)
        {
            return _readOnlyTypeStates.GetModuleByIdx(index);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ref TState GetNewState(TModule module)
        {
            return ref GetNewStateByIdx(module.StatesIdx);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ref TState GetNewStateByIdx(int index)
        {
            // The first call of a step copies the current states into the buffer; later calls
            // reuse the buffer as it is.
            var states = GetNewStates();
            return ref states[index];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public StateList.ModuleAndStateRef GetModuleAndReadOnlyState(TModule module)
        {
            return _readOnlyTypeStates.GetModuleAndState(module);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public StateList.ModuleAndStateEnumerator GetModulesAndReadOnlyStates(ReadOnlySpan<TModule> modules)
        {
            return new StateList.ModuleAndStateEnumerator(this, modules);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModuleAndNewStateEnumerator GetModulesAndNewStates()
        {
            return new ModuleAndNewStateEnumerator(this);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModuleAndNewStateEnumerator GetModulesAndNewStates(ReadOnlySpan<TModule> modules)
        {
            return new ModuleAndNewStateEnumerator(this, modules);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Prepare()
        {
            // Rent may return a larger array than asked for, so the buffer is replaced only when
            // the module count outgrows it. For example, a 16-long array still serves 12 modules.
            if (_newStatesBuffer.Length < _readOnlyTypeStates.NumModules)
            {
                STATE_ARRAY_POOL.Return(_newStatesBuffer, clearArray: false);
                _newStatesBuffer = STATE_ARRAY_POOL.Rent(_readOnlyTypeStates.NumModules);
            }

            // Resets to "no new states" so the next step's first GetNewStates copies fresh values
            // from the list instead of reusing the last step's buffer.
            _numNewStates = -1;
            // Each step starts from the list's current global state, so edits made through
            // GlobalState are relative to what was last applied.
            _newGlobalState = _readOnlyTypeStates.GlobalState;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void UpdateBulkStates()
        {
            _readOnlyTypeStates.UpdateBulkStates(this);
        }

        /// <inheritdoc/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Dispose()
        {
            // Makes repeated Dispose calls return the array to the pool only once.
            if (_newStatesBuffer == null)
            {
                return;
            }

            STATE_ARRAY_POOL.Return(_newStatesBuffer, clearArray: false);
            _newStatesBuffer = null;
            _numNewStates = -1;
        }

        /// <summary>
        /// Enumerates all of the modules of type <typeparamref name="TModule"/> and a mutable reference to the new associated state.
        /// </summary>
        public ref struct ModuleAndNewStateEnumerator
        {
            private int ModuleIndex;
            private readonly ReadOnlySpan<TModule> Modules;
            private readonly Span<TState> States;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public ModuleAndNewStateEnumerator(StateUpdater updater) : this(updater, updater.Modules)
            {
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public ModuleAndNewStateEnumerator(StateUpdater updater, ReadOnlySpan<TModule> modules)
            {
                ModuleIndex = -1;
                Modules = modules;
                // Calling GetNewStates here starts a new-state buffer for the step even if nothing
                // is written, so UpdateBulkStates will then copy the whole buffer back.
                States = updater.GetNewStates();
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool MoveNext()
            {
                ModuleIndex++;
                return ModuleIndex < Modules.Length;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public readonly ModuleAndNewStateEnumerator GetEnumerator() => this;

            public readonly ModuleAndNewStateRef Current
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get => new() { Module = Modules[ModuleIndex], State = ref States[Modules[ModuleIndex].StatesIdx] };
            }
        }

        public ref struct ModuleAndNewStateRef
        {
            /// <summary>
            /// Immutable ref to the module represented by this state.
            /// </summary>
            public required TModule Module;

            /// <summary>
            /// Mutable ref to the new state for the module.
            /// </summary>
            public required ref TState State;
        }
    }
}
