using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Ellatix.Core.Logging;
using Ellatix.Logging;
using CommunityToolkit.HighPerformance;

namespace Ellatix.GlfwApi;

// ReSharper disable InconsistentNaming
/// <summary>
/// A C# wrapper around GLFW, aiming to match the original API as closely as possible.
/// </summary>
/// <see href="https://www.glfw.org/">glfw.org</see>
public static partial class Glfw
{
    private const string Dll = "glfw";
    
    /// <summary>
    /// The log category for GLFW.
    /// </summary>
    public static readonly LogCategory Log = LogCategory.Make(nameof(Glfw));
    
    /// <summary>
    /// Get exceptions that occurred in GLFW callbacks.
    /// </summary>
    internal static readonly ExceptionAggregator ExceptionAggregator = new ExceptionAggregator();
    
    /// <summary>
    /// The current GLFW context.
    /// </summary>
    public static unsafe nint GetCurrentContext()
    {
        return (nint)PInvoke.GetCurrentContext();
    }
    
    /// <param name="interval">The minimum number of screen updates to wait for until the buffers are swapped by
    /// glfwSwapBuffers</param>
    /// <inheritdoc cref="PInvoke.SwapInterval"/>
    public static void SwapInterval(int interval) => PInvoke.SwapInterval(interval);

    /// <inheritdoc cref="PInvoke.ExtensionSupported"/>
    public static bool ExtensionSupported(string extension) => PInvoke.ExtensionSupported(extension) == 1;
    
    /// <inheritdoc cref="PInvoke.GetProcAddress(byte*)"/>
    public static unsafe nint GetProcAddress(ReadOnlySpan<byte> procName)
    {
        // Only a pointer is passed, so the native side reads up to a NUL byte. The span must
        // contain that terminator. An empty span pins to a null pointer.
        fixed (byte* procPtr = &procName.GetPinnableReference())
            return PInvoke.GetProcAddress(procPtr);
    }

    /// <summary>
    /// Creates a new custom cursor image that can be set for a window with <see cref="GlfwWindow.Cursor"/>.
    /// </summary>
    public static unsafe GlfwCursor CreateCursor(in GlfwCursor.CreateInfo info)
    {
        // The image is pinned only for the duration of the native call.
        fixed (GlfwImage* pImage = &info.Image)
        {
            return PInvoke.CreateCursor(pImage, info.Hot.X, info.Hot.Y);
        }
    }
    
    /// <summary>
    /// Creates a cursor with a standard shape that can be set for a window with <see cref="GlfwWindow.Cursor"/>.
    /// </summary>
    /// <inheritdoc cref="PInvoke.CreateStandardCursor"/>
    public static GlfwCursor CreateCursor(GlfwStandardCursor shape) => PInvoke.CreateStandardCursor((int) shape);
    
    /// <summary>
    /// Whether <see cref="Init"/> has been called, and <see cref="Terminate"/> has not been called after it.
    /// </summary>
    internal static bool Initialized { get; private set; }
    
    /// <summary>
    /// Runs once before any member is used, so the native library is loaded and the error callback
    /// is set before any other GLFW call can be made.
    /// </summary>
    static unsafe Glfw()
    {
        // On Windows the file is named "glfw3", elsewhere "glfw". The assembly's own directory is
        // searched first; then the system's libglfw.so.3, the only name Debian's libglfw3 ships.
        if (!NativeLibrary.TryLoad(OperatingSystem.IsWindows() ? "glfw3" : Dll, typeof(Glfw).Assembly, DllImportSearchPath.AssemblyDirectory, out var glfwNative))
            glfwNative = NativeLibrary.Load("libglfw.so.3");
        HasGetWindowTitle = NativeLibrary.TryGetExport(glfwNative, "glfwGetWindowTitle", out _);
        
        // The library name is ignored, so every DllImport in this assembly resolves to this
        // already loaded handle.
        NativeLibrary.SetDllImportResolver(typeof(Glfw).Assembly, (libraryName, _, _) =>
        {
            return glfwNative;
        });
        MonitorUnmanagedCallback = (monitor, eventType) =>
        {
            // Exceptions must not unwind into native code. They are stored and surfaced later by
            // ExceptionAggregator.CheckExceptions.
            try
            {
                MonitorCallback?.Invoke(new GlfwMonitor(monitor), (GlfwMonitorEvent) eventType);
            }
            catch (Exception e)
            {
                ExceptionAggregator.Push($"An exception occurred in the monitor callback.", e);
            }
        };
        JoystickUnmanagedCallback = (joystick, eventType) =>
        {
            // Same rule as the monitor callback: no exception may leave this delegate.
            try
            {
                JoystickCallback?.Invoke(joystick, (GlfwJoystickEvent) eventType);
            }
            catch (Exception e)
            {
                ExceptionAggregator.Push("An exception occurred in the joystick callback.", e);
            }
        };
        GlfwErrorUnmanagedCallback errorCallback = (error, description) =>
        {
            // Same rule: no exception may leave this delegate.
            try
            {
                // The native description is converted only when a handler is attached.
                if (ErrorCallback != null)
                {
                    // The description is a NUL-terminated UTF-8 C string owned by GLFW.
                    var str = Marshal.PtrToStringUTF8((nint) description);

                    // A null description reaches handlers as an empty string, never as null.
                    ErrorCallback.Invoke((GlfwErrorCode) error, str ?? String.Empty);
                }
            }
            catch (Exception e)
            {
                ExceptionAggregator.Push("An exception occurred in the error callback.", e);
            }
        };
        
        // Native code holds only function pointers to these delegates. The handles keep them from
        // being collected. errorCallback is a local, so its handle is the only thing keeping it
        // alive.
        _unmanagedCallbacks =
        [
            GCHandle.Alloc(MonitorUnmanagedCallback),
            GCHandle.Alloc(JoystickUnmanagedCallback),
            GCHandle.Alloc(errorCallback),
        ];

        // Set before Init so that errors raised during Init itself are also reported.
        PInvoke.SetErrorCallback(errorCallback);
    }

