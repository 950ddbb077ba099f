/*
 * Base class for ImGui tool windows whose body a subclass draws in DrawContent, with a menu bar,
 * autohide, a detached or topmost viewport and an optional locked aspect ratio. OnDrawUi runs each
 * frame and takes one of two paths: plain ImGui Begin/End chrome, or ConsoleStyle chrome when
 * UseConsoleChrome is set and _noChrome is not. Both paths read the hover and focus state saved on
 * the previous frame and save fresh values after the content is drawn. The constructor and the
 * aspect-ratio size callback both write _initialSize with the chrome height added. Static windows
 * are collected in a shared list and drawn by DrawAllStaticWindows.
 */
using System;
using System.Collections.Generic;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.Pointers;

namespace DORDEREN;

public abstract unsafe class ImGuiWindow : IDisposable
{
    private const string DEFAULT_WINDOW_TITLE = "Window";
    private const float AUTOHIDE_ALPHA = 0.5f;
    private const float ASPECT_CONSTRAINT_MIN_DIMENSION = 128f;
    private const float ASPECT_CONSTRAINT_MAX_DIMENSION = 4096f;
    /// <summary>
    /// Shared by all instances; entries come from IStaticWindow constructors and
    /// RegisterStaticWindow, duplicates aren't checked, and nothing in this class removes entries.
    /// </summary>
    private static List<IStaticWindow> _staticWindows = [];
    /// <summary>
    /// Gives each instance a distinct _instanceId, which keys its console window ID.
    /// </summary>
    private static int _nextInstanceId;
    private static int _nextWindowId = 1;
    private readonly int _instanceId;
    private string _debugName;
    private string _windowTitle;
    /// <summary>
    /// Visible name for the console chrome; _windowTitle carries the same name plus the '###' ID
    /// suffix for the plain path.
    /// </summary>
    private string _displayTitle = DEFAULT_WINDOW_TITLE;
    private string _consoleWindowId;

    /// <summary>
    /// Bound by ref to the window's close button, so closing the window clears it.
    /// </summary>
    protected bool _show;
    protected string ConsoleSignature = "";

    protected bool UseConsoleChrome;
    protected float2 _initialPosition;
    protected float2 _initialSize;
    private readonly bool _lockedAspectRatio;
    private readonly float _aspectRatio;
    /// <summary>
    /// Toolbar, titlebar and footer band height last computed by OnDrawUiConsole; it stays zero
    /// until that method has run once.
    /// </summary>
    private float _consoleChromeExtraHeight;

    public bool Autohide = false;
    public bool PinToWindow = true;
    public bool AlwaysOnTop = true;

    protected bool _noFocusOnAppearing = false;
    protected bool _noChrome = false;
    protected bool _noMove = false;
    protected bool _noResize = false;
    protected bool _scrollbar = true;

    /// <summary>
    /// These three flags hold the previous frame's state: hover and focus are written after
    /// DrawContent and read at the start of the next draw, so autohide reacts one frame late.
    /// </summary>
    bool _hovered = false;
    bool _focused = false;
    bool _autoHidden = false;

    /// <summary>
    /// Non-null only when the aspect ratio is locked; it is passed to ImGui as the size callback
    /// every frame.
    /// </summary>
    protected ImGuiSizeCallback _aspectRatioConstraint;

