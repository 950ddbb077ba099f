/*
 * Hands out command buffers in order, creates host-visible staging buffers and submits batches of
 * command buffers to one queue, each batch with its own fence. Four counters split the command
 * buffer list into ranges: freed, submitted but not freed, handed out but not submitted, and not
 * yet handed out. Submit moves the handed-out range to submitted. A successful WaitFor frees every
 * submitted buffer and moves past the fences it waited on. Dispose submits, waits, then destroys
 * the pool, the staging buffers and the fences.
 */
using CommunityToolkit.HighPerformance;

namespace Ellatix.VulkanApi.Abstractions;

public class StagingPool : IDisposable
{
    public CommandBuffer NextCommandBuffer()
    {
        // The index moves one step per call, and a buffer is appended whenever the index reaches
        // Count, so an index past Count means the counters are out of step.
        if (_commandBufferIndex > _commandBuffers.Count)
        {
            throw new Exception("CommandBuffer index got ahead of Vk allocations");
        }

        if (_commandBufferIndex == _commandBuffers.Count)
        {
            // We have exhausted existing command buffers, allocate a new one.
            _commandBuffers.Add(_device.AllocateCommandBuffer(new VkCommandBufferAllocateInfo
            {
                CommandPool = _commandPool,
                Level = _level,
            }));
        }

        // Freed buffers stay in the list but are not handed out again; once the index reaches the
        // list end, each call allocates a new buffer.
        return _commandBuffers[_commandBufferIndex++];
    }

    public BufferEx AddStagingBuffer(ByteSize value)
    {
        var alloc = _allocator.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "StagingBuffer",
            BufferSize = value,
            BufferUsage = VkBufferUsageFlags.TransferSrc,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
        });
        // The pool keeps every staging buffer and disposes it in Dispose, after waiting, so copies
        // that were submitted can still read it.
        _stagingBuffers.Add(alloc);
        return alloc;
    }

    public BufferEx AddStagingBuffer<T>(ElementCount inCount) where T : unmanaged
    {
        return AddStagingBuffer(ByteSize.Of<T>(inCount));
    }

    public BufferEx AddStagingBuffer<T>(Span<T> inData)
        where T : unmanaged
    {
        var alloc = AddStagingBuffer<T>((ElementCount)inData.Length);
        using var mapped = alloc.Map();
        inData.CopyTo(mapped.AsSpan<T>());
        return alloc;
    }

    public StagingPool Submit()
    {
        return Submit([], [], []);
    }

    public StagingPool Submit(Span<VkSemaphore> waitSemaphores, Span<VkPipelineStageFlags> waitDstStageMask, Span<VkSemaphore> signalSemaphores)
    {
        // Only buffers handed out since the previous Submit are sent. With none, no fence is
        // created and the call changes nothing.
        var unsubmitted = _commandBufferIndex - _submitted;
        if (unsubmitted != 0)
        {
            var fence = _device.CreateFence(new VkFenceCreateInfo
            {
                Flags = VkFenceCreateFlags.None,
            });
            _fences.Add(fence);
            var buffers = _commandBuffers.AsSpan().Slice(_submitted, unsubmitted);
            _queue.Submit(waitSemaphores, waitDstStageMask, buffers, signalSemaphores, fence);
            _submitted += unsubmitted;
        }

        return this;
    }

    /// <summary>
    /// Waits for all submitted fences to be signaled.
    /// </summary>
    /// <param name="waitTimeout">The timeout of the wait.</param>
    /// <returns>True if all is ready, otherwise false.</returns>
    public bool WaitFor(nint waitTimeout)
    {
        var waitCount = _fences.Count - _fenceOffset;
        if (waitCount == 0)
        {
            return true; // Nothing to wait for
        }

        var fences = _fences.Slice(_fenceOffset, waitCount);
        // With waitAll true, success needs every pending fence signaled. A timeout or other result
        // returns false and leaves _fenceOffset unchanged, so the next call waits on the same
        // fences.
        var result = _device.WaitForFences(fences.AsSpan(), true, (ulong)waitTimeout);
        if (result == VkResult.Success)
        {
            // Buffers are freed only after their fences have signaled, never while the GPU may
            // still run them.
            Free();
            _fenceOffset += waitCount;
            return true;
        }

        return false;
    }

    private void Free()
    {
        var count = _submitted - _freed;
        if (count == 0)
        {
            return;
        }

        var buffers = _commandBuffers.AsSpan().Slice(_freed, count);
        _device.FreeCommandBuffers(_commandPool, buffers);
        _freed += count;
    }

    public void Wait()
    {
        // -1 cast to ulong becomes ulong.MaxValue, the longest timeout the call accepts.
        if (!WaitFor(-1))
        {
            throw new Exception("WaitForFences failed unexpectedly.");
        }
    }

    public void Dispose()
    {
        // Submitting and waiting first means the GPU has finished with the command and staging
        // buffers before anything is destroyed.
        Submit();
        Wait();
        _device.DestroyCommandPool(_commandPool, null);
        foreach (var buffer in _stagingBuffers)
        {
            buffer.Dispose();
        }

        foreach (var fence in _fences)
        {
            _device.DestroyFence(fence);
        }
    }

    internal StagingPool(IBufferAllocator inAllocator, Queue inQueue, int inInitialCommandBufferCount, VkCommandBufferLevel inLevel)
    {
        _stagingBuffers = [];
        _device = inAllocator.GetDevice();
        _allocator = inAllocator;
        _queue = inQueue;
        _level = inLevel;
        _commandPool = _device.CreateCommandPool(new VkCommandPoolCreateInfo
        {
            Flags = VkCommandPoolCreateFlags.Transient,
            QueueFamilyIndex = _queue.Family,
        });
        _commandBuffers = _device.AllocateCommandBuffers(_commandPool, _level, inInitialCommandBufferCount);
        _fences = [];
    }

    private readonly Device _device;
    private readonly IBufferAllocator _allocator;
    private readonly Queue _queue;
    private readonly VkCommandBufferLevel _level;
    private readonly VkCommandPool _commandPool;
    private readonly List<VkFence> _fences;
    private readonly List<BufferEx> _stagingBuffers;

    private readonly List<CommandBuffer> _commandBuffers;
    private int _commandBufferIndex;
    private int _submitted;
    private int _freed;
    private int _fenceOffset;
}
