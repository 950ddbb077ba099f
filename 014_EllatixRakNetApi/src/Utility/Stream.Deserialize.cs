/*
 * Reading half of Stream: each read copies an unmanaged value from the current position and moves
 * past it, and helpers handle big-endian timestamps.
 */
using System.Net;

namespace Ellatix.RakNetApi.Utility;

public ref partial struct Stream
{
    public unsafe void Read<T>(ref T destination) where T : unmanaged
    {
        // This throws when fewer than sizeof(T) bytes remain, because the cast span is then empty.
        destination = RemainingAs<T>()[0];
        _pos += sizeof(T);
    }

    public T Read<T>() where T : unmanaged
    {
        var value = default(T);
        Read(ref value);
        return value;
    }

    public long ReadTimestamp()
    {
        return IPAddress.NetworkToHostOrder(Read<long>());
    }

    public byte ReadMessageId()
    {
        return Read<byte>();
    }


    public bool TryReadTimestampedMessageId(out byte messageId, out long hostOrderTimestamp)
    {
        messageId = ReadMessageId();
        if (messageId == (byte)DefaultMessageIDTypes.Timestamp)
        {
            hostOrderTimestamp = ReadTimestamp();
            messageId = ReadMessageId();
            return true;
        }
        // Otherwise the first byte was the message id itself, and the timestamp is reported as
        // zero.
        hostOrderTimestamp = 0;
        return false;
    }
}
