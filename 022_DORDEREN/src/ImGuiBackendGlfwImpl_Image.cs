/*
 * Connects a GLFW window system to Dear ImGui: GLFW input callbacks are turned into ImGui IO
 * events, and ImGui's multi-viewport platform hooks are answered with GLFW window operations. Each
 * input handler first refreshes the modifier keys from polled GLFW state, then queues the event on
 * ImGui's IO and, when ImGuiBackend.InputFallthrough is on, forwards it to Program.Instance.
 * Viewport hooks reach their window through a ViewportData block in PlatformUserData, which holds
 * a GCHandle to the GlfwWindow. The backend itself is found again from static hooks through a
 * GCHandle kept in ImGui's BackendPlatformUserData. Per-window state, such as keys held down,
 * lives in a weak table keyed by window.
 */
using Ellatix;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.Strings;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DORDEREN;

public partial class ImGuiBackendGlfwImpl
{
    /// <summary>
    /// The GLFW and clipboard callback delegates are kept in readonly fields, so the delegate
    /// objects stay reachable for as long as the backend is.
    /// </summary>
    private readonly GlfwWindow _window;
    private readonly ImGuiContextPtr _context;
    private readonly GlfwMouseButtonCallback _mouseButtonCallback;
    private readonly GlfwScrollCallback _scrollCallback;
    private readonly GlfwCursorPosCallback _cursorPosCallback;
    private readonly GlfwCursorEnterCallback _cursorEnterCallback;
    private readonly GlfwKeyCallback _keyCallback;
    private readonly GlfwCharCallback _charCallback;
    private readonly GlfwWindowFocusCallback _focusCallback;
    private readonly GlfwWindowCloseCallback _closeCallback;
    private readonly GlfwWindowPosCallback _posCallback;
    private readonly GlfwWindowSizeCallback _sizeCallback;
    private readonly ImGuiPlatformIO.GetClipboardTextFnDelegate _getClipboardTextFunction;
    private readonly ImGuiPlatformIO.SetClipboardTextFnDelegate _setClipboardTextFunction;
    private double _lastTime;
    /// <summary>
    /// Last mouse position in ImGui coordinates, written by OnCursorPos and on cursor leave;
    /// OnCursorEnter sends it again so ImGui gets a position as soon as the cursor comes back.
    /// </summary>
    private double2 _lastValidMousePos;
    /// <summary>
    /// While true, OnMouseButton drops every Release event. OnFocus sets it only if the wait flag
    /// below was set and the focus event is not a gain of focus.
    /// </summary>
    private bool _mouseIgnoreButtonUp;
    private bool _mouseIgnoreButtonUpWaitForFocusLoss;
    private IntPtr _prevWndProc;

    /// <summary>
    /// Reads ImGui's null-terminated UTF-8 text up to its terminator, turns it into a managed
    /// string and hands it to GLFW's clipboard.
    /// </summary>
    private unsafe void SetClipboardText(ImGuiContextPtr context, byte* text)
    {
        var utf8String = Utf8.GetNullTerminatedSpan(text);
        Glfw.SetClipboard(Utf8.GetString(utf8String));
    }

    /// <summary>
    /// Fills _mouseCursors with one GLFW standard cursor per ImGui cursor shape, indexed by the
    /// ImGui enum value. The array must already hold an entry for each of these shapes.
    /// </summary>
    private void InitMouseCursors()
    {
        SetCursor(ImGuiMouseCursor.Arrow, GlfwStandardCursor.Arrow);
        SetCursor(ImGuiMouseCursor.TextInput, GlfwStandardCursor.IBeam);
        SetCursor(ImGuiMouseCursor.ResizeNS, GlfwStandardCursor.VResize);
        SetCursor(ImGuiMouseCursor.ResizeEW, GlfwStandardCursor.HResize);
        SetCursor(ImGuiMouseCursor.Hand, GlfwStandardCursor.Hand);
        SetCursor(ImGuiMouseCursor.ResizeAll, GlfwStandardCursor.TLDRResize);
        SetCursor(ImGuiMouseCursor.ResizeNESW, GlfwStandardCursor.RTDLResize);
        SetCursor(ImGuiMouseCursor.ResizeNWSE, GlfwStandardCursor.LTDRResize);
        SetCursor(ImGuiMouseCursor.NotAllowed, GlfwStandardCursor.NotAllowed);
    }

    private void SetCursor(ImGuiMouseCursor imGuiCursor, GlfwStandardCursor glfwCursor)
    {
        _mouseCursors[(int)imGuiCursor] = Glfw.CreateCursor(glfwCursor);
    }

    /// <summary>
    /// Returns the IO of ImGui's current context.
    /// </summary>
    private static unsafe ImGuiIOPtr GetIO(ImGuiContextPtr context)
    {
        return ImGui.GetIO();
    }

    /// <summary>
    /// Converts the GLFW clipboard string to UTF-8 in a reused native buffer and adds a terminator.
    /// For "héllo" the byte count is 6, so Count becomes 7 and index 6 gets the 0 byte. The pointer
    /// returned points into a buffer that the next call overwrites.
    /// </summary>
    private unsafe byte* GetClipboardText(ImGuiContextPtr context)
    {
        var text = Glfw.Clipboard;

        var count = Utf8.GetByteCount(text);
        _cachedClipboardText.Count = count + 1;
        Utf8.FromUtf16(text.AsSpan(), _cachedClipboardText.AsSpan(), out _, out _);
        _cachedClipboardText[count] = 0;
        return (byte*)_cachedClipboardText.Ptr;
    }

