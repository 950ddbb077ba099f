using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using System.Runtime.InteropServices;

namespace DORDEREN;

/// <summary>
/// ImGui's platform backend on GLFW: it feeds the window's input, size and time to the current
/// ImGui context, and serves its clipboard, mouse cursors and viewport functions.
/// </summary>
public partial class ImGuiBackendGlfwImpl : IDisposable
{
    /// <summary>
    /// Binds the current ImGui context to the window; the context must exist already.
    /// </summary>
    public unsafe ImGuiBackendGlfwImpl(GlfwWindow window, ClientApi clientApi)
    {
        _window = window;
        _clientApi = clientApi;
        _context = ImGui.GetCurrentContext();
        var io = GetIO(_context);

        _backendName = new Ellatix.Collections.NativeList<byte>("imgui_impl_glfw\0"u8);
        io.Ptr->BackendPlatformName = _backendName.Ptr;
        io.BackendPlatformUserData = GCHandle.ToIntPtr(GCHandle.Alloc(this));
        io.BackendFlags |= ImGuiBackendFlags.HasMouseCursors;

        _mouseWindow = new WeakReference<GlfwWindow>(null!);
        _cachedClipboardText = new Ellatix.Collections.NativeList<byte>();
        _mouseCursors = new GlfwCursor[(int)ImGuiMouseCursor.NotAllowed + 1];
        InitMouseCursors();

        var platformIo = ImGui.GetPlatformIO().Ptr;
        _getClipboardTextFunction = GetClipboardText;
        _setClipboardTextFunction = SetClipboardText;
        platformIo->Platform_GetClipboardTextFn = Marshal.GetFunctionPointerForDelegate(_getClipboardTextFunction);
        platformIo->Platform_SetClipboardTextFn = Marshal.GetFunctionPointerForDelegate(_setClipboardTextFunction);

        platformIo->Platform_ShowWindow = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, void>)&ShowWindow;
        platformIo->Platform_SetWindowPos = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, float2, void>)&SetWindowPos;
        platformIo->Platform_GetWindowPos = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, float2>)&GetWindowPos;
        platformIo->Platform_SetWindowSize = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, float2, void>)&SetWindowSize;
        platformIo->Platform_GetWindowSize = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, float2>)&GetWindowSize;
        platformIo->Platform_GetWindowFramebufferScale = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, float2>)&GetWindowFramebufferScale;
        platformIo->Platform_SetWindowFocus = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, void>)&SetWindowFocus;
        platformIo->Platform_GetWindowFocus = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, Bool8>)&GetWindowFocus;
        platformIo->Platform_GetWindowMinimized = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, Bool8>)&GetWindowMinimized;
        platformIo->Platform_SetWindowTitle = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, byte*, void>)&SetWindowTitle;
        platformIo->Platform_SetWindowAlpha = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, float, void>)&SetWindowAlpha;
        platformIo->Platform_RenderWindow = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, void*, void>)&RenderWindow;
        platformIo->Platform_SwapBuffers = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, void*, void>)&SwapBuffers;
        platformIo->Platform_CreateVkSurface = (nint)(delegate* unmanaged[Cdecl]<ImGuiViewportPtr, nint, nint, nint*, int>)&CreateVkSurface;

        UpdateMonitors();

        // The main viewport is this window, which the backend does not own.
        var mainViewport = ImGui.GetMainViewport();
        var windowHandle = GCHandle.ToIntPtr(GCHandle.Alloc(window));
        var data = (ViewportData*)NativeMemory.AllocZeroed((nuint)sizeof(ViewportData));
        data->Window = windowHandle;
        data->IgnoreWindowPosEventFrame = -1;
        data->IgnoreWindowSizeEventFrame = -1;
        mainViewport.PlatformUserData = (nint)data;
        mainViewport.PlatformHandle = windowHandle;
        if (Platform.IsWindows)
            mainViewport.PlatformHandleRaw = GlfwInterop.GetWin32Window(window.NativeHandle);
        else if (Platform.IsMacOS)
            mainViewport.PlatformHandleRaw = GlfwInterop.GetCocoaWindow(window.NativeHandle);
        _windowData.Add(window, new WindowData { PlatformHandle = windowHandle });

        _mouseButtonCallback = OnMouseButton;
        _scrollCallback = OnScroll;
        _cursorPosCallback = OnCursorPos;
        _cursorEnterCallback = OnCursorEnter;
        _keyCallback = OnKey;
        _charCallback = OnChar;
        _focusCallback = OnFocus;
        _closeCallback = OnWindowClose;
        _posCallback = OnWindowPos;
        _sizeCallback = OnWindowSize;
        window.OnMouseButton += _mouseButtonCallback;
        window.OnScroll += _scrollCallback;
        window.OnCursorPos += _cursorPosCallback;
        window.OnCursorEnter += _cursorEnterCallback;
        window.OnKey += _keyCallback;
        window.OnChar += _charCallback;
        window.OnFocus += _focusCallback;
        window.OnClose += _closeCallback;
        window.OnPosition += _posCallback;
        window.OnSize += _sizeCallback;
    }

    /// <summary>
    /// Hands ImGui the display size, the time step, the mouse cursor and the gamepad before its
    /// NewFrame.
    /// </summary>
    public unsafe void NewFrame()
    {
        var io = GetIO(_context);
        io.Ptr->DisplaySize = float2.Unpack(_window.Size);
        io.Ptr->DisplayFramebufferScale = GetFramebufferScale(_window);

        // The first frame counts as 1/60 s; a clock that did not move still gives a positive step.
        var currentTime = Glfw.Time;
        if (currentTime <= _lastTime)
            currentTime = _lastTime + 0.00001;
        io.Ptr->DeltaTime = _lastTime > 0.0 ? (float)(currentTime - _lastTime) : 1.0f / 60.0f;
        _lastTime = currentTime;

        UpdateMouseCursor(io);
        UpdateGamepads();
    }

    private unsafe void UpdateMouseCursor(ImGuiIOPtr io)
    {
        // A disabled cursor belongs to the game (camera control), so it is left alone.
        if ((GlfwCursorMode)_window.GetInputMode(GlfwInputMode.Cursor) == GlfwCursorMode.Disabled)
            return;

        var cursor = _context.Ptr->MouseCursor;
        if (cursor == ImGuiMouseCursor.None || io.Ptr->MouseDrawCursor)
        {
            _window.SetInputMode(GlfwInputMode.Cursor, (int)GlfwCursorMode.Hidden);
            return;
        }

        _window.SetCursor(_mouseCursors[(int)cursor]);
        _window.SetInputMode(GlfwInputMode.Cursor, (int)GlfwCursorMode.Normal);
    }

    private unsafe void OnWindowClose(GlfwWindow window)
    {
        var viewport = GetViewport(window);
        if (viewport.IsNull())
            return;
        viewport.Ptr->PlatformRequestClose = true;
    }

    private unsafe void OnWindowPos(GlfwWindow window, int2 position)
    {
        var viewport = GetViewport(window);
        if (viewport.IsNull())
            return;
        // A move that SetWindowPos made this frame or the last is no request of the user.
        var data = (ViewportData*)viewport.PlatformUserData;
        if (ImGui.GetFrameCount() <= data->IgnoreWindowPosEventFrame + 1)
            return;
        viewport.Ptr->PlatformRequestMove = true;
    }

    private unsafe void OnWindowSize(GlfwWindow window, int2 size)
    {
        var viewport = GetViewport(window);
        if (viewport.IsNull())
            return;
        var data = (ViewportData*)viewport.PlatformUserData;
        if (ImGui.GetFrameCount() <= data->IgnoreWindowSizeEventFrame + 1)
            return;
        viewport.Ptr->PlatformRequestResize = true;
    }

    public unsafe void Dispose()
    {
        _window.OnMouseButton -= _mouseButtonCallback;
        _window.OnScroll -= _scrollCallback;
        _window.OnCursorPos -= _cursorPosCallback;
        _window.OnCursorEnter -= _cursorEnterCallback;
        _window.OnKey -= _keyCallback;
        _window.OnChar -= _charCallback;
        _window.OnFocus -= _focusCallback;
        _window.OnClose -= _closeCallback;
        _window.OnPosition -= _posCallback;
        _window.OnSize -= _sizeCallback;

        foreach (var cursor in _mouseCursors)
            Glfw.PInvoke.DestroyCursor(cursor);

        var mainViewport = ImGui.GetMainViewport();
        var data = (ViewportData*)mainViewport.PlatformUserData;
        GCHandle.FromIntPtr(data->Window).Free();
        NativeMemory.Free(data);
        mainViewport.PlatformUserData = 0;
        mainViewport.PlatformHandle = 0;
        mainViewport.PlatformHandleRaw = 0;

        var platformIo = ImGui.GetPlatformIO().Ptr;
        platformIo->Platform_GetClipboardTextFn = 0;
        platformIo->Platform_SetClipboardTextFn = 0;

        var io = GetIO(_context);
        GCHandle.FromIntPtr(io.BackendPlatformUserData).Free();
        io.BackendPlatformUserData = 0;
        io.Ptr->BackendPlatformName = default;
        io.BackendFlags &= ~(ImGuiBackendFlags.HasMouseCursors | ImGuiBackendFlags.HasGamepad);

        _backendName.Dispose();
        _cachedClipboardText.Dispose();
    }
}
