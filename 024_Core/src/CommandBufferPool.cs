/*
 * Pre-allocates primary command buffers and semaphores and leases them out through handles, one
 * slot per image index for each handle. A handle stores, per frame index, an index into the shared
 * buffer and semaphore arrays. Acquiring pops those indices from a free stack, and releasing
 * pushes them back. Each frame, BeginFrame resets the active handles' buffers for that index, and
 * Submit sends one handle's buffer to a queue while signalling that slot's semaphore. Dispose
 * destroys all of the pool's Vulkan objects.
 */
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace Core;

public class CommandBufferPool : IDisposable
{
    /// <summary>
    /// CommandBuffer and Semaphore map a frame index through ResourceIndices into the pool's
    /// arrays, so they are meaningful only while the handle is registered.
    /// </summary>
    public class CommandBufferPoolHandle
    {
        public CommandBufferPoolHandle(CommandBufferPool pool)
        {
            this.Pool = pool;
            this.ResourceIndices = new int[pool._imageCount];
        }

        public CommandBufferPool Pool { get; }

        public CommandBuffer CommandBuffer(int frameIndex) => Pool._commandBuffers[ResourceIndices[frameIndex]];

        public VkSemaphore Semaphore(int frameIndex) => Pool._semaphores[ResourceIndices[frameIndex]];

        internal int[] ResourceIndices { get; }

        public void Release() => Pool.ReturnHandle(this);
    }

    private readonly Device _device;
    private readonly VkCommandPool _commandPool;
    private readonly CommandBuffer[] _commandBuffers;
    private VkSemaphore[] _semaphores;
    private readonly HashSet<CommandBufferPoolHandle> _activeHandles;
    private readonly CommandBuffer[] _finalizeCommandBuffers;
    public readonly VkSemaphore[] PoolExecutionCompletedSemaphores;
    private readonly List<VkSemaphore> _frameSemaphores;
    private readonly Stack<int> _availableResourceIndices;
    private readonly int _imageCount;

    public CommandBufferPool(Device device, VkCommandPoolCreateInfo commandPoolCreateInfo, int numCommandBuffers, int imageCount)
    {
        _imageCount = imageCount;
        
        // Each handle takes imageCount slots, so numCommandBuffers is how many handles can be
        // active at once. For example, 4 and 3 give 12 buffers and room for 4 handles.
        var totalCommandBufferCount = numCommandBuffers * _imageCount;
        _availableResourceIndices = new Stack<int>();
        // Pushing in descending order leaves 0 on top, so with imageCount 3 the first handle
        // receives indices 0, 1 and 2.
        for (var i = totalCommandBufferCount - 1; i >= 0; i--)
        {
            _availableResourceIndices.Push(i);
        }
        
        _device = device;
        _commandPool = _device.CreateCommandPool(commandPoolCreateInfo);
        _commandBuffers = new CommandBuffer[totalCommandBufferCount];
        _device.AllocateCommandBuffers(new VkCommandBufferAllocateInfo
        {
            CommandPool = _commandPool,
            Level = VkCommandBufferLevel.Primary
        }, _commandBuffers);

        _semaphores = new VkSemaphore[totalCommandBufferCount];
        
        // These are one buffer per image, owned by no handle, which BeginFrame records empty each
        // frame.
        _finalizeCommandBuffers = new CommandBuffer[_imageCount];
        _device.AllocateCommandBuffers(new VkCommandBufferAllocateInfo
        {
            CommandPool = _commandPool,
            Level = VkCommandBufferLevel.Primary
        }, _finalizeCommandBuffers);
        
        _activeHandles = new (_commandBuffers.Length);
        
        PoolExecutionCompletedSemaphores = new VkSemaphore[_imageCount];
        for (var i = 0; i < _imageCount; i++)
        {
            PoolExecutionCompletedSemaphores[i] = _device.CreateSemaphore(new VkSemaphoreCreateInfo());
        }
        
        _frameSemaphores = new List<VkSemaphore>(totalCommandBufferCount);
        
        for (var i = 0; i < totalCommandBufferCount; i++)
        {
            var semaphore = _device.CreateSemaphore(new VkSemaphoreCreateInfo());
            _semaphores[i] = semaphore;
        }
    }

    public VkCommandPool CommandPool => _commandPool;

