/*
 * Draws a static glTF model through the shared mesh bucket systems. The constructor loads the
 * asset and registers each non-null mesh once per pass it takes part in, keeping the returned
 * handles in arrays indexed like the asset's meshes. Draw then submits one instance per mesh on
 * each call, and Dispose hands the same handles back. The constructor, Draw and Dispose each
 * choose between the opaque and translucent prepass and main buckets from IsOpaque.
 */
using System;
using System.Collections.Generic;
using Ellatix.Numerics;
using RenderCore;
using RenderCore.Systems;

namespace DORDEREN;

public class StaticMeshRenderable : IModelDrawer, IDisposable
{
    public readonly IMeshRenderer<InstanceData> MeshMainRenderer;
    public readonly IMeshRenderer<InstanceData> MeshPrePassRenderer;
    public readonly GltfPbrAssetRef  GltfAssetRef;
    public readonly MeshBucketHandle[] MeshBucketHandles;
    public readonly MeshBucketHandle[] PrePassMeshBucketHandles;
    public readonly MeshBucketHandle[] TranslucencyMeshBucketHandles;
    public readonly MeshBucketHandle[] ShadowDepthMeshBucketHandles;
    /// <summary>
    /// Per-mesh material handle, written into InstanceData.data.X for each mesh's draw and shadow
    /// entry.
    /// </summary>
    protected readonly int[] MaterialIndices;

    public bool     Visible { get; set; } = true;
    public float4x4 Transform = float4x4.Identity;
    public bool     CastShadows = true;
    /// <summary>
    /// Draw and Dispose choose bucket systems and handle arrays from this field. It must keep the
    /// value given to the constructor, or handles would go to systems they were not registered
    /// with.
    /// </summary>
    public bool     IsOpaque    = true;

    public StaticMeshRenderable(IMeshRenderer<InstanceData> mainRenderer, Core.AssetName gltfAsset, IMeshRenderer<InstanceData> prepassRenderer = null, bool isOpaque = true)
    {
        ShadowBucketSystem<InstanceData> shadowSystem   = Program.Instance.SuperMeshRenderSystem.ShadowBucketSystem;
        MeshRenderTechnique          depthRenderer = Program.Instance.SuperMeshRenderSystem.MeshRendererStaticDepth;
        MeshBucketSystem<InstanceData>    prepassSystem = isOpaque ? Program.Instance.SuperMeshRenderSystem.OpaquePrePassBucketSystem : Program.Instance.SuperMeshRenderSystem.TranslucentPrePassBucketSystem;
        MeshBucketSystem<InstanceData>    translucencySystem = Program.Instance.SuperMeshRenderSystem.TranslucencyBucketSystem;

        MeshMainRenderer = mainRenderer;
        MeshPrePassRenderer = prepassRenderer;
        IsOpaque = isOpaque;
        GltfAssetRef = mainRenderer.GltfAssetManager.GetOrLoad(gltfAsset);
        MeshBucketHandles           = new MeshBucketHandle[GltfAssetRef.Meshes.Length];
        PrePassMeshBucketHandles    = new MeshBucketHandle[GltfAssetRef.Meshes.Length];
        ShadowDepthMeshBucketHandles = new MeshBucketHandle[GltfAssetRef.Meshes.Length];
        TranslucencyMeshBucketHandles = new MeshBucketHandle[GltfAssetRef.Meshes.Length];

        MaterialIndices              = new int[GltfAssetRef.Meshes.Length];
        // Opaque meshes go to the main renderer's own bucket system, and translucent ones go to
        // the shared translucency system, still drawn with the main renderer. Every non-null mesh
        // also gets a shadow depth handle, and it gets a prepass handle only when a prepass
        // renderer was given.
        for (int i = 0; i < MeshBucketHandles.Length; i++)
        {
            IMeshAsset mesh = GltfAssetRef.Meshes[i];
            if (mesh == null) continue;

            if (IsOpaque) MeshBucketHandles[i] = mainRenderer.MeshBucketSystem.RegisterMesh(mesh, mainRenderer);
            if (prepassRenderer != null) PrePassMeshBucketHandles[i] = prepassSystem.RegisterMesh(mesh, prepassRenderer);
            ShadowDepthMeshBucketHandles[i] = shadowSystem.RegisterMesh(mesh, depthRenderer);
            if (!IsOpaque) TranslucencyMeshBucketHandles[i] = translucencySystem.RegisterMesh(mesh, mainRenderer);
            // MaterialIndices maps mesh i to a glTF material index, and that material's Handle is
            // stored.
            MaterialIndices[i]  = GltfAssetRef.Materials[GltfAssetRef.MaterialIndices[i]].Handle;
        }
    }

