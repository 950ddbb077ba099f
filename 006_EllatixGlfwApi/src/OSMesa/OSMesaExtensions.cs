namespace Ellatix.GlfwApi.OSMesa;

/// <summary>
/// GLFW OSMesa extensions.
/// </summary>
public static class OSMesaExtensions
{
    /// <summary>
    /// Returns the <c>OSMesaContext</c> of the specified window.
    /// </summary>
    /// <param name="window">The window to query.</param>
    /// <returns>The <see cref="OSMesaContext"/> object.</returns>
    public static nint GetOSMesaContext(this GlfwWindow window)
    {
        // Meaningful only when the window's context was created through OSMesa.
        return Glfw.PInvoke.GetOSMesaContext(window);
    }

    /// <summary>
    /// Retrieves the color buffer associated with the specified window.
    /// </summary>
    /// <param name="window">The window to query.</param>
    /// <param name="width">The width of the color buffer.</param>
    /// <param name="height">The height of the color buffer.</param>
    /// <param name="format">The pixel format of the color buffer.</param>
    /// <param name="buffer">The color buffer.</param>
    /// <returns><c>true</c> if successful; <c>false</c> otherwise.</returns>
    public static unsafe bool GetOSMesaColorBuffer(this GlfwWindow window, out int width, out int height,
        out int format, out void* buffer)
    {
        // The buffer comes back as a raw pointer, and nothing is copied or freed here. Rely on the
        // out values only when the call returns true.
        return Glfw.PInvoke.GetOSMesaColorBuffer(window, out width, out height, out format, out buffer) == 1;
    }

    /// <summary>
    /// Retrieves the depth buffer associated with the specified window.
    /// </summary>
    /// <param name="window">The window whose depth buffer to query.</param>
    /// <param name="width">The width of the depth buffer.</param>
    /// <param name="height">The height of the depth buffer.</param>
    /// <param name="bytesPerValue">The bytes per depth buffer sample.</param>
    /// <param name="buffer">The depth buffer.</param>
    /// <returns><c>true</c> if successful; <c>false</c> otherwise.</returns>
    public static unsafe bool GetOSMesaDepthBuffer(this GlfwWindow window, out int width, out int height, out int bytesPerValue, out void* buffer)
    {
        // bytesPerValue gives the size of one depth sample, which is needed to step through
        // buffer.
        return Glfw.PInvoke.GetOSMesaDepthBuffer(window, out width, out height, out bytesPerValue, out buffer) == 1;
    }
}
