namespace Ellatix.ImGuiApi;

/// <summary>
/// A style colour to push: which colour and its value.
/// </summary>
public readonly record struct ImGuiColorCombo(ImGuiCol Index, ImColor8 Color)
{
    public static ImGuiColorCombo Text(ImColor8 color) => new(ImGuiCol.Text, color);
    public static ImGuiColorCombo TableRowBg(ImColor8 color) => new(ImGuiCol.TableRowBg, color);
}

/// <summary>
/// Style colours pushed when made (if enabled) and popped again by Dispose.
/// </summary>
public readonly struct ImGuiColorScope : IDisposable
{
    private readonly int _count;

    public ImGuiColorScope(bool enabled, ReadOnlySpan<ImGuiColorCombo> colors)
    {
        if (!enabled)
            return;
        foreach (var color in colors)
            ImGui.PushStyleColor(color.Index, color.Color);
        _count = colors.Length;
    }

    public static ImGuiColorScope Text(ImColor8 color) => new(true, [ImGuiColorCombo.Text(color)]);

    public void Dispose()
    {
        if (_count > 0)
            ImGui.PopStyleColor(_count);
    }
}

/// <summary>
/// Colours the text of a selected table row. Pause takes the colour off while something else is
/// drawn in between (a popup), Resume puts it back; Dispose ends it.
/// </summary>
public sealed class ImGuiTableColorScope : IDisposable
{
    private readonly bool _enabled;
    private readonly ImColor8 _color;
    private bool _pushed;

    public ImGuiTableColorScope(bool enabled, ImColor8 color)
    {
        _enabled = enabled;
        _color = color;
        Resume();
    }

    public void Pause()
    {
        if (!_pushed)
            return;
        ImGui.PopStyleColor();
        _pushed = false;
    }

    public void Resume()
    {
        if (!_enabled || _pushed)
            return;
        ImGui.PushStyleColor(ImGuiCol.Text, _color);
        _pushed = true;
    }

    public void Dispose() => Pause();
}

/// <summary>
/// Greys out and disables the items drawn while it lives, when disabled is true.
/// </summary>
public readonly struct ImGuiDisabledScope : IDisposable
{
    public ImGuiDisabledScope(bool disabled) => ImGui.BeginDisabled(disabled);

    public void Dispose() => ImGui.EndDisabled();
}
