using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Ellatix.Numerics;

namespace Ellatix.GlfwApi;

/// <summary>
/// Represents a GLFW window.
/// </summary>
[NativeMarshalling(typeof(GlfwWindowMarshaller))]
public sealed class GlfwWindow : IDisposable, INullable
{
    /// <summary>
    /// One GC handle per native callback delegate. It stops the GC from collecting a delegate while
    /// GLFW still holds its function pointer. The handles are freed only in Dispose.
    /// </summary>
    private readonly GCHandle[] _callbackHandles;

    /// <summary>
    /// These fields cache native state. Most setters only ask GLFW for a change and leave the cache
    /// to the matching callback or a Refresh helper, so a read right after a write can still return
    /// the old value.
    /// </summary>
    private GlfwMonitor _monitor;
    private string _title;
    private int2 _position;
    private int2 _size;
    private double2 _cursorPos;
    private int2 _framebufferSize;
    private float2 _contentScale;
    private bool _shouldClose;
    private bool _isMaximised;
    private bool _isIconified;
    private bool _isFocused;
    private bool _isVisible;
    private float _opacity;
    private unsafe void* _userPointer;

    internal unsafe GlfwWindowHandle* Pointer { get; private set; }

    /// <summary>
    /// Creates the native window, registers every callback and fills the cache. It throws
    /// InvalidOperationException when GLFW returns no window. The message includes the GLFW error
    /// code and description only when an error was recorded.
    /// </summary>
    internal unsafe GlfwWindow(CreateInfo info)
    {
        // A null Share passes a null pointer, so no context is shared with another window.
        Pointer = Glfw.PInvoke.CreateWindow(
            info.Size.X,
            info.Size.Y,
            info.Title,
            info.Monitor,
            info.Share == null ? null : info.Share.Pointer
        );

        if (Pointer is null)
        {
            var error = Glfw.GetError(out var description);
            var message = error is GlfwErrorCode.NoError
                ? "Failed to create window."
                : $"Failed to create window: {error} ({description}).";
            throw new InvalidOperationException(message);
        }

        // Only title, size and monitor come from the create info. The final Refresh call
        // overwrites them with what GLFW reports and fills every other field.
        _title = info.Title;
        _size = info.Size;
        _monitor = info.Monitor;

        // Each callback body sits in try/catch because an exception must not unwind through the
        // native caller. Failures go to the exception aggregator instead. The cache field is
        // written before the event fires, so handlers see the new value through the properties.
        var sizeCallback = new GlfwWindowSizeUnmanagedCallback(
            (_, width, height) =>
            {
                try
                {
                    _size = new int2(width, height);
                    OnSize?.Invoke(this, _size);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnSize callback", e);
                }
            }
        );

        // A refresh request re-reads all cached state before handlers run.
        var refreshCallback = new GlfwWindowRefreshUnmanagedCallback(
            _ =>
            {
                try
                {
                    Refresh();
                    OnRefresh?.Invoke(this);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnRefresh callback", e);
                }
            }
        );

        var posCallback = new GlfwWindowPosUnmanagedCallback(
            (_, xPos, yPos) =>
            {
                try
                {
                    _position = new int2(xPos, yPos);
                    OnPosition?.Invoke(this, _position);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnPosition", e);
                }
            }
        );

        var maximizeCallback = new GlfwWindowMaximizeUnmanagedCallback(
            (_, maximizedEvent) =>
            {
                try
                {
                    // Any nonzero value counts as maximised. The raw int is also cast directly to
                    // the event enum.
                    _isMaximised = maximizedEvent is not 0;
                    OnMaximize?.Invoke(this, (GlfwMaximizeEvent)maximizedEvent);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnMaximize callback", e);
                }
            }
        );

        var iconifyCallback = new GlfwWindowIconifyUnmanagedCallback(
            (_, iconifiedEvent) =>
            {
                try
                {
                    _isIconified = iconifiedEvent is not 0;
                    OnIconify?.Invoke(this, (GlfwIconifyEvent)iconifiedEvent);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnIconify callback", e);
                }
            }
        );

        var focusCallback = new GlfwWindowFocusUnmanagedCallback(
            (_, focusEvent) =>
            {
                try
                {
                    _isFocused = focusEvent is not 0;
                    OnFocus?.Invoke(this, (GlfwFocusEvent)focusEvent);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnFocus callback", e);
                }
            }
        );

        var contentScaleCallback = new GlfwWindowContentScaleUnmanagedCallback(
            (_, xScale, yScale) =>
            {
                try
                {
                    _contentScale = new float2(xScale, yScale);
                    OnContentScale?.Invoke(this, _contentScale);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnContentScale callback", e);
                }
            }
        );

        var closeCallback = new GlfwWindowCloseUnmanagedCallback(
            _ =>
            {
                try
                {
                    // This only raises the flag. The window stays open until its owner acts on
                    // ShouldClose or disposes it.
                    _shouldClose = true;
                    OnClose?.Invoke(this);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnClose callback", e);
                }
            }
        );

        var scrollCallback = new GlfwScrollUnmanagedCallback(
            (_, xOffset, yOffset) =>
            {
                try
                {
                    OnScroll?.Invoke(this, new double2(xOffset, yOffset));
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnScroll callback", e);
                }
            }
        );

        var mouseButtonCallback = new GlfwMouseButtonUnmanagedCallback(
            (_, button, action, mods) =>
            {
                try
                {
                    OnMouseButton?.Invoke(
                        this,
                        (GlfwMouseButton)button,
                        (GlfwButtonAction)action,
                        (GlfwModifier)mods
                    );
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnMouseButton callback", e);
                }
            }
        );

        var keyCallback = new GlfwKeyUnmanagedCallback(
            (_, key, scanCode, action, mods) =>
            {
                try
                {
                    OnKey?.Invoke(
                        this,
                        (GlfwKey)key,
                        scanCode,
                        (GlfwKeyAction)action,
                        (GlfwModifier)mods
                    );
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnKey callback", e);
                }
            }
        );

        var framebufferSizeCallback = new GlfwFramebufferSizeUnmanagedCallback(
            (_, width, height) =>
            {
                try
                {
                    _framebufferSize = new int2(width, height);
                    OnFramebufferSize?.Invoke(this, _framebufferSize);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnFramebufferSize callback", e);
                }
            }
        );

        var cursorPosCallback = new GlfwCursorPosUnmanagedCallback(
            (_, xPos, yPos) =>
            {
                try
                {
                    _cursorPos = new double2(xPos, yPos);
                    OnCursorPos?.Invoke(this, _cursorPos);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnCursorPos callback", e);
                }
            }
        );

        var cursorEnterCallback = new GlfwCursorEnterUnmanagedCallback(
            (_, enteredEvent) =>
            {
                try
                {
                    OnCursorEnter?.Invoke(this, enteredEvent is not 0);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnCursorEnter callback", e);
                }
            }
        );

        var dropCallback = new GlfwDropUnmanagedCallback(
            (_, count, paths) =>
            {
                try
                {
                    // With no subscriber, the native path array is never read.
                    if (OnDrop is null)
                    {
                        return;
                    }

                    var arr = new string[count];
                    for (var i = 0; i < count; ++i)
                    {
                        // A null path entry becomes an empty string, so arr always holds count
                        // non-null strings.
                        arr[i] = Marshal.PtrToStringUTF8((nint)(*(paths + i))) ?? string.Empty;
                    }
                    OnDrop.Invoke(this, count, arr);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnDrop callback", e);
                }
            }
        );

        var charCallback = new GlfwCharUnmanagedCallback(
            (_, point) =>
            {
                try
                {
                    OnChar?.Invoke(this, point);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnChar callback", e);
                }
            }
        );

        var charModsCallback = new GlfwCharModsUnmanagedCallback(
            (_, point, mods) =>
            {
                try
                {
                    OnCharMods?.Invoke(this, point, (GlfwModifier)mods);
                }
                catch (Exception e)
                {
                    Glfw.ExceptionAggregator.Push("Error in Window.OnCharMods callback", e);
                }
            }
        );

        // The handles must exist before the Set...Callback calls below hand the delegates to
        // native code. Dispose frees every entry, so the order here carries no meaning.
        _callbackHandles =
        [
            GCHandle.Alloc(sizeCallback),
            GCHandle.Alloc(refreshCallback),
            GCHandle.Alloc(posCallback),
            GCHandle.Alloc(maximizeCallback),
            GCHandle.Alloc(iconifyCallback),
            GCHandle.Alloc(focusCallback),
            GCHandle.Alloc(contentScaleCallback),
            GCHandle.Alloc(closeCallback),
            GCHandle.Alloc(scrollCallback),
            GCHandle.Alloc(mouseButtonCallback),
            GCHandle.Alloc(keyCallback),
            GCHandle.Alloc(framebufferSizeCallback),
            GCHandle.Alloc(cursorPosCallback),
            GCHandle.Alloc(cursorEnterCallback),
            GCHandle.Alloc(dropCallback),
            GCHandle.Alloc(charCallback),
            GCHandle.Alloc(charModsCallback),
        ];

        Glfw.PInvoke.SetWindowSizeCallback(this, sizeCallback);
        Glfw.PInvoke.SetWindowRefreshCallback(this, refreshCallback);
        Glfw.PInvoke.SetWindowPosCallback(this, posCallback);
        Glfw.PInvoke.SetWindowMaximizeCallback(this, maximizeCallback);
        Glfw.PInvoke.SetWindowIconifyCallback(this, iconifyCallback);
        Glfw.PInvoke.SetWindowFocusCallback(this, focusCallback);
        Glfw.PInvoke.SetWindowContentScaleCallback(this, contentScaleCallback);
        Glfw.PInvoke.SetWindowCloseCallback(this, closeCallback);
        Glfw.PInvoke.SetScrollCallback(this, scrollCallback);
        Glfw.PInvoke.SetMouseButtonCallback(this, mouseButtonCallback);
        Glfw.PInvoke.SetKeyCallback(this, keyCallback);
        Glfw.PInvoke.SetFramebufferSizeCallback(this, framebufferSizeCallback);
        Glfw.PInvoke.SetCursorPosCallback(this, cursorPosCallback);
        Glfw.PInvoke.SetCursorEnterCallback(this, cursorEnterCallback);
        Glfw.PInvoke.SetDropCallback(this, dropCallback);
        Glfw.PInvoke.SetCharCallback(this, charCallback);
        Glfw.PInvoke.SetCharModsCallback(this, charModsCallback);

        // Runs after all callbacks are registered and overwrites any field a callback set during
        // registration with the current native values.
        Refresh();
    }

