using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.Numerics;


using RenderCore;

namespace DORDEREN.Rendering;

/// <summary>
/// Queues renderer resources for destruction after the GPU frame window that may still reference them.
/// </summary>
public static class RetiredResourceQueue
{
    /// <summary>
    /// Queues the supplied resource with no associated engine handle.
    /// </summary>
    public static void Retire(IDisposable resource)
    {
        // A handle of -1 makes Destroy skip HandleManager.Free.
        Add(new Entry { Resource = resource, Handle = -1 });
    }

    /// <summary>
    /// Queues a resource whose reclaim action runs instead of disposal once retirement elapses.
    /// </summary>
    public static void RetireForReuse(IDisposable resource, Action reclaim)
    {
        // The reclaim action replaces Dispose, except in ForceFlush, which disposes the resource
        // instead.
        Add(new Entry { Resource = resource, Handle = -1, OnReclaim = reclaim });
    }

    /// <summary>
    /// Retires an engine handle after its renderer-side state has been extracted for destruction.
    /// </summary>
    public static void RetireHandle(IHandleManager<int> manager, int handle)
    {
        Add(new Entry { HandleManager = manager, Handle = handle });
    }

    /// <summary>
    /// Queues a resource and its engine handle for destruction after the GPU frame window elapses.
    /// </summary>
    public static void Retire(IDisposable resource, IHandleManager<int> manager, int handle)
    {
        // A null manager forces -1, so no Free is attempted.
        Add(new Entry { Resource = resource, HandleManager = manager, Handle = manager == null ? -1 : handle });
    }

    static void Add(Entry entry)
    {
        // Stamps the current frame. Inactive compares this stamp against the frame window.
        entry.RetiredFrame = Program.GetRenderer().FrameCount;

        lock (Entries)
        {
            Entries.Add(entry);
        }
    }

