using System.Runtime.InteropServices;

namespace Tests;

/// <summary>
/// The game's window under the tests' Xvfb display, reached through X11 as a player reaches it:
/// found among the top-level windows by its process, sent key, button and motion events, read back and closed.
/// </summary>
internal static class X11
{
    public const int KEY_PRESS = 2, KEY_RELEASE = 3, BUTTON_PRESS = 4, BUTTON_RELEASE = 5, MOTION_NOTIFY = 6;
    public const uint SHIFT_MASK = 1, CONTROL_MASK = 4, BUTTON1_MASK = 0x100, BUTTON3_MASK = 0x400;

    private static long _time = Environment.TickCount64;

    /// <summary>
    /// A window that closes between the tree's listing and a read of it (another test's game, or a
    /// GLFW window of this process) is an error X reports, by default by ending the process; here
    /// the read just fails.
    /// </summary>
    private delegate int XErrorHandler(nint display, nint error);
    private static readonly XErrorHandler IgnoreErrors = (_, _) => 0;

    static X11() => XSetErrorHandler(IgnoreErrors);

    /// <summary>
    /// The top-level window that carries the game process's id, or 0; windows of games that other
    /// tests ended may still stand.
    /// </summary>
    public static nint FindGameWindow(nint display, int processId)
    {
        var pidAtom = XInternAtom(display, "_NET_WM_PID", false);
        XQueryTree(display, XDefaultRootWindow(display), out _, out _, out var children, out var count);
        var found = (nint)0;
        for (var i = 0; i < count && found == 0; i++)
        {
            var child = Marshal.ReadIntPtr(children, i * IntPtr.Size);
            if (XGetWindowProperty(display, child, pidAtom, 0, 1, false, 0, out _, out _, out var items, out _, out var pid) == 0 && pid != 0)
            {
                if (items == 1 && Marshal.ReadInt64(pid) == processId) found = child;
                XFree(pid);
            }
        }
        if (children != 0) XFree(children);
        return found;
    }

    /// <summary>
    /// The 9×9 pixels at the centre all brighter than the dark sky (a channel above 24, over the faint glow the Milky Way and
    /// the bloom leave on it): no lone star is (nor the start vehicle in the map, a dot at most).
    /// </summary>
    public static bool CentreLit(nint display, nint window)
    {
        // Only a viewable window can be read; IsViewable is 2.
        if (XGetWindowAttributes(display, window, out var attributes) == 0 || attributes.MapState != 2) return false;
        var image = XGetImage(display, window, attributes.Width / 2 - 4, attributes.Height / 2 - 4, 9, 9, ~0UL, 2);
        if (image == 0) return false;
        var lit = true;
        for (var y = 0; y < 9 && lit; y++)
            for (var x = 0; x < 9 && lit; x++)
                lit = XGetPixel(image, x, y) is var pixel && ((pixel >> 16 & 255) > 24 || (pixel >> 8 & 255) > 24 || (pixel & 255) > 24);
        XDestroyImage(image);
        return lit;
    }

    /// <summary>
    /// One event with a rising time; once flushed, the pause passes (a second: a frame or more), so
    /// the game sees each step on its own.
    /// </summary>
    public static void Send(nint display, nint window, int type, uint detail, uint state, int x = 0, int y = 0, bool flush = true, int pause = 1000)
    {
        var e = new XInputEvent { Type = type, Window = window, Time = (nint)Interlocked.Increment(ref _time), X = x, Y = y, State = state, Detail = detail, SameScreen = 1 };
        XSendEvent(display, window, false, 0, ref e);
        if (!flush) return;
        XFlush(display);
        Thread.Sleep(pause);
    }

    /// <summary>A press and a release of the key, the modifier state held.</summary>
    public static void SendKey(nint display, nint window, string keysym, uint state)
    {
        Send(display, window, KEY_PRESS, Keycode(display, keysym), state);
        Send(display, window, KEY_RELEASE, Keycode(display, keysym), state);
    }

    public static uint Keycode(nint display, string keysym) => XKeysymToKeycode(display, XStringToKeysym(keysym));

    /// <summary>With the pointer off every window, the toggle key for the console.</summary>
    public static void ToggleConsole(nint display, nint window)
    {
        Send(display, window, MOTION_NOTIFY, 0, 0, 5000, 5000);
        SendKey(display, window, "grave", SHIFT_MASK);
    }

