/*
 * Carries a joining player's details and client id. On arrival, Execute hands the whole message to
 * whatever handlers subscribe to the static OnJoinGameRequest event, so join handling lives
 * outside this class.
 */
using MemoryPack;

namespace DORDEREN.Networking.Messages;

/// <inheritdoc />
[MemoryPackable]
public partial class JoinGameRequestMessage : GameMessage
{
    /// <summary>
    ///     The player's requested name and ID details.
    /// </summary>
    public PlayerInfo PlayerInfo;

    /// <summary>
    /// Supplied by the caller, unlike chat requests, which stamp the local id themselves.
    /// </summary>
    public ClientId RequestClientId;

    /// <summary>
    ///     Initialises a new instance of the <see cref="JoinGameRequestMessage" /> class.
    /// </summary>
    [MemoryPackConstructor]
    protected JoinGameRequestMessage() : base(GameMessageId.JoinGameRequest)
    {
    }

    /// <summary>
    ///     Initialises a new instance of the <see cref="JoinGameRequestMessage" /> class.
    /// </summary>
    public JoinGameRequestMessage(PlayerInfo playerInfo, ClientId requestClientId) : base(GameMessageId.JoinGameRequest)
    {
        PlayerInfo               = playerInfo;
        RequestClientId = requestClientId;
    }

    /// <summary>
    ///     Event fired when a join request occurs.
    /// </summary>
    public static event JoinGameRequestMessageDelegate OnJoinGameRequest;

    /// <inheritdoc />
    public override void Execute()
    {
        // With no subscribers the request is ignored; handlers run synchronously on the thread
        // that executes the message.
        OnJoinGameRequest?.Invoke(this);
    }

    /// <summary>
    ///     Delegate that captures join game requests.
    /// </summary>
    public delegate void JoinGameRequestMessageDelegate(JoinGameRequestMessage message);
}
