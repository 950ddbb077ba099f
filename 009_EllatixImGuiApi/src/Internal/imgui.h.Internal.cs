/*
 * Flag sets, plain enumerations and two callback delegate types for the internal API. Enums marked
 * Flags give each member its own bit, so values combine with bitwise OR. The rest name single
 * states, and some end in COUNT as a member total. The delegates are marshalled as cdecl function
 * pointers that receive raw context pointers.
 */
using System;

namespace Ellatix.ImGuiApi.Internal;

[Flags]
public enum ImGuiActivateFlags
{
    None = 0,
    PreferInput = 1 << 0,
    PreferTweak = 1 << 1,
    TryToPreserveState = 1 << 2,
    FromTabbing = 1 << 3,
    FromShortcut = 1 << 4,
}

public enum ImGuiAxis
{
    /// <summary>
    /// -1 keeps X and Y at 0 and 1, where they can serve as indexes, and leaves None outside that
    /// range.
    /// </summary>
    None = -1,
    X = 0,
    Y = 1,
}

public enum ImGuiDataAuthority
{
    Auto = 0,
    DockNode,
    Window,
}

public enum ImGuiDockNodeState
{
    Unknown = 0,
    HostWindowHiddenBecauseSingleWindow,
    HostWindowHiddenBecauseWindowsAreResizing,
    HostWindowVisible,
}

[Flags]
public enum ImGuiFocusRequestFlags
{
    None = 0,
    RestoreFocusedChild = 1 << 0,
    UnlessBelowModal = 1 << 1,
}

public enum ImGuiInputSource
{
    None = 0,
    Mouse,
    Keyboard,
    Gamepad,
    /// <summary>
    /// COUNT equals 4, the number of sources before it, since the members take successive values
    /// from 0.
    /// </summary>
    COUNT,
}

public enum ImGuiLayoutType
{
    Horizontal = 0,
    Vertical = 1,
}

[Flags]
public enum ImGuiLogFlags
{
    None = 0,
    OutputTTY = 1 << 0,
    OutputFile = 1 << 1,
    OutputBuffer = 1 << 2,
    OutputClipboard = 1 << 3,
    /// <summary>
    /// OutputMask combines all four output bits into 15, so masking with it clears any bits outside
    /// the output set.
    /// </summary>
    OutputMask = OutputTTY | OutputFile | OutputBuffer | OutputClipboard,
}

public enum ImGuiNavLayer
{
    Main = 0,
    Menu = 1,
    COUNT,
}

[Flags]
public enum ImGuiNavRenderCursorFlags
{
    None = 0,
    /// <summary>
    /// Values start at bit 1, which leaves bit 0 without a member.
    /// </summary>
    Compact = 1 << 1,
    AlwaysDraw = 1 << 2,
    NoRounding = 1 << 3,
}

[Flags]
public enum ImGuiNextItemDataFlags
{
    None = 0,
    HasWidth = 1 << 0,
    HasOpen = 1 << 1,
    HasShortcut = 1 << 2,
    HasRefVal = 1 << 3,
    HasStorageID = 1 << 4,
}

[Flags]
public enum ImGuiOldColumnFlags
{
    None = 0,
    NoBorder = 1 << 0,
    NoResize = 1 << 1,
    NoPreserveWidths = 1 << 2,
    NoForceWithinWindow = 1 << 3,
    GrowParentContentsSize = 1 << 4,
}

public enum ImGuiPlotType
{
    Lines,
    Histogram,
}

public enum ImGuiPopupPositionPolicy
{
    Default,
    ComboBox,
    Tooltip,
}

[Flags]
public enum ImGuiSeparatorFlags
{
    None = 0,
    Horizontal = 1 << 0,
    Vertical = 1 << 1,
    SpanAllColumns = 1 << 2,
}

[Flags]
public enum ImGuiTextFlags
{
    None = 0,
    NoWidthForLargeClippedText = 1 << 0,
}

[Flags]
public enum ImGuiTooltipFlags
{
    None = 0,
    OverridePrevious = 1 << 1,
}

[Flags]
public enum ImGuiTypingSelectFlags
{
    None = 0,
    AllowBackspace = 1 << 0,
    AllowSingleCharMode = 1 << 1,
}

[Flags]
public enum ImGuiWindowRefreshFlags
{
    None = 0,
    TryToAvoidRefresh = 1 << 0,
    RefreshOnHover = 1 << 1,
    RefreshOnFocus = 1 << 2,
}

/// <summary>
/// Cdecl sets how native code calls this delegate once it is converted to a function pointer.
/// </summary>
[System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
public unsafe delegate void ImGuiContextHookCallback(ImGuiContext* ctx, ImGuiContextHook* hook);

[System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
public unsafe delegate void ImGuiErrorCallback(ImGuiContext* ctx, void* user_data, byte* msg);
