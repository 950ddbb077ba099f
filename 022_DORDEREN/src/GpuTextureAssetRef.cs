using Core;
using Ellatix.VulkanApi;
using RenderCore;

namespace DORDEREN;

/// <summary>
/// A texture uploaded to the GPU and bound in the bindless texture library; BindlessHandle is its
/// index there and SamplerHandle the sampler shaders read it with. Disposing it unbinds and frees
/// the texture.
/// </summary>
public class GpuTextureAssetRef : LoadedAssetRef
{
    private readonly SimpleVkTexture _texture;
    private readonly IHandleManager<int> _owner;

    public GpuTextureAssetRef(AssetName inId, SimpleVkTexture inTexture, IHandleManager<int> inOwner, int inBindlessHandle, int inSamplerHandle)
    {
        Id = inId;
        _texture = inTexture;
        _owner = inOwner;
        BindlessHandle = inBindlessHandle;
        SamplerHandle = inSamplerHandle;
    }

    public int BindlessHandle { get; }

    public int SamplerHandle { get; }

    public VkImageView ImageView => _texture.ImageView;

    protected override void Destroy()
    {
        _owner.Free(BindlessHandle);
        _texture.Dispose();
    }
}
