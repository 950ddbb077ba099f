/*
 * A VMA allocator is built on a device with one transfer queue. A host-visible, coherent storage
 * buffer is filled through one mapping and checked through a second. Then an aligned buffer is
 * created and released through the allocator's out parameters. Both buffers are freed before the
 * allocator is destroyed, and the device goes last, when its using ends with the method.
 */
using Ellatix;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.VulkanApi.Vma;
using Xunit;

namespace Tests.Vulkan;

public class VmaBufferTests
{
    static VmaBufferTests()
    {
        // Run on Mesa's software device when no driver is chosen.
        if (Environment.GetEnvironmentVariable("VK_ICD_FILENAMES") is null)
        {
            Environment.SetEnvironmentVariable("VK_ICD_FILENAMES", "/usr/share/vulkan/icd.d/lvp_icd.json");
        }
    }

    [Fact]
    public unsafe void BufferWrittenThroughAMappingReadsBack()
    {
        using var instance = Ellatix.VulkanApi.Vulkan.CreateInstance(new Instance.CreateInfo
        {
            AppInfo = new VkApplicationInfo { ApiVersion = 1 << 22 | 2 << 12 } // Vulkan 1.2
        });
        var physicalDevice = instance.PhysicalDevices[0];
        var priority = 1f;
        var queue = new VkDeviceQueueCreateInfo
        {
            QueueFamilyIndex = physicalDevice.GetFirstQueueFamilyWithFlag(Vortice.Vulkan.VkQueueFlags.Transfer),
            QueueCount = 1,
            QueuePriorities = &priority
        };
        using var device = new Device(physicalDevice, new Device.CreateInfo { QueueCreateInfos = new ReadOnlySpan<VkDeviceQueueCreateInfo>(ref queue) });
        var allocator = device.CreateVmaAllocator(new VmaAllocatorCreateInfo
        {
            Instance = instance.Handle,
            PhysicalDevice = physicalDevice.Handle,
            Device = device.Handle,
        });

        // The buffer is 256 bytes of host-visible, coherent memory, so writes through the first
        // mapping need no flush to be seen by the second.
        var buffer = allocator.AllocateBuffer(
            new VkBufferCreateInfo { Size = 256, Usage = Vortice.Vulkan.VkBufferUsageFlags.StorageBuffer },
            new AllocationInfo.CreateInfo { Preference = MemoryPreference.PreferCpu, RequiredProperties = Vortice.Vulkan.VkMemoryPropertyFlags.HostVisible | Vortice.Vulkan.VkMemoryPropertyFlags.HostCoherent });
        Assert.False(buffer.VkBuffer.IsNull());
        Assert.Equal((ByteSize)256u, buffer.BufferSize);

        var map = new AllocationMapInfo(buffer.AllocationInfo) { Region = new MapRegion { Size = buffer.BufferSize } };
        using (var written = MappedMemory.Map(map))
        {
            // 256 bytes viewed as ints gives 64 elements, the count checked below.
            var ints = written.AsSpan<int>();
            for (var i = 0; i < ints.Length; i++)
            {
                // The values run 1, 4, ..., 190 (63 * 3 + 1).
                ints[i] = i * 3 + 1;
            }
        }

        // A fresh mapping, made after the first one is disposed, shows that the values came from
        // the memory and not from a pointer still held.
        using (var read = MappedMemory.Map(map))
        {
            var ints = read.AsSpan<int>();
            Assert.Equal(64, ints.Length);
            for (var i = 0; i < ints.Length; i++)
            {
                Assert.Equal(i * 3 + 1, ints[i]);
            }
        }

        // The buffer, allocation and info come back through the outs, so the caller can free them.
        Assert.Equal(Vortice.Vulkan.VkResult.Success, allocator.CreateBufferWithAlignment(
            new VkBufferCreateInfo { Size = 64, Usage = Vortice.Vulkan.VkBufferUsageFlags.StorageBuffer },
            new VmaAllocationCreateInfo { Usage = VmaMemoryUsage.Auto }, 256u, out var aligned, out var alignedAllocation, out var alignedInfo));
        Assert.False(aligned.IsNull());
        // A non-null device memory shows that the info out parameter was filled for the new
        // allocation.
        Assert.False(alignedInfo.DeviceMemory.IsNull());
        allocator.DestroyBuffer(aligned, alignedAllocation);

        allocator.FreeAllocation(buffer);
        device.DestroyVmaAllocator(allocator);
    }
}
