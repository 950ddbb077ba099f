using System.Runtime.InteropServices;

namespace Ellatix.GlfwApi;

/// <summary>
/// Represents the method that will be used to allocate memory.
/// </summary>
/// <param name="size">The allocation size.</param>
/// <param name="user">The pointer to user data.</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void* GlfwAllocateUnmanagedCallback(ulong size, void* user);

/// <summary>
/// GLFW actions.
/// </summary>
public enum GlfwButtonAction
{
    /// <summary>
    /// Release.
    /// </summary>
    Release = 0,

    /// <summary>
    /// Press.
    /// </summary>
    Press = 1,
}

/// <summary>
/// Returns when input is Unicode code point. Sent to the OnChar event.
/// </summary>
/// <param name="window">The window that received the event.</param>
/// <param name="codepoint">The Unicode code point of the character.</param>
public delegate void GlfwCharCallback(GlfwWindow window, uint codepoint);

/// <summary>
/// Returns when input is Unicode code point with modifier keys. Sent to the OnCharMods event.
/// </summary>
/// <param name="window">The window that received the event.</param>
/// <param name="codepoint">The Unicode code point of the character.</param>
/// <param name="mods">The modifier keys held down.</param>
public delegate void GlfwCharModsCallback(GlfwWindow window, uint codepoint, GlfwModifier mods);

/// <inheritdoc cref="GlfwCharModsCallback"/>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwCharModsUnmanagedCallback(GlfwWindowHandle* window, uint codePoint, int mods);

/// <inheritdoc cref="GlfwCharCallback"/>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwCharUnmanagedCallback(GlfwWindowHandle* window, uint codePoint);

/// <summary>
/// Context attributes.
/// </summary>
public enum GlfwContextAttribute
{
    /// <summary>
    /// Client API.
    /// </summary>
    ClientApi               = GlfwConstants.ClientApi,

    /// <summary>
    /// Creation API.
    /// </summary>
    CreationApi             = GlfwConstants.ContextCreationApi,

    /// <summary>
    /// No error.
    /// </summary>
    NoError                 = GlfwConstants.ContextNoError,

    /// <summary>
    /// Release behaviour.
    /// </summary>
    ReleaseBehaviour        = GlfwConstants.ContextReleaseBehavior,

    /// <summary>
    /// Context revision.
    /// </summary>
    Revision                = GlfwConstants.ContextRevision,

    /// <summary>
    /// Robustness.
    /// </summary>
    Robustness              = GlfwConstants.ContextRobustness,

    /// <summary>
    /// OpenGL or OpenGL ES major version.
    /// </summary>
    VersionMajor            = GlfwConstants.ContextVersionMajor,

    /// <summary>
    /// OpenGL or OpenGL ES minor version.
    /// </summary>
    VersionMinor            = GlfwConstants.ContextVersionMinor,

    /// <summary>
    /// OpenGL debugging context.
    /// </summary>
    OpenGlDebugContext      = GlfwConstants.OpenGlDebugContext,

    /// <summary>
    /// OpenGL forward compatibility.
    /// </summary>
    OpenGlForwardCompat     = GlfwConstants.OpenGlForwardCompat,

    /// <summary>
    /// OpenGL profile.
    /// </summary>
    OpenGlProfile           = GlfwConstants.OpenGlProfile,
}

/// <summary>
/// The method of returning whether the cursor has entered or left the window.
/// </summary>
/// <param name="window">The window that received the event.</param>
/// <param name="entered">Whether the cursor has entered the window.</param>
public delegate void GlfwCursorEnterCallback(GlfwWindow window, bool entered);
