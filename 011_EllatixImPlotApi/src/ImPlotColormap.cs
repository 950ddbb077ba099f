namespace Ellatix.ImPlotApi;

/// <summary>
/// Built-in colormaps by their native index; Auto_ means the current colormap.
/// </summary>
public enum ImPlotColormap
{
    Auto_ = -1,
    Deep = 0,
}
