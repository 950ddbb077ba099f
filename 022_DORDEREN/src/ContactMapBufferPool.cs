/*
 * Keeps up to 64 sets of three parallel buffers (int, Part, double) for reuse, matched by the int
 * buffer's length. Rent takes a free set at least as large as requested or allocates three new
 * buffers of exactly that size, and Release either pools the set or disposes it, then empties the
 * caller's references. One lock guards the shared free list, so renting and releasing may happen
 * on different threads.
 */
using System.Collections.Generic;
using System.Threading;
using CommunityToolkit.HighPerformance.Buffers;

namespace DORDEREN;

/// <summary>
/// Pools the contact side channel by capacity rather than exact contact count.
/// </summary>
internal static class ContactMapBufferPool
{
    private const int MAX_RETAINED = 64;
    private static readonly Lock _gate = new();
    private static readonly List<Entry> _free = [];

    public static void Rent(
        int minCapacity,
        out MemoryOwner<int> colliderContact,
        out MemoryOwner<Part> contactParts,
        out MemoryOwner<double> accumulators)
    {
        using (_gate.EnterScope())
        {
            for (int i = _free.Count - 1; i >= 0; i--)
            {
                if (_free[i].Capacity >= minCapacity)
                {
                    Entry entry = _free[i];
                    // Swap-remove: the last entry fills slot i so removal is constant time, which
                    // means list order is not kept.
                    _free[i] = _free[^1];
                    _free.RemoveAt(_free.Count - 1);
                    colliderContact = entry.ColliderContact;
                    contactParts = entry.ContactParts;
                    accumulators = entry.Accumulators;
                    return;
                }
            }
        }

        // No fitting set was found, so allocation happens outside the lock; a reused set may be
        // longer than minCapacity, so callers must not assume Length equals the request.
        colliderContact = MemoryOwner<int>.Allocate(minCapacity);
        contactParts = MemoryOwner<Part>.Allocate(minCapacity);
        accumulators = MemoryOwner<double>.Allocate(minCapacity);
    }

    public static void Release(
        ref MemoryOwner<int> colliderContact,
        ref MemoryOwner<Part> contactParts,
        ref MemoryOwner<double> accumulators)
    {
        bool retained = false;
        // A zero-length int buffer is never pooled; that set is disposed instead.
        if (colliderContact.Length > 0)
        {
            // Only the Part buffer is cleared before pooling; int and double contents carry over
            // to the next renter.
            contactParts.Span.Clear();
            using (_gate.EnterScope())
            {
                if (_free.Count < MAX_RETAINED)
                {
                    _free.Add(new Entry(colliderContact, contactParts, accumulators));
                    retained = true;
                }
            }
        }

        if (!retained)
        {
            colliderContact.Dispose();
            contactParts.Dispose();
            accumulators.Dispose();
        }

        // Resetting the caller's references stops further use of buffers now owned by the pool or
        // already disposed.
        colliderContact = MemoryOwner<int>.Empty;
        contactParts = MemoryOwner<Part>.Empty;
        accumulators = MemoryOwner<double>.Empty;
    }

    private readonly struct Entry(
        MemoryOwner<int> colliderContact,
        MemoryOwner<Part> contactParts,
        MemoryOwner<double> accumulators)
    {
        public readonly MemoryOwner<int> ColliderContact = colliderContact;
        public readonly MemoryOwner<Part> ContactParts = contactParts;
        public readonly MemoryOwner<double> Accumulators = accumulators;
        /// <summary>
        /// Capacity comes from the int buffer alone, which holds for sets allocated by Rent, where
        /// all three share one length.
        /// </summary>
        public int Capacity => ColliderContact.Length;
    }
}