    private void OnMouseButton(GlfwWindow window, GlfwMouseButton button, GlfwButtonAction action, GlfwModifier mods)
    {
        // Release events are dropped here, before the modifiers are refreshed, so a dropped
        // release leaves no trace in ImGui.
        if (_mouseIgnoreButtonUp && action == GlfwButtonAction.Release)
            return;

        var io = GetIO(_context);
        // Modifiers go in before the button event, so ImGui reads the button with the modifier
        // state of the same moment.
        UpdateKeyModifiers(io, window);

        // ImGui tracks five mouse buttons, so only GLFW buttons 0 to 4 are queued. Other buttons
        // are not forwarded to Program either.
        if ((int)button is >= 0 and < 5)
        {
            io.AddMouseButtonEvent((int)button, action == GlfwButtonAction.Press);
            if (ImGuiBackend.InputFallthrough)
                Program.Instance.OnMouseButton(window, button, action, mods);
        }
    }

    private void OnScroll(GlfwWindow glfwWindow, double2 offset)
    {
        // GLFW gives wheel offsets as doubles; they are narrowed to float for ImGui, with
        // horizontal in X and vertical in Y.
        GetIO(_context).AddMouseWheelEvent((float)offset.X, (float)offset.Y);
        if(ImGuiBackend.InputFallthrough)
            Program.Instance.OnScroll(glfwWindow, offset);
    }

    private void OnCursorPos(GlfwWindow window, double2 pos)
    {
        var io = GetIO(_context);

        // With viewports on, ImGui works in desktop coordinates, so the window's position is added
        // to the window-local cursor position. For a window at (100, 50) and a cursor at (10, 20),
        // ImGui gets (110, 70).
        if (EnumEx.IsSet((int)io.ConfigFlags, (int)ImGuiConfigFlags.ViewportsEnable))
        {
            pos.X += window.X;
            pos.Y += window.Y;
        }

        io.AddMousePosEvent((float)pos.X, (float)pos.Y);
        // The converted position is stored, and the same converted position is what Program
        // receives.
        _lastValidMousePos = pos;
        if(ImGuiBackend.InputFallthrough)
            Program.Instance.OnCursorPos(window, pos);
    }

    private void OnCursorEnter(GlfwWindow window, bool entered)
    {
        var io = GetIO(_context);

        if (entered)
        {
            // The weak reference records the window now under the cursor without keeping that
            // window alive.
            _mouseWindow.SetTarget(window);
            io.AddMousePosEvent((float)_lastValidMousePos.X, (float)_lastValidMousePos.Y);
        } else if (!entered)
        {
            // A leave event is acted on only for the window recorded as under the cursor. When the
            // cursor moves between two windows, the enter of one can come before the leave of the
            // other, and that late leave must not clear the new target.
            if (_mouseWindow.TryGetTarget(out var w) && w == window)
            {
                _lastValidMousePos = new double2(io.MousePos.X, io.MousePos.Y);
                _mouseWindow.SetTarget(null);
                // float.MinValue is -FLT_MAX, which ImGui reads as a mouse with no position.
                io.AddMousePosEvent(float.MinValue, float.MinValue);
            }
        }
    }

    private void OnKey(GlfwWindow window, GlfwKey key, int scancode, GlfwKeyAction action, GlfwModifier mods)
    {
        // Only presses and releases get through, so key repeats are never queued to ImGui and
        // never reach Program.
        if (action is not GlfwKeyAction.Press and not GlfwKeyAction.Release)
            return;

        var io = GetIO(_context);
        UpdateKeyModifiers(io, window);

        var keyValue = (int)key;


        // Keys from 0 up to Menu are recorded in the window's OwnedKeys while held. This covers
        // only windows that have an entry in _windowData.
        if (keyValue >= 0 && keyValue <= (int)GlfwKey.Menu)
        {
            if (_windowData.TryGetValue(window, out var data))
            {
                if (action == GlfwKeyAction.Press)
                    data.OwnedKeys.Add(key);
                else
                    data.OwnedKeys.Remove(key);
            }
        }

        // The key passes through unchanged here before it is mapped with Convert. Keys with no
        // mapping become ImGuiKey.None.
        key = TranslateUntranslatedKey(key, scancode);

        io.AddKeyEvent(Convert(key), action == GlfwKeyAction.Press);
        if(ImGuiBackend.InputFallthrough)
            Program.Instance.OnKey(window, key, scancode, action, mods);
    }

    private void OnChar(GlfwWindow window, uint codepoint)
    {
        // Each code point goes straight to ImGui's text input queue. No modifier refresh or
        // fallthrough happens here.
        GetIO(_context).AddInputCharacter(codepoint);
    }

    private void OnFocus(GlfwWindow window, GlfwFocusEvent focusEvent)
    {
        // Release-ignoring turns on only when a wait was pending and this event is not a gain of
        // focus. Any focus event clears the pending wait, so one wait covers at most one focus
        // change.
        _mouseIgnoreButtonUp = _mouseIgnoreButtonUpWaitForFocusLoss && focusEvent != GlfwFocusEvent.Focus;
        _mouseIgnoreButtonUpWaitForFocusLoss = false;
        GetIO(_context).AddFocusEvent(focusEvent == GlfwFocusEvent.Focus);
    }