    /// <summary>
    /// The native handle.
    /// </summary>
    public unsafe nint NativeHandle => (nint)Pointer;

    /// <summary>
    /// The title.
    /// </summary>
    public string Title
    {
        get => _title;
        set
        {
            // The cache is read back from GLFW rather than copied from value.
            Glfw.PInvoke.SetWindowTitle(this, value);
            RefreshTitle();
        }
    }

    /// <summary>
    /// The position.
    /// </summary>
    public int2 Position
    {
        get => _position;
        set
        {
            // Compared against the cached position, which changes only through the position
            // callback or Refresh. This setter never writes _position.
            if (value == _position)
            {
                return;
            }

            Glfw.PInvoke.SetWindowPos(this, value.X, value.Y);
        }
    }

    /// <summary>
    /// The x position.
    /// </summary>
    public int X
    {
        get => _position.X;
        set => Position = new int2(value, Y);
    }

    /// <summary>
    /// The y position.
    /// </summary>
    public int Y
    {
        get => _position.Y;
        set => Position = new int2(X, value);
    }

    /// <summary>
    /// The size.
    /// </summary>
    public int2 Size
    {
        get => _size;
        set
        {
            // As with Position, the cache is not written here. It follows the size callback.
            if (value == _size)
            {
                return;
            }

            Glfw.PInvoke.SetWindowSize(this, value.X, value.Y);
        }
    }

