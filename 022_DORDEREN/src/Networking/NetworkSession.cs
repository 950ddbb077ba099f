/*
 * Wraps one RakNet peer instance that either hosts through StartListening or joins through
 * ConnectTo; both create the instance lazily and Shutdown disposes it and clears all state. Peers
 * are tracked in a shared connection list that is filled and emptied only by connection packets.
 * After a successful start, TickMessageLoop drains queued packets at most once per 50 ms. Each
 * packet is routed as a connect, disconnect or game message to the message handler. A host is its
 * own session authority, while a client treats the server it connected to as the authority.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ellatix.RakNetApi;
using Ellatix.RakNetApi.Abstractions;
using static Ellatix.Logging.DefaultCategory;

namespace DORDEREN.Networking;

/// <summary>
/// A network session or a game. Either a multiplayer game, a localplay game, or no game.
/// </summary>
public sealed class NetworkSession
{
    /// <summary>
    /// Filled from NewIncomingConnection, RemoteNewIncomingConnection and ConnectionRequestAccepted
    /// packets, and emptied by disconnect packets or Shutdown; a client has one slot, so the server
    /// is its only entry.
    /// </summary>
    private readonly List<ConnectedPeer> _connections;
    /// <summary>
    /// True from EnsureInitialised until Shutdown; it makes Shutdown a no-op when nothing exists
    /// and stops the packet drain once a packet has ended the session.
    /// </summary>
    private bool _isRakNetInitialised;
    private readonly NetworkSessionMessageHandler _networkSessionMessageHandler;
    /// <summary>
    /// Throttles TickMessageLoop: it is started after a successful start or connect and reset by
    /// Shutdown, so ticks return early while it reads zero.
    /// </summary>
    private readonly Stopwatch _messageLoopTimer;
    /// <summary>
    /// A new instance is created per session by EnsureInitialised and disposed by Shutdown.
    /// </summary>
    private RakPeerInstance Instance { get; set; }

    /// <summary>
    /// An enumeration that represents the result of a call to <see cref="StartListening"/>.
    /// </summary>
    public enum StartNetworkResult
    {
        Success, // The network is now hosting/connected
        SessionInProgress, // You are already hosting/connected
        FailedToConnect, // Method ConnectTo() was called but could not connect
        FailedToSend, // Something went wrong when sending data
        FailedToInitialiseNetworkSubsystem, // Something went wrong when creating the peer
        TimedOut,
        Cancelled
    }

    public IReadOnlyList<ConnectedPeer> Connections => _connections;
    public bool IsPaused { get; private set; }

    public ClientId ClientId { get; private set; }

    /// <summary>
    /// The authority that this peer expects to be fulfilling serverside messages
    /// </summary>
    public ClientId SessionAuthorityId { get; private set; }
    public bool IsActive => _isRakNetInitialised;
    public bool HasConnections => _connections.Count > 0;

    public NetworkSession(NetworkSessionMessageHandler networkSessionMessageHandler)
    {
        _networkSessionMessageHandler = networkSessionMessageHandler;
        _isRakNetInitialised = false;
        _connections = new List<ConnectedPeer>();
        _messageLoopTimer = new Stopwatch();
        IsPaused = false;
    }

    /// <summary>
    /// Starts a RakNet server listening for connections.
    /// </summary>
    /// <returns>The result of starting the server</returns>
    public StartNetworkResult StartListening(ServeOptions options)
    {
        // Reuses the instance if one is already live, so Startup runs on the existing peer.
        EnsureInitialised();
        // One IPv4 socket is bound to HostIp:Port, with the player cap as the connection limit;
        // the thread priority is 2 on Windows and 0 elsewhere.
        var result = RakPeerInterface.Startup(Instance, options.MaxNumberOfRemotePlayers,
            [new SocketDescriptor(options.HostIp, options.Port, AddressFamily.InterNetwork)], Utility.NetworkThreadPriority());

        // Shut down so a failed start (a port in use) leaves no session that blocks the next one.
        if (result != StartupResult.RaknetStarted)
        {
            Shutdown();
            return StartNetworkResult.FailedToInitialiseNetworkSubsystem;
        }

        // Startup caps total connections; this sets how many of them remote peers may open, using
        // the same cap.
        RakPeerInterface.SetMaximumIncomingConnections(Instance, options.MaxNumberOfRemotePlayers);
        _messageLoopTimer.Start();
        ClientId = ClientId.FromGuid(RakPeerInterface.GetMyGUID(Instance));
        // The host serves its own serverside messages, so it is its own authority.
        SessionAuthorityId = ClientId;

        return StartNetworkResult.Success;
    }

    /// <summary>
    /// Connects to a server that is any address and port
    /// </summary>
    /// <returns>The result of the connection attempt</returns>
    public async Task<StartNetworkResult> ConnectTo(ConnectOptions options, CancellationToken token = default)
    {
        EnsureInitialised();
        // A client needs a single connection slot, and its socket is given no fixed address or
        // port.
        var result = RakPeerInterface.Startup(Instance, 1, [new SocketDescriptor(AddressFamily.InterNetwork)], Utility.NetworkThreadPriority());
        if (result != StartupResult.RaknetStarted)
            return StartNetworkResult.FailedToInitialiseNetworkSubsystem;

        ClientId = ClientId.FromGuid(RakPeerInterface.GetMyGUID(Instance));
        ConnectionAttemptResult connectionResult;
        unsafe
        {
            connectionResult = RakPeerInterface.Connect(
            Instance,
            options.HostIpAsBytes,
            options.HostPort,
            options.PasswordAsBytes,
            default,
            0,
            options.ConnectionAttempts,
            options.AttemptDelayMs,
            options.TimeoutMillis);
        }

        // ConnectionAttemptStarted only means the request was queued; acceptance arrives later as
        // a ConnectionRequestAccepted packet.
        if (connectionResult != ConnectionAttemptResult.ConnectionAttemptStarted)
        {
            Shutdown();
            return StartNetworkResult.FailedToConnect;
        }

        try
        {
            // Returns once the accepted packet has put the server into _connections; with
            // TimeoutMillis 5000, the linked token cancels after 5 s and Task.Delay throws.
            await WaitForConnectionAccepted((int)options.TimeoutMillis, token);
        }
        catch (OperationCanceledException)
        {
            // Both timeout and caller cancellation end here and are rethrown, so the caller sees
            // an exception rather than a TimedOut or Cancelled result.
            Shutdown();
            throw;
        }

        // The only connection a client holds is the server, so index 0 is the authority.
        SessionAuthorityId = Connections[0].ClientId;
        // Starting the stopwatch only now keeps TickMessageLoop returning early while
        // WaitForConnectionAccepted is still reading packets itself.
        _messageLoopTimer.Start();
        return StartNetworkResult.Success;
    }

    public void Shutdown()
    {
        if (!_isRakNetInitialised) return;

        // Peers get up to 500 ms to be notified before the peer stops.
        RakPeerInterface.Shutdown(Instance, 500, default,
            PacketPriority.LowPriority);
        Instance.Dispose();
        _isRakNetInitialised = false;
        // Reset stops the stopwatch and zeroes it, so ticks stay idle until the next successful
        // start.
        _messageLoopTimer.Reset();
        // Cleared without calling OnPeerDisconnected, so the handler is not told about peers
        // dropped here.
        _connections.Clear();
    }

    private void EnsureInitialised()
    {
        if (_isRakNetInitialised) return;

        Instance = RakNetLibrary.CreateInstance();
        _isRakNetInitialised = true;
    }

    /// <summary>
    /// An unknown ID is logged and the message is dropped; for a known peer, the private overload
    /// throws when Send reports failure.
    /// </summary>
    public void SendToPeer(ReadOnlySpan<byte> messageData, ClientId senderId)
    {
        if (!TryGetPeer(senderId, out var peer))
        {
            Log.Error($"Could not find peer with ID {senderId}");
            return;
        }

        SendToPeer(messageData, peer);
    }

    public bool BroadcastToAll(ReadOnlySpan<byte> messageData)
    {
        // The unassigned GUID combined with broadcast true sends to every connected system; a zero
        // return from Send gives false.
        return RakPeerInterface.Send(Instance, messageData, PacketPriority.HighPriority,
            PacketReliability.ReliableOrdered, orderingChannel: 0,
            new AddressOrGUID(RakNetGUID.UNASSIGNED_RAKNET_GUID), true) != 0;
    }

    public bool BroadcastToAllExcept(ReadOnlySpan<byte> messageData, ClientId excludedClientId)
    {
        // Excluding this peer itself means nobody is excluded.
        if (ClientId == excludedClientId) return BroadcastToAll(messageData);

        if (!TryGetPeer(excludedClientId, out var excludePeer))
        {
            Log.Error($"Unknown peer to exclude {excludedClientId}");
            return false;
        }

        // With broadcast true, the address given is the one system left out.
        return RakPeerInterface.Send(Instance, messageData, PacketPriority.HighPriority,
            PacketReliability.ReliableOrdered, 0,
            excludePeer.Address,
            true) != 0;
    }

    public void TickMessageLoop()
    {
        // If the loop is called every 16 ms frame, the stopwatch reads 48 ms on the third call and
        // returns; the fourth call, at 64 ms, drains the queue.
        if (IsPaused || _messageLoopTimer.ElapsedMilliseconds < 50) return;

        ProcessAllWaitingPackets();

        // Restarting after the drain measures the next 50 ms from the end of processing.
        _messageLoopTimer.Restart();
    }

    public void Pause()
    {
        // Restart keeps the stopwatch running during the pause, so after a pause longer than 50 ms
        // the first tick after Resume drains at once.
        _messageLoopTimer.Restart();
        IsPaused = true;
    }

    public void Resume()
    {
        _messageLoopTimer.Start();
        IsPaused = false;
    }

    private void SendToPeer(ReadOnlySpan<byte> messageData, ConnectedPeer peer)
    {
        // Broadcast false sends to this peer's address only.
        var result = RakPeerInterface.Send(Instance, messageData, PacketPriority.HighPriority,
            PacketReliability.ReliableOrdered, 0,
            peer.Address,
            false) != 0;

        if (!result) throw new ArgumentException("Invalid parameters for Send");
    }

    private unsafe void PeerConnected(Packet* packet)
    {
        // The peer is recorded before the handler runs, so it already appears in Connections.
        var connectedPeer = RecordPeerConnection(packet);

        _networkSessionMessageHandler.OnPeerConnected(connectedPeer);
    }

    private unsafe ConnectedPeer RecordPeerConnection(Packet* packet)
    {
        // The peer's ClientId is derived from the packet's GUID, which is also how later lookups
        // find it.
        var connectedPeer = new ConnectedPeer(packet->Guid);
        _connections.Add(connectedPeer);

        return connectedPeer;
    }


    private unsafe void PeerDisconnected(Packet* packet)
    {
        // A disconnect for a GUID never recorded is logged and ignored.
        if (!TryGetPeer(packet->Guid, out var peer))
        {
            Log.Error($"Peer {packet->Guid} disconnected from us but they weren't a connected peer.");
            return;
        }

        // The peer is removed before the callback, so the handler sees Connections without it.
        _connections.Remove(peer);
        _networkSessionMessageHandler.OnPeerDisconnected(peer);
    }

    /// <summary>
    /// Awaits a connection to succeed within the given time limit
    /// </summary>
    private async Task WaitForConnectionAccepted(int millisecondTimeout, CancellationToken token)
    {
        // The linked source is disposed when the method returns.
        using var timeoutTokenSource = AsyncUtility.AddTimeoutTokenSource(token, millisecondTimeout);
        token = timeoutTokenSource.Token;
        while (_connections.Count < 1)
        {
            // Polls every 100 ms; when the linked token cancels, Task.Delay throws, and that is
            // the only way this loop ends without a connection.
            await Task.Delay(100, token);
            unsafe
            {
                var packet = RakPeerInterface.Receive(Instance);

                // check if this task hasn't acquired a packet
                bool broken = packet == null;
                // A null result means nothing is queued yet.
                if (broken) continue;

                // Packets go through the normal router; game messages arriving before the server
                // is recorded are dropped, because no peer matches yet.
                ProcessRakNetPacket(packet);
                RakPeerInterface.DeallocatePacket(Instance, packet);
            }
        }
    }

    private unsafe void ProcessAllWaitingPackets()
    {
        // A packet can end the session (the server leaving): nothing is received after that.
        for (var packet = RakPeerInterface.Receive(Instance); packet != null; packet = _isRakNetInitialised ? RakPeerInterface.Receive(Instance) : null)
        {
            // The packet is freed as soon as routing returns, so handlers must copy any data they
            // need to keep.
            ProcessRakNetPacket(packet);
            RakPeerInterface.DeallocatePacket(Instance, packet);
        }
    }

    private unsafe void ProcessRakNetPacket(Packet* packet)
    {
        // The first byte selects the message kind; everything outside the cases below falls to the
        // default branch.
        var messageType = (DefaultMessageIDTypes)packet->Data[0];

        switch (messageType)
        {
            // All three kinds are treated as the peer named by the packet's GUID leaving.
            case DefaultMessageIDTypes.DisconnectionNotification:
            case DefaultMessageIDTypes.ConnectionLost:
            case DefaultMessageIDTypes.RemoteDisconnectionNotification:
                {
                    PeerDisconnected(packet);
                    break;
                }
            // Only these kinds, seen when remote peers connect to us, trigger OnPeerConnected.
            case DefaultMessageIDTypes.NewIncomingConnection:
            case DefaultMessageIDTypes.RemoteNewIncomingConnection:
                {
                    PeerConnected(packet);
                    break;
                }
            case DefaultMessageIDTypes.ConnectionRequestAccepted:
                {
                    // A client records the server that accepted it without notifying the handler.
                    RecordPeerConnection(packet);
                    break;
                }

            default:
                {
                    // Game messages go to the handler with the peer that sent them.
                    if (!new DecodedPacket(packet).IsRakNetPacket && TryGetPeer(packet->Guid, out var sendingPeer))
                        _networkSessionMessageHandler.OnPeerPacket(sendingPeer, packet);
                    break;
                }
        }
    }

    private bool TryGetPeer(RakNetGUID rakNetGuid, out ConnectedPeer peer)
    {
        // A linear search returns the first peer whose ClientId matches the GUID-derived ID, or
        // null.
        peer = _connections.FirstOrDefault(a => a.ClientId == ClientId.FromGuid(rakNetGuid));
        return peer != null;
    }

    private bool TryGetPeer(ClientId peerId, out ConnectedPeer peer)
    {
        peer = _connections.FirstOrDefault(a => a.ClientId == peerId);
        return peer != null;
    }
}
