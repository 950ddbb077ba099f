/*
 * Declares the public enumerations that name the flag bits, indices and key codes used by this
 * API. Flag enums combine with bitwise OR, and several declare composite members that are ORs of
 * their own single bits. The index-like enums (colours, style variables, directions, data types,
 * cursors) fix explicit integer values. ImGuiKey places named keys from 512 upward, with modifier
 * bits far above them, so a key and its modifiers can share one int.
 */
namespace Ellatix.ImGuiApi;

[Flags]
public enum ImGuiWindowFlags
{
    None = 0,
    NoTitleBar = 1 << 0,
    NoResize = 1 << 1,
    NoMove = 1 << 2,
    NoScrollbar = 1 << 3,
    NoScrollWithMouse = 1 << 4,
    NoCollapse = 1 << 5,
    AlwaysAutoResize = 1 << 6,
    NoBackground = 1 << 7,
    NoSavedSettings = 1 << 8,
    NoMouseInputs = 1 << 9,
    MenuBar = 1 << 10,
    NoFocusOnAppearing = 1 << 12,
    NoBringToFrontOnFocus = 1 << 13,
    NoNavInputs = 1 << 16,
    NoNavFocus = 1 << 17,
    /// <summary>
    /// NoNav is bits 16 and 17 together, 65536 + 131072 = 196608, so HasFlag(NoNav) is true only
    /// when both bits are set.
    /// </summary>
    NoNav = NoNavInputs | NoNavFocus,
    /// <summary>
    /// NoDecoration = 1 + 2 + 8 + 32 = 43, and it does not include NoMove (4).
    /// </summary>
    NoDecoration = NoTitleBar | NoResize | NoScrollbar | NoCollapse,
    /// <summary>
    /// NoInputs equals NoMouseInputs | NoNav, 512 + 196608 = 197120, so it contains every bit of
    /// NoNav.
    /// </summary>
    NoInputs = NoMouseInputs | NoNavInputs | NoNavFocus,
}

[Flags]
public enum ImGuiChildFlags
{
    None = 0,
    Borders = 1 << 0,
    AutoResizeY = 1 << 5,
}

[Flags]
public enum ImGuiConfigFlags
{
    None = 0,
    NavEnableKeyboard = 1 << 0,
    NavEnableGamepad = 1 << 1,
    DockingEnable = 1 << 7,
    ViewportsEnable = 1 << 10,
}

[Flags]
public enum ImGuiViewportFlags
{
    None = 0,
    NoTaskBarIcon = 1 << 4,
    NoAutoMerge = 1 << 9,
    TopMost = 1 << 10,
}

[Flags]
public enum ImGuiInputTextFlags
{
    None = 0,
    CharsDecimal = 1 << 0,
    EnterReturnsTrue = 1 << 6,
}

[Flags]
public enum ImGuiTreeNodeFlags
{
    None = 0,
    Framed = 1 << 1,
    NoTreePushOnOpen = 1 << 3,
    NoAutoOpenOnLog = 1 << 4,
    DefaultOpen = 1 << 5,
    OpenOnDoubleClick = 1 << 6,
    OpenOnArrow = 1 << 7,
    Leaf = 1 << 8,
    FramePadding = 1 << 10,
    SpanAvailWidth = 1 << 11,
    SpanFullWidth = 1 << 12,
    SpanAllColumns = 1 << 14,
    DrawLinesFull = 1 << 19,
    /// <summary>
    /// CollapsingHeader = 2 + 8 + 16 = 26, and HasFlag(CollapsingHeader) needs all three bits, so
    /// Framed alone does not match it.
    /// </summary>
    CollapsingHeader = Framed | NoTreePushOnOpen | NoAutoOpenOnLog,
}

[Flags]
public enum ImGuiSelectableFlags
{
    None = 0,
    NoAutoClosePopups = 1 << 0,
}

[Flags]
public enum ImGuiSliderFlags
{
    None = 0,
    Logarithmic = 1 << 5,
}

[Flags]
public enum ImGuiColorEditFlags
{
    None = 0,
    NoAlpha = 1 << 1,
    NoTooltip = 1 << 6,
}

[Flags]
public enum ImGuiHoveredFlags
{
    None = 0,
    /// <summary>
    /// ChildWindows (1) and RootWindow (2) carry the same bit values as in ImGuiFocusedFlags, but
    /// the two enums are distinct types, so moving a value between them needs a cast.
    /// </summary>
    ChildWindows = 1 << 0,
    RootWindow = 1 << 1,
    AllowWhenBlockedByPopup = 1 << 5,
    AllowWhenBlockedByActiveItem = 1 << 7,
    AllowWhenDisabled = 1 << 10,
}

[Flags]
public enum ImGuiDragDropFlags
{
    None = 0,
}

[Flags]
public enum ImGuiTabBarFlags
{
    None = 0,
}

