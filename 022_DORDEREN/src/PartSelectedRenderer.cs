/*
 * Tints the offscreen scene colour wherever an 8-bit selection mask is set, using a compute pass
 * that gets the hover highlight colour as a push constant. Build creates the two storage-image set
 * layouts, their one-set pools and the pipeline layout, then the pipeline, the mask with its set,
 * and the scene colour's set. Rebuild recreates the pipeline, the mask and the colour set but
 * keeps the layouts, pools and sets. The mask takes its size from the renderer extent when it is
 * built, so Rebuild is what brings it in line with a new extent. Each frame, ClearColorImage
 * zeroes the mask between barriers, the fragment stage writes into it, and Run then barriers both
 * images and dispatches over the renderer extent.
 */
using CommunityToolkit.HighPerformance;
using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;

namespace DORDEREN;

// This class combines the offscreen ColorImage with a selection mask image,
// using a compute shader to tint all the pixels of the selected part with the highlight color.
public static class PartSelectedRenderer
{
    /// <summary>
    /// Layout of set 0 in PipelineLayout: one storage image, the mask.
    /// </summary>
    public static DescriptorSetLayoutEx SelectedTextureDescriptorSetLayout;
    /// <summary>
    /// Layout of set 1 in PipelineLayout: one storage image, the scene colour.
    /// </summary>
    public static DescriptorSetLayoutEx TargetTexturesDescriptorSetLayout;
    public static VkPipelineLayout PipelineLayout;
    public static VkPipeline Pipeline;
    /// <summary>
    /// Single-channel mask at the renderer extent. BuildImage moves it to General layout once, and
    /// every later barrier and descriptor here keeps it in General.
    /// </summary>
    public static ImageEx SelectedImage;
    public static ImageViewEx SelectedImageView;
    /// <summary>
    /// Sized for exactly one set holding one storage image. The set is never freed on its own; it
    /// goes when the pool is destroyed in Dispose.
    /// </summary>
    public static DescriptorPoolEx SelectedImageDescriptorPool;
    /// <summary>
    /// Allocated once in Build. BuildImage rewrites it to point at each newly built view, so
    /// Rebuild needs no new allocation.
    /// </summary>
    public static VkDescriptorSet SelectedImageDescriptorSet;
    public static DescriptorPoolEx TargetTexturesDescriptorPool;
    public static VkDescriptorSet TargetTexturesDescriptorSet;

    /// <summary>
    /// Whether the main viewport's part models were composed this frame with a selected part
    /// (PartModelModule.ComputeStateBitFlags sets it); the mask is cleared, drawn into and applied
    /// only then.
    /// </summary>
    public static bool AnySelected;

