using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Strings;

namespace Ellatix.ImGuiApi.Internal;

/// <summary>
/// The explicit offsets and Size must match the native layout exactly. OpenMousePos ends at byte 52
/// (44 + 8), and the last 4 bytes pad the struct to 56.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 56), System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
public struct ImGuiPopupData
{
    /// <summary>
    /// Set on OpenPopup()
    /// </summary>
    [FieldOffset(0)] public ImGuiID PopupId;
    /// <summary>
    /// Resolved on BeginPopup() - may stay unresolved if user never calls OpenPopup()
    /// </summary>
    [FieldOffset(8)] public ImGuiWindowPtr Window;
    /// <summary>
    /// Set on OpenPopup(), a NavWindow that will be restored on popup close
    /// </summary>
    [FieldOffset(16)] public ImGuiWindowPtr RestoreNavWindow;
    /// <summary>
    /// Resolved on BeginPopup(). Actually a ImGuiNavLayer type (declared down below), initialized to -1 which is not part of an enum, but serves well-enough as "not any of layers" value
    /// </summary>
    [FieldOffset(24)] public int ParentNavLayer;
    /// <summary>
    /// Set on OpenPopup()
    /// </summary>
    [FieldOffset(28)] public int OpenFrameCount;
    /// <summary>
    /// Set on OpenPopup()
    /// </summary>
    [FieldOffset(32)] public ImGuiID OpenParentId;
    /// <summary>
    /// Set on OpenPopup(), preferred popup position (typically == OpenMousePos, when using default position)
    /// </summary>
    [FieldOffset(36)] public float2 OpenPopupPos;
    /// <summary>
    /// Set on OpenPopup(), copy of mouse position at the time of opening popup
    /// </summary>
    [FieldOffset(44)] public float2 OpenMousePos;

    /// <summary>
    /// Zeroes every field, so Window and RestoreNavWindow start as null wrappers and OpenFrameCount
    /// starts at 0.
    /// </summary>
    public ImGuiPopupData()
    {
        PopupId = default;
        Window = default;
        RestoreNavWindow = default;
        ParentNavLayer = 0;
        OpenFrameCount = 0;
        OpenParentId = default;
        OpenPopupPos = default;
        OpenMousePos = default;
    }
}
