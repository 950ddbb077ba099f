namespace Ellatix.ImGuiApi;

/// <summary>
/// Where a line of text sits across the space left in the window.
/// </summary>
public enum TextAlignment
{
    Left,
    Center,
    Right,
}
