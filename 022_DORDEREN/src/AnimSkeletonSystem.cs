using System;
using System.IO;
using Core;
using Ellatix.GltfApi;
using RenderCore.Gltf;

namespace DORDEREN;

/// <summary>
/// Loads skeletons by the id of the glTF model that holds them; every animation and skinned mesh
/// of that model shares the one loaded.
/// </summary>
public class AnimSkeletonSystem : AssetManager<AnimSkeletonAssetRef>
{
    protected override AnimSkeletonAssetRef CreateAsset(AssetName name)
    {
        using var loader = new GltfLoader(AnimationSourcePath(name));
        var skeleton = loader.ExtractSkeleton(null) ?? throw new InvalidDataException($"{name} has no skeleton");
        return new AnimSkeletonAssetRef(name, skeleton);
    }

    /// <summary>
    /// The file of a glTF id from the mod library.
    /// </summary>
    internal static string AnimationSourcePath(AssetName name)
    {
        if (!ModLibrary.TryGet<Gltf2Reference>(name.ToString(), out var gltf) || gltf == null)
        {
            throw new ArgumentException($"ID {name} is not a valid {nameof(Gltf2Reference)}");
        }

        return gltf.Get().Source.ModPath;
    }
}