    /// <summary>
    /// The width.
    /// </summary>
    public int Width
    {
        get => _size.X;
        set => Size = new int2(value, Height);
    }

    /// <summary>
    /// The height.
    /// </summary>
    public int Height
    {
        get => _size.Y;
        set => Size = new int2(Width, value);
    }

    /// <summary>
    /// The size of the framebuffer, in pixels.
    /// </summary>
    public int2 FramebufferSize => _framebufferSize;

    /// <summary>
    /// The window's aspect ratio.
    /// </summary>
    public float AspectRatio
    {
        // A zero framebuffer height yields 0 instead of dividing by zero. A 1920x1080 framebuffer
        // gives about 1.778.
        get => _framebufferSize.Y != 0 ? (float)_framebufferSize.X / _framebufferSize.Y : 0.0f;
        set
        {
            // The ratio is expressed over the current framebuffer height. A height of 1080 and a
            // value of 1.5 send 1620:1080. The product is truncated toward zero.
            var numerator = (int)(_framebufferSize.Y * value);
            var denominator = _framebufferSize.Y;
            Glfw.PInvoke.SetWindowAspectRatio(this, numerator, denominator);
        }
    }

    /// <summary>
    /// The content scale.
    /// </summary>
    public float2 ContentScale => _contentScale;

