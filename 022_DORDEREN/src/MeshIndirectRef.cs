using Core;

namespace DORDEREN;

/// <summary>
/// A mesh packed into a MeshIndirectSystem's shared buffers: where its vertices and indices sit
/// there, in elements. Disposing it hands its handle back to the system.
/// </summary>
public class MeshIndirectRef : LoadedAssetRef, IMeshAsset
{
    private readonly MeshOffsetData _offsetData;
    private readonly int _handle;
    private readonly IHandleManager<int> _owner;

    public MeshIndirectRef(AssetName inId, MeshOffsetData inOffsetData, int inHandle, IHandleManager<int> inOwner)
    {
        Id = inId;
        _offsetData = inOffsetData;
        _handle = inHandle;
        _owner = inOwner;
    }

    public float BoundingRadius { get; init; }

    public int IndexCount => _offsetData.IndexCount;

    public int VertexCount => _offsetData.VertexCount;

    public int VertexOffset => _offsetData.VertexOffset;

    public int IndexOffset => _offsetData.IndexOffset;

    protected override void Destroy() => _owner.Free(_handle);
}