    private static readonly GlfwMonitorUnmanagedCallback MonitorUnmanagedCallback;

    private static readonly GlfwJoystickUnmanagedCallback JoystickUnmanagedCallback;

    private static GCHandle[] _unmanagedCallbacks;

    /// <summary>
    /// Called in the event that an error is reported by GLFW.
    /// </summary>
    public static event GlfwErrorCallback? ErrorCallback;
    
    // ---------
    // Init
    // ---------
    
    
    /// <summary>
    /// This function initializes the GLFW library.
    /// </summary>
    /// <returns>Whether initialization was successful.</returns>
    /// <inheritdoc cref="PInvoke.Init"/>
    public static bool Init()
    {
        // Repeated calls return true without initializing GLFW again.
        if (Initialized) return true;
        
        // The native call returns 1 on success. Any other value leaves Initialized false.
        Initialized = PInvoke.Init() == 1;
        
        if (Initialized)
        {
            // Registered only after a successful Init, and again on each later successful Init
            // after a Terminate.
            PInvoke.SetMonitorCallback(MonitorUnmanagedCallback);
            PInvoke.SetJoystickCallback(JoystickUnmanagedCallback);
        }
        
        return Initialized;
    }

    /// <summary>
    /// Terminates the GLFW library.
    /// </summary>
    /// <inheritdoc cref="PInvoke.Terminate"/>
    public static void Terminate()
    {
        // Does nothing unless Init has succeeded, so repeated calls are harmless.
        if (!Initialized) return;
        
        PInvoke.Terminate();
        Initialized = false;
    }

    /// <summary>
    /// Sets the specified init hint to the desired value.
    /// </summary>
    /// <param name="hint">The init hint to set.</param>
    /// <param name="value">The new value of the init hint.</param>
    /// <inheritdoc cref="PInvoke.InitHint"/>
    public static void SetInitHint(GlfwInitHint hint, int value) => PInvoke.InitHint((int) hint, value);
    
    /// <summary>
    /// Returns the version of the GLFW library as a string.
    /// </summary>
    /// <inheritdoc cref="PInvoke.GetVersionString"/>
    public static string VersionString => PInvoke.GetVersionString();

    /// <summary>
    /// The version of GLFW.
    /// </summary>
    public static VersionInfo Version
    {
        get
        {
            // GLFW fills all three parts through out parameters. No call to Init is needed for
            // this.
            PInvoke.GetVersion(out int maj, out int min, out int rev);
            return new VersionInfo { Major = maj, Minor = min, Revision = rev };
        }
    }

    /// <inheritdoc cref="PInvoke.GetError"/>
    public static GlfwErrorCode GetError(out string? description)
    {
        return (GlfwErrorCode) PInvoke.GetError(out description);
    }

    // ---------
    // Input Handling 
    // ---------

    /// <summary>
    /// Called in the event that a joystick is connected or disconnected.
    /// </summary>
    public static event GlfwJoystickCallback? JoystickCallback;
    
    /// <summary>
    /// This function returns whether raw mouse motion is supported on the current system.
    /// </summary>
    /// <inheritdoc cref="PInvoke.RawMouseMotionSupported"/>
    public static bool RawMotionSupported() => PInvoke.RawMouseMotionSupported() == 1;

