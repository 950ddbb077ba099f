/*
 * Keeps a process-wide table with at most one player per ClientId, shared by client and server
 * code and replaced wholesale by either Set overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellatix.Logging;

namespace DORDEREN.Networking;

public static class Players
{
    private static Dictionary<ClientId, PlayerInfo> _players;

    static Players() => _players = new Dictionary<ClientId, PlayerInfo>();

    public static int Count => _players.Count;
    public static bool HasPlayers => _players.Count > 0;
    /// <summary>
    /// Returns a copied list, so callers may change the table while iterating it.
    /// </summary>
    public static List<KeyValuePair<ClientId, PlayerInfo>> All => _players.ToList();

    public static void Add(PlayerInfo player, ClientId playerClientId)
    {
        // A second add for the same client id throws instead of overwriting.
        if (!_players.TryAdd(playerClientId, player))
        {
            throw new ArgumentException($"Cannot add player {player.Name} as player of client {playerClientId} twice");
        }
    }

    public static void RemoveClientPlayers(ClientId clientId)
    {
        _players.Remove(clientId);
    }

    public static bool HasLocalPlayer => _players.TryGetValue(Authority.OurClientId, out _);

    public static PlayerInfo GetClientPlayer(ClientId clientId)
    {
        // Returns null when the client has no player.
        return _players.GetValueOrDefault(clientId);
    }

    public static bool TryGetPlayer(ClientId clientId, out PlayerInfo? player)
    {
        player = _players.GetValueOrDefault(clientId);
        return player != null;
    }

    /// <summary>
    /// used for update message.
    /// </summary>
    public static void Set(List<KeyValuePair<ClientId, PlayerInfo>> newPlayerInfo)
    {
        // Replaces the table object; ToDictionary throws if the list repeats a client id.
        _players = newPlayerInfo.ToDictionary(x => x.Key, x => x.Value);
    }


    public static void Set(ClientId clientId, PlayerInfo newPlayerInfo)
    {
        // Every other entry is dropped, leaving this client as the only one.
        _players.Clear();
        _players.Add(clientId, newPlayerInfo);
    }

    public static void Clear()
    {
        _players.Clear();
    }
}
