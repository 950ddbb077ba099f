using System;
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi;

/// <summary>
///     See ImFontAtlasBuildGetFontBakedBySize()
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 104)]
public struct ImFontBaked
{
    /// <summary>
    /// Each ImVector takes 16 bytes, which is why FallbackAdvanceX starts at 16 and IndexLookup at
    /// 32. IndexLookup is followed by Glyphs at 48.
    /// </summary>
    [FieldOffset(0)] public ImVector<float> IndexAdvanceX;
    [FieldOffset(16)] public float FallbackAdvanceX;
    /// <summary>
    ///     Latest rendered size-ish (2.0 may change this to incorporate DPI info) // out
    /// </summary>
    [FieldOffset(20)] public float Size;
    /// <summary>
    ///     Density this is baked at
    /// </summary>
    [FieldOffset(24)] public float RasterizerDensity;
    /// <summary>
    ///     // out // Sparse. Glyphs.back().Codepoint is highest Codepoint stored
    ///     index = request code point, values = indice in Glyphs[].
    /// </summary>
    [FieldOffset(32)] public ImVector<ushort> IndexLookup;
    /// <summary>
    ///     // out // All glyphs.
    /// </summary>
    [FieldOffset(48)] public ImVector<ImFontGlyph> Glyphs;
    /// <summary>
    ///     // out // Index glyph when Codepoint is not found
    /// </summary>
    [FieldOffset(64)] public int FallbackGlyphIndex;
    /// <summary>
    ///     // out // Ascent: distance from top to bottom of e.g. 'A' [0..FontSize]
    /// </summary>
    [FieldOffset(68)] public float Ascent;
    /// <summary>
    ///     // out // Ascent: distance from top to bottom of e.g. 'A' [0..FontSize]
    /// </summary>
    [FieldOffset(72)] public float Descent;
    /// <summary>
    ///     // out // Total surface in pixels to get an idea of the font rasterization/texture cost (not exact, we approximate the cost of padding between glyphs)
    /// </summary>
    public uint MetricsTotalSurface
    {
        get => _metricsAndFlags & 0x03FFFFFFu;
        set => _metricsAndFlags = (_metricsAndFlags & ~0x03FFFFFFu) | (value & 0x03FFFFFFu);
    }
    /// <summary>
    /// MetricsTotalSurface (26 bits), WantDestroy, LoadNoFallback and LoadNoRenderOnLayout (one bit
    /// each) are bitfields of the same word at offset 76.
    /// </summary>
    [FieldOffset(76)] private uint _metricsAndFlags;
    public uint WantDestroy
    {
        get => (_metricsAndFlags >> 26) & 1u;
        set => _metricsAndFlags = (_metricsAndFlags & ~(1u << 26)) | ((value & 1u) << 26);
    }
    public uint LoadNoFallback
    {
        get => (_metricsAndFlags >> 27) & 1u;
        set => _metricsAndFlags = (_metricsAndFlags & ~(1u << 27)) | ((value & 1u) << 27);
    }
    public uint LoadNoRenderOnLayout
    {
        get => (_metricsAndFlags >> 28) & 1u;
        set => _metricsAndFlags = (_metricsAndFlags & ~(1u << 28)) | ((value & 1u) << 28);
    }
    [FieldOffset(80)] public int LastUsedFrame;
    [FieldOffset(84)] public ImGuiID BakedId;
    [FieldOffset(88)] public ImFontPtr ContainerFont;
    /// <summary>
    /// The last 8 bytes of the 104-byte layout (96 + 8). Changing any offset or the Size attribute
    /// breaks reads of the native data.
    /// </summary>
    [FieldOffset(96)] public nint FontLoaderDatas;
}
/// <summary>
/// Thin nullable view over a native ImFontBaked. The other *Ptr types below follow the same pattern
/// for their structs.
/// </summary>
public partial struct ImFontBakedPtr : INullable
{
    /// <summary>
    /// Holds only the address; copying this wrapper never copies or owns the ImFontBaked it points
    /// to.
    /// </summary>
    private unsafe ImFontBaked* _ptr;

