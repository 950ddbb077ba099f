/*
 * Gathers in 64 fixed bytes five 8-byte pointer wrappers, for atlas, font, source config, baked
 * font and glyph, followed by a raw pixel address, a texture format and three ints: pitch, width
 * and height.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 64)]
public struct ImFontAtlasPostProcessData
{
    [FieldOffset(0)]
    public ImFontAtlasPtr FontAtlas;
    [FieldOffset(8)]
    public ImFontPtr Font;
    [FieldOffset(16)]
    public ImFontConfigPtr FontSrc;
    [FieldOffset(24)]
    public ImFontBakedPtr FontBaked;
    [FieldOffset(32)]
    public ImFontGlyphPtr Glyph;
    /// <summary>
    /// Pixels is a plain address; nothing in this struct allocates, frees or bounds-checks the
    /// memory it points at.
    /// </summary>
    [FieldOffset(40)]
    public nint Pixels;
    [FieldOffset(48)]
    public ImTextureFormat Format;
    [FieldOffset(52)]
    public int Pitch;
    [FieldOffset(56)]
    public int Width;
    [FieldOffset(60)]
    public int Height;

    public ImFontAtlasPostProcessData()
    {
        FontAtlas = default;
        Font = default;
        FontSrc = default;
        FontBaked = default;
        Glyph = default;
        Pixels = 0;
        // RGBA32 is set only when this constructor runs; default(ImFontAtlasPostProcessData)
        // leaves Format at the enum's zero value.
        Format = ImTextureFormat.RGBA32;
        Pitch = 0;
        Width = 0;
        Height = 0;
    }
}
