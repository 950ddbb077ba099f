using System.Collections.Generic;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

using static Ellatix.ImGuiApi.ImGuiCol;
using static Ellatix.ImGuiApi.ImGui;
using static Ellatix.ImGuiApi.ImGuiStyleVar;
using static DORDEREN.ConsoleWidgets;

namespace DORDEREN;

// Graphite Console chrome: floating rounded windows and centered modals with no engine titlebar. A drawn titlebar strip sits on
// top, the body child region between, and a footer row at the bottom
//
// Every color, size, and font lives here as static state
public static partial class ConsoleStyle
{
    // Shared geometry and state-opacity ratios
    public const float SCREEN_EDGE_MARGIN = 16.0f;
    public const float LABEL_COLUMN_FRACTION = 0.33f;
    public const float TITLEBAR_VERTICAL_PADDING_RATIO = 0.55f;
    public const float FOOTER_VERTICAL_PADDING_RATIO = 0.55f;
    public const float TOP_HIGHLIGHT_ALPHA = 0.07f;
    public const float BOTTOM_SHADE_ALPHA = 0.50f;
    public const float ROW_HOVER_WASH_ALPHA = 0.06f;
    public const float DISABLED_ALPHA = 0.52f;
    public const float PENDING_BORDER_TINT_ALPHA = 0.50f;
    public const float BUTTON_HOVER_LIGHTEN_ALPHA = 0.20f;
    public const float BIN_HOT_FILL_ALPHA = 0.16f;
    public const float SIGNATURE_FONT_SCALE = 0.8f;
    private const string CLOSE_GLYPH = "X";
    private const string DEFAULT_BODY_ID = "ConsoleBody";
    // Count of PushStyleColor calls and of PushStyleVar calls in the widget push - the matching Pop counts use them
    private const int PUSHED_WIDGET_COLOR_COUNT = 48;
    /// <summary>
    /// Two vars (FrameRounding, FrameBorderSize) plus the eight scaled metrics in PushWidgetStyle.
    /// Changing a push there means changing this count.
    /// </summary>
    private const int PUSHED_WIDGET_VAR_COUNT = 10;
    private const int ID_BUFFER_CHARS = 128;
    private const float SCROLLBAR_DETECT_EPSILON = 0.5f;

    /// <summary>
    /// Inside a gauge host scope, the host scale replaces the game setting for every px metric
    /// below.
    /// </summary>
    public static float EffectiveInterfaceScale => _gaugeHostScopeDepth > 0 ? _gaugeHostScale : GameSettings.GetInterfaceScale();
    private static float S => EffectiveInterfaceScale;
    public static float WindowRoundingPx => 8.0f * S;
    public static float FrameRoundingPx => 4.0f * S;
    /// <summary>
    /// The one-pixel floor keeps borders visible below scale 1: at 0.5 the border is still 1 px.
    /// </summary>
    public static float WindowBorderThicknessPx => MathF.Max(1.0f, 1.0f * S);
    public static float ModifiedTickThicknessPx => MathF.Max(1.0f, 2.0f * S);
    public static float TitlebarHorizontalPaddingPx => 10.0f * S;
    public static float FooterHorizontalPaddingPx => 10.0f * S;
    public static float TitlebarSignatureGapPx => 10.0f * S;
    public static float TitlebarContextTagGapPx => 10.0f * S;
    public static float BezelInsetPx => MathF.Max(1.0f, 1.0f * S);
    public static float CloseButtonSizePx => 18.0f * S;
    public static float ContentPaddingPx => 8.0f * S;
    public static float ScrollbarGutterPx => 8.0f * S;

    // Palette float4s (the frozen graphite ramp)
    public static readonly float4 Panel = new(0.070f, 0.075f, 0.082f, 1.0f);
    public static readonly float4 PanelRaised = new(0.120f, 0.127f, 0.138f, 1.0f);
    public static readonly float4 Inset = new(0.038f, 0.042f, 0.048f, 1.0f);
    // Divider-scale separation (title-strip bottom), a quieter ramp stop than Frame
    public static readonly float4 Hairline = new(0.25f, 0.265f, 0.29f, 1.0f);
    public static readonly float4 Frame = new(0.28f, 0.295f, 0.32f, 1.0f);
    public static readonly float4 TextPrimary = new(0.82f, 0.835f, 0.85f, 1.0f);
    public static readonly float4 TextLabel = new(0.71f, 0.725f, 0.75f, 1.0f);
    public static readonly float4 TextMuted = new(0.55f, 0.575f, 0.61f, 1.0f);
    public static readonly float4 Pending = new(0.95f, 0.75f, 0.30f, 1.0f);
    public static readonly float4 Danger = new(1.00f, 0.388f, 0.320f, 1.0f);
    public static readonly float4 Positive = new(0.36f, 0.79f, 0.50f, 1.0f);
    public static readonly float4 ActiveTool = new(0.70f, 0.72f, 0.75f, 1.0f);
    public static readonly float4 PendingBorderTint = new(Pending.X, Pending.Y, Pending.Z, PENDING_BORDER_TINT_ALPHA);
    // A fully transparent fill, for buttons whose fill comes only from hover/active (text buttons)
    public static readonly float4 Transparent = new(0f, 0f, 0f, 0f);

    // Packed-u32 call-site colors, computed once in EnsureInitialized
    public static uint PanelU32 { get; private set; }
    public static uint PanelRaisedU32 { get; private set; }
    public static uint InsetU32 { get; private set; }
    public static uint HairlineU32 { get; private set; }
    public static uint FrameU32 { get; private set; }
    public static uint TextPrimaryU32 { get; private set; }
    public static uint TextLabelU32 { get; private set; }
    public static uint TextMutedU32 { get; private set; }
    public static uint PendingU32 { get; private set; }
    public static uint DangerU32 { get; private set; }
    public static uint ActiveToolU32 { get; private set; }
    public static uint PositiveU32 { get; private set; }
    public static uint TopHighlightU32 { get; private set; }
    public static uint BottomShadeU32 { get; private set; }
    public static uint RowHoverWashU32 { get; private set; }
    public static uint PendingBorderTintU32 { get; private set; }
    public static uint ButtonHoverLightenU32 { get; private set; }
    public static uint BinHotFillU32 { get; private set; }

