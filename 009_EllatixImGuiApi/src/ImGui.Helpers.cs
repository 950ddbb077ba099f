namespace Ellatix.ImGuiApi;

public static unsafe class ImGuiListClipperExtensions
{
    /// <summary>
    /// Ends the clipping of the list, so the clipper can be used again or dropped.
    /// </summary>
    public static void End(this ref ImGuiListClipper clipper)
    {
        fixed (ImGuiListClipper* clipperPtr = &clipper)
            ImGui.PInvoke.ImGuiListClipper_End(clipperPtr);
    }
}

public static unsafe class ImGuiTextFilterExtensions
{
    /// <summary>
    /// Splits InputBuf at its commas into the filter's ranges.
    /// </summary>
    public static void Build(this ref ImGuiTextFilter filter)
    {
        fixed (ImGuiTextFilter* filterPtr = &filter)
            ImGui.PInvoke.ImGuiTextFilter_Build(filterPtr);
    }
}

public static class ImGuiConfigFlagsExtensions
{
    public static bool IsSet(this ImGuiConfigFlags self, ImGuiConfigFlags flag) => (self & flag) == flag;
}
