using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Ellatix.GlfwApi;

/// <summary>
/// Reads the UTF-8 strings GLFW returns. GLFW owns them, so nothing is freed.
/// </summary>
[CustomMarshaller(typeof(string), MarshalMode.ManagedToUnmanagedOut, typeof(CustomStringMarshaller))]
internal static unsafe class CustomStringMarshaller
{
    public static string? ConvertToManaged(byte* unmanaged) => Marshal.PtrToStringUTF8((nint)unmanaged);
}