    public void Draw()
    {
        if (!Visible) return;
        if (MeshBucketHandles.Length == 0) return;

        // data.Z is fixed at 1, and data.X is overwritten with each mesh's material handle in the
        // loops below.
        InstanceData instanceData = new()
        {
            model = Transform,
            data = new float4(0, 0, 1f, 0)
        };
        IMeshBucketSystem<InstanceData> mainSystem = MeshMainRenderer.MeshBucketSystem;
        MeshBucketSystem<InstanceData> prepassSystem = IsOpaque ? Program.Instance.SuperMeshRenderSystem.OpaquePrePassBucketSystem : Program.Instance.SuperMeshRenderSystem.TranslucentPrePassBucketSystem;
        MeshBucketSystem<InstanceData> translucencySystem = Program.Instance.SuperMeshRenderSystem.TranslucencyBucketSystem;
        for (int i = 0; i < MeshBucketHandles.Length; i++)
        {
            instanceData.data.X = MaterialIndices[i];
            if (IsOpaque) mainSystem.DrawMeshInstance(MeshBucketHandles[i], instanceData);
            if (MeshPrePassRenderer != null) prepassSystem.DrawMeshInstance(PrePassMeshBucketHandles[i], instanceData);
            if (!IsOpaque) translucencySystem.DrawMeshInstance(TranslucencyMeshBucketHandles[i], instanceData);
        }

        // Shadow casting does not draw directly: it appends one ShadowRenderable per mesh to the
        // shared pool on every call, and nothing here removes them.
        if (CastShadows)
        {
            List<ShadowRenderable> shadowPool = Program.Instance.SuperMeshRenderSystem.ShadowRenderablePool;
            // The longest basis-vector length gives a conservative uniform scale. For a transform
            // scaling by (2, 3, 1) and a mesh bounding radius of 0.5, the cull radius is 1.5; a
            // null mesh falls back to a radius of 2.
            float longestScale = float.Max(Transform.X.XYZ.Length(), float.Max(Transform.Y.XYZ.Length(), Transform.Z.XYZ.Length()));
            for (int i = 0; i < MeshBucketHandles.Length; i++)
            {
                instanceData.data.X = MaterialIndices[i];
                IMeshAsset mesh = GltfAssetRef.Meshes[i];
                float cullRadius = (mesh?.BoundingRadius ?? 2f) * longestScale;
                shadowPool.Add(new ShadowRenderable()
                {
                    Radius = cullRadius,
                    BucketHandle = ShadowDepthMeshBucketHandles[i],
                    InstanceData = instanceData
                });
            }
        }
    }

    public void Dispose()
    {
        IMeshBucketSystem<InstanceData> mainSystem = MeshMainRenderer.MeshBucketSystem;
        MeshBucketSystem<InstanceData> prepassSystem = IsOpaque ? Program.Instance.SuperMeshRenderSystem.OpaquePrePassBucketSystem : Program.Instance.SuperMeshRenderSystem.TranslucentPrePassBucketSystem;
        MeshBucketSystem<InstanceData> translucencySystem = Program.Instance.SuperMeshRenderSystem.TranslucencyBucketSystem;
        ShadowBucketSystem<InstanceData> shadowSystem = Program.Instance.SuperMeshRenderSystem.ShadowBucketSystem;
        // Each handle array goes back to the system it was registered with, picked again from
        // IsOpaque.
        foreach (MeshBucketHandle handle in MeshBucketHandles)
            mainSystem.UnregisterMesh(handle);
        foreach (MeshBucketHandle handle in PrePassMeshBucketHandles)
            prepassSystem.UnregisterMesh(handle);
        foreach (MeshBucketHandle handle in TranslucencyMeshBucketHandles)
            translucencySystem.UnregisterMesh(handle);
        // Null mesh slots were never registered for shadows, so they are skipped here.
        for (int i = 0; i < ShadowDepthMeshBucketHandles.Length; i++)
            if (GltfAssetRef.Meshes[i] != null) shadowSystem.UnregisterMesh(ShadowDepthMeshBucketHandles[i]);
    }
}
