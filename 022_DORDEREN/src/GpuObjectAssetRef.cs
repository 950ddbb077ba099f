using Core;

namespace DORDEREN;

/// <summary>
/// One object stored in a GpuObjectSystem's buffer; Handle is its element index there, which
/// shaders use to find it. Disposing it frees the slot.
/// </summary>
public class GpuObjectAssetRef : LoadedAssetRef
{
    private readonly IHandleManager<int> _owner;

    public GpuObjectAssetRef(AssetName inId, IHandleManager<int> inOwner, int inHandle)
    {
        Id = inId;
        _owner = inOwner;
        Handle = inHandle;
    }

    public int Handle { get; }

    protected override void Destroy() => _owner.Free(Handle);
}
