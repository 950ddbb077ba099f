/*
 * Groups two semaphores, a fence and a command buffer. Dispose destroys the fence and both
 * semaphores through the device with Allocator but does not release CommandBuffer.
 */
namespace Ellatix.VulkanApi.Abstractions;

public class SyncObjects : IDisposable
{
    public SyncObjects(Device inDevice)
    {
        _device = inDevice;
    }

    public required VkSemaphore ImageReadySemaphore;

    public required VkSemaphore RenderingFinishedSemaphore;

    public required VkFence Fence;

    public required CommandBuffer CommandBuffer;

    public required VkAllocator Allocator;

    public void Dispose()
    {
        _device.DestroyFence(Fence, Allocator);
        _device.DestroySemaphore(ImageReadySemaphore, Allocator);
        _device.DestroySemaphore(RenderingFinishedSemaphore, Allocator);
    }

    private Device _device;
}
