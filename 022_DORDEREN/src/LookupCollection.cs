/*
 * Keeps keyed items both in a dictionary keyed by hash and in a dense list, so they can be found
 * by id or hash and also walked or indexed by position. Each item stores its own list slot in
 * LookupIndex, and Register, Deregister and Sort keep that field equal to its position. Deregister
 * fills a hole by moving the last item into it, so list order is not kept across removals. The
 * span accessors and the two ref-struct filters read the list's backing storage directly, so a
 * span taken before a Register, Deregister or Clear can go stale.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Ellatix.Logging;

namespace DORDEREN;

public class LookupCollection<T> where T : class, IListable, IKeyed
{
    private readonly Dictionary<KeyHash, T> _collection;
    private readonly List<T> _all;
    private readonly bool _allowReplacing;

    public LookupCollection(string name, bool allowReplacing = false)
    {
        _allowReplacing = allowReplacing;
        _collection = [];
        _all = [];
        Name = name;
    }

    public string Name { get; }

    public int Count
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _all.Count;
    }

    public void Register(T item)
    {
        // Items with a null or empty Id are skipped silently and never get a LookupIndex.
        if (string.IsNullOrEmpty(item.Id))
        {
            return;
        }

        // A new hash takes the next list slot; for example, with three items registered the new
        // one gets LookupIndex 3.
        if (_collection.TryAdd(item.Hash, item))
        {
            item.LookupIndex = _all.Count;
            _all.Add(item);
        }
        else if (_allowReplacing)
        {
            // A replacement keeps the old slot: the new item inherits previous.LookupIndex and
            // both stores now point to it, so Count is unchanged.
            var previous = _collection[item.Hash];
            item.LookupIndex = previous.LookupIndex;
            _collection[item.Hash] = item;
            _all[previous.LookupIndex] = item;
        }
        else
        {
            // Without replacing, the first item stays and the duplicate is only logged.
            DefaultCategory.Log.Error($"error registering duplicate '{typeof(T).Name}' id '{item.Id}'");
        }
    }

    public void Deregister(T item)
    {
        // Nothing changes if the hash is not registered.
        if (!_collection.Remove(item.Hash))
        {
            return;
        }

        // Swap-remove: the last item moves into the freed slot i and takes its index, then the
        // last slot is dropped. For example, removing index 1 from [a,b,c] leaves [a,c] with
        // c.LookupIndex 1. When i is already the last slot, only the removal runs.
        var i = item.LookupIndex;
        var j = _all.Count - 1;
        if (i < j)
        {
            _all[i] = _all[j];
            _all[i].LookupIndex = i;
        }

        _all.RemoveAt(j);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T? Get(string id) => Get(KeyHash.Make(id.AsSpan()));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T? Get(KeyHash hash) => _collection.GetValueOrDefault(hash);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TItem? Get<TItem>(KeyHash hash) where TItem : T => _collection.GetValueOrDefault(hash) is TItem item ? item : default;

    /// <summary>
    /// Only the upper bound is checked, so a negative index throws from the list indexer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T? GetIndex(int index) => index < _all.Count ? _all[index] : null;

    /// <summary>
    /// Out-of-range indexes throw from the span indexer instead of returning null.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T GetUnsafe(int index) => CollectionsMarshal.AsSpan(_all)[index];

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T2? GetIndex<T2>(int index) where T2 : T => GetIndex(index) is T2 item ? item : default;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<T> AsSpan() => CollectionsMarshal.AsSpan(_all);

    /// <summary>
    /// Returns the internal list itself, so changes made through it bypass the dictionary and the
    /// LookupIndex bookkeeping.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public List<T> UnsafeAsList() => _all;

    /// <summary>
    /// Sorts in place and, for descending order, reverses the sorted span. Every LookupIndex is
    /// then rewritten to its new slot.
    /// </summary>
    public void Sort(Comparison<T> comparison, bool ascending = true)
    {
        var span = CollectionsMarshal.AsSpan(_all);
        span.Sort(comparison);
        if (!ascending)
        {
            span.Reverse();
        }

        for (var i = 0; i < _all.Count; i++)
        {
            _all[i].LookupIndex = i;
        }
    }

    public TypeFilter<T2> OfType<T2>() where T2 : class => new TypeFilter<T2>(CollectionsMarshal.AsSpan(_all));

    public ReverseTypeFilter<T2> OfTypeReverse<T2>() where T2 : class => new ReverseTypeFilter<T2>(CollectionsMarshal.AsSpan(_all));

    /// <summary>
    /// An empty collection logs one line; otherwise it prints one table row per item, in list
    /// order.
    /// </summary>
    public void ToConsole()
    {
        if (_all.Count == 0)
        {
            DefaultCategory.Log.Info($"no {Name} found");
            return;
        }

        DefaultCategory.Log.Info($"listing {_all.Count} {Name}(s)");
        var list = new TableString();
        foreach (var item in _all)
        {
            list.AddRow(item.ToRow());
        }

        list.ToConsole(Name);
    }

    /// <summary>
    /// Both stores are emptied, but the items keep their old LookupIndex values.
    /// </summary>
    public void Clear()
    {
        _collection.Clear();
        _all.Clear();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGet(string id, out T output) => TryGet(id.AsSpan(), out output);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGet(ReadOnlySpan<char> id, out T output) => _collection.TryGetValue(KeyHash.Make(id), out output);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGet<T2>(string id, out T2 output) where T2 : T => TryGet<T2>(id.AsSpan(), out output);

    /// <summary>
    /// Succeeds only when the hash is found and the item is a T2; otherwise output is set to
    /// default.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGet<T2>(ReadOnlySpan<char> id, out T2 output) where T2 : T
    {
        if (_collection.TryGetValue(KeyHash.Make(id), out var item) && item is T2 value)
        {
            output = value;
            return true;
        }

        output = default!;
        return false;
    }

    /// <summary>
    /// Scans the whole list on every call.
    /// </summary>
    public int CountOf<T1>() where T1 : T
    {
        var all = CollectionsMarshal.AsSpan(_all);
        var count = 0;
        foreach (T item in all)
        {
            count += item is T1 ? 1 : 0;
        }

        return count;
    }

    /// <summary>
    /// Yields the items that are T2 in list order and skips the rest; GetEnumerator returns a copy
    /// so foreach can use it.
    /// </summary>
    public ref struct TypeFilter<T2> where T2 : class
    {
        private readonly ReadOnlySpan<T> _span;
        private int _index;

        public T2? Current { get; private set; }

        public int MaxLength => _span.Length;

        public TypeFilter(ReadOnlySpan<T> span)
        {
            _span = span;
            _index = -1;
            Current = default;
        }

        public TypeFilter<T2> GetEnumerator() => this;

        /// <summary>
        /// _index starts at -1, so the first call checks slot 0.
        /// </summary>
        public bool MoveNext()
        {
            while (++_index < _span.Length)
            {
                if (_span[_index] is not T2 typed)
                {
                    continue;
                }

                Current = typed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks back from the current position. After MoveNext has run past the end, _index equals
        /// the length, so this starts at the last slot.
        /// </summary>
        public bool MovePrevious()
        {
            while (--_index >= 0)
            {
                if (_span[_index] is not T2 typed)
                {
                    continue;
                }

                Current = typed;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Same filtering, from the last slot to the first; _index starts at Length, so the first
    /// MoveNext checks Length-1.
    /// </summary>
    public ref struct ReverseTypeFilter<T2> where T2 : class
    {
        private readonly ReadOnlySpan<T> _span;
        private int _index;

        public T2? Current { get; private set; }

        public ReverseTypeFilter(ReadOnlySpan<T> span)
        {
            _span = span;
            _index = span.Length;
            Current = default;
        }

        public ReverseTypeFilter<T2> GetEnumerator() => this;

        public bool MoveNext()
        {
            while (--_index >= 0)
            {
                if (_span[_index] is not T2 typed)
                {
                    continue;
                }

                Current = typed;
                return true;
            }

            return false;
        }
    }
}