    /// <summary>
    /// Rebuilds ImGui's monitor list from GLFW on each call. If GLFW reports no monitors, the old
    /// list is left untouched instead of being emptied.
    /// </summary>
    private static void UpdateMonitors()
    {
        var platformIo = ImGui.GetPlatformIO();
        Span<GlfwMonitor> monitors = Glfw.GetMonitors();

        if (monitors.Length == 0)
            return;

        platformIo.Monitors.Count = 0;

        foreach (var monitor in monitors)
        {
            var monitorPos = monitor.Position;
            var videoMode = monitor.VideoMode;

            // A monitor whose video mode has zero width is left out of ImGui's list.
            if (videoMode.Width == 0)
            {
                continue;
            }

            var dispPos = float2.Unpack(monitorPos);
            var dispSize = new float2(videoMode.Width, videoMode.Height);

            var imMonitor = new ImGuiPlatformMonitor
            {
                MainPos = dispPos,
                WorkPos = dispPos,
                MainSize = dispSize,
                WorkSize = dispSize,
            };

            monitor.GetMonitorWorkArea(out var workPos, out var workSize);

            // The work area replaces the full area only when it has a positive size and the
            // platform is not Linux. On Linux WorkPos and WorkSize keep the full monitor bounds.
            if (!Platform.IsLinux && (workSize.X > 0 && workSize.Y > 0))
            {
                imMonitor.WorkPos = float2.Unpack(workPos);
                imMonitor.WorkSize = float2.Unpack(workSize);
            }

            float dpiScale = GetContentScaleForMonitor(monitor);

            // Monitors with a DPI scale of zero are skipped, so every monitor added has a scale
            // that is not zero.
            if (dpiScale == 0.0f)
            {
                continue;
            }

            imMonitor.DpiScale = dpiScale;
            imMonitor.PlatformHandle = monitor.NativeHandle;

            platformIo.Monitors.Add(imMonitor);
        }
    }

    /// <summary>
    /// Each ImGui modifier counts as down when either its left or its right key is pressed. This
    /// reads polled key state and does not use the callback's mods argument.
    /// </summary>
    private static void UpdateKeyModifiers(ImGuiIOPtr io, GlfwWindow window)
    {
        io.AddKeyEvent(ImGuiKey.ModCtrl, window.GetKey(GlfwKey.LeftControl) == GlfwKeyAction.Press || window.GetKey(GlfwKey.RightControl) == GlfwKeyAction.Press);
        io.AddKeyEvent(ImGuiKey.ModShift, window.GetKey(GlfwKey.LeftShift) == GlfwKeyAction.Press || window.GetKey(GlfwKey.RightShift) == GlfwKeyAction.Press);
        io.AddKeyEvent(ImGuiKey.ModAlt, window.GetKey(GlfwKey.LeftAlt) == GlfwKeyAction.Press || window.GetKey(GlfwKey.RightAlt) == GlfwKeyAction.Press);
        io.AddKeyEvent(ImGuiKey.ModSuper, window.GetKey(GlfwKey.LeftSuper) == GlfwKeyAction.Press || window.GetKey(GlfwKey.RightSuper) == GlfwKeyAction.Press);
    }