    /// <summary>
    /// Destroys queued resources once every possibly inflight frame has completed.
    /// </summary>
    public static void CheckQueued()
    {
        lock (Entries)
        {
            // Walks backward so RemoveAt(i) never shifts entries not yet visited.
            for (var i = Entries.Count - 1; i >= 0; --i)
            {
                if (!Inactive(Entries[i].RetiredFrame)) continue;

                var r = Entries[i];
                Destroy(in r, false);
                Entries.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Destroys all queued resources immediately, used only after renderer teardown waits for the device to idle.
    /// </summary>
    public static void ForceFlush()
    {
        lock (Entries)
        {
            // shuttingDown is true, so reclaim callbacks are skipped and every resource is
            // disposed.
            foreach (var entry in Entries) Destroy(in entry, true);
            Entries.Clear();
        }
    }

    static void Destroy(in Entry entry, bool shuttingDown)
    {
        if (entry.OnReclaim != null && !shuttingDown) entry.OnReclaim();
        else entry.Resource?.Dispose();
        // The handle is freed only after its resource has been reclaimed or disposed.
        if (entry.HandleManager != null && entry.Handle >= 0) entry.HandleManager.Free(entry.Handle);
    }

    static bool Inactive(ulong retiredFrame)
    {
        var renderer = Program.GetRenderer();
        // The first test avoids ulong underflow while FrameCount < MaxFramesInFlight. With
        // MaxFramesInFlight 2 and FrameCount 10, entries retired at frame 7 or earlier pass; 8 to
        // 10 fall through to the fence check.
        if (renderer.FrameCount >= (ulong)renderer.MaxFramesInFlight &&
            retiredFrame < renderer.FrameCount - (ulong)renderer.MaxFramesInFlight) return true;

        foreach (var sync in renderer.AllSyncObjects)
        {
            var fence = sync.Fence;
            // A timeout of 0 polls without blocking. Any result but Success keeps the entry queued
            // until a later check.
            var result = renderer.Device.WaitForFences([fence], Bool32.True, 0);
            if (result != VkResult.Success) return false;
        }
        return true;
    }

    static readonly List<Entry> Entries = [];

    /// <summary>
    /// A value type, passed to Destroy by in to avoid copying.
    /// </summary>
    struct Entry
    {
        public ulong RetiredFrame;
        public IDisposable Resource;
        public IHandleManager<int> HandleManager;
        public int Handle;
        public Action OnReclaim;
    }
}


/// <summary>
/// Keep track of unused buffers to destroy until we can guarentee we never use these buffers again. 
/// Likely for any mesh view updates with respect to batches, this won't stall as we increase count, but whenever the batch gets any updates (view, transform, instancing etc).
/// </summary>
public struct SafeDisposeBufferWrapper : IDisposable
{
    /// <summary>
    /// The buffer to destroy
    /// </summary>
    public BufferEx Buffer;

    /// <summary>
    /// The frame id when the buffer was allocated.
    /// </summary>
    public ulong FrameAllocated;

    /// <summary>
    /// The frame id when the buffer was last used for any command buffers. set this before rendering any new command buffers.
    /// </summary>
    public ulong LastFrameUsed;

    /// <summary>
    /// List of buffers to destroy when we can guarentee we never use these buffers again.
    /// </summary>
    public static List<SafeDisposeBufferWrapper> BuffersToDestroy = [];

    /// <summary>
    /// Checks the queued mesh buffers to destroy to see if any are inactive they can be safely destroyed
    /// </summary>
    public static void CheckQueuedBuffers()
    {
        lock (BuffersToDestroy)
        {
            // Iterates backward so removing an entry leaves the unvisited indices unchanged.
            for (var index = BuffersToDestroy.Count - 1; index >= 0; index--)
            {
                // Get a copy of it
                var mBuffer = BuffersToDestroy[index];

                if (!mBuffer.Inactive()) continue;

                // Get a copy of it
                mBuffer = BuffersToDestroy[index];

                // If the fence is signaled, we can safely destroy the mesh
                mBuffer.Buffer.Dispose();

                // Remove from list
                BuffersToDestroy.Remove(BuffersToDestroy[index]);
            }
        }
    }

    /// <summary>
    /// Forces the disposal of all queued mesh buffers that we know will never be referenced every frame again.
    /// This is used when shutting down the renderer to ensure all mesh buffers are destroyed before the GPU context is destroyed.
    /// </summary>
    public static void ForceDisposeQueuedBuffers()
    {
        lock (BuffersToDestroy)
        {
            for (var index = BuffersToDestroy.Count - 1; index >= 0; index--)
            {
                // Get a copy of it
                var mBuffer = BuffersToDestroy[index];
                // No inactivity check here; every queued buffer is disposed regardless of fences.
                mBuffer.Buffer.Dispose();

                // Remove from list
                BuffersToDestroy.Remove(BuffersToDestroy[index]);
            }
        }
    }

    /// <summary>
    /// Wraps a buffer whose disposal is deferred until it is inactive.
    /// </summary>
    public SafeDisposeBufferWrapper(BufferEx inBuffer, ulong frameAllocated)
    {
        Buffer = inBuffer;
        FrameAllocated = frameAllocated;
        // Zero until a caller sets it, so the frame-window test passes as soon as FrameCount
        // exceeds MaxFramesInFlight. With 3 frames in flight and FrameCount 4, 0 < 1 counts as
        // inactive.
        LastFrameUsed = 0;
    }

    /// <summary>
    /// Destroy the buffer when we can guarentee we never use it again.
    /// </summary>
    public void Dispose()
    {
        // Queues a copy of this struct, so later changes to LastFrameUsed on the caller's copy are
        // not seen by the queued entry.
        lock (BuffersToDestroy)
        {
            BuffersToDestroy.Add(this);
        }
    }

    /// <summary>
    /// Checks if it's safe to destroy the mesh by verifying all command buffers we know reference this mesh are no longer in flight.
    /// </summary>
    public bool Inactive()
    {
        // If the buffer was last used before every frame that may still be in flight, nothing is using it anymore.
        if (Program.GetRenderer().FrameCount >= (ulong)Program.GetRenderer().MaxFramesInFlight &&
            LastFrameUsed < Program.GetRenderer().FrameCount - (ulong)Program.GetRenderer().MaxFramesInFlight) return true;

        foreach (var _sync in Program.GetRenderer().AllSyncObjects)
        {
            var fence = _sync.Fence;

            // Zero timeout: this only polls the fence and never waits for it.
            var res = Program.GetRenderer().Device.WaitForFences([fence], Bool32.True, 0);
            if (res != VkResult.Success)
            {
                return false; // A fence is not yet signaled, so a command buffer may still reference this buffer.
            }
        }

        return true; // All fences are signaled, so it's safe to destroy it now.
    }
}
