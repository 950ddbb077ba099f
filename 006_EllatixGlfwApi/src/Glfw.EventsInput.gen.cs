/*
 * Exposes GLFW's window-event callback setters, event-loop pumping, keyboard and mouse queries and
 * cursor functions as public static methods on the nested PInvoke class. Each public method writes
 * a Glfw.Log.Trace() entry and then passes its arguments unchanged to a private partial method.
 * That method's LibraryImport attribute binds it to the named entry point in the native "glfw"
 * library, and the .NET source generator produces its marshalling code. The wrappers add no checks
 * and keep no state, so argument rules, threading rules and return values are those of the native
 * function. Callback setters return what the native setter returns, which in GLFW is the callback
 * installed before the call.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Ellatix.GlfwApi;
public static partial class Glfw
{
    public static partial class PInvoke
    {
        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwWindowCloseUnmanagedCallback SetWindowCloseCallback(GlfwWindow window, GlfwWindowCloseUnmanagedCallback callback)
        {
            // Trace runs before the native call, so a log entry is written even if the native call
            // faults or blocks.
            Glfw.Log.Trace();
            // The returned handle is the window-close callback GLFW held before this call, so a
            // caller can keep it to chain to or later restore the earlier handler.
            return _SetWindowCloseCallback(window, callback);
        }

        // Reformatted from: glfwSetWindowCloseCallback
        [LibraryImport("glfw", EntryPoint = "glfwSetWindowRefreshCallback")]
        private static partial GlfwWindowRefreshUnmanagedCallback _SetWindowRefreshCallback(GlfwWindow window, GlfwWindowRefreshUnmanagedCallback callback);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwWindowRefreshUnmanagedCallback SetWindowRefreshCallback(GlfwWindow window, GlfwWindowRefreshUnmanagedCallback callback)
        {
            Glfw.Log.Trace();
            // As with the other setters, the new callback replaces any earlier one for this window
            // only, and the earlier one is handed back.
            return _SetWindowRefreshCallback(window, callback);
        }

        // Reformatted from: glfwSetWindowRefreshCallback
        [LibraryImport("glfw", EntryPoint = "glfwSetWindowFocusCallback")]
        private static partial GlfwWindowFocusUnmanagedCallback _SetWindowFocusCallback(GlfwWindow window, GlfwWindowFocusUnmanagedCallback callback);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwWindowFocusUnmanagedCallback SetWindowFocusCallback(GlfwWindow window, GlfwWindowFocusUnmanagedCallback callback)
        {
            Glfw.Log.Trace();
            // The window is forwarded as given; the wrapper does no null or validity check before
            // the native call.
            return _SetWindowFocusCallback(window, callback);
        }

        // Reformatted from: glfwSetWindowFocusCallback
        [LibraryImport("glfw", EntryPoint = "glfwSetWindowIconifyCallback")]
        private static partial GlfwWindowIconifyUnmanagedCallback _SetWindowIconifyCallback(GlfwWindow window, GlfwWindowIconifyUnmanagedCallback callback);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwWindowIconifyUnmanagedCallback SetWindowIconifyCallback(GlfwWindow window, GlfwWindowIconifyUnmanagedCallback callback)
        {
            Glfw.Log.Trace();
            // AggressiveInlining lets the JIT fold this wrapper into its caller, so the only extra
            // cost over a direct import is the trace call.
            return _SetWindowIconifyCallback(window, callback);
        }

        // Reformatted from: glfwSetWindowIconifyCallback
        [LibraryImport("glfw", EntryPoint = "glfwSetWindowMaximizeCallback")]
        private static partial GlfwWindowMaximizeUnmanagedCallback _SetWindowMaximizeCallback(GlfwWindow window, GlfwWindowMaximizeUnmanagedCallback callback);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwWindowMaximizeUnmanagedCallback SetWindowMaximizeCallback(GlfwWindow window, GlfwWindowMaximizeUnmanagedCallback callback)
        {
            Glfw.Log.Trace();
            // GLFW calls the installed maximize callback from inside event processing, that is,
            // during PollEvents, WaitEvents or WaitEventsTimeout.
            return _SetWindowMaximizeCallback(window, callback);
        }

        // Reformatted from: glfwSetWindowMaximizeCallback
        [LibraryImport("glfw", EntryPoint = "glfwSetFramebufferSizeCallback")]
        private static partial GlfwFramebufferSizeUnmanagedCallback _SetFramebufferSizeCallback(GlfwWindow window, GlfwFramebufferSizeUnmanagedCallback callback);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwFramebufferSizeUnmanagedCallback SetFramebufferSizeCallback(GlfwWindow window, GlfwFramebufferSizeUnmanagedCallback callback)
        {
            Glfw.Log.Trace();
            // Framebuffer size is in pixels and can differ from the window size in screen
            // coordinates on high-DPI displays, which is why it has its own callback.
            return _SetFramebufferSizeCallback(window, callback);
        }

        // Reformatted from: glfwSetFramebufferSizeCallback
        [LibraryImport("glfw", EntryPoint = "glfwSetWindowContentScaleCallback")]
        private static partial GlfwWindowContentScaleUnmanagedCallback _SetWindowContentScaleCallback(GlfwWindow window, GlfwWindowContentScaleUnmanagedCallback callback);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwWindowContentScaleUnmanagedCallback SetWindowContentScaleCallback(GlfwWindow window, GlfwWindowContentScaleUnmanagedCallback callback)
        {
            Glfw.Log.Trace();
            // The content-scale callback reports the ratio between the current DPI and the
            // platform default, for example 2.0 by 2.0 on a display scaled to 200 percent.
            return _SetWindowContentScaleCallback(window, callback);
        }

        // Reformatted from: glfwSetWindowContentScaleCallback
        [LibraryImport("glfw", EntryPoint = "glfwPollEvents")]
        private static partial void _PollEvents();

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void PollEvents()
        {
            // Processes only events already queued and returns at once; the installed callbacks
            // run on the calling thread during this call.
            Glfw.Log.Trace();
            _PollEvents();
        }

        // Reformatted from: glfwPollEvents
        [LibraryImport("glfw", EntryPoint = "glfwWaitEvents")]
        private static partial void _WaitEvents();

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WaitEvents()
        {
            // Blocks the calling thread until at least one event is queued, then processes events
            // as PollEvents does.
            Glfw.Log.Trace();
            _WaitEvents();
        }

        // Reformatted from: glfwWaitEvents
        [LibraryImport("glfw", EntryPoint = "glfwWaitEventsTimeout")]
        private static partial void _WaitEventsTimeout(double timeout);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void WaitEventsTimeout(double timeout)
        {
            // The timeout is in seconds, so 0.5 returns after at most half a second even if no
            // event arrives; GLFW expects a positive, finite value.
            Glfw.Log.Trace();
            _WaitEventsTimeout(timeout);
        }

        // Reformatted from: glfwWaitEventsTimeout
        [LibraryImport("glfw", EntryPoint = "glfwPostEmptyEvent")]
        private static partial void _PostEmptyEvent();

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void PostEmptyEvent()
        {
            // Posts an empty event that wakes a thread blocked in WaitEvents or WaitEventsTimeout,
            // so another thread can make the event loop run once.
            Glfw.Log.Trace();
            _PostEmptyEvent();
        }

        // Reformatted from: glfwPostEmptyEvent
        [LibraryImport("glfw", EntryPoint = "glfwGetInputMode")]
        private static partial int _GetInputMode(GlfwWindow window, int mode);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetInputMode(GlfwWindow window, int mode)
        {
            // Mode is a raw GLFW mode constant and the result is its raw int value; no enum
            // mapping happens here.
            Glfw.Log.Trace();
            return _GetInputMode(window, mode);
        }

        // Reformatted from: glfwGetInputMode
        [LibraryImport("glfw", EntryPoint = "glfwSetInputMode")]
        private static partial void _SetInputMode(GlfwWindow window, int mode, int value);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetInputMode(GlfwWindow window, int mode, int value)
        {
            // Mode and value are both passed as plain ints, so the caller must supply a value
            // valid for that mode.
            Glfw.Log.Trace();
            _SetInputMode(window, mode, value);
        }

        // Reformatted from: glfwSetInputMode
        [LibraryImport("glfw", EntryPoint = "glfwRawMouseMotionSupported")]
        private static partial int _RawMouseMotionSupported();

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int RawMouseMotionSupported()
        {
            // The result is GLFW's boolean as an int, 1 for true and 0 for false, so callers
            // should test it against zero.
            Glfw.Log.Trace();
            return _RawMouseMotionSupported();
        }

        // Reformatted from: glfwRawMouseMotionSupported
        [LibraryImport("glfw", EntryPoint = "glfwGetKeyName")]
        [return: MarshalUsing(typeof(CustomStringMarshaller))]
        private static partial string _GetKeyName(int key, int scancode);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetKeyName(int key, int scancode)
        {
            // The native call returns a character pointer, and CustomStringMarshaller turns it
            // into the returned string. How a null pointer, returned for keys with no printable
            // name, comes out is decided by that marshaller.
            Glfw.Log.Trace();
            return _GetKeyName(key, scancode);
        }

        // Reformatted from: glfwGetKeyName
        [LibraryImport("glfw", EntryPoint = "glfwGetKeyScancode")]
        private static partial int _GetKeyScanCode(int key);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetKeyScanCode(int key)
        {
            // Maps a key constant to the platform scancode; GLFW returns -1 when the key is
            // invalid or has no scancode.
            Glfw.Log.Trace();
            return _GetKeyScanCode(key);
        }

        // Reformatted from: glfwGetKeyScancode
        [LibraryImport("glfw", EntryPoint = "glfwGetKey")]
        private static partial int _GetKey(GlfwWindow window, int key);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetKey(GlfwWindow window, int key)
        {
            // Returns the last state GLFW recorded for the key on this window (press or release),
            // not a fresh hardware poll, so it only changes after events are processed.
            Glfw.Log.Trace();
            return _GetKey(window, key);
        }

        // Reformatted from: glfwGetKey
        [LibraryImport("glfw", EntryPoint = "glfwGetMouseButton")]
        private static partial int _GetMouseButton(GlfwWindow window, int button);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetMouseButton(GlfwWindow window, int button)
        {
            // Like GetKey, this reads the cached button state, which is updated only when events
            // are processed.
            Glfw.Log.Trace();
            return _GetMouseButton(window, button);
        }

        // Reformatted from: glfwGetMouseButton
        [LibraryImport("glfw", EntryPoint = "glfwGetCursorPos")]
        private static partial void _GetCursorPos(GlfwWindow window, out double xPos, out double yPos);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetCursorPos(GlfwWindow window, [Out] out double xPos, [Out] out double yPos)
        {
            // Both coordinates are written by the native call through the out parameters; they are
            // in screen coordinates relative to the top-left of the window's content area.
            Glfw.Log.Trace();
            _GetCursorPos(window, out xPos, out yPos);
        }

        // Reformatted from: glfwGetCursorPos
        [LibraryImport("glfw", EntryPoint = "glfwSetCursorPos")]
        private static partial void _SetCursorPos(GlfwWindow window, double xPos, double yPos);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetCursorPos(GlfwWindow window, double xPos, double yPos)
        {
            Glfw.Log.Trace();
            // Positions use the same content-area-relative screen coordinates that GetCursorPos
            // returns.
            _SetCursorPos(window, xPos, yPos);
        }

        // Reformatted from: glfwSetCursorPos
        [LibraryImport("glfw", EntryPoint = "glfwCreateCursor")]
        private static unsafe partial GlfwCursor _CreateCursor(GlfwImage* image, int xHot, int yHot);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe GlfwCursor CreateCursor(GlfwImage* image, int xHot, int yHot)
        {
            // The caller must keep the GlfwImage and its pixel buffer pinned for the call. xHot
            // and yHot are the hotspot's pixel offset from the image's top-left, so a 32 by 32
            // crosshair would use 16, 16 and an arrow with its tip in the corner 0, 0.
            Glfw.Log.Trace();
            return _CreateCursor(image, xHot, yHot);
        }

        // Reformatted from: glfwCreateCursor
        [LibraryImport("glfw", EntryPoint = "glfwCreateStandardCursor")]
        private static partial GlfwCursor _CreateStandardCursor(int shape);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwCursor CreateStandardCursor(int shape)
        {
            // Shape is a raw GLFW standard-cursor constant passed through without validation.
            Glfw.Log.Trace();
            return _CreateStandardCursor(shape);
        }

        // Reformatted from: glfwCreateStandardCursor
        [LibraryImport("glfw", EntryPoint = "glfwDestroyCursor")]
        private static partial void _DestroyCursor(GlfwCursor cursor);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void DestroyCursor(GlfwCursor cursor)
        {
            Glfw.Log.Trace();
            // After this call the handle must not be passed to SetCursor or used again.
            _DestroyCursor(cursor);
        }

        // Reformatted from: glfwDestroyCursor
        [LibraryImport("glfw", EntryPoint = "glfwSetCursor")]
        private static partial void _SetCursor(GlfwWindow window, GlfwCursor cursor);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetCursor(GlfwWindow window, GlfwCursor cursor)
        {
            Glfw.Log.Trace();
            // The cursor applies only while the pointer is over this window's content area.
            _SetCursor(window, cursor);
        }

        /// <summary>
        /// The key callback receives physical key events with key, scancode, action and modifier
        /// values, separate from the text-input callbacks below.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwSetKeyCallback")]
        private static partial GlfwKeyUnmanagedCallback _SetKeyCallback(GlfwWindow window, GlfwKeyUnmanagedCallback callback);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwKeyUnmanagedCallback SetKeyCallback(GlfwWindow window, GlfwKeyUnmanagedCallback callback)
        {
            Glfw.Log.Trace();
            // The returned handle is the key callback that was installed before this call.
            return _SetKeyCallback(window, callback);
        }

        /// <summary>
        /// The char callback receives Unicode code points produced by text input, so it fits
        /// typing, while the key callback fits shortcuts and controls.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwSetCharCallback")]
        private static partial GlfwCharUnmanagedCallback _SetCharCallback(GlfwWindow window, GlfwCharUnmanagedCallback callback);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwCharUnmanagedCallback SetCharCallback(GlfwWindow window, GlfwCharUnmanagedCallback callback)
        {
            Glfw.Log.Trace();
            return _SetCharCallback(window, callback);
        }

        /// <summary>
        /// The char-mods callback delivers each code point together with the modifier bits active
        /// when it was typed.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwSetCharModsCallback")]
        private static partial GlfwCharModsUnmanagedCallback _SetCharModsCallback(GlfwWindow window, GlfwCharModsUnmanagedCallback callback);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwCharModsUnmanagedCallback SetCharModsCallback(GlfwWindow window, GlfwCharModsUnmanagedCallback callback)
        {
            Glfw.Log.Trace();
            // The returned handle is the char-mods callback installed before this call, so a
            // caller can keep it to restore that handler.
            return _SetCharModsCallback(window, callback);
        }
    }
}
