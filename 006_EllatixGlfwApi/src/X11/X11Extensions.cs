namespace Ellatix.GlfwApi.X11;

/// <summary>
/// GLFW X11 extensions.
/// </summary>
public static class X11Extensions
{
    /// <summary>
    /// Returns the X11 RandR adapter for the specified monitor.
    /// </summary>
    /// <param name="monitor">The monitor to query.</param>
    /// <returns>The monitor adapter.</returns>
    public static ulong GetX11Adapter(this GlfwMonitor monitor)
    {
        // Meaningful only when GLFW runs on its X11 backend. The id is returned unchanged as a
        // 64-bit value.
        return Glfw.PInvoke.GetX11Adapter(monitor);
    }

    /// <summary>
    /// Returns the RandR output for the specified monitor.
    /// </summary>
    /// <param name="monitor">The monitor to query.</param>
    /// <returns>The monitor output.</returns>
    public static ulong GetX11Monitor(this GlfwMonitor monitor)
    {
        return Glfw.PInvoke.GetX11Monitor(monitor);
    }

    /// <summary>
    /// Returns the X11 Window of the specified window.
    /// </summary>
    /// <param name="window">The window to query.</param>
    /// <returns>The X11 <c>Window</c> handle.</returns>
    public static ulong GetX11Window(this GlfwWindow window)
    {
        // The window goes through GlfwWindowMarshaller, so a disposed window is sent as a null
        // handle.
        return Glfw.PInvoke.GetX11Window(window);
    }

    /// <summary>
    /// Returns the GLXContext of the specified window.
    /// </summary>
    /// <param name="window">The window to query.</param>
    /// <returns>The <see cref="GLXContext"/> object.</returns>
    public static nint GetGLXContext(this GlfwWindow window)
    {
        // Returned as a raw pointer-sized value. Nothing here owns or releases the context.
        return Glfw.PInvoke.GetGLXContext(window);
    }

    /// <summary>
    /// Returns the GLXWindow of the specified window.
    /// </summary>
    /// <param name="window">The window to query.</param>
    /// <returns>The <see cref="GLXWindow"/> object.</returns>
    public static ulong GetGLXWindow(this GlfwWindow window)
    {
        return Glfw.PInvoke.GetGLXWindow(window);
    }

    /// <summary>
    /// Returns the Display used by GLFW.
    /// </summary>
    /// <returns>The <see cref="Display"/> object.</returns>
    public static nint GetX11Display()
    {
        // Takes no window because GLFW uses one display for all of its windows.
        return Glfw.PInvoke.GetX11Display();
    }

    /// <summary>
    /// Returns the contents of the window selection string as a UTF-8 encoded string.
    /// </summary>
    /// <returns>The selection string, or an empty string if the selection string was empty
    /// or could not be converted.</returns>
    public static string GetX11SelectionString()
    {
        // The conversion from native UTF-8 happens in the P/Invoke layer.
        return Glfw.PInvoke.GetX11SelectionString();
    }

    /// <summary>
    /// Sets the contents of the window selection string from a UTF-8 encoded string.
    /// </summary>
    /// <param name="string">The custom selection string.</param>
    public static void SetX11SelectionString(string @string)
    {
        // The string goes to native code as given. No null or empty check happens here.
        Glfw.PInvoke.SetX11SelectionString(@string);
    }
}
