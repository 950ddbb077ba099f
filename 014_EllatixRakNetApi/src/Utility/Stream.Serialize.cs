/*
 * Writing half of Stream: each write copies data at the current position and then advances it, and
 * it throws if the buffer is too short.
 */
using System.Net;
// ReSharper disable ParameterHidesMember

namespace Ellatix.RakNetApi.Utility;

public ref partial struct Stream
{
    public Stream(Span<byte> buffer)
    {
        _pos = 0;
        _buffer = buffer;
    }

    public unsafe void Write<T>(in T data) where T : unmanaged
    {
        RemainingAs<T>()[0] = data;
        _pos += sizeof(T);
    }

    public void Write(ReadOnlySpan<byte> data)
    {
        data.CopyTo(Remaining());
        _pos += data.Length;
    }

    public void WriteTimestampMessageId(long hostOrderTimestamp, byte messageId)
    {
        // Layout is one Timestamp byte, then eight big-endian timestamp bytes, then the id, ten
        // bytes in all, as TryReadTimestampedMessageId expects; the parameter must stay long to
        // write eight bytes.
        Write((byte)DefaultMessageIDTypes.Timestamp);
        Write(IPAddress.HostToNetworkOrder(hostOrderTimestamp));
        Write(messageId);
    }
}
