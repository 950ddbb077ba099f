/*
 * Carries a chat line from a client to the game authority. The authority prefixes the line with
 * the sender's player name and broadcasts the result to every player as a DisplayChatMessage.
 */
using MemoryPack;

namespace DORDEREN.Networking.Messages;

/// <summary>
///     Represents the message sent from a client to the authoritative game host to chat to other players.
/// </summary>
[MemoryPackable]
public partial class ChatRequestMessage : GameMessage
{
    /// <summary>
    ///     Gets the listed message that is being sent to others.
    /// </summary>
    [BrotliStringFormatter] public string Message;

    /// <summary>
    ///     Gets the client that's making the request.
    /// </summary>
    public ClientId RequesterClientId;

    /// <summary>
    ///     Initialises a new instance of the <see cref="ChatRequestMessage" /> class.
    /// </summary>
    [MemoryPackConstructor]
    protected ChatRequestMessage()
    {
    }

    /// <summary>
    ///     Initialises a new instance of the <see cref="ChatRequestMessage" /> class.
    /// </summary>
    public ChatRequestMessage(string message) : base(GameMessageId.ChatMessage)
    {
        Message            = message;
        // Stamped with the local client's id at construction, so the authority learns who sent the
        // line from the message itself.
        RequesterClientId = Authority.OurClientId;
    }

    /// <inheritdoc />
    public override void Execute()
    {
        // Retrieve player's name.
        var player = Players.GetClientPlayer(RequesterClientId);
        // Messages whose id has no known player are dropped silently.
        if (player == null) return;
        // A player named P sending "hi" produces "[P] hi".
        var playerName = $"[{player.Name}] {Message}";
        Dispatch.ToAllPlayers(new DisplayChatMessage(playerName));
    }
}
