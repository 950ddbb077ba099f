using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.Localization;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal;

/// <summary>
/// Layout starts at 104 because the first 104 bytes hold the public viewport data, which this type
/// leaves unmapped.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 344)]
public struct ImGuiViewportP
{
    /// <summary>
    /// Pointer-sized, so the following int starts at 112.
    /// </summary>
    [FieldOffset(104)]
    public ImGuiWindowPtr Window; // Set when the viewport is owned by a window (and ImGuiViewportFlags_CanHostOtherWindows is NOT set)

    [FieldOffset(112)]
    public int Idx;

    [FieldOffset(116)]
    public int LastFrameActive; // Last frame number this viewport was activated by a window

    [FieldOffset(120)]
    public int LastFocusedStampCount; // Last stamp number from when a window hosted by this viewport was focused (by comparing this value between two viewport we have an implicit viewport z-order we use as fallback)

    [FieldOffset(124)]
    public ImGuiID LastNameHash;

    [FieldOffset(128)]
    public float2 LastPos;

    [FieldOffset(136)]
    public float2 LastSize;

    [FieldOffset(144)]
    public float Alpha; // Window opacity (when dragging dockable windows/viewports we make them transparent)

    [FieldOffset(148)]
    public float LastAlpha;

    [FieldOffset(152)]
    public Bool8 LastFocusedHadNavWindow; // Instead of maintaining a LastFocusedWindow (which may harder to correctly maintain), we merely store weither NavWindow != NULL last time the viewport was focused.

    /// <summary>
    /// Offset 154 leaves one padding byte after the one-byte flag at 152.
    /// </summary>
    [FieldOffset(154)]
    public short PlatformMonitor;

    /// <summary>
    /// Two ints, one per draw list, with index 0 for background and 1 for foreground.
    /// </summary>
    [FieldOffset(156)]
    public int2 BgFgDrawListsLastFrame; // Last frame number the background (0) and foreground (1) draw lists were used

    /// <summary>
    /// Starts at 168, leaving four padding bytes after the int pair so the pointers align to eight.
    /// </summary>
    [FieldOffset(168)]
    public ImDrawListPtr_2 BgFgDrawLists; // Convenience background (0) and foreground (1) draw lists. We use them to draw software mouser cursor when io.MouseDrawCursor is set and to draw most debug overlays.

    [FieldOffset(184)]
    public ImDrawData DrawDataP;

    [FieldOffset(256)]
    public ImDrawDataBuilder DrawDataBuilder; // Temporary data while building final ImDrawData

    [FieldOffset(288)]
    public float2 LastPlatformPos;

    [FieldOffset(296)]
    public float2 LastPlatformSize;

    [FieldOffset(304)]
    public float2 LastRendererSize;

    /// <summary>
    /// Min and max insets come as a pair; the build pair becomes this pair next frame, so writes to
    /// the build pair show up one frame later.
    /// </summary>
    [FieldOffset(312)]
    public float2 WorkInsetMin; // Work Area inset locked for the frame. GetWorkRect() always fits within GetMainRect().

    [FieldOffset(320)]
    public float2 WorkInsetMax; // "

    [FieldOffset(328)]
    public float2 BuildWorkInsetMin; // Work Area inset accumulator for current frame, to become next frame's WorkInset

    [FieldOffset(336)]
    public float2 BuildWorkInsetMax; // "

    /// <summary>
    /// Explicit zeroing of every field so a managed-built viewport matches a zero-filled native
    /// one.
    /// </summary>
    public ImGuiViewportP()
    {
        Window = default;
        Idx = 0;
        LastFrameActive = 0;
        LastFocusedStampCount = 0;
        LastNameHash = default;
        LastPos = default;
        LastSize = default;
        Alpha = 0f;
        LastAlpha = 0f;
        LastFocusedHadNavWindow = default;
        PlatformMonitor = 0;
        BgFgDrawListsLastFrame = default;
        BgFgDrawLists = default;
        DrawDataP = default;
        DrawDataBuilder = default;
        LastPlatformPos = default;
        LastPlatformSize = default;
        LastRendererSize = default;
        WorkInsetMin = default;
        WorkInsetMax = default;
        BuildWorkInsetMin = default;
        BuildWorkInsetMax = default;
    }
}

/// <summary>
/// Carries only the address; native code owns and frees the viewport.
/// </summary>
public struct ImGuiViewportPPtr : INullable
{
    private unsafe ImGuiViewportP* _ptr;

    public unsafe ImGuiViewportPPtr(ImGuiViewportP* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImGuiViewportP* Ptr => _ptr;

    public unsafe bool IsNull() => _ptr == null;

    public static unsafe implicit operator ImGuiViewportPPtr(ImGuiViewportP* ptr)
    {
        return new ImGuiViewportPPtr(ptr);
    }

    public static unsafe implicit operator ImGuiViewportP*(ImGuiViewportPPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
