/*
 * Wraps the GLFW current-context and procedure-address queries: each calls Log.Trace, then returns
 * the private call's result unchanged.
 */
using System.Runtime.CompilerServices;

namespace Ellatix.GlfwApi;

public static unsafe partial class Glfw
{
    public static partial class PInvoke
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwWindowHandle* GetCurrentContext() {
            Log.Trace();
            return _GetCurrentContext();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetProcAddress(byte* procName) {
            Log.Trace();
            return _GetProcAddress(procName);
        }
    }
}
