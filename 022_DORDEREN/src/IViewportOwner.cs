namespace DORDEREN;

/// <summary>
/// Identity under which a secondary viewport is claimed from the ViewportRegistry and released
/// again.
/// </summary>
public interface IViewportOwner;
