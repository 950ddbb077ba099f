namespace Ellatix.GlfwApi;

/// <summary>Window hints, set before a window is created.</summary>
public enum GlfwWindowHint
{
    RefreshRate = 0x0002100F,
    ClientApi = GlfwConstants.ClientApi,
}

/// <summary>Window attributes, read or set on a window.</summary>
public enum GlfwWindowAttribute
{
    Focused = 0x00020001,
    Iconified = 0x00020002,
    Visible = 0x00020004,
    Decorated = 0x00020005,
    AutoIconify = 0x00020006,
    Floating = 0x00020007,
    Maximized = 0x00020008,
}

/// <summary>Init hints; GLFW's own values are cast to it.</summary>
public enum GlfwInitHint
{
}

/// <summary>Platforms (GLFW 3.4); GLFW's own values are cast to it.</summary>
public enum GlfwPlatform
{
}

public enum GlfwErrorCode
{
    NoError = 0,
}

/// <summary>The standard cursor shapes.</summary>
public enum GlfwStandardCursor
{
    Arrow = 0x00036001,
    IBeam = 0x00036002,
    Hand = 0x00036004,
    HResize = 0x00036005,
    VResize = 0x00036006,
    LTDRResize = 0x00036007,
    RTDLResize = 0x00036008,
    TLDRResize = 0x00036009,
    NotAllowed = 0x0003600A,
}

/// <summary>The focus callback's value: GLFW_TRUE when the window gained focus.</summary>
public enum GlfwFocusEvent
{
    Focus = 1,
}

/// <summary>The maximize callback's value, GLFW_TRUE or GLFW_FALSE.</summary>
public enum GlfwMaximizeEvent
{
}

/// <summary>The iconify callback's value, GLFW_TRUE or GLFW_FALSE.</summary>
public enum GlfwIconifyEvent
{
}

/// <summary>The monitor callback's event, GLFW_CONNECTED or GLFW_DISCONNECTED.</summary>
public enum GlfwMonitorEvent
{
}

/// <summary>The joystick callback's event, GLFW_CONNECTED or GLFW_DISCONNECTED.</summary>
public enum GlfwJoystickEvent
{
}
