using Core;

namespace DORDEREN;

/// <summary>
/// A loaded glTF model: a mesh per primitive (null where one did not load), its materials, the
/// material each mesh uses, and the skeleton of a skinned model. The meshes, materials and
/// skeleton belong to their own systems.
/// </summary>
public class GltfPbrAssetRef : LoadedAssetRef
{
    public readonly IMeshAsset?[] Meshes;
    public readonly GpuObjectAssetRef[] Materials;
    public readonly int[] MaterialIndices;
    public readonly AnimSkeletonAssetRef? Skeleton;

    public GltfPbrAssetRef(AssetName id, IMeshAsset?[] meshes, GpuObjectAssetRef[] materials, int[] materialIndices,
        AnimSkeletonAssetRef? skeleton)
    {
        Id = id;
        Meshes = meshes;
        Materials = materials;
        MaterialIndices = materialIndices;
        Skeleton = skeleton;
    }
}
