/*
 * Reports authority and client identity from the active peer, falling back to offline defaults.
 */
namespace DORDEREN.Networking;

public static class Authority
{

    /// <summary>
    /// Offline play always counts as authoritative.
    /// </summary>
    public static bool HasAuthority => !Network.IsOnline || Network.ActivePeer.ClientId == Network.ActivePeer.GameAuthorityId;


    public static ClientId GameAuthorityId => Network.IsOnline ? Network.ActivePeer.GameAuthorityId : ClientId.Unconnected;

    public static ClientId OurClientId => Network.IsOnline ? Network.ActivePeer.ClientId : ClientId.Unconnected;

}
