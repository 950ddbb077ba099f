using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Ellatix.GlfwApi;

/// <summary>
/// GLFW is an Open Source, multi-platform library for OpenGL, OpenGL ES and Vulkan application development. It provides a simple, platform-independent API for creating windows, contexts and surfaces, reading input, handling events, etc.
/// </summary>
public static partial class Glfw
{
    /// <summary>
    /// Glfw is an Open Source, multi-platform library for OpenGL, OpenGL ES and Vulkan application development. It provides a simple, platform-independent API for creating windows, contexts and surfaces, reading input, handling events, etc.
    /// </summary>
    public static partial class PInvoke
    {
        /// <summary>
        /// Sets the icon for the specified window.
        /// *
        /// This function sets the icon of the specified window. If passed an array of candidate images,
        /// those of or closest to the sizes desired by the system are selected. If no images are
        /// specified, the window reverts to its default icon.
        /// *
        /// The pixels are 32-bit, little-endian, non-premultiplied RGBA, i.e. eight bits per channel with
        /// the red channel first. They are arranged canonically as packed sequential rows, starting from
        /// the top-left corner.
        /// *
        /// The desired image sizes varies depending on platform and system settings. The selected images
        /// will be rescaled as needed. Good sizes include 16x16, 32x32 and 48x48.
        /// *
        /// @param[in] window The window whose icon to set.
        /// @param[in] count The number of images in the specified array, or zero to revert to the default window icon.
        /// @param[in] images The images to create the icon from. This is ignored if `count` is zero.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED, @ref GLFW_INVALID_VALUE and @ref
        /// GLFW_PLATFORM_ERROR.
        /// *
        /// @pointer_lifetime The specified image data is copied before this function returns.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_icon
        /// *
        /// @since Added in version 3.2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe void SetWindowIcon(GlfwWindow window, int count, GlfwImage* images)
        {
            // The trace is written before the native call, so if that call faults or never
            // returns, the last trace entry names the function that was entered. The image data
            // only has to stay readable until this call returns, because the native side copies
            // it. With count zero the pointer is ignored, so null is accepted and the window
            // reverts to its default icon.
            Log.Trace("SetWindowIcon");
            _SetWindowIcon(window, count, images);
        }

        /// <summary>
        /// The source generator writes the marshalling body for this partial method, and the
        /// runtime resolves the "glfw" library name on the first call that reaches it. Each out
        /// argument is passed as the address of a caller variable, so the native side never
        /// receives the null pointers its contract permits, and both values are always written. On
        /// error both come back as zero, which cannot be told apart from a window at the screen
        /// origin.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwGetWindowPos")]
        private static partial void _GetWindowPos(GlfwWindow window, out int xPos, out int yPos);

        /// <summary>
        /// Retrieves the position of the client area of the specified window.
        /// *
        /// This function retrieves the position, in screen coordinates, of the upper-left corner
        /// of the client area of the specified window.
        /// *
        /// Any or all of the position arguments may be `NULL`. If an error occurs, all non-`NULL` position
        /// arguments will be set to zero.
        /// *
        /// @param[in] window The window to query.
        /// @param[out] xpos Where to store the x-coordinate of the upper-left corner of the client area, or `NULL`.
        /// @param[out] ypos Where to store the y-coordinate of the upper-left corner of the client area, or `NULL`.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED, @ref GLFW_PLATFORM_ERROR and @ref
        /// GLFW_FEATURE_UNAVAILABLE (see remarks).
        /// *
        /// @remark @wayland There is no way for an application to retrieve the global position of its
        /// windows.  This function will always emit @ref GLFW_FEATURE_UNAVAILABLE.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_pos
        /// @sa @ref glfwSetWindowPos
        /// *
        /// @since Added in version 3.0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetWindowPos(GlfwWindow window, out int xPos, out int yPos)
        {
            // This must be called from the main thread, as must every wrapper in this class except
            // the attribute getter and the user pointer pair.
            Log.Trace("GetWindowPos");
            _GetWindowPos(window, out xPos, out yPos);
        }

        [LibraryImport("glfw", EntryPoint = "glfwSetWindowPos")]
        private static partial void _SetWindowPos(GlfwWindow window, int xPos, int yPos);