[Flags]
public enum ImGuiTabItemFlags
{
    None = 0,
}

[Flags]
public enum ImGuiPopupFlags
{
    None = 0,
    MouseButtonRight = 1,
}

[Flags]
public enum ImGuiDockNodeFlags
{
    None = 0,
}

/// <summary>
/// Public item flags, kept per item through PushItemFlag.
/// </summary>
[Flags]
public enum ImGuiItemFlags
{
    None = 0,
    ButtonRepeat = 1 << 3,
}

[Flags]
public enum ImGuiTableFlags
{
    None = 0,
    Resizable = 1 << 0,
    Sortable = 1 << 3,
    RowBg = 1 << 6,
    BordersInnerH = 1 << 7,
    BordersOuterH = 1 << 8,
    BordersInnerV = 1 << 9,
    BordersOuterV = 1 << 10,
    BordersV = BordersInnerV | BordersOuterV,
    BordersInner = BordersInnerV | BordersInnerH,
    BordersOuter = BordersOuterV | BordersOuterH,
    /// <summary>
    /// Borders = 128 + 256 + 512 + 1024 = 1920, every inner and outer border bit, and BordersV
    /// (1536), BordersInner (640) and BordersOuter (1280) are subsets of it.
    /// </summary>
    Borders = BordersInner | BordersOuter,
    NoBordersInBody = 1 << 11,
    /// <summary>
    /// SizingStretchProp is 3 &lt;&lt; 13 = 24576, two bits (13 and 14) rather than one, so a match
    /// requires (flags &amp; SizingStretchProp) == SizingStretchProp; a nonzero test also matches
    /// values that set only one of those bits.
    /// </summary>
    SizingStretchProp = 3 << 13,
    NoPadInnerX = 1 << 23,
    ScrollX = 1 << 24,
    ScrollY = 1 << 25,
}

[Flags]
public enum ImGuiTableColumnFlags
{
    None = 0,
    DefaultSort = 1 << 2,
    WidthStretch = 1 << 3,
    WidthFixed = 1 << 4,
    NoResize = 1 << 5,
    NoReorder = 1 << 6,
    NoHide = 1 << 7,
    NoSort = 1 << 9,
}

[Flags]
public enum ImDrawFlags
{
    None = 0,
    Closed = 1 << 0,
    RoundCornersTopLeft = 1 << 4,
    RoundCornersTopRight = 1 << 5,
    RoundCornersBottomLeft = 1 << 6,
    RoundCornersBottomRight = 1 << 7,
    RoundCornersTop = RoundCornersTopLeft | RoundCornersTopRight,
    /// <summary>
    /// RoundCornersAll = 16 + 32 + 64 + 128 = 240, and RoundCornersTop is its two upper bits, 48.
    /// </summary>
    RoundCornersAll = RoundCornersTopLeft | RoundCornersTopRight | RoundCornersBottomLeft | RoundCornersBottomRight,
}

public enum ImGuiDir
{
    /// <summary>
    /// None is -1 so that the four real directions keep the consecutive values 0 through 3.
    /// </summary>
    None = -1,
    Left = 0,
    Right = 1,
    Up = 2,
    Down = 3,
}

public enum ImGuiDataType
{
    /// <summary>
    /// Values run 0 to 9 in declaration order, so reordering members changes the numbers seen by
    /// anything that stores or passes them as ints.
    /// </summary>
    S8 = 0,
    U8,
    S16,
    U16,
    S32,
    U32,
    S64,
    U64,
    Float,
    Double,
}

public enum ImGuiMouseCursor
{
    /// <summary>
    /// As in ImGuiDir, None is -1, and the cursors count up from Arrow = 0 to NotAllowed = 10.
    /// </summary>
    None = -1,
    Arrow = 0,
    TextInput,
    ResizeAll,
    ResizeNS,
    ResizeEW,
    ResizeNESW,
    ResizeNWSE,
    Hand,
    Wait,
    Progress,
    NotAllowed,
    // The same cursors under the spelling some callers use.
    ResizeNs = ResizeNS,
    ResizeEw = ResizeEW,
    ResizeNesw = ResizeNESW,
    ResizeNwse = ResizeNWSE,
}