    /// <summary>
    /// The cursor position, relative to the window's content area.
    /// </summary>
    public double2 CursorPos
    {
        get => _cursorPos;
        set
        {
            if (value == _cursorPos)
            {
                return;
            }

            Glfw.PInvoke.SetCursorPos(this, value.X, value.Y);
        }
    }

    /// <summary>
    /// The cursor's horizontal position, relative to the window's content area.
    /// </summary>
    public double CursorX
    {
        get => _cursorPos.X;
        set => CursorPos = new double2(value, CursorY);
    }

    /// <summary>
    /// The cursor's vertical position, relative to the window's content area.
    /// </summary>
    public double CursorY
    {
        get => _cursorPos.Y;
        set => CursorPos = new double2(CursorX, value);
    }

    /// <summary>
    /// The opacity. 0 = fully transparent, 1 = fully opaque.
    /// </summary>
    public float Opacity
    {
        get => _opacity;
        set
        {
            // Changes smaller than 0.00001 are ignored. The cache is then read back, so it holds
            // the value GLFW reports.
            if (Math.Abs(value - _opacity) < 0.00001f)
            {
                return;
            }

            Glfw.PInvoke.SetWindowOpacity(this, value);
            RefreshOpacity();
        }
    }

    /// <summary>
    /// The associated monitor.
    /// </summary>
    public unsafe GlfwMonitor Monitor
    {
        get => _monitor;
        set
        {
            // Monitors are compared by native pointer.
            if (value.Pointer == _monitor.Pointer)
            {
                return;
            }

            // Null switches to windowed mode at the cached position and size. Any other monitor
            // switches to fullscreen at the cached size with no preferred refresh rate. _monitor
            // itself changes only in RefreshSize.
            if (value.IsNull())
            {
                SetWindowed(Position, Size);
            }
            else
            {
                SetFullscreen(value, Size, GlfwConstants.DontCare);
            }
        }
    }

    /// <summary>
    /// Determines whether the window is maximised.
    /// </summary>
    public bool IsMaximised => _isMaximised;

    /// <summary>
    /// Determines whether the window is iconified.
    /// </summary>
    public bool IsIconified => _isIconified;

    /// <summary>
    /// Determines whether the window is focused.
    /// </summary>
    public bool IsFocused => _isFocused;

    /// <summary>
    /// Determines whether the window is in fullscreen mode.
    /// </summary>
    public bool IsFullscreen => Monitor.IsNotNull();

