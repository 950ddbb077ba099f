namespace Ellatix.ImGuiApi;

public static unsafe class ImGuiFontExtensions
{
    /// <summary>
    /// Adds the console's font to the atlas: ImGui's built-in monospaced font at the given pixel
    /// size.
    /// </summary>
    public static ImFontPtr LoadConsoleFont(ImFontAtlasPtr atlas, float size)
    {
        // The values ImFontConfig's constructor gives, and the size.
        var config = new ImFontConfig
        {
            FontDataOwnedByAtlas = true,
            GlyphMaxAdvanceX = float.MaxValue,
            RasterizerMultiply = 1f,
            RasterizerDensity = 1f,
            SizePixels = size,
        };
        return ImGui.PInvoke.ImFontAtlas_AddFontDefault(atlas, &config);
    }
}
