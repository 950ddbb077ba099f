/*
 * Builds one GPU image with a 2D array view that holds one layer per input texture, and records
 * its upload into a command buffer taken from the staging pool. The constructor first checks the
 * inputs and takes the largest width and height as the size of every layer. It then creates a
 * device-local RGBA8 image and moves all layers and mip levels into a transfer layout. Next it
 * copies each texture's bytes through its own staging buffer into mip 0 of its layer, moves the
 * image to a shader-read layout and, when more than one mip level is asked for, generates the
 * smaller levels. The constructor ends recording but does not submit the command buffer. Dispose
 * destroys the view and then releases the image.
 */
using Ellatix.TextureApi;
using Ellatix.TextureApi.Abstractions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;

namespace RenderCore;

/// <summary>
///  A texture that uses VK_IMAGE_VIEW_TYPE_2D_ARRAY
///  for its layout, will not extend past 2D
/// </summary> 
public class LayeredTexture : IDisposable
{
    /// <summary>
    /// Kept so that Dispose destroys the view on the same device that created it.
    /// </summary>
    private Device Device;
    public VkImage Image => _imageEx.VkImage;

    public VkImageView ImageView { get; }
    /// <summary>
    /// Owns the image and its memory; Image reads the handle from here, so it is only valid after
    /// CreateImage has run.
    /// </summary>
    private ImageEx _imageEx = default;
    /// <summary>
    /// The largest input width and height with depth 1; every layer of the image has this size.
    /// </summary>
    public VkExtent3D Extents = default;

    /// <summary>
    /// Will load all input textures as seperate layers.
    /// A smaller texture is not resized: it is copied into the top-left corner of its layer.
    /// </summary>
    public LayeredTexture(string name, Renderer renderer, StagingPool stagingPool, TextureAsset[] inTextures, int inMipLevels, bool inEnforceSameDimensions = true)
    {
        Device = renderer.Device;

        if (inMipLevels < 1) throw new ArgumentException("TextureAtlas: Mip levels must be at least 1");

        // The running maximum starts from the first texture, so an empty array fails here with an
        // IndexOutOfRangeException.
        var maxWidth = inTextures[0].Texture.Width;
        var maxHeight = inTextures[0].Texture.Height;
        foreach (var textureAsset in inTextures)
        {
            // With enforcement on, every texture must match the first one exactly. With it off,
            // the maximum grows per axis: inputs of 256x128 and 128x512 give a 256x512 image.
            if (inEnforceSameDimensions && (textureAsset.Texture.Width != maxWidth || textureAsset.Texture.Height != maxHeight))
                throw new ArgumentException("TextureAtlas: Input texture dimensions do not match");
            if (textureAsset.Texture.Depth > 1)
                throw new ArgumentException("Atlas doesn't support 3D textures yet");
            if (textureAsset.Texture.Width > maxWidth) maxWidth = textureAsset.Texture.Width;
            if (textureAsset.Texture.Height > maxHeight) maxHeight = textureAsset.Texture.Height;
        }

        var layers = inTextures.Length;
        // Covers every layer and mip level, and is shared by both barriers and the image view.
        var subResourceRange = new VkImageSubresourceRange
        {
            BaseMipLevel = 0,
            BaseArrayLayer = 0,
            AspectMask = VkImageAspectFlags.Color,
            LayerCount = layers,
            LevelCount = inMipLevels,
        };

        Extents = new VkExtent3D
        {
            Width = maxWidth,
            Height = maxHeight,
            Depth = 1,
        };

        _imageEx = renderer.Allocator.CreateImage(new ImageEx
            .CreateInfo
            {
                Name = name,
                AllocationInfo = new AllocationInfo.CreateInfo
                {
                    RequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
                },
                ImageType = VkImageType.Image2D,
                ImageFormat = VkFormat.R8G8B8A8Unorm,
                ImageExtent = Extents,
                ImageMipLevels = inMipLevels,
                ImageArrayLayers = layers,
                ImageSamples = VkSampleCountFlags.Count1,
                ImageTiling = VkImageTiling.Optimal,
                ImageUsage = VkImageUsageFlags.Sampled | VkImageUsageFlags.TransferDst | VkImageUsageFlags.TransferSrc,
                ImageInitialLayout = VkImageLayout.Undefined,
                ImageSharingMode = VkSharingMode.Exclusive,
            });

        var commandBuffer = stagingPool.NextCommandBuffer();
        commandBuffer.Begin();

        // Moving from Undefined leaves earlier contents undefined; CopyBufferToImage below needs
        // the TransferDstOptimal layout set by this barrier.
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.TopOfPipe, VkPipelineStageFlags.Transfer, default, imageMemoryBarriers: new VkImageMemoryBarrier
        {
            SrcAccessMask = VkAccessFlags.None,
            DstAccessMask = VkAccessFlags.TransferWrite,
            OldLayout = VkImageLayout.Undefined,
            NewLayout = VkImageLayout.TransferDstOptimal,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = Image,
            SubresourceRange = subResourceRange
        });