    protected ImGuiWindow(float2 initialSize, bool lockAspectRatio = false, bool show = true)
    {
        _instanceId = _nextInstanceId++;
        _debugName = GetDebugName();
        _windowTitle = GetWindowTitle();

        // UseConsoleChrome still has its default of false while this base constructor runs,
        // because derived constructor bodies haven't executed yet, so the chrome added below is
        // the plain ImGui estimate.
        _initialSize = initialSize;
        // The ratio is taken before chrome is added; 640x360 gives about 1.778. A zero height
        // gives an infinite or NaN ratio.
        _aspectRatio = _initialSize.X / _initialSize.Y;
        _show = show;

        // Fold in any platform chrome (title bar + footer + toolbar) so the stored size
        // matches what ImGui will actually render. Subsequent recomputes (in the
        // aspect-ratio callback and at draw time) re-add it, since _initialSize is mutated
        // to declare a desired distance between mouse window corners rather than the final window size.
        _initialSize.Y += ComputeChromeExtraHeight();

        // offsetId lies in 0..4, so the window moves 0 to 40 scaled pixels right and down from
        // centered. With scale 1 and offsetId 1 it sits 10px off. Centering uses the initialSize
        // parameter, without the chrome.
        int offsetId = _nextWindowId % 5;
        float2 center = ImGui.GetMainViewport().GetCenter();
        float2 positionCentered = center - initialSize * 0.5f;
        _initialPosition = positionCentered + new float2(10) * ImGuiHelper.InterfaceScale * offsetId;

        if (lockAspectRatio)
            _aspectRatioConstraint = OnSizeLockAspectRatio;
        _lockedAspectRatio = lockAspectRatio;

        // A subclass that implements IStaticWindow registers itself here, so also passing it to
        // RegisterStaticWindow would list it twice and draw it twice.
        if (this is IStaticWindow staticWindow)
        {
            _staticWindows.Add(staticWindow);
        }
    }

    public static void RegisterStaticWindow(IStaticWindow window)
    {
        _staticWindows.Add(window);
    }

    private string GetDebugName() => GetType().FullName + "_" + _debugName;

    private string GetWindowTitle() => DEFAULT_WINDOW_TITLE + "###" + _debugName;

    public static void DrawAllStaticWindows(Viewport viewport)
    {
        // Iterates backwards by index, so the last registered window is submitted first, and
        // entries appended during drawing are not visited until the next call.
        for (var i = _staticWindows.Count - 1; i >= 0; i--)
        {
            IStaticWindow window = _staticWindows[i];
            if (window.IsShown)
            {
                window.OnDrawUi(viewport);
            }
        }
    }

    /// <summary>
    /// Only the visible part before '###' changes while the ID after it stays the same, so ImGui
    /// keeps the window's position, size and state.
    /// </summary>
    public void SetWindowTitle(string name)
    {
        _displayTitle = name;
        _windowTitle = name + "###" + _debugName;
    }

    /// <summary>
    /// Size callback ImGui calls while resizing under the constraints set in the draw paths; it
    /// forces the locked ratio and records the result in _initialSize.
    /// </summary>
    protected void OnSizeLockAspectRatio(ImGuiSizeCallbackData* data)
    {
        if (!_lockedAspectRatio)
        {
            return;
        }

        // DesiredSize is the whole window size ImGui proposes, so it is compared with the
        // chrome-inclusive size stored by the previous call.
        float2 newSize = new(data->DesiredSize.X, data->DesiredSize.Y);

        // avoid continuous callback
        if (_initialSize == newSize)
        {
            return;
        }

        // if changing in x, change y
        // else, change x
        if (newSize.X > newSize.Y)
            newSize.Y = newSize.X / _aspectRatio;
        else
            newSize.X = newSize.Y * _aspectRatio;

        // Re-add the console chrome height: aspect math is computed against the
        // content viewport (without chrome), but the size we return / store must include
        // the chrome so ImGui renders the content area at exactly the locked ratio.
        newSize.Y += ComputeChromeExtraHeight();

        // With ratio 1.778 and chrome 56, a drag to 800x500 has X > Y, so Y becomes 450 and then
        // 506; a drag to 400x500 sets X to about 889 and Y to 556. Storing the result makes the
        // next identical request return early.
        data->DesiredSize = newSize;
        _initialSize = newSize;
    }

    /// <summary>Extra vertical space around the console toolbar line, scaled by the interface scale.</summary>
    private static float ConsoleToolbarVerticalSlackPx => 4f * GameSettings.GetInterfaceScale();

    /// <summary>
    /// Extra vertical space the window chrome adds on top of the content viewport:
    /// the cached console band height when console chrome is used, otherwise the
    /// padding, border, title bar and status bar of the vanilla ImGui chrome.
    /// </summary>
    private float ComputeChromeExtraHeight()
    {
        // Returns 0 until OnDrawUiConsole has run once, since the cache starts at its default.
        if (UseConsoleChrome)
            // OnDrawConsole caches the authored full band height so the aspect callback stays aligned during drag until body is drawn.
            return _consoleChromeExtraHeight;

        ImGuiStylePtr style = ImGui.GetStyle();
        // For example, padding 8, border 1 and frame height 19 give 16 + 2 + 19 + 19 = 56.
        float extra = style.WindowPadding.Y * 2 + style.WindowBorderSize * 2;
        extra += ImGui.GetFrameHeight();
        extra += ImGui.GetFrameHeight(); // status bar ("rough")
        return extra;
    }