    /// <summary>
    /// Captures the base style once and computes the one-shot packed-u32 colors for the drawlist calls
    /// (ColorConvertFloat4ToU32), cached after the first call
    /// </summary>
    public static void EnsureInitialized()
    {
        CaptureBaseStyle();
        // CaptureBaseStyle stays ahead of the early return so every call reaches it. It guards
        // itself.
        if (_paletteInitialized) return;

        PanelU32 = ColorConvertFloat4ToU32(Panel);
        PanelRaisedU32 = ColorConvertFloat4ToU32(PanelRaised);
        InsetU32 = ColorConvertFloat4ToU32(Inset);
        HairlineU32 = ColorConvertFloat4ToU32(Hairline);
        FrameU32 = ColorConvertFloat4ToU32(Frame);
        TextPrimaryU32 = ColorConvertFloat4ToU32(TextPrimary);
        TextLabelU32 = ColorConvertFloat4ToU32(TextLabel);
        TextMutedU32 = ColorConvertFloat4ToU32(TextMuted);
        PendingU32 = ColorConvertFloat4ToU32(Pending);
        DangerU32 = ColorConvertFloat4ToU32(Danger);
        ActiveToolU32 = ColorConvertFloat4ToU32(ActiveTool);
        PositiveU32 = ColorConvertFloat4ToU32(Positive);
        TopHighlightU32 = ColorConvertFloat4ToU32(new float4(1f, 1f, 1f, TOP_HIGHLIGHT_ALPHA));
        BottomShadeU32 = ColorConvertFloat4ToU32(new float4(0f, 0f, 0f, BOTTOM_SHADE_ALPHA));
        RowHoverWashU32 = ColorConvertFloat4ToU32(new float4(1f, 1f, 1f, ROW_HOVER_WASH_ALPHA));
        PendingBorderTintU32 = ColorConvertFloat4ToU32(PendingBorderTint);
        // Tints applied on top of the already-packed fill color, so the fixed-alpha scale is baked into the packed value
        ButtonHoverLightenU32 = ColorConvertFloat4ToU32(new float4(1f, 1f, 1f, BUTTON_HOVER_LIGHTEN_ALPHA));
        BinHotFillU32 = ColorConvertFloat4ToU32(new float4(Danger.X, Danger.Y, Danger.Z, BIN_HOT_FILL_ALPHA));

        _paletteInitialized = true;
    }

    private static bool _paletteInitialized;

    // Geometry and nesting of the currently open window/modal
    private static float2 _windowPos;
    private static float2 _windowSize;
    private static ConsoleLayout _currentLayout;
    private static int _windowDepth;
    private static int _modalDepth;
    private static bool _bodyActive;
    // Body state of the enclosing window or modal, set aside while a modal is open
    private static readonly Stack<bool> _modalOuterBodyActive = new();

    // Resolved-font cache keyed on the UI frame count - Fonts.TryGetValue runs once per frame, not once per Push/Measure call
    private static ImFontPtr _interfaceFont;
    private static bool _interfaceFontResolved;
    private static ImFontPtr _gaugeFont;
    private static bool _gaugeFontResolved;
    private static int _fontCacheFrame = -1;

    private static int _disabledPushDepth;

    // Balance counter for PushWidgetStyle/PopWidgetStyle - a Pop without a (matching) widget style would pop the caller's own styles
    private static int _widgetStyleDepth;

    // Gauge host scope nesting and its local interface scale
    private static int _gaugeHostScopeDepth;
    private static float _gaugeHostScale = 1f;

    // Base style values captured once; every scaled push derives from them
    private static bool _baseStyleCaptured;
    private static float2 _baseFramePadding;
    private static float2 _baseItemSpacing;
    private static float2 _baseItemInnerSpacing;
    private static float2 _baseCellPadding;
    private static float2 _baseWindowPadding;
    private static float _baseIndentSpacing;
    private static float _baseScrollbarSize;
    private static float _baseGrabMinSize;

    private static void CaptureBaseStyle()
    {
        // The capture must happen before any scaled push from this file is active. GetStyle
        // returns the pushed values, and capturing those would scale them twice.
        if (_baseStyleCaptured) return;

        var style = GetStyle();
        _baseFramePadding = style.FramePadding;
        _baseItemSpacing = style.ItemSpacing;
        _baseItemInnerSpacing = style.ItemInnerSpacing;
        _baseCellPadding = style.CellPadding;
        _baseWindowPadding = style.WindowPadding;
        _baseIndentSpacing = style.IndentSpacing;
        _baseScrollbarSize = style.ScrollbarSize;
        _baseGrabMinSize = style.GrabMinSize;
        _baseStyleCaptured = true;
    }

    // Base metric at the effective interface scale, rounded to whole pixels
    private static float2 ScaleWholePx(float2 basePx) => new(MathF.Round(basePx.X * S), MathF.Round(basePx.Y * S));

    /// <summary>
    /// A 4 px base becomes 5 px at scale 1.25 and stays 4 px at scale 1.1.
    /// </summary>
    private static float ScaleWholePx(float basePx) => MathF.Round(basePx * S);

    public static float2 ScaledWindowPaddingPx
    {
        get
        {
            CaptureBaseStyle();
            return ScaleWholePx(_baseWindowPadding);
        }
    }

    public static float2 ScaledFramePaddingPx
    {
        get
        {
            CaptureBaseStyle();
            return ScaleWholePx(_baseFramePadding);
        }
    }

    // The gauge face and its ink ratio: the '0' glyph's ink height over the font size, with 0.72 as the fallback
    private const string GAUGE_FONT_NAME = "MilSpec33558";
    private const float GAUGE_INK_FALLBACK_RATIO = 0.72f;

    // Reference size the ink ratio is measured at
    private const float GAUGE_INK_REFERENCE_SIZE = 256f;
    private static bool _gaugeInkRatioCached;
    private static float _gaugeInkRatio = GAUGE_INK_FALLBACK_RATIO;

    // Footer cursor parked by SetFooterCursor and the footer style state EndFooter closes
    private static float2 _footerCursor;
    private static bool _footerCursorPending;
    private static bool _footerStylePushed;

    private const float FOOTER_BULLET_SIZE_RATIO = 0.3f;
    private const float FOOTER_ACCENT_GAP_RATIO = 0.3f;
    private const float WARNING_TRIANGLE_SIZE_RATIO = 0.5f;

    // The gauge face's ink-height / font-size ratio, memoized after the first successful read
    public static float GaugeFontInkRatio
    {
        get
        {
            if (_gaugeInkRatioCached) return _gaugeInkRatio;
            RefreshFontCache();
            // An unresolved gauge font is not cached either, so the fallback holds only until the
            // font shows up in FontManager.Fonts.
            if (!_gaugeFontResolved) return GAUGE_INK_FALLBACK_RATIO;

            GetGlyphInk(_gaugeFont, GAUGE_INK_REFERENCE_SIZE, out _, out var inkHeight);
            var ratio = inkHeight / GAUGE_INK_REFERENCE_SIZE;
            // NaN and out-of-range ratios fail these tests and return the fallback without caching
            // it, so the read is tried again on the next call. An ink height of 184 at the 256
            // reference gives 0.72.
            if (!(ratio > 0f) || !(ratio < 1.5f)) return GAUGE_INK_FALLBACK_RATIO;

            _gaugeInkRatio = ratio;
            _gaugeInkRatioCached = true;
            return ratio;
        }
    }