    public unsafe ImFontBakedPtr(ImFontBaked* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImFontBaked* Ptr => _ptr;

    public unsafe bool IsNull()
    {
        // A wrapper is null only when the address is exactly zero. Nothing here checks that the
        // address is aligned or still points to a live native object.
        return (nuint)_ptr == 0;
    }

    public static unsafe implicit operator ImFontBakedPtr(ImFontBaked* ptr)
    {
        return new(ptr);
    }

    /// <summary>
    /// Converts back to the raw pointer without any check, so a null wrapper gives a null pointer.
    /// </summary>
    public static unsafe implicit operator ImFontBaked*(ImFontBakedPtr wrapper)
    {
        return wrapper.Ptr;
    }
}

/// <summary>
///     Configuration data when adding a font or merging fonts via ImFontAtlas::AddFontXXX() functions.
///     This is in addition to anything that can be resolved via ImFontAtlas::FontLoaderSettings.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 152)]
public unsafe struct ImFontConfig
{
    /// <summary>
    ///     Name (strictly to ease debugging)
    /// </summary>
    [FieldOffset(0)]
    public fixed byte Name[40];
    /// <summary>
    /// Raw address of the font file bytes, with FontDataSize giving their length in bytes. Whether
    /// the atlas frees them depends on FontDataOwnedByAtlas.
    /// </summary>
    [FieldOffset(40)] public nint FontData;
    [FieldOffset(48)] public int FontDataSize;
    /// <summary>
    /// Bool8 keeps each flag at a single byte, so the four flags fit at offsets 52..55 before the
    /// sbyte oversample values.
    /// </summary>
    [FieldOffset(52)] public Bool8 FontDataOwnedByAtlas;
    /// <summary>
    ///     Merge into previous ImFont, so you can combine multiple inputs font into one ImFont (e.g. ASCII font + icons + Japanese glyphs). You may want to use GlyphOffset.y when merge font of different heights.
    /// </summary>
    [FieldOffset(53)] public Bool8 MergeMode;
    [FieldOffset(54)] public Bool8 PixelSnapH;
    [FieldOffset(55)] public Bool8 PixelSnapV;
    /// <summary>
    /// sbyte keeps each oversample value to one byte. Bytes 58..59 are unused before EllipsisChar
    /// at 60.
    /// </summary>
    [FieldOffset(56)] public sbyte OversampleH;
    [FieldOffset(57)] public sbyte OversampleV;
    /// <summary>
    ///     (0 = auto) Explicitly specify unicode codepoint that will be used for ellipsis truncation.
    /// </summary>
    [FieldOffset(60)] public uint EllipsisChar;
    /// <summary>
    ///     // font size in pixels
    /// </summary>
    [FieldOffset(64)] public float SizePixels;
    /// <summary>
    ///     Pointer on user provided array list of Unicode range (2 value per range, values are inclusive, zero-terminated list). THE ARRAY DATA NEEDS TO PERSIST AS LONG AS THE FONT IS ALIVE.
    /// </summary>
    [FieldOffset(72)] public Ellatix.Pointers.Ptr<uint> GlyphRanges;
    /// <summary>
    ///     Pointer on user provided array list of Unicode range (2 value per range, values are inclusive, zero-terminated list). THE ARRAY DATA NEEDS TO PERSIST AS LONG AS THE FONT IS ALIVE.
    /// </summary>
    [FieldOffset(80)] public Ellatix.Pointers.Ptr<uint> GlyphExcludeRanges;
    /// <summary>
    ///     Offset all glyphs from this font input.
    /// </summary>
    [FieldOffset(88)] public Ellatix.Numerics.float2 GlyphOffset;
    /// <summary>
    ///     Minimum AdvanceX for glyphs, set Min to align font icons, set both Min/Max to enforce mono-space font
    /// </summary>
    [FieldOffset(96)] public float GlyphMinAdvanceX;
    /// <summary>
    ///     Maximum AdvanceX for glyphs
    /// </summary>
    [FieldOffset(100)] public float GlyphMaxAdvanceX;
    /// <summary>
    ///     Extra spacing (in pixels) between glyphs when rendering: essentially add to glyph-&gt;AdvanceX. Only X axis is supported for now.
    /// </summary>
    [FieldOffset(104)] public float GlyphExtraAdvanceX;
    /// <summary>
    ///     Index of font within TTF/OTF file
    /// </summary>
    [FieldOffset(108)] public uint FontNo;
    /// <summary>
    ///     Font loader flags. == 0 under normal use.
    /// </summary>
    [FieldOffset(112)] public uint FontLoaderFlags;
    /// <summary>
    ///     Rasterizer multiplier for highlight/thickness. Not constrained by size/density scaling.
    /// </summary>
    [FieldOffset(116)] public float RasterizerMultiply;
    /// <summary>
    ///     DPI scale for rasterization, not altering other font metrics: make it easy to swap between e.g. a 100% and a 400% fonts for a zooming display. IMPORTANT: If you increase this it is expected that you increase font scale accordingly, otherwise quality may look lowered.
    /// </summary>
    [FieldOffset(120)] public float RasterizerDensity;
    /// <summary>
    /// Offset 124 is followed by the 8-byte DstFont at 128, making the struct 152 bytes once
    /// FontLoaderData at 144 is counted.
    /// </summary>
    [FieldOffset(124)] public ImFontFlags Flags;
    /// <summary>
    ///     Target font (as we merging fonts, multiple inputs can be directed to the same destination font)
    /// </summary>
    [FieldOffset(128)] public ImFontPtr DstFont;
    /// <summary>
    /// Points at an ImFontLoader table of callbacks. The address must stay valid for as long as the
    /// native side may use this config.
    /// </summary>
    [FieldOffset(136)] public Ellatix.Pointers.Ptr<ImFontLoader> FontLoader;
    [FieldOffset(144)] public nint FontLoaderData;
}
public struct ImFontConfigPtr : INullable
{
    private unsafe ImFontConfig* _ptr;

