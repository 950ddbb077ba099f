/*
 * Represents replicated object data whose body is never serialised, so on the wire it is just the
 * header byte.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using MemoryPack;

namespace DORDEREN.Networking.Messages;

/// <inheritdoc />
[MemoryPackable]
public partial class ReplicationMessage : GameMessage
{
    /// <inheritdoc />
    [MemoryPackConstructor]
    public ReplicationMessage() : base(GameMessageId.ReplicatedObjects)
    {
        
    }

    /// <inheritdoc />
    public override void Execute()
    {
        
    }

    /// <summary>
    ///     We do not serialise this message.
    /// </summary>
    protected override void SerialiseBody(IBufferWriter<byte> writer)
    { }

    /// <inheritdoc />
    protected override GameMessage DeserialiseBody(ReadOnlySpan<byte> content)
    {
        // Receiving this message on the game authority is an error. Other peers get this same
        // empty instance back, and the content bytes are ignored.
        if (Authority.HasAuthority) throw new InvalidOperationException("Replicated data cannot be applied to the Game authority.");
        
        return this;
    } 
}
