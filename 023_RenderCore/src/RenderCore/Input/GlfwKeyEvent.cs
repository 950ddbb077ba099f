/*
 * Immutable bundle of one GLFW key event's window, action, key and modifiers, which Deconstruct
 * lets callers unpack into four variables in declaration order.
 */
using Ellatix.GlfwApi;

namespace RenderCore.Input;

public readonly struct GlfwKeyEvent(GlfwWindow window, GlfwKeyAction action, GlfwKey key, GlfwModifier mods)
{
    public readonly GlfwWindow Window = window;
    public readonly GlfwKeyAction Action = action;
    public readonly GlfwKey Key = key;
    public readonly GlfwModifier Mods = mods;

    public void Deconstruct(out GlfwWindow window, out GlfwKeyAction action, out GlfwKey key, out GlfwModifier mods)
    {
        window = Window;
        action = Action;
        key = Key;
        mods = Mods;
    }
}
