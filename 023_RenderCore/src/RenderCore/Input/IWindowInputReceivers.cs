/*
 * Listener contracts for GLFW window input: keys, mouse buttons, cursor position, scroll, and the
 * cursor entering or leaving the window. Each handler returns a bool.
 */
using Ellatix.GlfwApi;
using Ellatix.Numerics;

namespace RenderCore.Input;

public interface IKeyListener
{
    bool OnKey(GlfwKeyEvent keyEvent);
}

public interface IMouseButtonListener
{
    bool OnMouseButton(GlfwWindow window, GlfwMouseButton button, GlfwButtonAction action, GlfwModifier mods);
}

public interface ICursorPosListener
{
    bool OnCursorPos(GlfwWindow window, double2 pos);
}

public interface IScrollListener
{
    bool OnScroll(GlfwWindow window, double2 offset);
}

public interface ICursorEnterListener
{
    bool OnCursorEnter(GlfwWindow window, bool entered);
}