    /// <inheritdoc cref="PInvoke.GetKeyName"/>
    public static string? GetKeyName(GlfwKey key, int scanCode) => PInvoke.GetKeyName((int) key, scanCode);

    /// <inheritdoc cref="PInvoke.GetKeyScanCode"/>
    public static int GetKeyScanCode(int key) => PInvoke.GetKeyScanCode(key);

    /// <inheritdoc cref="PInvoke.JoystickPresent"/>
    public static bool JoystickPresent(int joystickId) => PInvoke.JoystickPresent(joystickId) == 1;

    /// <inheritdoc cref="PInvoke.GetJoystickAxes"/>
    public static unsafe ReadOnlySpan<float> GetJoystickAxes(int joystickId)
    {
        // Gets a pointer and count from GLFW.
        var ptr = PInvoke.GetJoystickAxes(joystickId, out var count);
        // The span views native memory owned by GLFW, not a copy. A null pointer with a count of 0
        // gives an empty span.
        return new ReadOnlySpan<float>(ptr, count);
    }

    /// <inheritdoc cref="PInvoke.GetJoystickButtons"/>
    public static unsafe ReadOnlySpan<byte> GetJoystickButtons(int joystickId)
    {
        var ptr = PInvoke.GetJoystickButtons(joystickId, out var count);
        // Like the axes, this is a view over GLFW's memory and not a copy.
        return new ReadOnlySpan<byte>(ptr, count);
    }

    /// <inheritdoc cref="PInvoke.GetJoystickHats"/>
    public static unsafe ReadOnlySpan<GlfwJoystickHat> GetJoystickHats(int joystickId)
    {
        var ptr = PInvoke.GetJoystickHats(joystickId, out var count);
        // Hats come as one byte each. Cast reinterprets them, so the element count matches only
        // while GlfwJoystickHat is one byte in size.
        return new ReadOnlySpan<byte>(ptr, count).Cast<byte, GlfwJoystickHat>();
    }

    /// <inheritdoc cref="PInvoke.GetJoystickName"/>
    public static string? GetJoystickName(int joystickId) => PInvoke.GetJoystickName(joystickId);

    /// <inheritdoc cref="PInvoke.GetJoystickGuid"/>
    public static string? GetJoystickGuid(int joystickId) => PInvoke.GetJoystickGuid(joystickId);
    
    /// <inheritdoc cref="PInvoke.SetJoystickUserPointer"/>
    public static unsafe void SetJoystickUserPointer(int joystickId, void* handle) => PInvoke.SetJoystickUserPointer(joystickId, handle);
    
    /// <inheritdoc cref="PInvoke.GetJoystickUserPointer"/>
    public static unsafe void* GetJoystickUserPointer(int joystickId) => PInvoke.GetJoystickUserPointer(joystickId);

    /// <inheritdoc cref="PInvoke.JoystickIsGamepad"/>
    public static bool JoystickIsGamepad(int joystickId) => PInvoke.JoystickIsGamepad(joystickId) == 1;

    /// <inheritdoc cref="PInvoke.UpdateGamepadMappings"/>
    public static unsafe bool UpdateGamepadMappings(string mappings) => PInvoke.UpdateGamepadMappings(mappings) == 1;
    
    /// <inheritdoc cref="PInvoke.GetGamepadName"/>
    public static unsafe string? GetGamepadName(int gamepadId) => PInvoke.GetGamepadName(gamepadId);

    /// <inheritdoc cref="PInvoke.GetGamepadState"/>
    public static unsafe bool GetGamepadState(int gamepadId, out GlfwGamepadState state)
    {
        state = new();
        return PInvoke.GetGamepadState(gamepadId, out state) == 1;
    }
    
    // ---------
    // Clipboard Handling
    // ---------

    /// <inheritdoc cref="PInvoke.SetClipboardString"/>
    public static unsafe void SetClipboard(string @string) => PInvoke.SetClipboardString(null, @string);
    
    /// <inheritdoc cref="PInvoke.GetClipboardString"/>
    public static unsafe string? Clipboard
    {
        // No window is passed. The clipboard is read and written system-wide.
        get => PInvoke.GetClipboardString(null);
        set => PInvoke.SetClipboardString(null, value);
    }
    
    // ---------
    // Time Input
    // ---------
    
    /// <summary>
    /// The time since GLFW was initialized or set.
    /// </summary>
    public static double Time
    {
        get => PInvoke.GetTime();
        set => PInvoke.SetTime(value);
    }
    
    /// <inheritdoc cref="PInvoke.SetTime"/>
    public static void SetTime(double time) => PInvoke.SetTime(time);
    
    /// <inheritdoc cref="PInvoke.GetTimerValue"/>
    public static ulong GetTimerValue() => PInvoke.GetTimerValue();
    