    // Current font's ink extents of '0' from its baked glyph, falling back to the fallback ratio centered in the em
    public static void GetGaugeInkExtents(float fontSize, out float inkTop, out float inkHeight)
    {
        var baked = GetFontBaked();
        if (!baked.IsNull())
        {
            var glyph = baked.FindGlyph('0');
            if (!glyph.IsNull())
            {
                // Baked glyph offsets follow the current font's size, so fontSize is used only by
                // the fallback.
                inkTop = glyph.Y0;
                inkHeight = glyph.Y1 - glyph.Y0;
                return;
            }
        }
        // No baked glyph: the fallback ratio, centered
        inkHeight = fontSize * GAUGE_INK_FALLBACK_RATIO;
        // A 20 px fallback gives 14.4 px of ink starting 2.8 px down.
        inkTop = (fontSize - inkHeight) * 0.5f;
    }

    // Ink bounds of '0' in the given font at the given size
    private static bool GetGlyphInk(ImFontPtr font, float fontSize, out float inkTop, out float inkHeight)
    {
        inkTop = 0f;
        inkHeight = 0f;
        if (font.IsNull()) return false;
        var baked = font.GetFontBaked(fontSize, -1f);
        if (baked.IsNull()) return false;
        var glyph = baked.FindGlyph('0');
        if (glyph.IsNull()) return false;
        inkTop = glyph.Y0;
        inkHeight = glyph.Y1 - glyph.Y0;
        return true;
    }

    public static void PopFont() => ImGui.PopFont();

    // Gauge-face push at a pixel size: re-reads the gauge entry fresh at push time and divides out the style's font scale so the
    // pushed size lands on whole pixels. Pair with PopFont()
    public static void PushGaugeFont(float sizePx)
    {
        RefreshFontCache();
        var style = GetStyle();
        // PushFont scales the given size by FontScaleMain x FontScaleDpi, so dividing first lands
        // the drawn size on whole pixels. For example, 17.6 px rounds to 18, and at a combined
        // scale of 1.5 the push is 12. The 0.01 floor keeps a zero scale from dividing by zero.
        var dpiScale = MathF.Max(0.01f, style.FontScaleMain * style.FontScaleDpi);
        PushFont(_gaugeFontResolved ? _gaugeFont : GetFont(), MathF.Max(1f, MathF.Round(sizePx)) / dpiScale);
    }

    // Open a local interface scale: padding, spacing and the label font follow the host scale until EndGaugeHostScope
    public static void BeginGaugeHostScope(float hostScale)
    {
        EnsureInitialized();
        // Scales at or below zero are floored to 0.01, so the pushed metrics never go negative.
        _gaugeHostScale = MathF.Max(0.01f, hostScale);
        // The depth goes up before the pushes below because S and InterfaceFontSize read it, so
        // only from here on do ScaleWholePx and PushLabelFont use the host scale.
        _gaugeHostScopeDepth++;

        // Scaled padding/spacing for the host's scale
        PushStyleVar(FramePadding, ScaleWholePx(_baseFramePadding));
        PushStyleVar(ItemSpacing, ScaleWholePx(_baseItemSpacing));
        PushStyleVar(ItemInnerSpacing, ScaleWholePx(_baseItemInnerSpacing));
        PushStyleVar(CellPadding, ScaleWholePx(_baseCellPadding));
        PushStyleVar(WindowPadding, ScaleWholePx(_baseWindowPadding));
        PushStyleVar(IndentSpacing, ScaleWholePx(_baseIndentSpacing));
        PushStyleVar(ScrollbarSize, ScaleWholePx(_baseScrollbarSize));
        PushStyleVar(GrabMinSize, ScaleWholePx(_baseGrabMinSize));

        // The label font at the host's interface size
        PushLabelFont();
    }

    public static void EndGaugeHostScope()
    {
        if (_gaugeHostScopeDepth <= 0) return;
        PopFont();
        PopStyleVar(8);
        // The pops mirror the label font and the eight vars of BeginGaugeHostScope. The scale
        // returns to 1 only when the outermost scope closes.
        if (--_gaugeHostScopeDepth == 0) _gaugeHostScale = 1f;
    }

    public static ConsoleLayout CurrentLayout => _currentLayout;

    // Applies the current style alpha to a packed u32 (its high byte is its alpha)
    public static uint ApplyAlpha(uint color) => ApplyAlpha(color, GetStyle().Alpha);

    // Same alpha hook against an explicit alpha
    public static uint ApplyAlpha(uint color, float alpha)
    {
        // An alpha of 1 or more returns the color unchanged, so this never raises a color's alpha.
        if (alpha >= 1f) return color;

        // Only the alpha byte is scaled, and the result is truncated: 255 at alpha 0.52 gives 132.
        var a = (uint)((float)(color >> 24 & 0xFF) * alpha);
        return (color & 0x00FFFFFF) | (a << 24);
    }

    // byte4 <-> packed-u32 conversions (alpha in the high byte)
    public static Ellatix.Numerics.byte4 ToByte4(uint color) =>
        new((byte)(color & 0xFF), (byte)(color >> 8 & 0xFF), (byte)(color >> 16 & 0xFF), (byte)(color >> 24 & 0xFF));

    public static uint PackU32(Ellatix.Numerics.byte4 color) =>
        color.X | ((uint)color.Y << 8) | ((uint)color.Z << 16) | ((uint)color.W << 24);

    // Disabled wash - scales the current style alpha so the wash composes with the ambient alpha
    public static void PushDisabled(bool disabled)
    {
        var alpha = disabled ? DISABLED_ALPHA : 1f;
        // The push happens even when not disabled, so every PushDisabled pairs with exactly one
        // PopDisabled. An ambient alpha of 0.8 becomes 0.416 when disabled.
        PushStyleVar(Alpha, GetStyle().Alpha * alpha);
        _disabledPushDepth++;
    }

    public static void PopDisabled()
    {
        if (_disabledPushDepth <= 0) return;
        _disabledPushDepth--;
        PopStyleVar();
    }

    // Resolves the interface and gauge fonts at most once per frame
    private static void RefreshFontCache()
    {
        var frame = GetFrameCount();
        // The initial -1 never matches a frame count, so the first call always resolves. The font
        // name is re-read each frame, so a settings change shows on the next frame.
        if (frame == _fontCacheFrame) return;

        _fontCacheFrame = frame;
        _interfaceFontResolved = FontManager.Fonts.TryGetValue(GameSettings.GetFontName(), out _interfaceFont);
        _gaugeFontResolved = FontManager.Fonts.TryGetValue(GAUGE_FONT_NAME, out _gaugeFont);
    }

    /// <summary>
    /// The interface font's current size in whole pixels. Inside a gauge host scope it is the unscaled interface size at the
    /// host's scale
    /// </summary>
    public static float InterfaceFontSize => _gaugeHostScopeDepth > 0
        ? MathF.Max(1f, MathF.Round(UnscaledInterfaceFontSize * _gaugeHostScale))
        : RawInterfaceFontSize;

    private static float RawInterfaceFontSize
    {
        get
        {
            RefreshFontCache();
            return _interfaceFontResolved ? _interfaceFont.LegacySize : GameSettings.GetFontSize();
        }
    }

