/*
 * Gives GLFW's numeric input codes enum names, so callbacks and queries can pass keys, modifiers,
 * buttons, actions, cursor modes and gamepad parts without bare integers. The values go straight
 * to and from GLFW, so each must equal GLFW's own code. Changing one silently breaks the mapping.
 */
namespace Ellatix.GlfwApi;

/// <summary>Keyboard keys, by GLFW key code.</summary>
public enum GlfwKey
{
    /// <summary>
    /// -1 lies below every real key code, so it can never clash with one.
    /// </summary>
    Unknown = -1,
    /// <summary>
    /// Printable keys use the character's US-layout code (Space is 32, A is 65). The rest start at
    /// 256 with Escape, so the two ranges never overlap.
    /// </summary>
    Space = 32,
    Apostrophe = 39,
    Comma = 44,
    Minus = 45,
    Period = 46,
    Slash = 47,
    /// <summary>
    /// Alpha0 to Alpha9 are consecutive, so a digit is key - Alpha0; for example, Alpha7 gives 55 -
    /// 48 = 7. A to Z, F1 to F24 and Kp0 to Kp9 are consecutive in the same way.
    /// </summary>
    Alpha0 = 48,
    Alpha1 = 49,
    Alpha2 = 50,
    Alpha3 = 51,
    Alpha4 = 52,
    Alpha5 = 53,
    Alpha6 = 54,
    Alpha7 = 55,
    Alpha8 = 56,
    Alpha9 = 57,
    Semicolon = 59,
    Equal = 61,
    A = 65,
    B = 66,
    C = 67,
    D = 68,
    E = 69,
    F = 70,
    G = 71,
    H = 72,
    I = 73,
    J = 74,
    K = 75,
    L = 76,
    M = 77,
    N = 78,
    O = 79,
    P = 80,
    Q = 81,
    R = 82,
    S = 83,
    T = 84,
    U = 85,
    V = 86,
    W = 87,
    X = 88,
    Y = 89,
    Z = 90,
    LeftBracket = 91,
    Backslash = 92,
    RightBracket = 93,
    GraveAccent = 96,
    /// <summary>GLFW_KEY_WORLD_1, the extra key beside the left shift on non-US keyboards.</summary>
    Oem102 = 161,
    World2 = 162,
    Escape = 256,
    Enter = 257,
    Tab = 258,
    Backspace = 259,
    Insert = 260,
    Delete = 261,
    Right = 262,
    Left = 263,
    Down = 264,
    Up = 265,
    PageUp = 266,
    PageDown = 267,
    Home = 268,
    End = 269,
    CapsLock = 280,
    ScrollLock = 281,
    NumLock = 282,
    PrintScreen = 283,
    Pause = 284,
    F1 = 290,
    F2 = 291,
    F3 = 292,
    F4 = 293,
    F5 = 294,
    F6 = 295,
    F7 = 296,
    F8 = 297,
    F9 = 298,
    F10 = 299,
    F11 = 300,
    F12 = 301,
    F13 = 302,
    F14 = 303,
    F15 = 304,
    F16 = 305,
    F17 = 306,
    F18 = 307,
    F19 = 308,
    F20 = 309,
    F21 = 310,
    F22 = 311,
    F23 = 312,
    F24 = 313,
    Kp0 = 320,
    Kp1 = 321,
    Kp2 = 322,
    Kp3 = 323,
    Kp4 = 324,
    Kp5 = 325,
    Kp6 = 326,
    Kp7 = 327,
    Kp8 = 328,
    Kp9 = 329,
    KpDecimal = 330,
    /// <summary>
    /// KeypadSeparator shares this value, so a switch cannot have a case label for both, and
    /// ToString on 331 may print either name.
    /// </summary>
    KpDivide = 331,
    /// <summary>GLFW has no separator key of its own; this is the keypad's divide key.</summary>
    KeypadSeparator = KpDivide,
    KpMultiply = 332,
    KpSubtract = 333,
    KpAdd = 334,
    KpEnter = 335,
    KpEqual = 336,
    LeftShift = 340,
    LeftControl = 341,
    LeftAlt = 342,
    LeftSuper = 343,
    RightShift = 344,
    RightControl = 345,
    RightAlt = 346,
    RightSuper = 347,
    Menu = 348,
}

/// <summary>Modifier key bits.</summary>
[Flags]
public enum GlfwModifier
{
    None = 0,
    /// <summary>
    /// Bits combine with |, so Shift | Control is 3. Testing a modifier needs (mods &amp; Control)
    /// != 0 rather than equality, since CapsLock or NumLock may be set as well.
    /// </summary>
    Shift = 0x0001,
    Control = 0x0002,
    Alt = 0x0004,
    Super = 0x0008,
    CapsLock = 0x0010,
    NumLock = 0x0020,
}

public enum GlfwMouseButton
{
    Left = 0,
    Right = 1,
    Middle = 2,
}

/// <summary>The state or change of a key.</summary>
public enum GlfwKeyAction
{
    Release = 0,
    Press = 1,
    /// <summary>
    /// Repeat comes only while a key is held down, after its Press.
    /// </summary>
    Repeat = 2,
}

/// <summary>Values of the <see cref="GlfwInputMode.Cursor"/> input mode.</summary>
public enum GlfwCursorMode
{
    Normal = 0x00034001,
    Hidden = 0x00034002,
    Disabled = 0x00034003,
}

public enum GlfwInputMode
{
    Cursor = 0x00033001,
}

/// <summary>One joystick hat's state, a byte of direction bits.</summary>
public enum GlfwJoystickHat : byte
{
}

public enum GlfwGamepadButton
{
    A = 0,
    B = 1,
    X = 2,
    Y = 3,
    LeftBumper = 4,
    RightBumper = 5,
    Back = 6,
    Start = 7,
    LeftThumb = 9,
    RightThumb = 10,
    DpadUp = 11,
    DpadRight = 12,
    DpadDown = 13,
    DpadLeft = 14,
}

public enum GlfwGamepadAxis
{
    LeftX = 0,
    LeftY = 1,
    RightX = 2,
    RightY = 3,
    LeftTrigger = 4,
    RightTrigger = 5,
}
