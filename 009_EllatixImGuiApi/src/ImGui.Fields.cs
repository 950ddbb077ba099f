/*
 * Adds accessors to the pointer wrapper structs so callers can reach native ImGui fields without
 * touching raw pointers. Each ref property returns a reference straight into the native struct, so
 * assigning through it changes ImGui's live state at once. The few methods forward the wrapped
 * pointer to ImGui.PInvoke entry points. Every accessor dereferences the wrapped pointer, so the
 * wrapper must point at a live struct of the current context; where IsNotNull is offered, it is
 * the check to run first.
 */
using Ellatix.ImGuiApi.InlineArrays;
namespace Ellatix.ImGuiApi;

// Field access through the pointer wrappers, for the fields their callers use.

public unsafe partial struct ImFontPtr
{
    /// <summary>
    /// A ref return, so assigning font.LegacySize = 20 writes the native field itself.
    /// </summary>
    public ref float LegacySize => ref _ptr->LegacySize;

    /// <summary>
    /// The font rasterized at a size; a density of -1 takes the current one.
    /// </summary>
    public ImFontBakedPtr GetFontBaked(float fontSize, float density = -1f) => ImGui.PInvoke.ImFont_GetFontBaked(_ptr, fontSize, density);
}

public unsafe partial struct ImGuiContextPtr
{
    /// <summary>
    /// GetCurrentContext returns null when no context is current, and this test separates that case
    /// before any field is read.
    /// </summary>
    public bool IsNotNull() => _ptr != null;
}

public unsafe partial struct ImFontBakedPtr
{
    public ref float Ascent => ref _ptr->Ascent;

    /// <summary>
    /// char converts implicitly to the native ushort parameter, so only a single UTF-16 code unit
    /// can be looked up; the returned glyph pointer is wrapped without a null check.
    /// </summary>
    public ImFontGlyphPtr FindGlyph(char c) => ImGui.PInvoke.ImFontBaked_FindGlyph(_ptr, c);
}

public unsafe partial struct ImFontGlyphPtr
{
    public ref float Y0 => ref _ptr->Y0;
    public ref float Y1 => ref _ptr->Y1;
}

public unsafe partial struct ImFontAtlasPtr
{
    /// <summary>
    /// Drops every font and the texture data built from them.
    /// </summary>
    public void Clear() => ImGui.PInvoke.ImFontAtlas_Clear(_ptr);
}

public unsafe partial struct ImTextureDataPtr
{
    public ref ImTextureID TexID => ref Ptr->TexID;
}

public unsafe partial struct ImGuiIOPtr
{
    /// <summary>
    /// These refs point into the struct GetIO returned, so a write such as setting a ConfigFlags
    /// bit reaches ImGui with no further call.
    /// </summary>
    public ref ImGuiConfigFlags ConfigFlags => ref _ptr->ConfigFlags;
    public ref ImFontAtlasPtr Fonts => ref _ptr->Fonts;
    public ref nint BackendPlatformUserData => ref _ptr->BackendPlatformUserData;
    public ref float2 MousePos => ref _ptr->MousePos;
    public ref float2 MouseDelta => ref _ptr->MouseDelta;
    public ref Bool8 KeyShift => ref _ptr->KeyShift;
    public ref Bool8 KeyAlt => ref _ptr->KeyAlt;
    public ref Bool8 KeyCtrl => ref _ptr->KeyCtrl;
    public ref float MouseWheel => ref _ptr->MouseWheel;
    public ref ImGuiBackendFlags BackendFlags => ref _ptr->BackendFlags;