    /// <summary>
    /// The raw size already carries the game's interface scale, so it is divided by
    /// GetInterfaceScale and not by the effective scale.
    /// </summary>
    private static float UnscaledInterfaceFontSize => MathF.Max(1f, MathF.Round(RawInterfaceFontSize / GameSettings.GetInterfaceScale()));

    // All label/value font scales ride the ONE resolved interface size, snapped to whole pixels
    private static void PushInterfaceFont(float size)
    {
        RefreshFontCache();
        // Sizes round to whole pixels with a 1 px floor: 15.4 pushes 15, and 0.3 pushes 1.
        var snapped = MathF.Max(1f, MathF.Round(size));
        if (_interfaceFontResolved)
            PushFont(_interfaceFont, snapped);
        else
            PushFont(GetFont(), snapped);
    }

    public static void PushLabelFont() => PushInterfaceFont(InterfaceFontSize);

    public static void PushValueFont() => PushInterfaceFont(InterfaceFontSize);

    // The navigation rail's category labels: one step (1.2x) larger than the label/value size
    public static void PushNavRailFont() => PushInterfaceFont(InterfaceFontSize * 1.2f);

    // Titlebar signature + its companion tag: one step below the label/value size
    public static void PushSignatureFont() => PushInterfaceFont(InterfaceFontSize * SIGNATURE_FONT_SCALE);

    // The label font at a local scale off the resolved interface size
    public static void PushLabelFont(float scale) => PushInterfaceFont(InterfaceFontSize * scale);

    // The signature font at a further local scale
    public static void PushSignatureFont(float scale) => PushInterfaceFont(InterfaceFontSize * SIGNATURE_FONT_SCALE * scale);

    // The titlebar height (max(font, close button) + 2 x vertical padding) and the footer height (max(font, button) + 2 x vertical padding)
    public static float TitlebarVerticalPadding => MathF.Round(InterfaceFontSize * TITLEBAR_VERTICAL_PADDING_RATIO);

    public static float FooterVerticalPadding => MathF.Round(InterfaceFontSize * FOOTER_VERTICAL_PADDING_RATIO);

    /// <summary>
    /// A 16 px font gives round(8.8) = 9 px padding. With the 18 px close button at scale 1, the
    /// titlebar is 18 + 2 x 9 = 36 px.
    /// </summary>
    public static float TitlebarHeight => MathF.Max(InterfaceFontSize, CloseButtonSizePx) + TitlebarVerticalPadding * 2f;

    public static float FrameHeightPx
    {
        get
        {
            CaptureBaseStyle();
            // A 16 px font with a 3 px base padding at scale 2 gives 16 + 2 x 6 = 28 px.
            return MathF.Max(1f, MathF.Round(InterfaceFontSize)) + ScaleWholePx(_baseFramePadding).Y * 2f;
        }
    }

    // Frame height at the unscaled interface size with the base (unscaled) frame padding
    public static float GaugeHostFrameHeightPx
    {
        get
        {
            CaptureBaseStyle();
            // Unlike FrameHeightPx, neither the padding nor the sum is scaled or rounded here.
            return UnscaledInterfaceFontSize + _baseFramePadding.Y * 2f;
        }
    }

    // Text-line pitch at the unscaled interface size with the base item spacing
    public static float GaugeHostTextLineHeightWithSpacingPx
    {
        get
        {
            CaptureBaseStyle();
            return UnscaledInterfaceFontSize + _baseItemSpacing.Y;
        }
    }

    // Text-line height at the unscaled interface size
    public static float GaugeHostTextLineHeightPx => MathF.Round(UnscaledInterfaceFontSize);
    public static float GaugeHostItemSpacingPx
    {
        get
        {
            CaptureBaseStyle();
            return _baseItemSpacing.Y;
        }
    }

    public static float FooterHeight => MathF.Max(InterfaceFontSize, ButtonHeight) + FooterVerticalPadding * 2f;

    // Pushes one style color and counts it
    private static void PushColor(ImGuiCol col, float4 color, ref int count)
    {
        PushStyleColor(col, color);
        count++;
    }

    // The one widget-core color mapping. Alert-state colors (Pending/Danger) are never pushed here
    public static void PushWidgetStyle()
    {
        EnsureInitialized();

        var colorCount = 0;
        PushColor(FrameBg, Inset, ref colorCount);
        PushColor(FrameBgHovered, Frame, ref colorCount);
        PushColor(FrameBgActive, TextMuted, ref colorCount);
        PushColor(Border, Frame, ref colorCount);
        PushColor(CheckMark, TextPrimary, ref colorCount);
        PushColor(SliderGrab, TextLabel, ref colorCount);
        PushColor(SliderGrabActive, TextPrimary, ref colorCount);
        PushColor(ImGuiCol.PlotHistogram, TextLabel, ref colorCount);
        PushColor(PlotHistogramHovered, TextPrimary, ref colorCount);
        PushColor(ImGuiCol.PlotLines, TextLabel, ref colorCount);
        PushColor(PlotLinesHovered, TextPrimary, ref colorCount);
        PushColor(ImGuiCol.Button, Transparent, ref colorCount);
        PushColor(ButtonHovered, Frame, ref colorCount);
        PushColor(ButtonActive, TextMuted, ref colorCount);
        PushColor(Header, Frame, ref colorCount);
        PushColor(HeaderHovered, TextMuted, ref colorCount);
        PushColor(HeaderActive, TextLabel, ref colorCount);
        PushColor(Tab, Frame, ref colorCount);
        PushColor(TabHovered, TextMuted, ref colorCount);
        PushColor(TabSelected, ActiveTool, ref colorCount);
        PushColor(TabSelectedOverline, ActiveTool, ref colorCount);
        PushColor(TabDimmed, Frame, ref colorCount);
        PushColor(TabDimmedSelected, TextLabel, ref colorCount);
        PushColor(TabDimmedSelectedOverline, ActiveTool, ref colorCount);
        PushColor(TextSelectedBg, Frame, ref colorCount);
        PushColor(ImGuiCol.Text, TextPrimary, ref colorCount);
        PushColor(ImGuiCol.TextDisabled, TextMuted, ref colorCount);
        PushColor(ImGuiCol.TextLink, TextPrimary, ref colorCount);
        PushColor(TableHeaderBg, Frame, ref colorCount);
        PushColor(TableBorderStrong, Frame, ref colorCount);
        PushColor(TableBorderLight, Hairline, ref colorCount);
        PushColor(TableRowBg, Panel, ref colorCount);
        PushColor(TableRowBgAlt, PanelRaised, ref colorCount);
        PushColor(MenuBarBg, PanelRaised, ref colorCount);
        PushColor(PopupBg, PanelRaised, ref colorCount);
        PushColor(ChildBg, Panel, ref colorCount);
        PushColor(ResizeGrip, Frame, ref colorCount);
        PushColor(ResizeGripHovered, TextMuted, ref colorCount);
        PushColor(ResizeGripActive, TextLabel, ref colorCount);
        PushColor(NavCursor, ActiveTool, ref colorCount);
        PushColor(ImGuiCol.Separator, Hairline, ref colorCount);
        PushColor(SeparatorHovered, TextMuted, ref colorCount);
        PushColor(SeparatorActive, TextLabel, ref colorCount);
        PushColor(ScrollbarBg, Inset, ref colorCount);
        PushColor(ScrollbarGrab, Frame, ref colorCount);
        PushColor(ScrollbarGrabHovered, TextMuted, ref colorCount);
        PushColor(ScrollbarGrabActive, TextLabel, ref colorCount);
        PushColor(DragDropTarget, ActiveTool, ref colorCount);

        // The depth rises only after the 48 colors. PopWidgetStyle then undoes the font, the vars
        // and the colors in reverse push order.
        _widgetStyleDepth++;
        PushStyleVar(FrameRounding, FrameRoundingPx);
        PushStyleVar(FrameBorderSize, WindowBorderThicknessPx);

        // Box-widget rhythm for every FramePadding user in the family (buttons, inputs, sliders, combos, checkboxes, headers)
        PushStyleVar(FramePadding, ScaleWholePx(_baseFramePadding));
        PushStyleVar(ItemSpacing, ScaleWholePx(_baseItemSpacing));
        PushStyleVar(ItemInnerSpacing, ScaleWholePx(_baseItemInnerSpacing));
        PushStyleVar(CellPadding, ScaleWholePx(_baseCellPadding));
        PushStyleVar(WindowPadding, ScaleWholePx(_baseWindowPadding));
        PushStyleVar(IndentSpacing, ScaleWholePx(_baseIndentSpacing));
        PushStyleVar(ScrollbarSize, ScaleWholePx(_baseScrollbarSize));
        PushStyleVar(GrabMinSize, ScaleWholePx(_baseGrabMinSize));
        PushLabelFont();
    }