    /// <summary>
    /// Polls gamepad 0 each time it is called, but only when ImGui gamepad navigation is on.
    /// HasGamepad is cleared first and set again only when GLFW returns a state, so a disconnected
    /// pad clears the flag.
    /// </summary>
    private static unsafe void UpdateGamepads()
    {
        var io = ImGui.GetIO();

        if (!EnumEx.IsSet((int)io.ConfigFlags, (int)ImGuiConfigFlags.NavEnableGamepad))
            return;

        io.BackendFlags &= ~ImGuiBackendFlags.HasGamepad;
        if (Glfw.GetGamepadState(0, out var gamepad) == false)
            return;

        io.BackendFlags |= ImGuiBackendFlags.HasGamepad;

        #region Buttons
        void MapButton(ImGuiKey key, GlfwGamepadButton buttonNoNav)
        {
            // A GLFW button reading of 1 means pressed.
            io.AddKeyEvent(key, gamepad.GetButton(buttonNoNav) == 1);
        }

        MapButton(ImGuiKey.GamepadStart, GlfwGamepadButton.Start);
        MapButton(ImGuiKey.GamepadBack, GlfwGamepadButton.Back);
        MapButton(ImGuiKey.GamepadFaceLeft, GlfwGamepadButton.X);
        MapButton(ImGuiKey.GamepadFaceRight, GlfwGamepadButton.B);
        MapButton(ImGuiKey.GamepadFaceUp, GlfwGamepadButton.Y);
        MapButton(ImGuiKey.GamepadFaceDown, GlfwGamepadButton.A);
        MapButton(ImGuiKey.GamepadDpadLeft, GlfwGamepadButton.DpadLeft);
        MapButton(ImGuiKey.GamepadDpadRight, GlfwGamepadButton.DpadRight);
        MapButton(ImGuiKey.GamepadDpadUp, GlfwGamepadButton.DpadUp);
        MapButton(ImGuiKey.GamepadDpadDown, GlfwGamepadButton.DpadDown);
        MapButton(ImGuiKey.GamepadL1, GlfwGamepadButton.LeftBumper);
        MapButton(ImGuiKey.GamepadR1, GlfwGamepadButton.RightBumper);
        #endregion

        #region Axises

        // Maps the raw axis linearly so that v0 becomes 0 and v1 becomes 1. The key counts as down
        // above 0.1, and the analog value is clamped to 0 to 1.
        void MapAnalog(ImGuiKey key, GlfwGamepadAxis axis, float v0, float v1)
        {
            var v = gamepad.GetAxis(axis);
            v = (v - v0) / (v1 - v0);
            io.AddKeyAnalogEvent(key, v > 0.1f, Float.Saturate(v));
        }

        // Triggers use -0.75 as the rest point. A raw value of 0.125 maps to 0.875 / 1.75 = 0.5,
        // and a raw value of -0.75 or lower maps to 0.
        MapAnalog(ImGuiKey.GamepadL2, GlfwGamepadAxis.LeftTrigger, -0.75f, +1.0f);
        MapAnalog(ImGuiKey.GamepadR2, GlfwGamepadAxis.RightTrigger, -0.75f, +1.0f);
        MapButton(ImGuiKey.GamepadL3, GlfwGamepadButton.LeftThumb);
        MapButton(ImGuiKey.GamepadR3, GlfwGamepadButton.RightThumb);
        // Stick directions use a 0.25 dead zone. For LStickLeft a raw value of -0.625 gives -0.375
        // / -0.75 = 0.5. Raw values pointing the other way give a negative result, which is
        // clamped to 0.
        MapAnalog(ImGuiKey.GamepadLStickLeft, GlfwGamepadAxis.LeftX, -0.25f, -1.0f);
        MapAnalog(ImGuiKey.GamepadLStickRight, GlfwGamepadAxis.LeftX, +0.25f, +1.0f);
        MapAnalog(ImGuiKey.GamepadLStickUp, GlfwGamepadAxis.LeftY, -0.25f, -1.0f);
        MapAnalog(ImGuiKey.GamepadLStickDown, GlfwGamepadAxis.LeftY, +0.25f, +1.0f);
        MapAnalog(ImGuiKey.GamepadRStickLeft, GlfwGamepadAxis.RightX, -0.25f, -1.0f);
        MapAnalog(ImGuiKey.GamepadRStickRight, GlfwGamepadAxis.RightX, +0.25f, +1.0f);
        MapAnalog(ImGuiKey.GamepadRStickUp, GlfwGamepadAxis.RightY, -0.25f, -1.0f);
        MapAnalog(ImGuiKey.GamepadRStickDown, GlfwGamepadAxis.RightY, +0.25f, +1.0f);
        #endregion
    }

    /// <summary>
    /// Returns framebuffer pixels per window unit. A 2560×1440 framebuffer in a 1280×720 window
    /// gives (2, 2). A window with a zero width or height gives (1, 1), so there is never a
    /// division by zero.
    /// </summary>
    private static float2 GetFramebufferScale(GlfwWindow window)
    {
        var windowSize = window.Size;

        if (windowSize.X == 0 || windowSize.Y == 0)
            return float2.One;

        var size2 = window.FramebufferSize;
        var size = float2.Unpack(size2);

        var size3 = window.Size;

        return size / float2.Unpack(size3);
    }

    /// <summary>
    /// On macOS the scale is always 1. On other platforms it is the monitor's horizontal content
    /// scale.
    /// </summary>
    private static float GetContentScaleForMonitor(GlfwMonitor monitor)
    {
        if (Platform.IsMacOS)
        {
            return 1.0f;
        }

        return monitor.ContentScale.X;
    }

    private static GlfwKey TranslateUntranslatedKey(GlfwKey key, int scancode)
    {
        return key;
    }

