/*
 * Binds GLFW's native exports and keeps a managed record of window titles, so a title can be read
 * back even where the loaded GLFW cannot return it. _CreateWindow and _SetWindowTitle wrap the raw
 * imports. Each forwards the call and then stores the title in a concurrent dictionary, keyed by
 * the window's pointer, and TitleOf reads that dictionary. Every title change has to go through
 * these wrappers, since calling the native imports directly would leave the stored title stale.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Ellatix.GlfwApi;

public static unsafe partial class Glfw
{
    /// <summary>GLFW_PLATFORM_X11, a value of the GLFW 3.4 platform init hint.</summary>
    public const int PlatformX11 = 0x00060004;

    /// <summary>
    /// Whether the loaded GLFW has glfwGetWindowTitle, which came with 3.4. Debian's libglfw3 is 3.3.
    /// </summary>
    internal static bool HasGetWindowTitle { get; private set; }

    public struct VersionInfo
    {
        public int Major;
        public int Minor;
        public int Revision;
    }

    public static partial class PInvoke
    {
        /// <summary>
        /// The last title given to GLFW for each window, which is what glfwGetWindowTitle returns;
        /// it answers in its place on GLFW 3.3.
        /// </summary>
        private static readonly ConcurrentDictionary<nint, string> WindowTitles = new();

        /// <summary>
        /// A pointer with no entry reads as the empty string rather than throwing.
        /// </summary>
        private static string TitleOf(GlfwWindow window) => WindowTitles.GetValueOrDefault((nint)window.Pointer, string.Empty);

        /// <summary>
        /// The title is stored only when GLFW returns a window; on a null return nothing is
        /// recorded and null goes back to the caller.
        /// </summary>
        private static GlfwWindowHandle* _CreateWindow(int width, int height, string title, GlfwMonitor monitor, GlfwWindowHandle* share)
        {
            var window = _CreateWindowNative(width, height, title, monitor, share);
            if (window != null)
                WindowTitles[(nint)window] = title;
            return window;
        }

        /// <summary>
        /// The native call runs before the record is updated, so the stored title is always the one
        /// GLFW was last given through here.
        /// </summary>
        private static void _SetWindowTitle(GlfwWindow window, string title)
        {
            _SetWindowTitleNative(window, title);
            WindowTitles[(nint)window.Pointer] = title;
        }

        /// <summary>
        /// Utf8 marshalling passes the managed string as a null-terminated UTF-8 copy that lives
        /// only for the duration of the call.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwCreateWindow", StringMarshalling = StringMarshalling.Utf8)]
        private static partial GlfwWindowHandle* _CreateWindowNative(int width, int height, string title, GlfwMonitor monitor, GlfwWindowHandle* share);

        [LibraryImport("glfw", EntryPoint = "glfwSetWindowTitle", StringMarshalling = StringMarshalling.Utf8)]
        private static partial void _SetWindowTitleNative(GlfwWindow window, string title);

        [LibraryImport("glfw", EntryPoint = "glfwDefaultWindowHints")]
        private static partial void _DefaultWindowHints();

        [LibraryImport("glfw", EntryPoint = "glfwWindowHint")]
        private static partial void _WindowHint(int hint, int value);

        [LibraryImport("glfw", EntryPoint = "glfwWindowHintString", StringMarshalling = StringMarshalling.Utf8)]
        private static partial void _WindowHintString(int hint, string value);

        [LibraryImport("glfw", EntryPoint = "glfwSetClipboardString", StringMarshalling = StringMarshalling.Utf8)]
        private static partial void _SetClipboardString(GlfwWindowHandle* window, string @string);

        [LibraryImport("glfw", EntryPoint = "glfwGetCurrentContext")]
        private static partial GlfwWindowHandle* _GetCurrentContext();

        /// <summary>
        /// Unlike the string imports, the name arrives as a raw byte pointer, so the caller must
        /// supply null-terminated bytes and keep them fixed for the call.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwGetProcAddress")]
        private static partial nint _GetProcAddress(byte* procName);

        [LibraryImport("glfw", EntryPoint = "glfwGetPlatform")]
        private static partial int _GetPlatform();

        /// <summary>
        /// GLFW's boolean answer comes back as an int, nonzero for true, and this import passes it
        /// through unconverted.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwPlatformSupported")]
        private static partial int _PlatformSupported(int platform);

        [LibraryImport("glfw", EntryPoint = "glfwInitVulkanLoader")]
        private static partial void _InitVulkanLoader(nint loader);

        [LibraryImport("glfw", EntryPoint = "glfwGetX11Display")]
        private static partial nint _GetX11Display();

        [LibraryImport("glfw", EntryPoint = "glfwSetX11SelectionString", StringMarshalling = StringMarshalling.Utf8)]
        private static partial void _SetX11SelectionString(string @string);

        [LibraryImport("glfw", EntryPoint = "glfwGetWaylandDisplay")]
        private static partial nint _GetWaylandDisplay();

        [LibraryImport("glfw", EntryPoint = "glfwGetEGLDisplay")]
        private static partial nint _GetEGLDisplay();
    }
}
