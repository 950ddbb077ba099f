/*
 * Loads a glTF asset once through the renderer's asset manager and registers its meshes with the
 * renderer's mesh bucket system. On each Draw it submits one instance per stored handle, and all
 * of those instances share the single Transform. Dispose unregisters every stored handle, and a
 * caller sets Transform and Visible between draws.
 */
using System;
using Ellatix.Numerics;
using RenderCore;
using RenderCore.Systems;

namespace DORDEREN.Rendering.Sun;

public class SunMeshRenderable : IModelDrawer, IDisposable
{
    public readonly IMeshRenderer<InstanceData> MeshRenderer;

    public readonly GltfPbrAssetRef GltfAssetRef;
    /// <summary>a handle for each mesh in GltfAssetRef</summary>
    public readonly MeshBucketHandle[] MeshBucketHandles;

    public float4x4 Transform = float4x4.Identity;
    public bool Visible { get; set; } = true;

    public SunMeshRenderable(IMeshRenderer<InstanceData> renderer, Core.AssetName gltfAsset)
    {
        MeshRenderer = renderer;

        GltfAssetRef = renderer.GltfAssetManager.GetOrLoad(gltfAsset);
        MeshBucketHandles = new MeshBucketHandle[GltfAssetRef.Meshes.Length];
        for (int i = 0; i < MeshBucketHandles.Length; ++i)
        {
            // Null mesh entries are skipped, so their slot keeps the default MeshBucketHandle
            // value.
            if (GltfAssetRef.Meshes[i] is not { } asset)
            {
                continue;
            }

            MeshBucketHandles[i] = renderer.MeshBucketSystem.RegisterMesh(asset, renderer);
        }
    }

    public void Draw()
    {
        if (!Visible)
            return;
        if (MeshBucketHandles.Length == 0)
            return;

        // One InstanceData is built per call and reused for every handle, and its data vector is
        // all zeros.
        InstanceData instanceData = new()
        {
            model = Transform,
            data = new float4(0f, 0f, 0f, 0f),
        };
        var system = MeshRenderer.MeshBucketSystem;
        for (int i = 0; i < MeshBucketHandles.Length; i++)
        {
            system.DrawMeshInstance(MeshBucketHandles[i], instanceData);
        }
    }

    public void Dispose()
    {
        var system = MeshRenderer.MeshBucketSystem;
        foreach (var handle in MeshBucketHandles)
        {
            system.UnregisterMesh(handle);
        }
    }
}
