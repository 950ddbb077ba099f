/*
 * Plain data holders: a shadow-casting renderable (bucket handle, radius, instance data) and the
 * four render pass descriptions used by the passes.
 */
using Ellatix.Numerics;
using RenderCore;
using RenderCore.Systems;

namespace DORDEREN;

public struct ShadowRenderable
{
    public MeshBucketHandle BucketHandle;
    public float Radius;
    public InstanceData InstanceData;
    /// <summary>
    /// Read from the translation of the instance's model matrix.
    /// </summary>
    public float3 Position => InstanceData.model.Translation; // World coordinates
}

public class PassContext
{
    public IRenderPassInfo PrePass;
    public IRenderPassInfo MainOpaquePass;
    public IRenderPassInfo TransparentPass;
    public IRenderPassInfo ShadowMapPass;
}
