namespace Ellatix.ImGuiApi;

/// <summary>
/// A colour of four 8-bit channels packed the way ImGui takes it (ImU32): red in the low byte,
/// then green, blue and alpha. Made from a packed uint as is, or from a byte4 or colour preset.
/// </summary>
public readonly record struct ImColor8(uint Packed)
{
    public static ImColor8 Red => new(0xFF0000FF);

    public static implicit operator ImColor8(uint packed) => new(packed);
    public static implicit operator ImColor8(byte4 color) => new((uint)color.A << 24 | (uint)color.B << 16 | (uint)color.G << 8 | color.R);
    public static implicit operator ImColor8(Color.Preset color) => (byte4)color;
    public static implicit operator uint(ImColor8 color) => color.Packed;
}