    public void OnDrawUi(Viewport viewport)
    {
        // Console chrome is skipped when _noChrome is set, so chromeless windows always take the
        // plain path below.
        if (UseConsoleChrome && !_noChrome)
        {
            OnDrawUiConsole(viewport);
            return;
        }

        // NoSavedSettings keeps ImGui from loading or saving ini placement, so the Once conditions
        // below decide the first position and size.
        var windowFlags = ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoCollapse;
        if (_noChrome)
        {
            windowFlags |= ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoBackground;
        }
        else
        {
            windowFlags |= ImGuiWindowFlags.MenuBar;
        }

        if (!_scrollbar)
            windowFlags |= ImGuiWindowFlags.NoScrollbar;
        if (_noFocusOnAppearing)
            windowFlags |= ImGuiWindowFlags.NoFocusOnAppearing;
        if (_noMove)
            windowFlags |= ImGuiWindowFlags.NoMove;
        if (_noResize)
            windowFlags |= ImGuiWindowFlags.NoResize;

        // ImGuiCond.Once applies these only on the window's first use in this run; later user
        // moves and resizes then stand.
        ImGui.SetNextWindowPos(_initialPosition, ImGuiCond.Once);
        ImGui.SetNextWindowSize(_initialSize, ImGuiCond.Once);

        if (PinToWindow)
        {
            // Pinning assigns the main viewport, so the window stays inside the host window
            // instead of getting its own platform window.
            var viewportPtr = ImGui.GetMainViewport();
            ImGui.SetNextWindowViewport(viewportPtr.ID);
        }

        int nPushed = 0;
        ImGuiStylePtr style = ImGui.GetStyle();
        // Copied before any style pushes, so it holds the configured background and not the
        // cleared one pushed below.
        var windowBg = style.Colors[(int)ImGuiCol.WindowBg];

        GlfwCursorMode mode = Program.GetCursorMode();
        // While the cursor is disabled or hidden, the window counts as not hovered and ImGui's
        // hover test is not used.
        bool cursorCaptured = mode is GlfwCursorMode.Disabled or GlfwCursorMode.Hidden;

        if (cursorCaptured)
            _hovered = false;

        // Autohide applies only to pinned windows the mouse isn't over. The color pushes also
        // require the window to be unfocused, but the alpha push applies either way.
        var autohideByWindow = PinToWindow && Autohide && !_hovered;
        _autoHidden = false;
        if (autohideByWindow)
        {
            if (!_focused)
            {
                // Each push increments nPushed, so the exact count can be popped after Begin.
                ImGuiHelper.PushStyle(ImGuiCol.FrameBg, Color.Clear, ref nPushed);
                ImGuiHelper.PushStyle(ImGuiCol.ChildBg, Color.Clear, ref nPushed);

                ImGuiHelper.PushStyle(ImGuiCol.TitleBg, Color.Clear, ref nPushed);
                ImGuiHelper.PushStyle(ImGuiCol.MenuBarBg, Color.Clear, ref nPushed);

                ImGuiHelper.PushStyle(ImGuiCol.WindowBg, Color.Clear, ref nPushed);
                ImGuiHelper.PushStyle(ImGuiCol.Text, Color.Clear, ref nPushed);

                ImGuiHelper.PushStyle(ImGuiCol.TextDisabled, Color.Clear, ref nPushed);
                ImGuiHelper.PushStyle(ImGuiCol.Border, Color.Clear, ref nPushed);

                _autoHidden = true;
            }

            ImGui.PushStyleVar(ImGuiStyleVar.Alpha, AUTOHIDE_ALPHA);
        }

        // The constraints are reissued every frame, because SetNextWindowSizeConstraints affects
        // only the next Begin.
        if (_aspectRatioConstraint is not null)
        {
            var min = new float2(ASPECT_CONSTRAINT_MIN_DIMENSION);
            var max = new float2(ASPECT_CONSTRAINT_MAX_DIMENSION);

            ImGui.SetNextWindowSizeConstraints(min, max, _aspectRatioConstraint, null);
        }

        if (_noChrome)
            ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize, 0);

