using Ellatix.GlfwApi;
using RenderCore.Input;

namespace DORDEREN;

/// <summary>
/// A binding object contains all its possible value sources.
/// </summary>
public sealed class Binding
{
    private IControlSource _source = NullControlSource.Instance;
    private GlfwModifier _modifiers;

    /// <summary>
    /// The active source. Exactly one is active at a time.
    /// </summary>
    public IControlSource Source => _source;

    public readonly InputAction Action;

    public GlfwModifier Modifiers => _modifiers;

    /// <summary>
    /// The lock modifiers (CapsLock and NumLock), which are ignored when matching.
    /// </summary>
    public const GlfwModifier LockMask
        = GlfwModifier.CapsLock | GlfwModifier.NumLock;


    /// <summary>
    /// Default constructor.
    /// </summary>
    public Binding(InputAction action)
    {
        Action = action;
    }

    /// <summary>
    /// Sets the source and required modifiers.
    /// Keeps them in sync
    /// </summary>
    public void SetSource(IControlSource source, GlfwModifier modifiers)
    {
        // Source and modifiers are always set together so a binding never pairs a new key with
        // stale modifiers.
        _source = source;
        _modifiers = modifiers;
    }
    
    /// <summary>
    /// Checks whether the given key event exactly matches this binding's key and modifiers.
    /// This is true only if the source accepts the key event and the active modifiers, excluding the lock keys, exactly match the specified modifiers.
    /// </summary>
    public bool Matches(in GlfwKeyEvent keyEvent)
    {
        // Lock keys and the source's own modifier bit are masked out before an exact comparison.
        // For example, a Shift key binding with no required modifiers still matches, even though
        // pressing Shift sets the Shift bit. Any extra modifier, such as Ctrl with a Ctrl-less
        // binding, fails.
        return _source.Accepts(keyEvent)
            && (keyEvent.Mods & ~LockMask & ~_source.SelfModifier) == _modifiers;
    }

    /// <summary>
    /// Checks whether the given key event exactly matches this binding's key and contains its modifiers.
    /// This is true only if the source accepts the key event and the active modifiers match the modifiers.
    /// </summary>
    public bool Contains(in GlfwKeyEvent keyEvent)
    {
        // This is a subset test: extra held modifiers, lock keys included, are allowed. A binding
        // with no modifiers is contained in every accepted event.
        return _source.Accepts(keyEvent)
            && (keyEvent.Mods & _modifiers) == _modifiers;
    }
}
