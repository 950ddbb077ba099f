/*
 * Runs the game host: starts listening, admits every join request by registering the player and
 * replying with the current universe and player list. Once someone has joined, Tick sends a
 * replication message to non-authority peers about every 50 ms. The join handler is a static event
 * subscription added in Start and removed in Shutdown.
 */
using System.Diagnostics;
using System.Linq;
using Ellatix.Logging;
using DORDEREN.Networking.Messages;

namespace DORDEREN.Networking;

public class NetworkServer : NetworkPeer
{
    private readonly Stopwatch _replicationTimer;

    public NetworkServer()
    {
        _replicationTimer = new Stopwatch();
    }

    public NetworkSession.StartNetworkResult Start(ServeOptions options, PlayerInfo? hostPlayer = null)
    {
        var listenResult = Session.StartListening(options);
        if (listenResult != NetworkSession.StartNetworkResult.Success)
            return listenResult;

        // Set clears the player list first, so the host player becomes its only entry.
        if (hostPlayer != null)
            Players.Set(ClientId, hostPlayer);

        JoinGameRequestMessage.OnJoinGameRequest += JoinGameRequested;
        return NetworkSession.StartNetworkResult.Success;
    }

    private void JoinGameRequested(JoinGameRequestMessage message)
    {
        Log.Debug($"Join request received from {message.PlayerInfo.Name} {message.RequestClientId}");

        var universeData = UniverseData.Create();
        var responseMessage =
            new JoinGameResponseMessage(true, "Welcome to the game " + message.PlayerInfo.Name, universeData);

        // Throws if this client id already has a player, before any response is sent.
        Players.Add(message.PlayerInfo, message.RequestClientId);
        responseMessage.Players = Players.All.ToList();
        Dispatch.ToSpecific(responseMessage, message.RequestClientId);
        Dispatch.ToAllPlayers(new PlayersUpdateMessage(Players.All.ToList()));
        // Starting an already running stopwatch has no effect, so later joins don't reset the
        // interval.
        _replicationTimer.Start();
    }

    public override void Tick()
    {
        if (IsPaused) return;
        base.Tick();
        if (!Players.HasPlayers) return;
        
        // For example, at 53 ms elapsed the state is replicated and the timer restarts from zero.
        if (_replicationTimer.ElapsedMilliseconds >= 50)
        {
            ReplicateState();
            _replicationTimer.Restart();
        }
    }

    public override void Shutdown()
    {
        JoinGameRequestMessage.OnJoinGameRequest -= JoinGameRequested;
        base.Shutdown();
        _replicationTimer.Reset();
    }

    protected internal override void OnPeerDisconnected(ConnectedPeer peer)
    {
        
        base.OnPeerDisconnected(peer);
        Log.Info($"Player '{Players.GetClientPlayer(peer.ClientId)?.Name}' left the game");
        Players.RemoveClientPlayers(peer.ClientId);
        Network.ActivePeer.DispatchToAllPlayers(new PlayersUpdateMessage(Players.All.ToList()));
    }


    private void ReplicateState()
    {
        var replicateMessage = new ReplicationMessage();
        Dispatch.ToNonAuthority(replicateMessage);
    }
}