        // Has an effect only for detached windows; see SetNextTopMost.
        SetNextTopMost(!PinToWindow, AlwaysOnTop);
        // Passing _show by ref gives the window a close button, which writes false to _show when
        // clicked.
        if (ImGui.Begin(_windowTitle, ref _show, windowFlags))
        {
            // Returns false for chromeless windows, which lack the MenuBar flag. The menu bar runs
            // before the pops below, but DrawMenuBar draws nothing while _autoHidden.
            if (ImGui.BeginMenuBar())
            {
                DrawMenuBar();
                ImGui.EndMenuBar();
            }

            if (autohideByWindow)
            {
                ImGui.PopStyleVar(1);
            }

            // The pops happen before DrawContent, so the cleared colors and alpha mainly affect
            // the frame, title bar and menu bar drawn up to here.
            ImGuiHelper.PopStyleColors(nPushed);
            // This uses focus saved on the previous frame.
            if (_focused)
                Program.IsWindowOpen = true;

            if (_autoHidden && !_noChrome)
            {
                windowBg.A = windowBg.A * 0.5f; // hack to make it even more see through
                                                // than just setting to zero alpha

                float2 min = ImGui.GetCursorScreenPos();
                // The halved background fills the remaining content region before DrawContent
                // runs, so the content draws on top of it.
                uint windowBgColor = ImGui.ColorConvertFloat4ToU32(windowBg);
                float2 max = min + ImGui.GetContentRegionAvail();
                ImGui.GetWindowDrawList().AddRectFilled(min, max, windowBgColor);
            }

            DrawContent(viewport);
            // Saved for the next frame's autohide and IsWindowOpen checks.
            _focused = ImGui.IsWindowFocused(ImGuiFocusedFlags.ChildWindows | ImGuiFocusedFlags.RootWindow);
            _hovered = cursorCaptured
                ? false
                : ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows | ImGuiHoveredFlags.RootWindow |
                                        ImGuiHoveredFlags.AllowWhenBlockedByPopup);