        // Layer i receives inTextures[i]; the copy extent is that texture's own size rather than
        // Extents, so a 128x128 texture in a 256x256 image fills only its corner and the rest of
        // the layer stays undefined.
        for (int i = 0; i < inTextures.Length; i++)
        {
            var textureAsset = inTextures[i];
            if (textureAsset == null) throw new ArgumentException("Texture data is empty");

            // stage texture
            var stagingBuffer = stagingPool.AddStagingBuffer(textureAsset.Texture.Data);

            // write the texture data out to the big atlas
            commandBuffer.CopyBufferToImage(stagingBuffer.VkBuffer, Image, VkImageLayout.TransferDstOptimal, new VkBufferImageCopy
            {
                ImageSubresource = new VkImageSubresourceLayers
                {
                    AspectMask = subResourceRange.AspectMask,
                    MipLevel = subResourceRange.BaseMipLevel,
                    BaseArrayLayer = i,
                    LayerCount = 1
                },
                ImageOffset = new VkOffset3D { X = 0, Y = 0, Z = 0 },
                ImageExtent = new VkExtent3D { Width = textureAsset.Texture.Width, Height = textureAsset.Texture.Height, Depth = 1 },
            });
        }

        // Makes the transfer writes visible to fragment shader reads and moves all layers and mips
        // to ShaderReadOnlyOptimal.
        commandBuffer.PipelineBarrier(VkPipelineStageFlags.Transfer, VkPipelineStageFlags.FragmentShader, default, imageMemoryBarriers: new VkImageMemoryBarrier
        {
            SrcAccessMask = VkAccessFlags.TransferWrite,
            DstAccessMask = VkAccessFlags.ShaderRead,
            OldLayout = VkImageLayout.TransferDstOptimal,
            NewLayout = VkImageLayout.ShaderReadOnlyOptimal,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = Image,
            SubresourceRange = subResourceRange
        });

        // Only mip 0 was copied; the smaller levels of every layer are blitted from it.
        if (inMipLevels > 1)
            VkUtils.GenerateMipmaps(commandBuffer, _imageEx.AllocationInfo);

        // The Image2DArray view type exposes all layers to shaders as one array texture, with the
        // same format the image was created with.
        ImageView = renderer.Device.CreateImageView(new VkImageViewCreateInfo
        {
            Image = Image,
            Format = VkFormat.R8G8B8A8Unorm,
            ViewType = VkImageViewType.Image2DArray,
            SubresourceRange = subResourceRange,
        });

        // Only ends recording; the copies take effect once this command buffer is submitted and
        // has completed.
        commandBuffer.End();
    }

    /// <summary>
    /// The view is destroyed before the image it refers to.
    /// </summary>
    public void Dispose()
    {
        Device.DestroyImageView(ImageView);
        _imageEx.Dispose();
    }
}
