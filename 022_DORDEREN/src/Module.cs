/*
 * Keeps a part's modules grouped by their concrete type and hands them out as typed spans or as
 * one flat sequence seen through an interface. ModuleList maps each module type to one typed list
 * and can keep an index by template id that is rebuilt lazily. ModuleStateList holds per-type
 * state lists keyed the same way. ModuleStateUpdaters builds one updater per state list over a
 * read-only ModuleStateList passed in at construction. Lists and updaters requested through the
 * InitializeHotPath methods are created up front, and hot type lists survive the pruning of empty
 * ones. ModuleUpdateContext bundles the step, the physics states, the modules and the updaters.
 */
using System;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using CommunityToolkit.HighPerformance.Buffers;
using MemoryPack;
using MemoryPack.Internal;

namespace DORDEREN;

/// <summary>
///     A vehicle model class describes properties and behaviors that compose a part in a vehicle. Model classes that
///     inherit <see cref="ModuleStateful{TModule,TState,TGlobalState,TFxState}"/> also support run-time state updates
///     bound to aggregated integration simulation time. 
/// </summary>
public sealed class ModuleList
{
    /// <summary>
    /// Null unless the constructor asked for it. It is filled only inside GetByTemplateId and
    /// emptied by every change to the list, so an empty dictionary means the index must be rebuilt.
    /// </summary>
    private readonly Dictionary<string, ModuleBase>? _modulesByTemplateId;
    /// <summary>
    /// One typed list per concrete module type, keyed by typeof(TModule). Lookups cast the stored
    /// interface back to Module&lt;TModule&gt;.List.
    /// </summary>
    private readonly Dictionary<Type, IModuleTypeList> _typeListsByType = new ();

    /// <summary>
    /// Pass true only when GetByTemplateId will be used; with false, that method logs a warning and
    /// returns null.
    /// </summary>
    public ModuleList(bool keepModuleIdIndex = false)
    {
        if (keepModuleIdIndex)
            _modulesByTemplateId = new Dictionary<string, ModuleBase>();
    }
    
    /// <summary>
    ///     Create module(s) for a part based on its template.
    /// </summary>
    public static void CreateModules(Part part, PartTemplate template, PartInstance instance, Part parent)
    {
        // Each module type is offered the part, template and instance in this fixed order. Only
        // LightModule also gets the parent part, and InertMass is offered last.
        Tank.CreateComponents(part, template, instance);
        SolidGrainSegment.CreateComponents(part, template, instance);
        Gimbal.CreateComponents(part, template, instance);
        RocketCore.CreateComponents(part, template, instance);
        RocketNozzle.CreateComponents(part, template, instance);
        Rocket.CreateComponents(part, template, instance);
        EngineController.CreateComponents(part, template, instance);
        Generator.CreateComponents(part, template, instance);
        ThrusterController.CreateComponents(part, template, instance);
        Decoupler.CreateComponents(part, template, instance);
        DockingPort.CreateComponents(part, template, instance);
        Battery.CreateComponents(part, template, instance);
        IVASeat.CreateComponents(part, template, instance);
        EVADoor.CreateComponents(part, template, instance);
        GrabRail.CreateComponents(part, template, instance);
        Control.CreateComponents(part, template, instance);
        FuelPort.CreateComponents(part, template, instance);
        PowerConsumer.CreateComponents(part, template, instance);
        SolarPanel.CreateComponents(part, template, instance);
        Parachute.CreateComponents(part, template, instance);
        
        PartModelModule.CreateComponents(part, template, instance);
        MeshViewModule.CreateComponents(part, template, instance);
        ColliderModule.CreateComponents(part, template, instance);
        LightModule.CreateComponents(part, template, instance, parent);
        AttachedInternal.CreateComponents(part, template, instance);
        PartModelGlassModule.CreateComponents(part, template, instance);
        PartModelDynamicModule.CreateComponents(part, template, instance);
        FxTemperature.CreateComponents(part, template, instance);
        FxWetness.CreateComponents(part, template, instance);
        KeyframeAnimationModule.CreateComponents(part, template, instance);
        SolarTracker.CreateComponents(part, template, instance);

        InertMass.CreateComponents(part, template, instance);
    }