    /// <summary>
    /// Determines whether the window is in windowed mode.
    /// </summary>
    public bool IsWindowed => !IsFullscreen;

    /// <summary>
    /// Determines whether the window should close.
    /// </summary>
    public bool ShouldClose
    {
        get => _shouldClose;
        set
        {
            if (value == _shouldClose)
            {
                return;
            }

            // The flag is read back from GLFW instead of trusting value.
            Glfw.PInvoke.SetWindowShouldClose(this, value ? 1 : 0);
            _shouldClose = Glfw.PInvoke.WindowShouldClose(this) is not 0;
        }
    }

    /// <summary>
    /// The user data pointer.
    /// </summary>
    public unsafe void* UserPointer
    {
        get => _userPointer;
        set
        {
            if (_userPointer == value)
            {
                return;
            }

            Glfw.PInvoke.SetWindowUserPointer(this, value);
            RefreshUserPointer();
        }
    }

    /// <summary>
    /// Determines whether the window is currently visible.
    /// </summary>
    public bool Visible
    {
        get => _isVisible;
        set
        {
            // Compared against the cache. After the call, the cache is re-read from the Visible
            // attribute.
            if (Visible == value)
            {
                return;
            }

            if (value)
            {
                Glfw.PInvoke.ShowWindow(this);
            }
            else
            {
                Glfw.PInvoke.HideWindow(this);
            }
            RefreshVisible();
        }
    }

    /// <inheritdoc/>
    public unsafe void Dispose()
    {
        // The native window is destroyed before the delegate handles are freed, so GLFW cannot
        // call a delegate after it becomes collectable. Afterwards Pointer is null, and the
        // marshaller passes a null handle for this object.
        if (Pointer != null)
        {
            Glfw.PInvoke.DestroyWindow(this);
            Pointer = null;
        }

        foreach (var handle in _callbackHandles)
        {
            if (handle.IsAllocated)
            {
                handle.Free();
            }
        }
    }

    /// <inheritdoc/>
    public unsafe bool IsNull() => Pointer == null;

    /// <summary>
    /// Sets the window icon.
    /// </summary>
    /// <param name="count">Amount of images to consider.</param>
    /// <param name="image">The image set that sets the icon.</param>
    public unsafe void SetIcon(int count, GlfwImage image)
    {
        Glfw.PInvoke.SetWindowIcon(this, Math.Min(count, 1), &image);
    }

    /// <summary>
    /// Sets the size limits.
    /// </summary>
    /// <param name="minSize">The minimum size.</param>
    /// <param name="maxSize">The maximum size.</param>
    public void SetSizeLimits(int2 minSize, int2 maxSize)
    {
        Glfw.PInvoke.SetWindowSizeLimits(this, minSize.X, minSize.Y, maxSize.X, maxSize.Y);
    }

    /// <summary>
    /// Gets the window size offsets for each window edge.
    /// </summary>
    /// <param name="left">The left edge offset.</param>
    /// <param name="top">The top edge offset.</param>
    /// <param name="right">The right edge offset.</param>
    /// <param name="bottom">The bottom edge offset.</param>
    public void GetWindowFrameSize(out int left, out int top, out int right, out int bottom)
    {
        Glfw.PInvoke.GetWindowFrameSize(this, out left, out top, out right, out bottom);
    }

    /// <summary>
    /// Iconifies the window, i.e., hide.
    /// </summary>
    public void Iconify()
    {
        Glfw.PInvoke.IconifyWindow(this);
    }

    /// <summary>
    /// Restores the window, i.e., bring it back to its state before iconification, i.e., show again.
    /// </summary>
    public void Restore()
    {
        Glfw.PInvoke.RestoreWindow(this);
    }

    /// <summary>
    /// Maximizes the window, restoring if it was iconified and bringing it to the front of the screen.
    /// </summary>
    public void Maximize()
    {
        Glfw.PInvoke.MaximizeWindow(this);
    }

