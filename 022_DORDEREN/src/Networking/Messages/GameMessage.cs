/*
 * Defines the base message and its wire format: one header byte holding Id, followed by a
 * MemoryPack body of the concrete type's fields. Sending calls Serialise, which asks
 * MessageSerialisation for the header and then appends the body. Receiving goes through
 * MessageSerialisation.Deserialise, which picks the concrete type from the id, calls
 * Deserialise<T> and then restores Id. Subclasses define what runs on arrival by overriding
 * Execute, and can replace either body step.
 */
using System;
using System.Buffers;
using System.Reflection;
using MemoryPack;

namespace DORDEREN.Networking.Messages;

/// <summary>
///     Base game message sent between peers.
/// </summary>
[MemoryPackable]
public partial class GameMessage
{
    /// <summary>
    ///     Identifier of the message.
    /// </summary>
    [MemoryPackIgnore] public GameMessageId Id;

    /// <summary>
    ///     Initialises a new instance of the <see cref="GameMessage" /> class.
    /// </summary>
    [MemoryPackConstructor]
    protected GameMessage()
    {
    }

    /// <summary>
    ///     Initialises a new instance of the <see cref="GameMessage" /> class.
    /// </summary>
    protected GameMessage(GameMessageId messageId)
    {
        this.Id = messageId;
    }

    /// <summary>
    ///     You must override this to define what the message should do when received.
    /// </summary>
    public virtual void Execute()
    {
    }

    /// <summary>
    ///     Serialise the message for transmission.
    /// </summary>
    public ReadOnlySpan<byte> Serialise()
    {
        var bufferWriter = MessageSerialisation.WriteHeader(this);

        SerialiseBody(bufferWriter);

        // The span views the buffer of a writer created inside this call, so it is the caller's
        // only handle on the bytes.
        return bufferWriter.WrittenSpan;
    }

    /// <summary>
    ///     Serialise message content after the header is set.
    /// </summary>
    protected virtual void SerialiseBody(IBufferWriter<byte> bufferWriter)
    {
        var payload = bufferWriter;
        // Uses the runtime type so that subclass fields are written, not just the base class's.
        MemoryPackSerializer.Serialize(GetType(), ref payload, this);
    }

    /// <summary>
    ///     Deserialises the specified message.
    /// </summary>
    /// <typeparam name="T">The type of message to deserialise into.</typeparam>
    /// <exception cref="NullReferenceException">The constructor of <typeparamref name="T" /> was missing parameterless or was null.</exception>
    public static T Deserialise<T>(ReadOnlySpan<byte> packetPayload) where T : GameMessage
    {
        // Hack because MemoryPack requires next step to be object-chec
        // Object chec cant work without new operator
        var constructor = typeof(T).GetConstructor(
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
            null,
            Type.EmptyTypes, null);

        if (constructor == null) throw new NullReferenceException($"Message type {typeof(T)} does not have a protected, private or public parameterless constructor.");

        if (constructor.Invoke(null) is not T message) throw new NullReferenceException($"Could not construct instance of type {typeof(T)}");

        // The payload must already be the body alone, because it is handed to MemoryPack from its
        // first byte.
        return (T)message.DeserialiseBody(packetPayload);
    }

    /// <summary>
    ///     Deserialise message content after the header has been read.
    /// </summary>
    protected virtual GameMessage DeserialiseBody(ReadOnlySpan<byte> sourceData)
    {
        object self = this;
        // Passing self by ref lets MemoryPack fill this freshly constructed instance, and the
        // possibly replaced reference is what gets returned.
        MemoryPackSerializer.Deserialize(this.GetType(), sourceData, ref self);
        return (GameMessage)self;
    }
}
