/*
 * Ties one skinned glTF asset instance to the renderer's mesh bucket systems and drives its
 * skeleton each frame. The constructor registers each non-null mesh with the main and depth-shadow
 * bucket systems, and with the pre-pass and raytraced ones when those apply, keeping the returned
 * handles per mesh index. OverrideMaterial swaps a mesh's main registration, and Dispose
 * unregisters the handles still held. UpdateAnimation builds the pose, runs the anim processors
 * and fills this instance's skinning matrices. Draw then submits instance data carrying the
 * material handle and the skinning slot taken by the last UpdateAnimation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.Collections;
using RenderCore;
using RenderCore.Animation;
using RenderCore.Systems;

namespace DORDEREN;

public class AnimatedRenderable : IDisposable, IModelDrawer, IGuiEditable, IAnimatedRenderable
{
    public readonly ISkinnedMeshRenderer<InstanceData> MeshMainRenderer;
    public readonly IMeshRenderer<InstanceData>? MeshPrePassRenderer;
    public readonly GltfPbrAssetRef GltfAssetRef;
    /// <summary>
    /// The handle arrays are indexed by mesh index in GltfAssetRef.Meshes, and entries for null
    /// meshes stay default.
    /// </summary>
    public readonly MeshBucketHandle[] MeshBucketHandles;
    public readonly MeshBucketHandle[] PrePassMeshBucketHandles;
    public readonly MeshBucketHandle[] DepthMeshBucketHandles;
    /// <summary>
    /// This array is empty unless the main renderer is the skinned PBR renderer, and Draw and
    /// OverrideMaterial use its length as the on/off test.
    /// </summary>
    public readonly MeshBucketHandle[] RaytracedMeshBucketHandles;
    /// <summary>
    /// For each mesh this holds the Handle of its material, which is written into instance data X
    /// before each draw.
    /// </summary>
    protected readonly int[] MaterialIndices;
    /// <summary>
    /// An entry becomes non-null once OverrideMaterial has run for that mesh, and it tells later
    /// unregister calls which bucket system owns the main and raytraced handles.
    /// </summary>
    private readonly IMeshRenderer<InstanceData>?[] _overrideRenderers;
    /// <summary>
    /// These meshes have already had their pre-pass registration dropped, so Draw and Dispose leave
    /// their pre-pass handle alone.
    /// </summary>
    private readonly HashSet<int> _prePassRemovedIndices = new();
    public bool Visible { get; set; } = true;
    /// <summary>
    /// Only the editor checkbox sets this, and Draw submits nothing while it is true.
    /// </summary>
    public bool Invisible { get; protected set; } = false;
    public float4x4 Transform = float4x4.Identity;
    public bool CastShadows = true;
    public NativeList<int> ShadowIgnoreIndicies = new();
    protected BoneAnimRuntime RuntimeAnim;
    public bool IsAnimationBlending => RuntimeAnim.IsBlending;
    /// <summary>
    /// This scratch pose buffer is reused across frames and only grows when the bone count exceeds
    /// its length.
    /// </summary>
    private TransformTRS[]? _processedPose;
    /// <summary>
    /// Starting at MaxValue makes the first UpdateAnimation see a different frame number, so the
    /// pose gets built.
    /// </summary>
    private ulong _lastPoseUpdateFrameNumber = ulong.MaxValue;

    public int AnimationIndex;

    public Skeleton Skeleton;

    public AnimatedRenderable(ISkinnedMeshRenderer<InstanceData> mainRenderer, GltfPbrAssetRef gltfAsset, float4x4 transform,
        GpuObjectAssetRef[]? customMaterials = null, ISkinnedMeshRenderer<InstanceData>? prepassRenderer = null)
    {
        var shadowBucketSystem = Program.Instance.SuperMeshRenderSystem.ShadowBucketSystem;
        var depthRenderPath = Program.Instance.SuperMeshRenderSystem.MeshRendererSkinnedDepth;
        var opaquePrePassBucketSystem = Program.Instance.SuperMeshRenderSystem.OpaquePrePassBucketSystem;

        Transform = transform;
        MeshMainRenderer = mainRenderer;
        MeshPrePassRenderer = prepassRenderer;
        GltfAssetRef = gltfAsset;
        MeshBucketHandles = new MeshBucketHandle[GltfAssetRef.Meshes.Length];
        PrePassMeshBucketHandles = new MeshBucketHandle[GltfAssetRef.Meshes.Length];
        DepthMeshBucketHandles = new MeshBucketHandle[GltfAssetRef.Meshes.Length];
        // Raytraced copies are only made for the standard skinned PBR renderer, and its raytraced
        // twin handles them.
        var raytracedRender = mainRenderer == Program.Instance.SuperMeshRenderSystem.MeshRendererSkinnedPbr
            ? Program.Instance.SuperMeshRenderSystem.MeshRendererSkinnedPbrRaytraced : null;
        RaytracedMeshBucketHandles = raytracedRender is null ? [] : new MeshBucketHandle[GltfAssetRef.Meshes.Length];
        MaterialIndices = new int[GltfAssetRef.Meshes.Length];
        _overrideRenderers = new IMeshRenderer<InstanceData>?[GltfAssetRef.Meshes.Length];

        // Without custom materials the asset's own list is used, and either list is indexed by the
        // asset's per-mesh material index.
        var customMaterialsPropagated = customMaterials ?? GltfAssetRef.Materials;

        for (var i = 0; i < MeshBucketHandles.Length; i++)
        {
            if (GltfAssetRef.Meshes[i] is not { } meshAsset) continue;
            MeshBucketHandles[i] =
                mainRenderer.MeshBucketSystem.RegisterMesh(meshAsset, mainRenderer);
            if (raytracedRender != null)
                RaytracedMeshBucketHandles[i] = mainRenderer.MeshBucketSystem.RegisterMesh(meshAsset, raytracedRender);
            if (MeshPrePassRenderer != null)
                PrePassMeshBucketHandles[i] = opaquePrePassBucketSystem.RegisterMesh(meshAsset, MeshPrePassRenderer);
            DepthMeshBucketHandles[i] = shadowBucketSystem.RegisterMesh(meshAsset, depthRenderPath);
            // For example, if mesh i uses asset material 3, the Handle of entry 3 of the chosen
            // list is stored at i.
            MaterialIndices[i] = customMaterialsPropagated[GltfAssetRef.MaterialIndices[i]]!.Handle;
        }

        // An asset without skeleton data throws ArgumentNullException here.
        Skeleton = GltfAssetRef.Skeleton?.SkeletonData ?? throw new System.ArgumentNullException(nameof(GltfAssetRef));
        RuntimeAnim = new BoneAnimRuntime(Skeleton);
    }

    public void SetAnimation(IAnimation animation, float blend = 0.2f) => RuntimeAnim.SetAnimation(animation, blend);

    public void PlayAnimation(IAnimation animation, float blend = 0.2f) => RuntimeAnim.PlayAnimation(animation, blend);

    public List<IAnimProcessor> AnimProcessors = new(5);
    public float Priority = 5f;
    public bool ShouldUpdate = true;

    public void UpdateAnimation(double dt)
    {
        if (!ShouldUpdate) return;

        var boneCount = Skeleton.BoneCount;
        // A skinning slot is taken on every call, even a repeat within one frame, and its index
        // goes into AnimationIndex. Draw then puts it into instance data Y, so Draw reads whatever
        // slot the latest call took.
        var allModelBoneMatrices = MeshMainRenderer.AllocateSkinningMatrices(boneCount, out AnimationIndex);

        // The clip update, the processors' local pass and the skeleton transforms run at most once
        // per Program.FrameNumber. The UpdateSkeleton pass and the matrix fill below run on every
        // call.
        if (Program.FrameNumber != _lastPoseUpdateFrameNumber)
        {
            _lastPoseUpdateFrameNumber = Program.FrameNumber;

            // When frozen, time stops advancing, but the current pose is still copied, processed
            // and skinned.
            if (!FreezeAnimation)
                RuntimeAnim.Update((float)dt);
            
            if (_processedPose == null || _processedPose.Length < boneCount)
                _processedPose = new TransformTRS[boneCount];

            var localPose = _processedPose.AsSpan(0, boneCount);
            // Copying keeps RuntimeAnim's own transforms untouched while the processors edit
            // localPose.
            RuntimeAnim.Transforms.AsSpan().CopyTo(localPose);

            // Processors run in list order, and each one sees the pose left by the one before;
            // those with ShouldUpdate false are skipped.
            foreach (var animProcessor in AnimProcessors)
            {
                if (!animProcessor.ShouldUpdate)
                    continue;
                
                animProcessor.UpdateLocalPose(Transform, Skeleton, localPose, (float)dt);
            }

            // Local transforms must be set before world transforms are derived from them.
            Skeleton.UpdateLocalTransforms(localPose);
            Skeleton.UpdateWorldTransforms();
        }

        // This second pass works on the world transforms computed above, so processors can adjust
        // bones after the hierarchy is resolved.
        foreach (var animProcessor in AnimProcessors)
        {
            if (!animProcessor.ShouldUpdate)
                continue;
            
            animProcessor.UpdateSkeleton(Transform, Skeleton, (float)dt);
        }

        
        // Each skinning matrix is the bone's inverse bind pose times its current world transform.
        // A skeleton without an inverse bind pose throws.
        var invBindSpan = (Skeleton.InverseBindPose ?? throw new System.Exception("No inv bind pose")).AsSpan();
        var wtSpan = Skeleton.WorldTransformList.AsSpan();
        for (var i = 0; i < boneCount; i++)
            allModelBoneMatrices[i] = invBindSpan[i] * wtSpan[i];
    }

    public bool FreezeAnimation = false;

    public void Draw()
    {
        // Nothing is submitted when there are no meshes or the editor has marked the instance
        // invisible.
        if (MeshBucketHandles.Length == 0 || Invisible) return;

        // data holds the material handle in X, the skinning slot in Y and an SSAO flag in Z. X and
        // Z are rewritten per mesh below.
        InstanceData instanceData = new() { model = Transform, data = new float4(0, AnimationIndex, 1, 0) };
        var bucketSystem = MeshMainRenderer.MeshBucketSystem;
        var prePassBucketSystem = Program.Instance.SuperMeshRenderSystem.OpaquePrePassBucketSystem;

        // Raytraced handles replace the main ones only when all of these hold: they exist,
        // raytracing is active, and the main viewport is being rendered in IVA mode.
        var isRaytracedViewport = RaytracedMeshBucketHandles.Length != 0 &&
                                  Program.Instance.IsRaytracingActive && Program.RenderedViewport == Program.MainViewport &&
                                  Program.MainViewport.Mode == CameraMode.IVA;

        for (var i = 0; i < MeshBucketHandles.Length; i++)
        {
            instanceData.data.X = MaterialIndices[i];
            // Meshes listed in SsaoIgnoreMeshIndices get 0 in Z, and all others get 1.
            instanceData.data.Z = SsaoIgnoreMeshIndices.Contains(i) ? 0.0f : 1.0f;

            bucketSystem.DrawMeshInstance(
                isRaytracedViewport
                    ? RaytracedMeshBucketHandles[i]
                    : MeshBucketHandles[i], instanceData);

            // A pre-pass draw needs a pre-pass renderer and a mesh whose pre-pass registration
            // OverrideMaterial has not removed.
            if (MeshPrePassRenderer != null && !_prePassRemovedIndices.Contains(i))
                prePassBucketSystem.DrawMeshInstance(PrePassMeshBucketHandles[i], instanceData);
        }

        if (!CastShadows)
            return;

        var shadowRenderables = Program.Instance.SuperMeshRenderSystem.ShadowRenderablePool;
        // The largest axis length of Transform serves as a uniform scale bound for shadow radii.
        // For example, axis lengths 2, 1 and 1 give 2, so a mesh radius of 0.5 becomes 1.0.
        var absScale = float.Max(Transform.X.XYZ.Length(),
            float.Max(Transform.Y.XYZ.Length(), Transform.Z.XYZ.Length()));
        for (var i = 0; i < MeshBucketHandles.Length; i++)
        {
            // This skips meshes excluded by OverrideMaterial with castShadows false, or added to
            // the list directly.
            if (ShadowIgnoreIndicies.Contains(i))
                continue;
        
            instanceData.data.X = MaterialIndices[i];
            // A null mesh falls back to a radius of 2.0 before scaling.
            shadowRenderables.Add(new ShadowRenderable
            {
                Radius = (GltfAssetRef.Meshes[i]?.BoundingRadius ?? 2.0f) * absScale,
                BucketHandle = DepthMeshBucketHandles[i],
                InstanceData = instanceData
            });
        }
    }

    public NativeList<int> SsaoIgnoreMeshIndices = new();
    
    public void OverrideMaterial(int meshIndex, IMeshRenderer<InstanceData> renderer, bool castShadows,
        bool includeInPrePass = true)
    {
        // The old main handle is unregistered from the bucket system that made it: the previous
        // override renderer's if there is one, otherwise the main renderer's.
        var mainBucketSys = _overrideRenderers[meshIndex]?.MeshBucketSystem ?? MeshMainRenderer.MeshBucketSystem;
        mainBucketSys.UnregisterMesh(MeshBucketHandles[meshIndex]);
        MeshBucketHandles[meshIndex] = renderer.MeshBucketSystem.RegisterMesh(
            GltfAssetRef.Meshes[meshIndex], renderer);

        // The raytraced slot is re-registered with the same override renderer as the main slot.
        if (RaytracedMeshBucketHandles.Length != 0)
        {
            mainBucketSys.UnregisterMesh(RaytracedMeshBucketHandles[meshIndex]);
            RaytracedMeshBucketHandles[meshIndex] = renderer.MeshBucketSystem.RegisterMesh(
                GltfAssetRef.Meshes[meshIndex], renderer);
        }

        _overrideRenderers[meshIndex] = renderer;

        // Shadow exclusion is only ever added here, and a later override never removes it.
        if (!castShadows)
            ShadowIgnoreIndicies.Add(meshIndex);

        // Pre-pass removal happens once per mesh, so a repeat call with includeInPrePass false
        // returns here.
        if (includeInPrePass || _prePassRemovedIndices.Contains(meshIndex))
            return;
        var prepassBucketSys = Program.Instance.SuperMeshRenderSystem.OpaquePrePassBucketSystem;
        prepassBucketSys.UnregisterMesh(PrePassMeshBucketHandles[meshIndex]);
        _prePassRemovedIndices.Add(meshIndex);
    }

    public float3 GetBonePosition(int boneIdx)
    {
        // Indices at or past BoneCount return zero instead of throwing.
        if (Skeleton.BoneCount <= boneIdx)
            return float3.Zero;
        // The world transform gives a model-space translation, and Transform carries it into scene
        // space.
        var modelPosition = Skeleton.WorldTransformList[boneIdx].Translation;
        return float3.Transform(modelPosition, Transform);
    }

    /// <summary>
    /// This returns the bone's model-space translation without applying the instance Transform.
    /// </summary>
    public float3 GetBoneLocalPosition(int boneIdx)
    {
        if (Skeleton.BoneCount <= boneIdx)
            return float3.Zero;
        return Skeleton.WorldTransformList[boneIdx].Translation;
    }

    public float4x4 GetBoneTransform(int boneIdx)
    {
        // Indices at or past BoneCount return identity.
        if (Skeleton.BoneCount <= boneIdx)
            return float4x4.Identity;
        // This composes the bone's model-space transform with the instance transform.
        return Skeleton.WorldTransformList[boneIdx] * Transform;
    }

    /// <summary>
    /// These are the basis rows of Transform, and they include its scale, so they are not unit
    /// length on a scaled instance.
    /// </summary>
    public float3 Right => Transform.X.XYZ;
    public float3 Up => Transform.Y.XYZ;
    public float3 Forward => Transform.Z.XYZ;

    public void OnEditGui()
    {
        ImGui.Text($"Actor {GltfAssetRef.Id}. Bones: {Skeleton.BoneCount}");

        // Rotation has no input field, so the decomposed rotation is reapplied unchanged when the
        // matrix is rebuilt.
        float4x4.Decompose(Transform, out var scale, out var rot, out var translation);

        var changed = false;
        changed |= ImGui.InputFloat3("Translation", ref translation);
        changed |= ImGui.InputFloat3("Scale", ref scale);

        // The checkbox edits visibility, which is the inverse of Invisible.
        var wasVisible = !Invisible;
        changed |= ImGui.Checkbox("Visible", ref wasVisible);

        if (changed)
        {
            Invisible = !wasVisible;
            // The matrix is rebuilt as scale, then rotation, then translation.
            Transform = float4x4.CreateScale(scale);
            Transform *= float4x4.CreateFromQuaternion(rot);
            Transform *= float4x4.CreateTranslation(translation);
        }
    }

    public void Dispose()
    {
        // Each main handle is unregistered from the override renderer's bucket system if its mesh
        // was overridden, and from the main one otherwise.
        var mainBucketSys = MeshMainRenderer.MeshBucketSystem;
        var prePassBucketSys = Program.Instance.SuperMeshRenderSystem.OpaquePrePassBucketSystem;

        for (var i = 0; i < MeshBucketHandles.Length; i++)
        {
            (_overrideRenderers[i]?.MeshBucketSystem ?? mainBucketSys).UnregisterMesh(MeshBucketHandles[i]);
        }

        // The raytraced and depth loops skip null meshes, and the pre-pass loop skips meshes whose
        // pre-pass handle OverrideMaterial already removed.
        for (var i = 0; i < RaytracedMeshBucketHandles.Length; i++)
        {
            if (GltfAssetRef.Meshes[i] is not { } _) continue;
            (_overrideRenderers[i]?.MeshBucketSystem ?? mainBucketSys).UnregisterMesh(RaytracedMeshBucketHandles[i]);
        }

        for (var i = 0; i < PrePassMeshBucketHandles.Length; i++)
        {
            if (_prePassRemovedIndices.Contains(i)) continue;
            prePassBucketSys.UnregisterMesh(PrePassMeshBucketHandles[i]);
        }

        var shadowBucketSys = Program.Instance.SuperMeshRenderSystem.ShadowBucketSystem;
        for (var i = 0; i < DepthMeshBucketHandles.Length; i++)
        {
            if (GltfAssetRef.Meshes[i] is not { } _) continue;
            shadowBucketSys.UnregisterMesh(DepthMeshBucketHandles[i]);
        }
    }

    /// <summary>
    /// These explicit interface members expose the public fields as read-only properties.
    /// </summary>
    int IAnimatedRenderable.AnimationIndex => AnimationIndex;
    GltfPbrAssetRef IAnimatedRenderable.GltfAssetRef => GltfAssetRef;
    float4x4 IRenderable.Transform => Transform;
}
