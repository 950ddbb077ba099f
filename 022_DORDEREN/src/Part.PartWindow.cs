using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;

namespace DORDEREN
{
    public partial class Part
    {
        /// <summary>
        /// The part's floating window, toggled by right-clicking the part: its stage and mass, the
        /// control point item for a controllable vehicle, each tank's contents with its transfer
        /// buttons and propellant switch, the flow rule of its engines' feeds, the sections of its
        /// modules that draw one, its docking ports' items and its EVA doors' buttons. A two-tone
        /// line joins the window to the part on screen. Returns true while the window is hovered,
        /// so the parts after it do not take the mouse.
        /// </summary>
        public bool OnDrawUi(Vehicle vehicle, Vehicle? controlledVehicle, Camera camera, Viewport viewport,
            in double4x4 matrixAsmb2Ego)
        {
            if (PartClicked)
            {
                PartClicked = false;
                ShowPartWindow = !ShowPartWindow;
                _resetNextWindowPosition = ShowPartWindow;
            }

            if (!ShowPartWindow)
                return false;

            var partScreen = viewport.Position + camera.EgoToScreen(PositionEgo(in matrixAsmb2Ego), true);
            var partVisible = !float.IsNaN(partScreen.X);
            if (_resetNextWindowPosition)
            {
                // The window opens beside the part, up and to the right of it.
                if (partVisible)
                    ImGui.SetNextWindowPos(partScreen + new float2(60f, -60f) * ImGuiHelper.InterfaceScale);
                _resetNextWindowPosition = false;
            }

            var hovered = false;
            var windowPos = float2.Zero;
            var windowSize = float2.Zero;
            ImString title = _imguiContext;
            if (ImGui.Begin(in title, ref ShowPartWindow, ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoSavedSettings))
            {
                hovered = ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows);
                windowPos = ImGui.GetWindowPos();
                windowSize = ImGui.GetWindowSize();
                DrawPartWindowContent(vehicle, controlledVehicle, camera, viewport, in matrixAsmb2Ego);
            }

            ImGui.End();

            if (!ShowPartWindow)
            {
                // Closing the window ends the docking ports' hover highlights with it.
                ClearDockingPortHighlights();
                return hovered;
            }

            if (partVisible && windowSize.X > 0f)
                DrawPartWindowLink(windowPos, windowSize, partScreen);

            return hovered;
        }

        private void DrawPartWindowContent(Vehicle vehicle, Vehicle? controlledVehicle, Camera camera, Viewport viewport,
            in double4x4 matrixAsmb2Ego)
        {
            var tree = Tree;
            ImGuiHelper.BeginColumns(2, false);
            ImGuiHelper.DrawTextWidget("Stage", Stage.ToString());
            ImGuiHelper.DrawTextWidget("Inert Mass (kg)", ComputeSubtreeInertMass().ToString("F1"));
            ImGuiHelper.EndColumns();
            // The radiation rows fill both columns, so they take columns of their own.
            ImGuiHelper.BeginColumns(2, false);
            RadiationShield.DrawPartInfo(this, stackalloc char[64]);
            ImGuiHelper.EndColumns();

            var controllable = controlledVehicle == vehicle;
            if (controllable && !SubtreeModules.Get<Control>().IsEmpty)
                ShowControlFromHereItem(vehicle, this, null);

            var tanks = SubtreeModules.Get<Tank>();
            if (!tanks.IsEmpty && tree != null)
            {
                ImGui.Separator();
                // Transfers run only with charge in a battery and no disabled tank holding the
                // propellant the receivers wait for.
                var canFlow = !Tank.IsTransferBlockedOnPower(tree) && !Tank.IsTransferBlockedOnDisabledDonor(tree);
                var moleStates = tree.Moles.States;
                var sectionFlags = ImGuiTreeNodeFlags.SpanAllColumns | ImGuiTreeNodeFlags.DefaultOpen;
                foreach (var tank in tanks)
                {
                    tank.DrawStateInfo(moleStates, InstanceId, FullPart.InstanceId, sectionFlags);

                    ImString useLabel = $"Use Propellant###tankuse{tank.InstanceId}";
                    ImGui.Checkbox(in useLabel, ref tank.PropellantUseEnabled);
                    ImGui.SameLine();
                    DrawTransferButton(tank, TankTransferMode.Out, canFlow);
                    ImGui.SameLine();
                    DrawTransferButton(tank, TankTransferMode.In, canFlow);
                }
            }

            DrawFlowRuleCombo();

            foreach (var module in SubtreeModules.GetUsing<ModuleBase>())
            {
                if (!module.DrawsUi)
                    continue;
                ImGui.Separator();
                module.OnDrawUi(vehicle, camera, viewport, in matrixAsmb2Ego);
            }

            var ports = SubtreeModules.Get<DockingPort>();
            if (!ports.IsEmpty)
            {
                ImGui.Separator();
                foreach (var port in ports)
                    port.ShowContextMenu(vehicle, controlledVehicle);
            }

            var doors = SubtreeModules.Get<EVADoor>();
            if (!doors.IsEmpty)
            {
                ImGui.Separator();
                foreach (var door in doors)
                    door.ShowContextMenu(vehicle);
            }
        }

