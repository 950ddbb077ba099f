using Ellatix.GlfwApi;
using RenderCore.Input;

namespace DORDEREN;

/// <summary>
/// <see cref="IControlSource"/> that accepts mouse events for a single <see cref="GlfwMouseButton"/>.
/// </summary>
public sealed class MouseButtonSource(GlfwMouseButton button) : IControlSource
{
    /// <summary> The mouse button this source accepts. </summary>
    public readonly GlfwMouseButton Button = button;

    /// <inheritdoc />
    public GlfwModifier SelfModifier => GlfwModifier.None;

    /// <inheritdoc />
    public bool Accepts(in GlfwKeyEvent keyEvent) => keyEvent.IsMouse && keyEvent.Button == this.Button;
}

/// <summary>
/// <see cref="IControlSource"/> that accepts no events.
/// </summary>
public sealed class NullControlSource : IControlSource
{
    /// <summary> Shared instance — the source holds no state. </summary>
    public static readonly NullControlSource Instance = new();

    /// <summary>
    /// Instance is shared; this public constructor still allows more instances, and they behave the
    /// same.
    /// </summary>
    public NullControlSource()
    {
    }

    /// <inheritdoc />
    public GlfwModifier SelfModifier => GlfwModifier.None;

    /// <inheritdoc />
    public bool Accepts(in GlfwKeyEvent keyEvent) => false;
}
