using System;
using System.Collections.Generic;
using System.Linq;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;
using Core;
using DORDEREN.Rendering.Thumbnails;

namespace DORDEREN;

public partial class VehicleEditor : IDisposable
{
    static bool _editorTagDefinitionsLoaded;
    public Vehicle ExistingVehicle;
    public VehicleEditingSpace EditingSpace;
    public GenericGizmo BoxGizmo;
    /// <summary>
    /// Face snapping needs a grabbed highlighted part whose editor tags match no blacklist entry.
    /// </summary>
    public bool FaceSnapping => Highlighted is { Grabbed: true } && !EditorTag.MatchAny(Highlighted.Template.EditorTags.AsSpan(), _faceSnapBlacklist.AsSpan());
    public Part Highlighted;
    public Part Selected;
    public Part GrabbedLastFrame;
    public Part EditingPart;
    public GenericGizmo TranslateGizmo;
    public Part TranslateLockedSelected;
    public GenericGizmo RotationGizmo;
    public GenericGizmo ScaleGizmo;

    /// <summary>The fuel link currently selected in the editor, or null.</summary>
    public FuelLink SelectedFuelLink;

    /// <summary>Grab gizmo for editing a fuel link's waypoint nodes.</summary>
    public GenericGizmo FuelNodeGizmo;

    /// <summary>The fuel link whose hose is under the cursor, or null.</summary>
    FuelLink _hoveredFuelLink;

    /// <summary>The mouse-picked point on <see cref="_hoveredFuelLink"/>, in vehicle ASMB coordinates.</summary>
    double3 _hoveredFuelPointVehicleAsmb;

    /// <summary>Pick radius around a fuel node.</summary>
    const double FUEL_NODE_HANDLE_RADIUS = 0.16;

    /// <summary>Extra distance (m) the mouse may stray from a fuel hose and still count as hovering it.</summary>
    const double FUEL_HOSE_PICK_SLACK = 0.15;

    Part.Connector _connectorSnappedConnector;

    const double STARTING_DISTANCE_POWER = 30.0;
    const double STARTING_AZIMUTH = -2.0943951023931953;
    const double STARTING_ELEVATION = 0.0;
    /// <summary>
    /// Rotation snap step in radians, pi / 12, which is 15 degrees.
    /// </summary>
    public const double SNAP_ANGLE = 0.2617993877991494;

    /// <summary>
    /// Compared against squared distances, so no root is taken; the radius is 50.
    /// </summary>
    const double FROM_SURFACE_CAPTURE_RADIUS_SQ = 2500.0;
    const double FROM_SURFACE_WEIGHT_CURSOR = 1.0;
    const double FROM_SURFACE_WEIGHT_FACING = 0.35;
    const double FROM_SURFACE_WEIGHT_DEPTH = 0.25;
    /// <summary>
    /// The last-used connector gets this bias so the snap does not jump between candidates of
    /// nearly equal score.
    /// </summary>
    const double FROM_SURFACE_HYSTERESIS_BIAS = 0.15;

    const float LEFT_WIDGET_WIDTH = 400f;
    const float NEW_VEHICLE_MODAL_WIDTH = 420f;
    const float NEW_VEHICLE_MODAL_HEIGHT = 150f;
    const float UNSAVED_MODAL_WIDTH = 460f;
    const float UNSAVED_MODAL_BASE_HEIGHT = 200f;
    const float PART_WINDOW_WIDTH = 400f;
    const float PART_WINDOW_HEIGHT = 620f;
    const float SUBPART_WINDOW_WIDTH = 340f;
    const float SUBPART_WINDOW_HEIGHT = 260f;

    /// <summary>
    /// 240 px at scale 1, 360 px at scale 1.5.
    /// </summary>
    internal static float LaunchWindowHeightPx => 240f * ImGuiHelper.InterfaceScale;

