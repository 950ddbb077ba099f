using Ellatix.Pointers;

namespace Ellatix.Strings;

/// <summary>
/// A list of strings as zero-terminated UTF-8 native pointers (a const char** for native calls).
/// The text sits in one pinned block that lives as long as this value is in use.
/// </summary>
public readonly ref struct RefString8Array
{
    private readonly byte[] _text;
    private readonly Ptr<byte>[] _items;

    private unsafe RefString8Array(string[] strings)
    {
        var size = 0;
        foreach (var s in strings)
            size += Utf8.GetByteCount(s) + 1;

        _text = GC.AllocateUninitializedArray<byte>(size, pinned: true);
        _items = new Ptr<byte>[strings.Length];
        var offset = 0;
        fixed (byte* text = _text)
        {
            for (var i = 0; i < strings.Length; i++)
            {
                _items[i] = text + offset;
                offset += Utf8.GetBytes(strings[i], _text.AsSpan(offset));
                _text[offset++] = 0;
            }
        }
    }

    public int Length => _items.Length;

    public static explicit operator RefString8Array(string[] strings) => new(strings);

    public static implicit operator ReadOnlySpan<Ptr<byte>>(RefString8Array array) => array._items;
}
