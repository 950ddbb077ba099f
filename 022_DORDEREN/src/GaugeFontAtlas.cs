using System.Runtime.InteropServices;

namespace DORDEREN;

/// <summary>
/// The gauge font atlas the gauge shaders sample (GaugeText.frag): 8×8 square cells, one per 6-bit
/// glyph code, each holding its glyph's signed distance field in one byte (128 on the outline,
/// higher inside, falling by 128 over a tenth of the cell outside). Codes 0–9 are the digits, 10–35
/// A–Z, then GaugeBinding's CHAR_MINUS, CHAR_DOT, CHAR_SLASH, CHAR_SPACE and CHAR_PLUS; the shader's
/// unit cells take the distance units of UnitPacking's codes from 41, the time units of
/// DigitRoller.PackTime's magnitudes from 48 and the kilo prefix at 54; CHAR_SKIP (63) and the rest
/// are blank. Made at start from the Core mod's font (Debian's DejaVu Sans) with stb_truetype in
/// libstb, each cell as many pixels wide as the "Gauges Sharpness" setting asks
/// (GameSettings.GetSdfResolution).
/// </summary>
public static unsafe class GaugeFontAtlas
{
    public const int CELLS = 8;
    public static readonly string FontPath = Path.Combine("Content", "Core", "Fonts", "DejaVuSans.ttf");

    /// <summary>The text of each glyph code's cell.</summary>
    public static readonly string[] Glyphs = MakeGlyphs();

    private static string[] MakeGlyphs()
    {
        var glyphs = new string[CELLS * CELLS];
        Array.Fill(glyphs, "");
        for (var i = 0; i < 10; i++) glyphs[i] = ((char)('0' + i)).ToString();
        for (var i = 0; i < 26; i++) glyphs[10 + i] = ((char)('A' + i)).ToString();
        glyphs[GaugeBinding.CHAR_MINUS] = "-";
        glyphs[GaugeBinding.CHAR_DOT] = ".";
        glyphs[GaugeBinding.CHAR_SLASH] = "/";
        glyphs[GaugeBinding.CHAR_PLUS] = "+";
        string[] distanceUnits = ["mm", "cm", "m", "km", "Gm", "AU", "ly"];
        distanceUnits.CopyTo(glyphs, 41);
        string[] timeUnits = ["s", "min", "h", "d", "mo", "y"];
        timeUnits.CopyTo(glyphs, 48);
        glyphs[54] = "k";
        return glyphs;
    }

    /// <summary>
    /// The atlas's pixels, row by row from the top (CELLS × inCellSize square), each glyph's text
    /// centred in its cell on a baseline that centres the digits' height (seven tenths of the
    /// cell), narrowed to nine tenths of the cell's width where it is wider.
    /// </summary>
    public static byte[] Rasterize(string inFontPath, int inCellSize)
    {
        var size = CELLS * inCellSize;
        var pixels = new byte[size * size];
        var ttf = File.ReadAllBytes(inFontPath);
        var font = NativeMemory.Alloc((nuint)ttf.Length);
        // stbtt_fontinfo is opaque here: 256 bytes hold it on either architecture.
        var info = NativeMemory.AllocZeroed(256);
        try
        {
            ttf.CopyTo(new Span<byte>(font, ttf.Length));
            if (stbtt_InitFont(info, (byte*)font, stbtt_GetFontOffsetForIndex((byte*)font, 0)) == 0)
                throw new InvalidDataException($"'{inFontPath}' is not a TrueType font");

            int x0, y0, x1, y1;
            stbtt_GetCodepointBox(info, '0', &x0, &y0, &x1, &y1);
            var baseScale = 0.7f * inCellSize / (y1 - y0);
            var spread = inCellSize / 10f;
            var padding = (int)spread + 1;

            for (var code = 0; code < Glyphs.Length; code++)
            {
                var text = Glyphs[code];
                var width = 0f;
                foreach (var c in text)
                {
                    int advance, bearing;
                    stbtt_GetCodepointHMetrics(info, c, &advance, &bearing);
                    width += advance * baseScale;
                }
                var scale = width > 0.9f * inCellSize ? baseScale * 0.9f * inCellSize / width : baseScale;
                var penX = (inCellSize - width * scale / baseScale) * 0.5f;
                var baseline = inCellSize * 0.5f + (y1 - y0) * scale * 0.5f;
                var cellX = code % CELLS * inCellSize;
                var cellY = code / CELLS * inCellSize;
                foreach (var c in text)
                {
                    int w, h, xoff, yoff, advance, bearing;
                    var sdf = stbtt_GetCodepointSDF(info, scale, c, padding, 128, 128f / spread, &w, &h, &xoff, &yoff);
                    if (sdf != null)
                    {
                        for (var y = 0; y < h; y++)
                        for (var x = 0; x < w; x++)
                        {
                            var px = (int)MathF.Round(penX) + xoff + x;
                            var py = (int)MathF.Round(baseline) + yoff + y;
                            if (px < 0 || py < 0 || px >= inCellSize || py >= inCellSize) continue;
                            ref var pixel = ref pixels[(cellY + py) * size + cellX + px];
                            pixel = Math.Max(pixel, sdf[y * w + x]);
                        }
                        stbtt_FreeSDF(sdf, null);
                    }
                    stbtt_GetCodepointHMetrics(info, c, &advance, &bearing);
                    penX += advance * scale;
                }
            }
        }
        finally
        {
            NativeMemory.Free(info);
            NativeMemory.Free(font);
        }
        return pixels;
    }

    private const string STB = "libstb.so.0";
    [DllImport(STB)] private static extern int stbtt_GetFontOffsetForIndex(byte* data, int index);
    [DllImport(STB)] private static extern int stbtt_InitFont(void* info, byte* data, int offset);
    [DllImport(STB)] private static extern int stbtt_GetCodepointBox(void* info, int codepoint, int* x0, int* y0, int* x1, int* y1);
    [DllImport(STB)] private static extern void stbtt_GetCodepointHMetrics(void* info, int codepoint, int* advanceWidth, int* leftSideBearing);
    [DllImport(STB)] private static extern byte* stbtt_GetCodepointSDF(void* info, float scale, int codepoint, int padding, byte onedgeValue,
        float pixelDistScale, int* width, int* height, int* xoff, int* yoff);
    [DllImport(STB)] private static extern void stbtt_FreeSDF(byte* bitmap, void* userdata);
}