    /// <summary>
    /// Connecting only applies to a grabbed part whose template has at least one connector.
    /// </summary>
    public bool Connecting => Highlighted is { Grabbed: true } && Highlighted.Template.Connectors.Count > 0;
    /// <summary>
    /// Index 0 of Symmetries is 1, so index 0 means no radial symmetry; _symmetryIndex must stay
    /// within 0 to 5.
    /// </summary>
    public bool RadialSymmetry => _symmetryIndex > 0;
    public int SymmetryAmount => Symmetries[_symmetryIndex];
    internal static float PartThumbnailSizePx => 64 * ImGuiHelper.InterfaceScale;
    internal static float EditorEdgePaddingPx => 20 * ImGuiHelper.InterfaceScale;
    /// <summary>
    /// Never thinner than 1 px, even at interface scales below 1.
    /// </summary>
    internal static float EditorSeparatorThicknessPx => MathF.Max(1.0f, 1 * ImGuiHelper.InterfaceScale);
    internal static float EditorGridSpacingPx => 8 * ImGuiHelper.InterfaceScale;
    internal static float EditorGridHalfSpacingPx => EditorGridSpacingPx * 0.5f;
    internal static float2 ToolButtonSize
    {
        get
        {
            var framePadding = ImGui.GetStyle().FramePadding;
            var thumb = PartThumbnailSizePx;
            // E.g. a 64 px thumbnail with 4 x 3 frame padding gives a 72 x 70 button.
            return new float2(thumb + framePadding.X * 2, thumb + framePadding.Y * 2);
        }
    }
    static float ToolRowVerticalPaddingPx => EditorGridSpacingPx;
    /// <summary>Height of a tool row: button height plus padding, and never shorter than the symmetry <see cref="ConsoleWidgets.BinZoneHeightPx"/>.</summary>
    internal static float ToolRowHeight => MathF.Max(ConsoleWidgets.ButtonHeight + ToolRowVerticalPaddingPx * 2.0f, ConsoleWidgets.BinZoneHeightPx);
    /// <summary>
    /// A null Parts means no tree has been placed yet.
    /// </summary>
    public bool IsEmpty => EditingSpace.Parts == null;
    double _rotationSnapAccumulator;
    double _rotationSnapInitialTwist;
    double _rotationSnapAppliedTotal;
    bool _rotationSnapAligned;                  // _rotationSnapInitialTwist is valid
    internal const int GIZMO_BUTTON_SLOTS = 5;
    internal const int SYMMETRY_BUTTON_SLOTS = 4;
    internal const float DIAMETER_COMBO_WIDTH_FRACTION = 0.5f;   // see _partWindow draw
    internal PartTree DirtySourceTree;
    /// <summary>True while any editor gizmo (translate / rotate / scale) is enabled.</summary>
    bool AnyGizmoEnabled => TranslateGizmoEnabled || RotationGizmoEnabled || ScaleGizmoEnabled;
    int _symmetryIndex = 0;

