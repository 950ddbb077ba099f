namespace Ellatix.GlfwApi.Egl;

/// <summary>
/// GLFW EGL extensions.
/// </summary>
public static class EglExtensions
{
    /// <summary>
    /// Returns the <c>EGLContext</c> of the specified window.
    /// </summary>
    /// <param name="window">The window to query.</param>
    /// <returns>The <see cref="EGLContext"/> object.</returns>
    public static nint GetEGLContext(this GlfwWindow window)
    {
        // Raw EGL handles are passed through unchanged. This wrapper neither owns nor destroys
        // them.
        return Glfw.PInvoke.GetEGLContext(window);
    }

    /// <summary>
    /// Returns the <c>EGLSurface</c> of the specified window.
    /// </summary>
    /// <param name="window">The window to query.</param>
    /// <returns>The <see cref="EGLSurface"/> object.</returns>
    public static nint GetEGLSurface(this GlfwWindow window)
    {
        return Glfw.PInvoke.GetEGLSurface(window);
    }

    /// <summary>
    /// Returns the <c>EGLDisplay</c> used by GLFW.
    /// </summary>
    /// <returns>The <see cref="EGLDisplay"/> object.</returns>
    public static nint GetEGLDisplay()
    {
        // Not tied to a window, since GLFW uses one EGL display for all of them.
        return Glfw.PInvoke.GetEGLDisplay();
    }
}
