using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.InlineArrays;
using Ellatix.Numerics;

namespace Ellatix.ImGuiApi;

/// <summary>
/// Represents the <c>ImGuiStyle</c> struct.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 0x4FC)]
public unsafe struct ImGuiStyle
{
    /// <summary>
    /// The <c>FontSizeBase</c> field.
    /// </summary>
    [FieldOffset(0x0000)]
    public float FontSizeBase;

    /// <summary>
    /// The <c>FontScaleMain</c> field.
    /// </summary>
    [FieldOffset(0x0004)]
    public float FontScaleMain;

    /// <summary>
    /// The <c>FontScaleDpi</c> field.
    /// </summary>
    [FieldOffset(0x0008)]
    public float FontScaleDpi;

    /// <summary>
    /// The <c>Alpha</c> field.
    /// </summary>
    [FieldOffset(0x000C)]
    public float Alpha;

    /// <summary>
    /// The <c>DisabledAlpha</c> field.
    /// </summary>
    [FieldOffset(0x0010)]
    public float DisabledAlpha;

    /// <summary>
    /// The <c>WindowPadding</c> field.
    /// </summary>
    [FieldOffset(0x0014)]
    public float2 WindowPadding;

    /// <summary>
    /// The <c>WindowRounding</c> field.
    /// </summary>
    [FieldOffset(0x001C)]
    public float WindowRounding;

    /// <summary>
    /// The <c>WindowBorderSize</c> field.
    /// </summary>
    [FieldOffset(0x0020)]
    public float WindowBorderSize;

    /// <summary>
    /// The <c>WindowBorderHoverPadding</c> field.
    /// </summary>
    [FieldOffset(0x0024)]
    public float WindowBorderHoverPadding;

    /// <summary>
    /// The <c>WindowMinSize</c> field.
    /// </summary>
    [FieldOffset(0x0028)]
    public float2 WindowMinSize;

    /// <summary>
    /// The <c>WindowTitleAlign</c> field.
    /// </summary>
    [FieldOffset(0x0030)]
    public float2 WindowTitleAlign;

    /// <summary>
    /// The <c>WindowMenuButtonPosition</c> field.
    /// </summary>
    [FieldOffset(0x0038)]
    public ImGuiDir WindowMenuButtonPosition;

    /// <summary>
    /// The <c>ChildRounding</c> field.
    /// </summary>
    [FieldOffset(0x003C)]
    public float ChildRounding;

    /// <summary>
    /// The <c>ChildBorderSize</c> field.
    /// </summary>
    [FieldOffset(0x0040)]
    public float ChildBorderSize;

    /// <summary>
    /// The <c>PopupRounding</c> field.
    /// </summary>
    [FieldOffset(0x0044)]
    public float PopupRounding;

    /// <summary>
    /// The <c>PopupBorderSize</c> field.
    /// </summary>
    [FieldOffset(0x0048)]
    public float PopupBorderSize;

    /// <summary>
    /// The <c>FramePadding</c> field.
    /// </summary>
    [FieldOffset(0x004C)]
    public float2 FramePadding;

    /// <summary>
    /// The <c>FrameRounding</c> field.
    /// </summary>
    [FieldOffset(0x0054)]
    public float FrameRounding;

    /// <summary>
    /// The <c>FrameBorderSize</c> field.
    /// </summary>
    [FieldOffset(0x0058)]
    public float FrameBorderSize;

    /// <summary>
    /// The <c>ItemSpacing</c> field.
    /// </summary>
    [FieldOffset(0x005C)]
    public float2 ItemSpacing;

    /// <summary>
    /// The <c>ItemInnerSpacing</c> field.
    /// </summary>
    [FieldOffset(0x0064)]
    public float2 ItemInnerSpacing;

    /// <summary>
    /// The <c>CellPadding</c> field.
    /// </summary>
    [FieldOffset(0x006C)]
    public float2 CellPadding;

    /// <summary>
    /// The <c>TouchExtraPadding</c> field.
    /// </summary>
    [FieldOffset(0x0074)]
    public float2 TouchExtraPadding;

    /// <summary>
    /// The <c>IndentSpacing</c> field.
    /// </summary>
    [FieldOffset(0x007C)]
    public float IndentSpacing;

    /// <summary>
    /// The <c>ColumnsMinSpacing</c> field.
    /// </summary>
    [FieldOffset(0x0080)]
    public float ColumnsMinSpacing;

    /// <summary>
    /// The <c>ScrollbarSize</c> field.
    /// </summary>
    [FieldOffset(0x0084)]
    public float ScrollbarSize;

