/*
 * Marshals strings for source-generated interop: inbound strings reuse InteropStringMarshaller's
 * converter, while returned native UTF-8 pointers become managed strings, with a null pointer
 * becoming null.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Ellatix.Interop;

[CustomMarshaller(typeof(string), MarshalMode.ManagedToUnmanagedIn, typeof(InteropStringMarshaller.ManagedToUnmanagedIn))]
[CustomMarshaller(typeof(string), MarshalMode.ManagedToUnmanagedOut, typeof(InteropNullableStringMarshaller.ManagedToUnmanagedOut))]
public static class InteropNullableStringMarshaller
{
    public static class ManagedToUnmanagedOut
    {
        public static unsafe string? ConvertToManaged(byte* unmanaged)
        {
            // A null pointer yields null rather than an empty string; otherwise the bytes are read
            // up to the first zero byte, and the native buffer is not freed here.
            return unmanaged == null
                ? null
                : Marshal.PtrToStringUTF8((nint)unmanaged);
        }
    }
}