    public bool TranslateGizmoEnabled = false;
    public bool TranslateGizmoLocked = false;
    public bool RotationGizmoEnabled = false;
    public bool ScreenSpaceRotationEnabled = false;
    public bool ScaleGizmoEnabled = false;
    public bool GizmoIsASMBFrame = false;
    public GenericGizmo HighlightedGizmo = null;
    /// <summary>Pick region of the highlighted gizmo that the cursor hit, or -1.</summary>
    public int HighlightedGizmoSegmentIndex = -1;
    public bool GizmoGrabbed = false;
    public int SelectedFuelNodeIndex = -1;
    int _hoveredFuelSegment = -1;
    int _hoveredFuelNodeIndex = -1;
    public bool FaceSnapped = false; // Bit for snapping
    public bool RotationSnapping = true;
    readonly int[] Symmetries = new[] { 1, 2, 3, 4, 6, 8 };
    public bool InheritSymmetry = true;
    public bool IsChangeStartOrEnd = false;
    public List<PartMenu> PartMenus = new List<PartMenu>();
    public List<SubPartMenu> SubPartMenus = new List<SubPartMenu>();
    public Part ForceFocused = null;
    public bool ControlHeld;
    /// <summary>Connectors found under the cursor in the last highlight pass.</summary>
    readonly List<FromSurfaceCandidate> _fromSurfaceCandidates = new();
    /// <summary>Index in <see cref="_fromSurfaceCandidates"/> last used for a from-surface snap; -1 when none.</summary>
    int _lastFromSurfaceConnectorIndex = -1;
    Part _lastFromSurfaceConnectorPart;
    public double2 CursorPositionScreen = new double2(0, 0);
    public double2 CursorPositionScreenLastFrame = new double2(0, 0);
    public double ScrollOffsetThisFrame = 0;
    public bool IsUserTyping = false;
    public List<PartTree> UnattachedPartTrees = new List<PartTree>();
    int _grabPreviewSnapConnectorIndex = -1;
    readonly List<GrabPreviewCopy> _grabPreviewCopies = new();
    /// <summary>Part the grab preview applies to; null when none.</summary>
    Part _grabPreviewPart;
    Part _grabPreviewSnapParent;
    int _grabPreviewSymmetryAmount;
    bool _grabPreviewInherit;
    public bool OrthographicCamera = false;
    public ThumbnailDynamic DynamicThumbnail;
    public double3 CameraOffset = double3.Zero;
    public readonly PartArchetypes Archetypes = new();
    private List<CelestialObject> _celestialObjects = new List<CelestialObject>();
    private List<LocationObject> _locationObjects = new List<LocationObject>();
    PartTemplate _hoveredPartTemplate;
    CelestialObject _selectedCelestial;
    LocationObject _selectedLocation;
    bool _showNewVehicleConfirm;
    /// <summary>True while the Exit Editor modal is up.</summary>
    bool _showExitConfirm;
    public bool LaunchNewVehicle = false;
    bool _pendingLaunchOnExit;
    /// <summary>Trees a committed modal save/discard must tear down.</summary>
    readonly List<PartTree> _exitConfirmTargets = new();
    bool _pendingConfirmIsNewVehicle;
    StringInputPopup _exitConfirmPendingSave;
    PartTree _exitConfirmHoveredTree;
    const string BIN_LABEL = "BIN";
    const string BIN_ID = "SymmetryBin";
    const float MINIMUM_AREA_RATIO_MULTIPLIER = 0.5f;
    const float MAXIMUM_AREA_RATIO_MULTIPLIER = 2f;
    public Camera EditorCamera;
    Part _fuelLinePairFirst;
    FlowRuleObject _selectedFlowRule;
    const string FUEL_PORT_TEMPLATE_ID = "CoreFuelTankA_Prefab_FuelPortA";
    public const double SCALE_DIAMETER_INCREMENT_M = 0.25;
    const double MINIMUM_SCALE = 0.5;
    const double MAXIMUM_SCALE = 2.0;
    const double MINIMUM_POSITIVE_SCALE = 1e-06;
    double _scaleDragRaw;
    public const double SCROLL_SENSITIVITY = 2.0;
    public const double MOUSE_ROTATE_MULTIPLIER = 0.01;
    public const double MOUSE_ROTATE_PROPORTION_CONSTRAINT = 6.0;
    static PartWindow _partWindow;
    PartTree _tree;
    string _saveName;
    IFollowable _fallbackObject = Universe.CurrentSystem.GetWorldSun();
    readonly List<KittenComboOption> _kittenOptions = new();
    readonly List<List<Tank>> _tankGroups = new();
    readonly List<Tank> _tankScope = new();
    readonly List<TankMixCandidate> _tankCandidates = new();
    readonly List<SolidGrainSegment> _grainScope = new();
    readonly List<SolidGrainSegment> _grainDetailScope = new();
    /// <summary>
    /// Each curve keeps 96 samples; the three arrays are reused rather than reallocated.
    /// </summary>
    readonly float[] _thrustCurveSamples = new float[96];
    readonly float[] _ispCurveSamples = new float[96];
    readonly float[] _chamberPressureCurveSamples = new float[96];
    readonly MeshReference _enclosureMesh = ModLibrary.Get<MeshReference>("BoxInterior");
    readonly TextureReference _defaultAlbedo = ModLibrary.Get<TextureReference>("DefaultAlbedo");
    readonly TextureReference _defaultNormalMap = ModLibrary.Get<TextureReference>("DefaultNormalMap");
    readonly TextureReference _defaultPbrMap = ModLibrary.Get<TextureReference>("DefaultPbrMap");
    readonly List<Part> _partRowHighlights = new();
    readonly List<Part.Connector> _connectorHighlights = new();

    public VehicleEditor(Vehicle inEditingVehicle, bool newVehicle)
    {
        GameSaves.Close();

        Build(inEditingVehicle, newVehicle);
        DefaultCategory.Log.Debug("vehicle editor opened");
    }

    ~VehicleEditor()
    {
        Dispose();
    }

    /// <summary>
    /// Unregisters the editor's gizmos from the shared gizmo renderer.
    /// </summary>
    public void Dispose()
    {
        BoxGizmo?.Dispose();
        TranslateGizmo?.Dispose();
        RotationGizmo?.Dispose();
        ScaleGizmo?.Dispose();
        FuelNodeGizmo?.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Returns -1 unless the window is hovered and the mouse lies inside the track; e.g. a 400 px
    /// track with 5 segments gives 80 px each, so a mouse 170 px in gives index 2.
    /// </summary>
    static int GetHoveredSegmentIndex(float2 trackMin, float trackWidth, float trackHeight, int segmentCount)
    {
        if (!ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows)) return -1;
        var mouse = ImGui.GetMousePos();
        if (mouse.X < trackMin.X || mouse.X >= trackMin.X + trackWidth ||
            mouse.Y < trackMin.Y || mouse.Y >= trackMin.Y + trackHeight)
            return -1;
        float segW = trackWidth / segmentCount;
        int hoveredIndex = (int)((mouse.X - trackMin.X) / segW);
        // The clamp keeps float rounding at the right edge from yielding segmentCount.
        return Math.Clamp(hoveredIndex, 0, segmentCount - 1);
    }

