using Core;

namespace DORDEREN;

/// <summary>
/// A mesh packed into a MeshIndirectSystem's shared buffers: where its vertices and indices sit
/// there, in elements. Disposing it hands its handle back to the system.
/// </summary>
public class MeshIndirectRef : LoadedAssetRef, IMeshAsset
{
    private readonly int _handle;
    private readonly IHandleManager<int> _owner;

    public MeshIndirectRef(AssetName inId, MeshOffsetData inOffsetData, int inHandle, IHandleManager<int> inOwner)
    {
        Id = inId;
        Data = inOffsetData;
        _handle = inHandle;
        _owner = inOwner;
    }

    /// <summary>
    /// Where the mesh sits in the shared buffers, in elements.
    /// </summary>
    public MeshOffsetData Data { get; }

    public float BoundingRadius { get; init; }

    public int IndexCount => Data.IndexCount;

    public int VertexCount => Data.VertexCount;

    public int VertexOffset => Data.VertexOffset;

    public int IndexOffset => Data.IndexOffset;

    protected override void Destroy() => _owner.Free(_handle);
}