    // Input events are applied to the IO state as they come.
    public void AddMousePosEvent(float x, float y) => ImGui.PInvoke.ImGuiIO_AddMousePosEvent(_ptr, x, y);
    /// <summary>
    /// The bool converts implicitly to Bool8 for the native call.
    /// </summary>
    public void AddMouseButtonEvent(int button, bool down) => ImGui.PInvoke.ImGuiIO_AddMouseButtonEvent(_ptr, button, down);
    public void AddKeyEvent(ImGuiKey key, bool down) => ImGui.PInvoke.ImGuiIO_AddKeyEvent(_ptr, key, down);
    public void AddKeyAnalogEvent(ImGuiKey key, bool down, float v) => ImGui.PInvoke.ImGuiIO_AddKeyAnalogEvent(_ptr, key, down, v);
    public void AddMouseWheelEvent(float wheelX, float wheelY) => ImGui.PInvoke.ImGuiIO_AddMouseWheelEvent(_ptr, wheelX, wheelY);
    public void AddFocusEvent(bool focused) => ImGui.PInvoke.ImGuiIO_AddFocusEvent(_ptr, focused);
    /// <summary>
    /// c is a full code point, so characters above the 16-bit range pass through whole, unlike
    /// FindGlyph.
    /// </summary>
    public void AddInputCharacter(uint c) => ImGui.PInvoke.ImGuiIO_AddInputCharacter(_ptr, c);
}

public unsafe partial struct ImGuiStylePtr
{
    public ref float Alpha => ref Ptr->Alpha;
    public ref float2 WindowPadding => ref Ptr->WindowPadding;
    public ref float2 FramePadding => ref Ptr->FramePadding;
    public ref float2 ItemSpacing => ref Ptr->ItemSpacing;
    public ref float ScrollbarSize => ref Ptr->ScrollbarSize;
    public ref float FontScaleMain => ref Ptr->FontScaleMain;
    public ref float FontScaleDpi => ref Ptr->FontScaleDpi;
    public ref float WindowBorderSize => ref Ptr->WindowBorderSize;
    public ref float2 ItemInnerSpacing => ref Ptr->ItemInnerSpacing;
    public ref float2 CellPadding => ref Ptr->CellPadding;
    public ref float IndentSpacing => ref Ptr->IndentSpacing;
    public ref float GrabMinSize => ref Ptr->GrabMinSize;
    /// <summary>
    /// The style's color table, one entry per ImGuiCol value, returned by reference so an edit
    /// recolors the live style.
    /// </summary>
    public ref float4_60 Colors => ref Ptr->Colors;
}

public unsafe partial struct ImGuiViewportPtr
{
    public ref ImGuiID ID => ref Ptr->ID;
    public ref float2 Pos => ref Ptr->Pos;
    public ref float2 Size => ref Ptr->Size;
    public ref float2 WorkSize => ref Ptr->WorkSize;

    /// <summary>
    /// default leaves the wrapped pointer null, so passing this to GetForegroundDrawList or
    /// GetBackgroundDrawList sends a null viewport.
    /// </summary>
    public static ImGuiViewportPtr Null => default;

    public ref ImGuiViewportFlags Flags => ref Ptr->Flags;
    public ref nint PlatformUserData => ref Ptr->PlatformUserData;
    public ref nint PlatformHandle => ref Ptr->PlatformHandle;
    public ref nint PlatformHandleRaw => ref Ptr->PlatformHandleRaw;

    /// <summary>
    /// The center is Pos plus half of Size: Pos (100, 50) with Size (800, 600) gives (500, 350).
    /// </summary>
    public float2 GetCenter() => Ptr->Pos + Ptr->Size * 0.5f;
}

public unsafe partial struct ImGuiPlatformIOPtr
{
    public ref ImVector<ImGuiPlatformMonitor> Monitors => ref Ptr->Monitors;
}

public unsafe partial struct ImDrawListPtr
{
    public ref ImVector<ImDrawCmd> CmdBuffer => ref Ptr->CmdBuffer;
    /// <summary>
    /// Indices are 16-bit, so a renderer uploads them as ushort; each ImDrawCmd in CmdBuffer covers
    /// a range of this buffer and the vertices in VtxBuffer.
    /// </summary>
    public ref ImVector<ushort> IdxBuffer => ref Ptr->IdxBuffer;
    public ref ImVector<ImDrawVert> VtxBuffer => ref Ptr->VtxBuffer;
}

public unsafe partial struct ImTextureDataPtr
{
    public ref ImTextureStatus Status => ref Ptr->Status;
}

public unsafe partial struct ImGuiTableSortSpecsPtr
{
    /// <summary>
    /// TableGetSortSpecs returns null when the current table has no sorting, so this must pass
    /// before Specs is read.
    /// </summary>
    public bool IsNotNull() => Ptr != null;

    public ref Ptr<ImGuiTableColumnSortSpecs> Specs => ref Ptr->Specs;
}