    /// <summary>
    /// The <c>ScrollbarRounding</c> field.
    /// </summary>
    [FieldOffset(0x0088)]
    public float ScrollbarRounding;

    /// <summary>
    /// The <c>GrabMinSize</c> field.
    /// </summary>
    [FieldOffset(0x008C)]
    public float GrabMinSize;

    /// <summary>
    /// The <c>GrabRounding</c> field.
    /// </summary>
    [FieldOffset(0x0090)]
    public float GrabRounding;

    /// <summary>
    /// The <c>LogSliderDeadzone</c> field.
    /// </summary>
    [FieldOffset(0x0094)]
    public float LogSliderDeadzone;

    /// <summary>
    /// The <c>ImageBorderSize</c> field.
    /// </summary>
    [FieldOffset(0x0098)]
    public float ImageBorderSize;

    /// <summary>
    /// The <c>TabRounding</c> field.
    /// </summary>
    [FieldOffset(0x009C)]
    public float TabRounding;

    /// <summary>
    /// The <c>TabBorderSize</c> field.
    /// </summary>
    [FieldOffset(0x00A0)]
    public float TabBorderSize;

    /// <summary>
    /// The <c>TabMinWidthBase</c> field.
    /// </summary>
    [FieldOffset(0x00A4)]
    public float TabMinWidthBase;

    /// <summary>
    /// The <c>TabMinWidthShrink</c> field.
    /// </summary>
    [FieldOffset(0x00A8)]
    public float TabMinWidthShrink;

    /// <summary>
    /// The <c>TabCloseButtonMinWidthSelected</c> field.
    /// </summary>
    [FieldOffset(0x00AC)]
    public float TabCloseButtonMinWidthSelected;

    /// <summary>
    /// The <c>TabCloseButtonMinWidthUnselected</c> field.
    /// </summary>
    [FieldOffset(0x00B0)]
    public float TabCloseButtonMinWidthUnselected;

    /// <summary>
    /// The <c>TabBarBorderSize</c> field.
    /// </summary>
    [FieldOffset(0x00B4)]
    public float TabBarBorderSize;

    /// <summary>
    /// The <c>TabBarOverlineSize</c> field.
    /// </summary>
    [FieldOffset(0x00B8)]
    public float TabBarOverlineSize;

    /// <summary>
    /// The <c>TableAngledHeadersAngle</c> field.
    /// </summary>
    [FieldOffset(0x00BC)]
    public float TableAngledHeadersAngle;

    /// <summary>
    /// The <c>TableAngledHeadersTextAlign</c> field.
    /// </summary>
    [FieldOffset(0x00C0)]
    public float2 TableAngledHeadersTextAlign;

    /// <summary>
    /// The <c>TreeLinesFlags</c> field.
    /// </summary>
    [FieldOffset(0x00C8)]
    public ImGuiTreeNodeFlags TreeLinesFlags;

    /// <summary>
    /// The <c>TreeLinesSize</c> field.
    /// </summary>
    [FieldOffset(0x00CC)]
    public float TreeLinesSize;

    /// <summary>
    /// The <c>TreeLinesRounding</c> field.
    /// </summary>
    [FieldOffset(0x00D0)]
    public float TreeLinesRounding;

    /// <summary>
    /// The <c>ColorButtonPosition</c> field.
    /// </summary>
    [FieldOffset(0x00D4)]
    public ImGuiDir ColorButtonPosition;

    /// <summary>
    /// The <c>ButtonTextAlign</c> field.
    /// </summary>
    [FieldOffset(0x00D8)]
    public float2 ButtonTextAlign;

    /// <summary>
    /// The <c>SelectableTextAlign</c> field.
    /// </summary>
    [FieldOffset(0x00E0)]
    public float2 SelectableTextAlign;

    /// <summary>
    /// The <c>SeparatorTextBorderSize</c> field.
    /// </summary>
    [FieldOffset(0x00E8)]
    public float SeparatorTextBorderSize;

    /// <summary>
    /// The <c>SeparatorTextAlign</c> field.
    /// </summary>
    [FieldOffset(0x00EC)]
    public float2 SeparatorTextAlign;

    /// <summary>
    /// The <c>SeparatorTextPadding</c> field.
    /// </summary>
    [FieldOffset(0x00F4)]
    public float2 SeparatorTextPadding;

    /// <summary>
    /// The <c>DisplayWindowPadding</c> field.
    /// </summary>
    [FieldOffset(0x00FC)]
    public float2 DisplayWindowPadding;

    /// <summary>
    /// The <c>DisplaySafeAreaPadding</c> field.
    /// </summary>
    [FieldOffset(0x0104)]
    public float2 DisplaySafeAreaPadding;

