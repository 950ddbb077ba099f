/*
 * Wraps window creation and clipboard access in Glfw.PInvoke: each public method calls Log.Trace
 * and forwards to a private underscore-prefixed call, with windows passed as raw GlfwWindowHandle
 * pointers.
 */
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Ellatix.GlfwApi;

public static unsafe partial class Glfw
{
    public static partial class PInvoke
    {
        // Creation

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwWindowHandle* CreateWindow(int width, int height, string title, GlfwMonitor monitor, GlfwWindowHandle* share) {
            // The returned pointer comes straight from the private call with no null check, so a
            // failed creation reaches the caller as is.
            Log.Trace();
            return _CreateWindow(width, height, title, monitor, share);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetClipboardString(GlfwWindowHandle* window, string @string) {
            Log.Trace();
            _SetClipboardString(window, @string);
        }

        /// <summary>
        /// CustomStringMarshaller converts the native result into the managed string that
        /// GetClipboardString returns.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwGetClipboardString", StringMarshalling = StringMarshalling.Custom,
            StringMarshallingCustomType = typeof(CustomStringMarshaller))]
        private static partial string _GetClipboardString(GlfwWindowHandle* window);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetClipboardString(GlfwWindowHandle* window) {
            Log.Trace();
            return _GetClipboardString(window);
        }
    }
}
