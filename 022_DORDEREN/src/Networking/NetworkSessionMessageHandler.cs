using Ellatix.RakNetApi;

namespace DORDEREN.Networking;

// Defines core handling for packets received while a network session is live
public abstract class NetworkSessionMessageHandler
{
    protected internal abstract void OnPeerConnected(ConnectedPeer peer);
    protected internal abstract void OnPeerDisconnected(ConnectedPeer peer);

    /// <summary>
    /// OnPeerConnected is raised only for incoming connections, never for a client's accepted
    /// server.
    /// </summary>
    protected internal abstract unsafe void OnPeerPacket(ConnectedPeer sendingPeer, Packet* packet);
}
