/*
 * Matches keyboard events against one fixed key, and reports which modifier flag that key itself
 * produces when it is a modifier key.
 */
using Ellatix.GlfwApi;
using RenderCore.Input;

namespace DORDEREN;

public sealed class KeySource : IControlSource {
    public readonly GlfwKey Key;

    public KeySource(GlfwKey key) {
        Key = key;
    }

    /// <summary>
    /// Left and right variants map to the same flag; any non-modifier key yields None.
    /// </summary>
    public GlfwModifier SelfModifier => Key switch {
        GlfwKey.LeftControl or GlfwKey.RightControl => GlfwModifier.Control,
        GlfwKey.LeftAlt or GlfwKey.RightAlt => GlfwModifier.Alt,
        GlfwKey.LeftShift or GlfwKey.RightShift => GlfwModifier.Shift,
        GlfwKey.LeftSuper or GlfwKey.RightSuper => GlfwModifier.Super,
        _ => GlfwModifier.None,
    };

    bool IControlSource.Accepts(in GlfwKeyEvent keyEvent) {
        return Accepts(in keyEvent);
    }

    /// <summary>
    /// Mouse events never match, even when their key value equals Key.
    /// </summary>
    public bool Accepts(in GlfwKeyEvent keyEvent) {
        return !keyEvent.IsMouse && keyEvent.Key == Key;
    }
}
