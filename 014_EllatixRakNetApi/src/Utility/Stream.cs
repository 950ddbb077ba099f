/*
 * Core of a ref struct cursor over a span: _pos splits the buffer into Written, the bytes before
 * it, and Remaining, the bytes from it on, which all reads and writes use.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;

namespace Ellatix.RakNetApi.Utility;

public ref partial struct Stream
{
    private int _pos;
    private readonly Span<byte> _buffer;

    private Span<T> RemainingAs<T>() where T : unmanaged
    {
        return Remaining().Cast<byte, T>();
    }

    public Span<byte> Remaining()
    {
        return _buffer[_pos..];
    }

    public ReadOnlySpan<byte> Written()
    {
        return _buffer[.._pos];
    }
}
