/*
 * Exposes one shared Resource Groups window through static calls. Until Initialize runs, Toggle
 * and SetOpen do nothing and IsOpen reports false. Each frame the window draws the controlled
 * vehicle's resource groups, or else the editor's parts, or else a placeholder text.
 */
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;

namespace DORDEREN
{
    public static class ResourceGroupsPanel
    {
        private static ResourceGroupsPanelWindow? _instance;

        public static void Initialize()
        {
            // Calling Initialize again replaces the window, so the earlier window's shown state is
            // lost.
            _instance = new ResourceGroupsPanelWindow(new float2(400f, 300f));
        }

        public static bool IsOpen => _instance?.IsShown ?? false;

        public static void Toggle() => _instance?.Toggle();
        public static void SetOpen(bool open) => _instance?.SetShown(open);

        private class ResourceGroupsPanelWindow : ImGuiWindow, IStaticWindow
        {
            public ResourceGroupsPanelWindow(float2 initialSize, bool lockAspectRatio = false) : base(initialSize, lockAspectRatio, false)
            {
                SetWindowTitle($"Resource Groups");
                _scrollbar = true;
                _noFocusOnAppearing = true;

                // Console (phosphor) look.
                UseConsoleChrome = true;
                ConsoleSignature = "DORDEREN-RES";

            }

            public override void DrawContent(Viewport viewport)
            {
                // Console (phosphor) styling for the widgets.
                ConsoleStyle.PushWidgetStyle();

                var vehicle = Program.ControlledVehicle;
                // A controlled vehicle takes priority over the editor; a KittenEva is skipped and
                // falls through to the editor check.
                if (vehicle is { } && vehicle is not KittenEva)
                {
                    var resourceGroups = vehicle.Parts.ResourceGroupList;
                    // The flight view passes the vehicle and 1f, while the editor view uses the
                    // default context.
                    var context = new StagingDrawContext(vehicle, 1f);
                    resourceGroups.DrawResourceGroupContent(in context);
                }
                else if (Program.Editor is { } editor && editor.EditingSpace.Parts is { } parts)
                {
                    var resourceGroups = parts.ResourceGroupList;
                    var context = new StagingDrawContext();
                    resourceGroups.DrawResourceGroupContent(in context);
                }
                else
                {
                    ImGui.TextDisabled("No vehicle");
                }

                // Pops the style pushed at the top; no branch returns early, so the push and pop
                // stay balanced each frame.
                ConsoleStyle.PopWidgetStyle();
            }
        }

    }
}