    public static void PopWidgetStyle()
    {
        // Without a matching push there is nothing of ours on the stack to pop.
        if (_widgetStyleDepth <= 0) return;
        _widgetStyleDepth--;
        PopFont();
        PopStyleVar(PUSHED_WIDGET_VAR_COUNT);
        PopStyleColor(PUSHED_WIDGET_COLOR_COUNT);
    }

    public static bool BeginWindow(
        ReadOnlySpan<char> id,
        ReadOnlySpan<char> title,
        ReadOnlySpan<char> signature,
        ref bool open,
        float2 initialSize,
        ImGuiWindowFlags extraFlags = ImGuiWindowFlags.None,
        ImGuiCond sizeCond = ImGuiCond.FirstUseEver) =>
        BeginWindowCore(id, title, signature, ReadOnlySpan<char>.Empty, ref open, true, initialSize, extraFlags, sizeCond);

    // Windows without a close button
    public static bool BeginWindow(
        ReadOnlySpan<char> id,
        ReadOnlySpan<char> title,
        ReadOnlySpan<char> signature,
        float2 initialSize,
        ImGuiWindowFlags extraFlags = ImGuiWindowFlags.None,
        ImGuiCond sizeCond = ImGuiCond.FirstUseEver)
    {
        var open = true;
        return BeginWindowCore(id, title, signature, ReadOnlySpan<char>.Empty, ref open, false, initialSize, extraFlags, sizeCond);
    }

    // Context-tag form: a contextTag right-aligns a muted second run in the titlebar
    public static bool BeginWindow(
        ReadOnlySpan<char> id,
        ReadOnlySpan<char> title,
        ReadOnlySpan<char> signature,
        ReadOnlySpan<char> contextTag,
        ref bool open,
        float2 initialSize,
        ImGuiWindowFlags extraFlags = ImGuiWindowFlags.None,
        ImGuiCond sizeCond = ImGuiCond.FirstUseEver) =>
        BeginWindowCore(id, title, signature, contextTag, ref open, true, initialSize, extraFlags, sizeCond);

    private static bool BeginWindowCore(
        ReadOnlySpan<char> id,
        ReadOnlySpan<char> title,
        ReadOnlySpan<char> signature,
        ReadOnlySpan<char> contextTag,
        ref bool open,
        bool showCloseButton,
        float2 initialSize,
        ImGuiWindowFlags extraFlags,
        ImGuiCond sizeCond)
    {
        EnsureInitialized();

        Span<char> idBuffer = stackalloc char[ID_BUFFER_CHARS];
        SpanBuilder builder = new(idBuffer);
        // ImGui hides the text after "##" but hashes all of it, so the window gets this id with no
        // visible engine label.
        builder.Append("##".AsSpan());
        builder.Append(id);

        SetNextWindowSize(initialSize, sizeCond);

        // No engine titlebar, border or background, so the drawn graphite bezel is the frame
        PushStyleVar(WindowBorderSize, 0f);
        PushStyleVar(WindowRounding, WindowRoundingPx);
        PushStyleColor(WindowBg, Transparent);

        var flags =
            ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoCollapse |
            ImGuiWindowFlags.NoBackground | ImGuiWindowFlags.NoSavedSettings |
            extraFlags;

        // NoTitleBar hides ImGui's own close button for the open flag, so closing comes only from
        // the drawn button below.
        var beginResult = Begin(builder, ref open, flags);

        // Window rounding, border and background are read at Begin, so these pushes can be dropped
        // right after it and do not reach the window's contents.
        PopStyleColor();
        PopStyleVar(2);

        // ImGui needs End after Begin even when Begin returns false. The window depth is left
        // alone here, so callers must call EndWindow only after a true return.
        if (!beginResult)
        {
            End();
            return false;
        }

        _windowDepth++;
        _windowPos = GetWindowPos();
        _windowSize = GetWindowSize();

        // Viewport clamp: a small resolution or a large interface scale can make the window overflow the work area, so shrink
        // it to fit inside the screen-edge margin. The user's drag/resize wins from the next frame. No-op when the window already fits
        var fitSize = GetMainViewport().WorkSize - new float2(SCREEN_EDGE_MARGIN * 2f);
        // A work area of 2 x SCREEN_EDGE_MARGIN or less leaves no positive fit and skips the
        // clamp. A 1280 x 720 work area fits windows up to 1248 x 688.
        if (fitSize.X > 0f && fitSize.Y > 0f && (_windowSize.X > fitSize.X || _windowSize.Y > fitSize.Y))
        {
            var clamped = new float2(MathF.Min(_windowSize.X, fitSize.X), MathF.Min(_windowSize.Y, fitSize.Y));
            SetWindowSize(clamped);
        }

        var titlebarHeight = TitlebarHeight;
        var footerHeight = FooterHeight;
        var winMin = _windowPos;
        var winMax = _windowPos + _windowSize;

        DrawBezel(winMin, winMax);

        var titlebarMax = new float2(winMax.X, winMin.Y + titlebarHeight);
        DrawTitlebarStrip(winMin, titlebarMax);
        DrawTitlebarText(winMin, titlebarHeight, signature, title, contextTag, showCloseButton);

        // Close button at the titlebar's right padding, vertically centered in the titlebar
        var closeOrigin = new float2(winMax.X - TitlebarHorizontalPaddingPx - CloseButtonSizePx, winMin.Y + (titlebarHeight - CloseButtonSizePx) * 0.5f);
        if (showCloseButton && DrawCloseButton(closeOrigin))
            open = false;

        // Layout rects: titlebar on top, footer at the bottom, body between
        var windowRect = new float2(winMin.X, winMin.Y);
        var windowSizeWholePixels = new float2(_windowSize.X, titlebarHeight);
        var footerRect = new float2(winMin.X, winMin.Y + _windowSize.Y - footerHeight);
        var footerSizeWholePixels = new float2(_windowSize.X, footerHeight);
        var bodyPos = new float2(winMin.X, winMin.Y + titlebarHeight);
        // A window shorter than titlebar plus footer gets a zero-height body, not a negative one.
        var bodySize = new float2(_windowSize.X, MathF.Max(0f, _windowSize.Y - titlebarHeight - footerHeight));

        _currentLayout = new ConsoleLayout(winMin, _windowSize, windowRect, windowSizeWholePixels, bodyPos, bodySize, footerRect, footerSizeWholePixels);

        var cursor = new float2(bodyPos.X + ContentPaddingPx, bodyPos.Y + ContentPaddingPx);
        SetCursorScreenPos(cursor);
        return true;
    }

