/*
 * Maps between message objects and the wire format. WriteHeader starts every outgoing buffer with
 * the message id, and Deserialise reads the id of an incoming packet to pick the concrete message
 * type before filling it from the payload.
 */
using System;
using System.Buffers;
using CommunityToolkit.HighPerformance;
using MemoryPack;

namespace DORDEREN.Networking.Messages;

/// <summary>
/// Provides methods of serialising and deserialising DORDEREN networked messages.
/// </summary>
public static class MessageSerialisation
{
    /// <summary>
    ///     Deserialises the specified packet to an instance of <see cref="GameMessage" />.
    /// </summary>
    /// <exception cref="NotImplementedException">No deserialisation exists for the packet's message id.</exception>
    public static GameMessage Deserialise(DecodedPacket packet)
    {
        // Each supported id needs its own arm here; an unlisted id throws instead of yielding a
        // base GameMessage.
        GameMessage message = (GameMessageId)packet.MessageId switch
        {
            GameMessageId.JoinGameResponse    => GameMessage.Deserialise<JoinGameResponseMessage>(packet.Payload),
            GameMessageId.ChatMessage         => GameMessage.Deserialise<ChatRequestMessage>(packet.Payload),
            GameMessageId.FirstGameMessageId  => GameMessage.Deserialise<JoinGameRequestMessage>(packet.Payload),
            GameMessageId.FilteredChatMessage => GameMessage.Deserialise<DisplayChatMessage>(packet.Payload),
            GameMessageId.ReplicatedObjects   => GameMessage.Deserialise<ReplicationMessage>(packet.Payload),
            GameMessageId.PlayerStatusChanged => GameMessage.Deserialise<PlayersUpdateMessage>(packet.Payload),
            _                                 => throw new NotImplementedException($"No deserialisation for {(GameMessageId)packet.MessageId}.")
        };

        // Set from the packet because the parameterless constructors used for deserialisation may
        // leave Id unset, and the body never carries it.
        message.Id = (GameMessageId)packet.MessageId;

        return message;
    }

    /// <summary>
    ///     Writes a standardised header to the specified <see cref="GameMessage" />
    /// </summary>
    public static ArrayBufferWriter<byte> WriteHeader(GameMessage message)
    {
        ArrayBufferWriter<byte> bufferWriter = new ArrayBufferWriter<byte>();
        // The id is narrowed to a single byte, so only values 0 to 255 survive the round trip.
        bufferWriter.Write((byte)message.Id);
        return bufferWriter;
    }
}
