using Ellatix.ImGuiApi;

namespace DORDEREN;

public partial class FontManager
{
    /// <summary>
    /// Adds one TrueType file to the atlas at the given pixel size, with the settings' pixel snap
    /// and rasterizer density; the other settings are ImFontConfig's defaults.
    /// </summary>
    private static unsafe ImFontPtr LoadFont(string fontFile, ImFontAtlasPtr fonts, float fontSize, bool fontPixelSnap, float fontDensity)
    {
        var config = new ImFontConfig
        {
            FontDataOwnedByAtlas = true,
            GlyphMaxAdvanceX = float.MaxValue,
            RasterizerMultiply = 1f,
            RasterizerDensity = fontDensity,
            PixelSnapH = fontPixelSnap,
            SizePixels = fontSize,
        };
        return ImGui.PInvoke.ImFontAtlas_AddFontFromFileTTF(fonts, fontFile, fontSize, &config, null);
    }
}