/// <summary>
/// Indices into ImGuiStyle.Colors; the count (60) is the length of that array.
/// </summary>
public enum ImGuiCol
{
    /// <summary>
    /// Values are explicit and not contiguous, so Enum.GetValues yields neither 60 entries nor
    /// every index in Colors; the highest named index here is 56.
    /// </summary>
    Text = 0,
    TextDisabled = 1,
    WindowBg = 2,
    ChildBg = 3,
    PopupBg = 4,
    Border = 5,
    BorderShadow = 6,
    FrameBg = 7,
    FrameBgHovered = 8,
    FrameBgActive = 9,
    TitleBg = 10,
    MenuBarBg = 13,
    ScrollbarBg = 14,
    ScrollbarGrab = 15,
    ScrollbarGrabHovered = 16,
    ScrollbarGrabActive = 17,
    CheckMark = 18,
    SliderGrab = 19,
    SliderGrabActive = 20,
    Button = 21,
    ButtonHovered = 22,
    ButtonActive = 23,
    Header = 24,
    HeaderHovered = 25,
    HeaderActive = 26,
    Separator = 27,
    SeparatorHovered = 28,
    SeparatorActive = 29,
    ResizeGrip = 30,
    ResizeGripHovered = 31,
    ResizeGripActive = 32,
    TabHovered = 34,
    Tab = 35,
    TabSelected = 36,
    TabSelectedOverline = 37,
    TabDimmed = 38,
    TabDimmedSelected = 39,
    TabDimmedSelectedOverline = 40,
    PlotLines = 43,
    PlotLinesHovered = 44,
    PlotHistogram = 45,
    PlotHistogramHovered = 46,
    TableHeaderBg = 47,
    TableBorderStrong = 48,
    TableBorderLight = 49,
    TableRowBg = 50,
    TableRowBgAlt = 51,
    TextLink = 52,
    TextSelectedBg = 53,
    DragDropTarget = 55,
    NavCursor = 56,
}

/// <summary>
/// Style fields that PushStyleVar can change; the native side maps each to its ImGuiStyle field.
/// </summary>
public enum ImGuiStyleVar
{
    Alpha = 0,
    WindowPadding = 2,
    WindowRounding = 3,
    WindowBorderSize = 4,
    WindowMinSize = 5,
    FrameRounding = 12,
    FrameBorderSize = 13,
    FramePadding = 11,
    ItemSpacing = 14,
    ItemInnerSpacing = 15,
    IndentSpacing = 16,
    CellPadding = 17,
    ScrollbarSize = 18,
    GrabMinSize = 20,
}

/// <summary>
/// Named keys start at 512, so KeysData is indexed by key - 512; the Mod values are bits above
/// the key range that combine into an ImGuiKeyChord.
/// </summary>
public enum ImGuiKey
{
    None = 0,
    /// <summary>
    /// Tab fixes 512, and each later member counts up by one: LeftArrow is 513, Key0 is 536, A is
    /// 546, F1 is 572 and GamepadRStickDown is 655, all below ModCtrl's 4096.
    /// </summary>
    Tab = 512,
    LeftArrow,
    RightArrow,
    UpArrow,
    DownArrow,
    PageUp,
    PageDown,
    Home,
    End,
    Insert,
    Delete,
    Backspace,
    Space,
    Enter,
    Escape,
    LeftCtrl,
    LeftShift,
    LeftAlt,
    LeftSuper,
    RightCtrl,
    RightShift,
    RightAlt,
    RightSuper,
    Menu,
    Key0, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24,
    Apostrophe,
    Comma,
    Minus,
    Period,
    Slash,
    Semicolon,
    Equal,
    LeftBracket,
    Backslash,
    RightBracket,
    GraveAccent,
    CapsLock,
    ScrollLock,
    NumLock,
    PrintScreen,
    Pause,
    Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadDecimal,
    KeypadDivide,
    KeypadMultiply,
    KeypadSubtract,
    KeypadAdd,
    KeypadEnter,
    KeypadEqual,
    AppBack,
    AppForward,
    Oem102,
    GamepadStart,
    GamepadBack,
    GamepadFaceLeft,
    GamepadFaceRight,
    GamepadFaceUp,
    GamepadFaceDown,
    GamepadDpadLeft,
    GamepadDpadRight,
    GamepadDpadUp,
    GamepadDpadDown,
    GamepadL1,
    GamepadR1,
    GamepadL2,
    GamepadR2,
    GamepadL3,
    GamepadR3,
    GamepadLStickLeft,
    GamepadLStickRight,
    GamepadLStickUp,
    GamepadLStickDown,
    GamepadRStickLeft,
    GamepadRStickRight,
    GamepadRStickUp,
    GamepadRStickDown,
    /// <summary>
    /// Modifiers start at bit 12, above every key value, so a chord like ModCtrl | A is 4096 + 546
    /// = 4642, and masking off bits 12 to 15 returns A. The enum lacks [Flags], so ToString of such
    /// a chord prints the number.
    /// </summary>
    ModCtrl = 1 << 12,
    ModShift = 1 << 13,
    ModAlt = 1 << 14,
    ModSuper = 1 << 15,
}

[Flags]
public enum ImGuiFocusedFlags
{
    None = 0,
    ChildWindows = 1 << 0,
    RootWindow = 1 << 1,
}

[Flags]
public enum ImGuiComboFlags
{
    None = 0,
}
