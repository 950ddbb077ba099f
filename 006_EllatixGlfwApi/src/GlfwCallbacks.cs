/*
 * Declares two families of callback delegate types that differ in shape. The managed ones carry
 * typed values: vectors, enums, strings and GlfwWindow. The unmanaged ones match the Cdecl
 * signatures GLFW calls, with raw ints, doubles and pointers. Where the native form passes X and Y
 * separately, the managed form takes one vector. Any unmanaged delegate handed to GLFW must stay
 * referenced for as long as GLFW can call it, or the garbage collector may reclaim it.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.GlfwApi;

// The managed callbacks, raised by GlfwWindow and Glfw.

public delegate void GlfwWindowCloseCallback(GlfwWindow window);

public delegate void GlfwWindowRefreshCallback(GlfwWindow window);

/// <summary>
/// size packs the width and height that the unmanaged form passes separately; for example, 800 and
/// 600 become (800, 600).
/// </summary>
public delegate void GlfwWindowSizeCallback(GlfwWindow window, int2 size);

public delegate void GlfwWindowPosCallback(GlfwWindow window, int2 position);

public delegate void GlfwFramebufferSizeCallback(GlfwWindow window, int2 size);

public delegate void GlfwWindowContentScaleCallback(GlfwWindow window, float2 scale);

/// <summary>
/// Where the unmanaged form has a bare int flag (focused, iconified, maximized), the managed forms
/// carry an event enum instead.
/// </summary>
public delegate void GlfwWindowFocusCallback(GlfwWindow window, GlfwFocusEvent focusEvent);

public delegate void GlfwWindowIconifyCallback(GlfwWindow window, GlfwIconifyEvent iconifyEvent);

public delegate void GlfwWindowMaximizeCallback(GlfwWindow window, GlfwMaximizeEvent maximizeEvent);

public delegate void GlfwCursorPosCallback(GlfwWindow window, double2 position);

public delegate void GlfwScrollCallback(GlfwWindow window, double2 offset);

/// <summary>
/// count travels with the paths as in the unmanaged form, where it is the only length the byte**
/// array carries.
/// </summary>
public delegate void GlfwDropCallback(GlfwWindow window, int count, string[] paths);

/// <summary>
/// scanCode stays a plain int with no enum, while key, action and mods take the enums declared for
/// input.
/// </summary>
public delegate void GlfwKeyCallback(GlfwWindow window, GlfwKey key, int scanCode, GlfwKeyAction action, GlfwModifier mods);

public delegate void GlfwMouseButtonCallback(GlfwWindow window, GlfwMouseButton button, GlfwButtonAction action, GlfwModifier mods);

/// <summary>
/// description arrives from GLFW as a byte pointer and is a managed string here.
/// </summary>
public delegate void GlfwErrorCallback(GlfwErrorCode error, string description);

public delegate void GlfwMonitorCallback(GlfwMonitor monitor, GlfwMonitorEvent monitorEvent);

public delegate void GlfwJoystickCallback(int joystick, GlfwJoystickEvent joystickEvent);

// The native callbacks, as GLFW calls them.

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwWindowCloseUnmanagedCallback(GlfwWindowHandle* window);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwWindowRefreshUnmanagedCallback(GlfwWindowHandle* window);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwWindowSizeUnmanagedCallback(GlfwWindowHandle* window, int width, int height);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwWindowPosUnmanagedCallback(GlfwWindowHandle* window, int xPos, int yPos);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwFramebufferSizeUnmanagedCallback(GlfwWindowHandle* window, int width, int height);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwWindowContentScaleUnmanagedCallback(GlfwWindowHandle* window, float xScale, float yScale);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwWindowFocusUnmanagedCallback(GlfwWindowHandle* window, int focused);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwWindowIconifyUnmanagedCallback(GlfwWindowHandle* window, int iconified);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwWindowMaximizeUnmanagedCallback(GlfwWindowHandle* window, int maximized);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwCursorPosUnmanagedCallback(GlfwWindowHandle* window, double xPos, double yPos);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwCursorEnterUnmanagedCallback(GlfwWindowHandle* window, int entered);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwScrollUnmanagedCallback(GlfwWindowHandle* window, double xOffset, double yOffset);

/// <summary>
/// paths points to count pointers to null-terminated strings, which the managed form receives as a
/// string[].
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwDropUnmanagedCallback(GlfwWindowHandle* window, int count, byte** paths);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwKeyUnmanagedCallback(GlfwWindowHandle* window, int key, int scanCode, int action, int mods);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwMouseButtonUnmanagedCallback(GlfwWindowHandle* window, int button, int action, int mods);

/// <summary>
/// description is a null-terminated byte string; error is the raw code that GlfwErrorCode types on
/// the managed side.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwErrorUnmanagedCallback(int error, byte* description);

/// <summary>
/// The monitor comes as an untyped void pointer, and eventType as an int that the managed form
/// carries as GlfwMonitorEvent.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void GlfwMonitorUnmanagedCallback(void* monitor, int eventType);

/// <summary>
/// It has no pointer arguments, so unlike the others it needs no unsafe modifier.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void GlfwJoystickUnmanagedCallback(int joystick, int eventType);
