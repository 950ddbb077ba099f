/*
 * Wraps a Vulkan image together with the allocation that backs it and the allocator that owns it.
 * An image is either allocated here from an ImageEx.CreateInfo, whose flat fields are packed into
 * a VkImageCreateInfo and an allocation request, or wrapped around an existing
 * ImageAllocationInfo, in which case the allocator is taken from that allocation. Views are
 * created on the allocator's device, and Dispose hands the allocation back to the same allocator.
 * Because the type is a readonly struct, every copy refers to the same image and allocation.
 */
using Ellatix.Pointers.Extensions;
using Ellatix.Vulkan;
using static Ellatix.Vulkan.VK;
using Image = Ellatix.VulkanApi.VkImage;
using ImageCreateInfo = Ellatix.VulkanApi.VkImageCreateInfo;

namespace Ellatix.VulkanApi.Abstractions;

/// <summary>
/// Represents an image.
/// </summary>
public readonly struct ImageEx : IDisposable
{
    /// <summary>
    /// Supplies the device for new views and receives FreeAllocation in Dispose.
    /// </summary>
    private readonly IImageAllocator _allocator;

    /// <summary>
    /// The allocation info for this image, stores its full configuration.
    /// </summary>
    public readonly ImageAllocationInfo AllocationInfo;

    /// <summary>
    /// Covers every mip level and array layer with an empty aspect mask; GetFullRange supplies the
    /// aspect on each call.
    /// </summary>
    private readonly VkImageSubresourceRange _fullRange;

    public VkImage VkImage => AllocationInfo.Image;
    public VkDeviceMemory VkDeviceMemory => AllocationInfo.MemAllocationInfo.Memory;
    public VkExtent3D Extent => AllocationInfo.Extent;
    public VkFormat Format => AllocationInfo.Format;
    public int MipLevels => AllocationInfo.MipLevels;
    public int ArrayLayers => AllocationInfo.ArrayLayers;
    public nint UserHandle => AllocationInfo.AllocHandle;

    internal ImageEx(IImageAllocator allocator, CreateInfo createInfo)
    {
        _allocator = allocator;
        AllocationInfo = allocator.AllocateImage(in createInfo.Name, createInfo.ImageCreateInfo, createInfo.AllocationInfo);
        _fullRange = new VkImageSubresourceRange()
        {
            AspectMask = default,
            BaseMipLevel = 0,
            LevelCount = AllocationInfo.MipLevels,
            BaseArrayLayer = 0,
            LayerCount = AllocationInfo.ArrayLayers
        };
    }

    /// <summary>
    /// Creates an image from an allocation.
    /// </summary>
    public ImageEx(ImageAllocationInfo allocationInfo)
    {
        AllocationInfo = allocationInfo;
        _fullRange = new VkImageSubresourceRange()
        {
            AspectMask = default,
            BaseMipLevel = 0,
            LevelCount = allocationInfo.MipLevels,
            BaseArrayLayer = 0,
            LayerCount = allocationInfo.ArrayLayers
        };
        // The allocation stores its allocator as a more general type, so it is cast back here; an
        // allocation made by something that is not an IImageAllocator makes this constructor throw
        // InvalidCastException.
        _allocator = (IImageAllocator)allocationInfo.MemAllocationInfo.Allocator;
    }

    /// <summary>
    /// Creates an <see cref="ImageViewEx"/> for this image.
    /// </summary>
    public ImageViewEx CreateImageView(VkImageViewType imageViewType, VkImageSubresourceRange subresourceRange, VkAllocator allocator = null)
    {
        Device device = _allocator.GetDevice();
        var createInfo = new VkImageViewCreateInfo
        {
            Image = VkImage,
            ViewType = imageViewType,
            Format = Format,
            SubresourceRange = subresourceRange
        };
        VkImageView imageView = device.CreateImageView(ref createInfo, allocator);

        // The view keeps the VkAllocator so its Dispose destroys the view with the same allocation
        // callbacks; it also gets a copy of this struct, so disposing the view does not free the
        // image.
        return new ImageViewEx(device, this, imageView, imageViewType, subresourceRange, allocator);
    }

    public VkImageSubresourceRange GetFullRange(VkImageAspectFlags aspectMask)
    {
        // Copying the stored range leaves _fullRange unchanged; for example, a 4-level, 6-layer
        // image asked for the color aspect returns levels 0 to 3 and layers 0 to 5 with only
        // AspectMask set.
        var range = _fullRange;
        range.AspectMask = aspectMask;
        return range;
    }

    public void Dispose()
    {
        _allocator.FreeAllocation(in AllocationInfo);
    }

    /// <summary>
    /// A ref struct because it holds a ReadOnlySpan of queue family indices; fields prefixed Image
    /// feed the VkImageCreateInfo and those prefixed Alloc feed the allocation request.
    /// </summary>
    public ref struct CreateInfo
    {
        public required string Name;

        /* Image */
        public VkImageCreateFlags ImageFlags;        // = NONE
        public VkImageType ImageType;
        public VkFormat ImageFormat;
        public VkExtent3D ImageExtent;
        public int ImageMipLevels;
        public int ImageArrayLayers;
        public VkSampleCountFlags ImageSamples;
        public VkImageTiling ImageTiling;            // = OPTIMAL
        public VkImageUsageFlags ImageUsage;
        public VkSharingMode ImageSharingMode;       // = EXCLUSIVE
        public ReadOnlySpan<int> ImageQueueFamilyIndices;
        public VkImageLayout ImageInitialLayout;     // = UNDEFINED

        /* Allocation */
        public MemoryPreference AllocPreference;
        public VkMemoryPropertyFlags AllocRequiredProperties; // = NONE
        public VkMemoryPropertyFlags AllocPreferredProperties; // = NONE
        /// <summary>
        /// Acceptable values are 0 to 1 inclusive. If using VMA_ALLOCATOR_CREATE_EXT_MEMORY_PRIORITY_BIT,
        /// the higher the priority, the more likely that the allocated memory will be kept in device-local VRAM rather than demoted to system Ram,
        /// when device-local VRAM capacity is constrained.
        /// </summary>
        public float AllocPriority;

        /// <summary>
        /// Built fresh on each read; the queue family indices are passed as a pointer to the span's
        /// elements plus their count, so the result refers to memory that must stay alive while it
        /// is used.
        /// </summary>
        public unsafe ImageCreateInfo ImageCreateInfo
        {
            get => new()
            {
                ImageType = ImageType,
                ArrayLayers = ImageArrayLayers,
                Samples = ImageSamples,
                MipLevels = ImageMipLevels,
                Flags = ImageFlags,
                InitialLayout = ImageInitialLayout,
                Format = ImageFormat,
                Extent = ImageExtent,
                Tiling = ImageTiling,
                Usage = ImageUsage,
                SharingMode = ImageSharingMode,
                QueueFamilyIndices = ImageQueueFamilyIndices.AsPointer(),
                QueueFamilyIndexCount = ImageQueueFamilyIndices.Length,
            };

            set
            {
                ImageType = value.ImageType;
                ImageArrayLayers = value.ArrayLayers;
                ImageSamples = value.Samples;
                ImageMipLevels = value.MipLevels;
                ImageFlags = value.Flags;
                ImageInitialLayout = value.InitialLayout;
                ImageFormat = value.Format;
                ImageExtent = value.Extent;
                ImageTiling = value.Tiling;
                ImageUsage = value.Usage;
                ImageSharingMode = value.SharingMode;
                // Rebuilds the span over the pointer carried by the incoming struct rather than
                // copying the indices.
                ImageQueueFamilyIndices = new ReadOnlySpan<int>(value.QueueFamilyIndices, value.QueueFamilyIndexCount);
            }
        }

        public AllocationInfo.CreateInfo AllocationInfo
        {
            get => new()
            {
                Preference = AllocPreference,
                RequiredProperties = AllocRequiredProperties,
                PreferredProperties = AllocPreferredProperties,
                Priority = AllocPriority
            };
            set
            {
                AllocPreference = value.Preference;
                AllocRequiredProperties = value.RequiredProperties;
                AllocPreferredProperties = value.PreferredProperties;
                AllocPriority = value.Priority;
            }
        }
    }
}
