using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Represents a part module.
/// </summary>
public class ModuleBase : IPartParent
{
    public abstract class TemplateDataBase
    {
        [XmlAttribute]
        public string Id = "";

        public abstract void OnDataLoad(Mod mod);
    }

    public abstract class SaveDataBase
    {
        /// <summary>
        /// Local instance id used for part grouping. 
        /// </summary>
        [XmlAttribute]
        public uint LocalInstanceId;

        [XmlAttribute]
        public string InstanceOf = "";

        public abstract void OnDataLoad(Mod mod);
    }

    /// <summary>
    /// Drawn from Universe.GetNextRunningId by both constructors. Module lists identify modules
    /// only by this id.
    /// </summary>
    public readonly ulong InstanceId;

    public string TemplateId;

    public required Part Parent { get; set; }

    protected ModuleBase()
    {
        InstanceId = Universe.GetNextRunningId();
        TemplateId = "";
    }

    protected ModuleBase(string templateId)
    {
        InstanceId = Universe.GetNextRunningId();
        TemplateId = templateId;
    }

    /// <summary>
    /// Returns a save data object for this instance which will be serialized.
    /// </summary>
    public virtual SaveDataBase? GetSaveData(ref uint localRunningId, ModuleStateList states) => null;

    /// <summary>
    /// Receives the record produced by this module type's GetSaveData. The default ignores it.
    /// </summary>
    public virtual void ApplySaveData(SaveDataBase saveData, ModuleStateList states)
    {
    }

    /// <returns>False if no UI was drawn.</returns>
    public virtual bool OnDrawUi(
        Vehicle vehicle,
        Camera camera,
        Viewport inViewport,
        in double4x4 matrixAsmb2Ego

    )
    {
        return false;
    }

    /// <summary>
    /// Called by FullPartCreationSystem after the assembled FullPart has been built and all PartToFullConnectionIds
    /// have been allocated. Modules whose behavior depends on hierarchy connections that live on a FullPart (e.g.
    /// a light switch connection) use this to allocate and cache per-instance IDs.
    /// </summary>
    public virtual void OnFullPartCreated() { }
}

/// <summary>
/// Module functionality for a given module type. Not strictly necessary but employs CRTP to give us extra methods and
/// static helpers.
/// </summary>
public class Module<TModule> : ModuleBase where TModule : Module<TModule>, IDisposable
{
    /// <summary>
    /// Create a module.
    /// </summary>
    protected Module()
    {
    }

    /// <summary>
    /// Create a module for the given template id.
    /// </summary>
    protected Module(string templateId) : base(templateId)
    {
    }

    /// <summary>
    /// Try to get the module list from modules by module type.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool TryGetFrom(ModuleList modules, out List typeList) => modules.TryGetTypeList<TModule>(out typeList);

    /// <summary>
    /// Get or create the module list to access without additional lookups.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static List InitializeHotPathList(ModuleList modules) => modules.InitializeHotPathList<TModule>();

    /// <summary>
    /// The cast holds because TModule is constrained to this class. The module goes into the part,
    /// its FullPart subtree and the tree, and RemoveFrom undoes all three.
    /// </summary>
    public virtual void AddNewTo(Part part)
    {
        TModule tModule = (TModule)this;
        part.Modules.Add(tModule);
        part.FullPart.SubtreeModules.Add(tModule);
        part.Tree.Modules.Add(tModule);
    }

    public virtual void RemoveFrom(Part part)
    {
        TModule tModule = (TModule)this;
        part.Modules.Remove(tModule);
        part.FullPart.SubtreeModules.Remove(tModule);
        part.Tree.Modules.Remove(tModule);
    }

    public virtual void Dispose()
    {
    }

    /// <summary>
    /// List of modules of a specific type.
    /// </summary>
    public sealed class List : IModuleTypeList
    {
        /// <summary>
        /// Get a span of all registered modules.
        /// </summary>
        public Span<TModule> Modules => CollectionsMarshal.AsSpan(_modules);

