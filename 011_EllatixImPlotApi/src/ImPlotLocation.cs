namespace Ellatix.ImPlotApi;

/// <summary>
/// North 1, South 2, West 4 and East 8 are or-ed into corners; zero is the centre.
/// </summary>
[Flags]
public enum ImPlotLocation
{
    Center = 0,
    NorthEast = 1 | 8,
}
