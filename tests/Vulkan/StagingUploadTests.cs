/*
 * Checks that a host-to-device upload through a staging pool can be read back. The data goes host
 * array, staging buffer, device-local target, then a host-visible readback buffer. All commands
 * are recorded into one command buffer taken from the pool. A memory barrier orders the two
 * copies, and the test waits for the submission before it maps the readback buffer.
 */
using Ellatix;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Vortice.Vulkan;
using VkApplicationInfo = Ellatix.VulkanApi.VkApplicationInfo;
using VkDeviceQueueCreateInfo = Ellatix.VulkanApi.VkDeviceQueueCreateInfo;
using VkMemoryBarrier = Ellatix.VulkanApi.VkMemoryBarrier;
using Xunit;

namespace Tests.Vulkan;

public class StagingUploadTests
{
    /// <summary>
    /// A static constructor runs before any test in the class, so the variable is set before the
    /// Vulkan instance is created. An already chosen driver is left untouched.
    /// </summary>
    static StagingUploadTests()
    {
        // Run on Mesa's software device when no driver is chosen.
        if (Environment.GetEnvironmentVariable("VK_ICD_FILENAMES") is null)
        {
            Environment.SetEnvironmentVariable("VK_ICD_FILENAMES", "/usr/share/vulkan/icd.d/lvp_icd.json");
        }
    }

    [Fact]
    public unsafe void DataStagedIntoADeviceBufferReadsBackAfterTheCopies()
    {
        using var instance = Ellatix.VulkanApi.Vulkan.CreateInstance(new Instance.CreateInfo
        {
            AppInfo = new VkApplicationInfo { ApiVersion = 1 << 22 | 2 << 12 } // Vulkan 1.2
        });
        var physicalDevice = instance.PhysicalDevices[0];
        // The same transfer-capable family is later used to fetch the queue for the staging pool,
        // so the device must create a queue in it.
        var family = physicalDevice.GetFirstQueueFamilyWithFlag(VkQueueFlags.Transfer);
        var priority = 1f;
        // The struct stores the address of priority, which stays valid because the local lives
        // until the end of the method.
        var queueInfo = new VkDeviceQueueCreateInfo { QueueFamilyIndex = family, QueueCount = 1, QueuePriorities = &priority };
        using var device = physicalDevice.CreateDevice(new DeviceEx.CreateInfo { QueueCreateInfos = new ReadOnlySpan<VkDeviceQueueCreateInfo>(ref queueInfo) });

        var data = new int[64];
        for (var i = 0; i < data.Length; i++)
        {
            // Gives distinct values that include negatives (-3, 4, 11, ...), so misplaced ints are
            // caught.
            data[i] = i * 7 - 3;
        }

        // 64 ints x 4 bytes = 256 bytes, used for the staging data, the target and the readback
        // buffer alike.
        var size = ByteSize.Of<int>((ElementCount)data.Length);
        // The device-local target may not be host-visible, so it is reached only by copies, which
        // is why it needs both transfer usages.
        using var target = device.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Target",
            BufferSize = size,
            BufferUsage = VkBufferUsageFlags.TransferSrc | VkBufferUsageFlags.TransferDst,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        using var readback = device.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Readback",
            BufferSize = size,
            BufferUsage = VkBufferUsageFlags.TransferDst,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });

        using (var pool = device.CreateStagingPool(device.GetQueue(family), 1))
        {
            var commandBuffer = pool.NextCommandBuffer();
            commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
            var staging = pool.AddStagingBuffer<int>(data);
            commandBuffer.CopyBuffer(staging.VkBuffer, target.VkBuffer, size);
            // Makes the first copy's write to target visible to the second copy's read; without it
            // the readback could pick up stale contents.
            commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.Transfer,
                memoryBarriers: [new VkMemoryBarrier { SrcAccessMask = VkAccessFlags.TransferWrite, DstAccessMask = VkAccessFlags.TransferRead }]);
            commandBuffer.CopyBuffer(target.VkBuffer, readback.VkBuffer, size);
            commandBuffer.End();
            // The wait ensures both copies have finished before the pool is disposed and before
            // the readback is mapped.
            pool.Submit().Wait();
        }

        using var mapped = readback.Map();
        Assert.Equal(data, mapped.AsSpan<int>().ToArray());
    }
}