    public static void EndWindow()
    {
        if (_windowDepth <= 0) return;
        // An open body child is closed first so that its EndChild comes before the window's End.
        if (_bodyActive) EndBody();
        End();
        _windowDepth--;
    }

    // Modal popup (OpenPopup + BeginPopupModal), centered on the main viewport, without a close button.
    // hasFooter=false collapses the footer strip to zero height and grows the body over it
    public static bool BeginModal(ReadOnlySpan<char> id, ReadOnlySpan<char> title, float2 initialSize, bool hasFooter = true, ImGuiWindowFlags extraFlags = ImGuiWindowFlags.None) =>
        BeginModalCore(id, title, ReadOnlySpan<char>.Empty, initialSize, hasFooter, extraFlags);

    // Signature overload: stamps the same left signature run as the window titlebar
    public static bool BeginModal(ReadOnlySpan<char> id, ReadOnlySpan<char> title, ReadOnlySpan<char> signature, float2 initialSize, bool hasFooter = true, ImGuiWindowFlags extraFlags = ImGuiWindowFlags.None) =>
        BeginModalCore(id, title, signature, initialSize, hasFooter, extraFlags);

    private static bool BeginModalCore(ReadOnlySpan<char> id, ReadOnlySpan<char> title, ReadOnlySpan<char> signature, float2 initialSize, bool hasFooter, ImGuiWindowFlags extraFlags)
    {
        EnsureInitialized();

        Span<char> idBuffer = stackalloc char[ID_BUFFER_CHARS];
        SpanBuilder builder = new(idBuffer);
        builder.Append("##".AsSpan());
        builder.Append(id);

        // Position and size use ImGuiCond.Always, so the modal re-centers every frame and keeps
        // the caller's size over any user resize.
        SetNextWindowPos(GetMainViewport().GetCenter(), ImGuiCond.Always, new float2(0.5f, 0.5f));
        SetNextWindowSize(initialSize, ImGuiCond.Always);

        PushStyleVar(WindowRounding, WindowRoundingPx);
        PushStyleVar(WindowBorderSize, WindowBorderThicknessPx);
        PushStyleVar(WindowPadding, float2.Zero);
        PushStyleColor(WindowBg, Panel);
        PushStyleColor(Border, Frame);
        // OpenPopup runs on every BeginModal call, so the modal is requested open on each frame
        // this is called.
        OpenPopup(builder);

        var flags =
            ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings |
            extraFlags;

        var open = BeginPopupModal(builder, flags);

        // BeginPopupModal needs no EndPopup when it returns false, so only this call's own pushes
        // are undone here.
        if (!open)
        {
            PopStyleColor(2);
            PopStyleVar(3);
            return false;
        }

        _modalDepth++;
        _modalOuterBodyActive.Push(_bodyActive);
        _bodyActive = false;
        _windowPos = GetWindowPos();
        _windowSize = GetWindowSize();

        var titlebarHeight = TitlebarHeight;
        // Without a footer, footerRect sits at the window bottom with zero height and the body
        // reaches down to it.
        var footerHeight = hasFooter ? FooterHeight : 0f;
        var winMin = _windowPos;
        var winMax = _windowPos + _windowSize;

        DrawBezel(winMin, winMax);

        var titlebarMax = new float2(winMax.X, winMin.Y + titlebarHeight);
        DrawTitlebarStrip(winMin, titlebarMax);

        // With no signature, the title is centered instead of following a signature run.
        if (signature.Length > 0)
            DrawTitlebarText(winMin, titlebarHeight, signature, title, ReadOnlySpan<char>.Empty, false);
        else
            DrawCenteredTitlebarText(winMin, titlebarHeight, title);

        // Same layout scheme as the content window:
        // titlebar above, body between, footer at the bottom.
        var windowRect = new float2(winMin.X, winMin.Y);
        var windowSizeWholePixels = new float2(_windowSize.X, titlebarHeight);
        var footerRect = new float2(winMin.X, winMin.Y + _windowSize.Y - footerHeight);
        var footerSizeWholePixels = new float2(_windowSize.X, footerHeight);
        var bodyPos = new float2(winMin.X, winMin.Y + titlebarHeight);
        var bodySize = new float2(_windowSize.X, MathF.Max(0f, _windowSize.Y - titlebarHeight - footerHeight));

        _currentLayout = new ConsoleLayout(winMin, _windowSize, windowRect, windowSizeWholePixels, bodyPos, bodySize, footerRect, footerSizeWholePixels);

        var cursor = new float2(bodyPos.X + ContentPaddingPx, bodyPos.Y + ContentPaddingPx);
        SetCursorScreenPos(cursor);
        return true;
    }

    public static void EndModal()
    {
        if (_modalDepth <= 0) return;
        if (_bodyActive) EndBody();
        EndPopup();
        // The two colors and three vars pushed in BeginModalCore stay active through the whole
        // modal and are popped only here, after EndPopup. Anything the body pushes must be popped
        // before EndModal.
        PopStyleColor(2);
        PopStyleVar(3);
        _modalDepth--;
        _bodyActive = _modalOuterBodyActive.Pop();
    }

    // Body = child region over the layout's body rect, inset by the content padding
    public static void BeginBody() => BeginBody(DEFAULT_BODY_ID.AsSpan());

    public static void BeginBody(ReadOnlySpan<char> id)
    {
        // Outside any open window or modal there's no layout to place the body in: suppress it
        if (_windowDepth <= 0 && _modalDepth <= 0)
        {
            // Clearing the flag turns the matching EndBody into a no-op.
            _bodyActive = false;
            return;
        }

        var layout = _currentLayout;
        var contentPos = new float2(layout.BodyPos.X + ContentPaddingPx, layout.BodyPos.Y + ContentPaddingPx);
        // Content padding is taken off each side, and a body narrower than twice the padding
        // clamps to 0.
        var contentSize = new float2(MathF.Max(0f, layout.BodySize.X - ContentPaddingPx * 2f), MathF.Max(0f, layout.BodySize.Y - ContentPaddingPx * 2f));
        BeginBodyCore(id, contentPos, contentSize);
    }