    /// <summary>
    /// Maps GLFW keys to ImGui keys. Both Oem102 and World2 become ImGuiKey.Oem102, and any key not
    /// listed becomes ImGuiKey.None.
    /// </summary>
    private static ImGuiKey Convert(GlfwKey key)
    {
        return key switch
        {
            GlfwKey.Tab => ImGuiKey.Tab,
            GlfwKey.Left => ImGuiKey.LeftArrow,
            GlfwKey.Right => ImGuiKey.RightArrow,
            GlfwKey.Up => ImGuiKey.UpArrow,
            GlfwKey.Down => ImGuiKey.DownArrow,
            GlfwKey.PageUp => ImGuiKey.PageUp,
            GlfwKey.PageDown => ImGuiKey.PageDown,
            GlfwKey.Home => ImGuiKey.Home,
            GlfwKey.End => ImGuiKey.End,
            GlfwKey.Insert => ImGuiKey.Insert,
            GlfwKey.Delete => ImGuiKey.Delete,
            GlfwKey.Backspace => ImGuiKey.Backspace,
            GlfwKey.Space => ImGuiKey.Space,
            GlfwKey.Enter => ImGuiKey.Enter,
            GlfwKey.Escape => ImGuiKey.Escape,
            GlfwKey.Apostrophe => ImGuiKey.Apostrophe,
            GlfwKey.Comma => ImGuiKey.Comma,
            GlfwKey.Minus => ImGuiKey.Minus,
            GlfwKey.Period => ImGuiKey.Period,
            GlfwKey.Slash => ImGuiKey.Slash,
            GlfwKey.Semicolon => ImGuiKey.Semicolon,
            GlfwKey.Equal => ImGuiKey.Equal,
            GlfwKey.LeftBracket => ImGuiKey.LeftBracket,
            GlfwKey.Backslash => ImGuiKey.Backslash,
            GlfwKey.Oem102 => ImGuiKey.Oem102,
            GlfwKey.World2 => ImGuiKey.Oem102,
            GlfwKey.RightBracket => ImGuiKey.RightBracket,
            GlfwKey.GraveAccent => ImGuiKey.GraveAccent,
            GlfwKey.CapsLock => ImGuiKey.CapsLock,
            GlfwKey.ScrollLock => ImGuiKey.ScrollLock,
            GlfwKey.NumLock => ImGuiKey.NumLock,
            GlfwKey.PrintScreen => ImGuiKey.PrintScreen,
            GlfwKey.Pause => ImGuiKey.Pause,
            GlfwKey.Kp0 => ImGuiKey.Keypad0,
            GlfwKey.Kp1 => ImGuiKey.Keypad1,
            GlfwKey.Kp2 => ImGuiKey.Keypad2,
            GlfwKey.Kp3 => ImGuiKey.Keypad3,
            GlfwKey.Kp4 => ImGuiKey.Keypad4,
            GlfwKey.Kp5 => ImGuiKey.Keypad5,
            GlfwKey.Kp6 => ImGuiKey.Keypad6,
            GlfwKey.Kp7 => ImGuiKey.Keypad7,
            GlfwKey.Kp8 => ImGuiKey.Keypad8,
            GlfwKey.Kp9 => ImGuiKey.Keypad9,
            GlfwKey.KpDecimal => ImGuiKey.KeypadDecimal,
            GlfwKey.KpDivide => ImGuiKey.KeypadDivide,
            GlfwKey.KpMultiply => ImGuiKey.KeypadMultiply,
            GlfwKey.KpSubtract => ImGuiKey.KeypadSubtract,
            GlfwKey.KpAdd => ImGuiKey.KeypadAdd,
            GlfwKey.KpEnter => ImGuiKey.KeypadEnter,
            GlfwKey.KpEqual => ImGuiKey.KeypadEqual,
            GlfwKey.LeftShift => ImGuiKey.LeftShift,
            GlfwKey.LeftControl => ImGuiKey.LeftCtrl,
            GlfwKey.LeftAlt => ImGuiKey.LeftAlt,
            GlfwKey.LeftSuper => ImGuiKey.LeftSuper,
            GlfwKey.RightShift => ImGuiKey.RightShift,
            GlfwKey.RightControl => ImGuiKey.RightCtrl,
            GlfwKey.RightAlt => ImGuiKey.RightAlt,
            GlfwKey.RightSuper => ImGuiKey.RightSuper,
            GlfwKey.Menu => ImGuiKey.Menu,
            GlfwKey.Alpha0 => ImGuiKey.Key0,
            GlfwKey.Alpha1 => ImGuiKey.Key1,
            GlfwKey.Alpha2 => ImGuiKey.Key2,
            GlfwKey.Alpha3 => ImGuiKey.Key3,
            GlfwKey.Alpha4 => ImGuiKey.Key4,
            GlfwKey.Alpha5 => ImGuiKey.Key5,
            GlfwKey.Alpha6 => ImGuiKey.Key6,
            GlfwKey.Alpha7 => ImGuiKey.Key7,
            GlfwKey.Alpha8 => ImGuiKey.Key8,
            GlfwKey.Alpha9 => ImGuiKey.Key9,
            GlfwKey.A => ImGuiKey.A,
            GlfwKey.B => ImGuiKey.B,
            GlfwKey.C => ImGuiKey.C,
            GlfwKey.D => ImGuiKey.D,
            GlfwKey.E => ImGuiKey.E,
            GlfwKey.F => ImGuiKey.F,
            GlfwKey.G => ImGuiKey.G,
            GlfwKey.H => ImGuiKey.H,
            GlfwKey.I => ImGuiKey.I,
            GlfwKey.J => ImGuiKey.J,
            GlfwKey.K => ImGuiKey.K,
            GlfwKey.L => ImGuiKey.L,
            GlfwKey.M => ImGuiKey.M,
            GlfwKey.N => ImGuiKey.N,
            GlfwKey.O => ImGuiKey.O,
            GlfwKey.P => ImGuiKey.P,
            GlfwKey.Q => ImGuiKey.Q,
            GlfwKey.R => ImGuiKey.R,
            GlfwKey.S => ImGuiKey.S,
            GlfwKey.T => ImGuiKey.T,
            GlfwKey.U => ImGuiKey.U,
            GlfwKey.V => ImGuiKey.V,
            GlfwKey.W => ImGuiKey.W,
            GlfwKey.X => ImGuiKey.X,
            GlfwKey.Y => ImGuiKey.Y,
            GlfwKey.Z => ImGuiKey.Z,
            GlfwKey.F1 => ImGuiKey.F1,
            GlfwKey.F2 => ImGuiKey.F2,
            GlfwKey.F3 => ImGuiKey.F3,
            GlfwKey.F4 => ImGuiKey.F4,
            GlfwKey.F5 => ImGuiKey.F5,
            GlfwKey.F6 => ImGuiKey.F6,
            GlfwKey.F7 => ImGuiKey.F7,
            GlfwKey.F8 => ImGuiKey.F8,
            GlfwKey.F9 => ImGuiKey.F9,
            GlfwKey.F10 => ImGuiKey.F10,
            GlfwKey.F11 => ImGuiKey.F11,
            GlfwKey.F12 => ImGuiKey.F12,
            GlfwKey.F13 => ImGuiKey.F13,
            GlfwKey.F14 => ImGuiKey.F14,
            GlfwKey.F15 => ImGuiKey.F15,
            GlfwKey.F16 => ImGuiKey.F16,
            GlfwKey.F17 => ImGuiKey.F17,
            GlfwKey.F18 => ImGuiKey.F18,
            GlfwKey.F19 => ImGuiKey.F19,
            GlfwKey.F20 => ImGuiKey.F20,
            GlfwKey.F21 => ImGuiKey.F21,
            GlfwKey.F22 => ImGuiKey.F22,
            GlfwKey.F23 => ImGuiKey.F23,
            GlfwKey.F24 => ImGuiKey.F24,
            _ => ImGuiKey.None,
        };
    }

