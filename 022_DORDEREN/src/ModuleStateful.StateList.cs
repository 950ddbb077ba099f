/*
 * Gives indexed access to a module list and its two parallel state arrays, _states and _fxStates.
 * Their slots share the index that _modules.Add returns and that each module records in StatesIdx.
 * Add carries a module's states over from a previous list, matched by InstanceId. The accessors
 * hand out refs into the arrays so callers read or change states in place.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;

namespace DORDEREN;

public abstract partial class ModuleStateful<TModule, TState, TGlobalState, TFxState>
{
    public sealed partial class StateList
    {
        /// <summary>
        /// The value shared by every module of this type in the tree.
        /// </summary>
        public ref readonly TGlobalState GlobalState
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => ref _globalState;
        }

        /// <summary>
        /// Adds a module that may already have states in <paramref name="oldStates"/>: they are
        /// carried over when it is found there, and created anew otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Add(TModule module, StateList oldStates)
        {
            // A module not found in oldStates by InstanceId gets fresh states through AddNew.
            if (!oldStates.TryGetIdxById(module.InstanceId, out var oldIdx))
            {
                AddNew(module);
                return;
            }

            // StatesIdx is rewritten to the new slot; the old index has meaning only inside
            // oldStates.
            var idx = _modules.Add(module, new StateSync(this));
            module.StatesIdx = idx;
            // Both states are copied from the old slot into the new one, so a rebuilt list keeps
            // each module's values.
            _states[idx] = oldStates._states[oldIdx];
            _fxStates[idx] = oldStates._fxStates[oldIdx];
        }

        /// <summary>
        /// The state ref points into the array, so writes through it change the stored state.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModuleAndStateRef GetModuleAndStateByIdx(int index) => new()
        {
            Module = _modules[index],
            State = ref _states.AsSpan()[index],
        };

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModuleAndAllMutableStatesRef GetModuleAndAllMutableStatesForInitializationByIdx(int index) => new()
        {
            Module = _modules[index],
            State = ref _states.AsSpan()[index],
            FxState = ref _fxStates.AsSpan()[index],
        };

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModuleAndAllStatesRef GetModuleAndAllStatesByIdx(int index) => new()
        {
            Module = _modules[index],
            State = ref _states.AsSpan()[index],
            FxState = ref _fxStates.AsSpan()[index],
        };

        /// <summary>
        /// Both refs for one slot, without the module.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public AllStatesRef GetAllStatesByIdx(int index) => new()
        {
            State = ref _states.AsSpan()[index],
            FxState = ref _fxStates.AsSpan()[index],
        };
    }
}
