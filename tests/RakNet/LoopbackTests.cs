/*
 * Runs RakNet peers on the loopback address within one process and checks connecting, ordered
 * delivery, disconnecting and refusal. StartHost and StartClient create and start instances, and
 * FreeUdpPort picks the host's port. ReceiveUntil polls a peer, copies the packet out and frees
 * it, and requires the first packet's id to be the one awaited. Because any other packet fails the
 * test, each step waits for exactly the next message the exchange produces.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Ellatix.RakNetApi;
using Ellatix.RakNetApi.Abstractions;
using Ellatix.RakNetApi.Utility;
using Xunit;

namespace Tests.RakNet;

/// <summary>
/// Peers as the game's NetworkSession starts them: a listening host and a client, both on this
/// machine only.
/// </summary>
public unsafe class LoopbackTests
{
    /// <summary>
    /// The test's own message id, compared by ReceiveUntil with the packet's first byte.
    /// </summary>
    private const byte GameMessage = 140;

    [Fact]
    public void PeersConnectExchangeInOrderAndDisconnect()
    {
        var port = FreeUdpPort();
        using var host = StartHost(port, 4);
        using var client = StartClient();

        Assert.Equal(ConnectionAttemptResult.ConnectionAttemptStarted,
            client.Connect("127.0.0.1\0"u8, port, default, null, 0, 12, 100));
        // Each side gets its own notice, and each packet's GUID is that of the other peer.
        var accepted = ReceiveUntil(client, DefaultMessageIDTypes.ConnectionRequestAccepted);
        var incoming = ReceiveUntil(host, DefaultMessageIDTypes.NewIncomingConnection);
        Assert.Equal(host.GetMyGUID(), accepted.Guid);
        Assert.Equal(client.GetMyGUID(), incoming.Guid);

        // Client to host: one timestamped message, sent to the host's GUID.
        Span<byte> buffer = stackalloc byte[32];
        var stream = new Ellatix.RakNetApi.Utility.Stream(buffer);
        // The timestamp goes ahead of the id, so the host sees Timestamp as the first byte, and
        // the reader must take both off before the int.
        stream.WriteTimestampMessageId(1234, GameMessage);
        stream.Write<int>(42);
        Assert.NotEqual(0u, client.Send(stream.Written(), PacketPriority.HighPriority,
            PacketReliability.ReliableOrdered, 0, new AddressOrGUID(accepted.Guid), false));
        var received = ReceiveUntil(host, DefaultMessageIDTypes.Timestamp);
        Assert.Equal(client.GetMyGUID(), received.Guid);
        var read = new Ellatix.RakNetApi.Utility.Stream(received.Data);
        Assert.True(read.TryReadTimestampedMessageId(out var messageId, out var timestamp));
        Assert.Equal((GameMessage, 1234L, 42), (messageId, timestamp, read.Read<int>()));

        // Host to all: a run of messages arrives whole and in the order sent.
        for (byte i = 0; i < 50; i++)
            Assert.NotEqual(0u, host.Send([GameMessage, i], PacketPriority.HighPriority,
                PacketReliability.ReliableOrdered, 0, new AddressOrGUID(RakNetGUID.UNASSIGNED_RAKNET_GUID), true));
        // The unassigned GUID with broadcast set sends to every connected system, and
        // ReliableOrdered on channel 0 must deliver the 50 messages with i counting up.
        for (byte i = 0; i < 50; i++)
        {
            var packet = ReceiveUntil(client, (DefaultMessageIDTypes)GameMessage);
            Assert.Equal([GameMessage, i], packet.Data);
        }

        // Shutdown waits up to 500 ms, giving the disconnection notice time to reach the host.
        client.Shutdown(500);
        var gone = ReceiveUntil(host, DefaultMessageIDTypes.DisconnectionNotification);
        Assert.Equal(client.GetMyGUID(), gone.Guid);
        // Nothing can be sent to a system that left.
        Assert.Equal(0u, host.Send([GameMessage], PacketPriority.HighPriority,
            PacketReliability.ReliableOrdered, 0, new AddressOrGUID(gone.Guid), false));
        host.Shutdown(500);
    }

    [Fact]
    public void HostRefusesClientsBeyondItsIncomingLimitAndUnansweredAttemptsFail()
    {
        var port = FreeUdpPort();
        using var host = StartHost(port, 1);
        using var first = StartClient();
        using var second = StartClient();

        first.Connect("127.0.0.1\0"u8, port, default, null);
        ReceiveUntil(first, DefaultMessageIDTypes.ConnectionRequestAccepted);
        second.Connect("127.0.0.1\0"u8, port, default, null);
        // The host's single incoming slot is already taken, so the second client is told none is
        // free.
        ReceiveUntil(second, DefaultMessageIDTypes.NoFreeIncomingConnections);
        Assert.Equal(ConnectionAttemptResult.AlreadyConnectedToEndpoint, first.Connect("127.0.0.1\0"u8, port, default, null));

        host.Shutdown(0);
        second.Connect("127.0.0.1\0"u8, port, default, null, 0, 3, 20);
        // With the host shut down nothing answers, so the attempt must end in
        // ConnectionAttemptFailed within ReceiveUntil's 5 s.
        ReceiveUntil(second, DefaultMessageIDTypes.ConnectionAttemptFailed);
    }

    private static RakPeerInstance StartHost(ushort port, ushort maxIncoming)
    {
        var host = RakNetLibrary.CreateInstance();
        Assert.Equal(StartupResult.RaknetStarted,
            host.Startup(maxIncoming, [new SocketDescriptor("127.0.0.1", port, AddressFamily.InterNetwork)], 0));
        // Startup sets the total connection cap, while how many of them may be incoming is set
        // here, and the second test relies on a limit of 1.
        host.SetMaximumIncomingConnections(maxIncoming);
        return host;
    }

    private static RakPeerInstance StartClient()
    {
        var client = RakNetLibrary.CreateInstance();
        Assert.Equal(StartupResult.RaknetStarted,
            client.Startup(1, [new SocketDescriptor(AddressFamily.InterNetwork)], 0));
        return client;
    }

    private static ushort FreeUdpPort()
    {
        // Port 0 asks the system for a free port, and disposing the probe on return releases it
        // for the host to bind.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return (ushort)((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    private record Received(RakNetGUID Guid, byte[] Data);

    /// <summary>
    /// Polls until a packet with the given id comes; fails on any other packet or after 5 s.
    /// </summary>
    private static Received ReceiveUntil(RakPeerInstance peer, DefaultMessageIDTypes id)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 5000)
        {
            var packet = peer.Receive();
            if (packet == null)
            {
                // An empty queue gives null, and the short sleep keeps the wait from spinning.
                Thread.Sleep(5);
                continue;
            }
            // The data is copied before DeallocatePacket frees the memory the packet points to.
            var received = new Received(packet->Guid, new ReadOnlySpan<byte>(packet->Data, (int)packet->Length).ToArray());
            peer.DeallocatePacket(packet);
            Assert.Equal(id, (DefaultMessageIDTypes)received.Data[0]);
            return received;
        }
        throw new TimeoutException($"No {id} packet");
    }
}