    /// <summary>
    /// BackendPlatformUserData must hold a GCHandle whose target is this backend. Any other target
    /// throws.
    /// </summary>
    private static ImGuiBackendGlfwImpl GetBackend()
    {
        var platformHandle = GCHandle.FromIntPtr(ImGui.GetIO().BackendPlatformUserData);

        return platformHandle.Target as ImGuiBackendGlfwImpl ?? throw new Exception("ImGui platform backend is not a GlfwBackend.");
    }

    /// <summary>
    /// Resolves the GCHandle kept in the viewport's PlatformHandle. It throws if the target is not
    /// a GlfwWindow.
    /// </summary>
    internal static GlfwWindow GetViewportWindow(ImGuiViewportPtr viewport)
    {
        var platformHandle = GCHandle.FromIntPtr(viewport.PlatformHandle);
        return platformHandle.Target as GlfwWindow ?? throw new InvalidOperationException("Invalid window handle");
    }

    /// <summary>
    /// Finds the ImGui viewport through the PlatformHandle stored in the window's WindowData.
    /// Windows with no entry give ImGuiViewportPtr.Null.
    /// </summary>
    private unsafe ImGuiViewportPtr GetViewport(GlfwWindow window)
    {
        if (_windowData.TryGetValue(window, out var data) == false)
        {
            return ImGuiViewportPtr.Null;
        }

        return ImGui.FindViewportByPlatformHandle(data.PlatformHandle);
    }

    /// <summary>
    /// The graphics API the backend renders with. RenderWindow and SwapBuffers act only when it is
    /// OpenGL.
    /// </summary>
    public enum ClientApi
    {
        Unknown,
        OpenGL,
        Vulkan,
    }

    /// <summary>
    /// Per-window state held in _windowData. PlatformHandle is matched against ImGui viewports by
    /// GetViewport, and OwnedKeys holds the keys currently pressed in that window according to
    /// OnKey.
    /// </summary>
    private class WindowData
    {
        public required IntPtr PlatformHandle;
        public readonly HashSet<GlfwKey> OwnedKeys = new();
    }

