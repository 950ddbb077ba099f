using Ellatix.Pointers;

namespace Ellatix.Collections;

/// <summary>
/// A growable run of raw bytes in one native block (for example packed specialization constants).
/// </summary>
public sealed class NativeList : IDisposable
{
    private readonly NativeList<byte> _bytes;

    public NativeList(ByteSize capacity) => _bytes = new NativeList<byte>((ElementCount)capacity.Bytes);

    public ByteSize Size => ByteSize.Of<byte>(_bytes.Count);

    public Ptr Ptr => _bytes.Ptr;

    public void AddRange(ReadOnlySpan<byte> data) => _bytes.AddRange(data);

    public void Dispose() => _bytes.Dispose();
}