    /// <summary>
    /// Brings the window to front of screen and sets input focus.
    /// </summary>
    public void Focus()
    {
        Glfw.PInvoke.FocusWindow(this);
    }

    /// <summary>
    /// Requests window attention.
    /// </summary>
    public void RequestAttention()
    {
        Glfw.PInvoke.RequestWindowAttention(this);
    }

    /// <summary>
    /// Sets the window as fullscreen.
    /// </summary>
    /// <param name="monitor">The target monitor.</param>
    /// <param name="size">The desired size.</param>
    /// <param name="refreshRate">The desired refresh rate.</param>
    /// <exception cref="ArgumentNullException">
    /// If <paramref name="monitor"/> is null.
    /// </exception>
    public void SetFullscreen(GlfwMonitor monitor, int2 size, int refreshRate)
    {
        if (monitor.IsNull())
        {
            throw new ArgumentNullException(nameof(monitor));
        }

        // Position 0,0 is a placeholder, because a fullscreen window is placed by its monitor.
        Glfw.PInvoke.SetWindowMonitor(this, monitor, 0, 0, size.X, size.Y, refreshRate);
    }

    /// <summary>
    /// Sets the window as windowed.
    /// </summary>
    /// <param name="pos">The desired position.</param>
    /// <param name="size">The desired size.</param>
    public void SetWindowed(int2 pos, int2 size)
    {
        // The default monitor leaves fullscreen. Refresh rate 0 is passed because it has no role
        // in windowed mode.
        Glfw.PInvoke.SetWindowMonitor(this, default, pos.X, pos.Y, size.X, size.Y, 0);
    }

    /// <summary>
    /// Gets the value of an attribute of the window or its OpenGL or OpenGL ES context.
    /// </summary>
    /// <param name="attribute">The attribute.</param>
    /// <returns>The attribute's value.</returns>
    public int GetAttribute(GlfwWindowAttribute attribute)
    {
        return Glfw.PInvoke.GetWindowAttrib(this, (int)attribute);
    }

    /// <summary>
    /// Gets the value of an attribute of the context.
    /// </summary>
    /// <param name="attribute">The attribute.</param>
    /// <returns>The attribute's value.</returns>
    public int GetAttribute(GlfwContextAttribute attribute)
    {
        return Glfw.PInvoke.GetWindowAttrib(this, (int)attribute);
    }

    /// <summary>
    /// Sets the value of an attribute of the window.
    /// </summary>
    /// <param name="attribute">The window attribute whose value to set.</param>
    /// <param name="value">The new value.</param>
    public void SetAttribute(GlfwWindowAttribute attribute, int value)
    {
        Glfw.PInvoke.SetWindowAttrib(this, (int)attribute, value);
    }

    /// <summary>
    /// Swaps the front and back buffers of the window.
    /// </summary>
    public void SwapBuffers()
    {
        Glfw.PInvoke.SwapBuffers(this);
    }

    /// <summary>
    /// Gets the value of an input option for the window.
    /// </summary>
    /// <param name="mode">The input mode.</param>
    /// <returns>The input mode's value.</returns>
    public int GetInputMode(GlfwInputMode mode)
    {
        return Glfw.PInvoke.GetInputMode(this, (int)mode);
    }

    /// <summary>
    /// Sets the value of an input option for the window.
    /// </summary>
    /// <param name="mode">The input mode.</param>
    /// <param name="value">The mode's value.</param>
    public void SetInputMode(GlfwInputMode mode, int value)
    {
        Glfw.PInvoke.SetInputMode(this, (int)mode, value);
    }

    /// <summary>
    /// Gets the state of a keyboard key for the window.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns>The key's state.</returns>
    public GlfwKeyAction GetKey(GlfwKey key)
    {
        return (GlfwKeyAction)Glfw.PInvoke.GetKey(this, (int)key);
    }

