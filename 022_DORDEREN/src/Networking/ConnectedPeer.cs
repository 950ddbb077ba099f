/*
 * Wraps a connected remote peer's GUID, exposing it both as an address for sending and as a
 * ClientId taken from its G value; two peers are equal exactly when their ClientIds are equal.
 */
using System;
using System.Net.Sockets;
using Ellatix.RakNetApi;

namespace DORDEREN.Networking;

public class ConnectedPeer
{
    public ConnectedPeer(RakNetGUID guid)
    {
        Address = new AddressOrGUID(guid);
        ClientId = new ClientId(guid.G);
    }
    public AddressOrGUID Address { get; }

    public ClientId ClientId { get; }

    public override string ToString()
    {
        return $"ClientId:{ClientId.Value}";
    }

    public static bool operator ==(ConnectedPeer? left, ConnectedPeer? right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(ConnectedPeer? left, ConnectedPeer? right)
    {
        return !Equals(left, right);
    }

    protected bool Equals(ConnectedPeer other)
    {
        return ClientId.Equals(other.ClientId);
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Requires the exact same runtime type, so a subclass instance never equals a plain
        // ConnectedPeer even with the same ClientId.
        if (obj.GetType() != GetType()) return false;
        return Equals((ConnectedPeer)obj);
    }

    public override int GetHashCode()
    {
        return ClientId.GetHashCode();
    }
}
