/*
 * Mesh renderer for instance type TInstance, exposing a glTF asset manager and a bucket system of
 * that type.
 */
using RenderCore.Systems;

namespace DORDEREN;

public interface IMeshRenderer<TInstance> : RenderCore.IMeshRenderer where TInstance : unmanaged
{
    IAssetManager<GltfPbrAssetRef> GltfAssetManager { get; }
    IMeshBucketSystem<TInstance> MeshBucketSystem { get; }
}
