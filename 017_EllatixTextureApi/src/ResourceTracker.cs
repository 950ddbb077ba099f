/*
 * Records live resources for diagnostics in a concurrent set keyed by reference identity, and each
 * entry carries the stack trace captured when Track was called. Track adds an entry and bumps a
 * running total. Untrack removes an entry using a key that holds only the instance, which works
 * because the comparer ignores the stack trace. Track throws on a duplicate add and Untrack throws
 * on a missing entry. Reset clears the live set and zeroes the total.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using JetBrains.Annotations;

namespace Ellatix.TextureApi;

/// <summary>
/// A thread-safe resource tracker that records resource creation and destruction.
/// </summary>
/// <remarks>The ResourceTracker is a critical finalizer and should therefore not be used inadvertently</remarks>
internal class ResourceTracker<T> : System.Runtime.ConstrainedExecution.CriticalFinalizerObject
{
    public readonly struct TrackedResource
    {
        public T Instance { get; [UsedImplicitly] init; }
        public StackTrace StackTrace { get; [UsedImplicitly] init; }
    }

    /// <summary>
    /// Compares by object identity only, so equal but distinct objects stay separate entries, and
    /// the StackTrace field plays no part in lookups.
    /// </summary>
    public class Comparer : IEqualityComparer<TrackedResource>
    {
        public bool Equals(TrackedResource x, TrackedResource y)
        {
            return ReferenceEquals(x.Instance, y.Instance);
        }

        public int GetHashCode(TrackedResource obj)
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj.Instance);
        }
    }

    private ulong _totalResourcesTracked;
    /// <summary>
    /// Used as a set; the byte value is unused filler.
    /// </summary>
    private readonly ConcurrentDictionary<TrackedResource, byte> _trackedInstances;

    public ResourceTracker()
    {
        _trackedInstances = new ConcurrentDictionary<TrackedResource, byte>(new Comparer());
    }

    public void Reset()
    {
        Interlocked.Exchange(ref _totalResourcesTracked, 0);
        _trackedInstances.Clear();
    }

    public ulong TotalTrackedCount => Interlocked.Read(ref _totalResourcesTracked);

    public ulong CurrentTrackedCount => (ulong)_trackedInstances.Count;

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public void Track(in T resource)
    {
        // skipFrames:1 drops Track itself so the trace starts at its caller, and true captures
        // file and line information.
        var trackedResource = new TrackedResource { Instance = resource, StackTrace = new StackTrace(skipFrames:1, true) };
        if (!_trackedInstances.TryAdd(trackedResource, 0))
            throw new InvalidOperationException($"Object of type {typeof(T).Name} already being tracked");

        Interlocked.Increment(ref _totalResourcesTracked);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public void Untrack(in T resource)
    {
        var trackedResource = new TrackedResource { Instance = resource };
        if (!_trackedInstances.TryRemove(trackedResource, out _))
            throw new InvalidOperationException($"Object {resource} not found in tracked instances.");
    }

    public IReadOnlyCollection<TrackedResource> CurrentResources() =>
        _trackedInstances.AsReadOnly().Keys;
}
