/*
 * Connects one GLFW window to the ImGui context current at construction. The constructor stores
 * this object's handle in that context, installs the clipboard hooks and the cursor table,
 * subscribes to the window's input events and reads the monitors once. NewFrame refreshes size,
 * scale, time, monitors and gamepads. Dispose undoes the subscriptions and frees the handle and
 * native strings.
 */
using System.Runtime.InteropServices;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;

namespace DORDEREN;

/// <summary>
/// The GLFW platform backend's start and frame: it binds to the current ImGui context, takes the
/// window's input events and the clipboard, and gives ImGui the display size, the frame time, the
/// monitors and the gamepads each frame. One platform window only: no secondary viewports.
/// </summary>
public partial class ImGuiBackendGlfwImpl : IDisposable
{
    /// <summary>
    /// A normal GCHandle keeps this object alive and reachable from the context's
    /// BackendPlatformUserData until Dispose frees it.
    /// </summary>
    private GCHandle _handle;

    public unsafe ImGuiBackendGlfwImpl(GlfwWindow window, ClientApi clientApi)
    {
        _window = window;
        _clientApi = clientApi;
        // The context current now is kept, so later calls go to it even if another context becomes
        // current.
        _context = ImGui.GetCurrentContext();
        _handle = GCHandle.Alloc(this);
        // The trailing NUL ends the C string ImGui reads through BackendPlatformName; the buffer
        // lives until Dispose.
        _backendName = new("imgui_impl_glfw\0"u8);
        _cachedClipboardText = new();
        _mouseWindow = new(window);
        // One slot for each cursor value from 0 up to NotAllowed.
        _mouseCursors = new GlfwCursor[(int)ImGuiMouseCursor.NotAllowed + 1];

        var io = GetIO(_context);
        io.BackendPlatformUserData = GCHandle.ToIntPtr(_handle);
        io.Ptr->BackendPlatformName = _backendName.Ptr;

        // Kept in fields so the delegates stay reachable while ImGui holds the function pointers
        // made from them.
        _getClipboardTextFunction = GetClipboardText;
        _setClipboardTextFunction = SetClipboardText;
        var platformIo = ImGui.GetPlatformIO();
        platformIo.Ptr->Platform_GetClipboardTextFn = Marshal.GetFunctionPointerForDelegate(_getClipboardTextFunction);
        platformIo.Ptr->Platform_SetClipboardTextFn = Marshal.GetFunctionPointerForDelegate(_setClipboardTextFunction);
        InitMouseCursors();

        window.OnMouseButton += _mouseButtonCallback = OnMouseButton;
        window.OnScroll += _scrollCallback = OnScroll;
        window.OnCursorPos += _cursorPosCallback = OnCursorPos;
        window.OnCursorEnter += _cursorEnterCallback = OnCursorEnter;
        window.OnKey += _keyCallback = OnKey;
        window.OnChar += _charCallback = OnChar;
        window.OnFocus += _focusCallback = OnFocus;
        _windowData.Add(window, new WindowData { PlatformHandle = window.NativeHandle });
        UpdateMonitors();
    }

    public unsafe void NewFrame()
    {
        var io = GetIO(_context);
        io.Ptr->DisplaySize = float2.Unpack(_window.Size);
        io.Ptr->DisplayFramebufferScale = GetFramebufferScale(_window);

        // The first frame counts as 1/60 s.
        var time = Glfw.Time;
        // Later frames use the real gap: 10.016 s now after 10.000 s last frame gives 0.016.
        io.Ptr->DeltaTime = _lastTime > 0.0 ? (float)(time - _lastTime) : 1f / 60f;
        _lastTime = time;

        UpdateMonitors();
        UpdateGamepads();
    }

    public void Dispose()
    {
        _window.OnMouseButton -= _mouseButtonCallback;
        _window.OnScroll -= _scrollCallback;
        _window.OnCursorPos -= _cursorPosCallback;
        _window.OnCursorEnter -= _cursorEnterCallback;
        _window.OnKey -= _keyCallback;
        _window.OnChar -= _charCallback;
        _window.OnFocus -= _focusCallback;
        // Cleared before the handle is freed, so the context never holds a pointer to a freed
        // handle.
        GetIO(_context).BackendPlatformUserData = 0;
        _handle.Free();
        _backendName.Dispose();
        _cachedClipboardText.Dispose();
    }
}