    /// <summary>
    /// Gets the state of a mouse button for the window.
    /// </summary>
    /// <param name="button">The button.</param>
    /// <returns>The button's state.</returns>
    public GlfwButtonAction GetMouseButton(GlfwMouseButton button)
    {
        return (GlfwButtonAction)Glfw.PInvoke.GetMouseButton(this, (int)button);
    }

    /// <summary>
    /// Sets the shape of the cursor, for the window.
    /// </summary>
    /// <param name="cursor">The desired cursor shape.</param>
    public void SetCursor(GlfwCursor cursor)
    {
        Glfw.PInvoke.SetCursor(this, cursor);
    }

    /// <summary>
    /// Makes the context of this window current.
    /// </summary>
    public void MakeContextCurrent()
    {
        Glfw.PInvoke.MakeContextCurrent(this);
    }

    /// <summary>
    /// Blocks further execution until the window is ready to be drawn to.
    /// Useful when restoring a minimized window for drawing.
    /// </summary>
    public void WaitForWindow()
    {
        // FramebufferSize is cached and changes only through the framebuffer size callback fired
        // inside WaitEvents. The loop therefore always blocks for at least one event and keeps
        // waiting while either dimension is zero or negative.
        int2 size;
        do
        {
            Glfw.PInvoke.WaitEvents();
            size = FramebufferSize;
        } while (size.X <= 0 || size.Y <= 0);
    }

    /// <summary>
    /// Centers the window to the specified monitor.
    /// </summary>
    /// <param name="monitor">The monitor to center to.</param>
    public void CenterToMonitor(GlfwMonitor monitor)
    {
        var monitorSize = monitor.Size;
        var monitorPosition = monitor.Position;

        // Integer division truncates. For a monitor at (1920, 0) sized 2560x1440 and an 800x600
        // window, the result is (2800, 420). A window larger than the monitor gets a negative
        // offset from the monitor origin.
        var x = monitorPosition.X + (monitorSize.X - Size.X) / 2;
        var y = monitorPosition.Y + (monitorSize.Y - Size.Y) / 2;
        Position = new int2(x, y);
    }

    /// <inheritdoc cref="GlfwWindowCloseCallback"/>
    public event GlfwWindowCloseCallback? OnClose;

    /// <inheritdoc cref="GlfwWindowContentScaleCallback"/>
    public event GlfwWindowContentScaleCallback? OnContentScale;

    /// <inheritdoc cref="GlfwWindowFocusCallback"/>
    public event GlfwWindowFocusCallback? OnFocus;

    /// <inheritdoc cref="GlfwWindowSizeCallback"/>
    public event GlfwWindowSizeCallback? OnSize;

    /// <inheritdoc cref="GlfwWindowIconifyCallback"/>
    public event GlfwWindowIconifyCallback? OnIconify;

    /// <inheritdoc cref="GlfwWindowMaximizeCallback"/>
    public event GlfwWindowMaximizeCallback? OnMaximize;

    /// <inheritdoc cref="GlfwWindowPosCallback"/>
    public event GlfwWindowPosCallback? OnPosition;

    /// <inheritdoc cref="GlfwWindowRefreshCallback"/>
    public event GlfwWindowRefreshCallback? OnRefresh;

    /// <inheritdoc cref="GlfwCharCallback"/>
    public event GlfwCharCallback? OnChar;

    /// <inheritdoc cref="GlfwCharModsCallback"/>
    public event GlfwCharModsCallback? OnCharMods;

    /// <inheritdoc cref="GlfwCursorEnterCallback"/>
    public event GlfwCursorEnterCallback? OnCursorEnter;

    /// <inheritdoc cref="GlfwCursorPosCallback"/>
    public event GlfwCursorPosCallback? OnCursorPos;

    /// <inheritdoc cref="GlfwDropCallback"/>
    public event GlfwDropCallback? OnDrop;

    /// <inheritdoc cref="GlfwFramebufferSizeCallback"/>
    public event GlfwFramebufferSizeCallback? OnFramebufferSize;

    /// <inheritdoc cref="GlfwKeyCallback"/>
    public event GlfwKeyCallback? OnKey;

