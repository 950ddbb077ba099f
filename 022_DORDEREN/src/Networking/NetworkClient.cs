/*
 * Joins a game as a client: connects the session, sends a join request to the game authority and
 * polls a status field until the response handler changes it. On acceptance the handler loads the
 * player list and universe state from the response. On denial, send failure, cancellation or
 * timeout the client shuts down. A disconnect of the authority also shuts the client down.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ellatix.Logging;
using DORDEREN.Networking.Messages;

namespace DORDEREN.Networking;

public class NetworkClient : NetworkPeer
{
    private NetStatus _netStatus;

    public async Task<NetworkSession.StartNetworkResult> JoinGame(ConnectOptions options, PlayerInfo playerInfo,
        CancellationToken token = default)
    {
        var connectResult = await Session.ConnectTo(options, token);

        // Any connect failure is returned as is, and the join request is never sent.
        if (connectResult != NetworkSession.StartNetworkResult.Success) return connectResult;

        return await JoinGame(playerInfo, options.TimeoutMillis, token);
    }


    public override void Shutdown()
    {
        base.Shutdown();
        _netStatus = NetStatus.NotInGame;
    }


    public override void Tick()
    {
        // While paused, the session's message loop is not ticked at all.
        if (IsPaused) return;
        base.Tick();
    }

    protected internal override void OnPeerDisconnected(ConnectedPeer peer)
    {
        base.OnPeerDisconnected(peer);
        // Only the loss of the game authority ends the client's session; other peers leaving are
        // ignored here.
        if (!IsGameServer(peer.ClientId)) return;
        Log.Info($"Server/Host shutting down");
        Shutdown();
    }

    private async Task<NetworkSession.StartNetworkResult> JoinGame(PlayerInfo playerInfo, uint millisecondTimeout,
        CancellationToken token)
    {
        var waitTokenSource = AsyncUtility.AddTimeoutTokenSource(token, (int)millisecondTimeout);
        var waitToken = waitTokenSource.Token;
        try
        {
            _netStatus = NetStatus.JoiningGame;
            // Subscribed only while the join is pending; the finally block removes it so a later
            // response can't change the status.
            JoinGameResponseMessage.MessageExecutionHandler += ExecuteJoinGameResponse;
            try
            {
                Session.SendToPeer(new JoinGameRequestMessage(playerInfo, ClientId).Serialise(), GameAuthorityId);
            }
            catch (Exception exception)
            {
                Log.Error(exception.Message);
                Shutdown();
                return NetworkSession.StartNetworkResult.FailedToSend;
            }

            // Checks every 100 ms; Task.Delay throws OperationCanceledException once the wait
            // token is cancelled, which ends the loop.
            while (_netStatus == NetStatus.JoiningGame)
            {
                await Task.Delay(100, waitToken);
            }

            // A denied response calls Shutdown, which sets NotInGame, so the loop ends and this
            // yields FailedToConnect.
            return _netStatus == NetStatus.InGame
                ? NetworkSession.StartNetworkResult.Success
                : NetworkSession.StartNetworkResult.FailedToConnect;
        }
        catch (OperationCanceledException)
        {
            Shutdown();
            _netStatus = NetStatus.NotInGame;
            // If the caller's token was not cancelled, the cancellation came from the added
            // timeout.
            return token.IsCancellationRequested ? NetworkSession.StartNetworkResult.Cancelled : NetworkSession.StartNetworkResult.TimedOut;
        }
        catch (Exception otherE)
        {
            Shutdown();
            _netStatus = NetStatus.NotInGame;
            Log.Error(otherE.Message);
            return NetworkSession.StartNetworkResult.FailedToConnect;
        }
        finally
        {
            JoinGameResponseMessage.MessageExecutionHandler -= ExecuteJoinGameResponse;
        }
    }


    private void ExecuteJoinGameResponse(JoinGameResponseMessage message)
    {
        if (!message.Accepted)
        {
            Log.Info($"Join game denied: {message.Message}");
            Shutdown();
            return;
        }

        Players.Set(message.Players);
        Universe.DeserializeSave(message.UniverseData);
        _netStatus = NetStatus.InGame;
    }

    private bool IsGameServer(ClientId clientId) => clientId == GameAuthorityId;

    private enum NetStatus
    {
        NotInGame = 0,
        JoiningGame = 1,
        InGame = 2
    }
}