    /// <inheritdoc cref="PInvoke.GetTimerFrequency"/>
    public static ulong GetTimerFrequency() => PInvoke.GetTimerFrequency();
    
    // ---------
    // Monitor Handling
    // ---------

    /// <summary>
    /// Called in the event that a monitor is connected or disconnected.
    /// </summary>
    public static event GlfwMonitorCallback? MonitorCallback;

    /// <inheritdoc cref="PInvoke.GetMonitors"/>
    public static unsafe Span<GlfwMonitor> GetMonitors()
    {
        var ptr = PInvoke.GetMonitors(out int count);
        // A view over GLFW's monitor array, not a copy. Writes through this Span go to that native
        // memory.
        return new Span<GlfwMonitor>(ptr, count);
    }
    
    /// <inheritdoc cref="PInvoke.GetPrimaryMonitor"/>
    public static GlfwMonitor PrimaryMonitor => PInvoke.GetPrimaryMonitor();
    
    /// <inheritdoc cref="PInvoke.GetPlatform"/>
    public static GlfwPlatform GetPlatform() => (GlfwPlatform) PInvoke.GetPlatform();
    
    /// <inheritdoc cref="PInvoke.PlatformSupported"/>
    public static bool IsPlatformSupported(GlfwPlatform platform) => PInvoke.PlatformSupported((int) platform) == 1;

    // ---------
    // Vulkan Support 
    // ---------
    
    /// <inheritdoc cref="PInvoke.VulkanSupported"/>
    public static bool VulkanSupported() => PInvoke.VulkanSupported() == 1;
    
    /// <inheritdoc cref="PInvoke.GetRequiredInstanceExtensions"/>
    public static unsafe byte** GetRequiredInstanceExtensions(out uint count) => PInvoke.GetRequiredInstanceExtensions(out count);
    
    /// <inheritdoc cref="PInvoke.GetInstanceProcAddress"/>
    public static unsafe nint GetInstanceProcAddress(void* instance, string procName) => PInvoke.GetInstanceProcAddress(instance, procName);
    
    /// <inheritdoc cref="PInvoke.GetPhysicalDevicePresentationSupport"/>
    public static unsafe bool GetPhysicalDevicePresentationSupport(void* instance, void* physicalDevice, int queueFamilyIndex) 
        => PInvoke.GetPhysicalDevicePresentationSupport(instance, physicalDevice, (uint)queueFamilyIndex) == 1;
    
    /// <inheritdoc cref="PInvoke.CreateWindowSurface"/>
    public static unsafe int CreateWindowSurface(long instance, GlfwWindow window, out long surface)
    {
        // The out parameter is pinned so native code can write the surface handle into it
        // directly.
        fixed (long* pSurface = &surface)
            return PInvoke.CreateWindowSurface(instance, window, null, pSurface);
    }
    
    // ---------
    // Window
    // ---------
    
    /// <inheritdoc cref="PInvoke.DefaultWindowHints"/>
    public static void DefaultWindowHints() => PInvoke.DefaultWindowHints();

    /// <inheritdoc cref="PInvoke.WindowHint"/>
    public static void WindowHint(GlfwWindowHint hint, int value) => PInvoke.WindowHint((int) hint, value);
    
    /// <inheritdoc cref="PInvoke.WindowHintString"/>
    public static void WindowHint(GlfwWindowHint hint, string value) => PInvoke.WindowHintString((int) hint, value);
    
    /// <summary>
    /// Creates a new GLFW window.
    /// </summary>
    public static GlfwWindow CreateWindow(in GlfwWindow.CreateInfo info)
    {
        return new GlfwWindow(info);
    }

    // ---------
    // Event Processing
    // ---------

    /// <inheritdoc cref="PInvoke.PollEvents"/>
    public static void PollEvents()
    {
        PInvoke.PollEvents();
        
        // Exceptions from callbacks that ran inside this poll are surfaced here, on the thread
        // that called PollEvents.
        ExceptionAggregator.CheckExceptions();
    }
    
    /// <inheritdoc cref="PInvoke.WaitEvents"/>
    public static void WaitEvents()
    {
        PInvoke.WaitEvents();
        ExceptionAggregator.CheckExceptions();
    }

    /// <inheritdoc cref="PInvoke.WaitEventsTimeout"/>
    public static void WaitEventsTimeout(double timeout)
    {
        PInvoke.WaitEventsTimeout(timeout);
        ExceptionAggregator.CheckExceptions();
    }

    /// <inheritdoc cref="PInvoke.PostEmptyEvent"/>
    public static void PostEmptyEvent() => PInvoke.PostEmptyEvent();
}
