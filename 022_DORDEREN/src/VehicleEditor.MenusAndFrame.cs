/*
 * Draws the vehicle editor's part menu windows and runs its per-frame update and key handling. A
 * part menu edits the part's pose, its tanks' mix and its solid motor's grain, reaction and
 * nozzles; each change goes to the symmetry counterparts, then the tree's derived data, resource
 * managers or performance sequences are refreshed. Exit and new-vehicle requests first gather the
 * trees with unsaved edits into _exitConfirmTargets and set pending flags, which
 * FinalizeUnsavedConfirm reads once the user confirms. OnFrame refreshes bounding boxes after a
 * grab, runs the gizmo, highlight and connector updates, then casts the cursor ray to choose the
 * hovered gizmo or part. GrabbedLastFrame, set at the end of each frame, feeds the next frame's
 * post-grab refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Ellatix.Collections;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using Microsoft.Extensions.Logging;
using RenderCore;
using RenderCore.Input;
using Math = System.Math;


namespace DORDEREN;

public partial class VehicleEditor : IDisposable
{
    /// <summary>
    /// Shows one combo for all given segments; scope must hold at least one segment because
    /// scope[0] is the reference value. onSelect receives the picked geometry, and onHover runs
    /// while the combo header is hovered.
    /// </summary>
    private static void DrawGrainCombo(List<SolidGrainSegment> scope, Action<GrainGeometry> onSelect, Action? onHover = null)
    {
        // Example: two segments on geometry A and one on B give mixed = true, so the label reads
        // "Mixed" and no option is drawn as selected.
        var current = scope[0];
        var mixed = false;
        foreach (var segment in scope)
            mixed |= segment.Geometry != current.Geometry;

        // The hover check follows BeginCombo directly so that it tests the combo header, whether
        // the popup is open or not.
        var open = ImGui.BeginCombo("Thrust Profile", mixed ? "Mixed" : current.Geometry.Name);
        if (ImGui.IsItemHovered())
            onHover?.Invoke();

        if (open)
        {
            var geometries = GrainGeometryLibrary.All();
            for (var i = 0; i < geometries.Length; i++)
            {
                var option = geometries[i];

                // The index ID keeps the selectables distinct even if two geometries share a name.
                ImGui.PushID(i);
                if (ImGui.Selectable(option.Name, !mixed && option == current.Geometry))
                    onSelect(option);

                // A tooltip is added only for options with a description, and the cross-section
                // shape is appended when one is set.
                if (option.Description.Length > 0)
                    ImGuiHelper.DrawTooltip(option.Shape.Length > 0
                        ? $"{option.Description} (grain cross-section: {option.Shape})"
                        : option.Description);
                ImGui.PopID();
            }

            ImGui.EndCombo();
        }
    }

    /// <param name="motor">The vehicle's motor, or null for one authored without one, to show what it runs on.</param>
    private static void DrawGrainReaction(PartTree tree, SolidMotor? motor, List<SolidGrainSegment> scope)
    {
        // Without a motor the reaction can't be changed, so only the first segment's propellant
        // (or "None (no motor)") is shown as text.
        if (motor is null)
        {
            ImGuiHelper.DrawTextWidget("Reaction:", scope[0].Propellant?.Name ?? "None (no motor)", 18);
            if (scope[0].Propellant is { } configured)
                SubstanceLibrary.DrawSubstanceTooltip(configured.Substance);
            return;
        }

        if (ImGui.BeginCombo("Reaction", motor.Reaction.Name))
        {
            var reactions = SubstanceLibrary.AllReactions(ReactionCategory.Solid);
            for (var i = 0; i < reactions.Length; i++)
            {
                var option = reactions[i];

                ImGui.PushID(i);
                // Only a FixedReaction can be applied; picking any other kind of reaction from the
                // list changes nothing.
                if (ImGui.Selectable(option.Name, option == motor.Reaction) && option is FixedReaction fixedReaction)
                {
                    // The counterparts are configured before the recompute, so the derived data
                    // and performance sequences are rebuilt from the new reaction.
                    ForEachMotorWithSymmetry(motor, counterpart => counterpart.ConfigureFor(fixedReaction));
                    tree.RecomputeAllDerivedData();
                    tree.PerformanceSequences.SetDirty();
                }

                SubstanceLibrary.DrawReactionTooltip(option);
                ImGui.PopID();
            }

            ImGui.EndCombo();
        }

        // Runs after the combo block closes, so it applies whether or not the popup is open.
        SubstanceLibrary.DrawReactionTooltip(motor.Reaction);
    }

    /// <summary>
    /// Returns the first SolidMotor among the part's subtree modules, or null when there is none.
    /// </summary>
    private static SolidMotor? FindPartMotor(Part part)
    {
        foreach (var motor in part.SubtreeModules.GetUsing<SolidMotor>())
            return motor;

        return null;
    }

    private void HighlightSegmentPart(SolidGrainSegment segment) => HighlightPart(segment.Parent.FullPart);
    private void HighlightNozzlePart(RocketNozzle nozzle) => HighlightPart(nozzle.Parent);

    /// <summary>
    /// Per-nozzle area-ratio control for a multi-nozzle solid motor, shown in a collapsible tree node.
    /// Each change is mirrored to the nozzle at the same index on every symmetry counterpart of the motor.
    /// </summary>
    private void DrawNozzleExpansionSection(PartTree tree, SolidMotor motor)
    {
        var nozzles = motor.Rocket.Nozzles;
        // A single-nozzle motor has nothing to configure per nozzle, so the section isn't drawn.
        if (nozzles.Length < 2)
            return;

        // The tooltip is drawn before the open check so the collapsed header still shows it; ImGui
        // needs TreePop only when TreeNode returned true, which is why the early return skips it.
        var open = ImGui.TreeNode("Configure nozzles individually");
        ImGuiHelper.DrawTooltip("Expansion relative to the motor's. Raising one nozzle's throttles it back, tilting the cluster's thrust away from it.");
        if (!open)
            return;

        for (var i = 0; i < nozzles.Length; i++)
        {
            // Entries of other nozzle types are skipped, but i still advances, so the ordinal
            // below stays the nozzle's position in the array.
            if (nozzles[i] is not SolidMotorNozzle nozzle)
                continue;

            ImGui.PushID(i);

            ImGui.Text($"Nozzle on {nozzle.Parent.Id}");
            if (ImGui.IsItemHovered())
                HighlightNozzlePart(nozzle);

            var multiplier = nozzle.AreaRatioMultiplier;
            // The slider gets this flag to mark a value that differs from the authored one.
            var modified = !multiplier.Equals(nozzle.AuthoredAreaRatioMultiplier);
            var changed = ImGuiHelper.DrawSliderFloat("Area Ratio Multiplier", ref multiplier, modified, 0.5f, 2f, "%.3f");

            if (ImGui.IsItemHovered())
                HighlightNozzlePart(nozzle);

            if (changed)
            {
                // The index is copied into a local before the lambda captures it. Counterparts
                // with fewer nozzles, or another type at that position, are left alone: with 4
                // nozzles here and 3 on a counterpart, editing nozzle 3 changes only this motor.
                var ordinal = i;
                ForEachMotorWithSymmetry(motor, counterpart =>
                {
                    if (ordinal < counterpart.Rocket.Nozzles.Length &&
                        counterpart.Rocket.Nozzles[ordinal] is SolidMotorNozzle sibling)
                    {
                        sibling.AreaRatioMultiplier = multiplier;
                    }
                });
                // The recompute comes after every counterpart has its new multiplier, so it sees
                // them all.
                tree.RecomputeAllDerivedData();
                tree.PerformanceSequences.SetDirty();
            }

            ImGui.PopID();
        }

        ImGui.TreePop();
    }

    /// <summary>
    /// True when every scoped grain's state mass is back at its initial grain mass.
    /// Segments without a grain state are not checked.
    /// </summary>
    private static bool AllGrainsFull(PartTree tree, List<SolidGrainSegment> scope)
    {
        // An empty scope, or one where no segment has a grain state, yields true.
        var states = tree.Moles.States;
        foreach (var overlay in scope)
        {
            var idx = overlay.Grain?.StatesIdx;
            // Compared approximately with MathEx.IsApprox, so a tiny floating-point difference
            // after a refill still counts as full.
            if (idx is int i && !MathEx.IsApprox(states[i].Mass, overlay.InitialGrainMass))
                return false;
        }
        return true;
    }

    private void ApplyManualMix(Part part, List<Tank> scope, ReactantMix mix)
    {
        // The true argument goes to every tank and its symmetric counterparts alike.
        ForEachModuleWithSymmetry(part, scope.AsSpan(), tank => tank.Assign(mix, true));

        var tree = part.FullPart.Tree;
        // The resource managers are rebuilt after the assignment, so they are built from the new
        // tank contents.
        tree.RecreateResourceManagers();
        tree.PerformanceSequences.SetDirty();
    }

    public void RequestExit(bool launchNewVehicle = false)
    {
        // A vehicle that was never saved (ExistingVehicle == null) counts as
        // an unsaved source, so its tree edits are confirmed as lost too.
        GatherUnsavedConfirmTargets(includeFocusedTree: ExistingVehicle == null && !launchNewVehicle);

        // With nothing unsaved to lose, the exit happens at once and no confirmation window is
        // shown.
        if (_exitConfirmTargets.Count == 0)
        {
            FinalizeExit(launchNewVehicle);
            return;
        }

        // These flags are read by FinalizeUnsavedConfirm once the user confirms.
        _pendingLaunchOnExit = launchNewVehicle;
        _pendingConfirmIsNewVehicle = false;
        _showExitConfirm = true;
    }

    /// <summary>
    /// New vehicle resets the focused tree, so a clean assembly resets
    /// straight through. The confirmation only fires when there is
    /// actually unsaved work for the reset to destroy — the focused tree
    /// counts even without a launch (unlike RequestExit).
    /// </summary>
    private void RequestNewVehicle()
    {
        // Unattached trees always count; here the focused tree counts too, whatever its saved
        // state.
        GatherUnsavedConfirmTargets(includeFocusedTree: true);

        if (_exitConfirmTargets.Count == 0)
        {
            FinalizeNewVehicle();
            return;
        }

        // Tells FinalizeUnsavedConfirm to run the reset rather than an exit.
        _pendingConfirmIsNewVehicle = true;
        _showExitConfirm = true;
    }

    /// <summary>
    /// Collects the trees whose unsaved edits would be lost: every unattached
    /// tree with unsaved changes, plus the focused tree when requested and
    /// it has unsaved changes.
    /// </summary>
    private void GatherUnsavedConfirmTargets(bool includeFocusedTree)
    {
        // Cleared first so targets from an earlier request don't carry over.
        _exitConfirmTargets.Clear();

        foreach (var tree in UnattachedPartTrees)
        {
            if (tree.HasUnsavedChanges)
                _exitConfirmTargets.Add(tree);
        }

        if (includeFocusedTree && EditingSpace.Parts is { } focused && focused.HasUnsavedChanges)
            _exitConfirmTargets.Add(focused);
    }

    private void FinalizeExit(bool launchNewVehicle)
    {
        // LaunchNewVehicle is only ever set here, never cleared, and Close reads it to decide
        // whether to launch.
        if (launchNewVehicle)
            LaunchNewVehicle = true;

        // Clearing the flag is the signal the frame acts on to call Close.
        Program.EditorFlag = false;
    }

    /// <summary>
    /// The ToggleEditor action: from flight it opens the editor on a new vehicle, as the escape
    /// menu's NEW VEHICLE does; in the editor it asks to exit, as EXIT EDITOR does.
    /// </summary>
    public static void Toggle()
    {
        // With an editor already open, the toggle becomes an exit request, which may still ask for
        // confirmation.
        if (Program.Editor is { } editor)
        {
            editor.RequestExit(false);
            return;
        }

        // The editor takes the controlled vehicle as its fallback, and control is released until
        // Close hands it back.
        Program.Editor = new VehicleEditor(Program.ControlledVehicle, true);
        Program.ControlledVehicle = null;
        Program.EditorFlag = true;
    }

    /// <summary>
    /// Run by the frame once an exit is final (EditorFlag cleared): the gizmos and the thumbnail
    /// go, control and the cameras return to what the editor was opened from, and a launch asked
    /// for sends the focused tree up at the chosen location under the vehicle's name.
    /// </summary>
    public void Close()
    {
        // The editor is disposed before the thumbnail.
        Dispose();
        DynamicThumbnail?.Dispose();
        // The cast gives null when the fallback object is not a Vehicle, leaving nothing
        // controlled while the cameras still follow it.
        Program.ControlledVehicle = _fallbackObject as Vehicle;
        Program.MainViewport.MapCamera.SetFollow(_fallbackObject, false);
        Program.MainViewport.BaseCamera.SetFollow(_fallbackObject, false);
        if (LaunchNewVehicle && EditingSpace.Parts is { } tree)
            VehicleLaunchMenu.Launch(VehicleSaveData.Create(EditingSpace.Id, tree), EditingSpace.Id, _selectedLocation.Situation);
        DefaultCategory.Log.Debug("vehicle editor closed");
    }

    private void FinalizeNewVehicle()
    {
        // The menus are cleared along with the trees because their entries refer to parts that are
        // now gone.
        EditingSpace.Parts = null;
        UnattachedPartTrees.Clear();
        ClearGrabPreview();
        SubPartMenus.Clear();
        PartMenus.Clear();
    }

    private void FinalizeUnsavedConfirm()
    {
        // Follows whichever request, exit or new vehicle, raised the confirmation.
        if (_pendingConfirmIsNewVehicle)
            FinalizeNewVehicle();
        else
            FinalizeExit(_pendingLaunchOnExit);
    }

    private static void ClearFuelFlowOverlay(PartTree tree)
    {
        // Hides the flow display on the resource manager of every combustor in the tree.
        foreach (var combustor in tree.RocketCores.GetUsing<Combustor>())
        {
            if (combustor.ResourceManager is { } resourceManager)
                resourceManager.ShowFlow = false;
        }
    }

    /// <summary>
    /// A window per open part and sub-part menu (a right-click on the part opens and closes it):
    /// the part's transform, then the sections the part has, its tanks' contents and mix, its
    /// solid motor's grain, reaction and nozzles.
    /// </summary>
    public void DrawPartMenus()
    {
        // Spans over the lists let each menu's transform state be passed by ref and updated in
        // place.
        var partMenus = CollectionsMarshal.AsSpan(PartMenus);
        for (var i = 0; i < partMenus.Length; i++)
        {
            if (!DrawPartMenu(partMenus[i].Part, ref partMenus[i].MenuTRS))
            {
                // After RemoveAt the span no longer matches the list, so the loop stops; menus
                // after the closed one, and all sub-part menus, skip this frame and are drawn
                // again on the next.
                PartMenus.RemoveAt(i);
                return;
            }
        }

        var subPartMenus = CollectionsMarshal.AsSpan(SubPartMenus);
        for (var i = 0; i < subPartMenus.Length; i++)
        {
            if (!DrawPartMenu(subPartMenus[i].SubPart, ref subPartMenus[i].MenuTRS))
            {
                SubPartMenus.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>False once the window's close button is pressed.</summary>
    private bool DrawPartMenu(Part part, ref MenuTRSHolder menuTRS)
    {
        // open starts true and becomes false only when the close button is pressed; a collapsed
        // window returns early with it still true.
        var open = true;
        // The position is applied only the first time the window appears, scaled by the interface
        // scale.
        ImGui.SetNextWindowPos(new float2(380f, 60f) * ImGuiHelper.InterfaceScale, ImGuiCond.FirstUseEver);
        if (!ConsoleStyle.BeginWindow($"PartMenu{part.InstanceId}", part.DisplayName, "DORDEREN-PRT", ref open,
                new float2(360f, 420f) * ImGuiHelper.InterfaceScale))
            return open;
        ConsoleStyle.BeginBody();
        ConsoleStyle.PushWidgetStyle();
        // The fields show the part's pose until one is edited, and Apply moves the part there.
        if (!menuTRS.IsEditing)
        {
            // Refreshed every frame so the fields follow the part while it moves, until an edit
            // freezes them.
            menuTRS.Translation = part.PositionParentAsmb;
            menuTRS.RotationQuat = part.Asmb2ParentAsmb;
            menuTRS.Scale = part.Scale;
        }
        var tree = part.FullPart.Tree;
        // On Apply the cached position matrices are reset so the new pose is used on the next
        // query.
        if (DrawTransformMenu(ref menuTRS))
        {
            part.PositionParentAsmb = menuTRS.Translation;
            part.Asmb2ParentAsmb = menuTRS.RotationQuat;
            part.Scale = menuTRS.Scale;
            tree.ResetCachedPosMatrixValues();
            tree.HasUnsavedChanges = true;
        }

        // Tanks and grain segments are gathered from the whole subtree, not only from the part
        // itself.
        var tanks = new List<Tank>(part.SubtreeModules.Get<Tank>().ToArray());
        if (tanks.Count > 0)
            DrawTankSection(part, tree, tanks);

        var segments = new List<SolidGrainSegment>(part.SubtreeModules.Get<SolidGrainSegment>().ToArray());
        if (segments.Count > 0)
        {
            ImGui.SeparatorText("Solid Motor"u8);
            // Hovering the grain combo highlights only the first segment's part.
            DrawGrainCombo(segments, geometry => AssignMotorGrain(tree, segments, geometry), () => HighlightSegmentPart(segments[0]));
            var motor = FindPartMotor(part);
            DrawGrainReaction(tree, motor, segments);
            if (motor != null)
                DrawNozzleExpansionSection(tree, motor);
            // Reads as partly burnt as soon as any segment that has a grain state differs from its
            // initial mass.
            ImGui.Text(AllGrainsFull(tree, segments) ? "Grains full"u8 : "Grains partly burnt"u8);
        }
        ConsoleStyle.PopWidgetStyle();
        ConsoleStyle.EndBody();
        ConsoleStyle.EndWindow();
        return open;
    }

    /// <summary>
    /// Each tank's mix and contents, a mix combo over the mixes its consumers take (applied to all
    /// the part's tanks and their symmetric counterparts), and the fuel-flow overlay while hovered.
    /// </summary>
    private void DrawTankSection(Part part, PartTree tree, List<Tank> tanks)
    {
        ImGui.SeparatorText("Tanks"u8);
        var states = tree.Moles.States;
        // One line per tank with its mix, substance mass to one decimal and a "(manual)" mark.
        foreach (var tank in tanks)
            ImGui.Text($"{tank.AssignedMix?.Name ?? "Empty"}: {tank.ComputeSubstanceMass(states):0.0} kg{(tank.IsManuallyAssigned ? " (manual)" : "")}");

        // The mixes the tank's consumers take, then every other reaction's.
        var found = new List<TankMixCandidate>();
        // Candidates are found for the first tank only, and the chosen mix is then given to every
        // tank of the part.
        tree.GetCandidateMixes(tanks[0], found);
        var candidates = found.ConvertAll(candidate => candidate.Mix);
        foreach (var reaction in SubstanceLibrary.AllReactions())
            if (reaction is IReactantMix { ReactantMix: { } mix } && !candidates.Exists(listed => listed.SharesReactantSet(mix)))
                candidates.Add(mix);
        // The combo label shows the first tank's mix even when the other tanks hold different
        // ones.
        var open = ImGui.BeginCombo("Mix"u8, tanks[0].AssignedMix?.Name ?? "Empty");
        // The overlay shows where the propellant flows while the combo is hovered or open.
        var showFlow = open || ImGui.IsItemHovered();
        // The overlay is set or cleared every frame, so it turns off as soon as the combo is
        // neither hovered nor open.
        if (!showFlow)
            ClearFuelFlowOverlay(tree);
        else
            foreach (var combustor in tree.RocketCores.GetUsing<Combustor>())
                if (combustor.ResourceManager is { } resourceManager)
                    resourceManager.ShowFlow = true;
        if (open)
        {
            for (var i = 0; i < candidates.Count; i++)
            {
                ImGui.PushID(i);
                // The selected mark compares each candidate with the first tank's mix only.
                if (ImGui.Selectable(candidates[i].Name, SameMix(candidates[i], tanks[0].AssignedMix)))
                {
                    ApplyManualMix(part, tanks, candidates[i]);
                    // ApplyManualMix doesn't mark the tree unsaved, so the mark is set here.
                    tree.HasUnsavedChanges = true;
                }
                ImGui.PopID();
            }
            ImGui.EndCombo();
        }
    }

    /// <summary>
    /// Splits the subtree at the given part off into a new vehicle that keeps the old vehicle's
    /// velocity and sits where the part was, turned by the rotation NormalizeRootRotation returns.
    /// </summary>
    private void Decouple(Vehicle oldVehicle, Part part)
    {
        double3 oldCenterOfMass = oldVehicle.CenterOfMassAsmb;

        // The name prefix "<old id>_" is built once in a 256-char stack buffer, and only the
        // number after it is rewritten on each try.
        Span<char> str = stackalloc char[256];
        var spanBuilder = new Core.SpanBuilder(str);
        spanBuilder.Append(oldVehicle.Id);
        spanBuilder.Append("_");

        // The index where the number is written, just after the underscore.
        int location = spanBuilder.Length;
        int i = 1;
        string candidate;
        // Tries 1, 2, 3 and so on until the name is unused in the current system: for "Probe" with
        // "Probe_1" taken, the result is "Probe_2".
        while (true)
        {
            i.TryFormat(str.Slice(location), out int charsWritten);
            candidate = str.Slice(0, location + charsWritten).ToString();
            if (!Universe.CurrentSystem.All.TryGet(candidate, out _))
            {
                break;
            }
            else
            {
                i += 1;
            }
        }

        double3 cpart = part.PositionParentAsmb;
        // This rotation is used twice: concatenated with the old body orientation for the new
        // vehicle, and to turn the centre-of-mass offset for its spawn position.
        doubleQuat rotation = part.Tree.NormalizeRootRotation();

        doubleQuat rotationBody = Ellatix.Numerics.doubleQuat.Concatenate(rotation, oldVehicle.Body2Cce);

        var newVehicle = Vehicle.CreateVehicle(oldVehicle.System, rotationBody, oldVehicle.BodyRates, oldVehicle.Parent, candidate, part, oldVehicle.Orbit);

        var state = oldVehicle.Orbit.StateVectors;

        // just the offset of the decoupled part (just put it back where it was, but rotate everything to the same direction as the new part)
        double3 spawnDelta = cpart + Double3Ex.Transform(newVehicle.CenterOfMassAsmb - cpart, rotation);
        // The offset from the old centre of mass is turned from assembly axes into the inertial
        // frame, then added to the old orbital position.
        double3 dPosCce = Double3Ex.Transform(spawnDelta - oldCenterOfMass, oldVehicle.GetAsmb2Cci());

        var orbit = Orbit.CreateFromStateCci(oldVehicle.Parent, state.StateTime, state.PositionCci + dPosCce, state.VelocityCci - new double3(0.0, 0.0, 0.0), oldVehicle.OrbitColor);

        newVehicle.Teleport(orbit, rotationBody, null);

        // The new vehicle is added to the parent's children and its per-frame data updated, so it
        // shows up at once.
        oldVehicle.Parent.Children.Add(newVehicle);

        newVehicle.UpdatePerFrameData();
    }

    public bool OnCursorPos(GlfwWindow window, double2 pos)
    {
        // The position is stored on every call, whatever is returned.
        CursorPositionScreen = pos;

        // Returns true only while the highlighted part is grabbed.
        if (Highlighted is not null && Highlighted.Grabbed)
        {
            // skip part highlight while grabbing.
            return true;
        }

        return false;
    }

    private void ResetOrbitCamera()
    {
        // Puts distance, azimuth and elevation back to their start values and clears the focus
        // offset.
        EditingSpace.OrbitView.DistancePower = STARTING_DISTANCE_POWER;
        EditingSpace.OrbitView.Azimuth = STARTING_AZIMUTH;
        EditingSpace.OrbitView.Elevation = 0.0;
        CameraOffset = double3.Zero;
    }

    public void OnFrame(Viewport inViewport, double inDeltaTime)
    {
        var camera = inViewport.GetCamera();
        // The free camera always uses a perspective view, so orthographic mode is turned off when
        // it is active.
        if (IsFreeCameraActive)
            OrthographicCamera = false;
        camera.SetOrthographic(OrthographicCamera);

        if (OrthographicCamera)
        {
            // Half-height is orbit distance times tan(half the field of view), so the ortho view
            // frames what perspective shows at that distance: with a field of view of π/2 and
            // distance 10, the half-height is 10.
            camera.SetOrthoHalfHeight((float)(inViewport.OrbitController.LastDistance * Math.Tan(camera.GetFieldOfView() * 0.5)));
        }

        // An empty editor only resets the camera and leaves free mode; the rest of the frame,
        // including the end-of-frame bookkeeping, is skipped.
        if (IsEmpty)
        {
            ResetOrbitCamera();
            if (inViewport.Mode is CameraMode.Free)
                inViewport.SetCameraMode(CameraMode.Orbit);

            return;
        }

        EditorCamera = inViewport.GetCamera();
        var asmb2Ecl = EditingSpace.Asmb2Ecl;
        var ecl2Ego = EditingSpace.GetMatrixAsmb2Ego(EditorCamera);

        // While a gizmo or part is grabbed, the hover search below is skipped, so the highlight
        // can't jump off the grabbed part.
        bool gizmoOrPartGrabbed = GizmoGrabbed;
        if (Highlighted != null) gizmoOrPartGrabbed |= Highlighted.Grabbed;

        // Uses GrabbedLastFrame, which the previous frame set, because the grab may already have
        // ended this frame.
        if (IsChangeStartOrEnd)
        {
            // Refresh the bounding boxes of the moved subtree and of its symmetry counterparts, then restage.
            if (GrabbedLastFrame is { } grabbed)
            {
                var iterator = new PartTreeIterator(grabbed);
                while (iterator.GetNextNode() is { } descendant)
                {
                    descendant.BoundingBoxVehicleAsmb = descendant.ComputeBoundingBoxVehicleAsmb();
                    // When SymmetryLink is null, the lifted comparison r < null is false and the
                    // loop doesn't run.
                    for (int r = 0; r < descendant.SymmetryLink?.Symmetries.Count; r++)
                    {
                        for (int s = 0; s < descendant.SymmetryLink?.Symmetries[r].Parts.Count; s++)
                        {
                            var counterpart = descendant.SymmetryLink.Value.Symmetries[r].Parts[s];
                            counterpart.BoundingBoxVehicleAsmb = counterpart.ComputeBoundingBoxVehicleAsmb();
                        }
                    }
                }

                // In manual resource-group mode the stages are left as the user set them.
                if (AutomaticResourceGroupMode)
                    grabbed.Tree.ResourceGroupList.CalculateStages();
            }
            if (DirtySourceTree is { } dirtySourceTree)
            {
                // The source tree is restaged only when it isn't the tree already restaged above.
                if (AutomaticResourceGroupMode && dirtySourceTree != GrabbedLastFrame?.Tree)
                    dirtySourceTree.ResourceGroupList.CalculateStages();

                DirtySourceTree = null;
            }

            IsChangeStartOrEnd = false;
        }

        {
            UpdateSelected(in ecl2Ego, asmb2Ecl, inViewport, inDeltaTime);
            UpdateTranslateGizmo(in ecl2Ego, asmb2Ecl, inViewport, inDeltaTime);
            UpdateRotationGizmo(in ecl2Ego, asmb2Ecl, inViewport, inDeltaTime);
            UpdateScaleGizmo(in ecl2Ego, asmb2Ecl, inViewport, inDeltaTime);
            UpdateFuelNodeGizmo(in ecl2Ego, asmb2Ecl, inViewport);

            // Cleared before the highlight and connector updates, so OnKey never reads a connector
            // older than this frame.
            _connectorSnappedConnector = null;

            UpdateHighlighted(in ecl2Ego, asmb2Ecl, inViewport, inDeltaTime);

            UpdateConnectors(in ecl2Ego, asmb2Ecl, inViewport, inDeltaTime);

            // Preview keyframe animations in the editor.
            if (EditingSpace.Parts != null)
                KeyframeAnimationModule.EditorUpdateModules(EditingSpace.Parts, inDeltaTime);
            foreach (var tree in UnattachedPartTrees)
                KeyframeAnimationModule.EditorUpdateModules(tree, inDeltaTime);
        }

        bool isFreeCameraLooking = IsFreeCameraLooking;
        if (gizmoOrPartGrabbed is false && isFreeCameraLooking is false)
        {
            var ray = EditorCamera.ScreenToEgoRay(CursorPositionScreen);
            // A normalized direction keeps hit distances comparable; a zero direction stays zero.
            ray.Direction = Double3Ex.NormalizeOrZero(ray.Direction);

            double minDistance = double.MaxValue;
            GenericGizmo? bestShape = null;
            var bestSegment = -1;

            // The nearest gizmo hit wins; with equal distances, the earlier test (translate,
            // rotation, scale, fuel node) is kept. With no hit, the segment index stays -1.
            if (TranslateGizmo.RaycastEgo(ray, inViewport, out var d1, out var t1))
            {
                if (d1 < minDistance)
                {
                    minDistance = d1;
                    bestShape = TranslateGizmo;
                    bestSegment = t1;
                }
            }

            if (RotationGizmo.RaycastEgo(ray, inViewport, out d1, out var t2))
            {
                if (d1 < minDistance)
                {
                    minDistance = d1;
                    bestShape = RotationGizmo;
                    bestSegment = t2;
                }
            }

            if (ScaleGizmo.RaycastEgo(ray, inViewport, out d1, out var t1_2))
            {
                if (d1 < minDistance)
                {
                    minDistance = d1;
                    bestShape = ScaleGizmo;
                    bestSegment = t1_2;
                }
            }

            if (FuelNodeGizmo.RaycastEgo(ray, inViewport, out d1, out var t3))
            {
                if (d1 < minDistance)
                {
                    minDistance = d1;
                    bestShape = FuelNodeGizmo;
                    bestSegment = t3;
                }
            }

            HighlightedGizmo = bestShape;
            HighlightedGizmoSegmentIndex = bestSegment;

            Part? closestPart = null;

            // Parts are tested only when no gizmo was hit, and the distance is reset so part hits
            // aren't compared with gizmo distances.
            if (HighlightedGizmo == null)
            {
                minDistance = double.MaxValue;

                // A set EditingPart limits the test to that part, and its hit part is used as it
                // is, without moving up to PartParent.
                Part? receiving = EditingPart;

                if (receiving == null)
                {
                    foreach (var part in EditingSpace.AllParts)
                    {
                        if (part.RayCastEgo(in ecl2Ego, ray, out var distanceToEnter, out _, out _, out _, out _, out _, out receiving, out _))
                        {
                            if (minDistance > distanceToEnter)
                            {
                                closestPart = receiving;

                                minDistance = distanceToEnter;
                            }
                        }
                    }

                    // Unattached trees are tested from last to first; the strict comparison keeps
                    // the first hit at a given distance, so focused-space parts win ties.
                    var treeIndex = UnattachedPartTrees.Count;

                    while (treeIndex-- > 0)
                    {
                        foreach (var part in UnattachedPartTrees[treeIndex].Parts)
                        {
                            if (part.RayCastEgo(in ecl2Ego, ray, out var distanceToEnter, out _, out _, out _, out _, out _, out receiving, out _))
                            {
                                if (minDistance > distanceToEnter)
                                {
                                    closestPart = receiving;

                                    minDistance = distanceToEnter;
                                }
                            }
                        }
                    }

                    // The hit part is replaced by its PartParent, so the highlight lands on the
                    // hit part's parent.
                    closestPart = closestPart?.PartParent;
                }
                else
                {
                    if (receiving.RayCastEgo(in ecl2Ego, ray, out var distanceToEnter, out _, out _, out _, out _, out _, out var partHit, out _))
                    {
                        if (minDistance > distanceToEnter)
                        {
                            closestPart = partHit;
                        }
                    }
                }
            }

            // May replace closestPart through the ref, using the part distance just found.
            UpdateFuelHover(ray, in ecl2Ego, minDistance, ref closestPart);

            // Selection flags change only when the highlight moves: the old part and its children
            // are cleared, the new ones are set.
            if (Highlighted != closestPart)
            {
                if (Highlighted != null)
                {
                    Highlighted.Highlighted = false;
                    Highlighted.Selected = false;

                    var highlightedChildren = new PartTreeChildrenIterator(Highlighted);
                    while (highlightedChildren.GetNextNode() is { } child)
                        child.Selected = false;
                }

                if (closestPart != null)
                {
                    // Marks whether the part belongs to the focused tree or to an unattached one.
                    bool connected = closestPart.Tree == EditingSpace.Parts;
                    closestPart.Selected = true;
                    closestPart.SelectedConnected = connected;
                    closestPart.SelectedDisconnected = !connected;

                    var closestChildren = new PartTreeChildrenIterator(closestPart);
                    while (closestChildren.GetNextNode() is { } child)
                    {
                        child.Selected = true;
                        child.SelectedConnected = connected;
                        child.SelectedDisconnected = !connected;
                    }
                }

                Highlighted = closestPart;
            }
        }

        CursorPositionScreenLastFrame = CursorPositionScreen;
        ScrollOffsetThisFrame = 0;

        FaceSnapped = false;
        // Read by the next frame's bounding-box refresh.
        GrabbedLastFrame = Highlighted is { Grabbed: true } ? Highlighted : null;
    }

    static bool IsFreeCameraActive => Program.MainViewport.Mode is CameraMode.Free;
    /// <summary>
    /// True only in free mode while the right mouse button is held; OnKey uses it to skip part
    /// rotation.
    /// </summary>
    static bool IsFreeCameraLookHeld => IsFreeCameraActive && Program.MainViewport.FlyController.IsRightMouseHeld;
    static bool IsFreeCameraLooking => IsFreeCameraActive && Program.MainViewport.FlyController.IsLooking;

    void ToggleEditorFreeCamera()
    {
        var viewport = Program.MainViewport;
        viewport.SetCameraMode(viewport.Mode is CameraMode.Free ? CameraMode.Orbit : CameraMode.Free);
        // Coming back to orbit resets the orbit camera to its start view.
        if (viewport.Mode is CameraMode.Orbit)
            ResetOrbitCamera();
    }

    public bool OnKey(GlfwKeyEvent keyEvent)
    {
        var (window, glfwKeyAction, key, modifier) = keyEvent;
        // Ctrl is tracked on every key event, before any check can return.
        if (key is GlfwKey.LeftControl or GlfwKey.RightControl)
            ControlHeld = glfwKeyAction != GlfwKeyAction.Release;

        // These window toggles and the camera focus are handled before the typing check, so they
        // stay active while text is being typed.
        if (Input.MatchReleased(keyEvent, InputAction.ToggleSaveMenu))
        {
            VehicleSaves.Toggle();
            return true;
        }

        if (Input.MatchReleased(keyEvent, InputAction.ToggleCrewAssignment))
        {
            CrewAssignmentWindow.Toggle();
            return true;
        }

        if (Input.MatchReleased(keyEvent, InputAction.ToggleEditorPartWindow))
        {
            TogglePartWindow();
            return true;
        }

        if (Input.MatchReleased(keyEvent, InputAction.EditorCameraFocus))
        {
            if (Highlighted != null)
                CameraOffset = Double3Ex.Transform(Highlighted.PositionVehicleAsmb, EditingSpace.Asmb2Ecl);
            else
                CameraOffset = double3.Zero;
        }

        // While typing, every other event is reported as handled so editor shortcuts don't fire.
        if (IsUserTyping)
            return true;

        if (Input.MatchPressed(keyEvent, InputAction.EditorToggleFreeCamera) && !IsEmpty)
        {
            ToggleEditorFreeCamera();
            return true;
        }

        // Camera mode keys are reported as handled here without any action.
        if (Input.Matches(keyEvent, InputAction.CameraMode))
            return true;

        // A selected fuel node is deleted before the grabbed-part check below, so one key press
        // deletes only the node.
        if (Input.MatchPressed(keyEvent, InputAction.EditorDelete) && SelectedFuelLink is { } selectedTank && SelectedFuelNodeIndex >= 0 && EditingSpace.Parts is not null)
        {
            EditingSpace.Parts.FuelLinks.RemoveUserNode(selectedTank, SelectedFuelNodeIndex);
            SelectedFuelNodeIndex = -1;
            return true;
        }

        // Only a grabbed part can be deleted; the grab preview and the highlight are cleared with
        // it.
        if (Input.MatchPressed(keyEvent, InputAction.EditorDelete) && Highlighted is { Grabbed: true } deletingPart)
        {
            DeletePart(deletingPart);
            ClearGrabPreview();
            Highlighted = null;
            return true;
        }

        if (Input.MatchPressed(keyEvent, InputAction.EditorDuplicate) && Highlighted is not null)
        {
            DuplicateHighlightedPart();
            return true;
        }

        if (Highlighted is { Grabbed: true } && glfwKeyAction == GlfwKeyAction.Press && !IsFreeCameraLookHeld)
        {
            double3 plusX = double3.UnitX;

            // When the grabbed part is snapped to one of its own connectors, the rotation's +X
            // axis is that connector's X axis.
            if (_connectorSnappedConnector is { } target && ReferenceEquals(target.Parent, Highlighted))
                plusX = Double3Ex.Transform(new double3(1.0, 0.0, 0.0), target.Asmb2ParentAsmb);

            // Rotate the grabbed part by 90°, or by 5° while Shift is held.
            var rot = GetPartRotationFromKey(keyEvent, Math.PI / 2.0, plusX);
            // With Shift held and no match, the key is tried again without Shift at π/36, which is
            // 5°.
            if (rot is null && (modifier & GlfwModifier.Shift) != 0)
                rot = GetPartRotationFromKey(new GlfwKeyEvent(window, glfwKeyAction, key, modifier & ~GlfwModifier.Shift), Math.PI / 36.0, plusX);

            if (rot != null)
            {
                // Apply the rotation in the part's parent-relative frame.
                var anchor = Highlighted.Asmb2ParentAsmbSafe;
                // Conjugating by the part's parent-relative rotation turns the key rotation into
                // that frame.
                var localRotationOffset = anchor * rot.Value * doubleQuat.Inverse(anchor);

                // The offset is multiplied onto the accumulated user rotation and normalized,
                // which keeps rounding error from building up over many presses.
                Highlighted.GrabbedUserRotation = QuaternionEx.NormalizeOrIdentity(doubleQuat.Multiply(Highlighted.GrabbedUserRotation, localRotationOffset));

                return true;
            }
        }

        if (Input.MatchPressed(keyEvent, InputAction.EditorResetPartRotation))
        {
            EditorResetRotation();
            return true;
        }

        if (Input.MatchPressed(keyEvent, InputAction.EditorPrevSymmetryMode))
        {
            // Wraps around: from index 0 with four modes it goes to 3.
            if (_symmetryIndex > 0)
                _symmetryIndex--;
            else
                _symmetryIndex = Symmetries.Length - 1;

            return true;
        }

        if (Input.MatchPressed(keyEvent, InputAction.EditorNextSymmetryMode))
        {
            // Wraps forward: from 3 with four modes it goes to 0.
            _symmetryIndex = (_symmetryIndex + 1) % Symmetries.Length;

            return true;
        }

        if (Input.MatchPressed(keyEvent, InputAction.EditorToggleSymmetryInheritance))
        {
            // Turning inheritance on resets the symmetry mode to the first one.
            if (!InheritSymmetry)
                _symmetryIndex = 0;

            InheritSymmetry = !InheritSymmetry;
            return true;
        }

        if (Input.MatchPressed(keyEvent, InputAction.EditorToggleSnapping))
        {
            RotationSnapping = !RotationSnapping;
            return true;
        }

        // Place mode turns off every gizmo and clears the selection and any half-made fuel-line
        // pair, without dropping a grabbed part.
        if (Input.MatchPressed(keyEvent, InputAction.EditorPlaceMode))
        {
            TranslateGizmoEnabled = false;
            RotationGizmoEnabled = false;
            ScaleGizmoEnabled = false;

            // Release any in-progress selection.
            Selected = null;
            _fuelLinePairFirst = null;
            return true;
        }

        if (Input.MatchPressed(keyEvent, InputAction.EditorTranslateMode))
        {
            // Each gizmo mode turns on one gizmo and drops any grabbed part.
            TranslateGizmoEnabled = true;
            RotationGizmoEnabled = false;
            ScaleGizmoEnabled = false;
            DropGrabbedPart();
            return true;
        }

        if (Input.MatchPressed(keyEvent, InputAction.EditorRotateMode))
        {
            TranslateGizmoEnabled = false;
            RotationGizmoEnabled = true;
            ScaleGizmoEnabled = false;
            DropGrabbedPart();
            return true;
        }

        if (Input.MatchPressed(keyEvent, InputAction.EditorScaleMode))
        {
            TranslateGizmoEnabled = false;
            RotationGizmoEnabled = false;
            ScaleGizmoEnabled = true;
            DropGrabbedPart();
            return true;
        }

        return false;
    }

    public void HighlightConnector(Part.Connector connector)
    {
        // Added to _connectorHighlights, alongside the part row highlights below.
        _connectorHighlights.Add(connector);
    }

    public void HighlightPart(Part part)
    {
        // The part is both flagged and recorded in _partRowHighlights.
        part.HighlightedForResources = true;
        _partRowHighlights.Add(part);
    }
}