        public int NumModules => _modules.Count;

        /// <summary>
        /// Get a segment-wise enumerator over modules assignable to <typeparamref name="TSub"/> in insertion order.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModuleList.SegmentEnumerator<TSub> GetUsing<TSub>() where TSub : class =>
            new(this);

        /// <returns>
        /// An exact-type segment index, or -1 for interface/base-type queries.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int FindSegmentByType(Type concreteType)
        {
            // Matches the exact runtime type only, so a base or interface type never finds a
            // segment.
            for (int i = 0; i < _segments.Count; i++)
            {
                if (_segments[i].Type == concreteType)
                {
                    return i;
                }
            }
            return -1;
        }

        // Returns the exact-type segment containing a physical index.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int FindSegmentContaining(int physicalIdx)
        {
            // Returns -1 only if the index map and segments disagree.
            for (int i = 0; i < _segments.Count; i++)
            {
                Segment seg = _segments[i];
                if (physicalIdx >= seg.Start && physicalIdx < seg.Start + seg.Count)
                {
                    return i;
                }
            }

            return -1;
        }

        // Moves a module to another physical index and synchronizes dependent records.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void MoveModule<TSync>(int from, int to, TSync sync) where TSync : struct, ISegmentCallbacks
        {
            // The old slot still holds the module; callers overwrite it or trim it. The index map
            // is updated here so lookup by id stays correct.
            TModule module = _modules[from];
            _modules[to] = module;
            _moduleIdxsById[module.InstanceId] = to;
            sync.OnMove(from, to);
        }