    /// <summary>
    /// The <c>DockingSeparatorSize</c> field.
    /// </summary>
    [FieldOffset(0x010C)]
    public float DockingSeparatorSize;

    /// <summary>
    /// The <c>MouseCursorScale</c> field.
    /// </summary>
    [FieldOffset(0x0110)]
    public float MouseCursorScale;

    /// <summary>
    /// The <c>AntiAliasedLines</c> field.
    /// </summary>
    [FieldOffset(0x0114)]
    public Bool8 AntiAliasedLines;

    /// <summary>
    /// The <c>AntiAliasedLinesUseTex</c> field.
    /// </summary>
    [FieldOffset(0x0115)]
    public Bool8 AntiAliasedLinesUseTex;

    /// <summary>
    /// The <c>AntiAliasedFill</c> field.
    /// </summary>
    [FieldOffset(0x0116)]
    public Bool8 AntiAliasedFill;

    /// <summary>
    /// The <c>CurveTessellationTol</c> field.
    /// </summary>
    [FieldOffset(0x0118)]
    public float CurveTessellationTol;

    /// <summary>
    /// The <c>CircleTessellationMaxError</c> field.
    /// </summary>
    [FieldOffset(0x011C)]
    public float CircleTessellationMaxError;

    /// <summary>
    /// The <c>Colors</c> field.
    /// </summary>
    [FieldOffset(0x0120)]
    public float4_60 Colors;

    /// <summary>
    /// The <c>HoverStationaryDelay</c> field.
    /// </summary>
    [FieldOffset(0x04E0)]
    public float HoverStationaryDelay;

    /// <summary>
    /// The <c>HoverDelayShort</c> field.
    /// </summary>
    [FieldOffset(0x04E4)]
    public float HoverDelayShort;

    /// <summary>
    /// The <c>HoverDelayNormal</c> field.
    /// </summary>
    [FieldOffset(0x04E8)]
    public float HoverDelayNormal;

    /// <summary>
    /// The <c>HoverFlagsForTooltipMouse</c> field.
    /// </summary>
    [FieldOffset(0x04EC)]
    public ImGuiHoveredFlags HoverFlagsForTooltipMouse;

    /// <summary>
    /// The <c>HoverFlagsForTooltipNav</c> field.
    /// </summary>
    [FieldOffset(0x04F0)]
    public ImGuiHoveredFlags HoverFlagsForTooltipNav;

    /// <summary>
    /// The <c>_MainScale</c> field.
    /// </summary>
    [FieldOffset(0x04F4)]
    public float _MainScale;

    /// <summary>
    /// The <c>_NextFrameFontSizeBase</c> field.
    /// </summary>
    [FieldOffset(0x04F8)]
    public float _NextFrameFontSizeBase;

    /// <summary>
    /// Creates a new instance of <see cref="ImGuiStyle"/>.
    /// </summary>
    public ImGuiStyle()
    {
    }
}

/// <summary>
/// Represents a pointer to a <see cref="ImGuiStyle"/>.
/// </summary>
public unsafe partial struct ImGuiStylePtr(ImGuiStyle* ptr) : INullable
{
    /// <summary>
    /// Points to the underlying data.
    /// </summary>
    public ImGuiStyle* Ptr { get; } = ptr;

    /// <summary>
    /// Checks if this pointer is null.
    /// </summary>
    public bool IsNull()
    {
        // Only the address is compared, never the data behind it, so a wrapper built from a
        // dangling or freed pointer still reports non-null. The wrapper holds a raw native pointer
        // and does not own the ImGuiStyle it points at, so copying it copies the address, not the
        // style. The struct is declared with explicit offsets and a fixed size of 0x4FC bytes to
        // match the native layout. Colors spans 0x120 to 0x4E0, which is 0x3C0 bytes, or 60
        // entries of 16 bytes each. Any field added, removed or resized shifts every offset after
        // it, so every offset and the total size must be rechecked together.
        return (nint)Ptr == nint.Zero;
    }

    /// <summary>
    /// Converts a <see cref="ImGuiStyle"/> to a <see cref="ImGuiStylePtr"/>.
    /// </summary>
    public static implicit operator ImGuiStylePtr(ImGuiStyle* ptr) => new ImGuiStylePtr(ptr);

    /// <summary>
    /// Converts a <see cref="ImGuiStylePtr"/> to a <see cref="ImGuiStyle"/>.
    /// </summary>
    public static implicit operator ImGuiStyle*(ImGuiStylePtr wrapper) => wrapper.Ptr;

}
