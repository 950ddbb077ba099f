/*
 * Base for a game network peer: it owns a NetworkSession, passes ticking, pausing and shutdown
 * through to it, and routes outgoing game messages by running them locally, sending them to remote
 * peers, or both. Incoming packets arrive through OnPeerPacket, which deserialises them, drops two
 * kinds of messages that fail sender checks, and executes the rest. A packet that cannot be
 * deserialised shuts the whole peer down.
 */
using Ellatix.Logging;
using Ellatix.RakNetApi;
using DORDEREN.Networking.Messages;

namespace DORDEREN.Networking;

public abstract class NetworkPeer : NetworkSessionMessageHandler
{
    protected NetworkPeer()
    {
        // Passes this peer to the session, so the session receives the peer as its message
        // handler.
        Session = new NetworkSession(this);
    }
    public ClientId GameAuthorityId => Session.SessionAuthorityId;
    public ClientId ClientId => Session.ClientId;
    public bool IsActive => Session.IsActive;
    protected bool IsPaused => Session.IsPaused;
    protected NetworkSession Session { get; }


    /// <summary>
    ///     Invoked before disposing
    /// </summary>
    public event PeerShutdownDelegate? OnPeerShuttingDown;


    public delegate void PeerShutdownDelegate(NetworkPeer peer);

    public virtual void Shutdown()
    {
        // Subscribers run before the session is shut down.
        OnPeerShuttingDown?.Invoke(this);
        var ourPlayer = Players.GetClientPlayer(ClientId);
        Players.Set(ClientId, ourPlayer);
        Session.Shutdown();
    }

    public virtual void Tick()
    {
        Session.TickMessageLoop();
    }

    public void Pause()
    {
        Session.Pause();
    }

    public void Resume()
    {
        Session.Resume();
    }


    public void DispatchTo(GameMessage message, ClientId targetPeerId)
    {
        // A message aimed at this peer's own client id runs directly and is never serialised or
        // sent.
        if (ClientId == targetPeerId)
        {
            message.Execute();
            return;
        }

        // Is Remote
        Session.SendToPeer(message.Serialise(), targetPeerId);
    }

    public void DispatchToAllPlayers(GameMessage message)
    {
        if (!Authority.HasAuthority) Log.Debug("Attempt to send message to all players from a non authority. Only authority will see the message.");
        // The local copy runs only when there is a local player, but the broadcast is sent either
        // way.
        if (Players.HasLocalPlayer) message.Execute();
        Session.BroadcastToAll(message.Serialise());
    }

    public void DispatchToAllExcept(GameMessage message, ClientId excludedClientId)
    {
        // The local copy runs unless this peer is the excluded client, so passing our own ClientId
        // sends the message only to others.
        if (ClientId != excludedClientId) message.Execute();
        Session.BroadcastToAllExcept(message.Serialise(), excludedClientId);
    }

    protected internal override void OnPeerConnected(ConnectedPeer peer)
    {
    }

    protected internal override void OnPeerDisconnected(ConnectedPeer peer)
    {
    }

    protected internal sealed override unsafe void OnPeerPacket(ConnectedPeer sendingPeer, Packet* packet)
    {
        // Deserialise throws on an unknown message id or a payload that does not decode; such a
        // packet is handled as one that failed to deserialise.
        GameMessage? gameMessage;
        try
        {
            gameMessage = MessageSerialisation.Deserialise(new DecodedPacket(packet));
        }
        catch (Exception)
        {
            gameMessage = null;
        }

        if (gameMessage == null)
        {
            // The first byte of the packet data is logged as the message type.
            Log.Error(
                $"Failed to deserialise message type {packet->Data[0]} from peer {sendingPeer.ToString()}.");
            // One bad packet shuts down the whole peer, not just that packet.
            Shutdown();
            return;
        }

        // A peer may only ask to join under its own client id; a mismatched request is dropped
        // without shutting down.
        if (gameMessage is JoinGameRequestMessage joinRequest && joinRequest.RequestClientId != sendingPeer.ClientId)
        {
            Log.Error(
                $"Join request from peer {sendingPeer.ToString()} names a different client {joinRequest.RequestClientId.Value}; ignoring it.");
            return;
        }

        // Player list updates are accepted only from the game authority.
        if (gameMessage is PlayersUpdateMessage && sendingPeer.ClientId != GameAuthorityId)
        {
            Log.Error(
                $"Players update from peer {sendingPeer.ToString()}, which is not the game authority; ignoring it.");
            return;
        }

        gameMessage.Execute();
    }
}
