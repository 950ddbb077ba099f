namespace Ellatix.GlfwApi.Wayland;

/// <summary>
/// GLFW Wayland extensions.
/// </summary>
public static class WaylandExtensions
{
    /// <summary>
    /// Returns the wl_output of the specified monitor.
    /// </summary>
    /// <param name="monitor">The monitor to query.</param>
    /// <returns>The <see cref="wl_output"/> object.</returns>
    public static nint GetWaylandMonitor(this GlfwMonitor monitor)
    {
        // Raw pointer-sized values that this wrapper never owns or releases.
        return Glfw.PInvoke.GetWaylandMonitor(monitor);
    }

    /// <summary>
    /// Returns the wl_surface of the specified window.
    /// </summary>
    /// <param name="window">The window to query.</param>
    /// <returns>The <see cref="wl_surface"/> object.</returns>
    public static nint GetWaylandWindow(this GlfwWindow window)
    {
        return Glfw.PInvoke.GetWaylandWindow(window);
    }

    /// <summary>
    /// Returns the wl_display used by GLFW.
    /// </summary>
    /// <returns>The <see cref="wl_display"/> object.</returns>
    public static nint GetWaylandDisplay()
    {
        // Global to GLFW and not tied to any window.
        return Glfw.PInvoke.GetWaylandDisplay();
    }
}
