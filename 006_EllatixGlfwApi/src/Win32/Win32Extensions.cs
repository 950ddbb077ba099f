namespace Ellatix.GlfwApi.Win32;

/// <summary>
/// GLFW Windows extensions.
/// </summary>
public static class Win32Extensions
{
    /// <summary>
    /// Returns the adapter device name of the specified monitor.
    /// </summary>
    /// <param name="monitor">The monitor to query.</param>
    /// <returns>The UTF-8 encoded adapter device name.</returns>
    public static string GetWin32Adapter(this GlfwMonitor monitor)
    {
        // The device name arrives as a managed string already converted from UTF-8 by the P/Invoke
        // layer.
        return Glfw.PInvoke.GetWin32Adapter(monitor);
    }

    /// <summary>
    /// Returns the display device name of the specified monitor.
    /// </summary>
    /// <param name="monitor">The monitor to query.</param>
    /// <returns>The UTF-8 encoded display device name.</returns>
    public static string GetWin32Monitor(this GlfwMonitor monitor)
    {
        return Glfw.PInvoke.GetWin32Monitor(monitor);
    }

    /// <summary>
    /// Returns the HWND of the specified window.
    /// </summary>
    /// <param name="window">The window to query.</param>
    /// <returns>The <see cref="HWND"/> object.</returns>
    public static nint GetWin32Window(this GlfwWindow window)
    {
        // A disposed window marshals to a null handle, so the result then depends only on GLFW.
        return Glfw.PInvoke.GetWin32Window(window);
    }

    /// <summary>
    /// Returns the HGLRC of the specified window.
    /// </summary>
    /// <param name="window">The window to query.</param>
    /// <returns>The <see cref="HGLRC"/> object.</returns>
    public static nint GetWGLContext(this GlfwWindow window)
    {
        return Glfw.PInvoke.GetWGLContext(window);
    }
}