    /// <summary>
    /// ImGui hook that shows a viewport window. On Windows it first adjusts the window styles and
    /// puts in the procedure from WndProcDelegate, which must already be set.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void ShowWindow(ImGuiViewportPtr viewport)
    {
        var data = (ViewportData*)viewport.PlatformUserData;

        if (Platform.IsWindows)
        {
            var hwnd = viewport.PlatformHandleRaw;

            // For viewports that must not show in the taskbar, the app-window extended style is
            // cleared and the tool-window style is set, all in one write of GWL_EXSTYLE.
            if(EnumEx.IsSet((int)viewport.Flags, (int)ImGuiViewportFlags.NoTaskBarIcon))
            {
                WindowsNative.SetWindowLong(hwnd, WindowsNative.Constants.GWL_EXSTYLE, (WindowsNative.GetWindowLong(hwnd, WindowsNative.Constants.GWL_EXSTYLE) & ~WindowsNative.Constants.WS_EX_APPWINDOW) | WindowsNative.Constants.WS_EX_TOOLWINDOW);
            }
            
            // The viewport pointer is stored as a window property, so it can be fetched again from
            // the native window handle.
            WindowsNative.SetPropA(hwnd, "IMGUI_VIEWPORT"u8, (nint)viewport.Ptr);
            // The old window procedure is saved before the new one is put in. After
            // SetWindowLongPtrW runs, the old value cannot be read back from the window.
            data->PrevWndProc = WindowsNative.GetWindowLongPtrW(hwnd, WindowsNative.Constants.GWLP_WNDPROC);
            WindowsNative.SetWindowLongPtrW(hwnd, WindowsNative.Constants.GWLP_WNDPROC, (nint)WindowsNative.WndProcDelegate);
        }

        data->GetWindow().Visible = true;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe float2 GetWindowPos(ImGuiViewportPtr viewport)
    {
        var data = (ViewportData*)viewport.PlatformUserData;
        var pos = data->GetWindow().Position;
        return new float2(pos.X, pos.Y);
    }

    /// <summary>
    /// Stamps the current ImGui frame number before moving the window, which marks the move as
    /// requested by ImGui in that frame. Coordinates are truncated toward zero, so 100.7 becomes
    /// 100.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void SetWindowPos(ImGuiViewportPtr viewport, float2 pos)
    {
        var data = (ViewportData*)viewport.PlatformUserData;

        var window = data->GetWindow();
        data->IgnoreWindowPosEventFrame = ImGui.GetFrameCount();
        window.Position = new int2((int)pos.X, (int)pos.Y);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe float2 GetWindowSize(ImGuiViewportPtr viewport)
    {
        var data = (ViewportData*)viewport.PlatformUserData;
        var window = data->GetWindow();
        return new float2(window.Size.X, window.Size.Y);
    }

    /// <summary>
    /// Same pattern as SetWindowPos: the frame number goes into IgnoreWindowSizeEventFrame first,
    /// then the truncated size is applied.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void SetWindowSize(ImGuiViewportPtr viewport, float2 size)
    {
        var data = (ViewportData*)viewport.PlatformUserData;

        data->IgnoreWindowSizeEventFrame = ImGui.GetFrameCount();
        var window = data->GetWindow();
        window.Size = new int2((int)size.X, (int)size.Y);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe float2 GetWindowFramebufferScale(ImGuiViewportPtr viewport)
    {
        var data = (ViewportData*)viewport.PlatformUserData;
        var window = data->GetWindow();

        return GetFramebufferScale(window);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void SetWindowTitle(ImGuiViewportPtr viewport, byte* title)
    {
        var data = (ViewportData*)viewport.PlatformUserData;
        var window = data->GetWindow();

        window.Title = Utf8.GetString(title);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void SetWindowFocus(ImGuiViewportPtr viewport)
    {
        var data = (ViewportData*)viewport.PlatformUserData;

        data->GetWindow().Focus();
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe Bool8 GetWindowFocus(ImGuiViewportPtr viewport)
    {
        var data = (ViewportData*)viewport.PlatformUserData;

        // A GLFW attribute value other than zero means the window has focus.
        return (Bool8)(data->GetWindow().GetAttribute(GlfwWindowAttribute.Focused) != 0);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe Bool8 GetWindowMinimized(ImGuiViewportPtr viewport)
    {
        var data = (ViewportData*)viewport.PlatformUserData;

        // A GLFW attribute value other than zero means the window is iconified.
        return (Bool8)(data->GetWindow().GetAttribute(GlfwWindowAttribute.Iconified) != 0);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void SetWindowAlpha(ImGuiViewportPtr viewport, float alpha)
    {
        var data = (ViewportData*)viewport.PlatformUserData;

        data->GetWindow().Opacity = alpha;
    }

    /// <summary>
    /// With OpenGL, the viewport's context is made current so the renderer draws into this window.
    /// With other APIs this hook does nothing.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void RenderWindow(ImGuiViewportPtr viewport, void* _)
    {
        var backend = GetBackend();
        var data = (ViewportData*)viewport.PlatformUserData;

        if (backend._clientApi == ClientApi.OpenGL)
            data->GetWindow().MakeContextCurrent();
    }

    /// <summary>
    /// The context is made current again before swapping, so the swap acts on this viewport's
    /// window whichever context was current before.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void SwapBuffers(ImGuiViewportPtr viewport, void* _)
    {
        var backend = GetBackend();
        var data = (ViewportData*)viewport.PlatformUserData;

        if (backend._clientApi == ClientApi.OpenGL)
        {
            var window = data->GetWindow();
            window.MakeContextCurrent();
            window.SwapBuffers();
        }
    }

    /// <summary>
    /// Vulkan surface hook. GLFW's VkResult is returned as is, with 0 meaning success, and the
    /// surface handle is written through outVkSurface.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    public static unsafe int CreateVkSurface(ImGuiViewportPtr viewport, nint vkInstance, nint allocator, nint* outVkSurface)
    {
        var data = (ViewportData*)viewport.PlatformUserData;
        var window = GCHandle.FromIntPtr(data->Window);
        if (window.Target is not GlfwWindow glfwWindow)
            throw new Exception("Window handle is not a GlfwWindow");

        int result;

        result = Glfw.CreateWindowSurface((long)vkInstance, glfwWindow, out var surface);
        *outVkSurface = (nint)surface;
        return result;
    }

    /// <summary>
    /// Unmanaged block reached through viewport.PlatformUserData. Window is a GCHandle pointer to
    /// the GlfwWindow. The two Ignore fields hold frame numbers stamped by SetWindowPos and
    /// SetWindowSize, and PrevWndProc holds the window procedure that ShowWindow replaced.
    /// </summary>
    internal struct ViewportData
    {
        public nint Window;
        public bool WindowOwned;
        public int IgnoreWindowPosEventFrame;
        public int IgnoreWindowSizeEventFrame;
        public nint PrevWndProc;

        public GlfwWindow GetWindow()
        {
            return GCHandle.FromIntPtr(Window).Target as GlfwWindow ?? throw new InvalidOperationException("Invalid window handle");
        }
    }

    private static partial class WindowsNative
    {
        /// <summary>
        /// Native window procedure that ShowWindow puts into each viewport window on Windows. It
        /// must be set before ShowWindow runs there.
        /// </summary>
        public static unsafe delegate* unmanaged[Cdecl]<nint, uint, nuint, nint, nint> WndProcDelegate;

        [LibraryImport("user32.dll")]
        public static partial nint GetWindowLongPtrW(nint hWnd, int nIndex);

        [LibraryImport("user32.dll")]
        public static partial nint SetWindowLongPtrW(nint hWnd, int nIndex, nint dwNewLong);

        [LibraryImport("user32.dll", EntryPoint = "GetWindowLongW")]
        public static partial int GetWindowLong(nint hWnd, int nIndex);

        [LibraryImport("user32.dll", EntryPoint = "SetWindowLongW")]
        public static partial int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

        [LibraryImport("user32.dll")]
        public static partial int SetPropA(nint hWnd, ReadOnlySpan<byte> lpString, nint lParam);

        [LibraryImport("user32.dll")]
        public static partial nint GetPropA(nint hWnd, ReadOnlySpan<byte> lpString);

        [LibraryImport("user32.dll")]
        public static partial nint GetMessageExtraInfo();

        [LibraryImport("user32.dll")]
        public static partial nint CallWindowProcW(nint lpPrevWndFunc, nint hWnd, uint msg, nuint wParam, nint lParam);

        [LibraryImport("user32.dll")]
        public static partial nint DefWindowProc(nint hWnd, uint msg, nuint wParam, nint lParam);

        /// <summary>
        /// Checks whether the current Win32 message came from a pen, a touch screen or a mouse. The
        /// low seven bits of the extra info are masked off, the result is compared with two fixed
        /// values, and anything else is taken as a mouse.
        /// </summary>
        public static ImGuiMouseSource GetMouseSourceFromMessageExtraInfo()
        {
            var extraInfo = GetMessageExtraInfo();

            if ((extraInfo & 0xFFFFFF80) == 0xFF515700)
                return ImGuiMouseSource.Pen;
            if ((extraInfo & 0xFFFFFF80) == 0xFF515780)
                return ImGuiMouseSource.TouchScreen;
            return ImGuiMouseSource.Mouse;
        }

        public static class Constants
        {
            public const int GWL_EXSTYLE = -20;
            public const int GWLP_WNDPROC = -4;
            public const int WS_EX_APPWINDOW = 0x00040000;
            public const int WS_EX_TOOLWINDOW = 0x00000080;
            
            public const int WM_MOUSEMOVE = 0x0200;
            public const int WM_NCMOUSEMOVE = 0x00A0;
            public const int WM_LBUTTONDOWN = 0x0201;
            public const int WM_LBUTTONDBLCLK = 0x0203;
            public const int WM_LBUTTONUP = 0x0202;
            public const int WM_RBUTTONDOWN = 0x0204;
            public const int WM_RBUTTONDBLCLK = 0x0206;
            public const int WM_RBUTTONUP = 0x0205;
            public const int WM_MBUTTONDOWN = 0x0207;
            public const int WM_MBUTTONDBLCLK = 0x0209;
            public const int WM_MBUTTONUP = 0x0208;
            public const int WM_XBUTTONDOWN = 0x020B;
            public const int WM_XBUTTONDBLCLK = 0x020D;
            public const int WM_XBUTTONUP = 0x020C;
        }
    }

    private static partial class GlfwInterop
    {
        /// <summary>
        /// The GLFW native-access exports are bound by name from a differently named GLFW library
        /// on each platform.
        /// </summary>
        [LibraryImport(MacOSLibraryName, EntryPoint = "glfwGetCocoaWindow")]
        public static partial nint GetCocoaWindow(nint glfwWindow);

        [LibraryImport(WindowsLibraryName, EntryPoint = "glfwGetWin32Window")]
        public static partial nint GetWin32Window(nint glfwWindow);

        private const string MacOSLibraryName = "glfw";
        private const string WindowsLibraryName = "glfw3";
    }

    /// <summary>
    /// UTF-8 bytes of the backend name, kept in native memory.
    /// </summary>
    private readonly Ellatix.Collections.NativeList<byte> _backendName;
    private readonly ClientApi _clientApi;
    /// <summary>
    /// Weak reference to the window that last got a cursor-enter event. It is cleared when that
    /// same window reports a leave.
    /// </summary>
    private readonly WeakReference<GlfwWindow> _mouseWindow;
    /// <summary>
    /// Buffer reused by GetClipboardText. Its contents change on every call.
    /// </summary>
    private readonly Ellatix.Collections.NativeList<byte> _cachedClipboardText;
    /// <summary>
    /// GLFW cursors indexed by ImGuiMouseCursor value, filled by InitMouseCursors.
    /// </summary>
    private readonly GlfwCursor[] _mouseCursors;

    /// <summary>
    /// Weak-keyed table: an entry does not keep its GlfwWindow alive, and the entry goes away once
    /// the window is collected.
    /// </summary>
    private readonly ConditionalWeakTable<GlfwWindow, WindowData> _windowData = new();
}
