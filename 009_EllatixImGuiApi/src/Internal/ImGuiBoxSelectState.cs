/*
 * Holds box-selection state in a fixed 104-byte layout: an ID, five one-byte flags, key modifiers,
 * three float2 positions, a window pointer, an unclip flag and three rectangles.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 104)]
public struct ImGuiBoxSelectState
{
    [FieldOffset(0)]
    public ImGuiID ID;
    [FieldOffset(4)]
    public Bool8 IsActive;
    [FieldOffset(5)]
    public Bool8 IsStarting;
    [FieldOffset(6)]
    public Bool8 IsStartedFromVoid;
    [FieldOffset(7)]
    public Bool8 IsStartedSetNavIdOnce;
    [FieldOffset(8)]
    public Bool8 RequestClear;
    /// <summary>
    /// Bytes 9 to 11 are padding: the last flag sits at 8 and KeyMods is placed at 12.
    /// </summary>
    [FieldOffset(12)]
    public ImGuiKeyChord KeyMods;
    [FieldOffset(16)]
    public Ellatix.Numerics.float2 StartPosRel;
    [FieldOffset(24)]
    public Ellatix.Numerics.float2 EndPosRel;
    [FieldOffset(32)]
    public Ellatix.Numerics.float2 ScrollAccum;
    [FieldOffset(40)]
    public ImGuiWindowPtr Window;
    [FieldOffset(48)]
    public Bool8 UnclipMode;
    /// <summary>
    /// Each floatRect takes 16 bytes: 52 + 16 = 68, 68 + 16 = 84, 84 + 16 = 100, so bytes 100 to
    /// 103 pad the struct to its Size of 104.
    /// </summary>
    [FieldOffset(52)]
    public Ellatix.Numerics.floatRect UnclipRect;
    [FieldOffset(68)]
    public Ellatix.Numerics.floatRect BoxSelectRectPrev;
    [FieldOffset(84)]
    public Ellatix.Numerics.floatRect BoxSelectRectCurr;

    public ImGuiBoxSelectState()
    {
        ID = default;
        IsActive = default;
        IsStarting = default;
        IsStartedFromVoid = default;
        IsStartedSetNavIdOnce = default;
        RequestClear = default;
        KeyMods = default;
        StartPosRel = default;
        EndPosRel = default;
        ScrollAccum = default;
        Window = default;
        UnclipMode = default;
        UnclipRect = default;
        BoxSelectRectPrev = default;
        BoxSelectRectCurr = default;
    }
}