    /// <summary>
    /// As a user types into the console: a quick click, its press and release within one frame,
    /// activates the input line (at the bottom of the ImGui stand-in's 400×300 window at 60,60),
    /// then each key of the line in a frame of its own, and Return submits it.
    /// </summary>
    public static void TypeInConsole(nint display, nint window, string line)
    {
        Send(display, window, MOTION_NOTIFY, 0, 0, 150, 332);
        Send(display, window, BUTTON_PRESS, 1, 0, 150, 332, flush: false);
        Send(display, window, BUTTON_RELEASE, 1, BUTTON1_MASK, 150, 332);
        foreach (var key in line + "\n")
        {
            var keycode = Keycode(display, key switch { ' ' => "space", '\n' => "Return", _ => key.ToString() });
            Send(display, window, KEY_PRESS, keycode, 0, flush: false);
            Send(display, window, KEY_RELEASE, keycode, 0, pause: 500);
        }
    }

    /// <summary>XKeyEvent, XButtonEvent and XMotionEvent share this layout up to the key, button or hint.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    private struct XInputEvent
    {
        [FieldOffset(0)] public int Type;
        [FieldOffset(32)] public nint Window;
        [FieldOffset(56)] public nint Time;
        [FieldOffset(64)] public int X;
        [FieldOffset(68)] public int Y;
        [FieldOffset(80)] public uint State;
        [FieldOffset(84)] public uint Detail;
        [FieldOffset(88)] public int SameScreen;
    }

    [StructLayout(LayoutKind.Explicit, Size = 192)]
    public struct XClientMessageEvent
    {
        [FieldOffset(0)] public int Type;
        [FieldOffset(32)] public nint Window;
        [FieldOffset(40)] public nint MessageType;
        [FieldOffset(48)] public int Format;
        [FieldOffset(56)] public nint Data0;
    }

    [StructLayout(LayoutKind.Explicit, Size = 136)]
    public struct XWindowAttributes
    {
        [FieldOffset(8)] public int Width;
        [FieldOffset(12)] public int Height;
        [FieldOffset(92)] public int MapState;
    }

    private const string LIBRARY = "libX11.so.6";
    [DllImport(LIBRARY)] public static extern nint XOpenDisplay(nint name);
    [DllImport(LIBRARY)] private static extern nint XSetErrorHandler(XErrorHandler handler);
    [DllImport(LIBRARY)] public static extern int XCloseDisplay(nint display);
    [DllImport(LIBRARY)] private static extern nint XDefaultRootWindow(nint display);
    [DllImport(LIBRARY)] private static extern int XQueryTree(nint display, nint window, out nint root, out nint parent, out nint children, out int count);
    [DllImport(LIBRARY)] private static extern int XGetWindowProperty(nint display, nint window, nint property, long offset, long length, bool delete, nint type, out nint actualType, out int actualFormat, out ulong items, out ulong bytesAfter, out nint data);
    [DllImport(LIBRARY)] private static extern int XFree(nint data);
    [DllImport(LIBRARY)] public static extern nint XInternAtom(nint display, string name, bool onlyIfExists);
    [DllImport(LIBRARY)] private static extern nint XStringToKeysym(string name);
    [DllImport(LIBRARY)] private static extern byte XKeysymToKeycode(nint display, nint keysym);
    [DllImport(LIBRARY)] private static extern int XSendEvent(nint display, nint window, bool propagate, long eventMask, ref XInputEvent e);
    [DllImport(LIBRARY)] public static extern int XSendEvent(nint display, nint window, bool propagate, long eventMask, ref XClientMessageEvent e);
    [DllImport(LIBRARY)] public static extern int XFlush(nint display);
    [DllImport(LIBRARY)] public static extern int XGetWindowAttributes(nint display, nint window, out XWindowAttributes attributes);
    [DllImport(LIBRARY)] public static extern nint XGetImage(nint display, nint window, int x, int y, int width, int height, ulong planeMask, int format);
    [DllImport(LIBRARY)] public static extern ulong XGetPixel(nint image, int x, int y);
    [DllImport(LIBRARY)] public static extern int XDestroyImage(nint image);
}
