/*
 * Round-trips strings through the UTF-8 interop marshallers: managed text goes in through a stack
 * buffer or, when too long, native memory, and comes back out unchanged. Null maps to a null
 * pointer, which only the nullable marshaller turns back into null.
 */
using System.Runtime.InteropServices;
using Ellatix.Interop;
using Xunit;

namespace Tests.Interop;

public unsafe class StringMarshallerTests
{
    [Fact]
    public void StringsRoundTripAsUtf8AndNullStaysNull()
    {
        const string text = "Erde → Mönd, ünïcödé";
        var marshaller = new InteropStringMarshaller.ManagedToUnmanagedIn();
        marshaller.FromManaged(text, stackalloc byte[InteropStringMarshaller.ManagedToUnmanagedIn.BufferSize]);
        var native = marshaller.ToUnmanaged();
        Assert.Equal(text, InteropStringMarshaller.ManagedToUnmanagedOut.ConvertToManaged(native));
        Assert.Equal(text, InteropNullableStringMarshaller.ManagedToUnmanagedOut.ConvertToManaged(native));
        // Free follows each use, so any native memory taken for the string is released.
        marshaller.Free();

        // A string longer than the stack buffer goes to native memory and still comes back whole.
        var longText = new string('x', 1000);
        marshaller.FromManaged(longText, stackalloc byte[InteropStringMarshaller.ManagedToUnmanagedIn.BufferSize]);
        // Read back with the runtime's own UTF-8 reader rather than the marshaller under test.
        Assert.Equal(longText, Marshal.PtrToStringUTF8((nint)marshaller.ToUnmanaged()));
        marshaller.Free();

        marshaller.FromManaged(null, stackalloc byte[InteropStringMarshaller.ManagedToUnmanagedIn.BufferSize]);
        Assert.True(marshaller.ToUnmanaged() == null);
        Assert.Null(InteropNullableStringMarshaller.ManagedToUnmanagedOut.ConvertToManaged(null));
        Assert.Throws<InvalidOperationException>(() => InteropStringMarshaller.ManagedToUnmanagedOut.ConvertToManaged(null));
    }
}