    // Explicit-geometry body child for a content block that isn't window-sized. pos/size are absolute screen coords, sizes clamped >= 0
    public static void BeginBody(ReadOnlySpan<char> id, float2 pos, float2 size, ImGuiWindowFlags extraFlags = ImGuiWindowFlags.None)
    {
        if (_windowDepth <= 0 && _modalDepth <= 0)
        {
            _bodyActive = false;
            return;
        }

        var clamped = new float2(MathF.Max(0f, size.X), MathF.Max(0f, size.Y));
        BeginBodyCore(id, pos, clamped, extraFlags);
    }

    private static void BeginBodyCore(ReadOnlySpan<char> id, float2 pos, float2 size, ImGuiWindowFlags extraFlags = ImGuiWindowFlags.None)
    {
        // Bodies do not nest: opening one closes the one still open.
        if (_bodyActive) EndBody();

        Span<char> idBuffer = stackalloc char[ID_BUFFER_CHARS];
        SpanBuilder builder = new(idBuffer);
        builder.Append("##".AsSpan());
        builder.Append(id);

        // BeginChild places the child at the cursor, so the position is set first.
        SetCursorScreenPos(pos);

        PushStyleVar(WindowPadding, float2.Zero);

        // Keep the scaled scrollbar size inside the child
        PushStyleVar(ScrollbarSize, ScaleWholePx(_baseScrollbarSize));

        BeginChild(builder, size, ImGuiChildFlags.None, ImGuiWindowFlags.NoBackground | extraFlags);
        _bodyActive = true;
    }

    public static void EndBody()
    {
        if (!_bodyActive) return;
        EndChild();
        // Matches the WindowPadding and ScrollbarSize pushes in BeginBodyCore.
        PopStyleVar(2);
        _bodyActive = false;
    }

    // Body width inside the content padding, less a rail width
    public static float BodyContentWidth(float railWidth) => MathF.Max(0f, _currentLayout.BodySize.X - ContentPaddingPx * 2f - railWidth);

    // The vertical scrollbar gutter: the pixels a column loses to the native bar when it shows, beyond the ScrollbarSize
    // compensation the window already reserved
    public static float ScrollbarGutter()
    {
        // Slack is the gap between the content region's right edge and the window's right edge.
        // While the vertical bar shows, it is at least ScrollbarSize.
        var childMax = GetWindowPos().X + GetWindowWidth();
        var contentMax = GetCursorScreenPos().X + GetContentRegionAvail().X;
        var slack = childMax - contentMax;
        var engineScrollbarSize = GetStyle().ScrollbarSize;
        if (slack < engineScrollbarSize - SCROLLBAR_DETECT_EPSILON) return 0f; // bar not showing: full compensation already covers it

        // Only slack beyond the bar's own width counts against the gutter. With a gutter of 8 and
        // a 14 px bar, 14 px of slack gives 8, 20 px gives 2, and 30 px gives 0.
        return MathF.Max(0f, ScrollbarGutterPx - (slack - engineScrollbarSize));
    }

    // Content width of the current window's remaining region less the scrollbar gutter, clamped >= 0
    public static float ContentAvailWidth() => MathF.Max(0f, GetContentRegionAvail().X - ScrollbarGutter());

    // Closes the footer: pops the footer style if one was pushed, and if nothing moved the cursor since it was parked, emits an
    // empty item so the parked position counts toward the content extent
    public static void EndFooter()
    {
        // Pops a font and two vars that were pushed while this flag was set.
        if (_footerStylePushed)
        {
            PopFont();
            PopStyleVar(2);
            _footerStylePushed = false;
        }

        if (!_footerCursorPending) return;
        _footerCursorPending = false;
        // An item drawn since parking has already moved the cursor and extended the content, so
        // the dummy is needed only when the cursor still sits on the parked spot.
        if (GetCursorScreenPos() == _footerCursor)
            Dummy(float2.Zero);
    }

    // Parks the cursor so a button row of totalWidth ends at the footer's right padding, vertically centered on the footer
    public static void FooterRightAlign(float totalWidth)
    {
        // Outside any window or modal, the cursor is left as it is and EndFooter finds nothing
        // pending.
        if (_windowDepth <= 0 && _modalDepth <= 0) return;
        var layout = _currentLayout;
        // A 600 px footer at x 100, with 10 px padding and a 200 px row, parks the cursor at x
        // 490.
        var originX = layout.FooterPos.X + layout.FooterSize.X - FooterHorizontalPaddingPx - totalWidth;
        var buttonHeight = ButtonHeight;
        // A 38 px footer and a 22 px button put the row 8 px below the footer top.
        var originY = layout.FooterPos.Y + (layout.FooterSize.Y - buttonHeight) * 0.5f;

        SetFooterCursor(new float2(originX, originY));
    }

    // Sets the footer cursor and remembers it for EndFooter
    private static void SetFooterCursor(float2 pos)
    {
        SetCursorScreenPos(pos);
        _footerCursor = pos;
        _footerCursorPending = true;
    }

    // Footer warning run: a Pending warning triangle at the cursor, then the warning text, both centered on the footer
    public static void FooterWarning(ReadOnlySpan<char> text)
    {
        EnsureInitialized();

        var layout = _currentLayout;
        // Horizontal placement is the caller's current cursor. Only the vertical position is taken
        // from the footer.
        var start = GetCursorScreenPos();
        var center = layout.FooterPos.Y + layout.FooterSize.Y * 0.5f;
        PushValueFont();
        var fontSize = GetFontSize();

        // A 16 px font draws an 8 px triangle followed by a 4.8 px gap before the text.
        var triangleSize = fontSize * WARNING_TRIANGLE_SIZE_RATIO;
        var triangleCenter = new float2(start.X + triangleSize * 0.5f, center);
        var drawList = GetWindowDrawList();
        DrawWarningTriangle(drawList, triangleCenter, triangleSize, ApplyAlpha(PendingU32));

        // The dummy reserves the triangle's width across the full footer height so the text can
        // follow on the same line.
        Dummy(new float2(triangleSize, layout.FooterSize.Y));
        SameLine(0f, fontSize * FOOTER_ACCENT_GAP_RATIO);

        // The text top is centered on the footer: a 38 px footer with a 16 px font puts it 11 px
        // below the footer top.
        var textPos = new float2(GetCursorScreenPos().X, layout.FooterPos.Y + (layout.FooterSize.Y - fontSize) * 0.5f);
        SetCursorScreenPos(textPos);
        TextColored(Pending, text);
        PopFont();
    }

