/*
 * Finds the .ttf files under the Content folder, loads them into the ImGui font atlas and keeps
 * the resulting font handles in a name-keyed table. Initialize must run first: it records the
 * device, scans the folder recursively and calls RegenerateFonts. RegenerateFonts can run again
 * later to rebuild every font from the current GameSettings size, pixel snap, density and font
 * name. ComboString holds the key and display-name pairs that RegisterFont keeps in a sorted list
 * for selection combos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ellatix.ImGuiApi;
using Ellatix.VulkanApi;

namespace DORDEREN;

/// <summary>
/// Key and display name for a combo entry. The one-argument constructor uses the key as the name,
/// and every entry reports itself as enabled.
/// </summary>
public readonly struct ComboString(string key, string name) : IComboable
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly string _key = key;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly string _name = name;

    public ComboString(string key) : this(key, key)
    {
    }

    public string GetKey() => _key;
    public string GetName() => _name;
    public bool IsEnabled => true;
}

public partial class FontManager
{
    private const string CONTENT_FOLDER = "Content";
    private const string FONT_TTF = "*.ttf";
    /// <summary>
    /// Keys are file names without extension, plus EllatixDefault and "&lt;selected
    /// name&gt;_Small". Dictionary.Add throws on a repeated key, so two .ttf files with the same
    /// name in different subfolders stop the rebuild.
    /// </summary>
    public static readonly Dictionary<string, ImFontPtr> Fonts = [];
    private static Device? _device;
    /// <summary>
    /// Full paths from the folder scan. RegenerateFonts reorders this array in place, so the last
    /// swap carries over into later rebuilds.
    /// </summary>
    private static string[]? _fontFiles;
    public static readonly List<ComboString> FontFiles = [];
    public static ImFontPtr ConsoleFont;
    public static ImFontPtr SmallFont;

    public static void Initialize(Device device)
    {
        _device = device;
        var fontFolder = Path.Combine(CONTENT_FOLDER);
        _fontFiles = Directory.GetFiles(fontFolder, FONT_TTF, SearchOption.AllDirectories);

        RegenerateFonts();
    }

    public static void RegisterFont(string font)
    {
        var fileNameWithoutExt = Path.GetFileNameWithoutExtension(font);
        FontFiles.Add(new(fileNameWithoutExt, fileNameWithoutExt));
        // Sorting again after each add keeps the combo list in ordinal name order. Adding the same
        // name twice is not checked and gives two entries.
        FontFiles.Sort((a, b) => string.Compare(a.GetName(), b.GetName(), StringComparison.Ordinal));
    }

    private static int FindIndex(string fontName)
    {
        // Returns the first path whose file name without extension matches exactly, or -1.
        for (var i = 0; i < _fontFiles!.Length; i++)
        {
            var font = _fontFiles[i];
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(font);
            if (fileNameWithoutExt == fontName)
                return i;
        }

        return -1;
    }

    public static void RegenerateFonts()
    {
        ImGui.GetIO().Fonts.Clear();
        var fonts = ImGui.GetIO().Fonts;
        Fonts.Clear();
        // No tooltip font available before fonts are loaded, inherits default rendering size.
        ImGuiHelper.SetTooltipFont(null);

        var fontSize = GameSettings.GetFontSize();
        var fontPixelSnap = GameSettings.GetFontPixelSnap();
        // The setting is a percentage, so 150 becomes 1.5f.
        var fontDensity = GameSettings.GetFontDensity() / 100f;
        var fontName = GameSettings.GetFontName();

        if (string.IsNullOrEmpty(fontName))
            fontName = Path.GetFileNameWithoutExtension(_fontFiles![0]);

        var idx = FindIndex(fontName);
        if (idx != -1)
        {
            (_fontFiles![idx], _fontFiles[0]) = (_fontFiles[0], _fontFiles[idx]);
        }

        foreach (var fontFile in _fontFiles!)
        {
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fontFile);
            var font = LoadFont(fontFile, fonts, fontSize, fontPixelSnap, fontDensity);
            Fonts.Add(fileNameWithoutExt, font);
        }

        ConsoleFont = ImGuiFontExtensions.LoadConsoleFont(fonts, fontSize);

        Fonts.Add(FontNames.EllatixDefault, ConsoleFont);

        // Smaller tooltip font
        if (idx != -1)
        {
            const float TOOLTIP_SCALE = 0.8f;
            var tooltipSize = fontSize * TOOLTIP_SCALE;
            var fontFile = _fontFiles[0];
            ImFontPtr tooltipFont = LoadFont(fontFile, fonts, tooltipSize, fontPixelSnap, fontDensity);
            SmallFont = tooltipFont;
            ImGuiHelper.SetTooltipFont(tooltipFont);
            Fonts.Add(fontName + "_Small", tooltipFont);
        }

        Program.ConsoleWindow.FontPtr = ConsoleFont;
        ConsoleFont = Program.ConsoleWindow.FontPtr; // Prevent it from being collected.
    }

    public static ImFontPtr GetFontPtr(string fontName)
    {
        // Throws KeyNotFoundException for a name that was not loaded.
        return Fonts[fontName];
    }
}

public class FontNames
{
    // This is primarily for the main menu and loading screen in case no font is selected by the game at the start.
    public static readonly string ImGuiDefault = "ImGuiDefault".AsSpan().ToString();

    public static readonly string EllatixDefault = "EllatixDefault".AsSpan().ToString();
}
