/*
 * Provides an in-game ImGui debug window for tuning distant glints: one global settings block,
 * plus the irregularity and specular curves of each loaded DistantGlintReference. Toggle builds
 * the window on its first call and toggles it afterwards. Each frame DrawContent refreshes the
 * list of glint Ids and lets the user pick one. It then edits that reference and the shared
 * DistantGlintSettings fields in place through ref sliders, checkboxes and spline editors. The
 * auto irregularity curve can be rebuilt from a vehicle found in the current system by hash. The
 * Copy XML menu item writes every setting and reference to the clipboard as text.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

public static class DistantGlintEditor
{
    /// <summary>
    /// Id preselected when the previously selected Id is no longer in the list.
    /// </summary>
    public const string DEFAULT_GLINT_ID   = "HunterKitten";
    /// <summary>
    /// Fallback selection index; the specular block also treats the glint at this index specially.
    /// </summary>
    public const int    DEFAULT_CURVE_INDEX = 0;

    /// <summary>
    /// Created lazily by Toggle and kept from then on.
    /// </summary>
    private static DebugWindow? _instance;

    public static bool IsOpen => _instance?.IsShown == true;

    public static void Toggle()
    {
        // The first call only constructs the window; later calls flip its visibility.
        if (_instance is null) _instance = new DebugWindow(new float2(500, 700));
        else _instance.Toggle();
    }

    private sealed class DebugWindow : ImGuiWindow, IStaticWindow
    {
        private const float CURVE_PLOT_HEIGHT        = 200f;
        private const float MAX_ANGLE_DEGREES        = 360f;
        private const float MAX_VALUE                = 1f;
        private const float ANGLE_GRID_STEP_DEGREES  = 45f;

        // Falloff distance is in km.
        private const float FALLOFF_DISTANCE_SLIDER_MAX = 50_000f;

        /// <summary>
        /// Display names indexed by GlintFalloffFunction's integer value, so their order must match
        /// the enum's.
        /// </summary>
        private static readonly string[] FalloffFunctionNames =
        [
            "Linear",
            "Smoothstep",
            "Inverse Square -> 1 / (1 + t²)",
        ];

        /// <summary>
        /// Index into _glintIds, which is built in the same order as the glint list, so it also
        /// indexes that list.
        /// </summary>
        private int _selectedIndex;
        /// <summary>
        /// Once set it stays set, so the "XML copied" note keeps showing from then on.
        /// </summary>
        private bool _xmlCopied;
        /// <summary>
        /// Starts empty so the first RefreshGlintList fills it.
        /// </summary>
        private string[] _glintIds = [];
        /// <summary>
        /// Last message from the auto-generate or copy buttons, shown until replaced.
        /// </summary>
        private string? _autoGenStatus;
        private string? _presetSpecStatus;

        public DebugWindow(float2 size) : base(size, false, true)
        {
            SetWindowTitle("Distant Glint Editor");
        }

        public override void DrawMenuBar()
        {
            base.DrawMenuBar();

            // MenuItem returns true only on the frame it is clicked.
            if (!ImGui.MenuItem("Copy XML"u8)) return;

            ImGui.SetClipboardText(BuildXml());
            _xmlCopied = true;
        }

        public override void DrawContent(Viewport viewport)
        {
            // Refreshing before the empty check lets glints loaded later appear without reopening
            // the window.
            RefreshGlintList();
            ImGui.Text("Vehicle"u8);

            if (_glintIds.Length == 0)
            {
                ImGui.TextWrapped("No DistantGlint assets loaded. Add a <DistantGlint Id=\"VehicleId\"> entry to Content/Core/DistantGlintAssets.xml."u8);
                return;
            }

            ImGui.Combo("##Vehicle combo"u8, ref _selectedIndex, _glintIds, _glintIds.Length);

            var list = StaticCelestialDistanceRendering.DistantGlints.GetList();
            // The combo is bounded by _glintIds, but the list is read again here, so the index is
            // checked against it too.
            if (_selectedIndex < 0 || _selectedIndex >= list.Count) return;

            var reference = list[_selectedIndex];
            var editedAny = false;

            ImGui.Separator();
            DrawGlobalSettings();

            ImGui.Separator();

            // The "##" suffix keeps the visible label but makes the ImGui ID unique per glint, so
            // each glint's header tracks its own open state.
            if (ImGui.CollapsingHeader($"Shape Irregularity##{reference.Id}"))
            {
                ImGui.Indent();
                ImGui.TextWrapped("X = Angle between camera and vehicle forward (degrees)\nY = Contribution"u8);
                ImGui.Separator();
                // The manual curve receives UseAutoIrregularityCurve and the auto curve below
                // receives its negation, so exactly one of the pair gets true at a time.
                CubicHermiteSplineEditor.EditSpline("Manual Irregularity Curve"u8, reference.ShapeIrregularityCurve,
                    CURVE_PLOT_HEIGHT, ref editedAny, new float2(0f, MAX_ANGLE_DEGREES), new float2(0f, MAX_VALUE), reference.UseAutoIrregularityCurve,
                    ANGLE_GRID_STEP_DEGREES);
                ImGui.Separator();

                if (ImGui.Button("Auto-generate from bounding box"u8))
                    _autoGenStatus = TryGenerateAutoIrregularityCurve(reference);

                if (ImGui.Button("Copy auto generated curve to manual curve"u8))
                {
                    // A copy rather than the same object, so later edits to the manual curve leave
                    // the auto curve alone.
                    reference.ShapeIrregularityCurve = DistantGlintReference.CloneCurve(reference.AutoIrregularityCurve);
                    _autoGenStatus = "Copied the auto-generated curve into the manual curve.";
                }

                if (_autoGenStatus is not null) ImGui.TextWrapped(_autoGenStatus);

                // Bound straight to the reference field; ActiveIrregularityCurve returns the auto
                // curve while this is checked.
                ImGui.Checkbox("Use auto-generated curve"u8, ref reference.UseAutoIrregularityCurve);

                CubicHermiteSplineEditor.EditSpline("Auto Irregularity Curve"u8, reference.AutoIrregularityCurve,
                    CURVE_PLOT_HEIGHT, ref editedAny, new float2(0f, MAX_ANGLE_DEGREES), new float2(0f, MAX_VALUE), !reference.UseAutoIrregularityCurve,
                    ANGLE_GRID_STEP_DEGREES);
                ImGui.Unindent();
            }

            if (ImGui.CollapsingHeader($"Specular##{reference.Id}"))
            {
                ImGui.Indent();
                ImGui.TextWrapped("X = Angle between camera and vehicle forward (degrees)\nY = Contribution"u8);
                ImGui.Separator();

                // True only for a glint other than the one at index 0 that uses the preset curve.
                // The manual curve gets this value and the shared preset curve below gets its
                // negation.
                var specularEditable = _selectedIndex != DEFAULT_CURVE_INDEX && reference.UsePresetSpecularCurve;
                CubicHermiteSplineEditor.EditSpline("Manual Specular Curve"u8, reference.SpecularCurve,
                    CURVE_PLOT_HEIGHT, ref editedAny, new float2(0f, MAX_ANGLE_DEGREES), new float2(0f, MAX_VALUE), specularEditable,
                    ANGLE_GRID_STEP_DEGREES);
                ImGui.Separator();

                if (ImGui.Button("Copy preset specular to manual"u8))
                {
                    // Copies the shared preset, so edits to this glint's manual curve do not
                    // change the preset used by other glints.
                    reference.SpecularCurve = DistantGlintReference.CloneCurve(DistantGlintSettings.PresetSpecularCurve);
                    _presetSpecStatus = "Copied the preset specular curve into the manual curve.";
                }

                if (_presetSpecStatus is not null) ImGui.TextWrapped(_presetSpecStatus);

                ImGui.Checkbox("Use preset specular curve"u8, ref reference.UsePresetSpecularCurve);

                // This curve lives in DistantGlintSettings, so changing it affects every glint
                // with UsePresetSpecularCurve set.
                CubicHermiteSplineEditor.EditSpline("Preset Specular Curve (shared)"u8, DistantGlintSettings.PresetSpecularCurve,
                    CURVE_PLOT_HEIGHT, ref editedAny, new float2(0f, MAX_ANGLE_DEGREES), new float2(0f, MAX_VALUE), !specularEditable,
                    ANGLE_GRID_STEP_DEGREES);
                ImGui.Unindent();
            }

            if (!_xmlCopied) return;

            ImGui.Separator();
            ImGui.TextDisabled("XML copied to clipboard."u8);
        }

        private static void DrawGlobalSettings()
        {
            // Everything below edits static DistantGlintSettings fields directly by ref, so
            // changes take effect on the same frame.
            if (!ImGui.CollapsingHeader(("Global Glint Settings"u8))) return;

            ImGui.Indent();
            ImGui.Separator();

            ImGui.SliderFloat("Start Falloff (km)"u8, ref DistantGlintSettings.StartFalloffDistance, 0f, FALLOFF_DISTANCE_SLIDER_MAX, "%.0f"u8);
            // After the start slider, the end is raised to the start if needed. After the end
            // slider, the start is lowered to the end if needed. Either way, End >= Start when the
            // block finishes.
            if (DistantGlintSettings.EndFalloffDistance < DistantGlintSettings.StartFalloffDistance)
                DistantGlintSettings.EndFalloffDistance = DistantGlintSettings.StartFalloffDistance;
            ImGui.SliderFloat("End Falloff (km)"u8, ref DistantGlintSettings.EndFalloffDistance, 0f, FALLOFF_DISTANCE_SLIDER_MAX, "%.0f"u8);
            if (DistantGlintSettings.EndFalloffDistance < DistantGlintSettings.StartFalloffDistance)
                DistantGlintSettings.StartFalloffDistance = DistantGlintSettings.EndFalloffDistance;

            // The combo works on an int, so the enum is cast to and from its underlying value.
            var falloffIndex = (int)DistantGlintSettings.FalloffFunction;
            if (ImGui.Combo("Falloff Function"u8, ref falloffIndex, FalloffFunctionNames, FalloffFunctionNames.Length))
                DistantGlintSettings.FalloffFunction = (GlintFalloffFunction)falloffIndex;

            ImGui.SliderFloat("Rotation Sample Multiplier"u8, ref DistantGlintSettings.RotationSampleMultiplier, 0f, 10f);

            ImGui.SliderFloat("Max Glint"u8, ref DistantGlintSettings.MaxGlint, 1f, 500f, "%.0f"u8);
            ImGui.SliderFloat("Glint Shininess"u8, ref DistantGlintSettings.GlintShininess, 1f, 128f, "%.0f"u8);
            ImGui.SliderFloat("Atmosphere Attenuation"u8, ref DistantGlintSettings.AtmosphereAttenuation, 0f, 1f);
            ImGui.SliderFloat("Glint Fade-In Size (px)"u8, ref DistantGlintSettings.GlintFadeInPixelSize, 0f, 20f, "%.1f"u8);
            

            ImGui.Unindent();
        }

        private void RefreshGlintList()
        {
            var list = StaticCelestialDistanceRendering.DistantGlints.GetList();
            // Rebuilt only when the glint count differs from the cached array's length.
            if (list.Count == _glintIds.Length) return;

            // The old selection is remembered by Id rather than index, so it survives a reorder of
            // the list.
            var previous = (_selectedIndex >= 0 && _selectedIndex < _glintIds.Length)
                ? _glintIds[_selectedIndex]
                : null;

            _glintIds = new string[list.Count];
            for (var i = 0; i < list.Count; i++) _glintIds[i] = list[i].Id;
            // Falls back from the previous Id to DEFAULT_GLINT_ID and then to index 0. For
            // example, with nothing selected before and "HunterKitten" at index 3, index 3 is
            // chosen.
            _selectedIndex = FindIndex(_glintIds, previous) ?? FindIndex(_glintIds, DEFAULT_GLINT_ID) ?? DEFAULT_CURVE_INDEX;
        }

        /// <summary>
        /// Linear search for an exact, case-sensitive match; returns null for a null target or when
        /// nothing matches.
        /// </summary>
        private static int? FindIndex(string[] ids, string? target)
        {
            if (target is null) return null;
            for (var i = 0; i < ids.Length; i++)
                if (ids[i] == target) return i;
            return null;
        }

        /// <summary>
        /// Returns the status text shown under the buttons; the curve is replaced only when a
        /// matching vehicle is found.
        /// </summary>
        private static string? TryGenerateAutoIrregularityCurve(DistantGlintReference reference)
        {
            var vehicle = FindVehicleForGlint(reference);
            if (vehicle is null) return $"No loaded vehicle matches glint Id \"{reference.Id}\". Load/approach the vehicle in-world, then try again.";

            // BuildIrregularityCurve throws when every bounding-box extent is zero or negative.
            reference.AutoIrregularityCurve = DistantGlintReference.BuildIrregularityCurve(vehicle);
            return $"Auto-generated irregularity curve for \"{reference.Id}\" from mesh normals.";
        }

        private static Vehicle? FindVehicleForGlint(DistantGlintReference reference)
        {
            // Only the current system's objects are searched, so the vehicle must be loaded there.
            var system = Universe.CurrentSystem;
            if (system is null) return null;

            var target = reference.Hash;
            foreach (var astronomical in system.All.AsSpan())
            {
                // Matched by hash rather than Id; the first match wins.
                if (astronomical is Vehicle vehicle && vehicle.DistantGlintHash == target) return vehicle;
            }

            return null;
        }
        
        /// <summary>
        /// Writes the settings element, then one DistantGlint element per reference in list order,
        /// each preceded by a blank line.
        /// </summary>
        private static string BuildXml()
        {
            var references = StaticCelestialDistanceRendering.DistantGlints.GetList();
            var sb         = new StringBuilder();

            AppendSettingsXml(sb);

            foreach (var reference in references)
            {
                sb.AppendLine();
                sb.AppendLine($"<DistantGlint Id=\"{reference.Id}\">");
                // Written in lowercase because XML boolean text is "true" or "false", whereas
                // bool.ToString gives "True".
                sb.AppendLine($"    <UseAutoIrregularityCurve>{(reference.UseAutoIrregularityCurve ? "true" : "false")}</UseAutoIrregularityCurve>");
                sb.AppendLine($"    <UsePresetSpecularCurve>{(reference.UsePresetSpecularCurve ? "true" : "false")}</UsePresetSpecularCurve>");
                // nameof yields the field name, which matches the XmlElement names on
                // DistantGlintReference.
                AppendCurveXml(sb, nameof(reference.ShapeIrregularityCurve), reference.ShapeIrregularityCurve);
                AppendCurveXml(sb, nameof(reference.AutoIrregularityCurve), reference.AutoIrregularityCurve);
                AppendCurveXml(sb, nameof(reference.SpecularCurve), reference.SpecularCurve);
                sb.AppendLine("</DistantGlint>");
            }

            return sb.ToString();
        }

        private static void AppendSettingsXml(StringBuilder sb)
        {
            sb.AppendLine("<DistantGlintSettings>");
            sb.AppendLine($"    <StartFalloffDistance Value=\"{F(DistantGlintSettings.StartFalloffDistance)}\" />");
            sb.AppendLine($"    <EndFalloffDistance Value=\"{F(DistantGlintSettings.EndFalloffDistance)}\" />");
            // The enum is written by its name rather than its number.
            sb.AppendLine($"    <FalloffFunction>{DistantGlintSettings.FalloffFunction}</FalloffFunction>");
            sb.AppendLine($"    <RotationSampleMultiplier Value=\"{F(DistantGlintSettings.RotationSampleMultiplier)}\" />");
            sb.AppendLine($"    <MaxGlint Value=\"{F(DistantGlintSettings.MaxGlint)}\" />");
            sb.AppendLine($"    <GlintShininess Value=\"{F(DistantGlintSettings.GlintShininess)}\" />");
            sb.AppendLine($"    <AtmosphereAttenuation Value=\"{F(DistantGlintSettings.AtmosphereAttenuation)}\" />");
            sb.AppendLine($"    <GlintFadeInPixelSize Value=\"{F(DistantGlintSettings.GlintFadeInPixelSize)}\" />");
            AppendCurveXml(sb, nameof(DistantGlintSettings.PresetSpecularCurve), DistantGlintSettings.PresetSpecularCurve);
            sb.AppendLine("</DistantGlintSettings>");
        }

        private static void AppendCurveXml(StringBuilder sb, string elementName, CubicHermiteSpline curve)
        {
            sb.AppendLine($"    <{elementName}>");

            // Each point is written as key, value and both tangents, each in a Value attribute.
            foreach (var point in curve.SplinePoints)
            {
                sb.AppendLine("        <SplinePoint>");
                sb.AppendLine($"            <Key Value=\"{F(point.Key.Value)}\" />");
                sb.AppendLine($"            <Value Value=\"{F(point.Value.Value)}\" />");
                sb.AppendLine($"            <InTangent Value=\"{F(point.InTangent.Value)}\" />");
                sb.AppendLine($"            <OutTangent Value=\"{F(point.OutTangent.Value)}\" />");
                sb.AppendLine("        </SplinePoint>");
            }

            sb.AppendLine($"    </{elementName}>");
        }

        /// <summary>
        /// "G" with the invariant culture always writes a period as the decimal separator, so the
        /// XML reads the same in any locale; float arguments are widened to double first.
        /// </summary>
        private static string F(double value) => value.ToString("G", CultureInfo.InvariantCulture);
    }
}
