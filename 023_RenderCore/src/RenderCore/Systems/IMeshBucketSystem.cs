using Ellatix.VulkanApi;

namespace RenderCore.Systems;

/// <summary>
///     <para>
///         Central hub for paradigmatic geometry instancing, stores the actual draw geometry and information per meshes
///         inside "buckets" which are requested by mesh's usages. NOTE: does not necessarily originate a unique bucket per
///         mesh type, will join buckets together with compatible mesh data into single (or multiple) buckets that share the
///         same index/vertex buffers, a common parameter for `vkCmdDraw`.
///     </para>
///     <para>
///         If on the CPU, should process all mesh models per frame (instancing) and then process each individually instanced
///         mesh.
///         If on the GPU, should process all mesh models per frame and process world matrices in bulk, then instance meshes.
///     </para>
/// </summary>
public interface IMeshBucketSystem
{
    /// <summary>
    /// Several meshes may share one bucket and its index/vertex buffers, so the handle identifies a
    /// bucket rather than a unique mesh.
    /// </summary>
    MeshBucketHandle RegisterMesh(IMeshDrawStorage mesh, IMeshRenderer pipelineWrapper);

    void UnregisterMesh(MeshBucketHandle handle);
}

public interface IMeshBucketSystem<TInstance> : IMeshBucketSystem where TInstance : unmanaged
{
    /// <summary>
    /// Instance data is unmanaged so it can be copied byte for byte into GPU-visible memory.
    /// </summary>
    void DrawMeshInstance(MeshBucketHandle handle, TInstance instanceData);
    /// <summary>
    /// Bulk form of DrawMeshInstance; one call queues every element of the span against the same
    /// bucket.
    /// </summary>
    void DrawMeshInstances(MeshBucketHandle handle, ReadOnlySpan<TInstance> instanceData);
}

public struct MeshBucketHandle
{
    public int BucketId;
}