	public bool ApplySaveData(ModuleBase.SaveDataBase saveData, ModuleStateList states)
	{
		// Save data types are nested in their module type, so the declaring type names the module
		// class to match. A save data type not nested in a class gives null, no module type equals
		// it, and the method returns false.
		var dataType = saveData.GetType().DeclaringType;
		// Walks every module of every type list. The first module whose exact type and template id
		// both match takes the data and the search stops, so a second module with the same id
		// never receives it.
		foreach (ModuleBase module in GetUsing<ModuleBase>())
		{
			if (module.GetType() != dataType)
				continue;
			if (!module.TemplateId.Equals(saveData.InstanceOf))
				continue;
			module.ApplySaveData(saveData, states);
			return true;
		}
		return false;
    }
    
	public void AddStatesInto(ModuleStateList newStates, ModuleStateList oldStates)
	{
		// Each type list knows its own generic module and state types, so it adds its states
		// itself; ModuleStateList.AddFrom shows how old states are used.
		foreach (IModuleTypeList typeList in this._typeListsByType.Values)
		{
			typeList.AddStatesInto(newStates, oldStates);
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Span<TModule> Get<TModule>() where TModule : Module<TModule>, IDisposable
    {
        // A missing type list gives an empty span rather than null, so callers can loop without a
        // check.
        return TryGetTypeList<TModule>(out var typeList) ? typeList.Modules : [];
    }

	[MethodImpl(MethodImplOptions.AggressiveInlining)] 
	public ModuleEnumerator<TInterface> GetUsing<TInterface>() where TInterface : class => new (this._typeListsByType.Values.GetEnumerator());

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool HasAny<TModule>() where TModule : Module<TModule>, IDisposable
    {
        // A type list can exist with zero modules (a hot list, for example), so the count is
        // checked as well.
        return TryGetTypeList<TModule>(out var typeList) && typeList.Count > 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetById<TModule>(ulong instanceId, out TModule? module) where TModule : Module<TModule>, IDisposable
    {
        if (TryGetTypeList<TModule>(out var typeList))
        {
            // The typed list does the lookup by instance id; an absent type list yields false with
            // module set to null.
            return typeList.TryGetById(instanceId, out module);
        }

        module = null;
        return false;
    }

    public TModule? GetByTemplateId<TModule>(string templateId) where TModule : class
    {
        var id = _modulesByTemplateId;
        if (id == null)
        {
            DefaultCategory.Log.Warning($"This module list keeps no ID index, cannot look up module '{templateId}'");
            return null;
        }

        // An empty id never matches, since modules without an id are kept out of the index.
        if (templateId.Length <= 0)
            return null;

        // The index is built lazily after each change to the list. Modules without an id are skipped,
        // and only the first module carrying a given id is indexed.
        if (id.Count <= 0)
        {
            foreach (var module in GetUsing<ModuleBase>())
            {
                if (module.TemplateId.Length <= 0)
                    continue;

                // A duplicate id does not stop the build; the loop continues, so ids that come
                // later are still indexed.
                if (!id.TryAdd(module.TemplateId, module))
                {
                    DefaultCategory.Log.Warning(
                        $"Part '{module.Parent.Id}' holds more than one module with id '{module.TemplateId}'; all of them run, but only the first can be reached by id");
                }
            }
        }

        // The as cast returns null both when the id is unknown and when the module found is not a
        // TModule. For example, asking for a Battery with the id of a Tank module gives null, not
        // an exception.
        return id.GetValueOrDefault(templateId) as TModule;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void InvalidateModulesByTemplateId()
    {
        // Clearing, rather than replacing, keeps the same dictionary instance, and an empty index
        // is the signal GetByTemplateId uses to rebuild it.
        this._modulesByTemplateId?.Clear();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add<TModule>(TModule module) where TModule : Module<TModule>, IDisposable
    {
        // Passing false never turns a hot list cold; it only creates a cold list when none exists.
        var typeList = GetOrCreateTypeList<TModule>(false);
        typeList.Add(module);
        
        InvalidateModulesByTemplateId();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Remove<TModule>(TModule module) where TModule : Module<TModule>, IDisposable
    {
        // Removing a module of a type that was never added does nothing. The type list stays
        // registered even if it becomes empty; only RemoveFrom and RemoveEmptyTypeLists prune.
        if (!TryGetTypeList<TModule>(out var typeList))
            return;
        
        typeList.Remove(module);
        InvalidateModulesByTemplateId();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddFrom(ModuleList other)
    {
        foreach (var typeList in other._typeListsByType.Values)
        {
            // Each source list adds its modules through its own AddTo, which knows the generic
            // module type. The id index is cleared once, after all types are copied.
            typeList.AddTo(this);
        }

        InvalidateModulesByTemplateId();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddFrom<TModule>(Module<TModule>.List otherTypeList) where TModule : Module<TModule>, IDisposable
    {
        var typeList = GetOrCreateTypeList<TModule>(false);
        typeList.AddFrom(otherTypeList);
        
        InvalidateModulesByTemplateId();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RemoveFrom(ModuleList other)
    {
        // Every type list of this list is handed other and works out its own removals. Type lists
        // left empty and not hot are then pruned, and after that the index is cleared.
        foreach (var typeList in _typeListsByType.Values)
        {
            typeList.RemoveFrom(other);
        }
        
        RemoveEmptyTypeLists();
        InvalidateModulesByTemplateId();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RemoveFrom<TModule>(Module<TModule>.List otherTypeList) where TModule : Module<TModule>, IDisposable
    {
        if (TryGetTypeList<TModule>(out var typeList))
        {
            // When this list has no list of that type, nothing is removed, but empty lists of
            // other types are still pruned below.
            typeList.RemoveFrom(otherTypeList);
        }

        RemoveEmptyTypeLists();
        InvalidateModulesByTemplateId();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RemoveEmptyTypeLists()
    {
        if (_typeListsByType.Count <= 0)
            return;
        
        // Keys to drop are first gathered in a pooled buffer sized to the entry count, which
        // bounds how many can be written. They are removed only after the enumeration ends, and
        // the using returns the buffer to the pool. Example: with three lists (one empty and cold,
        // one empty and hot, one holding two modules), only the first key is removed.
        using var removeList = SpanOwner<Type>.Allocate(_typeListsByType.Count);
        var span = removeList.Span;
        var spanIdx = 0;
        foreach (KeyValuePair<Type, IModuleTypeList> t in _typeListsByType)
        {
            var (type, typeList) = t;
            // Hot lists stay registered even when empty, so references handed out by
            // InitializeHotPathList keep pointing at the list in use.
            if (typeList.IsHot || typeList.Count > 0)
                continue;

            span[spanIdx] = type;
            spanIdx++;
        }

        for (int removeListIdx = 0; removeListIdx < spanIdx; removeListIdx++)
        {
            _typeListsByType.Remove(span[removeListIdx]);   
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RemoveTypeListIfEmpty<TModule>(Module<TModule>.List typeList) where TModule : Module<TModule>, IDisposable
    {
        if (typeList.IsHot || typeList.Count > 0)
            return;

        // Removes whatever is stored under typeof(TModule); it does not check that the stored list
        // is the one passed in.
        _typeListsByType.Remove(typeof(TModule));
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetTypeList<TModule>(out Module<TModule>.List? typeList) where TModule : Module<TModule>, IDisposable
    {
        if (_typeListsByType.TryGetValue(typeof(TModule), out var iList))
        {
            // The pattern test yields false, instead of throwing, if the stored list is of another
            // generic type.
            if (iList is Module<TModule>.List list)
            {
                typeList = list;
                return true;
            }
        }

        typeList = null;
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Clear()
    {
        // Type lists are emptied but their entries stay, so hot lists and any cached references
        // remain valid.
        foreach (var typeList in _typeListsByType.Values)
        {
            typeList.Clear();
        }

        InvalidateModulesByTemplateId();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose()
    {
        // Disposes each type list but leaves the dictionary entries and the id index in place.
        foreach (var typeList in this._typeListsByType.Values) 
            typeList.Dispose();
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Module<TModule>.List InitializeHotPathList<TModule>() where TModule : Module<TModule>, IDisposable 
        => GetOrCreateTypeList<TModule>(true);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Module<TModule>.List GetOrCreateTypeList<TModule>(bool isHot) where TModule : Module<TModule>, IDisposable
    {
        if (!TryGetTypeList<TModule>(out var typeList))
        {
            typeList = new Module<TModule>.List();
            _typeListsByType.Add(typeof(TModule), typeList);
        }

        if (isHot)
        {
            // Hot marking only goes one way here: a later call with false leaves it set.
            typeList!.SetHot();
        }
        
        return typeList!;
    }
    
    /// <summary>
    /// Walks one type list segment by segment through GetSegmentUsing, exposing elements as
    /// TInterface and skipping segments that come back empty.
    /// </summary>
    public ref struct SegmentEnumerator<TInterface> where TInterface : class
    {
        private readonly IModuleTypeList _list;
        private int _segmentIdx;
        private  bool _hasMoreSegments;
        private ReadOnlySpan<TInterface> _span;
        private int _index;

        public SegmentEnumerator(IModuleTypeList list)
        {
            _list = list;
            _segmentIdx = 0;
            // The first segment is read at construction, and _index starts at -1 so the first
            // MoveNext lands on element 0.
            _span = list.GetSegmentUsing<TInterface>(0, out _hasMoreSegments);
            _index = -1;
        }

        public readonly TInterface Current
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] 
            get => _span[_index];
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool MoveNext()
        {
            ++_index;
            
            if(_index < _span.Length)
                return true;
            
            // Once the current span is used up, following segments are fetched until one has
            // elements or the list reports no more. Example: segments of lengths 2, 0 and 3 yield
            // two elements, skip the empty one, then yield three.
            while (_hasMoreSegments)
            {
                ++_segmentIdx;
                _span = _list.GetSegmentUsing<TInterface>(_segmentIdx, out _hasMoreSegments);

                if (_span.Length > 0)
                {
                    _index = 0;
                    return true;
                }
            }
                
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly SegmentEnumerator<TInterface> GetEnumerator() => this;
    }
    /// <summary>
    /// Chains SegmentEnumerators over every type list in the dictionary into one flat sequence of
    /// TInterface items.
    /// </summary>
    public ref struct ModuleEnumerator<TInterface> where TInterface : class
    {
        private Dictionary<Type, IModuleTypeList>.ValueCollection.Enumerator _typeListsEnumerator;
        private SegmentEnumerator<TInterface> _segments;
        private bool _hasList;

        public ModuleEnumerator(Dictionary<Type,IModuleTypeList>.ValueCollection.Enumerator typeListsEnumerator)
        {
            _typeListsEnumerator = typeListsEnumerator;
            _segments = default;
            // _hasList stays false until a first type list is taken, so the default
            // SegmentEnumerator is never advanced.
            _hasList = false;
        }

        public readonly TInterface Current
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] 
            get => _segments.Current;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool MoveNext()
        {
            while (true)
            {
                // The current type list is drained first. When it ends, the next type list is
                // opened and the loop tries again, so empty type lists are passed over.
                if (_hasList && this._segments.MoveNext())
                    return true;

                if (!this._typeListsEnumerator.MoveNext())
                    return false;

                this._segments = new SegmentEnumerator<TInterface>(_typeListsEnumerator.Current);

                this._hasList = true;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly ModuleEnumerator<TInterface> GetEnumerator() => this;
    }
}

/// <summary>
/// Per-type state lists, keyed by the closed ModuleStateful base type rather than by TModule. Every
/// method builds the key from the same four type arguments, so they must match those of the module
/// class.
/// </summary>
public sealed class ModuleStateList
{
    
    private readonly Dictionary<Type, IModuleTypeStateList> _typeStatesByType = new ();
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddNew<TModule, TState, TGlobalState, TFxState>(TModule module) 
        where TModule : ModuleStateful<TModule, TState, TGlobalState, TFxState> 
        where TState : unmanaged 
        where TGlobalState : unmanaged 
        where TFxState : struct
    {
        var typeStates = GetOrCreateTypeStateList<TModule, TState, TGlobalState, TFxState>();
        typeStates.AddNew(module);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddFrom<TModule, TState, TGlobalState, TFxState>(Module<TModule>.List typeList, ModuleStateList oldStates) 
        where TModule : ModuleStateful<TModule, TState, TGlobalState, TFxState> 
        where TState : unmanaged 
        where TGlobalState : unmanaged 
        where TFxState : struct
    {
        var newTypeStates = GetOrCreateTypeStateList<TModule, TState, TGlobalState, TFxState>();
        // When the old collection already has states for this module type, the new list is filled
        // from typeList together with those old states. Otherwise it is filled through AddNewFrom,
        // which takes only typeList.
        if (oldStates.TryGetTypeList<TModule, TState, TGlobalState, TFxState>(out var oldTypeStates))
        {
            newTypeStates.AddFrom(typeList, oldTypeStates);
        }
        else
        {
            newTypeStates.AddNewFrom(typeList);
        }
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Remove<TModule, TState, TGlobalState, TFxState>(TModule module)
        where TModule : ModuleStateful<TModule, TState, TGlobalState, TFxState> 
        where TState : unmanaged 
        where TGlobalState : unmanaged 
        where TFxState : struct
    {
        // With no state list for this type, there is nothing to remove.
        if (!TryGetTypeList<TModule, TState, TGlobalState, TFxState>(out var typeStates))
            return;
        
        typeStates.Remove(module);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RemoveFrom(ModuleList list)
    {
        // Each state list is handed the module list and works out its own removals. Unlike
        // ModuleList.RemoveFrom, state lists are never pruned here.
        foreach (var typeStates in this._typeStatesByType.Values)
        {
            typeStates.RemoveFrom(list);
        }
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RemoveFrom<TModule, TState, TGlobalState, TFxState>(Module<TModule>.List typeList) 
        where TModule : ModuleStateful<TModule, TState, TGlobalState, TFxState> 
        where TState : unmanaged 
        where TGlobalState : unmanaged 
        where TFxState : struct
    {
        if (TryGetTypeList<TModule, TState, TGlobalState, TFxState>(out var typeStates))
        {
            typeStates.RemoveFrom(typeList);
        }
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetTypeList<TModule, TState, TGlobalState, TFxState>(
        out ModuleStateful<TModule, TState, TGlobalState, TFxState>.StateList? typeStates) 
        where TModule : ModuleStateful<TModule, TState, TGlobalState, TFxState> 
        where TState : unmanaged 
        where TGlobalState : unmanaged 
        where TFxState : struct
    {
        if (_typeStatesByType.TryGetValue(typeof(ModuleStateful<TModule, TState, TGlobalState, TFxState>), out var iTypeStates))
        {
            if (iTypeStates is ModuleStateful<TModule, TState, TGlobalState, TFxState>.StateList states)
            {
                typeStates =  states;
                return true;
            }
        }

        typeStates = null;
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Clear()
    {
        // Entries stay, so state lists fetched earlier through InitializeHotPathList remain the
        // ones registered.
        foreach (var typeList in _typeStatesByType.Values)
        {
            typeList.Clear();
        }
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ModuleStateful<TModule, TState, TGlobalState, TFxState>.StateList InitializeHotPathList<TModule, TState, TGlobalState, TFxState>()
        where TModule : ModuleStateful<TModule, TState, TGlobalState, TFxState> 
        where TState : unmanaged 
        where TGlobalState : unmanaged 
        where TFxState : struct
        => GetOrCreateTypeStateList<TModule, TState, TGlobalState, TFxState>();

    /// <summary>
    /// Unlike ModuleList, state lists have no hot flag, and this class never removes one once
    /// created.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private ModuleStateful<TModule, TState, TGlobalState, TFxState>.StateList 
        GetOrCreateTypeStateList<TModule, TState, TGlobalState, TFxState>()
        where TModule : ModuleStateful<TModule, TState, TGlobalState, TFxState> 
        where TState : unmanaged 
        where TGlobalState : unmanaged 
        where TFxState : struct
    {
        if (!TryGetTypeList<TModule, TState, TGlobalState, TFxState>(out var typeStates))
        {
            typeStates = new ();
            _typeStatesByType.Add(typeof(ModuleStateful<TModule, TState, TGlobalState, TFxState>), typeStates);
        }
        
        return typeStates;
    }
}

public sealed class ModuleStateUpdaters : IDisposable
{
    /// <summary>
    /// Source of the state lists that the updaters are built over; this class never disposes it.
    /// </summary>
    private readonly ModuleStateList _readOnlyStates;
    private readonly Dictionary<Type, IModuleTypeStateUpdater> _stateUpdatersByType = new ();
    
    public  ModuleStateUpdaters(ModuleStateList readOnlyStates) => _readOnlyStates = readOnlyStates;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void UpdateBulkStates()
    {
        // Runs each updater once, in dictionary order; this method sets no order between module
        // types.
        foreach (var stateUpdater in _stateUpdatersByType.Values)
        {
            stateUpdater.UpdateBulkStates();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Prepare()
    {
        foreach (var stateUpdater in _stateUpdatersByType.Values)
        {
            stateUpdater.Prepare();
        }
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetTypeStateUpdater<TModule, TState, TGlobalState, TFxState>(
        out ModuleStateful<TModule, TState, TGlobalState, TFxState>.StateUpdater? typeUpdater) 
        where TModule : ModuleStateful<TModule, TState, TGlobalState, TFxState> 
        where TState : unmanaged 
        where TGlobalState : unmanaged 
        where TFxState : struct
    {
        if (_stateUpdatersByType.TryGetValue(typeof(ModuleStateful<TModule, TState, TGlobalState, TFxState>), out var iTypeUpdater))
        {
            if (iTypeUpdater is ModuleStateful<TModule, TState, TGlobalState, TFxState>.StateUpdater updater)
            {
                typeUpdater =  updater;
                return true;
            }
        }

        typeUpdater = null;
        return false;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ModuleStateful<TModule, TState, TGlobalState, TFxState>.StateUpdater 
        InitializeHotPathUpdater<TModule, TState, TGlobalState, TFxState>()
        where TModule : ModuleStateful<TModule, TState, TGlobalState, TFxState> 
        where TState : unmanaged 
        where TGlobalState : unmanaged 
        where TFxState : struct
    {
        // When no state list exists yet for this type, TryGetOrCreateTypeStateUpdater fails
        // without creating anything. So the state list is first created hot in the read-only
        // states, and the updater is then built over it.
        if (!TryGetOrCreateTypeStateUpdater<TModule, TState, TGlobalState, TFxState>(out var updater))
        {
            var typeStates = _readOnlyStates.InitializeHotPathList<TModule, TState, TGlobalState, TFxState>();
            updater = new ModuleStateful<TModule, TState, TGlobalState, TFxState>.StateUpdater(typeStates);
            _stateUpdatersByType.Add(typeof(ModuleStateful<TModule, TState, TGlobalState, TFxState>), updater);
        }
        
        return updater;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetOrCreateTypeStateUpdater<TModule, TState, TGlobalState, TFxState>(
        out ModuleStateful<TModule, TState, TGlobalState, TFxState>.StateUpdater? typeUpdater) where TModule : ModuleStateful<TModule, TState, TGlobalState, TFxState> where TState : unmanaged where TGlobalState : unmanaged where TFxState : struct
    {
        if (!TryGetTypeStateUpdater<TModule, TState, TGlobalState, TFxState>(out typeUpdater))
        {
            // Without a state list there is nothing to update, so the method returns false and
            // typeUpdater stays null.
            if (!_readOnlyStates.TryGetTypeList<TModule, TState, TGlobalState, TFxState>(out var typeStates))
            {
                return false;
            }
                
            typeUpdater = new ModuleStateful<TModule, TState, TGlobalState, TFxState>.StateUpdater(typeStates);
            // The new updater is cached, so later calls return the same instance.
            _stateUpdatersByType.Add(typeof(ModuleStateful<TModule, TState, TGlobalState, TFxState>), typeUpdater);
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose()
    {
        // Disposes the updaters only; the read-only state list passed to the constructor is left
        // alone.
        foreach (var updater in _stateUpdatersByType.Values)
        {
            updater.Dispose();
        }
    }
}

/// <summary>
///     State bound to aggregated <see cref="Steps.Dynamics"/> step simulation time. 
/// </summary>
public ref struct ModuleUpdateContext
{
    /// <summary>
    /// All required members must be set in the object initializer that creates the context.
    /// </summary>
    public required SimStep Step;
    
    /// <summary>
    /// Shortcut to the step's DeltaTime, so time is read only through Step.
    /// </summary>
    public readonly double DeltaTime
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Step.DeltaTime;
    }
    
    public required ReadOnlyPhysicsStates States;
    public required doubleQuat Ctrl2Body;
    public required ModuleList Modules;
    public required ModuleStateUpdaters Updaters;
}
