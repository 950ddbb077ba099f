/*
 * Routes a message either to the network peer or, when offline, straight to its own Execute on
 * this machine, so callers use one API in both modes. Every method checks for offline first, and
 * only the online path requires an active peer.
 */
using System;

namespace DORDEREN.Networking.Messages;

/// <summary>
///     Helper methods to dispatch messages to the appropriate target.
/// </summary>
public static class Dispatch
{
    /// <summary>
    ///     Dispatches a message to the current game authority.
    /// </summary>
    public static void ToAuthority(GameMessage message)
    {
        ToSpecific(message, Authority.GameAuthorityId);
    }

    /// <summary>
    ///     Dispatches a message to a specific peer.
    /// </summary>
    public static void ToSpecific(GameMessage message, ClientId targetPeerId)
    {
        if (Network.IsOffline)
        {
            // Offline, the only reachable peer is ourselves, so any other target throws an error
            // instead of being dropped silently.
            if (targetPeerId == Authority.OurClientId)
            {
                message.Execute();
                return;
            }

            throw new InvalidOperationException($"Invalid target peer id {targetPeerId} for non-connected message dispatch");
        }

        CheckValidPeer();
        
        Network.ActivePeer.DispatchTo(message, targetPeerId);
    }

    public static void ToAllPlayers(GameMessage message)
    {
        if (Network.IsOffline)
        {
            // Offline, the local process stands in for every player, so the message runs exactly
            // once here.
            message.Execute();
            return;
        }

        CheckValidPeer();

        Network.ActivePeer.DispatchToAllPlayers(message);
    }
    
    public static void ToNonAuthority(GameMessage message)
    {
        if (Network.IsOffline)
        {
            message.Execute();
            return;
        }

        CheckValidPeer();

        Network.ActivePeer.DispatchToAllExcept(message, Authority.GameAuthorityId);
    }

    private static void CheckValidPeer()
    {
        // Thrown when the network is online but no peer has been set.
        if (Network.ActivePeer == null) throw new InvalidOperationException("Peer not initialised");
    }
}