    public unsafe ImFontConfigPtr(ImFontConfig* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImFontConfig* Ptr => _ptr;

    public unsafe bool IsNull()
    {
        return (nuint)_ptr == 0;
    }

    public static unsafe implicit operator ImFontConfigPtr(ImFontConfig* ptr)
    {
        return new(ptr);
    }

    public static unsafe implicit operator ImFontConfig*(ImFontConfigPtr wrapper)
    {
        return wrapper.Ptr;
    }

    /// <summary>
    /// Exposes the fixed 40-byte Name buffer in place, without copying, so writes go straight into
    /// the native struct. It dereferences _ptr without checking it, so call IsNull() first.
    /// </summary>
    public unsafe Span<byte> Name => MemoryMarshal.CreateSpan(ref _ptr->Name[0], 40);
}

[StructLayout(LayoutKind.Explicit, Size = 44)]
public struct ImFontGlyph
{
    /// <summary>
    /// Colored (1 bit), Visible (1 bit), SourceIdx (4 bits) and Codepoint (26 bits) are bitfields
    /// of the same word at offset 0.
    /// </summary>
    [FieldOffset(0)] private uint _flagsAndCodepoint;
    public uint Colored
    {
        get => _flagsAndCodepoint & 1u;
        set => _flagsAndCodepoint = (_flagsAndCodepoint & ~1u) | (value & 1u);
    }
    public uint Visible
    {
        get => (_flagsAndCodepoint >> 1) & 1u;
        set => _flagsAndCodepoint = (_flagsAndCodepoint & ~(1u << 1)) | ((value & 1u) << 1);
    }
    /// <summary>
    ///     Index of source in parent font
    /// </summary>
    public uint SourceIdx
    {
        get => (_flagsAndCodepoint >> 2) & 0xFu;
        set => _flagsAndCodepoint = (_flagsAndCodepoint & ~(0xFu << 2)) | ((value & 0xFu) << 2);
    }
    /// <summary>
    ///     0x0000..0x10FFFF // Codepoint represented by this glyph.
    /// </summary>
    public uint Codepoint
    {
        get => _flagsAndCodepoint >> 6;
        set => _flagsAndCodepoint = (_flagsAndCodepoint & 0x3Fu) | ((value & 0x03FFFFFFu) << 6);
    }
    /// <summary>
    ///     // Distance to next character (= data from font + ImFontConfig::GlyphExtraAdvanceX)
    /// </summary>
    [FieldOffset(4)] public float AdvanceX;
    /// <summary>
    /// X0/Y0/X1/Y1 are the glyph quad corners, separate from the 0..1 texture coordinates that
    /// follow.
    /// </summary>
    [FieldOffset(8)] public float X0;
    [FieldOffset(12)] public float Y0;
    [FieldOffset(16)] public float X1;
    [FieldOffset(20)] public float Y1;
    /// <summary>
    ///     0.0f--1.0f // Texture coordinates
    /// </summary>
    [FieldOffset(24)] public float U0;
    /// <summary>
    ///     0.0f--1.0f // Texture coordinates
    /// </summary>
    [FieldOffset(28)] public float V0;
    /// <summary>
    ///     0.0f--1.0f // Texture coordinates
    /// </summary>
    [FieldOffset(32)] public float U1;
    /// <summary>
    ///     0.0f--1.0f // Texture coordinates
    /// </summary>
    [FieldOffset(36)] public float V1;
    /// <summary>
    /// Last field: 40 + 4 gives the declared Size of 44.
    /// </summary>
    [FieldOffset(40)] public int PackId;
}
public partial struct ImFontGlyphPtr : INullable
{
    private unsafe ImFontGlyph* _ptr;

