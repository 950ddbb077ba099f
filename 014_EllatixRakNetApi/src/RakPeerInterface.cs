/*
 * Exposes a native RakNet peer to C# as extension methods on RakPeerInstance, each bound with
 * LibraryImport to an export of the RakNetDLL library so the marshalling stubs are generated at
 * compile time. Most members forward their arguments unchanged. Where the native export wants a
 * buffer plus a count, a private Shim import takes both and a public wrapper fills the count from
 * the span's Length, so a caller cannot pass a length that disagrees with the data. Managed
 * overloads that share a name are bound to separately named exports through EntryPoint. Native
 * objects come back as raw pointers, so callers work in unsafe code and return them through the
 * matching calls.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Ellatix.RakNetApi;

public static partial class RakPeerInterface
{
    [LibraryImport("RakNetDLL")]
    public static partial void SetMaximumIncomingConnections(this RakPeerInstance instance, ushort numberAllowed);

    [LibraryImport("RakNetDLL")]
    public static partial uint GetMaximumIncomingConnections(this RakPeerInstance instance);

    [LibraryImport("RakNetDLL")]
    public static partial ushort NumberOfConnections(this RakPeerInstance instance);

    /// <summary>
    /// The C# compiler inserts the default values at each call site, so the native export always
    /// receives all four arguments explicitly.
    /// </summary>
    [LibraryImport("RakNetDLL")]
    public static partial void Shutdown(this RakPeerInstance instance, uint blockDuration, byte orderingChannel = 0, PacketPriority disconnectionNotificationPriority = PacketPriority.LowPriority);

    [LibraryImport("RakNetDLL")]
    public static partial Bool8 IsActive(this RakPeerInstance instance);

    [LibraryImport("RakNetDLL")]
    public static partial uint GetNextSendReceipt(this RakPeerInstance instance);

    [LibraryImport("RakNetDLL")]
    public static partial uint IncrementNextSendReceipt(this RakPeerInstance instance);

    /// <summary>
    /// Returns a pointer into native memory rather than a managed copy; in RakNet it is null when
    /// no packet is waiting, so check for null before dereferencing.
    /// </summary>
    [LibraryImport("RakNetDLL")]
    public static unsafe partial Packet* Receive(this RakPeerInstance instance);

    /// <summary>
    /// Counterpart to Receive: hand each packet back here on the same instance once it has been
    /// read, and do not dereference the pointer afterwards.
    /// </summary>
    [LibraryImport("RakNetDLL")]
    public static unsafe partial void DeallocatePacket(this RakPeerInstance instance, Packet* packet);

    [LibraryImport("RakNetDLL")]
    public static partial uint GetMaximumNumberOfPeers(this RakPeerInstance instance);

    [LibraryImport("RakNetDLL")]
    public static partial void CloseConnection(this RakPeerInstance instance, AddressOrGUID target, Bool8 sendDisconnectionNotification, byte orderingChannel = 0, PacketPriority disconnectionNotificationPriority = PacketPriority.LowPriority);

    [LibraryImport("RakNetDLL")]
    public static partial ConnectionState GetConnectionState(this RakPeerInstance instance, AddressOrGUID systemIdentifier);

    [LibraryImport("RakNetDLL")]
    public static partial void CancelConnectionAttempt(this RakPeerInstance instance, SystemAddress target);

    /// <summary>
    /// Returns a signed int while GetSystemAddressFromIndex and GetGUIDFromIndex take a uint, so
    /// check for a negative "not found" result before casting and passing it on.
    /// </summary>
    [LibraryImport("RakNetDLL")]
    public static partial int GetIndexFromSystemAddress(this RakPeerInstance instance, SystemAddress systemAddress);

    [LibraryImport("RakNetDLL")]
    public static partial SystemAddress GetSystemAddressFromIndex(this RakPeerInstance instance, uint index);

    [LibraryImport("RakNetDLL")]
    public static partial RakNetGUID GetGUIDFromIndex(this RakPeerInstance instance, uint index);

    [LibraryImport("RakNetDLL")]
    public static partial void ClearBanList(this RakPeerInstance instance);

    /// <summary>
    /// The IP span reaches the native side as a bare pointer with no length beside it, so the bytes
    /// themselves must mark their end, for example a UTF-8 literal ending in a zero byte. The same
    /// applies to every host or IP span below that has no length parameter.
    /// </summary>
    [LibraryImport("RakNetDLL")]
    public static unsafe partial void AddToBanList(this RakPeerInstance instance, ReadOnlySpan<byte> IP, uint milliseconds = 0);

    [LibraryImport("RakNetDLL")]
    public static unsafe partial void RemoveFromBanList(this RakPeerInstance instance, ReadOnlySpan<byte> IP);

    [LibraryImport("RakNetDLL")]
    public static unsafe partial Bool8 IsBanned(this RakPeerInstance instance, ReadOnlySpan<byte> IP);

    [LibraryImport("RakNetDLL")]
    public static partial void SetLimitIPConnectionFrequency(this RakPeerInstance instance, Bool8 b);

    [LibraryImport("RakNetDLL")]
    public static partial void Ping(this RakPeerInstance instance, SystemAddress target);

    /// <summary>
    /// Bound to the export Ping1 because the managed overload shares the name Ping with the
    /// SystemAddress form above. This form targets a host and port and reports its outcome as a
    /// Bool8.
    /// </summary>
    [LibraryImport("RakNetDLL", EntryPoint = "Ping1")]
    public static unsafe partial Bool8 Ping(this RakPeerInstance instance, ReadOnlySpan<byte> host, ushort remotePort, Bool8 onlyReplyOnAcceptingConnections, uint connectionSocketIndex = 0);

    [LibraryImport("RakNetDLL")]
    public static partial int GetAveragePing(this RakPeerInstance instance, AddressOrGUID systemIdentifier);

    [LibraryImport("RakNetDLL")]
    public static partial int GetLastPing(this RakPeerInstance instance, AddressOrGUID systemIdentifier);

    [LibraryImport("RakNetDLL")]
    public static partial int GetLowestPing(this RakPeerInstance instance, AddressOrGUID systemIdentifier);

    [LibraryImport("RakNetDLL")]
    public static partial void SetOccasionalPing(this RakPeerInstance instance, Bool8 doPing);

    [LibraryImport("RakNetDLL")]
    public static partial ulong GetClockDifferential(this RakPeerInstance instance, AddressOrGUID systemIdentifier);

    [LibraryImport("RakNetDLL")]
    public static partial SystemAddress GetInternalID(this RakPeerInstance instance, SystemAddress systemAddress, int index = 0);

    [LibraryImport("RakNetDLL")]
    public static partial void SetInternalID(this RakPeerInstance instance, SystemAddress systemAddress, int index = 0);

    [LibraryImport("RakNetDLL")]
    public static partial SystemAddress GetExternalID(this RakPeerInstance instance, SystemAddress target);

    [LibraryImport("RakNetDLL")]
    public static partial RakNetGUID GetMyGUID(this RakPeerInstance instance);

    [LibraryImport("RakNetDLL")]
    public static partial SystemAddress GetMyBoundAddress(this RakPeerInstance instance, int socketIndex = 0);

    [LibraryImport("RakNetDLL")]
    public static partial ulong Get64BitUniqueRandomNumber();

    /// <summary>
    /// The returned native string is converted by InteropStringMarshaller, named through
    /// StringMarshallingCustomType, rather than by a built-in encoding.
    /// </summary>
    [LibraryImport("RakNetDLL", StringMarshalling = StringMarshalling.Custom, StringMarshallingCustomType = typeof(Ellatix.Interop.InteropStringMarshaller))]
    public static unsafe partial string GetLocalIP(this RakPeerInstance instance, uint index);

    [LibraryImport("RakNetDLL")]
    public static unsafe partial Bool8 IsLocalIP(this RakPeerInstance instance, ReadOnlySpan<byte> ip);

    [LibraryImport("RakNetDLL")]
    public static partial RakNetGUID GetGuidFromSystemAddress(this RakPeerInstance instance, SystemAddress input);

    [LibraryImport("RakNetDLL")]
    public static partial SystemAddress GetSystemAddressFromGuid(this RakPeerInstance instance, RakNetGUID input);

    [LibraryImport("RakNetDLL")]
    public static partial void SetTimeoutTime(this RakPeerInstance instance, uint timeMS, SystemAddress target);

    [LibraryImport("RakNetDLL")]
    public static partial uint GetTimeoutTime(this RakPeerInstance instance, SystemAddress target);

    [LibraryImport("RakNetDLL")]
    public static partial int GetMTUSize(this RakPeerInstance instance, SystemAddress target);

    [LibraryImport("RakNetDLL")]
    public static partial uint GetNumberOfAddresses(this RakPeerInstance instance);

    [LibraryImport("RakNetDLL")]
    public static partial void AllowConnectionResponseIPMigration(this RakPeerInstance instance, Bool8 allow);

    [LibraryImport("RakNetDLL")]
    public static partial void SetSplitMessageProgressInterval(this RakPeerInstance instance, int interval);

    [LibraryImport("RakNetDLL")]
    public static partial int GetSplitMessageProgressInterval(this RakPeerInstance instance);

    [LibraryImport("RakNetDLL")]
    public static partial void SetUnreliableTimeout(this RakPeerInstance instance, uint timeoutMS);

    [LibraryImport("RakNetDLL")]
    public static partial void ChangeSystemAddress(this RakPeerInstance instance, RakNetGUID guid, SystemAddress systemAddress);

    [LibraryImport("RakNetDLL")]
    public static unsafe partial RakNetSocket2* GetSocket(this RakPeerInstance instance, SystemAddress target);

    [LibraryImport("RakNetDLL")]
    public static unsafe partial void SendTTL(this RakPeerInstance instance, ReadOnlySpan<byte> host, ushort remotePort, int ttl, uint connectionSocketIndex = 0);

    [LibraryImport("RakNetDLL")]
    public static partial void ApplyNetworkSimulator(this RakPeerInstance instance, float packetloss, ushort minExtraPing, ushort extraPingVariance);

    [LibraryImport("RakNetDLL")]
    public static partial void SetPerConnectionOutgoingBandwidthLimit(this RakPeerInstance instance, uint maxBitsPerSecond);

    [LibraryImport("RakNetDLL")]
    public static partial Bool8 IsNetworkSimulatorActive(this RakPeerInstance instance);

    /// <summary>
    /// The caller passes a pointer to a RakNetStatistics to fill, and the native side returns a
    /// pointer.
    /// </summary>
    [LibraryImport("RakNetDLL")]
    public static unsafe partial RakNetStatistics* GetStatistics(this RakPeerInstance instance, SystemAddress systemAddress, RakNetStatistics* rns);

    /// <summary>
    /// Bound to GetStatistics1 so it can overload the pointer form; here the connection is chosen
    /// by index and the result is written into the caller's struct through ref, with a Bool8
    /// reporting the outcome.
    /// </summary>
    [LibraryImport("RakNetDLL", EntryPoint = "GetStatistics1")]
    public static unsafe partial Bool8 GetStatistics(this RakPeerInstance instance, uint index, ref RakNetStatistics rns);

    /// <summary>
    /// The Packet is passed by ref, so the native side receives the address of the caller's struct
    /// rather than a copy of it.
    /// </summary>
    [LibraryImport("RakNetDLL")]
    public static unsafe partial void PushBackPacket(this RakPeerInstance instance, ref Packet packet, Bool8 pushAtHead);

    [LibraryImport("RakNetDLL")]
    public static partial uint GetReceiveBufferSize(this RakPeerInstance instance);

    /// <summary>
    /// Unlike the other members this is not an extension method, so it is called as
    /// RakPeerInterface.DestroyInstance(peer) rather than on the instance.
    /// </summary>
    [LibraryImport("RakNetDLL")]
    public static partial void DestroyInstance(RakPeerInstance instance);

    /// <summary>
    /// Takes the descriptor span as a pointer plus an explicit count; the public Startup below
    /// supplies the count so callers never pass it by hand.
    /// </summary>
    [LibraryImport("RakNetDLL", EntryPoint = "Startup")]
    private static unsafe partial StartupResult StartupShim(this RakPeerInstance instance, uint maxConnections, Span<SocketDescriptor> socketDescriptors, uint socketDescriptorCount, int threadPriority = -99999);
    /// <summary>
    /// Example: with a span of two SocketDescriptor values, StartupShim receives
    /// socketDescriptorCount 2. An empty span passes a count of 0.
    /// </summary>
    public static StartupResult Startup(this RakPeerInstance instance, uint maxConnections, Span<SocketDescriptor> socketDescriptors, int threadPriority = -99999)
    {
        return instance.StartupShim(maxConnections, socketDescriptors, (uint)socketDescriptors.Length, threadPriority);
    }

    /// <summary>
    /// The native export needs the password length separately because the bytes are arbitrary data,
    /// not a terminated string.
    /// </summary>
    [LibraryImport("RakNetDLL", EntryPoint = "SetIncomingPassword")]
    private static unsafe partial void SetIncomingPasswordShim(this RakPeerInstance instance, ReadOnlySpan<byte> passwordData, int passwordDataLength);
    /// <summary>
    /// An empty passwordData passes a length of 0; the span length is forwarded as an int without
    /// conversion.
    /// </summary>
    public static void SetIncomingPassword(this RakPeerInstance instance, ReadOnlySpan<byte> passwordData)
    {
        instance.SetIncomingPasswordShim(passwordData, passwordData.Length);
    }

    /// <summary>
    /// The caller supplies a raw buffer, and the length goes by ref so the native side can update
    /// it.
    /// </summary>
    [LibraryImport("RakNetDLL")]
    public static unsafe partial void GetIncomingPassword(this RakPeerInstance instance, byte* passwordData, ref int passwordDataLength);

    /// <summary>
    /// The password span and its length travel as separate arguments, while host has no length and
    /// must carry its own terminator.
    /// </summary>
    [LibraryImport("RakNetDLL", EntryPoint = "Connect")]
    private static unsafe partial ConnectionAttemptResult ConnectShim(this RakPeerInstance instance, ReadOnlySpan<byte> host, ushort remotePort, ReadOnlySpan<byte> passwordData, int passwordDataLength, PublicKey* publicKey, uint connectionSocketIndex = 0, uint sendConnectionAttemptCount = 12, uint timeBetweenSendConnectionAttemptsMS = 500, uint timeoutTime = 0);
    /// <summary>
    /// Fills passwordDataLength from passwordData.Length, so an empty span sends a length of 0. The
    /// pointer publicKey and the remaining defaults are forwarded unchanged.
    /// </summary>
    public static unsafe ConnectionAttemptResult Connect(this RakPeerInstance instance, ReadOnlySpan<byte> host, ushort remotePort, ReadOnlySpan<byte> passwordData, PublicKey* publicKey, uint connectionSocketIndex = 0, uint sendConnectionAttemptCount = 12, uint timeBetweenSendConnectionAttemptsMS = 500, uint timeoutTime = 0)
    {
        return instance.ConnectShim(host, remotePort, passwordData, passwordData.Length, publicKey, connectionSocketIndex, sendConnectionAttemptCount, timeBetweenSendConnectionAttemptsMS, timeoutTime);
    }

    /// <summary>
    /// Same shape as ConnectShim, but an existing RakNetSocket2 is passed by ref in place of a
    /// socket index.
    /// </summary>
    [LibraryImport("RakNetDLL", EntryPoint = "ConnectWithSocket")]
    private static unsafe partial ConnectionAttemptResult ConnectWithSocketShim(this RakPeerInstance instance, ReadOnlySpan<byte> host, ushort remotePort, ReadOnlySpan<byte> passwordData, int passwordDataLength, ref RakNetSocket2 socket, PublicKey* publicKey, uint sendConnectionAttemptCount = 12, uint timeBetweenSendConnectionAttemptsMS = 500, uint timeoutTime = 0);
    /// <summary>
    /// Forwards to ConnectWithSocketShim with the password length taken from the span; the socket
    /// is passed by ref, so the native side works on the caller's struct.
    /// </summary>
    public static unsafe ConnectionAttemptResult ConnectWithSocket(this RakPeerInstance instance, ReadOnlySpan<byte> host, ushort remotePort, ReadOnlySpan<byte> passwordData, ref RakNetSocket2 socket, PublicKey* publicKey, uint sendConnectionAttemptCount = 12, uint timeBetweenSendConnectionAttemptsMS = 500, uint timeoutTime = 0)
    {
        return instance.ConnectWithSocketShim(host, remotePort, passwordData, passwordData.Length, ref socket, publicKey, sendConnectionAttemptCount, timeBetweenSendConnectionAttemptsMS, timeoutTime);
    }

    /// <summary>
    /// The caller provides the SystemAddress array, with its capacity in numberOfSystems; because
    /// the count goes by ref, the native side can write a new value back into it.
    /// </summary>
    [LibraryImport("RakNetDLL")]
    public static unsafe partial Bool8 GetConnectionList(this RakPeerInstance instance, SystemAddress* remoteSystems, ref ushort numberOfSystems);

    /// <summary>
    /// Length is an int here; SetOfflinePingResponseShim below takes a uint, so each wrapper casts
    /// or passes Length to match its export.
    /// </summary>
    [LibraryImport("RakNetDLL", EntryPoint = "Send")]
    private static unsafe partial uint SendShim(this RakPeerInstance instance, ReadOnlySpan<byte> data, int length, PacketPriority priority, PacketReliability reliability, byte orderingChannel, AddressOrGUID systemIdentifier, Bool8 broadcast, uint forceReceiptNumber = 0);
    /// <summary>
    /// Example: sending a 5-byte span calls SendShim with length 5. forceReceiptNumber and every
    /// other argument pass through unchanged, and the native uint result is returned as is.
    /// </summary>
    public static uint Send(this RakPeerInstance instance, ReadOnlySpan<byte> data, PacketPriority priority, PacketReliability reliability, byte orderingChannel, AddressOrGUID systemIdentifier, Bool8 broadcast, uint forceReceiptNumber = 0)
    {
        return instance.SendShim(data, data.Length, priority, reliability, orderingChannel, systemIdentifier, broadcast, forceReceiptNumber);
    }

    /// <summary>
    /// Takes the data and its length as separate arguments; the public SendLoopback below fills the
    /// length from the span.
    /// </summary>
    [LibraryImport("RakNetDLL", EntryPoint = "SendLoopback")]
    private static unsafe partial void SendLoopbackShim(this RakPeerInstance instance, ReadOnlySpan<byte> data, int length);
    /// <summary>
    /// Forwards data.Length as the length, so the count always matches the span.
    /// </summary>
    public static void SendLoopback(this RakPeerInstance instance, ReadOnlySpan<byte> data)
    {
        instance.SendLoopbackShim(data, data.Length);
    }

    /// <summary>
    /// Unlike the other shims, the length parameter is a uint.
    /// </summary>
    [LibraryImport("RakNetDLL", EntryPoint = "SetOfflinePingResponse")]
    private static unsafe partial void SetOfflinePingResponseShim(this RakPeerInstance instance, ReadOnlySpan<byte> data, uint length);
    /// <summary>
    /// Casts Length to uint. Span lengths are never negative, so the cast cannot wrap.
    /// </summary>
    public static void SetOfflinePingResponse(this RakPeerInstance instance, ReadOnlySpan<byte> data)
    {
        instance.SetOfflinePingResponseShim(data, (uint)data.Length);
    }

    /// <summary>
    /// The native side writes a pointer into data rather than copying into a caller buffer, so the
    /// bytes stay in native memory and length reports their count.
    /// </summary>
    [LibraryImport("RakNetDLL")]
    public static unsafe partial void GetOfflinePingResponse(this RakPeerInstance instance, byte** data, ref uint length);

    /// <summary>
    /// The payload carries an explicit length, while the host span does not and must end in a
    /// terminator.
    /// </summary>
    [LibraryImport("RakNetDLL", EntryPoint = "AdvertiseSystem")]
    private static unsafe partial Bool8 AdvertiseSystemShim(this RakPeerInstance instance, ReadOnlySpan<byte> host, ushort remotePort, ReadOnlySpan<byte> data, int dataLength, uint connectionSocketIndex = 0);
    /// <summary>
    /// Fills dataLength from data.Length, so an empty payload is sent with a length of 0.
    /// </summary>
    public static Bool8 AdvertiseSystem(this RakPeerInstance instance, ReadOnlySpan<byte> host, ushort remotePort, ReadOnlySpan<byte> data, uint connectionSocketIndex = 0)
    {
        return instance.AdvertiseSystemShim(host, remotePort, data, data.Length, connectionSocketIndex);
    }
}
