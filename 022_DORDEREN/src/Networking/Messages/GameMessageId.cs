using Ellatix.RakNetApi;

namespace DORDEREN.Networking.Messages;

/// <summary>The game's message IDs, numbered on from the first ID RakNet leaves to users.</summary>
public enum GameMessageId : byte
{
    FirstGameMessageId = (byte)DefaultMessageIDTypes.UserPacketEnum,
    JoinGameRequest = FirstGameMessageId,
    JoinGameResponse,
    PlayerStatusChanged,
    ChatMessage,
    FilteredChatMessage,
    ReplicatedObjects
}