            ImGui.End();
        }
        else
        {
            // Begin returned false, for example because the window is collapsed or clipped; the
            // pushes must still be balanced, and ImGui still requires End.
            if (autohideByWindow)
            {
                ImGui.PopStyleVar(1);
            }

            ImGuiHelper.PopStyleColors(nPushed);

            _hovered = false;
            _focused = false;
            ImGui.End();
        }

        // Popped after End, so the zero border size also covered the window's own border.
        if (_noChrome)
            ImGui.PopStyleVar();
    }

    /// <summary>
    /// Console-chrome counterpart of OnDrawUi with the same autohide and focus bookkeeping, except
    /// that size and position come from the clamped, centered values and ConsoleStyle draws the
    /// chrome.
    /// </summary>
    private void OnDrawUiConsole(Viewport viewport)
    {
        // Cache the authored band height (toolbar + status), not horizontal padding. ComputeChromeExtraHeight
        // uses _consoleChromeExtraHeight for OnSizeLockAspectRatio.
        _consoleChromeExtraHeight = ConsoleStyle.TitlebarHeight + ConsoleStyle.FooterHeight
                                    + ConsoleStyle.FrameHeightPx + ConsoleToolbarVerticalSlackPx;

        // The size is recomputed every frame but passed to BeginWindow with FirstUseEver, so only
        // the first appearance uses it; the position is set Once.
        float2 safeSize = ComputeSafeWindowSize();
        float2 position = ComputeCenteredWindowPosition(safeSize);

        ImGui.SetNextWindowPos(position, ImGuiCond.Once);
        if (PinToWindow)
            ImGui.SetNextWindowViewport(ImGui.GetMainViewport().ID);

        if (_aspectRatioConstraint is not null)
        {
            float2 minSize = new(ASPECT_CONSTRAINT_MIN_DIMENSION);
            float2 maxSize = new(ASPECT_CONSTRAINT_MAX_DIMENSION);
            ImGui.SetNextWindowSizeConstraints(minSize, maxSize, _aspectRatioConstraint, null);
        }

        GlfwCursorMode mode = Program.GetCursorMode();
        bool cursorCaptured = mode is GlfwCursorMode.Disabled or GlfwCursorMode.Hidden;
        if (cursorCaptured)
            _hovered = false;

        // Unlike the plain path, autohide here only lowers alpha and hides the toolbar; no colors
        // are cleared, and the alpha stays pushed through the content until after EndWindow.
        bool autohideByWindow = PinToWindow && Autohide && !_hovered;
        _autoHidden = false;
        if (autohideByWindow)
        {
            if (!_focused) _autoHidden = true;
            ImGui.PushStyleVar(ImGuiStyleVar.Alpha, AUTOHIDE_ALPHA);
        }

        var extraFlags = ImGuiWindowFlags.None;
        if (!_scrollbar) extraFlags |= ImGuiWindowFlags.NoScrollbar;
        if (_noFocusOnAppearing) extraFlags |= ImGuiWindowFlags.NoFocusOnAppearing;
        if (_noMove) extraFlags |= ImGuiWindowFlags.NoMove;
        if (_noResize) extraFlags |= ImGuiWindowFlags.NoResize;

        SetNextTopMost(!PinToWindow, AlwaysOnTop);
        // The close state goes through a local and is copied back to _show only when BeginWindow
        // returns true.
        var visible = _show;
        if (ConsoleStyle.BeginWindow(GetConsoleWindowId(),
                                     _displayTitle,
                                     ConsoleSignature,
                                     ref visible,
                                     safeSize,
                                     extraFlags,
                                     ImGuiCond.FirstUseEver))
        {
            _show = visible;
            ConsoleStyle.BeginBody();
            ConsoleStyle.PushWidgetStyle();

            // Skipping the toolbar also hides the menu bar while auto-hidden.
            if (!_autoHidden)
                DrawConsoleToolbar();

            if (_focused)
                Program.IsWindowOpen = true;

            DrawContent(viewport);
            ConsoleStyle.PopWidgetStyle();
            ConsoleStyle.EndBody();

            ConsoleStyle.BeginFooter();
            DrawConsoleFooter();
            ConsoleStyle.EndFooter();

            _focused = ImGui.IsWindowFocused(ImGuiFocusedFlags.ChildWindows | ImGuiFocusedFlags.RootWindow);
            _hovered = cursorCaptured
                ? false
                : ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows | ImGuiHoveredFlags.RootWindow |
                                        ImGuiHoveredFlags.AllowWhenBlockedByPopup);

            ConsoleStyle.EndWindow();
        }
        else
        {
            // The window wasn't drawn this frame, so hover and focus are reset, keeping autohide
            // and IsWindowOpen from acting on stale state.
            _hovered = false;
            _focused = false;
        }

        if (autohideByWindow)
            ImGui.PopStyleVar();
    }

    /// <summary>
    /// Clamps each axis of _initialSize to at least ImGuiHelper.LargeResizableScaled and at most
    /// the GLFW window size less 32; the upper bound is applied last, so it wins in small windows.
    /// For example, 300x200 with a 400x300 minimum in a 1280x720 window gives 400x300, and in a
    /// 380-wide window X becomes 348.
    /// </summary>
    private float2 ComputeSafeWindowSize()
    {
        GlfwWindow window = Program.GetWindow();
        float2 size = _initialSize;
        size.X = MathF.Max(size.X, ImGuiHelper.LargeResizableScaled.X);
        size.X = MathF.Min(size.X, window.Width - 32);
        size.Y = MathF.Max(size.Y, ImGuiHelper.LargeResizableScaled.Y);
        size.Y = MathF.Min(size.Y, window.Height - 32);
        return size;
    }

    /// <summary>
    /// Centers the size in the GLFW window, then adds the main viewport position; a 1280x720 window
    /// and a 400x300 size give an offset of 440x210.
    /// </summary>
    private static float2 ComputeCenteredWindowPosition(float2 size)
    {
        GlfwWindow window = Program.GetWindow();
        var windowSize = new float2(window.Size);
        float2 offset = (windowSize * 0.5f) - (size * 0.5f);
        return ImGui.GetMainViewport().Pos + offset;
    }

    /// <summary>
    /// Built once from the type name and instance id, then cached, so it survives SetWindowTitle
    /// and the Detached toggle, and two instances of one type get separate IDs.
    /// </summary>
    private string GetConsoleWindowId() => _consoleWindowId ??= $"{GetType().FullName}_{_instanceId}";

    /// <summary>
    /// Inset toolbar line between the titlebar chrome and the scrollable body, holding the menu bar.
    /// Its height is the scaled <see cref="ConsoleStyle.FrameHeightPx"/> line plus slack pixels.
    /// </summary>
    private void DrawConsoleToolbar()
    {
        float contentWidth = ImGui.GetContentRegionAvail().X;
        float toolbarHeight = ConsoleStyle.FrameHeightPx + ConsoleToolbarVerticalSlackPx;

        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, float2.Zero);
        // Zero padding and a MenuBar-flagged child let the menu bar fill the toolbar line;
        // EndChild is called whatever BeginChild returns, as ImGui requires.
        if (ImGui.BeginChild("##ConsoleToolbar",
                             new float2(contentWidth, toolbarHeight),
                             ImGuiChildFlags.None,
                             ImGuiWindowFlags.MenuBar | ImGuiWindowFlags.NoScrollWithMouse | ImGuiWindowFlags.NoScrollbar))
        {
            if (ImGui.BeginMenuBar())
            {
                DrawMenuBar();
                ImGui.EndMenuBar();
            }
        }

        ImGui.EndChild();
        ImGui.PopStyleVar();

        ConsoleWidgets.Rule();
    }

    /// <summary>
    /// Empty hook drawn inside the console footer band; only the console path calls it.
    /// </summary>
    protected virtual void DrawConsoleFooter()
    {
    }

    public abstract void DrawContent(Viewport viewport);

    public virtual bool IsShown => _show;

    public virtual void DrawViewMenu()
    {
        if (_autoHidden)
            return;

        // Enabled only when detached, since SetNextTopMost ignores AlwaysOnTop for pinned windows.
        if (ImGui.MenuItem("Always on Top", null, AlwaysOnTop, !PinToWindow))
            AlwaysOnTop = !AlwaysOnTop;

        // Offered only when Program.AllowMultipleWindows is set. Toggling rebuilds _debugName from
        // its current value and the title from that, which changes the ID after '###', so the
        // plain path treats it as a new ImGui window with the default visible title.
        if (Program.AllowMultipleWindows &&
            ImGui.MenuItem("Detached", null, !PinToWindow, true))
        {
            PinToWindow = !PinToWindow;
            _debugName = GetDebugName();
            _windowTitle = GetWindowTitle();
        }

        // Enabled only for pinned windows, matching the autohide condition in both draw paths.
        if (ImGui.MenuItem("Autohide", null, Autohide, PinToWindow))
            Autohide = !Autohide;
    }

    public virtual void DrawMenuBar()
    {
        if (_autoHidden)
            return;

        if (ImGui.BeginMenu("View"))
        {
            DrawViewMenu();
            ImGui.EndMenu();
        }
    }

    public virtual void Dispose()
    {
    }

    /// <summary>
    /// Affects only the next Begin and only detached windows. TopMost with NoAutoMerge keeps the
    /// window in its own always-on-top platform viewport, while the other branch clears TopMost.
    /// ImGui copies the class, so a stack local is enough.
    /// </summary>
    public static void SetNextTopMost(bool detached, bool alwaysOnTop)
    {
        if (!detached)
            return;
        if (alwaysOnTop)
        {
            var cls = new ImGuiWindowClass
            {
                ViewportFlagsOverrideSet = ImGuiViewportFlags.TopMost | ImGuiViewportFlags.NoAutoMerge,
            };
            ImGui.SetNextWindowClass(&cls);
        }
        else
        {
            var clsClearTop = new ImGuiWindowClass
            {
                ViewportFlagsOverrideClear = ImGuiViewportFlags.TopMost,
            };
            ImGui.SetNextWindowClass(&clsClearTop);
        }
    }


    /// <summary>
    /// Flips the same _show field that the close button writes.
    /// </summary>
    public void Toggle()
    {
        _show = !_show;
    }

    public void SetShown(bool shown)
    {
        _show = shown;
    }
}