    /// <summary>Opens one toolbar chip: a padding-free child of the row height with the widget cursor vertically centred. Pair with <see cref="EndToolChip"/>.</summary>
    static void BeginToolChip(ReadOnlySpan<char> childId, float width, float rowHeight, out float2 chipMin, out float chipHeight)
    {
        // Padding is zeroed before BeginChild so the child starts flush; EndToolChip pops it after
        // EndChild in the reverse order.
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, default(float2));
        ImGui.BeginChild((ImString)childId, new float2(width, rowHeight), ImGuiChildFlags.None, ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse | ImGuiWindowFlags.NoBackground);
        chipHeight = ConsoleStyle.FrameHeightPx;
        // Centres the frame in the row, e.g. rowHeight 80 and chipHeight 24 put the cursor at y
        // 28.
        ImGui.SetCursorPosY((rowHeight - chipHeight) * 0.5f);
        chipMin = ImGui.GetCursorScreenPos();             // cursor y is now the chip top
    }

    static void EndToolChip()
    {
        ImGui.EndChild();
        ImGui.PopStyleVar();
    }

    /// <summary>Draws the edge-only console bezel around one toolbar control.</summary>
    static void DrawConsoleStrip(float2 min, float2 size) => ConsoleStyle.DrawPanelBezel(min, size, ImDrawFlags.RoundCornersAll, edgeOnly: true);

    internal static void DrawConsolePanelBezel(float2 min, float2 size, ImDrawFlags corners) => ConsoleStyle.DrawPanelBezel(min, size, corners, edgeOnly: false);

    /// <summary>
    /// Draws the gizmo-tool selector and, while translate or rotate is active, the reference-frame toggle. Enabling a
    /// tool turns the other tools off and drops any grabbed part.
    /// </summary>
    internal void DrawGizmoToolbarButtons()
    {
        float2 buttonSize = ToolButtonSize;
        float rowHeight = ToolRowHeight;
        // --- Row 1 — the exclusive gizmo tools ---
        float toolWidth = buttonSize.X * _gizmoToolSegments.Length + EditorGridSpacingPx * (_gizmoToolSegments.Length - 1);
        // Values 0 to 3 are none, translate, rotate and scale, and must follow the order of
        // _gizmoToolSegments.
        int gizmoToolActive = TranslateGizmoEnabled ? 1 : RotationGizmoEnabled ? 2 : ScaleGizmoEnabled ? 3 : 0;
        BeginToolChip("GizmoToolSeg", toolWidth, rowHeight,
            out float2 toolMin, out float toolH);
        int gizmoToolIndex = ConsoleWidgets.Segmented("GizmoTool", _gizmoToolSegments, gizmoToolActive);
        EndToolChip();
        int gizmoToolHover = GetHoveredSegmentIndex(toolMin, toolWidth, toolH, _gizmoToolSegments.Length); // -1 when not hovered
        // Any index outside 0 to 3 leaves the tool state untouched.
        switch (gizmoToolIndex)
        {
            case 0: // None
                TranslateGizmoEnabled = false;
                RotationGizmoEnabled = false;
                ScaleGizmoEnabled = false;
                Selected = null;
                break;
            case 1: // Translate
                TranslateGizmoEnabled = !TranslateGizmoEnabled;
                // Turning one tool on switches the other two off, so at most one gizmo is enabled
                // at a time.
                if (TranslateGizmoEnabled) { RotationGizmoEnabled = false; ScaleGizmoEnabled = false; DropGrabbedPart(); }
                // Selection is cleared once the last tool has been switched off.
                if (!AnyGizmoEnabled) Selected = null;
                break;
            case 2: // Rotate
                RotationGizmoEnabled = !RotationGizmoEnabled;
                if (RotationGizmoEnabled) { TranslateGizmoEnabled = false; ScaleGizmoEnabled = false; DropGrabbedPart(); }
                if (!AnyGizmoEnabled) Selected = null;
                break;
            case 3: // Scale
                ScaleGizmoEnabled = !ScaleGizmoEnabled;
                if (ScaleGizmoEnabled) { TranslateGizmoEnabled = false; RotationGizmoEnabled = false; DropGrabbedPart(); }
                if (!AnyGizmoEnabled) Selected = null;
                break;
        }
        if (gizmoToolHover >= 0)
        {
            // The buffer has to hold the longest mode label plus its key binding.
            Span<char> trackBuf = stackalloc char[128];
            var tooltipBuilder = new SpanBuilder(trackBuf);
            if (gizmoToolHover == 0) { tooltipBuilder.Append("Place Mode ["); tooltipBuilder.Append(Input.GetAssignmentString(InputAction.EditorPlaceMode)); tooltipBuilder.Append(']'); }
            else if (gizmoToolHover == 1) { tooltipBuilder.Append("Translate Mode ["); tooltipBuilder.Append(Input.GetAssignmentString(InputAction.EditorTranslateMode)); tooltipBuilder.Append(']'); }
            else if (gizmoToolHover == 2) { tooltipBuilder.Append("Rotation Mode ["); tooltipBuilder.Append(Input.GetAssignmentString(InputAction.EditorRotateMode)); tooltipBuilder.Append(']'); }
            else if (gizmoToolHover == 3) { tooltipBuilder.Append("Scale Mode ["); tooltipBuilder.Append(Input.GetAssignmentString(InputAction.EditorScaleMode)); tooltipBuilder.Append(']'); }
            ImGuiHelper.DrawTooltip((ImString)tooltipBuilder);
        }

        // --- Row 2 (only with a selector gizmo active): the reference-frame toggle ---
        bool anySelectorActive = TranslateGizmoEnabled || RotationGizmoEnabled;
        // Scale has no frame toggle; only translate and rotate show it.
        if (anySelectorActive)
        {
            ImGui.SameLine(0, EditorGridSpacingPx);
            // ASMB / Local frame toggle
            float frameWidth = buttonSize.X;
            BeginToolChip("GizmoFrameSeg", frameWidth, rowHeight,
                out float2 frameMin, out float frameH);
            // Only one label is shown, the current frame, so the single segment reports 0 when
            // clicked and the frame flips.
            var frameLabels = _gizmoFrameSegments.AsSpan(GizmoIsASMBFrame ? 0 : 1, 1);
            bool framePressed = ConsoleWidgets.Segmented("GizmoFrame", frameLabels, 0) == 0;
            // Hover is read before EndToolChip, while the last item is still the segment inside
            // the child.
            bool frameHovered = ImGuiDorderenEx.IsItemHovered();
            EndToolChip();
            if (framePressed) GizmoIsASMBFrame = !GizmoIsASMBFrame;
            if (frameHovered)
            {
                Span<char> tooltip = stackalloc char[128];
                var tooltipBuilder = new SpanBuilder(tooltip);
                tooltipBuilder.Append("Reference Frame: ");
                tooltipBuilder.Append(GizmoIsASMBFrame ? "ASMB (click for Local)" : "Local (click for ASMB)");
                ImGuiHelper.DrawTooltip((ImString)tooltipBuilder);
            }
        }
    }
    /// <summary>
    /// Draws the symmetry selector, one segment per symmetry amount, then the inheritance and
    /// rotation-snapping toggles. Each does what its key does.
    /// </summary>
    internal void DrawSymmetryToolbarButtons()
    {
        float2 buttonSize = ToolButtonSize;
        float rowHeight = ToolRowHeight;
        // The selector takes two of the strip's four button widths.
        BeginToolChip("SymmetrySeg", buttonSize.X * 2 + EditorGridSpacingPx, rowHeight, out _, out _);
        int symmetryIndex = ConsoleWidgets.Segmented("Symmetry", _symmetryLabels, _symmetryIndex);
        EndToolChip();
        if (symmetryIndex >= 0)
            _symmetryIndex = symmetryIndex;

        ImGui.SameLine(0, EditorGridSpacingPx);
        BeginToolChip("InheritSeg", buttonSize.X, rowHeight, out _, out _);
        bool inheritPressed = ConsoleWidgets.Segmented("Inherit", _inheritSegmentLabel, InheritSymmetry ? 0 : -1) == 0;
        EndToolChip();
        if (inheritPressed)
        {
            // Turning inheritance on resets the symmetry mode to the first entry.
            if (!InheritSymmetry)
                _symmetryIndex = 0;

            InheritSymmetry = !InheritSymmetry;
        }

        ImGui.SameLine(0, EditorGridSpacingPx);
        BeginToolChip("SnapSeg", buttonSize.X, rowHeight, out _, out _);
        if (ConsoleWidgets.Segmented("Snap", _snapSegmentLabel, RotationSnapping ? 0 : -1) == 0)
            RotationSnapping = !RotationSnapping;
        EndToolChip();
    }

    public void Build(Vehicle existingVehicle, bool newVehicle)
    {
        BoxGizmo = new GenericGizmo(ModLibrary.Get<MeshReference>("Box"), GenericGizmo.Static.GenericGizmoRenderData, 1);
        TranslateGizmo = new GenericGizmo(ModLibrary.Get<MeshReference>("ArrowMesh"), GenericGizmo.Static.GenericGizmoRenderData, 3);
        RotationGizmo = new GenericGizmo(ModLibrary.Get<MeshReference>("CircleMesh"), GenericGizmo.Static.GenericGizmoRenderData, 4);
        ScaleGizmo = new GenericGizmo(ModLibrary.Get<MeshReference>("BoxedArrowMesh"), GenericGizmo.Static.GenericGizmoRenderData, 3);
        FuelNodeGizmo = new GenericGizmo(ModLibrary.Get<MeshReference>("ArrowMesh"), GenericGizmo.Static.GenericGizmoRenderData, 3);
        // Either a null vehicle or the newVehicle flag starts a fresh vehicle at a launch site.
        if (existingVehicle == null | newVehicle)
        {
            var position = double3.Zero;
            // The editing space is placed ten mean radii of the world sun out along Z.
            position.Z = 10.0 * Universe.CurrentSystem.GetWorldSun().MeanRadius;
            var orientation = doubleQuat.Identity;
            var aspectRatio = 10.0;

            ExistingVehicle = null;
            EditingSpace = new VehicleEditingSpace(position, orientation, aspectRatio, null);

            var foundHomeBody = false;
            foreach (var celestial in Universe.CurrentSystem.All.OfType<Celestial>())
            {
                var bodyTemplate = celestial.BodyTemplate;
                // A body with no template or a null or empty location list is left out.
                if (!(bodyTemplate != null && (bodyTemplate.Locations?.Count > 0)))
                {
                    continue;
                }

                _celestialObjects.Add(new CelestialObject(celestial));
                if (Universe.CurrentSystem.HomeBody == celestial)
                {
                    _selectedCelestial = _celestialObjects[_celestialObjects.Count - 1];
                    foundHomeBody = true;
                }
            }
            // With no home body found, the first listed celestial is used, so at least one
            // celestial must have a launch location or this index throws.
            if (!foundHomeBody) _selectedCelestial = _celestialObjects[0];

            // The location search below reads _locationObjects, so this has to run first.
            SetLocations();

            var foundHomeLocation = false;
            foreach (LocationObject locationObject in _locationObjects)
            {
                if(locationObject.GetKey() == StartingLocation)
                {
                    _selectedLocation = locationObject;
                    foundHomeLocation = true;
                    break;
                }

            }

            // Same rule for sites: at least one location must exist, or this index throws.
            if (!foundHomeLocation) _selectedLocation = _locationObjects[0];
        }
        else
        {
            ExistingVehicle = existingVehicle;
            EditingSpace = new VehicleEditingSpace(existingVehicle);
            // Re-derive tank assignments for the loaded vehicle.
            if (EditingSpace.Parts != null) ApplyTankAssignments(EditingSpace.Parts);
        }

        // Fallback order is the edited vehicle, then the controlled vehicle, then the camera
        // target; otherwise the world sun from the field initializer stays.
        if(ExistingVehicle != null) _fallbackObject = ExistingVehicle;
        else if (Program.ControlledVehicle != null) _fallbackObject = Program.ControlledVehicle;
        else if (Program.GetCamera().Following != null) _fallbackObject = Program.GetCamera().Following;

        // All three cameras follow the editing space and drop their previous target, so none keeps
        // tracking the old vehicle.
        Program.SetCameraMode(CameraMode.Orbit);
        Program.MainViewport.MapCamera.SetFollow(EditingSpace, false);
        Program.MainViewport.BaseCamera.SetFollow(EditingSpace, false);
        Program.GetHoveredCamera().SetFollow(EditingSpace, false);

        // Build may run more than once, so the previous thumbnail is disposed before it is
        // replaced. It renders through the part thumbnail viewport; without one the part window
        // goes without it.
        DynamicThumbnail?.Dispose();
        DynamicThumbnail = DORDEREN.Rendering.ThumbnailCreator.Viewport is null ? null : new ThumbnailDynamic(Program.GetRenderer());

        IsChangeStartOrEnd = true;
    }

    /// <summary>
    /// True if a part template is eligible as the root of an editor tree: it must carry an EditorTag from the root whitelist,
    /// have at least one connector, and have no surface-blocked or direction-only connector.
    /// </summary>
    bool IsAllowedAsRootPart(PartTemplate part)
    {
        if (!EditorTag.MatchAny(part.EditorTags.AsSpan(), _rootPartWhitelist.AsSpan())) return false;
        if (part.Connectors.Count == 0) return false;
        foreach (Part.Connector.TemplateBase templateConnector in part.Connectors)
        {
            if (EnumEx.IsSet((int)templateConnector.Flags, (int)Part.Connector.Flag.ToSurface) ||
                EnumEx.IsSet((int)templateConnector.Flags, (int)Part.Connector.Flag.FromSurface)) return false;
        }
        return true;
    }
    /// <summary>True when two tanks share role, manual/auto flag and mix content.</summary>
    static bool SameTankConfiguration(Tank a, Tank b) =>
        a.RoleAffinity == b.RoleAffinity &&
        a.IsManuallyAssigned == b.IsManuallyAssigned &&
        SameMix(a.AssignedMix, b.AssignedMix);

    /// <summary>Content equality of two mixes by reactant hash + mass fraction; two null mixes are equal.</summary>
    static bool SameMix(ReactantMix a, ReactantMix b)
    {
        // Exactly one null mix makes the pair unequal.
        if (a == null || b == null) return a == null && b == null;
        ReadOnlySpan<Reactant> ra = a.Reactants, rb = b.Reactants;
        if (ra.Length != rb.Length) return false;
        for (int i = 0; i < ra.Length; i++)
        {
            // Reactants are compared by position and by exact mass fraction, so the same reactants
            // listed in another order count as a different mix.
            if (ra[i].Hash != rb[i].Hash || ra[i].MassFraction != rb[i].MassFraction) return false;
        }
        return true;
    }

    /// <summary>
    /// Non-blocking editor warning for a donor/receiver pairing: empty donor tank or mismatched propellants. The link still builds.
    /// </summary>
    static bool TryGetFuelPairingWarning(Part donorPart, Part receiverPart, out string warning)
    {
        var donorTanks = FuelLinkList.EffectiveEndpoint(donorPart).SubtreeModules.Get<Tank>();
        // A donor without tanks gives no warning.
        if (donorTanks.IsEmpty) { warning = ""; return false; }

        var donorState = donorPart.Tree.Moles.States;
        bool donorHasPropellant = false;
        foreach (Tank t in donorTanks)
        {
            // One assigned tank with positive substance mass is enough to count the donor as
            // fuelled.
            if (t.AssignedMix != null && t.ComputeSubstanceMass(donorState) > 0.0f) { donorHasPropellant = true; break; }
        }
        if (!donorHasPropellant)
        {
            warning = "Donor tank is empty - line won't flow until it's fuelled";
            return true;
        }

        var receiverTanks = FuelLinkList.EffectiveEndpoint(receiverPart).SubtreeModules.Get<Tank>();
        // A receiver without tanks gives no warning either.
        if (receiverTanks.IsEmpty) { warning = ""; return false; }
        foreach (Tank donor in donorTanks)
        {
            if (donor.AssignedMix == null) continue;
            foreach (Tank receiver in receiverTanks)
            {
                // An unassigned receiver tank counts as compatible, and one matching pair anywhere
                // is enough to clear the warning.
                if (receiver.AssignedMix == null || SameMix(donor.AssignedMix, receiver.AssignedMix)) { warning = ""; return false; }
            }
        }
        // Reached only when no assigned donor mix has a receiver with the same mix or with no mix.
        warning = "Donor and receiver hold different propellants - line won't flow";
        return true;
    }

    /// <summary>
    /// Applies <paramref name="action"/> to every scoped module, then - if the part has a <see cref="Part.SymmetryLink"/> -
    /// to the module at the same index within <c>SubtreeModules</c> on each symmetric part.
    /// </summary>
    static void ForEachModuleWithSymmetry<TModule>(Part part, ReadOnlySpan<TModule> scope, Action<TModule> action)
        where TModule : Module<TModule>, IDisposable
    {
        // Primary (selected) part's own scoped modules.
        foreach (var module in scope)
            action(module);

        // Symmetric counterparts: each scoped module's positional twin on every mirror part.
        if (!part.SymmetryLink.HasValue) return;
        var counterpart = part.SymmetryLink.Value;
        var allModules = part.SubtreeModules.Get<TModule>();
        foreach (var module in scope)
        {
            // The twin is found by reference position within this part's SubtreeModules, so mirror
            // parts must list their modules in the same order; a module not found in that list is
            // applied only to the primary part.
            int index = -1;
            for (int i = 0; i < allModules.Length; i++)
            {
                if (ReferenceEquals(allModules[i], module)) { index = i; break; }
            }
            if (index < 0) continue;
            foreach (var symmetry in counterpart.Symmetries)
            foreach (var part2 in symmetry.Parts)
            {
                var parts2Modules = part2.SubtreeModules.Get<TModule>();
                // A mirror part with fewer modules of this type is skipped for that index.
                if (index < parts2Modules.Length)
                    action(parts2Modules[index]);
            }
        }
    }

    /// <summary>
    /// Reconfigures the tree's tanks, recreating its resource managers when that changed anything, and marks the
    /// performance sequences dirty.
    /// </summary>
    static void ApplyTankAssignments(PartTree tree)
    {
        // Resource managers are rebuilt only when ReconfigureTanks reports a change; the
        // performance sequences are marked dirty every time.
        if (tree.ReconfigureTanks())
            tree.RecreateResourceManagers();
        tree.PerformanceSequences.SetDirty();
    }

    /// <summary>
    /// Calls <paramref name="action"/> on a grain segment and on the segment at the same index on every symmetric part
    /// via <see cref="Part.SymmetryLink"/>.
    /// </summary>
    static void ForEachSegmentWithSymmetry(SolidGrainSegment segment, Action<SolidGrainSegment> action)
    {
        action(segment);

        var part = segment.Parent.FullPart;
        if (!part.SymmetryLink.HasValue) return;

        // Locate this segment's positional slot within its own part.
        var segments = part.SubtreeModules.Get<SolidGrainSegment>();
        int segmentIndex = -1;
        for (int i = 0; i < segments.Length; i++)
        {
            if (ReferenceEquals(segments[i], segment)) { segmentIndex = i; break; }
        }
        // A segment missing from its own part's list is applied to the primary only.
        if (segmentIndex < 0) return;

        var counterpart = part.SymmetryLink.Value;
        foreach (var symmetry in counterpart.Symmetries)
        foreach (var part2 in symmetry.Parts)
        {
            var parts2Segments = part2.SubtreeModules.Get<SolidGrainSegment>();
            // Mirror parts with fewer segments skip this index.
            if (segmentIndex < parts2Segments.Length)
                action(parts2Segments[segmentIndex]);
        }
    }

    /// <summary>
    /// The motor of the first segment that has one, or null.
    /// </summary>
    static SolidMotor FindStackMotor(ReadOnlySpan<SolidGrainSegment> segments)
    {
        foreach (var segment in segments)
        {
            var motor = segment.Motor;
            if (motor != null) return motor;
        }
        return null;
    }

    /// <summary>
    /// Like <see cref="ForEachSegmentWithSymmetry"/>, but for a solid motor.
    /// </summary>
    static void ForEachMotorWithSymmetry(SolidMotor motor, Action<SolidMotor> action)
    {
        action(motor);

        var part = motor.Parent.FullPart;
        if (!part.SymmetryLink.HasValue) return;

        // The index counts every RocketCore, not only solid motors, so the twin at the same index
        // is used only when it is a SolidMotor.
        var motors = part.SubtreeModules.Get<RocketCore>();
        int motorIndex = -1;
        for (int i = 0; i < motors.Length; i++)
        {
            if (ReferenceEquals(motors[i], motor)) { motorIndex = i; break; }
        }
        if (motorIndex < 0) return;

        var counterpart = part.SymmetryLink.Value;
        foreach (var symmetry in counterpart.Symmetries)
        foreach (var part2 in symmetry.Parts)
        {
            var parts2Motors = part2.SubtreeModules.Get<RocketCore>();
            if (motorIndex < parts2Motors.Length && parts2Motors[motorIndex] is SolidMotor counterpartMotor)
                action(counterpartMotor);
        }
    }

    /// <summary>
    /// Clears the manual geometry of every scoped segment (and its symmetric counterparts) and sets the geometry as the
    /// default of their motors, then recomputes the tree.
    /// </summary>
    static void AssignMotorGrain(PartTree tree, List<SolidGrainSegment> scope, GrainGeometry geometry)
    {
        // Clearing ManualGeometry lets the motor's new DefaultGeometry take effect; a motor shared
        // by several segments is assigned the same geometry more than once.
        foreach (var segment in scope)
            ForEachSegmentWithSymmetry(segment, counterpart =>
            {
                counterpart.ManualGeometry = null;
                var motor = counterpart.Motor;
                if (motor != null) motor.DefaultGeometry = geometry;
            });
        // Derived data is recomputed once, after every segment and counterpart has changed.
        tree.RecomputeAllDerivedData();
        tree.PerformanceSequences.SetDirty();
    }

    /// <summary>
    /// The preview counts only for its own part, and only while that part has a tree parent.
    /// </summary>
    bool IsGrabPreviewActiveFor(Part part) => ReferenceEquals(_grabPreviewPart, part) && part.TreeParent != null;

    static void AssignSegmentGrain(PartTree tree, SolidGrainSegment segment, GrainGeometry geometry)
    {
        // A per-segment manual geometry, applied to every symmetric counterpart.
        ForEachSegmentWithSymmetry(segment, counterpart => counterpart.ManualGeometry = geometry);
        tree.RecomputeAllDerivedData();
        tree.PerformanceSequences.SetDirty();
    }
}
