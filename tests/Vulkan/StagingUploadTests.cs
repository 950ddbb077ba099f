/*
 * Two Vulkan round trips check uploads made through a staging pool. The first copies an int array
 * from staging to a device-local buffer and then to a host-visible buffer, and compares the
 * result. The second builds a two-layer texture from single-valued assets and reads both layers'
 * level 1 back into a buffer. Each test records one one-time command buffer from the pool and
 * waits on its submit before it maps the host-visible buffer, so the GPU writes are complete when
 * they are read.
 */
using Ellatix;
using Ellatix.GlfwApi;
using Ellatix.Numerics;
using Ellatix.TextureApi;
using Ellatix.TextureApi.Abstractions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Vortice.Vulkan;
using VkApplicationInfo = Ellatix.VulkanApi.VkApplicationInfo;
using VkDeviceQueueCreateInfo = Ellatix.VulkanApi.VkDeviceQueueCreateInfo;
using VkMemoryBarrier = Ellatix.VulkanApi.VkMemoryBarrier;
using VkImageMemoryBarrier = Ellatix.VulkanApi.VkImageMemoryBarrier;
using VkImageSubresourceRange = Ellatix.VulkanApi.VkImageSubresourceRange;
using VkImageSubresourceLayers = Ellatix.VulkanApi.VkImageSubresourceLayers;
using VkBufferImageCopy = Ellatix.VulkanApi.VkBufferImageCopy;
using VkExtent3D = Ellatix.VulkanApi.VkExtent3D;
using Xunit;

namespace Tests.Vulkan;

using Glfw = Ellatix.GlfwApi.Glfw;

// GLFW is process-wide, so the layered texture's window runs with the start's tests, not beside them.
[Collection("Start")]
public class StagingUploadTests
{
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
        var family = physicalDevice.GetFirstQueueFamilyWithFlag(VkQueueFlags.Transfer);
        var priority = 1f;
        // priority is a stack local passed by address, so it must stay in scope until CreateDevice
        // below has read it.
        var queueInfo = new VkDeviceQueueCreateInfo { QueueFamilyIndex = family, QueueCount = 1, QueuePriorities = &priority };
        using var device = physicalDevice.CreateDevice(new DeviceEx.CreateInfo { QueueCreateInfos = new ReadOnlySpan<VkDeviceQueueCreateInfo>(ref queueInfo) });

        var data = new int[64];
        for (var i = 0; i < data.Length; i++)
        {
            // Values run from -3 to 438 (63 * 7 - 3) and are all distinct, so a misplaced or
            // dropped int fails the comparison.
            data[i] = i * 7 - 3;
        }

        var size = ByteSize.Of<int>((ElementCount)data.Length);
        // Target is written by the first copy and read by the second, so it needs both transfer
        // usages. Device-local memory need not be mappable, which is why a second buffer carries
        // the result back.
        using var target = device.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Target",
            BufferSize = size,
            BufferUsage = VkBufferUsageFlags.TransferSrc | VkBufferUsageFlags.TransferDst,
            AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal
        });
        // Host-coherent memory lets the mapped read see the device's writes without an explicit
        // invalidate, once the submit has been waited on.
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
            // This barrier makes the first copy's writes to target visible to the second copy's
            // reads. Without it the two transfers could overlap and readback could receive stale
            // data.
            commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.Transfer,
                memoryBarriers: [new VkMemoryBarrier { SrcAccessMask = VkAccessFlags.TransferWrite, DstAccessMask = VkAccessFlags.TransferRead }]);
            commandBuffer.CopyBuffer(target.VkBuffer, readback.VkBuffer, size);
            commandBuffer.End();
            // Waiting inside the pool's block keeps the pool, and the staging data it handed out,
            // alive until the copies have finished.
            pool.Submit().Wait();
        }

        using var mapped = readback.Map();
        Assert.Equal(data, mapped.AsSpan<int>().ToArray());
    }

    [Fact]
    public unsafe void ALayeredTexturesSecondLevelHoldsEachLayersColour()
    {
        Assert.True(Glfw.Init());
        Glfw.WindowHint(GlfwWindowHint.ClientApi, GlfwConstants.NoApi);
        var window = Glfw.CreateWindow(new GlfwWindow.CreateInfo { Title = "layers", Size = new int2(64, 64) });
        var renderer = new Core.Renderer(window, VkFormat.D32Sfloat, VkPresentModeKHR.Fifo, RenderCore.VkUtils.ApiVersion);
        // Two 4x4 layers of one byte value each; level 1 (2x2) of each should keep that value.
        var assets = new byte[] { 40, 200 }.Select(value =>
        {
            // R8G8B8A8 at 4x4 with one level is 64 bytes per asset. Every byte is set to the same
            // value, so every channel of every texel equals it.
            var texture = GenericTexture.Defaults.Uncompressed(TextureFormat.R8G8B8A8_UNorm, new(4, 4), levels: 1);
            texture.Data.Fill(value);
            return new RenderCore.TextureAsset(texture);
        }).ToArray();
        // Level 1 is 2x2 texels of 4 bytes each, which is 16 bytes per layer; two layers make 32
        // bytes.
        var readback = renderer.Device.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "Readback",
            BufferSize = (ByteSize)32u,
            BufferUsage = VkBufferUsageFlags.TransferDst,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        using (var pool = renderer.Allocator.CreateStagingPool(renderer.GraphicsAndCompute))
        using (var layered = new RenderCore.LayeredTexture("layers", renderer, pool, assets, 2))
        {
            var commandBuffer = pool.NextCommandBuffer();
            commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
            var level1 = new VkImageSubresourceRange { AspectMask = VkImageAspectFlags.Color, BaseMipLevel = 1, LevelCount = 1, LayerCount = 2 };
            // The copy needs the image in TransferSrcOptimal. The old layout asserts that level 1
            // of both layers is in ShaderReadOnlyOptimal after construction, and the ignored
            // family indices mean no ownership change.
            commandBuffer.PipelineBarrier(VkPipelineStageFlags.FragmentShader, VkPipelineStageFlags.Transfer, default, imageMemoryBarriers: new VkImageMemoryBarrier
            {
                SrcAccessMask = VkAccessFlags.ShaderRead, DstAccessMask = VkAccessFlags.TransferRead,
                OldLayout = VkImageLayout.ShaderReadOnlyOptimal, NewLayout = VkImageLayout.TransferSrcOptimal,
                SrcQueueFamilyIndex = Vk.QueueFamilyIgnored, DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                Image = layered.Image, SubresourceRange = level1
            });
            // Buffer offset, row length and image height are left at zero, so texels are packed
            // tightly and layer 1 follows layer 0. That gives 16 bytes of 40, then 16 bytes of
            // 200.
            commandBuffer.CopyImageToBuffer(layered.Image, VkImageLayout.TransferSrcOptimal, readback.VkBuffer, new VkBufferImageCopy
            {
                ImageSubresource = new VkImageSubresourceLayers { AspectMask = VkImageAspectFlags.Color, MipLevel = 1, LayerCount = 2 },
                ImageExtent = new VkExtent3D(2, 2, 1)
            });
            commandBuffer.End();
            pool.Submit().Wait();
        }

        using (var mapped = readback.Map())
            Assert.Equal(Enumerable.Repeat((byte)40, 16).Concat(Enumerable.Repeat((byte)200, 16)), mapped.AsSpan<byte>().ToArray());
        // The buffer belongs to the renderer's device and the renderer was built on the window, so
        // they are released in that order before GLFW is shut down.
        readback.Dispose();
        renderer.Dispose();
        window.Dispose();
        Glfw.Terminate();
    }
}
