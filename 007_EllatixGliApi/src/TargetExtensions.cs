namespace Ellatix.GliApi;

/// <summary>
/// Shape of a gli target: cube or not, layered or not, and its dimension count.
/// </summary>
public static class TargetExtensions
{
    public static bool IsCube(this Gli.Target target) =>
        target is Gli.Target.TargetCube or Gli.Target.TargetCubearray;

    public static bool IsArray(this Gli.Target target) =>
        target is Gli.Target.Target1darray or Gli.Target.Target2darray or Gli.Target.RectArray or Gli.Target.TargetCubearray;

    public static int DimensionCount(this Gli.Target target) => target switch
    {
        Gli.Target.Target1d or Gli.Target.Target1darray => 1,
        Gli.Target.Target3d => 3,
        _ => 2
    };
}
