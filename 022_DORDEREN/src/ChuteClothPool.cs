using System.Collections.Generic;

namespace DORDEREN;

/// <summary>
/// Pool of reusable <see cref="ChuteClothState"/> instances. Vehicle processors acquire a
/// state on activation and release it on deactivation. Slots are never destroyed — total
/// allocations are bounded by the peak number of concurrently activated parachutes, and the
/// pool grows lazily for any extra simultaneous activations.
/// </summary>
/// <remarks>Tick-thread only.</remarks>
public static class ChuteClothPool
{
    /// <summary>
    /// Slots are only ever added, so an index into this list stays valid for the life of the pool.
    /// </summary>
    private static readonly List<ChuteClothState> _slots = new(4);
    /// <summary>
    /// Used as a stack: the most recently released slot is handed out first.
    /// </summary>
    private static readonly List<int> _freeIndices = new(4);

    /// <summary>
    /// Number of slots ever allocated (in use + free in the free list). Diagnostic only.
    /// </summary>
    public static int AllocatedCount => _slots.Count;

    /// <summary>
    /// Number of slots currently held by activated vehicles. Diagnostic only.
    /// </summary>
    public static int UsedCount => _slots.Count - _freeIndices.Count;

    /// <summary>
    /// Acquire a state slot. Returns the last freed slot, or grows the pool by one and
    /// returns a fresh slot. The returned state still needs to be <see cref="ChuteClothState.Reset"/> before
    /// simulating — pool acquisition only hands you the slot, not its initial values.
    /// </summary>
    public static ChuteClothState Acquire()
    {
        // Reuse comes before growth, so the slot count only rises when every existing slot is in
        // use.
        if (_freeIndices.Count > 0)
        {
            int last = _freeIndices.Count - 1;
            int idx = _freeIndices[last];
            _freeIndices.RemoveAt(last);
            return _slots[idx];
        }

        // A fresh state has null arrays until Reset allocates them.
        ChuteClothState state = new();
        _slots.Add(state);
        return state;
    }

    /// <summary>
    /// Return a previously acquired state slot to the pool. The next <see cref="Acquire"/>
    /// may return this exact same instance (reference identity preserved across cycles).
    /// A double release or an unknown state is ignored.
    /// </summary>
    public static void Release(ChuteClothState state)
    {
        // The linear scan and the Contains call are O(n) each, which is acceptable because pool
        // size tracks concurrent chutes.
        for (int i = 0; i < _slots.Count; i++)
        {
            if (ReferenceEquals(_slots[i], state))
            {
                // This check makes a double release harmless; without it, one slot could be handed
                // out twice.
                if (_freeIndices.Contains(i))
                {
                    return;
                }

                _freeIndices.Add(i);
                return;
            }
        }
    }
}