    /// <summary>
    /// The selection mask's and the scene colour's storage-image layouts with one set each, the
    /// compute layout over both with the highlight colour pushed, then the pipeline, the mask and
    /// the scene colour's set on the offscreen target's colour.
    /// </summary>
    public static void Build()
    {
        var device = Program.GetRenderer().Device;
        // One binding struct serves both layouts. Its stage flags also expose the binding to
        // fragment shaders, not just to this compute pipeline.
        VkDescriptorSetLayoutBinding binding = new() { Binding = 0, DescriptorType = VkDescriptorType.StorageImage, DescriptorCount = 1, StageFlags = VkShaderStageFlags.Fragment | VkShaderStageFlags.Compute };
        SelectedTextureDescriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = new(ref binding) });
        TargetTexturesDescriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = new(ref binding) });
        // One pool-size entry is reused for both pools, so each pool can hand out a single
        // storage-image descriptor.
        VkDescriptorPoolSize poolSize = new() { Type = VkDescriptorType.StorageImage, DescriptorCount = 1 };
        SelectedImageDescriptorPool = device.CreateDescriptorPool(new() { MaxSets = 1, PoolSizes = new(ref poolSize) });
        TargetTexturesDescriptorPool = device.CreateDescriptorPool(new() { MaxSets = 1, PoolSizes = new(ref poolSize) });
        SelectedImageDescriptorSet = device.AllocateDescriptorSet(SelectedImageDescriptorPool, SelectedTextureDescriptorSetLayout);
        TargetTexturesDescriptorSet = device.AllocateDescriptorSet(TargetTexturesDescriptorPool, TargetTexturesDescriptorSetLayout);
        // The range starts at offset 0 and is sized to one float3, which matches the RGB bytes Run
        // pushes.
        VkPushConstantRange range = new() { StageFlags = VkShaderStageFlags.Compute, Size = (ByteSize32)ByteSize.Of<float3>() };
        // Set order matters: Run binds from first set 0 with the mask first and the scene colour
        // second, so the mask lands in set 0 and the colour in set 1.
        PipelineLayout = device.CreatePipelineLayout([SelectedTextureDescriptorSetLayout, TargetTexturesDescriptorSetLayout], [range]);
        // The order of these calls is required. The pipeline needs PipelineLayout, BuildImage
        // writes the set allocated above, and the last call reads Program.OffscreenTarget, which
        // must already exist.
        BuildPipeline();
        BuildImage();
        WriteTargetDescriptorSet();
    }

    public static unsafe void BuildPipeline()
    {
        Core.Renderer renderer = Program.GetRenderer();
        // The compute shader module and its stage come from the mod library, looked up under this
        // name.
        var shader = ModLibrary.Get<ShaderReference>("SelectedComp");

        var shaderStageInfo = new VkPipelineShaderStageCreateInfo()
        {
            Name = "main"u8.AsPointer(),
            Module = shader.Shader.Value,
            Stage = shader.Stage,
        };

        var computePipelineInfo = new VkComputePipelineCreateInfo()
        {
            Layout = PipelineLayout,
            Stage = shaderStageInfo,
        };

        ReadOnlySpan<VkComputePipelineCreateInfo> computePipelineCreateInfos = [computePipelineInfo];
        VkPipeline[] computePipelines = new VkPipeline[1];

        // Creates a single pipeline with no pipeline cache and no custom allocator; the one result
        // is kept in Pipeline.
        renderer.Device.CreateComputePipelines(default, computePipelineCreateInfos, null, computePipelines);

        Pipeline = computePipelines[0];
    }

    public static unsafe void BuildImage()
    {
        Core.Renderer renderer = Program.GetRenderer();

        static unsafe VkExtent3D GetExtent()
        {
            Core.Renderer renderer = Program.GetRenderer();
            // A 2D image still needs a depth of 1.
            return new VkExtent3D { Width = renderer.Extent.Width, Height = renderer.Extent.Height, Depth = 1 };
        }

        ImageEx.CreateInfo imageCreateInfo = new()
        {
            Name = "Part Selected Renderer Image",
            AllocationInfo = new Ellatix.VulkanApi.Abstractions.AllocationInfo.CreateInfo
            {
                RequiredProperties = VkMemoryPropertyFlags.DeviceLocal
            },
            ImageArrayLayers = 1,
            ImageInitialLayout = VkImageLayout.Undefined,
            ImageType = VkImageType.Image2D,
            ImageExtent = GetExtent(),
            ImageUsage = VkImageUsageFlags.TransferDst | VkImageUsageFlags.Sampled | VkImageUsageFlags.Storage,
            ImageFormat = VkFormat.R8Unorm,
            ImageMipLevels = 1,
            ImageSamples = VkSampleCountFlags.Count1,
            ImageSharingMode = VkSharingMode.Exclusive,
            ImageTiling = VkImageTiling.Optimal,
        };

        SelectedImage = renderer.Allocator.CreateImage(imageCreateInfo);

        VkImageSubresourceRange subresourceRange = new()
        {
            AspectMask = VkImageAspectFlags.Color,
            BaseArrayLayer = 0,
            LayerCount = 1,
            BaseMipLevel = 0,
            LevelCount = 1
        };

        SelectedImageView = SelectedImage.CreateImageView(VkImageViewType.Image2D, subresourceRange);


        // Transition image layouts.
        {
            // Use a one-time command buffer to submit the initial layout transition.
            VkCommandPoolCreateInfo poolInfo = new VkCommandPoolCreateInfo()
            {
                Flags = VkCommandPoolCreateFlags.None,
                QueueFamilyIndex = renderer.Graphics.Family,
            };

            // The pool is on the graphics family because the command buffer is submitted to the
            // Graphics queue below.
            var commandPool = renderer.Device.CreateCommandPool(poolInfo);

            VkCommandBufferAllocateInfo allocateInfo = new()
            {
                CommandPool = commandPool,
                Level = VkCommandBufferLevel.Primary
            };

            var commandBuffer = renderer.Device.AllocateCommandBuffer(allocateInfo);
            commandBuffer.Begin();
            
            // GENERAL layout means we can read and write from compute.
            commandBuffer.PipelineBarrier(VkPipelineStageFlags.FragmentShader, VkPipelineStageFlags.FragmentShader, 0, ReadOnlySpan<VkMemoryBarrier>.Empty, ReadOnlySpan<VkBufferMemoryBarrier>.Empty,
                new VkImageMemoryBarrier
                {
                    SrcAccessMask = 0,
                    DstAccessMask = 0,
                    OldLayout = VkImageLayout.Undefined,
                    NewLayout = VkImageLayout.General,
                    SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
                    Image = SelectedImageView.Image.VkImage,
                    SubresourceRange = subresourceRange,
                }
            );

            commandBuffer.End();

            // The fence starts unsignaled and is not waited on here. It is handed to Program's
            // post-load list together with the pool, which cannot be destroyed while its buffer
            // may still be executing.
            var fence = renderer.Device.CreateFence(0, null);
            renderer.Graphics.Submit(default, default, new Span<CommandBuffer>(ref commandBuffer), default, fence);

            // The post-load lists are shared, so adding to them is done inside the mutex scope.
            using (Program.Instance.PostLoadMutex.EnterScope())
            {
                Program.Instance.PostLoadFences.Add(fence);
                Program.Instance.PostLoadCommandPools.Add(commandPool);
            }
        }

        // The layout must match the General layout the transition above sets. A storage image
        // takes no sampler.
        VkDescriptorImageInfo imageInfo = new()
        {
            ImageLayout = VkImageLayout.General,
            ImageView = SelectedImageView.VkImageView,
            Sampler = default,
        };

        var writeDescriptorSet = new VkWriteDescriptorSet()
        {
            DescriptorType = VkDescriptorType.StorageImage,
            DstBinding = 0,
            DescriptorCount = 1,
            DstSet = SelectedImageDescriptorSet,
            ImageInfo = &imageInfo
        };

        renderer.Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(writeDescriptorSet), default);
    }

    public static unsafe void Rebuild()
    {
        Core.Renderer renderer = Program.GetRenderer();

        // Only the pipeline is recreated. PipelineLayout and the set layouts it depends on stay
        // valid.
        renderer.Device.DestroyPipeline(Pipeline);

        BuildPipeline();

        // The view is disposed before the image it was made from. BuildImage then replaces both
        // and repoints SelectedImageDescriptorSet.
        SelectedImageView.Dispose();
        SelectedImage.Dispose();

        BuildImage();

        // The offscreen target must be rebuilt before this runs.
        WriteTargetDescriptorSet();
    }

    /// <summary>Points the scene colour's set at the offscreen target's current ColorImage view.</summary>
    private static unsafe void WriteTargetDescriptorSet()
    {
        // This must be called again whenever the ColorImage view changes, because the set keeps
        // the old view until it is rewritten.
        Core.Renderer renderer = Program.GetRenderer();
        VkDescriptorImageInfo imageInfo = new()
        {
            ImageLayout = VkImageLayout.General,
            ImageView = Program.OffscreenTarget.ColorImage.ImageView,
            Sampler = default,
        };

        var writeDescriptorSet = new VkWriteDescriptorSet()
        {
            DescriptorType = VkDescriptorType.StorageImage,
            DstBinding = 0,
            DescriptorCount = 1,
            DstSet = TargetTexturesDescriptorSet,
            ImageInfo = &imageInfo
        };

        renderer.Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(writeDescriptorSet), default);
    }

    public static void Dispose()
    {
        Core.Renderer renderer = Program.GetRenderer();

        // Textures.
        renderer.Device.DestroyDescriptorPool(TargetTexturesDescriptorPool);
        renderer.Device.DestroyDescriptorPool(SelectedImageDescriptorPool);
        SelectedImageView.Dispose();
        SelectedImage.Dispose();

        // Compute.
        renderer.Device.DestroyPipeline(Pipeline);
        // The pipeline is destroyed before the layout it was created with, and the layout before
        // the set layouts it references.
        renderer.Device.DestroyPipelineLayout(PipelineLayout);
        renderer.Device.DestroyDescriptorSetLayout(TargetTexturesDescriptorSetLayout);
        renderer.Device.DestroyDescriptorSetLayout(SelectedTextureDescriptorSetLayout);
    }

    public static void Run(CommandBuffer commandBuffer)
    {
        // The using declaration keeps the profiler region open until the end of the method, so it
        // covers the barriers and the dispatch.
        using var _ = commandBuffer.TagRegion(Profiler.GpuTag.PartSelected);

        Core.Renderer renderer = Program.GetRenderer();

        // Manually transition target image layout
        {
            // The stack buffer holds exactly the two barriers added below.
            var barriers = new BarrierBatch(stackalloc VkImageMemoryBarrier2[2]);

            // The scene colour gets a preset storage read/write barrier from
            // ImageBarrierInfo.Presets before the shader reads and writes it.
            barriers.Add(Program.OffscreenTarget.ColorImage, ImageBarrierInfo.Presets.StorageReadWriteC);

            // After rendering the part the fragment shader writes must be visible to the compute reads.
            barriers.Add(new VkImageMemoryBarrier2
            {
                SrcStageMask = VkPipelineStageFlags2.FragmentShader,
                SrcAccessMask = VkAccessFlags2.ShaderWrite,

                DstStageMask = VkPipelineStageFlags2.ComputeShader,
                DstAccessMask = VkAccessFlags2.ShaderRead,

                OldLayout = VkImageLayout.General,
                NewLayout = VkImageLayout.General,

                SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Vk.QueueFamilyIgnored,

                Image = SelectedImageView.Image.VkImage,
                SubresourceRange = new VkImageSubresourceRange
                {
                    AspectMask = VkImageAspectFlags.Color,
                    BaseArrayLayer = 0,
                    LayerCount = 1,
                    BaseMipLevel = 0,
                    LevelCount = 1
                }
            });

            // The batch is submitted before the pipeline is bound, so both barriers come ahead of
            // the dispatch in the command buffer.
            barriers.SubmitAndFlush(commandBuffer);
        }

        // The dispatch is sized from the renderer extent, the same extent BuildImage gave the
        // mask.
        int width = renderer.Extent.Width;
        int height = renderer.Extent.Height;

        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, Pipeline);
        commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Compute, PipelineLayout, 0, [SelectedImageDescriptorSet, TargetTexturesDescriptorSet]);
        // The highlight colour's alpha is dropped: only its three RGB floats are pushed, as bytes,
        // at offset 0 to fill the float3 range.
        commandBuffer.PushConstants(PipelineLayout, VkShaderStageFlags.Compute, 0, GameSettings.Current.Interface.MouseHoverHighlightColor.ToFloat4().RGB.AsSpan().AsBytes());

        // The extent and a group edge of 8 go to GetComputeThreadGroups; its X and Y counts are
        // dispatched with a Z of 1.
        int2 groups = Utils.GetComputeThreadGroups(new(width, height), 8);
        commandBuffer.Dispatch(groups.X, groups.Y, 1);
    }


    public static unsafe void ClearColorImage(CommandBuffer commandBuffer)
    {
        using var _ = commandBuffer.TagRegion(Profiler.GpuTag.PartSelectedClear);

        VkImageSubresourceRange subresourceRange = new VkImageSubresourceRange
        {
            AspectMask = VkImageAspectFlags.Color,
            BaseArrayLayer = 0,
            LayerCount = 1,
            BaseMipLevel = 0,
            LevelCount = 1
        };

        // The source access covers the previous clear's transfer write and any shader reads and
        // writes of the mask from the fragment or compute stages. The layout stays General on both
        // sides.
        VkImageMemoryBarrier clearBeginBarrier = new VkImageMemoryBarrier
        {
            SrcAccessMask = VkAccessFlags.TransferWrite | VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead,
            DstAccessMask = VkAccessFlags.TransferWrite,
            OldLayout = VkImageLayout.General,
            NewLayout = VkImageLayout.General,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = SelectedImageView.Image.VkImage,
            SubresourceRange = subresourceRange,
        };

        // The clear waits on fragment, compute and transfer work recorded earlier.
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.FragmentShader | VkPipelineStageFlags.ComputeShader | VkPipelineStageFlags.Transfer, 
            VkPipelineStageFlags.Transfer, 
            0,
            ReadOnlySpan<VkMemoryBarrier>.Empty,
            ReadOnlySpan<VkBufferMemoryBarrier>.Empty,
            clearBeginBarrier
        );

        // Zero means "not selected", so the fragment pass can mark only the selected part's
        // pixels. The R8 image keeps only the red component.
        VkClearColorValue clearValue = new VkClearColorValue
        {
            Float32 = float4.Rgb(0f, 0f, 0f)
        };
        // The clear runs in General layout, which Vulkan accepts as a destination for clearing a
        // colour image.
        commandBuffer.ClearColorImage(SelectedImageView.Image.VkImage, VkImageLayout.General, &clearValue, new ReadOnlySpan<VkImageSubresourceRange>(subresourceRange));

        // Makes the cleared values visible to the shader reads and writes that follow.
        VkImageMemoryBarrier clearEndBarrier = new VkImageMemoryBarrier
        {
            SrcAccessMask = VkAccessFlags.TransferWrite,
            DstAccessMask = VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite,
            OldLayout = VkImageLayout.General,
            NewLayout = VkImageLayout.General,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = SelectedImageView.Image.VkImage,
            SubresourceRange = subresourceRange,
        };

        // The destination is only the fragment stage, where the mask is drawn into. Run's own
        // barrier then orders the compute read after those fragment writes.
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.FragmentShader, 0, 
            ReadOnlySpan<VkMemoryBarrier>.Empty,
            ReadOnlySpan<VkBufferMemoryBarrier>.Empty,
            clearEndBarrier
        );
    }
}
