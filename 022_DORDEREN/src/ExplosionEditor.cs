/*
 * Runs a debug window that edits the loaded explosion definitions in place, fires test explosions
 * and copies the edited data out as XML. ExplosionEditor creates one DebugWindow on the first
 * Toggle and keeps it. Each frame DrawContent reads the selected catalog entry and passes it to
 * the section drawers, which write changes straight back into that entry, into its stages or into
 * the global ExplosionSystem settings. Every test fire builds an anchor and hands an
 * ExplosionContext to ExplosionSystem.SpawnPreset. Each action writes a line to _statusMessage,
 * which is shown below the export buttons until the next action replaces it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Core;
using DORDEREN.Rendering.Particles;

namespace DORDEREN;

/// <summary>
/// Debug window for tuning the explosion catalog (<see cref="ModLibrary.AllExplosions"/>) in place:
/// pick an explosion, fire test explosions at the camera, the controlled vehicle, a part of it or the
/// ground below the camera, edit its flash and sound event, compare two explosions side by side, tune
/// the global explosion look and mechanics, and copy the result as XML.
///
/// "Destroy Vehicle For Real" queues the controlled vehicle into
/// <see cref="InputEvents.VehicleExplodeBuffer"/>, so it goes through the real destruction pipeline.
/// </summary>
public static partial class ExplosionEditor
{
    /// <summary>True while the debug window is visible (matches the other Debug*/Editor IsOpen properties).</summary>
    public static bool IsOpen => _instance?.IsShown ?? false;

    /// <summary>
    /// Stays null until the first Toggle, so IsOpen reports false before then; after that the same
    /// window object is reused for the rest of the run.
    /// </summary>
    private static DebugWindow _instance;

    /// <summary>
    /// The first call only constructs the window at 620 by 860; only later calls go through
    /// DebugWindow.Toggle to flip its visibility.
    /// </summary>
    public static void Toggle()
    {
        if (_instance == null)
            _instance = new DebugWindow(new float2(620f, 860f));
        else
            _instance.Toggle();
    }

    /// <summary>
    /// Text buffer for editing a <see cref="SoundEvent.SoundId"/>. The buffer is seeded from the current
    /// id and only re-seeded when the id changes underneath it, so in-progress typing is kept.
    /// </summary>
    private sealed class SoundIdEditState(string initialId)
    {
        /// <summary>
        /// Seeded from the id at construction time; GetSoundIdState rewrites it with SetValue only
        /// when the SoundEvent's id no longer matches LastId.
        /// </summary>
        public readonly ImInputString Buffer =
            new(128, (ImString)initialId);   // enough for any realistic sound id

        /// <summary>
        /// The id the buffer last mirrored. Comparing it with SoundEvent.SoundId each frame tells a
        /// change made outside this text box apart from the user's own typing.
        /// </summary>
        public string LastId = initialId;
    }

    private sealed partial class DebugWindow : ImGuiWindow, IStaticWindow
    {
        /// <summary>
        /// Value colour for a budget readout whose count is above its limit; DisabledTextColor is
        /// used when the count is within it.
        /// </summary>
        private static readonly byte4 OverBudgetColor = new((byte)255, (byte)102, (byte)76, (byte)255);
        private static readonly byte4 DisabledTextColor = byte4.Grayscale((byte)153);

        /// <summary>
        /// Sideways offset of each of the two A/B fires from the point in front of the camera, so the
        /// two explosions can be compared side by side.
        /// </summary>
        private const double ABCOMPARE_OFFSET_METERS = 15.0;

        /// <summary>How far in front of the camera the simple "At Camera" test detonates.</summary>
        private const double CAMERA_FIRE_FORWARD_OFFSET_METERS = 30.0;

        /// <summary>Atmospheric pressure at sea level (Pa).</summary>
        private const float MAX_PRESSURE_GATE_DEFAULT_PA = 101325.0f;

        /// <summary>
        /// Selection in the "add emitter stage" combo, an index into _emitterCatalog. It survives
        /// RefreshCatalog, so it is range-checked before use.
        /// </summary>
        private int _addEmitterIndex;
        /// <summary>
        /// Selection in the "add volume stage" combo, an index into _volumeCatalog, range-checked
        /// in the same way.
        /// </summary>
        private int _addVolumeIndex;
        /// <summary>
        /// Pressure override for test fires. 0 means "use the real pressure", and DrawGlobalSection
        /// clamps it to be non-negative every frame.
        /// </summary>
        private float _ambientPressurePa;

        /// <summary>
        /// Entries from ModLibrary.AllExplosions, rebuilt by RefreshCatalog; _selectedIndex and the
        /// A/B slot indices all index into this list.
        /// </summary>
        private readonly List<ExplosionReference> _catalog = new(32);
        /// <summary>
        /// Parallel to _catalog (element i is _catalog[i].Id) and passed to the Explosion and A/B
        /// combos as their item labels.
        /// </summary>
        private string[] _catalogNames = Array.Empty<string>();
        /// <summary>
        /// -1 means no selection. RefreshCatalog moves it to 0 when the catalog has entries, and
        /// DrawContent only indexes with it after confirming the catalog is not empty.
        /// </summary>
        private int _selectedIndex = -1;

        /// <summary>
        /// Emitters offered for new emitter stages and as volume fallbacks; ids starting with
        /// "Debug_" are left out.
        /// </summary>
        private readonly List<ParticleEmitterReference> _emitterCatalog = new(64);
        private string[] _emitterCatalogNames = Array.Empty<string>();

        private readonly List<ExplosionVolumeTemplate> _volumeCatalog = new(16);
        private string[] _volumeCatalogNames = Array.Empty<string>();

        /// <summary>
        /// _emitterCatalogNames with an extra "(none)" entry in front, so combo index k maps to
        /// _emitterCatalog[k - 1] and index 0 means no fallback.
        /// </summary>
        private string[] _fallbackEmitterNames = Array.Empty<string>();
        /// <summary>
        /// Scratch list that RebuildEmitterOrder refills on every draw; it holds indices into
        /// def.Emitters, not the stages themselves.
        /// </summary>
        private readonly List<int> _emitterOrder = new(16);

        /// <summary>
        /// Energy multiplier for the four single test fires; DrawGlobalSection keeps it within 0.1
        /// to 10.
        /// </summary>
        private float _globalIntensity = 1f;
        /// <summary>
        /// Part query typed into the Test Fire row. It starts empty, so "At Part" reports "part ''
        /// not found" until something is typed.
        /// </summary>
        private readonly ImInputString _partNameBuffer = new(128, ""u8);

        /// <summary>
        /// Catalog indices of the two A/B slots. They start at -1, which FireAbSlot turns away with
        /// "A/B slot has no explosion selected".
        /// </summary>
        private int _abIndexA = -1;
        private int _abIndexB = -1;
        /// <summary>
        /// Per-slot multipliers used by the A/B fires in place of _globalIntensity; DrawAbCompare
        /// keeps both within 0.1 to 20.
        /// </summary>
        private float _abIntensityA = 1f;
        private float _abIntensityB = 1f;

        /// <summary>
        /// Result of the last action. It is drawn at the bottom of the window only when it is
        /// non-empty.
        /// </summary>
        private string _statusMessage = "";

        /// <summary>
        /// Loads the catalogs up front, so the first DrawContent already has definitions to show.
        /// </summary>
        public DebugWindow(float2 size) : base(size, false, true)
        {
            SetWindowTitle("Explosion Editor");
            RefreshCatalog();
        }

        /// <summary>
        /// Reloads the explosion, particle emitter (without the "Debug_" ones) and volume template
        /// lists and keeps the selection within range.
        /// </summary>
        private void RefreshCatalog()
        {
            // Clearing first means repeated refreshes replace the lists rather than growing them
            // with duplicates.
            _catalog.Clear();
            foreach (var explosion in ModLibrary.AllExplosions.GetList())
                _catalog.Add(explosion);

            _catalogNames = new string[_catalog.Count];
            for (var i = 0; i < _catalog.Count; i++)
                _catalogNames[i] = _catalog[i].Id;

            // Keeps the selection valid after the catalog changes size. For example, index 5 with
            // a new count of 3 becomes 2; index -1 with 4 entries becomes 0; index 2 with an empty
            // catalog becomes -1, which the empty-catalog branch in DrawContent then handles.
            if (_selectedIndex < 0 && _catalog.Count > 0)
                _selectedIndex = 0;
            if (_selectedIndex >= _catalog.Count)
                _selectedIndex = _catalog.Count - 1;

            _emitterCatalog.Clear();
            foreach (var emitter in ModLibrary.AllParticleEmitters.GetList())
            {
                // An ordinal, case-sensitive prefix test, so "Debug_Smoke" is dropped but
                // "debug_smoke" is kept.
                if (!emitter.Id.StartsWith("Debug_", StringComparison.Ordinal))
                    _emitterCatalog.Add(emitter);
            }

            _emitterCatalogNames = new string[_emitterCatalog.Count];
            for (var i = 0; i < _emitterCatalog.Count; i++)
                _emitterCatalogNames[i] = _emitterCatalog[i].Id;

            // For example, emitters [Flame, Smoke] give ["(none)", "Flame", "Smoke"].
            _fallbackEmitterNames = new string[_emitterCatalog.Count + 1];
            _fallbackEmitterNames[0] = "(none)";
            Array.Copy(_emitterCatalogNames, 0, _fallbackEmitterNames, 1, _emitterCatalogNames.Length);

            // Volume templates are rebuilt the same way; their names feed the "add volume stage"
            // combo.
            _volumeCatalog.Clear();
            foreach (var template in ExplosionVolumeTemplate.References.GetList())
                _volumeCatalog.Add(template);

            _volumeCatalogNames = new string[_volumeCatalog.Count];
            for (var i = 0; i < _volumeCatalog.Count; i++)
                _volumeCatalogNames[i] = _volumeCatalog[i].Id;
        }

        public override void DrawContent(Viewport viewport)
        {
            // With no definitions, _selectedIndex is -1 and indexing _catalog below would throw,
            // so only a Refresh button is drawn. A refresh that finds entries takes effect on the
            // next frame.
            if (_catalog.Count == 0)
            {
                ImGui.TextDisabled((ImString)"No explosion definitions loaded.");
                if (ImGuiHelper.DrawButton((ImString)"Refresh"))
                    RefreshCatalog();
                return;
            }

            // The editing sections start open; the A/B, look and mechanics sections below pass
            // ImGuiTreeNodeFlags.None and start collapsed.
            var headerFlags = ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.SpanAllColumns;

            if (ImGui.CollapsingHeader((ImString)"Catalog", headerFlags))
                DrawCatalogSection();

            // Read after the Catalog section has drawn, so a new choice in the Explosion combo
            // shows up in the other sections on the same frame.
            var def = _catalog[_selectedIndex];

            if (ImGui.CollapsingHeader((ImString)"Global", headerFlags))
                DrawGlobalSection(def);
            if (ImGui.CollapsingHeader((ImString)"Test Fire", headerFlags))
                DrawTestFireRow(def);
            if (ImGui.CollapsingHeader((ImString)"Emitter Stages", headerFlags))
                DrawEmitterStages(def);
            if (ImGui.CollapsingHeader((ImString)"Volume Stages", headerFlags))
                DrawVolumeStages(def);
            if (ImGui.CollapsingHeader((ImString)"Flash", headerFlags))
                DrawFlashSection(def);
            if (ImGui.CollapsingHeader((ImString)"Sound Event", headerFlags))
                DrawSoundSection(def);
            if (ImGui.CollapsingHeader((ImString)"A/B Compare", ImGuiTreeNodeFlags.None))
                DrawAbCompare();
            if (ImGui.CollapsingHeader((ImString)"Explosion Look (global)", ImGuiTreeNodeFlags.None))
                DrawExplosionLook();
            if (ImGui.CollapsingHeader((ImString)"Global Mechanics", ImGuiTreeNodeFlags.None))
                DrawGlobalMechanics();

            // Export buttons are always drawn, even when every section above is collapsed.
            ImGui.Separator();
            DrawExportButtons(def);

            // Hidden when empty, so no separator is drawn before the first action.
            if (!string.IsNullOrEmpty(_statusMessage))
            {
                ImGui.Separator();
                ImGui.TextDisabled((ImString)_statusMessage);
            }
        }

        /// <summary>
        /// Fires the explosion through <see cref="ExplosionSystem.SpawnPreset"/> with the given anchor
        /// and an energy of <paramref name="intensityScale"/> times the reference explosion energy.
        /// </summary>
        private void SpawnTestFire(ExplosionReference def, Vehicle vehicle, Part part, BubbleOrigin anchor,
            float intensityScale)
        {
            // Energy is the scale times the current reference energy. For example, if the
            // reference were 1e8 J, a scale of 0.5 would give 5e7 J. Every test fire is tagged
            // with Collision as its cause.
            var context = new ExplosionContext
            {
                Vehicle = vehicle,
                Part = part,
                Anchor = anchor,
                IntensityJ = intensityScale * ExplosionSystem.ReferenceExplosionEnergyJ,
                AmbientPressurePa = ResolveAmbientPressurePa(vehicle, in anchor),
                Cause = VehicleDestructionCause.Collision,
            };
            // Passes the definition's id, not the object, along with the context.
            ExplosionSystem.SpawnPreset(def.Id, in context);
            _statusMessage = $"fired '{def.Id}'";
        }

        /// <summary>
        /// An explicit nonzero <see cref="_ambientPressurePa"/> override always wins; otherwise the
        /// vehicle's physical environment pressure is used, else the atmosphere of the anchor's
        /// celestial at the anchor's altitude, else 0.
        /// </summary>
        private float ResolveAmbientPressurePa(Vehicle vehicle, in BubbleOrigin anchor)
        {
            // Any positive override beats every real source; 0 falls through to the real pressure.
            if (_ambientPressurePa > 0f)
                return _ambientPressurePa;

            // A live vehicle supplies its own environment pressure. A disposed or missing vehicle
            // falls back to the anchor's celestial, and a default anchor with no parent gives 0.
            return vehicle != null && !vehicle.IsDisposed
                ? vehicle.PhysicsEnvironment.AtmosphericPressure
                : anchor.Parent != null
                ? ResolveAnchorAmbientPressurePa(in anchor)
                : 0f;
        }

        /// <summary>A celestial anchor owns an atmosphere profile, not a part environment.</summary>
        private static float ResolveAnchorAmbientPressurePa(in BubbleOrigin anchor)
        {
            // The CCF position's length is the distance from the celestial's centre. Subtracting
            // the mean radius gives the altitude, clamped at 0, so a point below the mean radius
            // counts as sea level.
            anchor.GetStatesCcf(out var positionCcf, out _);
            var altitude = Math.Max(positionCcf.Length() - anchor.Parent.MeanRadius, 0.0);
            var atmosphere = anchor.Parent.GetAtmosphereReference();
            // No atmosphere, or an altitude at or above the atmosphere's height, yields 0 Pa;
            // otherwise the profile is sampled at that altitude.
            return atmosphere != null && altitude < atmosphere.Physical.Height
                ? (float)atmosphere.Physical.GetAtmosphericPressureAtAltitude(altitude)
                : 0f;
        }

        // "At Camera": no vehicle, no part - a point in front of the camera, anchored to the
        // camera's nearby celestial.
        private void FireCameraTest(ExplosionReference def)
        {
            // The offset is the camera's forward vector scaled by
            // CAMERA_FIRE_FORWARD_OFFSET_METERS, measured from the camera position.
            if (!TryBuildCameraAnchor(Program.MainViewport.GetCamera().GetForwardEcl() * CAMERA_FIRE_FORWARD_OFFSET_METERS,
                    out var anchor))
            {
                _statusMessage = "no nearby celestial to anchor the camera fire";
                return;
            }

            // No vehicle and no part, so the pressure comes from the anchor's celestial unless the
            // override is set.
            SpawnTestFire(def, null, null, anchor, _globalIntensity);
        }

        // "At Controlled Vehicle": the controlled vehicle as anchor, no part.
        private void FireVehicleTest(ExplosionReference def)
        {
            // Read fresh on every click, so switching vehicles needs no refresh.
            var vehicle = Program.ControlledVehicle;
            if (vehicle == null)
            {
                _statusMessage = "no controlled vehicle";
                return;
            }

            // The anchor is left at default; with a vehicle present, the pressure comes from the
            // vehicle's physics environment.
            SpawnTestFire(def, vehicle, null, default, _globalIntensity);
        }

        // "At Part": the controlled vehicle plus the part named in the part query box.
        private void FireAtPart(ExplosionReference def)
        {
            var vehicle = Program.ControlledVehicle;
            if (vehicle == null)
            {
                _statusMessage = "no controlled vehicle";
                return;
            }

            // Read only at click time; the text box in DrawTestFireRow just edits the buffer.
            var partQuery = _partNameBuffer.ToString();
            var part = FindControlledPart(vehicle, partQuery);
            if (part == null)
            {
                _statusMessage = $"part '{partQuery}' not found on controlled vehicle";
                return;
            }

            SpawnTestFire(def, vehicle, part, default, _globalIntensity);
        }

        /// <summary>
        /// Case-sensitive id match first, then a case-insensitive display-name match as a fallback,
        /// so an exact id is preferred when two display names happen to collide.
        /// </summary>
        private static Part FindControlledPart(Vehicle vehicle, string query)
        {
            // An empty query matches nothing, even a part with an empty id.
            if (string.IsNullOrEmpty(query))
                return null;

            // First pass: exact id, compared with ordinal case sensitivity.
            foreach (var part in vehicle.Parts.Parts)
            {
                if (string.Equals(part.Id, query, StringComparison.Ordinal))
                    return part;
            }

            // Second pass, reached only when no id matched: the first part whose display name
            // matches, ignoring case.
            foreach (var part in vehicle.Parts.Parts)
            {
                if (string.Equals(part.DisplayName, query, StringComparison.OrdinalIgnoreCase))
                    return part;
            }

            return null;
        }

        /// <summary>
        /// Sends the controlled vehicle through its real destruction pipeline.
        /// </summary>
        private void DestroyControlledVehicleForReal()
        {
            var vehicle = Program.ControlledVehicle;
            if (vehicle == null)
            {
                _statusMessage = "no controlled vehicle";
                return;
            }

            // This only adds the vehicle to the buffer; the status message confirms the queueing,
            // not the explosion.
            InputEvents.VehicleExplodeBuffer.Add(new InputEvents.VehicleExplodeData { Vehicle = vehicle });
            _statusMessage = $"queued real destruction of '{vehicle.Id}'";
        }

        /// <summary>
        /// "At Ground Below Camera": fires on the terrain of the camera's nearby celestial, straight
        /// below the camera, with no vehicle or part.
        /// </summary>
        private void FireGroundTest(ExplosionReference def)
        {
            // A missing celestial and a camera at the celestial's centre both end up here with the
            // same message.
            if (!TryBuildGroundBelowCameraAnchor(out var anchor))
            {
                _statusMessage = "no nearby celestial below camera";
                return;
            }

            // No vehicle or part, so the pressure comes from the ground anchor's celestial.
            SpawnTestFire(def, null, null, anchor, _globalIntensity);
        }

        /// <summary>
        /// Builds a <see cref="BubbleOrigin"/> at the camera position plus
        /// <paramref name="offsetEcl"/>, on the camera's <see cref="Camera.NearbyCelestial"/>, in the
        /// bubble frame (CCF or CCI) the distance from the celestial calls for. Fails when the camera
        /// has no nearby celestial.
        /// </summary>
        private static bool TryBuildCameraAnchor(double3 offsetEcl, out BubbleOrigin anchor)
        {
            var camera = Program.MainViewport.GetCamera();
            var parent = camera.NearbyCelestial;
            if (parent == null)
            {
                anchor = default;
                return false;
            }

            // Camera position plus offset, then made relative to the celestial.
            var positionEcl = camera.PositionEcl + offsetEcl;
            var spawnCca = parent.GetPositionCce(positionEcl);
            // The bubble frame is chosen from that relative position and the celestial's
            // near-surface radius, so the anchor uses the frame that distance calls for.
            var desiredFrame = PhysicsStates.GetDesiredBubFrame(spawnCca,
                new Radius(parent.GetNearSurfaceRadius()));

            // The relative position is rotated into whichever of the two frames was chosen.
            var positionBub = desiredFrame == BubbleFrame.Ccf
                ? Double3Ex.Transform(spawnCca, parent.GetCce2Ccf())
                : Double3Ex.Transform(spawnCca, parent.GetCce2Cci());

            // Zero velocity in the chosen frame, stamped with the current universe time.
            anchor = new BubbleOrigin
            {
                Time = Universe.GetElapsedTime(),
                Parent = parent,
                BubFrame = desiredFrame,
                PositionBub = positionBub,
                VelocityBub = double3.Zero
            };
            return true;
        }

        /// <summary>
        /// A plain CCF-framed <see cref="BubbleOrigin"/> (no vehicle, no part) on the terrain of the
        /// camera's nearby celestial, in the direction from the celestial's center to the camera.
        /// Fails when there is no nearby celestial or the camera sits at its center.
        /// </summary>
        private static bool TryBuildGroundBelowCameraAnchor(out BubbleOrigin anchor)
        {
            var camera = Program.MainViewport.GetCamera();
            var parent = camera.NearbyCelestial;
            if (parent == null)
            {
                anchor = default;
                return false;
            }

            // Camera position relative to the celestial. The length computed next is the distance
            // from the centre, despite the variable's name.
            var spawnCce = parent.GetPositionCce(camera);
            var altitude = spawnCce.Length();
            // At or near the centre there is no usable direction, and the division below would
            // blow up.
            if (altitude < 1E-06)
            {
                anchor = default;
                return false;
            }

            var surfaceDirCce = spawnCce / altitude;  // unit outward direction
            var terrainH = parent.GetTerrainHeightFromDirCce(surfaceDirCce, true);
            // Surface point = direction times (mean radius + terrain height). For example, a mean
            // radius of 600000 m and a terrain height of 1200 m put the point 601200 m out along
            // the camera's direction before it is rotated into CCF.
            var spawnCcf = Double3Ex.Transform(surfaceDirCce * (parent.MeanRadius + terrainH), parent.GetCce2Ccf());

            // Always framed in CCF, unlike the camera anchor, which picks its frame by distance.
            anchor = new BubbleOrigin
            {
                Time = Universe.GetElapsedTime(),
                Parent = parent,
                BubFrame = BubbleFrame.Ccf,
                PositionBub = spawnCcf,
                VelocityBub = double3.Zero
            };
            return true;
        }

        /// <summary>Combo index into <see cref="_fallbackEmitterNames"/> for an emitter id; 0 is "(none)".</summary>
        private int FindFallbackEmitterIndex(string fallbackEmitterId)
        {
            // Empty id maps to 0, "(none)".
            if (string.IsNullOrEmpty(fallbackEmitterId))
                return 0;

            // For example, an id equal to _emitterCatalog[2].Id returns 3. An id that is absent
            // from the catalog, such as a "Debug_" emitter, also returns 0, so the combo shows
            // "(none)" for it.
            for (var i = 0; i < _emitterCatalog.Count; i++)
            {
                if (string.Equals(_emitterCatalog[i].Id, fallbackEmitterId, StringComparison.Ordinal))
                    return i + 1;
            }

            return 0;
        }

        /// <summary>
        /// Builds a tree-node label such as "0.50s  Smoke  x1.00  &gt;=5000Pa###volume2". Text
        /// after "###" is the ImGui id, so the node stays open while the visible text changes
        /// during editing.
        /// </summary>
        private static void AppendVolumeStageHeaderLabel(ref SpanBuilder sb, ExplosionVolumeRef stage, int index)
        {
            sb.Append(stage.Delay, "F2".AsSpan());
            sb.Append("s  ".AsSpan());
            sb.Append(stage.Id.AsSpan());
            sb.Append("  x".AsSpan());
            sb.Append(stage.Intensity, "F2".AsSpan());

            // The lower bound appears only when it is set; 0 counts as open.
            if (stage.MinPressurePa > 0f)
            {
                sb.Append("  >=".AsSpan());
                sb.Append(stage.MinPressurePa, "F0".AsSpan());
                sb.Append("Pa".AsSpan());
            }

            // float.MaxValue means no upper gate, so it is shown only when the gate is on.
            if (stage.MaxPressurePa < float.MaxValue)
            {
                sb.Append("  <=".AsSpan());
                sb.Append(stage.MaxPressurePa, "F0".AsSpan());
                sb.Append("Pa".AsSpan());
            }

            if (!string.IsNullOrEmpty(stage.FallbackEmitterId))
            {
                sb.Append("  fallback ".AsSpan());
                sb.Append(stage.FallbackEmitterId.AsSpan());
            }

            sb.Append("###volume".AsSpan());
            sb.Append(index, default);
        }

        /// <summary>Fills <see cref="_emitterOrder"/> with the emitter stage indices sorted by delay (stable).</summary>
        private void RebuildEmitterOrder(ExplosionReference def)
        {
            // Starts with the identity order 0..n-1 and then sorts it by insertion sort.
            _emitterOrder.Clear();
            for (var i = 0; i < def.Emitters.Count; i++)
                _emitterOrder.Add(i);

            for (var i = 1; i < _emitterOrder.Count; i++)
            {
                var current = _emitterOrder[i];
                var delay = def.Emitters[current].Delay;
                var j = i - 1;
                // A strict ">" keeps stages with equal delays in list order. For example, delays
                // [0.5, 0.0, 0.5] give the order [1, 0, 2].
                for (; j >= 0 && def.Emitters[_emitterOrder[j]].Delay > delay; j--)
                    _emitterOrder[j + 1] = _emitterOrder[j];
                _emitterOrder[j + 1] = current;
            }
        }

        /// <summary>
        /// The emitter stages in delay order, each a tree node with its delay, intensity and
        /// pressure window, and a combo with a button to add a stage of a catalog emitter.
        /// </summary>
        private void DrawEmitterStages(ExplosionReference def)
        {
            // Rebuilt on every draw because editing a delay can reorder the stages.
            RebuildEmitterOrder(def);
            // One 256-char stack buffer shared by all labels; each stage starts a new SpanBuilder
            // over it.
            Span<char> labelBuffer = stackalloc char[256];
            // Removal waits until the list is drawn, so the order indices stay valid meanwhile.
            var removeIndex = -1;
            foreach (var index in _emitterOrder)
            {
                var stage = def.Emitters[index];
                var label = new SpanBuilder(labelBuffer);
                AppendStageHeaderLabel(ref label, stage, index);
                // A collapsed node is skipped, and TreePop runs only for nodes that opened, as
                // ImGui requires.
                if (!ImGui.TreeNode((ImString)label))
                    continue;

                // Scopes the field and button ids by stage index, so identical labels in different
                // stages do not collide.
                ImGui.PushID(index);
                // The stage's delay, intensity and pressure bounds go to DrawStageFields by ref,
                // so there is no write-back step here.
                DrawStageFields(ref stage.Delay, ref stage.Intensity, ref stage.MinPressurePa, ref stage.MaxPressurePa);
                if (ImGuiHelper.DrawButton((ImString)"Remove Stage"))
                    removeIndex = index;
                ImGui.PopID();
                ImGui.TreePop();
            }

            // At most one stage is removed per frame, since removeIndex holds a single index.
            if (removeIndex >= 0)
                def.Emitters.RemoveAt(removeIndex);

            // Without catalog emitters there is nothing to add, so the add row is hidden.
            if (_emitterCatalog.Count == 0)
                return;

            ImGui.SetNextItemWidth(280f);
            ImGui.Combo("##AddEmitterStage", ref _addEmitterIndex, _emitterCatalogNames, _emitterCatalogNames.Length);
            ImGui.SameLine();
            // A refresh can shrink the catalog under a kept selection.
            if (ImGuiHelper.DrawButton((ImString)"Add Emitter Stage") && _addEmitterIndex >= 0 && _addEmitterIndex < _emitterCatalog.Count)
            {
                // The new stage keeps ExplosionEmitterRef's default delay, intensity and pressure
                // window, and gets its resolved emitter at once, so the budget readouts count it
                // immediately.
                var emitter = _emitterCatalog[_addEmitterIndex];
                def.Emitters.Add(new ExplosionEmitterRef { Id = emitter.Id, Resolved = emitter });
            }
        }

        /// <summary>
        /// The volume stages in list order, each with its timing, pressure window and the emitter
        /// that stands in when the volume pipeline cannot draw, and a combo with a button to add a
        /// stage of a catalog template.
        /// </summary>
        private void DrawVolumeStages(ExplosionReference def)
        {
            Span<char> labelBuffer = stackalloc char[256];
            var removeIndex = -1;
            // Drawn in list order; unlike the emitter stages, volume stages are not sorted by
            // delay.
            for (var index = 0; index < def.Volumes.Count; index++)
            {
                var stage = def.Volumes[index];
                var label = new SpanBuilder(labelBuffer);
                // The "###volume" suffix keeps each node's ImGui id stable while its label text
                // changes.
                AppendVolumeStageHeaderLabel(ref label, stage, index);
                if (!ImGui.TreeNode((ImString)label))
                    continue;

                ImGui.PushID(index);
                DrawStageFields(ref stage.Delay, ref stage.Intensity, ref stage.MinPressurePa, ref stage.MaxPressurePa);

                // Recomputed from the stored id on every frame, so a changed catalog is reflected
                // without any extra state.
                var fallbackIndex = FindFallbackEmitterIndex(stage.FallbackEmitterId);
                ImGui.SetNextItemWidth(280f);
                // Index 0 is "(none)"; catalog emitter i sits at i + 1.
                if (ImGui.Combo("Fallback Emitter", ref fallbackIndex, _fallbackEmitterNames, _fallbackEmitterNames.Length))
                {
                    // Choosing index 0 clears both the id and the resolved fallback stage; any
                    // other index stores the emitter's id and a fresh stage that points at it.
                    var fallback = fallbackIndex > 0 ? _emitterCatalog[fallbackIndex - 1] : null;
                    stage.FallbackEmitterId = fallback?.Id ?? "";
                    stage.FallbackStage = fallback != null ? new ExplosionEmitterRef { Id = fallback.Id, Resolved = fallback } : null;
                }

                if (ImGuiHelper.DrawButton((ImString)"Remove Stage"))
                    removeIndex = index;
                ImGui.PopID();
                ImGui.TreePop();
            }

            // Deferred like the emitter removal, so the loop indices above stay valid.
            if (removeIndex >= 0)
                def.Volumes.RemoveAt(removeIndex);

            // Without templates there is nothing to add, so the add row is hidden.
            if (_volumeCatalog.Count == 0)
                return;

            ImGui.SetNextItemWidth(280f);
            ImGui.Combo("##AddVolumeStage", ref _addVolumeIndex, _volumeCatalogNames, _volumeCatalogNames.Length);
            ImGui.SameLine();
            // The range check covers a selection left over from before a refresh shrank the
            // template list.
            if (ImGuiHelper.DrawButton((ImString)"Add Volume Stage") && _addVolumeIndex >= 0 && _addVolumeIndex < _volumeCatalog.Count)
            {
                // The reference resolves its template by id, as a loaded one does.
                var stage = new ExplosionVolumeRef { Id = _volumeCatalog[_addVolumeIndex].Id };
                stage.Load();
                // Added only after Load, so the next frame's labels and exports see a stage whose
                // template has already been resolved.
                def.Volumes.Add(stage);
            }
        }

        /// <summary>
        /// A stage's delay and intensity, and its pressure window: the lower bound (0 leaves it
        /// open) and, behind a checkbox, the upper one, which starts at sea-level pressure when
        /// turned on. The loader's rules hold: no negative delay, a positive intensity and a
        /// window whose bounds do not cross.
        /// </summary>
        private static void DrawStageFields(ref float delay, ref float intensity, ref float minPressurePa, ref float maxPressurePa)
        {
            ImGuiHelper.BeginColumns(2);

            // Each field is clamped only when it changes, so a value that is already valid is left
            // untouched.
            if (ImGuiHelper.DrawFloat((ImString)"Delay (s)", ref delay, false, 0f, 10f))
                delay = ClampAtLeast(delay, 0f);
            if (ImGuiHelper.DrawFloat((ImString)"Intensity", ref intensity, false, 0.01f, 20f))
                intensity = ClampAtLeast(intensity, 0.01f);
            // 0 is the open lower bound; raising it above zero turns on the ">=" gate in the label
            // and in the XML.
            if (ImGuiHelper.DrawFloat((ImString)"Min Pressure (Pa)", ref minPressurePa, false, 0f, 20000000f))
                minPressurePa = ClampAtLeast(minPressurePa, 0f);

            // The checkbox state is not stored anywhere; it is derived from the bound every frame,
            // and float.MaxValue means "off".
            var gated = maxPressurePa < float.MaxValue;
            // Turning the gate on starts the bound at sea-level pressure, or at the lower bound if
            // that is higher. For example, a minimum of 200000 Pa gives a maximum of 200000 Pa,
            // not 101325 Pa. Turning it off restores float.MaxValue.
            if (ImGuiHelper.DrawCheckbox((ImString)"Max Pressure Gate", ref gated, false))
                maxPressurePa = gated ? float.Max(MAX_PRESSURE_GATE_DEFAULT_PA, minPressurePa) : float.MaxValue;
            // The upper bound is kept at or above the lower bound, so the window never inverts
            // from this field.
            if (gated && ImGuiHelper.DrawFloat((ImString)"Max Pressure (Pa)", ref maxPressurePa, false, 0f, 20000000f))
                maxPressurePa = ClampAtLeast(maxPressurePa, minPressurePa);

            ImGuiHelper.EndColumns();
        }

        /// <summary>
        /// The same layout as the volume label, without the fallback part; the "###stage" suffix
        /// keeps emitter node ids separate from volume node ids.
        /// </summary>
        private static void AppendStageHeaderLabel(ref SpanBuilder sb, ExplosionEmitterRef stage, int index)
        {
            sb.Append(stage.Delay, "F2".AsSpan());
            sb.Append("s  ".AsSpan());
            sb.Append(stage.Id.AsSpan());
            sb.Append("  x".AsSpan());
            sb.Append(stage.Intensity, "F2".AsSpan());

            if (stage.MinPressurePa > 0f)
            {
                sb.Append("  >=".AsSpan());
                sb.Append(stage.MinPressurePa, "F0".AsSpan());
                sb.Append("Pa".AsSpan());
            }

            if (stage.MaxPressurePa < float.MaxValue)
            {
                sb.Append("  <=".AsSpan());
                sb.Append(stage.MaxPressurePa, "F0".AsSpan());
                sb.Append("Pa".AsSpan());
            }

            sb.Append("###stage".AsSpan());
            sb.Append(index, default);
        }

        private void DrawFlashSection(ExplosionReference def)
        {
            // A definition may have no flash; in that case only the Add button is shown.
            var flash = def.Flash;
            if (flash == null)
            {
                ImGui.TextDisabled((ImString)"No Flash on this explosion.");
                if (ImGuiHelper.DrawButton((ImString)"Add Flash"))
                {
                    // The new flash is given OnDataLoad with Mod.Empty before any field is drawn.
                    def.Flash = new ExplosionFlashSpec();
                    def.Flash.OnDataLoad(Mod.Empty);
                }
                return;
            }

            ImGuiHelper.BeginColumns(2);

            // Each property is copied to a local, edited, and written back only when the widget
            // reports a change.
            var peakIntensity = flash.PeakIntensity;
            if (ImGuiHelper.DrawFloat((ImString)"Peak Intensity", ref peakIntensity, false, 0f, 20000f))
                flash.PeakIntensity = float.Max(peakIntensity, 0f);

            var range = flash.Range;
            if (ImGuiHelper.DrawFloat((ImString)"Range (m)", ref range, false, 0f, 5000f))
                flash.Range = float.Max(range, 0f);

            // Decay and life have a floor of 0.001 s, so neither can reach 0.
            var decay = flash.DecaySeconds;
            if (ImGuiHelper.DrawFloat((ImString)"Decay (s)", ref decay, false, 0.001f, 2f))
                flash.DecaySeconds = float.Max(decay, 0.001f);

            var life = flash.LifeSeconds;
            if (ImGuiHelper.DrawFloat((ImString)"Life (s)", ref life, false, 0.001f, 2f))
                flash.LifeSeconds = float.Max(life, 0.001f);

            var castShadows = flash.CastShadows;
            if (ImGuiHelper.DrawCheckbox((ImString)"Cast Shadows", ref castShadows, false))
                flash.CastShadows = castShadows;

            // The colour objects are handed straight to DrawColorRef, with no write-back step
            // here.
            ImGuiHelper.DrawColorRef((ImString)"Color Start", flash.ColorStart);
            ImGuiHelper.DrawColorRef((ImString)"Color Mid", flash.ColorMid);

            var colorMidAt = flash.ColorMidAt;
            // Clamped to 0..1, the fraction of the flash at which the middle colour applies.
            if (ImGuiHelper.DrawFloat((ImString)"Color Mid At", ref colorMidAt, false, 0f, 1f))
                flash.ColorMidAt = float.Clamp(colorMidAt, 0f, 1f);

            ImGuiHelper.DrawColorRef((ImString)"Color End", flash.ColorEnd);

            ImGuiHelper.EndColumns();

            // Removal takes effect on the next frame, which then shows the "Add Flash" branch.
            if (ImGuiHelper.DrawButton((ImString)"Remove Flash"))
                def.Flash = null;
        }

        private void DrawSoundSection(ExplosionReference def)
        {
            // As with the flash, a missing sound event shows only an Add button.
            var sound = def.Sound;
            if (sound == null)
            {
                ImGui.TextDisabled((ImString)"No SoundEvent on this explosion.");
                if (ImGuiHelper.DrawButton((ImString)"Add SoundEvent"))
                    def.Sound = new SoundEvent { SoundId = "" };
                return;
            }

            // One edit buffer per SoundEvent object, kept across frames.
            var state = GetSoundIdState(sound);
            // On every edit the id is written back and LastId is synced, so GetSoundIdState does
            // not mistake the user's own typing for an outside change and reset the buffer.
            if (ImGui.InputText((ImString)"Sound Id", state.Buffer))
            {
                sound.SoundId = state.Buffer.ToString();
                state.LastId = sound.SoundId;
            }

            ImGui.TextDisabled((ImString)"SoundEvent is just the id string for now.");

            if (ImGuiHelper.DrawButton((ImString)"Remove SoundEvent"))
                def.Sound = null;
        }

        private static SoundIdEditState GetSoundIdState(SoundEvent sound)
        {
            // First sight of this SoundEvent: the buffer is seeded from its current id.
            if (!SoundIdStates.TryGetValue(sound, out var state))
            {
                state = new SoundIdEditState(sound.SoundId);
                SoundIdStates.Add(sound, state);
                return state;
            }

            // The id changed without going through the text box, so the buffer is overwritten. For
            // example, if the buffer shows "boom" and the event's id becomes "bang" elsewhere, the
            // box shows "bang" from this frame on.
            if (state.LastId != sound.SoundId)
            {
                state.Buffer.SetValue(sound.SoundId.AsSpan());
                state.LastId = sound.SoundId;
            }

            return state;
        }

        /// <summary>
        /// Fires the catalog explosion at <paramref name="catalogIndex"/> at the camera position plus
        /// <paramref name="offsetEcl"/> with the given intensity.
        /// </summary>
        private void FireAbSlot(int catalogIndex, float intensity, double3 offsetEcl)
        {
            // Catches the initial -1 slots as well as indices left over from before a refresh
            // shrank the catalog.
            if (catalogIndex < 0 || catalogIndex >= _catalog.Count)
            {
                _statusMessage = "A/B slot has no explosion selected";
                return;
            }

            if (!TryBuildCameraAnchor(offsetEcl, out var anchor))
            {
                _statusMessage = "no nearby celestial to anchor the A/B fire";
                return;
            }

            // Uses the slot's own intensity, not _globalIntensity.
            SpawnTestFire(_catalog[catalogIndex], null, null, anchor, intensity);
        }

        /// <summary>Edits the global <see cref="ExplosionVolumeLook"/>; the reset restores the code
        /// defaults only.</summary>
        private void DrawExplosionLook()
        {
            // The look object is shared by the volume renderer and edited in place by the field
            // drawer.
            var look = Program.Instance.ExplosionVolumes.Look;
            ExplosionVolumeDebugEditor.DrawLookFields(look);
            if (ImGuiHelper.DrawButton((ImString)"Reset Look To Defaults"))
            {
                look.Reset();   // code defaults only - the asset is unchanged
                _statusMessage = "Explosion look reset to the code defaults (the asset is unchanged).";
            }
        }

        /// <summary>
        /// Live tuning of <see cref="ExplosionSystem"/>'s global gameplay values, each clamped to a
        /// non-negative (or, for the reference energy, at least 1 J) value.
        /// </summary>
        private static void DrawGlobalMechanics()
        {
            // Each value is re-clamped every frame the section is open, even when its widget did
            // not change, so an out-of-range value set elsewhere is corrected as soon as it is
            // shown.
            ImGuiHelper.BeginColumns(2);

            var budget = ExplosionSystem.ExplosionsPerFrameBudget;
            if (ImGuiHelper.DrawInt((ImString)"Explosions Per Frame Budget", ref budget, false, 0, 32))
                ExplosionSystem.ExplosionsPerFrameBudget = budget;
            // A negative budget is raised to 0.
            ExplosionSystem.ExplosionsPerFrameBudget = Math.Max(0, ExplosionSystem.ExplosionsPerFrameBudget);

            var refEnergy = ExplosionSystem.ReferenceExplosionEnergyJ;
            if (ImGuiHelper.DrawFloat((ImString)"Reference Explosion Energy (J)", ref refEnergy,
                    min: 1000000f, max: 1000000000f))
            {
                ExplosionSystem.ReferenceExplosionEnergyJ = refEnergy;
            }
            // The reference energy scales every test fire in SpawnTestFire, so it has a floor of 1
            // J.
            ExplosionSystem.ReferenceExplosionEnergyJ =
                float.Max(ExplosionSystem.ReferenceExplosionEnergyJ, 1f); // never 0/negative

            var cull = ExplosionSystem.PerceptualCullRadians;
            if (ImGuiHelper.DrawFloat((ImString)"Perceptual Cull (radians)", ref cull, min: 0f,
                    max: 0.01f))
            {
                ExplosionSystem.PerceptualCullRadians = cull;
            }
            // The cull angle, the warp threshold and both merge values are floored at 0.
            ExplosionSystem.PerceptualCullRadians = float.Max(ExplosionSystem.PerceptualCullRadians, 0f);

            var warpThreshold = ExplosionSystem.WarpSuppressionThreshold;
            if (ImGuiHelper.DrawFloat((ImString)"Warp Suppression Threshold", ref warpThreshold,
                    min: 0f, max: 100000f))
            {
                ExplosionSystem.WarpSuppressionThreshold = warpThreshold;
            }
            ExplosionSystem.WarpSuppressionThreshold =
                float.Max(ExplosionSystem.WarpSuppressionThreshold, 0f);

            var mergeMin = ExplosionSystem.MergeRadiusMinMeters;
            if (ImGuiHelper.DrawFloat((ImString)"Merge Radius Min (m)", ref mergeMin, min: 0f,
                    max: 1000f))
            {
                ExplosionSystem.MergeRadiusMinMeters = mergeMin;
            }
            ExplosionSystem.MergeRadiusMinMeters = float.Max(ExplosionSystem.MergeRadiusMinMeters, 0f);

            var mergeFraction = ExplosionSystem.MergeRadiusBoundingSphereFraction;
            if (ImGuiHelper.DrawFloat((ImString)"Merge Radius Bounding Sphere Fraction",
                    ref mergeFraction, min: 0f, max: 5f))
            {
                ExplosionSystem.MergeRadiusBoundingSphereFraction = mergeFraction;
            }
            ExplosionSystem.MergeRadiusBoundingSphereFraction =
                float.Max(ExplosionSystem.MergeRadiusBoundingSphereFraction, 0f);

            // This row only shows the fixed number 1000000 as text; it is not editable.
            Span<char> yieldBuffer = stackalloc char[128];
            var yieldText = new SpanBuilder(yieldBuffer);
            yieldText.Append(1000000, default);
            ImGuiHelper.Draw2ColumnTextWidget((ImString)"Chemical Yield (J/kg)", (ImString)yieldText);

            ImGuiHelper.EndColumns();
        }

        private void DrawExportButtons(ExplosionReference def)
        {
            // Copies the definition alone; the stages' Ids are written, but the emitters and
            // templates they point to are not.
            if (ImGuiHelper.DrawButton((ImString)"Copy Explosion XML"))
            {
                ImGui.SetClipboardText((ImString)BuildExplosionXml(def));
                _statusMessage = "Explosion XML copied to clipboard.";
            }

            ImGui.SameLine();
            // Also appends each referenced emitter and volume template, once each.
            if (ImGuiHelper.DrawButton((ImString)"Copy Explosion + Referenced Emitters"))
            {
                ImGui.SetClipboardText((ImString)BuildExplosionWithEmittersXml(def));
                _statusMessage = "Explosion + emitters XML copied to clipboard.";
            }

            ImGui.SameLine();
            if (ImGuiHelper.DrawButton((ImString)"Copy Look XML"))
            {
                // The look XML is built with no indentation, and trailing line breaks are trimmed
                // like the other exports.
                var sb = new StringBuilder();
                ExplosionVolumeDebugEditor.AppendLookXml(sb, Program.Instance.ExplosionVolumes.Look, "");
                ImGui.SetClipboardText((ImString)sb.ToString().TrimEnd('\r', '\n'));
                _statusMessage = "Explosion look XML copied to clipboard.";
            }
        }

        /// <summary>
        /// Sums the volumetric particle maxima of every resolved emitter stage. Unresolved stages
        /// add nothing, and an emitter used by two stages is counted twice.
        /// </summary>
        private static int ComputeVolumetricBudget(ExplosionReference def)
        {
            var total = 0;

            foreach (var stage in def.Emitters)
            {
                var resolved = stage.Resolved;

                if (resolved != null)
                    total += ExplosionReference.SumVolumetricMaxParticles(resolved);
            }

            return total;
        }

        /// <summary>
        /// Adds up each resolved stage's total emitter count, with the same skipping and double
        /// counting as the volumetric sum.
        /// </summary>
        private static int ComputeTotalEmitterCount(ExplosionReference def)
        {
            var total = 0;

            foreach (var stage in def.Emitters)
            {
                var resolved = stage.Resolved;

                if (resolved != null)
                    total += resolved.GetTotalEmitterCount();
            }

            return total;
        }

        /// <summary>
        /// NaN fails the "&gt;=" test and so comes back as min, which keeps NaN out of the edited
        /// fields.
        /// </summary>
        private static float ClampAtLeast(float value, float min)
        {
            return value >= min ? value : min;
        }

        private static string BuildExplosionXml(ExplosionReference def)
        {
            var sb = new StringBuilder();
            AppendExplosionXml(sb, def);
            // The trailing line break left by AppendLine is trimmed, so the clipboard text ends at
            // the closing tag.
            return sb.ToString().TrimEnd('\r', '\n');
        }

        /// <summary>The explosion XML followed by each referenced emitter and volume template once.</summary>
        private static string BuildExplosionWithEmittersXml(ExplosionReference def)
        {
            var sb = new StringBuilder();
            AppendExplosionXml(sb, def);

            // Deduplicates by emitter id. For example, stages that use Flame, Smoke and Flame
            // write Flame and Smoke once each, in first-use order.
            var writtenEmitters = new HashSet<string>();
            foreach (var stage in def.Emitters)
            {
                var emitter = stage.Resolved;
                if (emitter != null && writtenEmitters.Add(emitter.Id))
                {
                    sb.AppendLine();
                    ParticleEmitterDebugEditor.AppendEmitterXml(sb, "ParticleEmitter", emitter, "", emitter.Id);
                }
            }

            // Templates are deduplicated by id in the same way; a stage whose Template is null is
            // skipped.
            var writtenTemplates = new HashSet<string>();
            foreach (var stage in def.Volumes)
            {
                var template = stage.Template;
                if (template != null && writtenTemplates.Add(template.Id))
                {
                    sb.AppendLine();
                    ExplosionVolumeDebugEditor.AppendTemplateXml(sb, template, "");
                }
            }

            return sb.ToString().TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Child order: Flash, SoundEvent, every VolumeRef, then every EmitterRef in list order
        /// (not sorted by delay).
        /// </summary>
        private static void AppendExplosionXml(StringBuilder sb, ExplosionReference def)
        {
            sb.Append("<Explosion Id=\"").Append(def.Id).AppendLine("\">");

            var flash = def.Flash;
            if (flash != null)
                AppendFlashXml(sb, flash);

            var sound = def.Sound;
            if (sound != null)
                sb.Append("    <SoundEvent SoundId=\"").Append(sound.SoundId).AppendLine("\"/>");

            foreach (var stage in def.Volumes)
                AppendVolumeRefXml(sb, stage);

            foreach (var stage in def.Emitters)
                AppendEmitterRefXml(sb, stage);

            sb.AppendLine("</Explosion>");
        }

        private static void AppendVolumeRefXml(StringBuilder sb, ExplosionVolumeRef stage)
        {
            // Id, Delay and Intensity are always written. The pressure bounds and the fallback are
            // written only when they differ from their open or empty values, matching the header
            // label.
            sb.Append("    <VolumeRef Id=\"").Append(stage.Id)
                .Append("\" Delay=\"").Append(F(stage.Delay))
                .Append("\" Intensity=\"").Append(F(stage.Intensity)).Append('"');

            if (stage.MinPressurePa > 0f)
                sb.Append(" MinPressurePa=\"").Append(F(stage.MinPressurePa)).Append('"');

            if (stage.MaxPressurePa < float.MaxValue)
                sb.Append(" MaxPressurePa=\"").Append(F(stage.MaxPressurePa)).Append('"');

            if (!string.IsNullOrEmpty(stage.FallbackEmitterId))
                sb.Append(" FallbackEmitterId=\"").Append(stage.FallbackEmitterId).Append('"');

            sb.AppendLine("/>");
        }

        private static void AppendFlashXml(StringBuilder sb, ExplosionFlashSpec flash)
        {
            sb.Append("    <Flash PeakIntensity=\"").Append(F(flash.PeakIntensity))
                .Append("\" Range=\"").Append(F(flash.Range))
                .Append("\" DecaySeconds=\"").Append(F(flash.DecaySeconds))
                .Append("\" LifeSeconds=\"").Append(F(flash.LifeSeconds)).Append('"');

            // CastShadows is written only when false, so true stays implicit.
            if (!flash.CastShadows)
                sb.Append(" CastShadows=\"false\"");

            // ColorMidAt is always written; the three colours become child elements whose
            // attributes come from ToXmlAttributes.
            sb.Append(" ColorMidAt=\"").Append(F(flash.ColorMidAt)).Append('"');
            sb.AppendLine(">");
            sb.Append("        <ColorStart ").Append(flash.ColorStart.ToXmlAttributes()).AppendLine("/>");
            sb.Append("        <ColorMid ").Append(flash.ColorMid.ToXmlAttributes()).AppendLine("/>");
            sb.Append("        <ColorEnd ").Append(flash.ColorEnd.ToXmlAttributes()).AppendLine("/>");
            sb.AppendLine("    </Flash>");
        }

        private static void AppendEmitterRefXml(StringBuilder sb, ExplosionEmitterRef stage)
        {
            // Written like VolumeRef, but without a fallback attribute.
            sb.Append("    <EmitterRef Id=\"").Append(stage.Id)
                .Append("\" Delay=\"").Append(F(stage.Delay))
                .Append("\" Intensity=\"").Append(F(stage.Intensity)).Append('"');

            if (stage.MinPressurePa > 0f)
                sb.Append(" MinPressurePa=\"").Append(F(stage.MinPressurePa)).Append('"');

            if (stage.MaxPressurePa < float.MaxValue)
                sb.Append(" MaxPressurePa=\"").Append(F(stage.MaxPressurePa)).Append('"');

            sb.AppendLine("/>");
        }

        /// <summary>Invariant-culture round-trip float text for clipboard XML (e.g. "0.75", not "0.750").</summary>
        private static string F(float v)
        {
            // With the invariant culture, 0.75 is written as "0.75" even where the user's locale
            // would produce "0,75".
            return v.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// <see cref="ConditionalWeakTable{TKey,TValue}"/> (not a plain <see cref="Dictionary{TKey,TValue}"/>)
        /// so a catalog entry's buffer dies with it - see <see cref="SoundIdEditState"/>'s doc.
        /// </summary>
        private static readonly ConditionalWeakTable<SoundEvent, SoundIdEditState> SoundIdStates = new();

        #region Render()
        /// <summary>
        /// The combo writes _selectedIndex directly; DrawContent reads the new value right after
        /// this returns.
        /// </summary>
        private void DrawCatalogSection()
        {
            ImGui.SetNextItemWidth(280f);
            ImGui.Combo("Explosion", ref _selectedIndex, _catalogNames, _catalogNames.Length);
            ImGui.SameLine();
            if (ImGuiHelper.DrawButton("Refresh"))
                RefreshCatalog();
        }

        private void DrawGlobalSection(ExplosionReference def)
        {
            ImGuiHelper.BeginColumns(2);

            // A logarithmic slider gives as much travel to 0.1 to 1 as to 1 to 10.
            ImGuiHelper.DrawSliderFloat((ImString)"Global Intensity", ref _globalIntensity, false, 0.1f,
                10f, "%.2fx", "", ImGuiSliderFlags.Logarithmic);
            // Re-clamped every frame so that values typed beyond the slider's ends are pulled
            // back.
            _globalIntensity = float.Clamp(_globalIntensity, 0.1f, 10f);

            // Any value above 0 replaces the real pressure for every test fire, including the A/B
            // ones.
            ImGuiHelper.DrawFloat("Ambient Pressure Override (0 = real)", ref _ambientPressurePa,
                min: 0f, max: 20000000f);
            _ambientPressurePa = ClampAtLeast(_ambientPressurePa, 0f);

            DrawBudgetReadouts(def);

            ImGuiHelper.EndColumns();
        }

        private static void DrawBudgetReadouts(ExplosionReference def)
        {
            // Each readout shows "count / limit" and switches to OverBudgetColor once the count is
            // above the limit. For example, 5 volumetric particles against 4 is drawn in that
            // colour, while 4 is not.
            var volumetricBudget = ComputeVolumetricBudget(def);
            Span<char> volumetricBuffer = stackalloc char[128];
            var volumetricText = new SpanBuilder(volumetricBuffer);
            volumetricText.Append(volumetricBudget, default);
            volumetricText.Append(" / ".AsSpan());
            volumetricText.Append(4, default);
            var beyondVolumetric = volumetricBudget > 4;
            ImGuiHelper.Draw2ColumnTextWidget((ImString)"volumetric particles",
                (ImString)volumetricText,
                Color.Gray.AsByte4,
                beyondVolumetric ? OverBudgetColor : DisabledTextColor);

            var totalEmitters = ComputeTotalEmitterCount(def);
            Span<char> emitterBuffer = stackalloc char[128];
            var emitterText = new SpanBuilder(emitterBuffer);
            emitterText.Append(totalEmitters, default);
            emitterText.Append(" / ".AsSpan());
            emitterText.Append(12, default);
            var beyondEmitters = totalEmitters > 12;
            ImGuiHelper.Draw2ColumnTextWidget((ImString)"total emitters",
                (ImString)emitterText,
                Color.Gray.AsByte4,
                beyondEmitters ? OverBudgetColor : DisabledTextColor);

            Span<char> volumeBuffer = stackalloc char[128];
            var volumeText = new SpanBuilder(volumeBuffer);
            volumeText.Append(def.Volumes.Count, default);
            volumeText.Append(" / ".AsSpan());
            volumeText.Append(8, default);
            // The volume stage count is taken straight from the list; no resolving is needed.
            var beyondVolumeStages = def.Volumes.Count > 8;
            ImGuiHelper.Draw2ColumnTextWidget((ImString)"volume stages",
                (ImString)volumeText,
                Color.Gray.AsByte4,
                beyondVolumeStages ? OverBudgetColor : DisabledTextColor);

            // Shows "available" only when the camera has a nearby celestial and the volume
            // renderer reports CanRender; otherwise it shows the particle fallback.
            var volumeAvailable = Program.MainViewport.GetCamera().NearbyCelestial != null &&
                                  Program.Instance.ExplosionVolumes.CanRender;
            ImGuiHelper.DrawTextWidget((ImString)"volume pipeline",
                volumeAvailable ? "available" : "fallback to particles", 18);
        }

        private void DrawTestFireRow(ExplosionReference def)
        {
            if (ImGuiHelper.DrawButton((ImString)"At Camera"))
                FireCameraTest(def);
            ImGui.SameLine();
            if (ImGuiHelper.DrawButton((ImString)"At Controlled Vehicle"))
                FireVehicleTest(def);

            ImGui.SameLine();
            ImGui.SetNextItemWidth(140f);
            // The return value is ignored; the query is read only when "At Part" is clicked.
            ImGui.InputText("##PartQuery", _partNameBuffer);

            ImGui.SameLine();
            if (ImGuiHelper.DrawButton((ImString)"At Part"))
                FireAtPart(def);

            ImGui.SameLine();
            if (ImGuiHelper.DrawButton((ImString)"At Ground Below Camera"))
                FireGroundTest(def);

            ImGui.Spacing();
            // Unlike the test fires, this queues the real destruction of the controlled vehicle.
            if (ImGuiHelper.DrawButton((ImString)"Destroy Vehicle For Real"))
                DestroyControlledVehicleForReal();
        }

        /// <summary>
        /// A/B slot picker: two catalog explosions with their own intensities, fired either alone
        /// ("Fire A"/"Fire B") or both at once side by side ("Fire Both", see
        /// <see cref="ABCOMPARE_OFFSET_METERS"/>).
        /// </summary>
        private void DrawAbCompare()
        {
            ImGui.SetNextItemWidth(200f);
            // Both slots list the same catalog names, so A and B may be the same explosion.
            ImGui.Combo("Slot A", ref _abIndexA, _catalogNames, _catalogNames.Length);
            ImGui.SetNextItemWidth(200f);
            ImGui.Combo("Slot B", ref _abIndexB, _catalogNames, _catalogNames.Length);

            ImGuiHelper.BeginColumns(2);
            ImGuiHelper.DrawFloat("Intensity A", ref _abIntensityA, min: 0.1f, max: 20f);
            // Intensities are clamped every frame to 0.1 to 20, a wider top end than the 10
            // allowed for Global Intensity.
            _abIntensityA = float.Clamp(_abIntensityA, 0.1f, 20f);
            ImGuiHelper.DrawFloat("Intensity B", ref _abIntensityB, min: 0.1f, max: 20f);
            _abIntensityB = float.Clamp(_abIntensityB, 0.1f, 20f);
            ImGuiHelper.EndColumns();

            if (ImGuiHelper.DrawButton((ImString)"Fire A"))
            {
                var camera = Program.MainViewport.GetCamera();
                FireAbSlot(_abIndexA, _abIntensityA, camera.GetForwardEcl() * CAMERA_FIRE_FORWARD_OFFSET_METERS);
            }

            ImGui.SameLine();
            if (ImGuiHelper.DrawButton((ImString)"Fire B"))
            {
                var camera = Program.MainViewport.GetCamera();
                FireAbSlot(_abIndexB, _abIntensityB, camera.GetForwardEcl() * CAMERA_FIRE_FORWARD_OFFSET_METERS);
            }

            ImGui.SameLine();
            if (ImGuiHelper.DrawButton((ImString)"Fire Both (30m apart)"))
            {
                var camera = Program.MainViewport.GetCamera();
                // A goes 15 m to the camera's left of the forward point and B 15 m to its right,
                // 30 m apart, each through its own FireAbSlot call.
                var rightEcl = camera.GetRightEcl();
                var centerEcl = camera.GetForwardEcl() * CAMERA_FIRE_FORWARD_OFFSET_METERS;
                FireAbSlot(_abIndexA, _abIntensityA, centerEcl + rightEcl * -ABCOMPARE_OFFSET_METERS);
                // Called second, so the status line ends up showing B's result even when A failed.
                FireAbSlot(_abIndexB, _abIntensityB, centerEcl + rightEcl * ABCOMPARE_OFFSET_METERS);
            }
        }
        #endregion
    }
}
