using System.Runtime.CompilerServices;
using System.Text;

namespace Ellatix.ImGuiApi;

/// <summary>
/// A zero-terminated UTF-8 string handed to ImGui. Strings, spans and interpolated strings are
/// written into <see cref="SharedStorage"/>, which the backend resets once per frame, so an
/// ImString lives until the end of the frame it was made in. The default value is a null string.
/// </summary>
[InterpolatedStringHandler]
public struct ImString : INullable
{
    public static readonly ImStringStorage SharedStorage = new();

    private byte[]? _buffer;
    private int _start;
    private int _length;

    public ImString(ReadOnlySpan<byte> utf8)
    {
        var text = SharedStorage.Allocate(utf8.Length, out _buffer, out _start);
        utf8.CopyTo(text);
        _length = utf8.Length;
    }

    public ImString(string? text)
    {
        if (text is null)
            return;
        AppendLiteral(text);
    }

    public ImString(ReadOnlySpan<char> text)
    {
        AppendLiteral(text);
    }

    /// <summary>
    /// Starts an interpolated string; its parts come through AppendLiteral and AppendFormatted.
    /// </summary>
    public ImString(int literalLength, int formattedCount)
    {
        SharedStorage.Allocate(0, out _buffer, out _start);
    }

    public readonly int Length => _length;

    public readonly bool IsNull() => _buffer is null;

    public readonly bool IsUnset => _buffer is null;

    /// <summary>
    /// The text without its terminating zero.
    /// </summary>
    public readonly ReadOnlySpan<byte> AsSpan() => _buffer is null ? default : new(_buffer, _start, _length);

    /// <summary>
    /// The first byte of the zero-terminated text, or a null reference for a null string, so that
    /// <c>fixed</c> gives the native side a C string or NULL.
    /// </summary>
    public readonly ref byte GetPinnableReference() => ref _buffer is null ? ref Unsafe.NullRef<byte>() : ref _buffer[_start];

    public void AppendLiteral(ReadOnlySpan<char> value)
    {
        var count = Encoding.UTF8.GetByteCount(value);
        Encoding.UTF8.GetBytes(value, Grow(count));
    }

    public void AppendFormatted(ReadOnlySpan<char> value) => AppendLiteral(value);

    public void AppendFormatted(string? value) => AppendLiteral(value);

    public void AppendFormatted(ReadOnlySpan<byte> utf8) => utf8.CopyTo(Grow(utf8.Length));

    public void AppendFormatted<T>(T value, string? format = null)
    {
        if (value is IUtf8SpanFormattable formattable)
        {
            // Formats straight into the storage, asking for more room until the value fits.
            for (var room = 32; ; room *= 2)
            {
                var text = SharedStorage.Reserve(ref _buffer, ref _start, _length, room);
                if (formattable.TryFormat(text, out var written, format, null))
                {
                    Grow(written);
                    return;
                }
            }
        }
        AppendLiteral(value is IFormattable f ? f.ToString(format, null) : value?.ToString());
    }

    private Span<byte> Grow(int count)
    {
        var text = SharedStorage.Reserve(ref _buffer, ref _start, _length, count)[..count];
        _length += count;
        SharedStorage.Terminate(_buffer!, _start + _length);
        return text;
    }

    public override readonly string ToString() => Encoding.UTF8.GetString(AsSpan());

    public static implicit operator ImString(string? text) => new(text);

    public static implicit operator string?(ImString text) => text.IsNull() ? null : text.ToString();

    public static implicit operator ImString(ReadOnlySpan<byte> utf8) => new(utf8);

    public static implicit operator ImString(ReadOnlySpan<char> text) => new(text);

    public static implicit operator ImString(global::Core.SpanBuilder text) => new(text.Written);
}

public static class ImStringExtensions
{
    public static ImString ToImString(this ReadOnlySpan<byte> utf8) => new(utf8);

    public static ImString ToImString(this string? text) => new(text);
}

/// <summary>
/// The frame's text arena for <see cref="ImString"/>: zero-terminated texts one after another in
/// a chunk, a new chunk when the current one is full. Reset makes the room reusable.
/// </summary>
public sealed class ImStringStorage
{
    private const int ChunkSize = 64 * 1024;

    // Chunks are pinned, so the address of a text stays valid for the native side all frame.
    private byte[] _chunk = GC.AllocateArray<byte>(ChunkSize, pinned: true);
    private int _used;
    // Where the last text taken from the current chunk starts: that text may grow in place, also
    // after room was reserved for it and only partly used (a value formatted into it).
    private int _lastStart = -1;

    public void Reset() => (_used, _lastStart) = (0, -1);

    /// <summary>
    /// Takes room for a new text of count bytes plus its terminating zero.
    /// </summary>
    internal Span<byte> Allocate(int count, out byte[] buffer, out int start)
    {
        buffer = null!;
        start = 0;
        var text = Reserve(ref buffer, ref start, 0, count);
        Terminate(buffer, start + count);
        return text[..count];
    }

    /// <summary>
    /// Gives room for count more bytes (and the terminating zero) after the text of the given
    /// length at start. The text grows in place while it is the last one taken from the current
    /// chunk and fits; otherwise it is copied to new room first.
    /// </summary>
    internal Span<byte> Reserve(scoped ref byte[]? buffer, scoped ref int start, int length, int count)
    {
        var needed = length + count + 1;
        var isLast = buffer == _chunk && start == _lastStart;
        if (isLast && start + needed <= _chunk.Length)
        {
            _used = start + needed;
            return _chunk.AsSpan(start + length, count);
        }
        if (_used + needed > _chunk.Length)
        {
            _chunk = GC.AllocateArray<byte>(Math.Max(ChunkSize, needed), pinned: true);
            _used = 0;
        }
        if (buffer is not null)
            buffer.AsSpan(start, length).CopyTo(_chunk.AsSpan(_used));
        buffer = _chunk;
        start = _lastStart = _used;
        _used += needed;
        return _chunk.AsSpan(start + length, count);
    }

    internal void Terminate(byte[] buffer, int end) => buffer[end] = 0;
}
