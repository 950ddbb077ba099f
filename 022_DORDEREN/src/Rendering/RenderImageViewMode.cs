namespace DORDEREN.Rendering;

/// <summary>
/// Which views a render image keeps: its default view only, one view over all array layers, or
/// one view per layer (each layer then also tracks its own barrier state).
/// </summary>
public enum RenderImageViewMode
{
    DefaultView,
    FullArrayView,
    PerLayerViews,
}
