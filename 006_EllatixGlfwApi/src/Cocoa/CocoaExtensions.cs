namespace Ellatix.GlfwApi.Cocoa;

/// <summary>
/// GLFW Cocoa extensions.
/// </summary>
public static class CocoaExtensions
{
    /// <summary>
    /// Returns the <c>NSWindow</c> object of the specified window.
    /// </summary>
    /// <param name="window">The window to query.</param>
    /// <returns>The <see cref="NSWindow"/> object.</returns>
    public static nint GetCocoaWindow(this GlfwWindow window)
    {
        // Object pointers are returned as nint. Nothing here retains or releases them.
        return Glfw.PInvoke.GetCocoaWindow(window);
    }

    /// <summary>
    /// Returns the <c>NSView</c> object of the specified window.
    /// </summary>
    /// <param name="window">The window to query.</param>
    /// <returns>The <see cref="NSView"/> object.</returns>
    public static nint GetCocoaView(this GlfwWindow window)
    {
        return Glfw.PInvoke.GetCocoaView(window);
    }

    /// <summary>
    /// Returns the <c>CGDirectDisplayID</c> of the specified monitor.
    /// </summary>
    /// <param name="monitor">The monitor to query.</param>
    /// <returns>The <see cref="CGDirectDisplay"/> object.</returns>
    public static uint GetCocoaMonitor(this GlfwMonitor monitor)
    {
        // The display ID is a 32-bit value, hence uint rather than a pointer-sized nint.
        return Glfw.PInvoke.GetCocoaMonitor(monitor);
    }

    /// <summary>
    /// Returns the <c>NSOpenGLContext</c> of the specified window.
    /// </summary>
    /// <param name="window">The window to query.</param>
    /// <returns>The <see cref="NSOpenGlContext"/> object.</returns>
    public static nint GetNSGLContext(this GlfwWindow window)
    {
        // Returned as a raw pointer. Only meaningful when the window's context uses NSGL.
        return Glfw.PInvoke.GetNSGLContext(window);
    }
}