        /// <summary>
        /// Gets the number of loaded modules.
        /// </summary>
        public int Count
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => NumModules;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddTo(ModuleList other)
        {
            // An empty list hands nothing to other.
            if (NumModules <= 0)
                return;

            other.AddFrom(this);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddFrom(List other)
        {
            var modules = other.Modules;
            for (int i = 0; i < modules.Length; i++)
            {
                TModule module = modules[i];
                // Ids already present are skipped, so merging overlapping lists does not duplicate
                // modules.
                if (!_moduleIdxsById.ContainsKey(module.InstanceId))
                {
                    Add(module);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RemoveFrom(ModuleList other)
        {
            // Removes from this list every module whose id is in other's list of the same type. If
            // other has no such list, nothing is removed.
            if (other.TryGetTypeList<TModule>(out List typeList))
            {
                RemoveFrom(typeList);
            }
        }

        // Remove instances
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RemoveFrom(List other) => RemoveFrom(other, default(NoCallbacks));

        /// <summary>
        /// Removes all instances found in the supplied list by instance ID in a single compaction pass.
        /// Callbacks receive loop, migration, and tail-truncation events in physical modules-list order.
        /// </summary>
        public void RemoveFrom<TCallbacks>(List other, TCallbacks callbacks) where TCallbacks : struct, ISegmentCallbacks
        {
            // This pass is stable: kept modules keep their order within each segment. Example: A
            // at 0..1 and B at 2..4; removing indices 1 and 2 leaves A at 0 and B at 1..2, with
            // OnMove(3,1), OnMove(4,2) and OnTruncateTail(2).
            var oldCount = _modules.Count;
            var writeIdx = 0;
            var writeSegmentIdx = 0;

            // Preserve segment boundaries by compacting every segment independently.
            for (int s = 0; s < _segments.Count; s++)
            {
                var seg = _segments[s];
                var segmentWriteStart = writeIdx;
                var segmentReadEnd = seg.Start + seg.Count;

                // Scan this segment and keep only modules absent from the removal list.
                for (int readIdx = seg.Start; readIdx < segmentReadEnd; readIdx++)
                {
                    TModule module = _modules[readIdx];
                    if (other.HasId(module.InstanceId))
                    {
                        _moduleIdxsById.Remove(module.InstanceId);
                        continue;
                    }

                    if (readIdx != writeIdx)
                    {
                        _modules[writeIdx] = module;
                        _moduleIdxsById[module.InstanceId] = writeIdx;
                        callbacks.OnMove(readIdx, writeIdx);
                    }

                    writeIdx++;
                }

                // A segment with nothing left is not written back, and trimming the segment list
                // drops it.
                var segmentNewCount = writeIdx - segmentWriteStart;
                if (segmentNewCount <= 0)
                {
                    continue;
                }

                _segments[writeSegmentIdx++] = new Segment
                {
                    Type = seg.Type,
                    Start = segmentWriteStart,
                    Count = segmentNewCount
                };
            }

            // Nothing was removed, so every segment was written back with its old values and no
            // callback fired. There is nothing to trim.
            if (writeIdx == oldCount)
            {
                return;
            }

            _segments.RemoveRange(writeSegmentIdx, _segments.Count - writeSegmentIdx);
            _modules.RemoveRange(writeIdx, oldCount - writeIdx);
            // Reported once, with the number removed, which is at least one here.
            callbacks.OnTruncateTail(oldCount - writeIdx);
        }

        /// <summary>
        /// Resolved at type-init. Walk the type hierarchy looking for an
        /// AddStatesInto method. Null if this TModule's hierarchy doesn't include
        /// ModuleStateful.
        /// </summary>
        private static readonly string AddStatesIntoMethodName = "AddStatesInto";
        /// <summary>
        /// Finds the closed ModuleStateful&lt;,,,&gt; among TModule's base types and binds its
        /// AddStatesInto. That must be a single public static method taking (List, ModuleStateList,
        /// ModuleStateList), or the delegate cannot be created.
        /// </summary>
        private static Action<List, ModuleStateList, ModuleStateList>? ResolveAddStatesInto()
        {
            Type? genericStateful = typeof(ModuleStateful<,,,>);
            for (Type? t = typeof(TModule); t != null; t = t.BaseType)
            {
                if (!t.IsGenericType || t.GetGenericTypeDefinition() != genericStateful)
                {
                    continue;
                }

                var method = t.GetMethod(AddStatesIntoMethodName);
                if (method == null)
                {
                    Ellatix.Logging.DefaultCategory.Log.Error($"Failed to get {AddStatesIntoMethodName} method for {typeof(TModule)}");
                    return null;
                }
                return method.CreateDelegate<Action<List, ModuleStateList, ModuleStateList>>();
            }
            return null;
        }

        /// <summary>
        /// Static initializers run in textual order, so AddStatesIntoMethodName must stay declared
        /// above this field. It is resolved once per TModule.
        /// </summary>
        private static readonly Action<List, ModuleStateList, ModuleStateList>? _addStatesInto =
            ResolveAddStatesInto();

        public void AddStatesInto(ModuleStateList newStates, ModuleStateList oldStates)
        {
            // Does nothing for modules with no ModuleStateful base.
            _addStatesInto?.Invoke(this, newStates, oldStates);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Add(TModule module) => Add(module, default(NoCallbacks));

        /// <summary>
        /// Adds a module in append order without mutating Tree.Modules.
        /// </summary>
        public int Add<TSync>(TModule module, TSync sync) where TSync : struct, ISegmentCallbacks
        {
            // Segments group by runtime type, so each subclass of TModule gets its own segment.
            Type concreteType = module.GetType();
            int segIdx = FindSegmentByType(concreteType);

            if (segIdx < 0)
            {
                // New type: append at physical tail and create a segment.
                int physIdx = _modules.Count;
                _modules.Add(module);
                sync.OnAppend();
                _moduleIdxsById.Add(module.InstanceId, physIdx);
                _segments.Add(new Segment { Type = concreteType, Start = physIdx, Count = 1 });
                return physIdx;
            }

            // Append to tail, then migrate each later segment's head to the
            // vacancy left by its predecessor. Walking outward-in bubbles the
            // vacancy down to the end of the list.
            _modules.Add(module);
            sync.OnAppend();
            int vacancy = _modules.Count - 1;

            // The cost is one move per later segment. Example: A at 0..1 and B at 2..3. Adding an
            // A appends at 4, moves B's first module from 2 to 4 and puts the new module at 2, so
            // B's order within its run changes.
            for (int i = _segments.Count - 1; i > segIdx; i--)
            {
                Segment s = _segments[i];
                MoveModule(s.Start, vacancy, sync);
                vacancy = s.Start;
                s.Start++;
                _segments[i] = s;
            }

            // The new module ends at the tail of its own segment. Its index is set here because
            // MoveModule updated only the moved modules.
            _modules[vacancy] = module;
            _moduleIdxsById[module.InstanceId] = vacancy;
            Segment target = _segments[segIdx];
            target.Count++;
            _segments[segIdx] = target;
            return vacancy;
        }

        /// <summary>
        /// Removes a registered module by instance ID; false if absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Remove(TModule module) => Remove(module, default(NoCallbacks));

        /// <summary>
        /// Removes a registered module by instance ID; false if absent.
        /// </summary>
        public bool Remove<TSync>(TModule module, TSync sync) where TSync : struct, ISegmentCallbacks
        {
            // Removal is by instance ID only. Whatever module holds that id in this list is
            // removed.
            if (!_moduleIdxsById.Remove(module.InstanceId, out int physIdx))
            {
                return false;
            }

            // physIdx lies inside a segment as long as the index map and segments agree.
            int segIdx = FindSegmentContaining(physIdx);
            Segment target = _segments[segIdx];
            int targetTail = target.Start + target.Count - 1;
            // Swap-remove inside the segment: its tail fills the hole, so order within the segment
            // changes.
            if (physIdx != targetTail)
            {
                // Replace the exact segment's release with its physical tail.
                MoveModule(targetTail, physIdx, sync);
            }

            target.Count--;
            if (target.Count == 0)
            {
                _segments.RemoveAt(segIdx);
            }
            else
            {
                _segments[segIdx] = target;
            }

            // Shift vacancy outward toward the list tail and migrate each predecessor tail.
            int vacancy = targetTail;
            // If the segment was removed, segIdx already points to the next segment, so shifting
            // starts there.
            int firstShiftedSegment = target.Count == 0 ? segIdx : segIdx + 1;
            // Example: A at 0..2 and B at 3..4. Removing A's index 1 moves index 2 to 1, then
            // moves B's last module from 4 to 2, leaving A at 0..1, B at 2..3 and slot 4 to be
            // trimmed.
            for (int i = firstShiftedSegment; i < _segments.Count; i++)
            {
                var s = _segments[i];
                var lastIdx = s.Start + s.Count - 1;
                MoveModule(lastIdx, vacancy, sync);
                vacancy = lastIdx;
                s.Start--;
                _segments[i] = s;
            }

            // Discard the vacancy now reached at the physical list tail.
            _modules.RemoveAt(_modules.Count - 1);
            sync.OnTruncateTail(1);
            return true;
        }

        // Segment id lookup
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ReadOnlySpan<TInterface> GetSegmentUsing<TInterface>(int segmentIdx, out bool hasMoreSegments) where TInterface : class
        {
            // Cross-type query to the base TModule.
            if (typeof(TInterface).IsAssignableFrom(typeof(TModule)))
            {
                // A query that TModule itself satisfies gets the whole list as segment 0, with no
                // further segments.
                hasMoreSegments = false;
                return segmentIdx == 0
                    ? Reinterpret<TInterface>(Modules)
                    : default;
            }

            // No segment
            if (segmentIdx >= _segments.Count)
            {
                hasMoreSegments = false;
                return default;
            }

            // An empty span with hasMoreSegments true means this segment's type does not implement
            // TInterface. Callers keep going until hasMoreSegments is false.
            hasMoreSegments = segmentIdx + 1 < _segments.Count;
            Segment seg = _segments[segmentIdx];

            // Reinterpret needs every element to be a TInterface, and the type check above ensures
            // this for the slice it receives.
            return typeof(TInterface).IsAssignableFrom(seg.Type)
                ? Reinterpret<TInterface>(Modules.Slice(seg.Start, seg.Count))
                : default;
        }

        // Reinterprets a TModule span as a compatible TInterface span.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ReadOnlySpan<TInterface> Reinterpret<TInterface>(Span<TModule> modules) where TInterface : class =>
            MemoryMarshal.CreateReadOnlySpan(
                ref Unsafe.As<TModule, TInterface>(ref MemoryMarshal.GetReference(modules)),
                modules.Length);

        public TModule this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _modules[index];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool HasId(ulong instanceId) => _moduleIdxsById.ContainsKey(instanceId);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetIdxById(ulong instanceId, out int moduleIdx) => _moduleIdxsById.TryGetValue(instanceId, out moduleIdx);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetById(ulong instanceId, out TModule module)
        {
            if (TryGetIdxById(instanceId, out var moduleIdx))
            {
                module = GetModuleByIdx(moduleIdx);
                return true;
            }
            else
            {
                // module is null when the id is absent, so check the return value first.
                module = null!;
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TModule GetModuleByIdx(int index) => _modules[index];

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Clear()
        {
            // Clears the contents but leaves IsHot set.
            _moduleIdxsById.Clear();
            _modules.Clear();
            _segments.Clear();
        }

        public void Dispose()
        {
            // Disposes each module but keeps it in the list; Clear is a separate step.
            foreach (var module in _modules)
            {
                module.Dispose();
            }
        }

        /// <summary>
        /// Invariant: _moduleIdxsById maps each instance id to its physical index in _modules.
        /// _segments cover _modules without gaps, each starting where the previous one ends. Every
        /// move must update both.
        /// </summary>
        private readonly Dictionary<ulong, int> _moduleIdxsById = [];
        private readonly List<TModule> _modules = [];

        private bool _isHot = false;

        public bool IsHot
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _isHot;
        }

        /// <summary>
        /// Useful to check if this instance list contains modules. A hot list will do things
        /// like be cleared if you remove a part, even if the list is empty. By setting this flag
        /// you guarantee that the list will not be deleted even if empty. Use this only when you
        /// expect the list to be hot!
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetHot() => _isHot = true;

        // Describes one contiguous run of modules of the same exact type.
        private struct Segment
        {
            public Type Type;    // exact concrete type of every module in the run
            public int Start;    // index into _modules where the run begins
            public int Count;    // number of modules in the run
        }

        // The contiguous exact-type runs, in first-registration order.
        private readonly List<Segment> _segments = new();

        /// <summary>
        /// No synchronized collection accompanies this list.
        /// </summary>
        private readonly struct NoCallbacks : ISegmentCallbacks
        {
            /// <summary>
            /// These empty callbacks are passed as a struct type argument, so the generic methods
            /// get a version built for this type.
            /// </summary>
            public void OnAppend()
            {
            }

            public void OnMove(int from, int to)
            {
            }

            public void OnTruncateTail(int count)
            {
            }
        }

        /// <summary>
        /// Receives compaction events for synchronized collections. Callbacks must not register
        /// modules or otherwise mutate the compacting list.
        /// </summary>
        public interface ISegmentCallbacks
        {
            /// <summary>
            /// Invoked immediately after a module is appended.
            /// </summary>
            void OnAppend();

            /// <summary>
            /// Invoked immediately after a module changes physical indices.
            /// </summary>
            void OnMove(int from, int to);

            /// <summary>
            /// Invoked once after compaction has truncated abandoned tail entries.
            /// Removal guarantees at least one modified runtime entry.
            /// </summary>
            void OnTruncateTail(int count);
        }
    }
}