    private static void DrawWarningTriangle(ImDrawListPtr drawList, float2 center, float size, uint color)
    {
        var half = size * 0.5f;
        float2 top = center + new float2(0f, -half);
        float2 right = center + new float2(half, half);
        float2 left = center + new float2(-half, half);
        drawList.AddTriangleFilled(top, left, right, color);
    }

    // The shared bezel treatment for any panel rect: min/size in screen coords
    // edgeOnly leaves the fill out, so what lies under the panel shows through its frame
    public static void DrawPanelBezel(float2 min, float2 size, ImDrawFlags cornerFlags, bool raised = false, bool edgeOnly = false) =>
        DrawBezelCore(min, min + size, cornerFlags, raised, edgeOnly);

    // Full-rect bezel of a window, all corners rounded
    private static void DrawBezel(float2 min, float2 max) => DrawBezelCore(min, max, ImDrawFlags.RoundCornersAll, false);

    private static void DrawBezelCore(float2 min, float2 max, ImDrawFlags cornerFlags, bool raised, bool edgeOnly = false)
    {
        var drawList = GetWindowDrawList();
        var fill = raised ? PanelRaisedU32 : PanelU32;
        // Fill and border go through ApplyAlpha so the bezel fades with the style alpha, for
        // example under PushDisabled.
        if (!edgeOnly)
            drawList.AddRectFilled(min, max, ApplyAlpha(fill), WindowRoundingPx, cornerFlags);
        drawList.AddRect(min, max, ApplyAlpha(FrameU32), WindowRoundingPx, cornerFlags, WindowBorderThicknessPx);

        // Inner bezel highlight/shade, inset from the corners so each line ends where the straight edge starts to curve
        var corner = WindowRoundingPx;

        drawList.AddLine(
            new float2(min.X + corner, min.Y + BezelInsetPx),
            new float2(max.X - corner, min.Y + BezelInsetPx),
            ApplyAlpha(TopHighlightU32),
            WindowBorderThicknessPx);

        drawList.AddLine(
            new float2(min.X + corner, max.Y - BezelInsetPx),
            new float2(max.X - corner, max.Y - BezelInsetPx),
            ApplyAlpha(BottomShadeU32),
            WindowBorderThicknessPx);
    }

    private static void DrawTitlebarStrip(float2 min, float2 titlebarMax)
    {
        var drawList = GetWindowDrawList();

        // Top-only rounding + a bottom hairline
        drawList.AddRectFilled(min, titlebarMax, ApplyAlpha(PanelRaisedU32), WindowRoundingPx, ImDrawFlags.RoundCornersTop);
        drawList.AddLine(new float2(min.X, titlebarMax.Y), new float2(titlebarMax.X, titlebarMax.Y), ApplyAlpha(HairlineU32), WindowBorderThicknessPx);
    }

    // Baseline helpers: every titlebar run is placed so its baked ascent lands on one shared whole-pixel baseline
    private static bool TryGetRunAscent(out float ascent)
    {
        var baked = GetFontBaked();
        if (baked.IsNull()) { ascent = 0f; return false; }

        ascent = baked.Ascent;
        // A zero or negative ascent counts as unavailable.
        return ascent > 0f;
    }

    private static float TitlebarRunBaselineY(float2 min, float titlebarHeight, float runFontSize, float baseline, bool baselineValid)
    {
        // Fallback: center the run when baked metrics are unavailable (e.g. font load pending)
        if (!baselineValid || !TryGetRunAscent(out var runAscent)) return min.Y + (titlebarHeight - runFontSize) * 0.5f;
        // Each run's top sits its rounded ascent above the shared baseline, so runs of different
        // font sizes line up on one baseline.
        return baseline - MathF.Round(runAscent);
    }

    private static void DrawTitlebarText(float2 min, float titlebarHeight, ReadOnlySpan<char> signature, ReadOnlySpan<char> title, ReadOnlySpan<char> contextTag, bool reserveCloseButton)
    {
        var drawList = GetWindowDrawList();

        // All runs ride one pixel-snapped baseline derived from the label font's baked ascent
        PushLabelFont();
        var labelFontSize = GetFontSize();
        // When the ascent is unavailable, labelAscent is 0, but labelValid then sends every run to
        // the centered fallback and rowBaseline goes unused.
        var labelValid = TryGetRunAscent(out var labelAscent);
        PopFont();
        var labelY = min.Y + (titlebarHeight - labelFontSize) * 0.5f;

        // Shared whole-pixel baseline of the signature, title and context runs
        var rowBaseline = MathF.Round(labelY + labelAscent);

        PushSignatureFont();
        var signatureFontSize = GetFontSize();
        var signatureY = TitlebarRunBaselineY(min, titlebarHeight, signatureFontSize, rowBaseline, labelValid);
        var signaturePos = new float2(min.X + TitlebarHorizontalPaddingPx, signatureY);
        drawList.AddText(signaturePos, ApplyAlpha(TextMutedU32), signature);

        // The width is measured before PopFont so that it belongs to the signature font.
        var signatureWidth = CalcTextSize(signature).X;
        PopFont();

        PushLabelFont();
        var titleFontSize = GetFontSize();
        var titleY = TitlebarRunBaselineY(min, titlebarHeight, titleFontSize, rowBaseline, labelValid);
        // The gap is added even for an empty signature, so the title then starts
        // TitlebarSignatureGapPx past the padding.
        var titlePos = new float2(signaturePos.X + signatureWidth + TitlebarSignatureGapPx, titleY);
        drawList.AddText(titlePos, ApplyAlpha(TextPrimaryU32), title);
        PopFont();

        var hasContextTag = contextTag.Length > 0;
        if (hasContextTag)
        {
            PushSignatureFont();
            var tagFontSize = GetFontSize();
            var tagY = TitlebarRunBaselineY(min, titlebarHeight, tagFontSize, rowBaseline, labelValid);
            var tagWidth = CalcTextSize(contextTag).X;

            // Right-aligned against the titlebar's right edge, clear of the close button when one occupies the corner
            var tagRight = min.X + _windowSize.X - TitlebarHorizontalPaddingPx;
            if (reserveCloseButton)
                tagRight -= CloseButtonSizePx + TitlebarContextTagGapPx;
            var tagPos = new float2(tagRight - tagWidth, tagY);
            drawList.AddText(tagPos, ApplyAlpha(TextMutedU32), contextTag);
            PopFont();
        }
    }

    // Title alone, centered in the titlebar both ways
    private static void DrawCenteredTitlebarText(float2 min, float titlebarHeight, ReadOnlySpan<char> title)
    {
        var drawList = GetWindowDrawList();
        PushLabelFont();
        var fontSize = GetFontSize();
        var titleWidth = CalcTextSize(title).X;
        // A title wider than the window gets a negative offset and overhangs both sides equally.
        var titlePos = new float2(min.X + (_windowSize.X - titleWidth) * 0.5f, min.Y + (titlebarHeight - fontSize) * 0.5f);
        drawList.AddText(titlePos, ApplyAlpha(TextPrimaryU32), title);
        PopFont();
    }

}
