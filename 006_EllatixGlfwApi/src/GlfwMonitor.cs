using Ellatix.Numerics;

namespace Ellatix.GlfwApi;

/// <summary>
/// A GLFW monitor handle. The default value is the null monitor, which stands for windowed mode.
/// </summary>
public readonly unsafe struct GlfwMonitor : INullable
{
    internal readonly void* Pointer;

    public GlfwMonitor(void* pointer) => Pointer = pointer;

    /// <summary>The native handle.</summary>
    public nint NativeHandle => (nint)Pointer;

    public bool IsNull() => Pointer == null;

    public bool IsNotNull() => Pointer != null;

    /// <summary>The position of the monitor's viewport on the virtual screen.</summary>
    public int2 Position
    {
        get
        {
            Glfw.PInvoke.GetMonitorPos(this, out var x, out var y);
            return new int2(x, y);
        }
    }

    /// <summary>The size of the current video mode, in screen coordinates.</summary>
    public int2 Size
    {
        get
        {
            var mode = VideoMode;
            return new int2(mode.Width, mode.Height);
        }
    }

    /// <summary>The current video mode; all zero when GLFW reports none.</summary>
    public GlfwVidMode VideoMode
    {
        get
        {
            var mode = Glfw.PInvoke.GetVideoMode(this);
            return mode == null ? default : *mode;
        }
    }

    /// <summary>Every video mode the monitor supports, a view over GLFW's array.</summary>
    public ReadOnlySpan<GlfwVidMode> VideoModes
    {
        get
        {
            var modes = Glfw.PInvoke.GetVideoModes(this, out var count);
            return new ReadOnlySpan<GlfwVidMode>(modes, count);
        }
    }

    public float2 ContentScale
    {
        get
        {
            Glfw.PInvoke.GetMonitorContentScale(this, out var x, out var y);
            return new float2(x, y);
        }
    }

    /// <summary>The area of the monitor not taken by task bars or menu bars.</summary>
    public void GetMonitorWorkArea(out int2 position, out int2 size)
    {
        Glfw.PInvoke.GetMonitorWorkArea(this, out var x, out var y, out var width, out var height);
        position = new int2(x, y);
        size = new int2(width, height);
    }
}