    /// <inheritdoc cref="GlfwMouseButtonCallback"/>
    public event GlfwMouseButtonCallback? OnMouseButton;

    /// <inheritdoc cref="GlfwScrollCallback"/>
    public event GlfwScrollCallback? OnScroll;

    /// <summary>
    /// Each helper below queries GLFW directly and overwrites one group of cached fields.
    /// </summary>
    private void RefreshPosition()
    {
        Glfw.PInvoke.GetWindowPos(this, out var xpos, out var ypos);
        _position = new int2(xpos, ypos);
    }

    private void RefreshTitle()
    {
        _title = Glfw.PInvoke.GetWindowTitle(this);
    }

    private void RefreshSize()
    {
        // After construction this is the only place _monitor changes, so IsFullscreen follows the
        // last Refresh.
        _monitor = Glfw.PInvoke.GetWindowMonitor(this);

        Glfw.PInvoke.GetWindowSize(this, out var width, out var height);
        _size = new int2(width, height);

        Glfw.PInvoke.GetFramebufferSize(this, out var framebufferWidth, out var framebufferHeight);
        _framebufferSize = new int2(framebufferWidth, framebufferHeight);

        Glfw.PInvoke.GetWindowContentScale(this, out var xscale, out var yscale);
        _contentScale = new float2(xscale, yscale);
    }

    private void RefreshCursorPos()
    {
        Glfw.PInvoke.GetCursorPos(this, out var xpos, out var ypos);
        _cursorPos = new double2(xpos, ypos);
    }

    private void RefreshShouldClose()
    {
        _shouldClose = Glfw.PInvoke.WindowShouldClose(this) is 1;
    }

    private void RefreshVisible()
    {
        _isVisible = GetAttribute(GlfwWindowAttribute.Visible) is 1;
    }

    private void RefreshMaximised()
    {
        _isMaximised = GetAttribute(GlfwWindowAttribute.Maximized) is 1;
    }

    private void RefreshIconified()
    {
        _isIconified = GetAttribute(GlfwWindowAttribute.Iconified) is 1;
    }

    private void RefreshFocused()
    {
        _isFocused = GetAttribute(GlfwWindowAttribute.Focused) is 1;
    }

    private void RefreshOpacity()
    {
        _opacity = Glfw.PInvoke.GetWindowOpacity(this);
    }

    private unsafe void RefreshUserPointer()
    {
        _userPointer = Glfw.PInvoke.GetWindowUserPointer(this);
    }

    /// <summary>
    /// Refreshes all cached state.
    /// </summary>
    public void Refresh()
    {
        // Only cache fields are overwritten here. No events are raised.
        RefreshPosition();
        RefreshTitle();
        RefreshSize();
        RefreshCursorPos();
        RefreshShouldClose();
        RefreshVisible();
        RefreshMaximised();
        RefreshIconified();
        RefreshFocused();
        RefreshOpacity();
        RefreshUserPointer();
    }

    /// <summary>
    /// Window create info.
    /// </summary>
    public struct CreateInfo
    {
        /// <summary>
        /// Initial title.
        /// </summary>
        public required string Title;

        /// <summary>
        /// Initial size.
        /// </summary>
        public required int2 Size;

        /// <summary>
        /// Initial monitor.
        /// </summary>
        public GlfwMonitor Monitor;

        /// <summary>
        /// Shared window.
        /// </summary>
        public GlfwWindow? Share;
    }
}

/// <summary>
/// Used whenever a GlfwWindow appears as a P/Invoke argument.
/// </summary>
[CustomMarshaller(typeof(GlfwWindow), MarshalMode.ManagedToUnmanagedIn, typeof(GlfwWindowMarshaller))]
internal static class GlfwWindowMarshaller
{
    /// <summary>
    /// A null reference and a disposed window both become a null handle.
    /// </summary>
    internal static unsafe GlfwWindowHandle* ConvertToUnmanaged(GlfwWindow? managed) => managed is null ? null : managed.Pointer;
}
