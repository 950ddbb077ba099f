using Core;
using RenderCore.Animation;

namespace DORDEREN;

/// <summary>
/// A loaded skeleton, shared by the models and animation clips made for it.
/// </summary>
public class AnimSkeletonAssetRef : LoadedAssetRef
{
    public readonly Skeleton SkeletonData;

    public AnimSkeletonAssetRef(AssetName id, Skeleton skeleton)
    {
        Id = id;
        SkeletonData = skeleton;
    }

    protected override void Destroy() => SkeletonData.Dispose();
}
