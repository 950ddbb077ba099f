/*
 * Sends an updated player list, which Execute passes to Players.Set on the receiving side.
 */
namespace DORDEREN.Networking.Messages;

using System.Collections.Generic;
using DORDEREN;
using Ellatix.Logging;
using MemoryPack;

[MemoryPackable]
public partial class PlayersUpdateMessage : GameMessage
{
    public List<KeyValuePair<ClientId, PlayerInfo>> NewPlayerInfo;

    [MemoryPackConstructor]
    public PlayersUpdateMessage()
    {
    }

    public PlayersUpdateMessage(List<KeyValuePair<ClientId, PlayerInfo>> newPlayers)
        : base(GameMessageId.PlayerStatusChanged)
    {
        // The list reference is stored as given, not copied.
        NewPlayerInfo = newPlayers;
    }

    public override void Execute()
    {
        Players.Set(NewPlayerInfo);
    }
}