        /// <summary>
        /// The order the part's engine and thruster cores draw their tanks in; the choice is kept
        /// on each core so it survives manager rebuilds.
        /// </summary>
        private void DrawFlowRuleCombo()
        {
            FlowRule? current = null;
            foreach (var core in SubtreeModules.Get<RocketCore>())
            {
                current = core switch
                {
                    Combustor { ResourceManager: { } manager } => manager.FlowRule,
                    PlumbedCore plumbed when plumbed.PersistedFlowRule is { } rule => rule,
                    _ => current,
                };
                if (current != null)
                    break;
            }

            if (current is not { } flowRule)
                return;

            ImGui.Separator();
            var options = ResourceManagerBase<Tank, MoleState>.FlowRuleObjects;
            if (options.Count == 0)
                ResourceManagerBase<Tank, MoleState>.PopulateFlowRuleObjects();
            if (_selectedFlowRule.GetKey() != flowRule.ToString())
                _selectedFlowRule = new FlowRuleObject(flowRule);

            if (!ImGuiHelper.DrawCombo("Flow Rule", ref _selectedFlowRule, options))
                return;

            foreach (var core in SubtreeModules.Get<RocketCore>())
            {
                switch (core)
                {
                    case Combustor combustor:
                        combustor.PersistedFlowRule = _selectedFlowRule.FlowRule;
                        if (combustor.ResourceManager is { } combustorManager)
                            combustorManager.FlowRule = _selectedFlowRule.FlowRule;
                        break;
                    case PlumbedCore plumbed:
                        plumbed.PersistedFlowRule = _selectedFlowRule.FlowRule;
                        plumbed.ResourceManager.FlowRule = _selectedFlowRule.FlowRule;
                        break;
                }
            }
        }

        /// <summary>
        /// A dark line with a light core from the window's nearest edge point to the part, ending
        /// in a ringed dot on the part.
        /// </summary>
        private static void DrawPartWindowLink(float2 windowPos, float2 windowSize, float2 partScreen)
        {
            var min = windowPos;
            var max = windowPos + windowSize;
            var anchor = new float2(
                float.Clamp(partScreen.X, min.X, max.X),
                float.Clamp(partScreen.Y, min.Y, max.Y));
            // A part behind its own window needs no line.
            if (anchor == partScreen)
                return;

            var drawList = ImGuiHelper.GetMainOverlayDrawList();
            var outer = new byte4(0, 0, 0, 200);
            var inner = new byte4(230, 230, 230, 255);
            drawList.AddLine(anchor, partScreen, outer, PartWindowLinkOuterThicknessPx);
            drawList.AddLine(anchor, partScreen, inner, PartWindowLinkInnerThicknessPx);
            drawList.AddCircleFilled(partScreen, PartWindowLinkOuterRadiusPx, outer);
            drawList.AddCircleFilled(partScreen, PartWindowLinkInnerRadiusPx, inner);
        }
    }
}
