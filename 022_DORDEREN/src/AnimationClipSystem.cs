using System.Collections.Generic;
using System.IO;
using Core;
using Ellatix.GltfApi;
using RenderCore.Gltf;

namespace DORDEREN;

/// <summary>
/// Loads animation clips by glTF id. A clip's channels are bound to bones through the rig its own
/// file carries, which orders bones as the skeleton's file does; the skeleton is the one the glTF
/// names, or the file's own.
/// </summary>
public class AnimationClipSystem(AnimSkeletonSystem skeletons) : AssetManager<AnimationAssetRef>
{
    protected override AnimationAssetRef CreateAsset(AssetName name)
    {
        using var loader = new GltfLoader(AnimSkeletonSystem.AnimationSourcePath(name));
        var mappedNodes = new Dictionary<Node, int>();
        using var rig = loader.ExtractSkeleton(mappedNodes) ?? throw new InvalidDataException($"{name} has no skeleton");
        var clip = GltfUtils.ExtractAnimation(loader, mappedNodes) ?? throw new InvalidDataException($"{name} has no animation");

        ModLibrary.TryGet<Gltf2Reference>(name.ToString(), out var gltf);
        var skeletonName = gltf?.Get().Skeleton is { } skeletonRef ? new AssetName(skeletonRef.Id) : name;
        return new AnimationAssetRef(name, clip, skeletons.GetOrLoad(skeletonName));
    }
}
