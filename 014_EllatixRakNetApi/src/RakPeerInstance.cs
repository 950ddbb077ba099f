namespace Ellatix.RakNetApi;

/// <summary>
/// Handle of one native peer; its single pointer-sized field passes to native calls as is.
/// Disposing destroys the native peer.
/// </summary>
public readonly struct RakPeerInstance(nint impl) : IDisposable
{
    private readonly nint handle = impl;

    public void Dispose() => RakPeerInterface.DestroyInstance(this);
}
