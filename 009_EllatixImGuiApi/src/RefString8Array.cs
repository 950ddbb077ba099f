namespace Ellatix.ImGuiApi;

/// <summary>
/// A list of names handed to ImGui as zero-terminated UTF-8 strings of the current frame.
/// </summary>
public readonly ref struct RefString8Array(ReadOnlySpan<string> items)
{
    public readonly ReadOnlySpan<string> Items = items;

    public static explicit operator RefString8Array(string[] items) => new(items);
}
