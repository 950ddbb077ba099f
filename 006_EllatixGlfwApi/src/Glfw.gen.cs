/*
 * Exposes GLFW's C functions to managed code as thin static wrappers. Each public method writes a
 * trace entry named after itself through Log.Trace, then passes its arguments unchanged to a
 * private LibraryImport stub bound to the matching glfw entry point. The stubs are
 * source-generated partial methods, so their marshalling code is built at compile time, and native
 * string results are converted through CustomStringMarshaller. None of the wrappers inspect return
 * codes, so callers detect failures through GetError. Only the window-title lookup branches,
 * choosing between the native query and TitleOf depending on HasGetWindowTitle.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.GlfwApi;

/// <summary>
/// GLFW bindings.
/// </summary>
public static unsafe partial class Glfw
{
    /// <summary>
    /// A collection of raw PInvoke glfw bindings (no exceptions).
    /// </summary>
    public static partial class PInvoke
    {
        /// <inheritdoc cref="glfwInit"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int Init()
        {
            // The native int comes back untouched, so the caller must test it: in GLFW a nonzero
            // value means success and 0 means failure, with the reason then available from
            // GetError.
            Log.Trace("Init");
            return _Init();
        }

        /// <inheritdoc cref="glfwTerminate"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Terminate()
        {
            // In GLFW, terminating destroys every remaining window and invalidates monitor handles
            // and arrays returned earlier, so no handle obtained before this call may be used
            // afterwards.
            Log.Trace("Terminate");
            _Terminate();
        }

        /// <inheritdoc cref="glfwInitHint"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void InitHint(int hint, int value)
        {
            // GLFW reads init hints only when Init runs, so this call must come before Init to
            // have any effect; hint and value pass through as raw ints without any check here.
            Log.Trace("InitHint");
            _InitHint(hint, value);
        }

        /// <inheritdoc cref="glfwInitAllocator"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void InitAllocator(GlfwAllocator* allocator)
        {
            // The pointer is forwarded unmarshalled, so null passes straight through to GLFW.
            Log.Trace("InitAllocator");
            _InitAllocator(allocator);
        }

        /// <inheritdoc cref="glfwGetVersion"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetVersion(out int major, out int minor, out int revision)
        {
            // The three out values are filled by the native call itself.
            Log.Trace("GetVersion");
            _GetVersion(out major, out minor, out revision);
        }

        /// <inheritdoc cref="glfwGetVersionString"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetVersionString()
        {
            // The native result is a C string that the custom marshaller turns into a managed
            // string on return.
            Log.Trace("GetVersionString");
            return _GetVersionString();
        }

        /// <inheritdoc cref="glfwGetError"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetError(out string description)
        {
            // In GLFW this also clears the stored error. If the last call failed, the first
            // GetError returns its code and a second call right after returns 0 with no
            // description.
            Log.Trace("GetError");
            return _GetError(out description);
        }

        /// <inheritdoc cref="glfwSetErrorCallback"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwErrorUnmanagedCallback SetErrorCallback(GlfwErrorUnmanagedCallback callback)
        {
            // The previously installed callback is returned so the caller can restore it later.
            Log.Trace("SetErrorCallback");
            return _SetErrorCallback(callback);
        }

        /// <inheritdoc cref="glfwGetPlatform"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetPlatform()
        {
            Log.Trace("GetPlatform");
            return _GetPlatform();
        }

        /// <inheritdoc cref="glfwPlatformSupported"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int PlatformSupported(int platform)
        {
            Log.Trace("PlatformSupported");
            return _PlatformSupported(platform);
        }

        /// <inheritdoc cref="glfwGetMonitors"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwMonitor* GetMonitors(out int count)
        {
            // The result points to count monitor handles owned by GLFW, so index only below count.
            // The array must not be freed by the caller, and GLFW invalidates it when the monitor
            // configuration changes.
            Log.Trace("GetMonitors");
            return _GetMonitors(out count);
        }

        /// <inheritdoc cref="glfwGetPrimaryMonitor"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwMonitor GetPrimaryMonitor()
        {
            // The handle is returned by value, so it can be passed straight to the monitor queries
            // below.
            Log.Trace("GetPrimaryMonitor");
            return _GetPrimaryMonitor();
        }

        /// <inheritdoc cref="glfwGetMonitorPos"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetMonitorPos(GlfwMonitor monitor, out int xPos, out int yPos)
        {
            Log.Trace("GetMonitorPos");
            _GetMonitorPos(monitor, out xPos, out yPos);
        }

        /// <inheritdoc cref="glfwGetMonitorWorkarea"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetMonitorWorkArea(GlfwMonitor monitor, out int xPos, out int yPos, out int width, out int height)
        {
            // The four outputs describe the part of the monitor that the desktop leaves usable, in
            // screen coordinates.
            Log.Trace("GetMonitorWorkArea");
            _GetMonitorWorkArea(monitor, out xPos, out yPos, out width, out height);
        }

        /// <inheritdoc cref="glfwGetMonitorPhysicalSize"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetMonitorPhysicalSize(GlfwMonitor monitor, out int widthMillimeters, out int heightMillimeters)
        {
            // Physical size is in millimetres, so it is independent of the resolution and content
            // scale reported by the neighbouring calls.
            Log.Trace("GetMonitorPhysicalSize");
            _GetMonitorPhysicalSize(monitor, out widthMillimeters, out heightMillimeters);
        }

        /// <inheritdoc cref="glfwGetMonitorContentScale"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetMonitorContentScale(GlfwMonitor monitor, out float xScale, out float yScale)
        {
            // On a monitor set to 150 % scaling, both xScale and yScale come back as 1.5.
            Log.Trace("GetMonitorContentScale");
            _GetMonitorContentScale(monitor, out xScale, out yScale);
        }

        /// <inheritdoc cref="glfwGetMonitorName"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetMonitorName(GlfwMonitor monitor)
        {
            Log.Trace("GetMonitorName");
            return _GetMonitorName(monitor);
        }

        /// <inheritdoc cref="glfwSetMonitorUserPointer"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetMonitorUserPointer(GlfwMonitor monitor, void* pointer)
        {
            // GLFW stores the pointer without interpreting it. Because no conversion happens here,
            // a managed object has to be turned into a raw pointer, for example through a
            // GCHandle, before it is passed.
            Log.Trace("SetMonitorUserPointer");
            _SetMonitorUserPointer(monitor, pointer);
        }

        /// <inheritdoc cref="glfwGetMonitorUserPointer"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void* GetMonitorUserPointer(GlfwMonitor monitor)
        {
            Log.Trace("GetMonitorUserPointer");
            return _GetMonitorUserPointer(monitor);
        }

        /// <inheritdoc cref="glfwSetMonitorCallback"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwMonitorUnmanagedCallback SetMonitorCallback(GlfwMonitorUnmanagedCallback callback)
        {
            Log.Trace("SetMonitorCallback");
            return _SetMonitorCallback(callback);
        }

        /// <inheritdoc cref="glfwGetVideoModes"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwVidMode* GetVideoModes(GlfwMonitor monitor, out int count)
        {
            // As with GetMonitors, the pointer addresses count entries owned by GLFW, so the
            // caller reads them in place and does not free them.
            Log.Trace("GetVideoModes");
            return _GetVideoModes(monitor, out count);
        }

        /// <inheritdoc cref="glfwGetVideoMode"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwVidMode* GetVideoMode(GlfwMonitor monitor)
        {
            // The returned mode is the monitor's current one, owned by GLFW like the array from
            // GetVideoModes.
            Log.Trace("GetVideoMode");
            return _GetVideoMode(monitor);
        }

        /// <inheritdoc cref="glfwSetGamma"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetGamma(GlfwMonitor monitor, float gamma)
        {
            // GLFW derives a full gamma ramp from this single exponent and applies it to the
            // monitor.
            Log.Trace("SetGamma");
            _SetGamma(monitor, gamma);
        }

        /// <inheritdoc cref="glfwGetGammaRamp"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwGammaRamp* GetGammaRamp(GlfwMonitor monitor)
        {
            Log.Trace("GetGammaRamp");
            return _GetGammaRamp(monitor);
        }

        /// <inheritdoc cref="glfwSetGammaRamp"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetGammaRamp(GlfwMonitor monitor, GlfwGammaRamp* ramp)
        {
            Log.Trace("SetGammaRamp");
            // The ramp is passed by pointer, so its arrays must stay valid for the duration of the
            // call.
            _SetGammaRamp(monitor, ramp);
        }

        /// <inheritdoc cref="glfwDefaultWindowHints"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void DefaultWindowHints()
        {
            Log.Trace("DefaultWindowHints");
            // This restores every window hint to its default, which undoes earlier WindowHint and
            // WindowHintString calls before the next window is created.
            _DefaultWindowHints();
        }

        /// <inheritdoc cref="glfwWindowHint"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WindowHint(int hint, int value)
        {
            Log.Trace("WindowHint");
            // Hints only influence windows created after the call, and GLFW keeps them until they
            // are changed or reset.
            _WindowHint(hint, value);
        }

        /// <inheritdoc cref="glfwWindowHintString"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WindowHintString(int hint, string value)
        {
            Log.Trace("WindowHintString");
            // The managed string is marshalled to a native string only for the duration of the
            // call.
            _WindowHintString(hint, value);
        }

        /// <inheritdoc cref="glfwDestroyWindow"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void DestroyWindow(GlfwWindow window)
        {
            Log.Trace("DestroyWindow");
            // The handle becomes invalid after this call, so it must not be passed to any other
            // wrapper afterwards.
            _DestroyWindow(window);
        }

        /// <inheritdoc cref="glfwWindowShouldClose"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int WindowShouldClose(GlfwWindow window)
        {
            Log.Trace("WindowShouldClose");
            // A nonzero result means a close was requested, either by the user or through
            // SetWindowShouldClose.
            return _WindowShouldClose(window);
        }

        /// <inheritdoc cref="glfwSetWindowShouldClose"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetWindowShouldClose(GlfwWindow window, int value)
        {
            Log.Trace("SetWindowShouldClose");
            _SetWindowShouldClose(window, value);
        }

        /// <inheritdoc cref="glfwGetWindowTitle"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetWindowTitle(GlfwWindow window)
        {
            // The returned string is owned by GLFW. GLFW 3.3 lacks the function.
            Log.Trace("GetWindowTitle");
            // Because the stub is called only when HasGetWindowTitle is true, a library without
            // that export never has the entry point bound; otherwise the title comes from TitleOf
            // instead.
            return HasGetWindowTitle ? _GetWindowTitle(window) : TitleOf(window);
        }

        /// <inheritdoc cref="glfwSetWindowTitle"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetWindowTitle(GlfwWindow window, string title)
        {
            Log.Trace("SetWindowTitle");
            _SetWindowTitle(window, title);
        }

        /// <summary>
        /// The runtime resolves the library name glfw when a stub is first called. EntryPoint names
        /// the C symbol explicitly because each stub's C# name differs from it.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwInit")]
        private static partial int _Init();

        [LibraryImport("glfw", EntryPoint = "glfwTerminate")]
        private static partial void _Terminate();

        [LibraryImport("glfw", EntryPoint = "glfwInitHint")]
        private static partial void _InitHint(int hint, int value);

        [LibraryImport("glfw", EntryPoint = "glfwInitAllocator")]
        private static unsafe partial void _InitAllocator(GlfwAllocator* allocator);

        [LibraryImport("glfw", EntryPoint = "glfwGetVersion")]
        private static unsafe partial void _GetVersion(out int major, out int minor, out int revision);

        /// <summary>
        /// Custom marshalling converts the returned native char pointer into a managed string after
        /// the call returns.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwGetVersionString", StringMarshalling = StringMarshalling.Custom, StringMarshallingCustomType = typeof(CustomStringMarshaller))]
        private static unsafe partial string _GetVersionString();

        /// <summary>
        /// The description is an out pointer on the native side, and the marshaller converts it
        /// into the out string after the call.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwGetError", StringMarshalling = StringMarshalling.Custom, StringMarshallingCustomType = typeof(CustomStringMarshaller))]
        private static unsafe partial int _GetError(out string description);

        /// <summary>
        /// The callback type crosses the boundary as-is, with no marshalling attributes.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwSetErrorCallback")]
        private static partial GlfwErrorUnmanagedCallback _SetErrorCallback(GlfwErrorUnmanagedCallback callback);

        [LibraryImport("glfw", EntryPoint = "glfwGetMonitors")]
        private static unsafe partial GlfwMonitor* _GetMonitors(out int count);

        [LibraryImport("glfw", EntryPoint = "glfwGetPrimaryMonitor")]
        private static unsafe partial GlfwMonitor _GetPrimaryMonitor();

        [LibraryImport("glfw", EntryPoint = "glfwGetMonitorPos")]
        private static unsafe partial void _GetMonitorPos(GlfwMonitor monitor, out int xPos, out int yPos);

        [LibraryImport("glfw", EntryPoint = "glfwGetMonitorWorkarea")]
        private static unsafe partial void _GetMonitorWorkArea(GlfwMonitor monitor, out int xPos, out int yPos, out int width, out int height);

        [LibraryImport("glfw", EntryPoint = "glfwGetMonitorPhysicalSize")]
        private static unsafe partial void _GetMonitorPhysicalSize(GlfwMonitor monitor, out int widthMillimeters, out int heightMillimeters);

        [LibraryImport("glfw", EntryPoint = "glfwGetMonitorContentScale")]
        private static unsafe partial void _GetMonitorContentScale(GlfwMonitor monitor, out float xScale, out float yScale);

        [LibraryImport("glfw", EntryPoint = "glfwGetMonitorName", StringMarshalling = StringMarshalling.Custom, StringMarshallingCustomType = typeof(CustomStringMarshaller))]
        private static unsafe partial string _GetMonitorName(GlfwMonitor monitor);

        [LibraryImport("glfw", EntryPoint = "glfwSetMonitorUserPointer")]
        private static unsafe partial void _SetMonitorUserPointer(GlfwMonitor monitor, void* pointer);

        [LibraryImport("glfw", EntryPoint = "glfwGetMonitorUserPointer")]
        private static unsafe partial void* _GetMonitorUserPointer(GlfwMonitor monitor);

        [LibraryImport("glfw", EntryPoint = "glfwSetMonitorCallback")]
        private static partial GlfwMonitorUnmanagedCallback _SetMonitorCallback(GlfwMonitorUnmanagedCallback callback);

        [LibraryImport("glfw", EntryPoint = "glfwGetVideoModes")]
        private static unsafe partial GlfwVidMode* _GetVideoModes(GlfwMonitor monitor, out int count);

        [LibraryImport("glfw", EntryPoint = "glfwGetVideoMode")]
        private static unsafe partial GlfwVidMode* _GetVideoMode(GlfwMonitor monitor);

        [LibraryImport("glfw", EntryPoint = "glfwSetGamma")]
        private static unsafe partial void _SetGamma(GlfwMonitor monitor, float gamma);

        [LibraryImport("glfw", EntryPoint = "glfwGetGammaRamp")]
        private static unsafe partial GlfwGammaRamp* _GetGammaRamp(GlfwMonitor monitor);

        [LibraryImport("glfw", EntryPoint = "glfwSetGammaRamp")]
        private static unsafe partial void _SetGammaRamp(GlfwMonitor monitor, GlfwGammaRamp* ramp);

        [LibraryImport("glfw", EntryPoint = "glfwDestroyWindow")]
        private static unsafe partial void _DestroyWindow(GlfwWindow window);

        [LibraryImport("glfw", EntryPoint = "glfwWindowShouldClose")]
        private static unsafe partial int _WindowShouldClose(GlfwWindow window);

        [LibraryImport("glfw", EntryPoint = "glfwSetWindowShouldClose")]
        private static unsafe partial void _SetWindowShouldClose(GlfwWindow window, int value);

        /// <summary>
        /// The wrapper calls this stub only when HasGetWindowTitle is true, so a library that lacks
        /// this export does not raise an EntryPointNotFoundException at the call site.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwGetWindowTitle", StringMarshalling = StringMarshalling.Custom, StringMarshallingCustomType = typeof(CustomStringMarshaller))]
        private static unsafe partial string _GetWindowTitle(GlfwWindow window);

        [LibraryImport("glfw", EntryPoint = "glfwSetWindowIcon")]
        private static unsafe partial void _SetWindowIcon(GlfwWindow window, int count, GlfwImage* images);
    }
}
