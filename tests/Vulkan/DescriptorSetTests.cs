using Ellatix;
using Ellatix.VulkanApi;
using RenderCore.Pipelines;
using VkDescriptorType = Vortice.Vulkan.VkDescriptorType;
using VkImageLayout = Vortice.Vulkan.VkImageLayout;
using Xunit;

namespace Tests.Vulkan;

/// <summary>
/// The writes a pipeline's descriptor set is made with, as the renderer's rebuild sets its bindings
/// again on the buffers and views it made anew.
/// </summary>
public class DescriptorSetTests
{
    [Fact]
    public unsafe void ABindingSetAgainIsWrittenOnlyWithWhatItWasSetToLastAndArrayElementsStay()
    {
        var pipeline = new SimpleComputePipeline(null!);
        pipeline.SetBuffer(1, new VkBuffer(1), (ByteSize)16u, default, VkDescriptorType.StorageBuffer);
        pipeline.SetTexture(7, new VkImageView(7), default, VkDescriptorType.StorageImage, VkImageLayout.General);
        pipeline.SetBuffer(2, new VkBuffer(2), (ByteSize)16u, default, VkDescriptorType.StorageBuffer);
        pipeline.SetBuffer(1, new VkBuffer(11), (ByteSize)16u, default, VkDescriptorType.StorageBuffer);
        pipeline.SetTexture(7, new VkImageView(17), default, VkDescriptorType.StorageImage, VkImageLayout.General);
        // One binding's four array elements, a write each, as the CACAO depth pass adds its mips.
        for (var i = 0; i < 4; i++)
            pipeline.DescriptorSetCreator.AddTexture(2000, new VkImageView(20 + i), default, VkDescriptorType.StorageImage, VkImageLayout.General);

        var writes = pipeline.DescriptorSetCreator.Writes.AsSpan().ToArray();
        Assert.Equal([2, 1, 7, 2000, 2000, 2000, 2000], writes.Select(write => write.DstBinding));
        Assert.Equal(11, writes[1].BufferInfo->Buffer.VkHandle);
        Assert.Equal(17, writes[2].ImageInfo->ImageView.VkHandle);
        for (var i = 0; i < 4; i++)
            Assert.Equal(20 + i, writes[3 + i].ImageInfo->ImageView.VkHandle);
        pipeline.DescriptorSetCreator.Dispose();
    }
}
