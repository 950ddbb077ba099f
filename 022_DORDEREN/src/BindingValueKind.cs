using Ellatix.GlfwApi;
using RenderCore;
using RenderCore.Input;

namespace DORDEREN;

/// <summary>
/// How a <see cref="ControlBinding"/> names its input.
/// </summary>
public enum BindingValueKind : byte
{
    /// <summary>
    /// No input.
    /// </summary>
    Unassigned,

    /// <summary>
    /// A GLFW key.
    /// </summary>
    Key,

    /// <summary>
    /// A mouse button.
    /// </summary>
    Mouse,
}
