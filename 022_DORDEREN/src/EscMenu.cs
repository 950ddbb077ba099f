/*
 * Draws the pause menu as an ImGui modal and sizes it from the number of buttons and the width of
 * the widest label. One set of buttons is shown while the vehicle editor is active and another
 * during flight; Resume, Settings and Quit appear in both. Buttons either change state on Program,
 * open other popups and menus, or set Open to false to close the pause menu. The profiler Begin
 * call is matched by an End call on both exit paths.
 */
using System;
using Ellatix.GlfwApi;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.ImGuiApi;

namespace DORDEREN;

public static class EscMenu
{
    public static bool Open;
    /// <summary>
    /// While any of these submenus is showing, Escape does not close the pause menu.
    /// </summary>
    public static bool SubMenuOpen => GameSettings.Show || GameSaves.IsOpen || VehicleSaves.IsOpen;
    
    public static readonly ProfilerTag MainMenuProfiler = new("MainMenu"u8);

    /// <summary>
    /// All pixel sizes are multiplied by the interface scale, so they grow together when the UI is
    /// scaled.
    /// </summary>
    private static float WindowWidthMinPx => 260f * GameSettings.GetInterfaceScale();
    private static float ButtonHeightPx => 32f * GameSettings.GetInterfaceScale();
    private static float ButtonSpacingPx => 8f * GameSettings.GetInterfaceScale();
    private static float ButtonLabelMarginPx => 8f * GameSettings.GetInterfaceScale();
    /// <summary>
    /// Must match the buttons drawn: in flight these are Resume, New Vehicle, Launch, Recover or
    /// Abandon, Save/Load, Settings and Quit (7); in the editor, Resume, Save/Load, Exit Editor,
    /// Settings and Quit (5).
    /// </summary>
    private const int FLIGHT_BUTTON_COUNT = 7;
    private const int EDITOR_BUTTON_COUNT = 5;

    private const string WINDOW_ID = "EscMenu";
    private const string WINDOW_SIGNATURE = "DORDEREN-SYS";
    /// <summary>
    /// Used both to size the window width and as the label of the abandon button.
    /// </summary>
    private const string WIDEST_BUTTON_LABEL = "ABANDON VEHICLE";
    private const ImGuiWindowFlags WINDOW_FLAGS = ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoScrollbar;

    public static void Draw()
    {
        Profiler.MainThread.Begin(MainMenuProfiler);
        
        VehicleEditor editor = Program.Editor;
        Vehicle controlledVehicle = Program.ControlledVehicle;
        bool canRecover = controlledVehicle != null && controlledVehicle.CanRecover;
        int buttonCount = editor != null ? EDITOR_BUTTON_COUNT : FLIGHT_BUTTON_COUNT;
        // At scale 1 in flight this gives 7 × (32 + 8) = 280 px, plus the height of the rule above
        // Quit.
        float windowHeight = buttonCount * (ButtonHeightPx + ButtonSpacingPx) + ConsoleWidgets.RuleHeightPx;
        float fullWindowHeight = ConsoleStyle.TitlebarHeight + ConsoleStyle.FooterHeight + windowHeight + ConsoleStyle.ContentPaddingPx * 2f;
        float buttonLabelWidth = ConsoleWidgets.ButtonWidth(WIDEST_BUTTON_LABEL.AsSpan()) + ButtonLabelMarginPx;
        float fixedWindowWidth = buttonLabelWidth + ConsoleStyle.ContentPaddingPx * 2f;
        // The window is never narrower than 260 scaled pixels, even when the widest label needs
        // less.
        float windowWidthPx = MathF.Max(WindowWidthMinPx, fixedWindowWidth);
        // When the modal is not drawn, the profiler scope is closed before returning so that Begin
        // and End stay paired.
        if (!ConsoleStyle.BeginModal(WINDOW_ID.AsSpan(), "PAUSED".AsSpan(), WINDOW_SIGNATURE.AsSpan(), new float2(windowWidthPx, fullWindowHeight), true, WINDOW_FLAGS))
        {
            Profiler.MainThread.End();
            return;
        }

        // Ignoring the press in the frame the window appears stops the same Escape that opened the
        // menu from closing it again at once.
        if (ImGui.IsKeyPressed(ImGuiKey.Escape, false) && !ImGui.IsWindowAppearing() && !SubMenuOpen)
        {
            Open = false;
        }

        ConsoleStyle.BeginBody();
        ConsoleStyle.PushWidgetStyle();
        var itemSpacing = new float2(0, ButtonSpacingPx);
        // Sets the vertical gap between buttons; this push is matched by PopStyleVar(1) near the
        // end.
        ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, ref itemSpacing);
        var buttonSize = new float2(ImGui.GetContentRegionAvail().X, ButtonHeightPx);
        if (ConsoleWidgets.Button("RESUME".AsSpan(), buttonSize))
        {
            Open = false;
        }