    public unsafe ImFontGlyphPtr(ImFontGlyph* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImFontGlyph* Ptr => _ptr;

    public unsafe bool IsNull()
    {
        return (nuint)_ptr == 0;
    }

    public static unsafe implicit operator ImFontGlyphPtr(ImFontGlyph* ptr)
    {
        return new(ptr);
    }

    public static unsafe implicit operator ImFontGlyph*(ImFontGlyphPtr wrapper)
    {
        return wrapper.Ptr;
    }
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct ImFontGlyphRangesBuilder
{
    /// <summary>
    /// Builder state is only this 16-byte vector, so the struct Size equals one ImVector.
    /// </summary>
    [FieldOffset(0)] public ImVector<uint> UsedChars;
}
public struct ImFontGlyphRangesBuilderPtr : INullable
{
    private unsafe ImFontGlyphRangesBuilder* _ptr;

    public unsafe ImFontGlyphRangesBuilderPtr(ImFontGlyphRangesBuilder* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImFontGlyphRangesBuilder* Ptr => _ptr;

    public unsafe bool IsNull()
    {
        return (nuint)_ptr == 0;
    }

    public static unsafe implicit operator ImFontGlyphRangesBuilderPtr(ImFontGlyphRangesBuilder* ptr)
    {
        return new(ptr);
    }

    public static unsafe implicit operator ImFontGlyphRangesBuilder*(ImFontGlyphRangesBuilderPtr wrapper)
    {
        return wrapper.Ptr;
    }
}

[StructLayout(LayoutKind.Explicit, Size = 80)]
public struct ImFontLoader
{
    /// <summary>
    /// Address of a byte string; this struct does not own or copy it.
    /// </summary>
    [FieldOffset(0)] public Ellatix.Pointers.Ptr<byte> Name;
    /// <summary>
    /// Each entry from here to offset 64 is a native function address stored as nint, 8 bytes
    /// apart. Zero means the slot is not set.
    /// </summary>
    [FieldOffset(8)] public nint LoaderInit;
    [FieldOffset(16)] public nint LoaderShutdown;
    [FieldOffset(24)] public nint FontSrcInit;
    [FieldOffset(32)] public nint FontSrcDestroy;
    [FieldOffset(40)] public nint FontSrcContainsGlyph;
    [FieldOffset(48)] public nint FontBakedInit;
    [FieldOffset(56)] public nint FontBakedDestroy;
    [FieldOffset(64)] public nint FontBakedLoadGlyph;
    /// <summary>
    /// nuint matches the native size_t width, so it ends the struct at 80 bytes.
    /// </summary>
    [FieldOffset(72)] public nuint FontBakedSrcLoaderDataSize;
}
public struct ImFontLoaderPtr : INullable
{
    private unsafe ImFontLoader* _ptr;

    public unsafe ImFontLoaderPtr(ImFontLoader* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImFontLoader* Ptr => _ptr;

    public unsafe bool IsNull()
    {
        return (nuint)_ptr == 0;
    }

    public static unsafe implicit operator ImFontLoaderPtr(ImFontLoader* ptr)
    {
        return new(ptr);
    }

    public static unsafe implicit operator ImFontLoader*(ImFontLoaderPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
