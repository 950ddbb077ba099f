/*
 * Holds a thumbnail's GPU image and view, plus an optional serialized model transform, and
 * registers that view with the ImGui Vulkan backend when first asked. CreateImageView must run
 * before anything that reads ImageView, which includes texture registration, the implicit
 * conversions and Dispose.
 */
using System;
using System.Xml.Serialization;
using Ellatix;
using Ellatix.ImGuiApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering.Thumbnails;

public class ThumbnailReference : IDataReference
{
    [XmlIgnore]
    public ImageViewEx ImageView { get; private set; }

    [XmlIgnore]
    public ImTextureRef ImGuiImageRef { get; private set; }

    [XmlElement("ModelTransform")]
    public TransformReference ModelTransform;

    /// <summary>
    /// A missing transform counts as valid, so only a transform that is present can fail.
    /// </summary>
    public virtual bool IsValid() =>
        ModelTransform == null || ModelTransform.IsValid();

    public virtual void OnDataLoad(Mod inMod)
    {
        ModelTransform?.OnDataLoad(inMod);
    }

    public void CreateImageView(string name, Core.Renderer renderer, ImageEx.CreateInfo inCreateInfo, VkImageViewType inImageViewType, VkImageSubresourceRange inSubresourceRange)
    {
        var image = ImageExExtensions.CreateImage((IImageAllocator)renderer.Allocator, inCreateInfo);
        ImageView = image.CreateImageView(inImageViewType, inSubresourceRange);
    }

    public ImTextureRef GetOrCreateImGuiTexture(VkSampler inSampler)
    {
        // A zero id means no texture is registered yet, both at start and after
        // DestroyImGuiThumbnail resets the handle to default.
        if (ImGuiImageRef._TexID.Value == 0)
            ImGuiImageRef = ImGuiBackend.Vulkan.AddTexture(inSampler, ImageView.VkImageView, VkImageLayout.ShaderReadOnlyOptimal);
        return ImGuiImageRef;
    }

    public void DestroyImGuiThumbnail()
    {
        if (ImGuiImageRef._TexID.Value == 0)
            return;
        ImGuiBackend.Vulkan.RemoveTexture(ImGuiImageRef);
        ImGuiImageRef = default;
    }

    /// <summary>
    /// The ImGui texture is unregistered first because it refers to the view, and the view is
    /// released before the image it was made from.
    /// </summary>
    public void Dispose()
    {
        DestroyImGuiThumbnail();
        ImageView.Dispose();
        ImageView.Image.Dispose();
    }

    public static implicit operator VkImage(ThumbnailReference reference) =>
        reference.ImageView.Image.VkImage;

    public static implicit operator VkImageView(ThumbnailReference reference) =>
        reference.ImageView.VkImageView;

    public static implicit operator ImageViewEx(ThumbnailReference reference) =>
        reference.ImageView;
}