        if (editor != null)
        {
            // Editor Pause Menu
            if (ConsoleWidgets.Button("SAVE/LOAD".AsSpan(), buttonSize))
            {
                VehicleSaves.Toggle();
            }

            if (ConsoleWidgets.Button("EXIT EDITOR".AsSpan(), buttonSize))
            {
                editor.RequestExit(false);
                Open = false;
            }
        }
        else
        {
            // Flight Pause Menu
            if (ConsoleWidgets.Button("NEW VEHICLE".AsSpan(), buttonSize))
            {
                // The editor is built from the current vehicle, and control is cleared so that no
                // vehicle stays controlled while editing.
                Program.Editor = new VehicleEditor(controlledVehicle, true);
                Program.ControlledVehicle = null;
                Program.EditorFlag = true;
                Open = false;
            }

            // Launch is disabled when there are no vehicle saves, and the press is also checked
            // against the same condition before it acts.
            bool emptyListVehicles = VehicleSaves.AsSpan().Length == 0;
            ConsoleStyle.PushDisabled(emptyListVehicles);
            bool launchPressed = ConsoleWidgets.Button("LAUNCH VEHICLE".AsSpan(), buttonSize);
            ConsoleStyle.PopDisabled();
            if (launchPressed && !emptyListVehicles)
            {
                // A new launch menu is created only if none exists, so pressing the button again
                // does not replace an open one.
                if (Program.LaunchMenu == null)
                {
                    Program.LaunchMenu = new VehicleLaunchMenu();
                    Program.LaunchMenuFlag = true;
                }

                Open = false;
            }

            // This slot holds either Recover or Abandon, never both, which keeps the flight button
            // count at 7.
            if (canRecover)
            {
                if (ConsoleWidgets.PositiveButton("RECOVER VEHICLE".AsSpan(), buttonSize))
                {
                    // Recovery runs only from the confirmation callback, which captures the
                    // vehicle that was controlled in this frame.
                    ConfirmActionPopup.Create(() =>
                    {
                        controlledVehicle.Recover();
                        Open = false;
                    }, "RECOVER", $"Are you sure you want to recover {controlledVehicle.Id}?");
                }
            }
            else
            {
                ConsoleStyle.PushDisabled(controlledVehicle == null);
                bool abandonPressed = ConsoleWidgets.DangerButton(WIDEST_BUTTON_LABEL.AsSpan(), buttonSize);
                ConsoleStyle.PopDisabled();
                if (abandonPressed && controlledVehicle != null)
                {
                    AbandonPopup.Create(controlledVehicle);
                }
            }

            if (ConsoleWidgets.Button("SAVE/LOAD".AsSpan(), buttonSize))
            {
                GameSaves.Toggle();
            }
        }

        if (ConsoleWidgets.Button("SETTINGS".AsSpan(), buttonSize))
        {
            GameSettings.Show = true;
        }

        ConsoleWidgets.Rule();

        if (ConsoleWidgets.DangerButton("QUIT".AsSpan(), buttonSize))
        {
            ExitPopup.Create();
        }

        // The pushes are undone in reverse order: first the item spacing, then the widget style,
        // then the body.
        ImGui.PopStyleVar(1);
        ConsoleStyle.PopWidgetStyle();
        ConsoleStyle.EndBody();
        ConsoleStyle.BeginFooter();
        ConsoleStyle.FooterStatus("SIMULATION PAUSED".AsSpan(), false);
        ConsoleStyle.EndFooter();
        ConsoleStyle.EndModal();
        
        Profiler.MainThread.End();
    }
}