    public CommandBufferPoolHandle? AcquireHandle()
    {
        // Capacity is counted in handles: the total number of buffers divided by imageCount.
        if (_activeHandles.Count >= _commandBuffers.Length / _imageCount)
        {
            DefaultCategory.Log.Error("Cannot acquire more command buffers than allocated in the pool.");
            return null;
        }

        var handle = new CommandBufferPoolHandle(this);
        RegisterHandle(handle);
        return handle;
    }

    /// <summary>
    /// Pops imageCount free indices into the handle and marks it active. When the pool is full it
    /// only logs, and the handle's indices stay unfilled.
    /// </summary>
    public void RegisterHandle(CommandBufferPoolHandle handle)
    {
        if (_activeHandles.Count >= _commandBuffers.Length / _imageCount)
        {
            DefaultCategory.Log.Error("Cannot register more command buffers than allocated in the pool.");
            return;
        }

        for (var i = 0; i < _imageCount; i++)
        {
            handle.ResourceIndices[i] = _availableResourceIndices.Pop();
        }
        _activeHandles.Add(handle);
    }

    /// <summary>
    /// After release the indices can be handed to another handle, so this handle must not be used
    /// to record or submit again.
    /// </summary>
    public void ReturnHandle(CommandBufferPoolHandle handle)
    {
        for (var i = 0; i < _imageCount; i++)
        {
            _availableResourceIndices.Push(handle.ResourceIndices[i]);
        }
        
        if (!_activeHandles.Remove(handle))
        {
            DefaultCategory.Log.Error("The command buffer handle was not found in the active handles.");
        }
    }

    /// <summary>
    /// Call before recording for frameIndex. It resets each active handle's buffer at that index,
    /// clears the frame's semaphore list, and records the finalize buffer as an empty
    /// one-time-submit buffer.
    /// </summary>
    public void BeginFrame(int frameIndex)
    {
        foreach (var handle in _activeHandles)
        {
            var resourceIndex = handle.ResourceIndices[frameIndex];
            _commandBuffers[resourceIndex].Reset();
        }

        _finalizeCommandBuffers[frameIndex].Reset();
        _frameSemaphores.Clear();
        _finalizeCommandBuffers[frameIndex].Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
        _finalizeCommandBuffers[frameIndex].End();
    }

    /// <summary>
    /// No fence is passed, so completion is visible only through the slot's semaphore, which is
    /// also collected in _frameSemaphores. The two wait spans are passed through as parallel
    /// arrays.
    /// </summary>
    public void Submit(CommandBufferPoolHandle handle, Queue queue, int frameIndex, Span<VkSemaphore> waitSemaphores, Span<VkPipelineStageFlags> waitStageFlags)
    {
        var resourceIndex = handle.ResourceIndices[frameIndex];
        
        var signalSemaphore = _semaphores[resourceIndex];
        var commandBuffer = _commandBuffers[resourceIndex];
        _frameSemaphores.Add(signalSemaphore);

        queue.Submit(
            waitSemaphores: waitSemaphores,
            waitDstStageMask: waitStageFlags,
            commandBuffers: [ commandBuffer ],
            signalSemaphores: [ signalSemaphore ],
            fence: default);
    }

    /// <summary>
    /// Both buffer sets are freed before the pool that owns them is destroyed.
    /// </summary>
    public void Dispose()
    {
        _frameSemaphores.Clear();
        _device.FreeCommandBuffers(_commandPool, _commandBuffers);
        _device.FreeCommandBuffers(_commandPool, _finalizeCommandBuffers);
        _device.DestroyCommandPool(_commandPool);
        foreach (var semaphore in _semaphores)
        {
            _device.DestroySemaphore(semaphore);
        }

        foreach (var semaphore in PoolExecutionCompletedSemaphores)
        {
            _device.DestroySemaphore(semaphore);
        }
    }

    /// <summary>
    /// Replaces every per-buffer semaphore with a new one. PoolExecutionCompletedSemaphores are
    /// left as they are.
    /// </summary>
    public void RebuildSemaphores()
    {
        _frameSemaphores.Clear();
        foreach (var semaphore in _semaphores)
        {
            _device.DestroySemaphore(semaphore);
        }
        
        _semaphores = new VkSemaphore[_commandBuffers.Length];
        for (var i = 0; i < _semaphores.Length; i++)
        {
            var semaphore = _device.CreateSemaphore(new VkSemaphoreCreateInfo());
            _semaphores[i] = semaphore;
        }
    }
}