        /// <summary>
        /// Sets the position of the client area of the specified window.
        /// *
        /// This function sets the position, in screen coordinates, of the upper-left corner of the client
        /// area of the specified windowed mode window. If the window is a full screen window, this
        /// function does nothing.
        /// *
        /// __Do not use this function__ to move an already visible window unless you have very good reasons for doing so, as it will confuse and annoy the user.
        /// *
        /// The window manager may put limits on what positions are allowed. GLFW cannot and should not
        /// override these limits.
        /// *
        /// @param[in] window The window to query.
        /// @param[in] xpos The x-coordinate of the upper-left corner of the client area.
        /// @param[in] ypos The y-coordinate of the upper-left corner of the client area.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED, @ref GLFW_PLATFORM_ERROR and @ref
        /// GLFW_FEATURE_UNAVAILABLE (see remarks).
        /// *
        /// @remark @wayland There is no way for an application to set the global position of its windows.
        /// This function will emit @ref GLFW_FEATURE_UNAVAILABLE.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_pos
        /// @sa @ref glfwGetWindowPos
        /// *
        /// @since Added in version 3.0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetWindowPos(GlfwWindow window, int xPos, int yPos)
        {
            Log.Trace("SetWindowPos");
            // Coordinates are for the client area's upper-left corner, not the outer frame. To put
            // the frame's corner at (0, 0) when GetWindowFrameSize reports left 8 and top 31, pass
            // (8, 31). On Wayland the call does nothing except report GLFW_FEATURE_UNAVAILABLE.
            _SetWindowPos(window, xPos, yPos);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetWindowSize")]
        private static partial void _GetWindowSize(GlfwWindow window, out int width, out int height);

        /// <summary>
        /// Retrieves the size of the client area of the specified window.
        /// *
        /// This function retrieves the size, in screen coordinates, of the client area of the specified
        /// window. If you wish to retrieve the size of the framebuffer of the window in pixels, see @ref
        /// glfwGetFramebufferSize.
        /// *
        /// Any or all of the size arguments may be `NULL`.  If an error occurs, all non-`NULL` size
        /// arguments will be set to zero.
        /// *
        /// @param[in] window The window whose size to retrieve.
        /// @param[out] width Where to store the width, in screen coordinates, of the client area, or `NULL`.
        /// @param[out] height Where to store the height, in screen coordinates, of the client area, or `NULL`.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED and @ref GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_size
        /// @sa @ref glfwSetWindowSize
        /// @sa @ref glfwGetFramebufferSize
        /// *
        /// @since Added in version 1.0.
        /// @glfw3 Added window handle parameter.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetWindowSize(GlfwWindow window, out int width, out int height)
        {
            Log.Trace("GetWindowSize");
            // These are screen coordinates, so they can differ from the framebuffer's pixel size.
            // Do not use them directly as viewport dimensions.
            _GetWindowSize(window, out width, out height);
        }

        [LibraryImport("glfw", EntryPoint = "glfwSetWindowSizeLimits")]
        private static partial void _SetWindowSizeLimits(GlfwWindow window, int minWidth, int minHeight, int maxWidth, int maxHeight);

        /// <summary>
        /// Sets the size limits of the specified window.
        /// *
        /// This function sets the size limits, in screen coordinates, of the client area of the specified window.
        /// *
        /// The size limits are applied immediately to a windowed mode window and may cause it to be
        /// resized.
        /// *
        /// The maximum dimensions must be greater than or equal to the minimum dimensions and all must be
        /// greater than or equal to zero.
        /// *
        /// __It is very strongly recommended that you set both limits__  even if you set them to the same value . This is because some window managers (notably KDE) actually prefer some hints
        /// over others, meaning that your window could become unresizable.
        /// *
        /// @param[in] window The window to set limits for.
        /// @param[in] minwidth The minimum width, in screen coordinates, of the client area, or
        /// `GLFW_DONT_CARE`.
        /// @param[in] minheight The minimum height, in screen coordinates, of the client area, or
        /// `GLFW_DONT_CARE`.
        /// @param[in] maxwidth The maximum width, in screen coordinates, of the client area, or
        /// `GLFW_DONT_CARE`.
        /// @param[in] maxheight The maximum height, in screen coordinates, of the client area, or
        /// `GLFW_DONT_CARE`.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED, @ref GLFW_INVALID_VALUE and @ref
        /// GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_sizelimits
        /// @sa @ref glfwSetWindowAspectRatio
        /// *
        /// @since Added in version 3.2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetWindowSizeLimits(GlfwWindow window, int minWidth, int minHeight, int maxWidth, int maxHeight)
        {
            Log.Trace("SetWindowSizeLimits");
            // Any one of the four limits may be GLFW_DONT_CARE on its own. Otherwise every value
            // must be at least zero and each maximum at least its minimum, as in 640x480 up to
            // 1920x1080. Bad values fall under GLFW_INVALID_VALUE. A windowed window outside the
            // new limits is resized at once.
            _SetWindowSizeLimits(window, minWidth, minHeight, maxWidth, maxHeight);
        }

        [LibraryImport("glfw", EntryPoint = "glfwSetWindowAspectRatio")]
        private static partial void _SetWindowAspectRatio(GlfwWindow window, int numerator, int denominator);

        /// <summary>
        /// Sets the aspect ratio of the specified window.
        /// *
        /// This function sets the required aspect ratio of the client area of the specified window. The
        /// aspect ratio is specified as a numerator and a denominator and both values must be greater than
        /// zero.  For example, the common 16:9 aspect ratio is specified as 16 and 9, respectively.
        /// *
        /// If the numerator and denominator is set to `GLFW_DONT_CARE` then the aspect ratio limit is
        /// disabled.
        /// *
        /// The aspect ratio is applied immediately to a windowed mode window and may cause it to be
        /// resized.
        /// *
        /// @param[in] window The window to set limits for.
        /// @param[in] numer The numerator of the desired aspect ratio, or `GLFW_DONT_CARE`.
        /// @param[in] denom The denominator of the desired aspect ratio, or `GLFW_DONT_CARE`.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED, @ref GLFW_INVALID_VALUE and @ref
        /// GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_sizelimits
        /// @sa @ref glfwSetWindowSizeLimits
        /// *
        /// @since Added in version 3.2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetWindowAspectRatio(GlfwWindow window, int numerator, int denominator)
        {
            Log.Trace("SetWindowAspectRatio");
            // The ratio is a pair, not a quotient: 16, 9 and 1920, 1080 describe the same
            // constraint. Both values must be positive, or both GLFW_DONT_CARE to lift the
            // constraint. A windowed window is resized immediately to fit.
            _SetWindowAspectRatio(window, numerator, denominator);
        }

        [LibraryImport("glfw", EntryPoint = "glfwSetWindowSize")]
        private static partial void _SetWindowSize(GlfwWindow window, int width, int height);

        /// <summary>
        /// Sets the size of the client area of the specified window.
        /// *
        /// This function sets the size, in screen coordinates, of the client area of the specified window.
        /// *
        /// For full screen windows, this function updates the resolution of its desired video mode and
        /// switches to the video mode closest to it, without affecting the window's context. As the
        /// context is unaffected, the bit depths of the framebuffer remain unchanged.
        /// *
        /// If you wish to update the refresh rate of the desired video mode in addition to its resolution,
        /// see @ref glfwSetWindowMonitor.
        /// *
        /// The window manager may put limits on what sizes are allowed. GLFW cannot and should not
        /// override these limits.
        /// *
        /// @param[in] window The window to resize.
        /// @param[in] width The desired width, in screen coordinates, of the window client area.
        /// @param[in] height The desired height, in screen coordinates, of the window client area.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED, @ref GLFW_INVALID_VALUE and @ref
        /// GLFW_PLATFORM_ERROR.
        /// *
        /// @remark @wayland A full screen window will not attempt to change the mode, no matter what the
        /// requested size or refresh rate.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_size
        /// @sa @ref glfwGetWindowSize
        /// @sa @ref glfwSetWindowMonitor
        /// *
        /// @since Added in version 1.0.
        /// @glfw3 Added window handle parameter.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetWindowSize(GlfwWindow window, int width, int height)
        {
            Log.Trace("SetWindowSize");
            // For a full screen window this changes the video mode to the closest available one
            // instead of resizing a window. Framebuffer bit depths stay unchanged. On Wayland a
            // full screen window keeps its mode whatever size is requested.
            _SetWindowSize(window, width, height);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetFramebufferSize")]
        private static partial void _GetFramebufferSize(GlfwWindow window, out int width, out int height);

        /// <summary>
        /// Retrieves the size of the framebuffer of the specified window.
        /// *
        /// This function retrieves the size, in pixels, of the framebuffer of the specified window. If you
        /// wish to retrieve the size of the window in screen coordinates, see @ref glfwGetWindowSize.
        /// *
        /// Any or all of the size arguments may be `NULL`.  If an error occurs, all non-`NULL` size
        /// arguments will be set to zero.
        /// *
        /// @param[in] window The window whose framebuffer to query.
        /// @param[out] width Where to store the width, in pixels, of the framebuffer, or `NULL`.
        /// @param[out] height Where to store the height, in pixels, of the framebuffer, or `NULL`.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED and @ref GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_fbsize
        /// @sa @ref glfwSetFramebufferSizeCallback
        /// *
        /// @since Added in version 3.0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetFramebufferSize(GlfwWindow window, out int width, out int height)
        {
            Log.Trace("GetFramebufferSize");
            // These values are pixels, not screen coordinates, and they are the ones to use for a
            // graphics viewport. Where the content scale is 2.0, an 800x600 window may report a
            // 1600x1200 framebuffer.
            _GetFramebufferSize(window, out width, out height);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetWindowFrameSize")]
        private static partial void _GetWindowFrameSize(GlfwWindow window, out int left, out int top, out int right, out int bottom);

        /// <summary>
        /// Retrieves the size of the frame of the window.
        /// *
        /// This function retrieves the size, in screen coordinates, of each edge of the frame of the
        /// specified window. This size includes the title bar, if the window has one. The size of the
        /// frame may vary depending on the  status of the window at the time of the call.
        /// *
        /// Any or all of the size arguments may be `NULL`. If an error occurs, all non-`NULL` size
        /// arguments will be set to zero.
        /// *
        /// @param[in] window The window whose frame size to query.
        /// @param[out] left Where to store the size, in screen coordinates, of the left edge of the window
        /// frame, or `NULL`.
        /// @param[out] top Where to store the size, in screen coordinates, of the top edge of the window
        /// frame, or `NULL`.
        /// @param[out] right Where to store the size, in screen coordinates, of the right edge of the
        /// window frame, or `NULL`.
        /// @param[out] bottom Where to store the size, in screen coordinates, of the bottom edge of the
        /// window frame, or `NULL`.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED and @ref GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_size
        /// *
        /// @since Added in version 3.1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetWindowFrameSize(GlfwWindow window, out int left, out int top, out int right, out int bottom)
        {
            Log.Trace("GetWindowFrameSize");
            // Add the edges to the client size to get the outer size. An 800x600 client area with
            // edges of 8, 31, 8 and 8 occupies 816x639. Edge sizes depend on the window's state,
            // so read them again after maximizing or changing decoration.
            _GetWindowFrameSize(window, out left, out top, out right, out bottom);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetWindowContentScale")]
        private static partial void _GetWindowContentScale(GlfwWindow window, out float xScale, out float yScale);

        /// <summary>
        /// Retrieves the content scale for the specified window.
        /// *
        /// This function retrieves the content scale for the specified window. The content scale is the
        /// ratio between the current DPI and the platform's default DPI. This is especially important for
        /// text and any UI elements. If the pixel dimensions of your UI scaled by this look appropriate on
        /// your machine then it should appear at a reasonable size on other machines regardless of their
        /// DPI and scaling settings. This relies on the system DPI and scaling settings being somewhat
        /// correct.
        /// *
        /// The content scale may depend on both the monitor resolution and pixel density and on user
        /// settings. It may be very different from the raw DPI calculated from the physical size and
        /// current resolution.
        /// *
        /// @param[in] window The window to query.
        /// @param[out] xscale Where to store the x-axis content scale, or `NULL`.
        /// @param[out] yscale Where to store the y-axis content scale, or `NULL`.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED and @ref GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_scale
        /// @sa @ref glfwSetWindowContentScaleCallback
        /// @sa @ref glfwGetMonitorContentScale
        /// *
        /// @since Added in version 3.3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetWindowContentScale(GlfwWindow window, out float xScale, out float yScale)
        {
            Log.Trace("GetWindowContentScale");
            // Scale is given per axis and may be fractional. At 1.5, a UI element designed at 20
            // pixels should be drawn at 30 pixels.
            _GetWindowContentScale(window, out xScale, out yScale);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetWindowOpacity")]
        private static partial float _GetWindowOpacity(GlfwWindow window);

        /// <summary>
        /// Returns the opacity of the whole window.
        /// *
        /// This function returns the opacity of the window, including any decorations.
        /// *
        /// The opacity (or alpha) value is a positive finite number between zero and one, where zero is
        /// fully transparent and one is fully opaque. If the system does not support whole window
        /// transparency, this function always returns one.
        /// *
        /// The initial opacity value for newly created windows is one.
        /// *
        /// @param[in] window The window to query.
        /// @return The opacity value of the specified window.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED and @ref GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_transparency
        /// @sa @ref glfwSetWindowOpacity
        /// *
        /// @since Added in version 3.3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetWindowOpacity(GlfwWindow window)
        {
            Log.Trace("GetWindowOpacity");
            // The result lies between zero and one. Where whole-window transparency is unsupported
            // it is always one, so reading one does not prove an earlier SetWindowOpacity took
            // effect.
            return _GetWindowOpacity(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwSetWindowOpacity")]
        private static partial void _SetWindowOpacity(GlfwWindow window, float opacity);

        /// <summary>
        /// Sets the opacity of the whole window.
        /// *
        /// This function sets the opacity of the window, including any decorations.
        /// The opacity (or alpha) value is a positive finite number between zero and one, where zero is
        /// fully transparent and one is fully opaque.
        /// *
        /// The initial opacity value for newly created windows is one.
        /// *
        /// A window created with framebuffer transparency may not use whole window transparency. The
        /// results of doing this are undefined.
        /// *
        /// @param[in] window The window to set the opacity for.
        /// @param[in] opacity The desired opacity of the specified window.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED, @ref GLFW_INVALID_VALUE and @ref
        /// GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_transparency
        /// @sa @ref glfwGetWindowOpacity
        /// *
        /// @since Added in version 3.3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetWindowOpacity(GlfwWindow window, float opacity)
        {
            Log.Trace("SetWindowOpacity");
            // Values outside zero to one fall under GLFW_INVALID_VALUE. Combining this with
            // framebuffer transparency gives undefined results.
            _SetWindowOpacity(window, opacity);
        }

        [LibraryImport("glfw", EntryPoint = "glfwIconifyWindow")]
        private static partial void _IconifyWindow(GlfwWindow window);

        /// <summary>
        /// Iconifies the specified window.
        /// *
        /// This function iconifies (minimizes) the specified window if it was previously restored. If the
        /// window is already iconified, this function does nothing.
        /// *
        /// If the specified window is a full screen window, GLFW restores the original video mode before
        /// iconifying the window.
        /// *
        /// @param[in] window The window to iconify.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED and @ref GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_iconify
        /// @sa @ref glfwRestoreWindow
        /// @sa @ref glfwMaximizeWindow
        /// *
        /// @since Added in version 2.1.
        /// @glfw3 Added window handle parameter.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void IconifyWindow(GlfwWindow window)
        {
            Log.Trace("IconifyWindow");
            // A full screen window gets its monitor's original video mode back before it is
            // minimized. The call does nothing if the window is already iconified.
            _IconifyWindow(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwRestoreWindow")]
        private static partial void _RestoreWindow(GlfwWindow window);

        /// <summary>
        /// Restores the specified window.
        /// *
        /// This function restores the specified window if it was previously iconified (minimized) or
        /// maximized. If the window is already restored, this function does nothing.
        /// *
        /// If the specified window is an iconified full screen window, its desired video mode is set
        /// immediately and its full screen context is restored. If the window is already restored, this
        /// function does nothing.
        /// *
        /// @param[in] window The window to restore.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED and @ref GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_iconify
        /// @sa @ref glfwIconifyWindow
        /// @sa @ref glfwMaximizeWindow
        /// *
        /// @since Added in version 2.1.
        /// @glfw3 Added window handle parameter.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void RestoreWindow(GlfwWindow window)
        {
            Log.Trace("RestoreWindow");
            // This undoes both iconify and maximize. For an iconified full screen window it
            // re-applies the desired video mode. Because it does nothing on a window that is
            // already restored, callers need no state check first.
            _RestoreWindow(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwMaximizeWindow")]
        private static partial void _MaximizeWindow(GlfwWindow window);

        /// <summary>
        /// Maximizes the specified window.
        /// *
        /// This function maximizes the specified window if it was previously not maximized. If the window
        /// is already maximized, this function does nothing.
        /// *
        /// If the specified window is a full screen window, this function does nothing.
        /// *
        /// @param[in] window The window to maximize.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED, @ref GLFW_PLATFORM_ERROR and @ref
        /// GLFW_FEATURE_UNAVAILABLE (see remarks).
        /// *
        /// @par Thread Safety
        /// This function must only be called from the main thread.
        /// *
        /// @sa @ref window_iconify
        /// @sa @ref glfwIconifyWindow
        /// @sa @ref glfwRestoreWindow
        /// *
        /// @since Added in version 3.2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void MaximizeWindow(GlfwWindow window)
        {
            Log.Trace("MaximizeWindow");
            // This has no effect on full screen windows or on windows already maximized.
            _MaximizeWindow(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwShowWindow")]
        private static partial void _ShowWindow(GlfwWindow window);

        /// <summary>
        /// Makes the specified window visible.
        /// *
        /// This function makes the specified window visible if it was previously hidden. If the window is
        /// already visible or is in full screen mode, this function does nothing.
        /// *
        /// @param[in] window The window to make visible.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED and @ref GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_hide
        /// @sa @ref glfwHideWindow
        /// *
        /// @since Added in version 3.0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ShowWindow(GlfwWindow window)
        {
            Log.Trace("ShowWindow");
            // This does nothing in full screen mode or when the window is already visible.
            _ShowWindow(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwHideWindow")]
        private static partial void _HideWindow(GlfwWindow window);

        /// <summary>
        /// Hides the specified window.
        /// *
        /// This function hides the specified window if it was previously visible. If the window is already
        /// hidden or is in full screen mode, this function does nothing.
        /// *
        /// @param[in] window The window to hide.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED and @ref GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_hide
        /// @sa @ref glfwShowWindow
        /// *
        /// @since Added in version 3.0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void HideWindow(GlfwWindow window)
        {
            Log.Trace("HideWindow");
            // This does nothing in full screen mode or when the window is already hidden.
            _HideWindow(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwFocusWindow")]
        private static partial void _FocusWindow(GlfwWindow window);

        /// <summary>
        /// Brings the specified window to front and sets input focus.
        /// *
        /// This function brings the specified window to front and sets input focus. The window should
        /// already be visible and not iconified.
        /// *
        /// By default, both windowed and full screen mode windows are focused when initially created. Set
        /// the <a href="@ref GLFW_FOCUSED_hint">GLFW_FOCUSED</a> to disable this behavior.
        /// *
        /// Do not use this function to steal focus from other applications unless you are certain that is
        /// what the user wants. Focus stealing can be extremely disruptive.
        /// *
        /// For a less disruptive way of getting the user's attention, see @ref glfwRequestWindowAttention.
        /// *
        /// @param[in] window The window to give input focus.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED and @ref GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_focus
        /// @sa @ref glfwRequestWindowAttention
        /// *
        /// @since Added in version 3.2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void FocusWindow(GlfwWindow window)
        {
            Log.Trace("FocusWindow");
            // The window should already be visible and not iconified, so call ShowWindow or
            // RestoreWindow first when needed.
            _FocusWindow(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwRequestWindowAttention")]
        private static partial void _RequestWindowAttention(GlfwWindow window);

        /// <summary>
        /// Requests user attention to the specified window.
        /// *
        /// This function requests user attention to the specified window. On platforms where this is not
        /// supported, attention is requested to the application as a whole.
        /// *
        /// Once the user has given attention, usually by focusing the window or application, the system
        /// will end the request automatically.
        /// *
        /// @param[in] window The window to request attention to.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED and @ref GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_attention
        /// *
        /// @since Added in version 3.3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void RequestWindowAttention(GlfwWindow window)
        {
            Log.Trace("RequestWindowAttention");
            // The request ends on its own once the user gives the window or application attention,
            // so nothing needs to cancel it.
            _RequestWindowAttention(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetWindowMonitor")]
        private static partial GlfwMonitor _GetWindowMonitor(GlfwWindow window);

        /// <summary>
        /// Returns the monitor that the window uses for full screen mode.
        /// *
        /// This function returns the handle of the monitor that the specified window is in full screen on.
        /// *
        /// @param[in] window The window to query.
        /// @return The monitor, or `NULL` if the window is in windowed mode or an [error](@ref
        /// error_handling) occurred.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_monitor
        /// @sa @ref glfwSetWindowMonitor
        /// *
        /// @since Added in version 3.3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwMonitor GetWindowMonitor(GlfwWindow window)
        {
            Log.Trace("GetWindowMonitor");
            // Null has two meanings: the window is in windowed mode, or the call failed. The
            // return value alone does not separate them.
            return _GetWindowMonitor(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwSetWindowMonitor")]
        private static partial void _SetWindowMonitor(GlfwWindow window, GlfwMonitor monitor, int xPos, int yPos, int width, int height, int refreshRate);

        /// <summary>
        /// Sets the monitor that the window uses for full screen mode or, if the monitor is `NULL`, makes
        /// it windowed mode.
        /// *
        /// When setting a monitor, this function updates the width, height and refresh rate of the desired
        /// video mode and switches to the video mode closest to it. The window position is ignored when
        /// setting a monitor. The context and framebuffer are unaffected.
        /// *
        /// When the monitor is `NULL`, the position, width and height are used to place the window content
        /// area. The refresh rate is ignored when no monitor is specified. The context and framebuffer are
        /// unaffected.
        /// *
        /// When a window transitions from full screen to windowed mode, this function restores any
        /// previous window settings such as whether it is decorated, floating, resizable, has size or
        /// aspect ratio limits, etc.
        /// *
        /// @param[in] window The window whose monitor, size or video mode to set.
        /// @param[in] monitor The desired monitor, or `NULL` to set windowed mode.
        /// @param[in] xpos The desired x-coordinate of the upper-left corner of the content area.
        /// @param[in] ypos The desired y-coordinate of the upper-left corner of the content area.
        /// @param[in] width The desired with, in screen coordinates, of the content area or video mode.
        /// @param[in] height The desired height, in screen coordinates, of the content area or video mode.
        /// @param[in] refreshRate The desired refresh rate, in Hz, of the video mode, or `GLFW_DONT_CARE`.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED, @ref GLFW_INVALID_ENUM and @ref
        /// GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_monitor
        /// @sa @ref window_full_screen
        /// @sa @ref glfwGetWindowMonitor
        /// @sa @ref glfwSetWindowSize
        /// *
        /// @since Added in version 3.2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetWindowMonitor(GlfwWindow window, GlfwMonitor monitor, int xPos, int yPos, int width, int height, int refreshRate)
        {
            Log.Trace("SetWindowMonitor");
            // With a monitor, xPos and yPos are ignored, and width, height and refreshRate select
            // the closest video mode. With a null monitor, the window content area is placed at
            // the given position and refreshRate is ignored. For example, (window, null, 100, 100,
            // 1280, 720, GLFW_DONT_CARE) gives a 1280x720 window at (100, 100). Returning to
            // windowed mode also brings back the decoration, resizability, size limits and aspect
            // ratio set earlier.
            _SetWindowMonitor(window, monitor, xPos, yPos, width, height, refreshRate);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetWindowAttrib")]
        private static partial int _GetWindowAttrib(GlfwWindow window, int attrib);

        /// <summary>
        /// Returns an attribute of the specified window.
        /// *
        /// This function returns the value of an attribute of the specified window or its OpenGL or OpenGL
        /// ES context.
        /// *
        /// @param[in] window The window to query.
        /// @param[in] attrib The [window attribute](@ref window_attribs) whose value to return.
        /// @return The value of the attribute, or zero if an [error](@ref error_handling) occurred.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED, @ref GLFW_INVALID_ENUM and @ref
        /// GLFW_PLATFORM_ERROR.
        /// *
        /// @thread_safety This function may be called from any thread.  Access is not synchronized.
        /// *
        /// @sa @ref window_attribs
        /// *
        /// @since Added in version 3.0.  Replaces `glfwGetGLFWindowParam` and `glfwGetGLFWindowSize`.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetWindowAttrib(GlfwWindow window, int attrib)
        {
            Log.Trace("GetWindowAttrib");
            // Zero is both the error result and the value of an attribute that is false, so a zero
            // read alone proves neither. This and the user pointer pair are the only calls here
            // documented as usable off the main thread. Access is not synchronized, so a value
            // read from another thread may already be out of date.
            return _GetWindowAttrib(window, attrib);
        }

        [LibraryImport("glfw", EntryPoint = "glfwSetWindowAttrib")]
        private static partial void _SetWindowAttrib(GlfwWindow window, int attrib, int value);

        /// <summary>
        /// Sets an attribute of the specified window.
        /// *
        /// This function sets the value of an attribute of the specified window.
        /// *
        /// The supported attributes are <a href="@ref GLFW_DECORATED_attrib">GLFW_DECORATED</a>, <a
        /// href="@ref GLFW_RESIZABLE_attrib">GLFW_RESIZABLE</a>, <a href="@ref GLFW_FLOATING_attrib">GLFW_FLOATING</a>, <a href="@ref GLFW_AUTO_ICONIFY_attrib">GLFW_AUTO_ICONIFY</a> and <a href="@ref GLFW_FOCUS_ON_SHOW_attrib">GLFW_FOCUS_ON_SHOW</a>.
        /// *
        /// Some of these attributes are ignored for full screen windows. The new value will take effect if
        /// the window is later made windowed.
        /// *
        /// Some of these attributes are ignored for windowed mode windows. The new value will take effect
        /// if the window is later made full screen.
        /// *
        /// @param[in] window The window to set the attribute for.
        /// @param[in] attrib A supported window attribute.
        /// @param[in] value `GLFW_TRUE` or `GLFW_FALSE`.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED, @ref GLFW_INVALID_ENUM,
        /// @ref GLFW_INVALID_VALUE and @ref GLFW_PLATFORM_ERROR.
        /// *
        /// @remark Calling @ref glfwGetWindowAttrib will always return the latest value, even if that
        /// value is ignored by the current mode of the window.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_attribs
        /// *
        /// @since Added in version 3.3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SetWindowAttrib(GlfwWindow window, int attrib, int value)
        {
            Log.Trace("SetWindowAttrib");
            // The value must be GLFW_TRUE or GLFW_FALSE. An attribute ignored in the window's
            // current mode is still stored, and GetWindowAttrib returns it. A read-back therefore
            // does not show whether the attribute is actually in effect.
            _SetWindowAttrib(window, attrib, value);
        }

        [LibraryImport("glfw", EntryPoint = "glfwSetWindowUserPointer")]
        private static unsafe partial void _SetWindowUserPointer(GlfwWindow window, void* pointer);

        /// <summary>
        /// Sets the user pointer of the specified window.
        /// *
        /// This function sets the user-defined pointer of the specified window. The current value is
        /// retained until the window is destroyed. The initial value is `NULL`.
        /// *
        /// @param[in] window The window whose pointer to set.
        /// @param[in] pointer The new value.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED.
        /// *
        /// @thread_safety This function may be called from any thread.  Access is not synchronized.
        /// *
        /// @sa @ref window_userptr
        /// @sa @ref glfwGetWindowUserPointer
        /// *
        /// @since Added in version 3.0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe void SetWindowUserPointer(GlfwWindow window, void* pointer)
        {
            Log.Trace("SetWindowUserPointer");
            // The native side only stores this address until the window is destroyed, and never
            // frees it. Whatever it points at must stay valid, and stay at a fixed address, for as
            // long as it may be read back. A managed object therefore needs pinning or a GCHandle
            // first. This may be called from any thread, but access is not synchronized.
            _SetWindowUserPointer(window, pointer);
        }

        [LibraryImport("glfw", EntryPoint = "glfwGetWindowUserPointer")]
        private static unsafe partial void* _GetWindowUserPointer(GlfwWindow window);

        /// <summary>
        /// Returns the user pointer of the specified window.
        /// *
        /// This function returns the current value of the user-defined pointer of the specified window.
        /// The initial value is `NULL`.
        /// *
        /// @param[in] window The window whose pointer to return.
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED.
        /// *
        /// @thread_safety This function may be called from any thread.  Access is not synchronized.
        /// *
        /// @sa @ref window_userptr
        /// @sa @ref glfwSetWindowUserPointer
        /// *
        /// @since Added in version 3.0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe void* GetWindowUserPointer(GlfwWindow window)
        {
            Log.Trace("GetWindowUserPointer");
            // Returns null until a pointer has been set. Afterwards it hands back exactly what was
            // stored, with no check that the target is still alive.
            return _GetWindowUserPointer(window);
        }

        [LibraryImport("glfw", EntryPoint = "glfwSetWindowPosCallback")]
        private static partial GlfwWindowPosUnmanagedCallback _SetWindowPosCallback(GlfwWindow window, GlfwWindowPosUnmanagedCallback callback);

        /// <summary>
        /// Sets the position callback for the specified window.
        /// *
        /// This function sets the position callback of the specified window, which is called when
        /// the window is moved. The callback is provided with the screen position of the upper-left
        /// corner of the client area of the window.
        /// *
        /// @param[in] window The window whose callback to set.
        /// @param[in] callback The new callback, or `NULL` to remove the currently set callback.
        /// @return The previously set callback, or `NULL` if no callback was set or the library had not
        /// been [initialized](@ref intro_init).
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_pos
        /// *
        /// @since Added in version 3.0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwWindowPosUnmanagedCallback SetWindowPosCallback(GlfwWindow window, GlfwWindowPosUnmanagedCallback callback)
        {
            Log.Trace("SetWindowPosCallback");
            // Returns the previous callback so the caller can restore or chain it. The result is
            // null if none was set or the library was not initialized, and passing null removes
            // the current callback. The callback receives the client area's upper-left corner, in
            // the same coordinates as GetWindowPos.
            return _SetWindowPosCallback(window, callback);
        }

        [LibraryImport("glfw", EntryPoint = "glfwSetWindowSizeCallback")]
        private static partial GlfwWindowSizeUnmanagedCallback _SetWindowSizeCallback(GlfwWindow window, GlfwWindowSizeUnmanagedCallback callback);

        /// <summary>
        /// Sets the size callback for the specified window.
        /// *
        /// This function sets the size callback of the specified window, which is called when
        /// the window is resized. The callback is provided with the size, in screen coordinates, of
        /// the client area of the window.
        /// *
        /// @param[in] window The window whose callback to set.
        /// @param[in] [callback](@ref GLFWwindowsizefun) The new callback, or `NULL` to remove
        /// the currently set callback.
        /// @return The previously set callback, or `NULL` if no callback was set or the
        /// library had not been [initialized](@ref intro_init).
        /// *
        /// @errors Possible errors include @ref GLFW_NOT_INITIALIZED.
        /// *
        /// @thread_safety This function must only be called from the main thread.
        /// *
        /// @sa @ref window_size
        /// *
        /// @since Added in version 1.0.
        /// @glfw3 Added window handle parameter and return value.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static GlfwWindowSizeUnmanagedCallback SetWindowSizeCallback(GlfwWindow window, GlfwWindowSizeUnmanagedCallback callback)
        {
            Log.Trace("SetWindowSizeCallback");
            // The callback receives the client area size in screen coordinates, not framebuffer
            // pixels. Use the framebuffer size for viewport updates.
            return _SetWindowSizeCallback(window, callback);
        }

        /// <summary>
        /// Follows the same rule as the other callback setters: it returns the close callback that
        /// was replaced, and null removes the current one.
        /// </summary>
        [LibraryImport("glfw", EntryPoint = "glfwSetWindowCloseCallback")]
        private static partial GlfwWindowCloseUnmanagedCallback _SetWindowCloseCallback(GlfwWindow window, GlfwWindowCloseUnmanagedCallback callback);
    }
}
