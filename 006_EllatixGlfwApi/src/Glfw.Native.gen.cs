/*
 * Exposes GLFW's platform-specific native handles for Win32, Cocoa, X11, GLX, Wayland, EGL and
 * OSMesa through Glfw.PInvoke. Every public method calls Log.Trace and then forwards its arguments
 * unchanged to a private underscore-prefixed partial method, returning that result as is. Most of
 * those private methods are bound here with LibraryImport to the matching glfw export.
 * Pointer-like handles come back as nint and X11 identifiers as ulong. Nothing in this code keeps
 * state or requires a call order.
 */
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
#pragma warning disable CS0649

namespace Ellatix.GlfwApi;

public static partial class Glfw
{
#pragma warning disable CS0465
    public static partial class PInvoke
    {
        /// <summary>
        /// LibraryImport has the source generator emit the body of this partial method, so the
        /// EntryPoint string must match the glfw export exactly. A mismatch surfaces only at the
        /// first call, as a missing entry point.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwGetWin32Window")]
        private static partial nint _GetWin32Window(GlfwWindow window);
        /// <summary>
        /// AggressiveInlining asks the JIT to fold this wrapper into its caller, leaving the trace
        /// call and the native stub as the only work per call.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetWin32Window(GlfwWindow window) {
            Log.Trace();
            return _GetWin32Window(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetWGLContext")]
        private static partial nint _GetWGLContext(GlfwWindow window);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetWGLContext(GlfwWindow window) {
            Log.Trace();
            return _GetWGLContext(window);
        }

        /// <summary>
        /// The Cocoa monitor identifier is a 32-bit display ID rather than a pointer, hence uint
        /// where the Cocoa window and view getters below use nint.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwGetCocoaMonitor")]
        private static partial uint _GetCocoaMonitor(GlfwMonitor monitor);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint GetCocoaMonitor(GlfwMonitor monitor) {
            Log.Trace();
            return _GetCocoaMonitor(monitor);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetCocoaWindow")]
        private static partial nint _GetCocoaWindow(GlfwWindow window);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetCocoaWindow(GlfwWindow window) {
            Log.Trace();
            return _GetCocoaWindow(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetCocoaView")]
        private static partial nint _GetCocoaView(GlfwWindow window);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetCocoaView(GlfwWindow window) {
            Log.Trace();
            return _GetCocoaView(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetNSGLContext")]
        private static partial nint _GetNSGLContext(GlfwWindow window);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetNSGLContext(GlfwWindow window) {
            Log.Trace();
            return _GetNSGLContext(window);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetX11Display() {
            Log.Trace();
            return _GetX11Display();
        }

        /// <summary>
        /// X11 adapters, monitors and windows are integer identifiers, so these getters return
        /// ulong instead of nint; GetGLXWindow follows the same convention.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwGetX11Adapter")]
        private static partial ulong _GetX11Adapter(GlfwMonitor monitor);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ulong GetX11Adapter(GlfwMonitor monitor) {
            Log.Trace();
            return _GetX11Adapter(monitor);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetX11Monitor")]
        private static partial ulong _GetX11Monitor(GlfwMonitor monitor);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ulong GetX11Monitor(GlfwMonitor monitor) {
            Log.Trace();
            return _GetX11Monitor(monitor);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetX11Window")]
        private static partial ulong _GetX11Window(GlfwWindow window);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ulong GetX11Window(GlfwWindow window) {
            Log.Trace();
            return _GetX11Window(window);
        }

        /// <summary>
        /// The managed string is handed straight to the private call, which does its conversion to
        /// native text; no null check happens here.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetX11SelectionString(string @string) {
            Log.Trace();
            _SetX11SelectionString(@string);
        }

        /// <summary>
        /// Return marshalling goes through CustomStringMarshaller, which turns the native character
        /// pointer into the managed string this method returns; GetClipboardString uses the same
        /// marshaller.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwGetX11SelectionString", StringMarshalling = StringMarshalling.Custom, StringMarshallingCustomType = typeof(CustomStringMarshaller))]
        private static partial string _GetX11SelectionString();
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetX11SelectionString() {
            Log.Trace();
            return _GetX11SelectionString();
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetGLXContext")]
        private static partial nint _GetGLXContext(GlfwWindow window);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetGLXContext(GlfwWindow window) {
            Log.Trace();
            return _GetGLXContext(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetGLXWindow")]
        private static partial ulong _GetGLXWindow(GlfwWindow window);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ulong GetGLXWindow(GlfwWindow window) {
            Log.Trace();
            return _GetGLXWindow(window);
        }

        /// <summary>
        /// GetWaylandDisplay, GetEGLDisplay and GetX11Display take no window or monitor, so they
        /// return one library-wide handle rather than a per-window one.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetWaylandDisplay() {
            Log.Trace();
            return _GetWaylandDisplay();
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetWaylandMonitor")]
        private static partial nint _GetWaylandMonitor(GlfwMonitor monitor);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetWaylandMonitor(GlfwMonitor monitor) {
            Log.Trace();
            return _GetWaylandMonitor(monitor);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetWaylandWindow")]
        private static partial nint _GetWaylandWindow(GlfwWindow window);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetWaylandWindow(GlfwWindow window) {
            Log.Trace();
            return _GetWaylandWindow(window);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetEGLDisplay() {
            Log.Trace();
            return _GetEGLDisplay();
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetEGLContext")]
        private static partial nint _GetEGLContext(GlfwWindow window);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetEGLContext(GlfwWindow window) {
            Log.Trace();
            return _GetEGLContext(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetEGLSurface")]
        private static partial nint _GetEGLSurface(GlfwWindow window);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetEGLSurface(GlfwWindow window) {
            Log.Trace();
            return _GetEGLSurface(window);
        }

        /// <summary>
        /// The OSMesa buffer getters fill width, height, a third value and a raw buffer pointer
        /// through out parameters, and LibraryImport marshals each of them back to the caller.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwGetOSMesaColorBuffer")]
        private static unsafe partial int _GetOSMesaColorBuffer(GlfwWindow window, out int width, out int height, out int format, out void* buffer);
        /// <summary>
        /// This wrapper returns the int result without inspecting it, so callers should check it
        /// before relying on the out values.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int GetOSMesaColorBuffer(GlfwWindow window, out int width, out int height, out int format, out void* buffer) {
            Log.Trace();
            return _GetOSMesaColorBuffer(window, out width, out height, out format, out buffer);
        }

        /// <summary>
        /// bytesPerValue takes the place of format here and gives the size of each depth sample.
        /// For example, 640 by 480 at 4 bytes per value spans 1,228,800 bytes from buffer.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwGetOSMesaDepthBuffer")]
        private static unsafe partial int _GetOSMesaDepthBuffer(GlfwWindow window, out int width, out int height, out int bytesPerValue, out void* buffer);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int GetOSMesaDepthBuffer(GlfwWindow window, out int width, out int height, out int bytesPerValue, out void* buffer) {
            Log.Trace();
            return _GetOSMesaDepthBuffer(window, out width, out height, out bytesPerValue, out buffer);
        }

        /// <summary>
        /// Like the other context getters, the OSMesa context comes back as a bare nint that this
        /// class neither wraps nor tracks.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwGetOSMesaContext")]
        private static partial nint _GetOSMesaContext(GlfwWindow window);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetOSMesaContext(GlfwWindow window) {
            Log.Trace();
            return _GetOSMesaContext(window);
        }
#pragma warning restore CS0465
    }
}
