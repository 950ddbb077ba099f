using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Ellatix.Strings;

/// <summary>
/// A borrowed UTF-8 string, passed to native calls as a pointer to its first byte. Native callers
/// read it up to its zero terminator, so the bytes must end with one (u8 literals do).
/// </summary>
[NativeMarshalling(typeof(RefString8Marshaller))]
public readonly ref struct RefString8
{
    private readonly ReadOnlySpan<byte> _value;

    public RefString8(ReadOnlySpan<byte> value) => _value = value;

    public ref readonly byte GetPinnableReference() => ref MemoryMarshal.GetReference(_value);

    public static explicit operator RefString8(ReadOnlySpan<byte> value) => new(value);
}

/// <summary>
/// Pins the string's bytes for the length of a native call.
/// </summary>
[CustomMarshaller(typeof(RefString8), MarshalMode.ManagedToUnmanagedIn, typeof(RefString8Marshaller))]
public static unsafe class RefString8Marshaller
{
    public static ref readonly byte GetPinnableReference(RefString8 managed) => ref managed.GetPinnableReference();

    public static byte* ConvertToUnmanaged(RefString8 managed) => (byte*)Unsafe.AsPointer(ref Unsafe.AsRef(in managed.GetPinnableReference()));
}
