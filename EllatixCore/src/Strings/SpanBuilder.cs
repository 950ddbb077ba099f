namespace Core;

/// <summary>
/// Builds text into a caller-owned char buffer without allocating. Text that does not fit is left
/// out whole and marks the builder as overflowed; what was written before stays.
/// </summary>
public ref struct SpanBuilder
{
    private readonly Span<char> _buffer;

    public SpanBuilder(Span<char> buffer)
    {
        _buffer = buffer;
        Length = 0;
        Overflowed = false;
    }

    public int Length { get; private set; }

    public bool Overflowed { get; private set; }

    public readonly ReadOnlySpan<char> Written => _buffer[..Length];

    public void Clear()
    {
        Length = 0;
        Overflowed = false;
    }

    public void Append(char value)
    {
        if (Length >= _buffer.Length)
        {
            Overflowed = true;
            return;
        }

        _buffer[Length++] = value;
    }

    public void Append(ReadOnlySpan<char> value)
    {
        if (!value.TryCopyTo(_buffer[Length..]))
        {
            Overflowed = true;
            return;
        }

        Length += value.Length;
    }

    public void Append(string? value) => Append(value.AsSpan());

    public void Append<T>(T value, ReadOnlySpan<char> format = default) where T : ISpanFormattable
    {
        if (!value.TryFormat(_buffer[Length..], out var written, format, null))
        {
            Overflowed = true;
            return;
        }

        Length += written;
    }

    public readonly override string ToString() => Written.ToString();

    public static implicit operator ReadOnlySpan<char>(SpanBuilder builder) => builder.Written;
}
