/*
 * Handles part spawning and duplication, moving part trees between the focused and unattached
 * sets, saving, the LAUNCH and VEHICLE panels with their unsaved-changes modal, a TRS edit menu,
 * and the static editor-tag registry. The editing space holds at most one focused tree in
 * EditingSpace.Parts, and every other tree sits in UnattachedPartTrees with its parts drawn
 * FakeTranslucent. SpawnPart, DuplicateHighlightedPart, SetFocusedTree, DeletePart and LoadVehicle
 * each keep that split. Grabbing sets Highlighted, Grabbed and an identity GrabbedUserRotation,
 * and turns off all three gizmos. MarkEditorTagDefinitionsLoaded must run before the flag it sets
 * changes how RegisterTag treats unknown tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Ellatix.Logging;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.ImGuiApi.Internal;
using Ellatix.Localization;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using CommunityToolkit.HighPerformance;
using static Ellatix.Logging.DefaultCategory;


namespace DORDEREN;

public partial class VehicleEditor : IDisposable
{
    /// <summary>
    /// Public and writable, so any caller can replace the default launch location name.
    /// </summary>
    public static string StartingLocation = "CCSFS LC-39A";
    /// <summary>
    /// RGBA in the 0..1 range; the last component, 0.75, makes the highlight partly see-through.
    /// </summary>
    private static readonly double4 GIZMO_HIGHLIGHT = new double4(1.0f, 1.0f, 1.0f, 0.75f);
    /// <summary>
    /// These six tag lists start empty and are filled only by MarkEditorTagDefinitionsLoaded: once
    /// from each definition's flags, then once more for the built-in tags it registers itself.
    /// </summary>
    private static readonly List<EditorTag> _faceSnapBlacklist = [];
    private static readonly List<EditorTag> _rootPartWhitelist = [];
    private static readonly List<EditorTag> _faceSnapTargetWhitelist = [];
    private static readonly List<EditorTag> _faceSnapTargetBlacklist = [];
    private static readonly List<EditorTag> _diameterFilterlist = [];
    private static readonly List<EditorTag> _notaCategorylist = [];

    /// <summary>
    /// Keyed by KeyHash code, not by the tag string, so two strings that give the same code count
    /// as one registered tag.
    /// </summary>
    private static readonly Dictionary<uint, string> _editorTagLookup = [];
    private static readonly List<EditorTag> _editorTags = [];
    /// <summary>
    /// Needs a non-null Highlighted. It copies the highlighted part and its whole subtree into a
    /// new unattached tree, then grabs the copy instead of the original.
    /// </summary>
    private void DuplicateHighlightedPart()
    {
        Part original = this.Highlighted;

        uint counter = 0;
        // Serializing and deserializing the subtree builds new Part objects, so the copy shares no
        // nodes with the original tree.
        PartInstance instance = original.GetReferenceWithChildren(ref counter);
        PartTree newTree = PartTree.Deserialize(instance);
        Part newPart = newTree.Root;
        newPart.FakeTranslucent = true;
        // The iterator returns null after the last descendant. The root was marked translucent
        // above, so every part of the copy ends up translucent, like the rest of
        // UnattachedPartTrees.
        PartTreeChildrenIterator partTreeChildrenIterator = new PartTreeChildrenIterator(newPart);
        while (true)
        {
            Part child = partTreeChildrenIterator.GetNextNode();
            if (child == null)
            {
                break;
            }
            child.FakeTranslucent = true;
        }
        newTree.NormalizeRootRotation();
        UnattachedPartTrees.Add(newTree);
        // Highlight state is cleared before Highlighted is reassigned, so the original part does
        // not keep its highlighted flags.
        this.ClearHighlightedState();
        this.Highlighted = newPart;
        this.Highlighted.Grabbed = true;
        this.Highlighted.GrabbedUserRotation = doubleQuat.Identity;
        this.TranslateGizmoEnabled = false;
        this.RotationGizmoEnabled = false;
        this.ScaleGizmoEnabled = false;
        this.Selected = null;
        this.IsChangeStartOrEnd = true;
        // Makes last frame's cursor equal the current one, so the first frame of the new grab
        // starts with a cursor difference of zero.
        this.CursorPositionScreenLastFrame = CursorPositionScreen;
    }

    /// <summary>
    /// With no focused tree, the new part becomes the root at the assembly origin and is not
    /// grabbed. Otherwise it starts a translucent unattached tree placed on the cursor ray and is
    /// grabbed right away.
    /// </summary>
    public unsafe void SpawnPart(PartTemplate partTemplate,
        in double4x4 matrixVehicleAsmb2Ego, Viewport inViewport)
    {
        this.TranslateGizmoEnabled = false;
        this.RotationGizmoEnabled = false;
        this.ScaleGizmoEnabled = false;
        this.Selected = null;
        bool focusAndMouse = false;

        var part = new Part(partTemplate.Id, partTemplate, null, null);
        part.Tree.ReinitializeDerivedValues();
        // Whether the part becomes the root is decided once here, and the rest of the method
        // branches on this value.
        var createdRoot = EditingSpace.Parts is null;
        if (createdRoot)
            EditingSpace.Parts = part.Tree;
        else
        {
            part.FakeTranslucent = true;
            UnattachedPartTrees.Add(part.Tree);
        }

        var camera = inViewport.GetCamera();
        var ray = camera.ScreenToEgoRay(this.CursorPositionScreen);

        if (createdRoot)
        {
            part.PositionParentAsmb = new(0, 0, 0);
            part.PositionParentAsmbSafe = new(0, 0, 0);
        }
        else
        {
            // The ray goes from ego space into the part's own assembly space by inverting the
            // part's Asmb2Ego matrix.
            var matrixEgo2Asmb = MathEx.Invert(part.MatrixAsmb2Ego(in matrixVehicleAsmb2Ego));
            var rayOrigin2Asmb = Double3Ex.Transform(ray.Origin, matrixEgo2Asmb);
            // Direction uses w = 0, so the translation in the matrix does not move it.
            var rayDir2Asmb = double4.Transform(new double4(ray.Direction, 0.0), matrixEgo2Asmb).RGB;
            // Places the part along the ray at a distance equal to the origin's length. For
            // example, origin (0,0,10) with direction (0,0,-1) lands at (0,0,0).
            var positionAsmb = rayOrigin2Asmb + rayDir2Asmb * rayOrigin2Asmb.Length();
            part.PositionParentAsmb = positionAsmb;
            part.PositionParentAsmbSafe = positionAsmb;
        }

        //  do ModuleInternal real quick
        var moduleInternals = part.Modules.Get<AttachedInternal>();
        if (moduleInternals.Length >= 1)
        {
            foreach (var attachedInternal in moduleInternals)
            {
                PartTemplate child;
                try
                {
                    // A template that fails to resolve is skipped, so the part spawns without that
                    // internal child and no error surfaces.
                    child = ModLibrary.Get<PartTemplate>(attachedInternal.InstanceOf);
                }
                catch
                {
                    continue;
                }
                var internalPart = new Part(child.Id, child,
                    null,
                    null);
                // The child offset is rotated by the parent's Asmb2ParentAsmb and then added to
                // the parent position, so the internal follows the parent's placement.
                internalPart.PositionParentAsmb = part.PositionParentAsmb + Double3Ex.Transform(attachedInternal.PositionParentAsmb,
                    part.Asmb2ParentAsmb);
                internalPart.Asmb2ParentAsmb = attachedInternal.Asmb2ParentAsmb * part.Asmb2ParentAsmb;
                // The Safe copies start equal to the live transform.
                internalPart.PositionParentAsmbSafe = internalPart.PositionParentAsmb;
                internalPart.Asmb2ParentAsmbSafe = internalPart.Asmb2ParentAsmb;
                part.AddChild(internalPart);
                Part.Connection.Connect(part, internalPart);
            }
        }

        // Set on every path through this method, so the block below always runs.
        focusAndMouse = true;
        if (createdRoot)
        {
            IsChangeStartOrEnd = true;
        }
        else
        {
            this.ClearHighlightedState();
            this.Highlighted = part;
            this.Highlighted.Grabbed = true;
            this.Highlighted.GrabbedUserRotation = doubleQuat.Identity;
        }

        if (focusAndMouse)
        {

            // Removes ImGui window focus and queues a left-button release, so the click that
            // started the spawn is not still held in ImGui afterwards.
            ImGui.Internal.FocusWindow(null);
            ImGui.GetIO().AddMouseButtonEvent(0, false);
        }
    }
    /// <summary>
    /// Draws the LAUNCH panel only while no existing vehicle is loaded, so an existing vehicle can
    /// never be launched from here.
    /// </summary>
    public void DrawLaunchUi(Viewport inViewport)
    {
        if (this.ExistingVehicle == null)
        {
            const float launchWindowWidthPx = 400f;
            float2 windowSize = new float2(launchWindowWidthPx * ImGuiHelper.InterfaceScale,
                LaunchWindowHeightPx);
            // Anchors the panel to the bottom-right corner with a 20px scaled margin. With a
            // 1920-wide viewport at x = 0 and scale 1, its left edge sits at 1920 - 400 - 20 =
            // 1500.
            float2 windowPosition = inViewport.Position + new float2(inViewport.Size.X, inViewport.Size.Y) -
                                    windowSize - new float2(20f, 20f) * ImGuiHelper.InterfaceScale;
            ImGui.SetNextWindowPos(in windowPosition, ImGuiCond.Always);
            if (!ConsoleStyle.BeginWindow("LaunchWindow", "LAUNCH", "DORDEREN-LNC", windowSize,
                    ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove))
            {
                return;
            }
            ConsoleStyle.BeginBody();
            ConsoleStyle.PushWidgetStyle();
            ImGuiHelper.BeginColumns(2, false);
            // The name box writes straight into EditingSpace.Id and sets IsUserTyping, which
            // DrawVehicleUi then combines with its own field.
            ImGuiHelper.DrawInput("Vehicle Name"u8, ref EditingSpace.Id, false, out IsUserTyping);
            // Changing the body rebuilds the location list. _selectedLocation is left as it is.
            if (ImGuiHelper.DrawCombo("Launch Body"u8, ref _selectedCelestial, _celestialObjects))
            {
                SetLocations();
            }

            ImGuiHelper.DrawCombo("Location"u8, ref _selectedLocation, _locationObjects);
            ImGuiHelper.EndColumns();
            ConsoleStyle.PopWidgetStyle();
            ConsoleStyle.EndBody();
            ConsoleStyle.BeginFooter();
            ConsoleStyle.FooterRightAlign(ConsoleWidgets.ButtonWidth("CREW ASSIGNMENT") +
                                          ConsoleWidgets.ButtonWidth("LAUNCH VEHICLE") +
                                          ImGui.GetStyle().ItemSpacing.X);
            if (ConsoleWidgets.Button("CREW ASSIGNMENT"))
            {
                CrewAssignmentWindow.Toggle();
            }

            ImGui.SameLine();
            if (ConsoleWidgets.PrimaryButton("LAUNCH VEHICLE"))
            {
                var tree = EditingSpace.Parts;
                // Warns only when a focused tree exists and no seat in it has crew. A null tree
                // goes straight to RequestExit(true).
                if (tree != null && IVASeat.HasNoCrewAssigned(tree))
                {
                    ConfirmActionPopup.Create(() => RequestExit(true),
                        "NO CREW ASSIGNED",
                        "No kittens have been assigned to any seat. Launch anyway?");
                }
                else
                {
                    RequestExit(true);
                }
            }
            ConsoleStyle.EndFooter();
            ConsoleStyle.EndWindow();
        }
    }

    /// <summary>
    /// The VEHICLE panel beside LAUNCH: a save name and one SAVE row per saveable tree, NEW VEHICLE
    /// and EXIT EDITOR; then the unsaved-changes confirmation those two may raise.
    /// </summary>
    public void DrawVehicleUi(Viewport inViewport)
    {
        float2 windowSize = new float2(360f * ImGuiHelper.InterfaceScale, LaunchWindowHeightPx);
        // Left of the LAUNCH panel, on the same bottom margin.
        float2 windowPosition = inViewport.Position + new float2(inViewport.Size.X, inViewport.Size.Y) -
                                windowSize - new float2(440f, 20f) * ImGuiHelper.InterfaceScale;
        ImGui.SetNextWindowPos(in windowPosition, ImGuiCond.Always);
        if (ConsoleStyle.BeginWindow("EditorVehicleWindow", "VEHICLE", "DORDEREN-VEH", windowSize,
                ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove))
        {
            ConsoleStyle.BeginBody();
            ConsoleStyle.PushWidgetStyle();
            ImGuiHelper.BeginColumns(2, false);
            // Set from EditingSpace.Id only while _saveName is null. After that, renaming the
            // vehicle does not change the save name.
            _saveName ??= EditingSpace.Id;
            ImGuiHelper.DrawInput("Save Name"u8, ref _saveName, false, out var typing);
            ImGuiHelper.EndColumns();
            // The LAUNCH panel sets the flag first while it is shown; this field adds to it.
            IsUserTyping = (ExistingVehicle == null && IsUserTyping) || typing;
            var trees = GetSaveableTrees();
            for (var i = 0; i < trees.Count; i++)
            {
                // The loop index scopes each button's ID, so two trees with the same label still
                // get separate buttons.
                ImGui.PushID(i);
                if (ConsoleWidgets.Button($"SAVE {trees[i].Label}"))
                {
                    // CreateSave reads the tree from the _tree field, so it must be assigned
                    // before the call.
                    _tree = trees[i].Tree;
                    CreateSave(_saveName);
                }
                ImGui.PopID();
            }
            ConsoleStyle.PopWidgetStyle();
            ConsoleStyle.EndBody();
            ConsoleStyle.BeginFooter();
            ConsoleStyle.FooterRightAlign(ConsoleWidgets.ButtonWidth("NEW VEHICLE") +
                                          ConsoleWidgets.ButtonWidth("EXIT EDITOR") +
                                          ImGui.GetStyle().ItemSpacing.X);
            if (ConsoleWidgets.Button("NEW VEHICLE"))
                RequestNewVehicle();
            ImGui.SameLine();
            if (ConsoleWidgets.Button("EXIT EDITOR"))
                RequestExit(false);
            ConsoleStyle.EndFooter();
            ConsoleStyle.EndWindow();
        }

        // Called every frame even when the window is collapsed, so a pending confirmation still
        // shows.
        DrawExitConfirm();
    }

    /// <summary>
    /// The modal RequestExit and RequestNewVehicle raise over unsaved work: it lists the trees whose
    /// edits would be lost; DISCARD goes on through FinalizeUnsavedConfirm, CANCEL stays.
    /// </summary>
    private void DrawExitConfirm()
    {
        // Opened only when _showExitConfirm is set. The same modal serves both the exit and the
        // new-vehicle confirmation, and only its title changes.
        if (!_showExitConfirm)
            return;
        var title = _pendingConfirmIsNewVehicle ? "NEW VEHICLE" : "EXIT EDITOR";
        if (!ConsoleStyle.BeginModal("EditorExitConfirm", title, "DORDEREN-EXT",
                new float2(420f, 260f) * ImGuiHelper.InterfaceScale))
            return;
        ConsoleStyle.BeginBody();
        ImGui.TextWrapped("These vehicles have unsaved changes that will be lost:"u8);
        // Reset each frame, so the field holds a tree only while the cursor is over that tree's
        // label in the current frame.
        _exitConfirmHoveredTree = null;
        foreach (var tree in _exitConfirmTargets)
        {
            ImGui.Text(GetTreeLabel(tree));
            if (ImGui.IsItemHovered())
                _exitConfirmHoveredTree = tree;
        }
        ConsoleStyle.EndBody();
        ConsoleStyle.BeginFooter();
        ConsoleStyle.FooterRightAlign(ConsoleWidgets.ButtonWidth("CANCEL") +
                                      ConsoleWidgets.ButtonWidth("DISCARD") +
                                      ImGui.GetStyle().ItemSpacing.X);
        if (ConsoleWidgets.Button("CANCEL"))
            _showExitConfirm = false;
        ImGui.SameLine();
        if (ConsoleWidgets.PrimaryButton("DISCARD"))
        {
            // The flag is cleared before FinalizeUnsavedConfirm runs, so the modal is not drawn
            // again next frame.
            _showExitConfirm = false;
            FinalizeUnsavedConfirm();
        }
        ConsoleStyle.EndFooter();
        ConsoleStyle.EndModal();
    }

    /// <summary>
    /// Edits write straight into menuTRS through refs. The method returns true only when Apply is
    /// pressed after at least one field changed, and that also resets IsEditing.
    /// </summary>
    public bool DrawTransformMenu(ref MenuTRSHolder menuTRS)
    {
        ref double3 t = ref menuTRS.Translation;
        ref doubleQuat r = ref menuTRS.RotationQuat;
        ref double3 s = ref menuTRS.Scale;
        if (ImGui.TreeNode("TRS"u8))
        {
            // Cell padding: 0 horizontal and 1 vertical.
            const float WidthPercent = 0f;
            const float HeightPercent = 1f;

            if (ImGui.TreeNode("Translation (XYZ)"u8))
            {
                ImGui.PushStyleVar(ImGuiStyleVar.CellPadding, new float2(WidthPercent, HeightPercent));
                if (ImGui.BeginTable("Translation table"u8, 3, ImGuiTableFlags.NoPadInnerX))
                {
                    ImGui.TableNextRow();
                    ImGui.TableNextColumn();
                    // Width -1 makes each input fill its table column.
                    ImGui.PushItemWidth(-1);
                    if (ImGui.InputDouble("##TranslationX"u8, ref t.X))
                        menuTRS.IsEditing = true;
                    ImGui.PopItemWidth();
                    ImGui.TableNextColumn();
                    ImGui.PushItemWidth(-1);
                    if (ImGui.InputDouble("##TranslationY"u8, ref t.Y))
                        menuTRS.IsEditing = true;
                    ImGui.PopItemWidth();
                    ImGui.TableNextColumn();
                    ImGui.PushItemWidth(-1);
                    if (ImGui.InputDouble("##TranslationZ"u8, ref t.Z))
                        menuTRS.IsEditing = true;
                    ImGui.PopItemWidth();
                    ImGui.EndTable();
                }
                ImGui.PopStyleVar();
                ImGui.TreePop();
            }
            if (ImGui.TreeNode("Rotation (Quat: WXYZ)"u8))
            {
                ImGui.PushStyleVar(ImGuiStyleVar.CellPadding, new float2(WidthPercent, HeightPercent));
                if (ImGui.BeginTable("Rotation table"u8, 4, ImGuiTableFlags.NoPadInnerX))
                {
                    ImGui.TableNextRow();
                    ImGui.TableNextColumn();
                    ImGui.PushItemWidth(-1);
                    // Components are edited one by one and nothing here renormalizes the
                    // quaternion.
                    if (ImGui.InputDouble("##RotationW"u8, ref r.W))
                        menuTRS.IsEditing = true;
                    ImGui.PopItemWidth();
                    ImGui.TableNextColumn();
                    ImGui.PushItemWidth(-1);
                    if (ImGui.InputDouble("##RotationX"u8, ref r.X))
                        menuTRS.IsEditing = true;
                    ImGui.PopItemWidth();
                    ImGui.TableNextColumn();
                    ImGui.PushItemWidth(-1);
                    if (ImGui.InputDouble("##RotationY"u8, ref r.Y))
                        menuTRS.IsEditing = true;
                    ImGui.PopItemWidth();
                    ImGui.TableNextColumn();
                    ImGui.PushItemWidth(-1);
                    if (ImGui.InputDouble("##RotationZ"u8, ref r.Z))
                        menuTRS.IsEditing = true;
                    ImGui.PopItemWidth();
                    ImGui.EndTable();
                }
                ImGui.PopStyleVar();
                ImGui.TreePop();
            }
            if (ImGui.TreeNode("Scale (XYZ)"u8))
            {
                ImGui.PushStyleVar(ImGuiStyleVar.CellPadding, new float2(WidthPercent, HeightPercent));
                if (ImGui.BeginTable("Scale table"u8, 3, ImGuiTableFlags.NoPadInnerX))
                {
                    ImGui.TableNextRow();
                    ImGui.TableNextColumn();
                    ImGui.PushItemWidth(-1);
                    if (ImGui.InputDouble("##ScaleX"u8, ref s.X))
                        menuTRS.IsEditing = true;
                    ImGui.PopItemWidth();
                    ImGui.TableNextColumn();
                    ImGui.PushItemWidth(-1);
                    if (ImGui.InputDouble("##ScaleY"u8, ref s.Y))
                        menuTRS.IsEditing = true;
                    ImGui.PopItemWidth();
                    ImGui.TableNextColumn();
                    ImGui.PushItemWidth(-1);
                    if (ImGui.InputDouble("##ScaleZ"u8, ref s.Z))
                        menuTRS.IsEditing = true;
                    ImGui.PopItemWidth();
                    ImGui.EndTable();
                }
                ImGui.PopStyleVar();
                ImGui.TreePop();
            }

            ImGui.TreePop();
            // Apply with no pending edit returns false, so nothing is applied twice.
            if (ImGui.Button("Apply"u8) && menuTRS.IsEditing)
            {
                menuTRS.IsEditing = false;
                return true;
            }
        }
        return false;
    }
    private void CreateSave(string name)
    {
        // An empty or null name returns without saving.
        if (string.IsNullOrEmpty(name)) return;
        UncompressedVehicleSave.FromRootPart(_tree!, name);
    }
    /// <summary>
    /// The focused tree comes first, then unattached trees in list order. Capacity is the
    /// unattached count plus one for the focused tree.
    /// </summary>
    public List<(string Label, PartTree Tree)> GetSaveableTrees()
    {
        var result = new List<(string Label, PartTree Tree)>(UnattachedPartTrees.Count + 1);
        if (EditingSpace.Parts != null)
            result.Add((GetTreeLabel(EditingSpace.Parts), EditingSpace.Parts));
        foreach (var tree in UnattachedPartTrees)
            result.Add((GetTreeLabel(tree), tree));
        return result;
    }

    private string GetTreeLabel(PartTree tree)
    {
        // The existing vehicle's tree is labeled by the vehicle id. Every other tree gets its
        // root's DisplayName and InstanceId, for example "Tank-7".
        if (ExistingVehicle != null && tree == ExistingVehicle.Parts)
            return $"{ExistingVehicle.Id} (Existing Vehicle)";
        return $"{tree.Root.DisplayName}-{tree.Root.InstanceId}";
    }

    /// <summary>
    /// Swaps the focused tree: the old one goes to the unattached list and turns translucent, and
    /// the new one leaves it and turns opaque. Focusing the tree that is already focused does
    /// nothing.
    /// </summary>
    public void SetFocusedTree(PartTree newFocus)
    {
        if (newFocus == EditingSpace.Parts)
            return;
        var prev = EditingSpace.Parts;
        if (prev != null)
        {
            UnattachedPartTrees.Add(prev);
            foreach (var part in prev.Parts)
                part.FakeTranslucent = true;
        }
        // List.Remove returns false on a miss, so a tree that was not in the list still becomes
        // the focused tree.
        UnattachedPartTrees.Remove(newFocus);
        EditingSpace.Parts = newFocus;
        foreach (var part in newFocus.Parts)
            part.FakeTranslucent = false;
        // Recenters the camera on the new root, moved from vehicle assembly space by Asmb2Ecl.
        CameraOffset = Double3Ex.Transform(newFocus.Root.PositionVehicleAsmb, EditingSpace.Asmb2Ecl);
    }

    /// <summary>
    /// Deleting a root drops its whole tree from the editing space. Deleting any other part only
    /// disconnects that part from its tree.
    /// </summary>
    public void DeletePart(Part part)
    {
        var isCurrentRoot = part.Tree.Root == part
                            && EditingSpace.Parts != null
                            && part.Tree == EditingSpace.Parts;
        if (isCurrentRoot)
            EditingSpace.Parts = null;
        if (part.Tree.Root == part)
            UnattachedPartTrees.Remove(part.Tree);
        DisconnectFromTree(part);
        IsChangeStartOrEnd = true;
        // When the focused root is deleted, the first unattached tree, if there is one, becomes
        // focused. Otherwise nothing is focused.
        if (isCurrentRoot && UnattachedPartTrees.Count > 0)
            SetFocusedTree(UnattachedPartTrees[0]);
    }

    /// <summary>
    /// Tank and seat assignments are checked before the tree is placed. The tree becomes focused
    /// only if nothing is focused yet; otherwise it is added as a translucent unattached tree.
    /// </summary>
    public void LoadVehicle(PartTree parts)
    {
        ApplyTankAssignments(parts);
        CrewAssignmentWindow.ValidateSeatAssignments(
            parts,
            ExistingVehicle?.Id ?? EditingSpace.Id,
            ExistingVehicle?.HasLaunched ?? false);
        if (EditingSpace.Parts == null)
            EditingSpace.Parts = parts;
        else
        {
            foreach (var part in parts.Parts)
                part.FakeTranslucent = true;
            UnattachedPartTrees.Add(parts);
        }
        // Cleared last, so the setup above does not mark a freshly loaded tree as having unsaved
        // changes.
        parts.HasUnsavedChanges = false;
    }

    /// <summary>
    /// Requires a non-null _selectedCelestial. Only LandmarkReference locations become entries,
    /// each wrapped in a SituationTemplate that reuses the location id as its own id.
    /// </summary>
    private void SetLocations()
    {
        _locationObjects.Clear();
        var celestial = _selectedCelestial!.Celestial;
        foreach (var location in celestial.BodyTemplate.Locations)
        {
            if (location is LandmarkReference)
            {
                var situation = new SituationTemplate
                {
                    Id = location.Id,
                    CelestialId = celestial.BodyTemplate.Id,
                    LocationId = location.Id
                };
                _locationObjects.Add(new LocationObject(situation));
            }
        }
    }

    /// <summary>
    /// Must be called after all EditorTagDef presets have been loaded.
    /// </summary>
    public static void MarkEditorTagDefinitionsLoaded()
    {
        // Each definition's flags choose which lists its tag joins, and one definition can be in
        // several lists.
        foreach (var etd in ModLibrary.AllEditorTagDefinitions.GetList())
        {
            if (etd.FaceSnapBlacklist)
                _faceSnapBlacklist.Add(new EditorTag(KeyHash.Make(etd.Id), etd.Id));
            if (etd.RootPartWhitelist)
                _rootPartWhitelist.Add(new EditorTag(KeyHash.Make(etd.Id), etd.Id));
            if (etd.FaceSnapTargetWhitelist)
                _faceSnapTargetWhitelist.Add(new EditorTag(KeyHash.Make(etd.Id), etd.Id));
            if (etd.FaceSnapTargetBlacklist)
                _faceSnapTargetBlacklist.Add(new EditorTag(KeyHash.Make(etd.Id), etd.Id));
            if (etd.DiameterFilterlist)
                _diameterFilterlist.Add(new EditorTag(KeyHash.Make(etd.Id), etd.Id));
            if (etd.NotaCategory)
                _notaCategorylist.Add(new EditorTag(KeyHash.Make(etd.Id), etd.Id));
        }
        // Built-in tags are registered only when their hash is not already in the lookup. These
        // calls come before the flag is set, so RegisterTag stores them without a warning.
        if (!_editorTagLookup.ContainsKey(EditorTag.All.Hash))
        {
            StringReference tag = new StringReference { Value = EditorTag.All.Tag };
            RegisterTag(tag);
            _notaCategorylist.Add(EditorTag.All);
        }
        if (!_editorTagLookup.ContainsKey(EditorTag.Capsules.Hash))
        {
            StringReference tag = new StringReference { Value = EditorTag.Capsules.Tag };
            RegisterTag(tag);
            _faceSnapBlacklist.Add(EditorTag.Capsules);
            _rootPartWhitelist.Add(EditorTag.Capsules);
            _faceSnapTargetWhitelist.Add(EditorTag.Capsules);
            _diameterFilterlist.Add(EditorTag.Capsules);
        }
        if (!_editorTagLookup.ContainsKey(EditorTag.Hidden.Hash))
        {
            StringReference tag = new StringReference { Value = EditorTag.Hidden.Tag };
            RegisterTag(tag);
            _notaCategorylist.Add(EditorTag.Hidden);
        }
        if (!_editorTagLookup.ContainsKey(EditorTag.Engines.Hash))
        {
            StringReference tag = new StringReference { Value = EditorTag.Engines.Tag };
            RegisterTag(tag);
            _faceSnapBlacklist.Add(EditorTag.Engines);
            _rootPartWhitelist.Add(EditorTag.Engines);
            _diameterFilterlist.Add(EditorTag.Engines);
        }
        if (!_editorTagLookup.ContainsKey(EditorTag.Interstage.Hash))
        {
            StringReference tag = new StringReference { Value = EditorTag.Interstage.Tag };
            RegisterTag(tag);
            _faceSnapBlacklist.Add(EditorTag.Interstage);
            _rootPartWhitelist.Add(EditorTag.Interstage);
            _diameterFilterlist.Add(EditorTag.Interstage);
        }
        if (!_editorTagLookup.ContainsKey(EditorTag.Radial.Hash))
        {
            StringReference tag = new StringReference { Value = EditorTag.Radial.Tag };
            RegisterTag(tag);
            _faceSnapTargetBlacklist.Add(EditorTag.Radial);
            _notaCategorylist.Add(EditorTag.Radial);
        }
        _editorTagDefinitionsLoaded = true;
    }

    /// <summary>
    /// Returns a tag for any string, new or known. Only a first registration changes state: before
    /// the definitions are loaded it is added to _editorTags, and after that it logs a warning and
    /// is not added.
    /// </summary>
    public static EditorTag RegisterTag(StringReference editorTag)
    {
        KeyHash keyHash = KeyHash.Make((string)editorTag);
        EditorTag tag = new EditorTag(keyHash, (string)editorTag);
        if (_editorTagLookup.TryAdd(keyHash.Code, (string)editorTag))
        {
            if (_editorTagDefinitionsLoaded)
                Log.Warning($"Part references EditorTag '{(string)editorTag}' that has no EditorTagDef definition. Add an EditorTagDef to an XML file.");
            else
                _editorTags.Add(tag);
        }
        return tag;
    }

    /// <summary>
    /// Does nothing until the part window exists. Each time the toggle leaves the grid shown, the
    /// capsules selection is applied.
    /// </summary>
    public static void TogglePartWindow()
    {
        if (_partWindow == null) return;
        _partWindow.Toggle();
        if (_partWindow.IsGridShown)
            _partWindow.SelectCapsules();
    }
    public static void ResetPartDiameterCache()
    {
        PartWindow.ResetDiameterCache();
    }
}
