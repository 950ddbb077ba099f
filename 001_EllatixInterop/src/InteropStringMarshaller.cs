/*
 * Converts strings to NUL-terminated UTF-8 for native calls and reads native UTF-8 results back.
 * FromManaged encodes into the stub's stack buffer when it fits, else into native memory;
 * ToUnmanaged hands out that pointer, and Free must follow the call.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Ellatix.Interop;

/// <summary>
/// Marshals strings as NUL-terminated UTF-8 text. Short incoming strings use the caller's stack
/// buffer; a null native pointer on the way back fails, as the strings this marshaller serves are
/// never absent (see <see cref="InteropNullableStringMarshaller"/> for those that may be).
/// </summary>
[CustomMarshaller(typeof(string), MarshalMode.ManagedToUnmanagedIn, typeof(ManagedToUnmanagedIn))]
[CustomMarshaller(typeof(string), MarshalMode.ManagedToUnmanagedOut, typeof(ManagedToUnmanagedOut))]
public static class InteropStringMarshaller
{
    public ref struct ManagedToUnmanagedIn
    {
        public static int BufferSize => 0x100;

        private unsafe byte* _native;
        private bool _allocated;

        public unsafe void FromManaged(string? managed, Span<byte> buffer)
        {
            _allocated = false;
            if (managed is null)
            {
                _native = null;
                return;
            }

            // The worst case avoids scanning the string: 60 chars give (60+1)*3 = 183, plus 1 for
            // the NUL makes 184, within 256.
            var byteCount = System.Text.Encoding.UTF8.GetMaxByteCount(managed.Length) + 1;
            if (byteCount > buffer.Length)
            {
                // The exact count is taken only when the worst case overflows, so mostly-ASCII
                // strings still fit the stack buffer.
                byteCount = System.Text.Encoding.UTF8.GetByteCount(managed) + 1;
                if (byteCount > buffer.Length)
                {
                    buffer = new Span<byte>(NativeMemory.Alloc((nuint)byteCount), byteCount);
                    _allocated = true;
                }
            }

            var written = System.Text.Encoding.UTF8.GetBytes(managed, buffer);
            // byteCount included the terminator, so index written is always inside the buffer.
            buffer[written] = 0;
            _native = (byte*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref MemoryMarshal.GetReference(buffer));
        }

        public unsafe byte* ToUnmanaged() => _native;

        public unsafe void Free()
        {
            // Only native memory is freed; a stack buffer or null string leaves _allocated false.
            if (_allocated)
                NativeMemory.Free(_native);
        }
    }

    public static class ManagedToUnmanagedOut
    {
        public static unsafe string ConvertToManaged(byte* unmanaged)
        {
            if (unmanaged == null)
                throw new System.InvalidOperationException("The native call returned a null string.");
            return Marshal.PtrToStringUTF8((nint)unmanaged)!;
        }
    }
}
