/*
 * Holds the game's persisted settings, reads and writes them as TOML, pushes them to the camera,
 * window, console and audio, and draws the window that edits them. The rest of the game reads the
 * static Current through many small getters. The window edits a deep copy in _temporary, made when
 * Show turns true, and marks each row whose value differs from Current as pending. Applying runs
 * SaveChanges, which makes the copy Current and writes the file, then calls Apply and takes a
 * fresh copy. IsChanged, RequiresRestartOnApply and RequireFontRegeneration all compare against
 * Current, so they must run before SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Core;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;
using Render;
using Tomlet;
using Tomlet.Attributes;
using Tomlet.Models;
using static DORDEREN.GameSettings;

namespace DORDEREN;

[TomlDoNotInlineObject]
public partial class GameSettings
{
    /// <summary>
    /// Backing flag for Show. Code inside the class often writes it directly: the title-bar close
    /// button, Cancel and OnKeyAll. On those paths the setter's copy and frame reset do not run, so
    /// the working copy survives until the end of OnDrawUi checks it.
    /// </summary>
    private static bool _show;

    public static bool Show
    {
        get => _show;
        set
        {
            // Only a false-to-true change makes a new working copy of Current and the mod
            // manifest. Setting Show to true while the window is already open therefore keeps
            // unsaved edits. Every set, opening or closing, zeroes _lastFrame, which OnKeyAll uses
            // to ignore the key that opened the window.
            if (value && (_show != value)) _temporary = new GameSettings(Current, ModLibrary.Manifest);
            _show = value;
            _lastFrame = 0;
        }
    }

    /// <summary>
    /// Goes through the Show setter, unlike the direct _show writes. It is the callback handed to
    /// the unsaved-changes prompt at the end of OnDrawUi.
    /// </summary>
    public static void Close() => GameSettings.Show = false;

    const string TITLEBAR_BUILD_TAG_PREFIX = "BUILD ";
    const int TITLEBAR_BUILD_TAG_BUFFER_CHARS = 128;

    /// <summary>
    /// Built on the first call to GetTitlebarBuildTag and returned unchanged for every later frame.
    /// </summary>
    private static string _titlebarBuildTag;

    /// <summary>
    /// Index into _navRailOrder, not a SettingsTab value. Being static, it survives closing and
    /// reopening the window, so the last tab viewed is shown again.
    /// </summary>
    static int _openTabIndex;

    const char DEGREE_SIGN = '°';
    const string FPS_SUFFIX = " FPS";
    const string FPS_UNLIMITED_VALUE_TEXT = "Unlimited";
    const string FPS_DISPLAY_VALUE_TEXT = "DISPLAY";
    const string PERCENT_SUFFIX = "%";
    const string WORKERS_SUFFIX = " workers";
    const string ORBIT_SOLVERS_TOOLTIP = "This should generally be set to only a portion of the number CPU cores your system has.";
    const string INTERFACE_SCALE_TOOLTIP = "UI text size. Windows, widgets and tooltips scale with it.";
    const string HUD_INTERFACE_SCALE_TOOLTIP = "Global Scale of Hud elements";
    const int MIN_VOLUME = 0;
    const int MAX_VOLUME = 100;
    const float FLOAT_DEFAULT_MIN = 0.001f;
    const float FLOAT_DEFAULT_MAX = 10000f;
    const int MIN_RESOLUTION_SCALE = 25;
    const int MAX_RESOLUTION_SCALE = 100;
    const int MIN_SENSITIVITY = 1;
    const int MAX_SENSITIVITY = 200;
    const string KEY_MODIFIER_SEPARATOR = " + ";
    /// <summary>
    /// Scales are stored as whole percentages and divided by 100 when read, so GetInterfaceScale
    /// turns a Scale of 150 into 1.5. These bounds are also the clamp range OnLoaded applies to
    /// values read from the file.
    /// </summary>
    const int MIN_INTERFACE_SCALE = 50;
    const int MAX_INTERFACE_SCALE = 200;
    const int MIN_HUD_SCALE = 25;
    const int MAX_HUD_SCALE = 200;
    const int MIN_FONT_DENSITY = 100;
    const int MAX_FONT_DENSITY = 300;
    const string FLOAT_VALUE_FORMAT = "F3";
    const int VALUE_BUFFER_CHARS = 128;
    const int COLOR_CHANNEL_MAX = 255;
    const string FOOTER_STATUS_SUFFIX_SINGULAR = " TAB PENDING";
    const string FOOTER_STATUS_SUFFIX_PLURAL = " TABS PENDING";
    const string FOOTER_STATUS_SUFFIX_SHORT = " PENDING";
    const string FOOTER_STATUS_IDLE = "NO PENDING CHANGES";
    const string FOOTER_RESTART_WARNING = "RESTART REQUIRED ON APPLY";
    const string APPLY_LABEL = "APPLY";
    const string RESET_LABEL = "RESET";
    const string DISCARD_LABEL = "DISCARD";
    const string RESET_KEYS_LABEL = "RESET KEYS";
    const string CLOSE_LABEL = "CLOSE";
    const int FOOTER_STATUS_BUFFER_CHARS = 128;
    const float FOOTER_STATUS_ICON_RATIO = 0.8f;
    const float FOOTER_STATUS_ICON_SAFETY_MARGIN = 4f;
    const int MIN_FPS = 1;
    /// <summary>
    /// MAX_FPS also acts as the no-limit marker. The frame-rate slider shows the Unlimited text for
    /// any FpsLimit at or above it, and FpsLimit defaults to it.
    /// </summary>
    const int MAX_FPS = 240;
    public const string FILE_NAME = "settings.toml";
    /// <summary>
    /// Zero width and height mean no size has been chosen yet. ApplyTo(GlfwWindow) replaces them
    /// with the window's real size and saves. A zero refresh rate is likewise replaced by the
    /// primary monitor's rate when fullscreen is applied.
    /// </summary>
    const int DEFAULT_SCREEN_WIDTH = 0;
    const int DEFAULT_SCREEN_HEIGHT = 0;
    const int DEFAULT_SCREEN_POSX = 0;
    public const int DEFAULT_FIELD_OF_VIEW = 50;
    const int DEFAULT_SCREEN_POSY = 32;
    const int DEFAULT_SCREEN_REFRESH = 0;
    const int DEFAULT_FONT_SIZE = 20;
    const int DEFAULT_INTERFACE_SCALE = 100;
    const int DEFAULT_HUD_SCALE = 100;
    const int DEFAULT_FONT_DENSITY = 100;
    const float DEFAULT_CAMERA_JUMP_TIME = 0.6f;
    const int DEFAULT_SDF_SHARPNESS = 100;
    const int DEFAULT_VOLUME = 100;
    const string DEFAULT_FONT_NAME = "JetBrainsMono-Regular";
    const int DEFAULT_SENSITIVITY = 100;

    /// <summary>
    /// Left out of the TOML file. Working copies take their own copy of ModLibrary.Manifest, and
    /// SaveChanges hands it back to ModLibrary.
    /// </summary>
    [TomlNonSerialized]
    public ModManifest Manifest;

    /// <summary>
    /// When set, GetSampleCount returns this value instead of the one derived from the
    /// anti-aliasing choice. IsCmaa2Enabled then reports false, whatever method is selected.
    /// </summary>
    public static VkSampleCountFlags? SampleCountOverride;

    private static string GetTitlebarBuildTag()
    {
        if (_titlebarBuildTag is not null)
            return _titlebarBuildTag;

        // Writes the prefix and the version string into a 128-char stack buffer, then copies only
        // the written part into the cached string.
        Span<char> buffer = stackalloc char[TITLEBAR_BUILD_TAG_BUFFER_CHARS];
        var builder = new SpanBuilder(buffer);
        builder.Append(TITLEBAR_BUILD_TAG_PREFIX.AsSpan());
        builder.Append(VersionInfo.Current.VersionString.AsSpan());
        _titlebarBuildTag = new string(builder.Written);
        return _titlebarBuildTag;
    }

    public static void SaveChanges()
    {
        // Nothing is saved unless the window has made a working copy.
        if (_temporary == null) return;

        // Read before the assignment below. RequireFontRegeneration compares against Current, and
        // after the swap it would compare the copy with itself and always report false.
        bool fontDirty = _temporary.Interface.RequireFontRegeneration();
        GameSettings.Current = _temporary;
        GameSettings.Current.Save();

        // The copy's manifest becomes the library's manifest and is saved through its own Save,
        // separately from the settings file.
        ModLibrary.Manifest = Current.Manifest;
        ModLibrary.Manifest.Save();

        // Requested from Program only when scale, pixel snap, density or font name differ from the
        // settings that were current before the swap.
        if (fontDirty)
            Program.ScheduleFontRebuild();
    }

    private static string GetTextureStreamingBudgetPreview()
    {
        // The renderer or its streamer may be absent, and TryGetBudgetPreview may fail; both cases
        // show "unavailable". The budget is printed with no decimals, so 1536.4 becomes "1536 MB",
        // with " (auto)" added when the streamer reports an automatic budget.
        var streamer = Program.GetPlanetRenderer()?.TextureStreamer;
        return streamer is not null && streamer.TryGetBudgetPreview(out double budgetMb, out bool autoBudget)
            ? autoBudget
                ? $"{budgetMb:F0} MB (auto)"
                : $"{budgetMb:F0} MB"
            : "unavailable";
    }

    static string[] BuildNavRailLabels()
    {
        // Labels follow _navRailOrder, so label i and _navRailPendingFlags[i] describe the same
        // tab. Names are upper-cased with the invariant culture. This runs from a static
        // initializer, so _navRailOrder and _settingsTabs must be declared above _navRailLabels.
        var labels = new string[_navRailOrder.Length];
        for (int i = 0; i < _navRailOrder.Length; i++)
            labels[i] = _settingsTabs.GetName(_navRailOrder[i]).ToUpperInvariant();

        return labels;
    }

    static bool IsDisplayTabChanged(GameSettings temp)
    {
        // Each check compares the working copy with Current and returns on the first difference.
        // Window position is not part of this tab and is not checked here.
        if (temp.ScreenDisplayMode != GameSettings.Current.ScreenDisplayMode)
            return true;

        if (temp.GetScreenResolution() != GameSettings.Current.GetScreenResolution())
            return true;

        if (temp.GetCurrentRefreshRate() != GameSettings.Current.GetCurrentRefreshRate())
            return true;

        // The anti-aliasing choice only counts when multisampling is supported. That matches the
        // shorter option list GetAvailableAntiAliasingMethods offers on other devices.
        if (IsMultisamplingSupported() && temp.AntiAliasingMethod != GameSettings.Current.AntiAliasingMethod)
            return true;

        if (temp.FieldOfView != GameSettings.Current.FieldOfView)
            return true;

        if (temp.Vsync != GameSettings.Current.Vsync)
            return true;

        if (temp.FpsLimit != GameSettings.Current.FpsLimit)
            return true;

        if (temp.AlwaysOnTop != GameSettings.Current.AlwaysOnTop)
            return true;

        return false;
    }

    static bool IsInterfaceTabChanged(GameSettings temp)
    {
        // The Interface tab also shows three System flags and WelcomePopup, so those are compared
        // here besides InterfaceSettings. Other System fields appear on no tab and are not
        // checked.
        if (temp.Interface.IsChanged())
            return true;

        if (temp.System.ConfigOnStart != GameSettings.Current.System.ConfigOnStart)
            return true;

        if (temp.System.CheckForUpdates != GameSettings.Current.System.CheckForUpdates)
            return true;

        if (temp.System.DisplayChangelogOnChange != GameSettings.Current.System.DisplayChangelogOnChange)
            return true;

        if (temp.WelcomePopup != GameSettings.Current.WelcomePopup)
            return true;

        return false;
    }

    static bool IsControlsTabChanged(GameSettings temp)
    {
        if (temp.Input.IsChanged())
            return true;

        // Only bindings present in the copy are walked. A binding is pending when Current lacks
        // the action or holds a value that is not Equals to it.
        foreach (var assignment in temp.KeyBindings)
        {
            if (!GameSettings.Current.KeyBindings.TryGetValue(assignment.Key, out var savedValue) || !assignment.Value.Equals(savedValue))
                return true;
        }

        return false;
    }

    static bool IsConsoleTabChanged(GameSettings temp)
    {
        // Both lists are compared through ConsoleSettings.HasChanged, with the copy's list passed
        // first and Current's second.
        if (ConsoleSettings.HasChanged(temp.Console.OnBoot, GameSettings.Current.Console.OnBoot))
            return true;

        if (ConsoleSettings.HasChanged(temp.Console.OnLoad, GameSettings.Current.Console.OnLoad))
            return true;

        return false;
    }

    /// <summary>
    /// Maps each tab to the check behind both its nav-rail dot and the footer's pending state.
    /// Graphics, Audio, Simulation and Mods use their section's own IsChanged. Any tab value not
    /// listed reports no change.
    /// </summary>
    static bool IsTabChanged(SettingsTab tab, GameSettings temp) => tab switch
    {
        SettingsTab.Display => IsDisplayTabChanged(temp),
        SettingsTab.Graphics => temp.Graphics.IsChanged(),
        SettingsTab.Audio => temp.Audio.IsChanged(),
        SettingsTab.Interface => IsInterfaceTabChanged(temp),
        SettingsTab.Controls => IsControlsTabChanged(temp),
        SettingsTab.Simulation => temp.Simulation.IsChanged(),
        SettingsTab.Console => IsConsoleTabChanged(temp),
        SettingsTab.Mods => temp.Manifest.IsChanged(),
        _ => false
    };

    /// Refresh the cached per-tab pending flags so NavRail dot indicators
    /// stay accurate.
    static void RefreshNavRailPendingFlags(GameSettings temp)
    {
        // Writes the same array that OnDrawUi passes to NavRail, with slot i matching
        // _navRailOrder[i].
        for (int i = 0; i < _navRailOrder.Length; i++)
            _navRailPendingFlags[i] = IsTabChanged(_navRailOrder[i], temp);
    }

    static bool HasAnyTabChanged(GameSettings temp)
    {
        // Stops at the first tab that differs. The footer uses it to enable Discard and Apply, and
        // OnDrawUi uses it to decide whether closing raises the prompt.
        for (int i = 0; i < _navRailOrder.Length; i++)
            if (IsTabChanged(_navRailOrder[i], temp))
                return true;

        return false;
    }

    static float2 GetWindowSize()
    {
        var (windowWidth, windowHeight) = float2.Unpack(Program.GetWindow().Size);
        float interfaceScale = GameSettings.GetInterfaceScale();
        // The 900 by 560 design size is multiplied by the interface scale, then each side is
        // capped at the main window's size. At 150% that is 1350 by 840; in a 1280 by 720 window
        // the result is 1280 by 720.
        float width = float.Min(_defaultSize.X * interfaceScale, windowWidth);
        float height = float.Min(_defaultSize.Y * interfaceScale, windowHeight);
        return new(width, height);
    }

    static void BeginSettingsRow(ReadOnlySpan<char> label, bool pending)
    {
        // Pending rows go through BeginPendingRow with an empty second text, others through a
        // plain row. Every row opened here must be closed by ConsoleWidgets.EndRow.
        if (pending) ConsoleWidgets.BeginPendingRow(label, ReadOnlySpan<char>.Empty);
        else ConsoleWidgets.BeginRow(label);
    }

    /// <summary>
    /// Shortcut that offers every value in the collection.
    /// </summary>
    static bool DrawEnumCombo<T>(ReadOnlySpan<char> id, ref T value, StringEnumCollection<T> collection, bool pending)
        where T : struct, Enum
        => DrawEnumCombo(id, ref value, collection, collection.Values, pending);

    /// <summary>
    /// Shows the current value's name, or an empty label when the collection has none. Clicking any
    /// entry, even the one already selected, stores it in value and returns true. Selection
    /// compares collection values rather than the enum members themselves.
    /// </summary>
    static bool DrawEnumCombo<T>(ReadOnlySpan<char> id, ref T value, StringEnumCollection<T> collection, ReadOnlySpan<T> visibleValues, bool pending)
        where T : struct, Enum
    {
        bool changed = false;
        string label = collection.GetName(value) ?? string.Empty;
        if (ConsoleWidgets.BeginComboControl(id, label.AsSpan(), pending))
        {
            for (int i = 0; i < visibleValues.Length; i++)
            {
                var candidate = visibleValues[i];
                bool isSelected = collection.GetValue(candidate) == collection.GetValue(value);
                if (ImGui.Selectable(collection.GetName(candidate), isSelected))
                {
                    value = candidate;
                    changed = true;
                }

                // Keyboard focus starts on the selected entry when the combo opens.
                if (isSelected) ImGui.SetItemDefaultFocus();
            }

            ConsoleWidgets.EndComboControl();
        }

        return changed;
    }

    /// <summary>
    /// Works like DrawEnumCombo but for option lists built at runtime. The selected entry is the
    /// one whose GetKey equals the value's key, ignoring case. The closed combo shows
    /// value.GetName() even when no option matches.
    /// </summary>
    static bool DrawLiveValueCombo<T>(ReadOnlySpan<char> id, ref T value, List<T> options, bool pending)
        where T : struct, IComboable
    {
        bool changed = false;
        if (ConsoleWidgets.BeginComboControl(id, value.GetName().AsSpan(), pending))
        {
            for (int i = 0; i < options.Count; i++)
            {
                var candidate = options[i];
                bool isSelected = candidate.GetKey().Equals(value.GetKey(), StringComparison.OrdinalIgnoreCase);
                if (ImGui.Selectable(candidate.GetName(), isSelected))
                {
                    value = candidate;
                    changed = true;
                }

                if (isSelected) ImGui.SetItemDefaultFocus();
            }

            ConsoleWidgets.EndComboControl();
        }

        return changed;
    }

    static void RowTooltip(ReadOnlySpan<char> tooltip)
    {
        // Shows nothing for an empty text and nothing unless the current row is hovered, so
        // callers may always pass ReadOnlySpan<char>.Empty.
        if (tooltip.Length > 0 && ConsoleWidgets.RowHovered)
            ConsoleWidgets.Tooltip(tooltip);
    }

    /// <summary>
    /// Each row wrapper opens a row, pending or plain, draws one control, closes the row and
    /// returns the control's changed result.
    /// </summary>
    static bool DrawCheckboxRow(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref bool value, bool pending)
    {
        BeginSettingsRow(label, pending);
        bool changed = ConsoleWidgets.Checkbox(id, ref value, pending);
        ConsoleWidgets.EndRow();
        return changed;
    }

    static bool DrawEnumComboRow<T>(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref T value, StringEnumCollection<T> collection, bool pending)
        where T : struct, Enum
    {
        BeginSettingsRow(label, pending);
        bool changed = DrawEnumCombo(id, ref value, collection, pending);
        ConsoleWidgets.EndRow();
        return changed;
    }

    /// <summary>
    /// Works like DrawEnumCombo but walks the whole collection by index and shows tooltips[i] on
    /// the hovered entry. Entries past the end of tooltips get none: with five values and three
    /// tooltips, the last two are bare.
    /// </summary>
    static bool DrawEnumComboRow<T>(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref T value, StringEnumCollection<T> collection, ReadOnlySpan<Ellatix.Localization.LString> tooltips, bool pending)
        where T : struct, Enum
    {
        BeginSettingsRow(label, pending);

        bool changed = false;
        string comboLabel = collection.GetName(value) ?? string.Empty;
        if (ConsoleWidgets.BeginComboControl(id, comboLabel.AsSpan(), pending))
        {
            for (int i = 0; i < collection.Length; i++)
            {
                var candidate = collection.Values[i];
                bool isSelected = collection.GetValue(candidate) == collection.GetValue(value);
                // The name is taken by index, which lines up with Values[i] and tooltips[i].
                if (ImGui.Selectable(collection.GetNameFromIndex(i), isSelected))
                {
                    value = candidate;
                    changed = true;
                }

                if ((i < tooltips.Length) && ImGuiDorderenEx.IsItemHovered())
                    ConsoleWidgets.Tooltip(tooltips[i].Format().AsSpan());

                if (isSelected) ImGui.SetItemDefaultFocus();
            }

            ConsoleWidgets.EndComboControl();
        }

        ConsoleWidgets.EndRow();
        return changed;
    }

    static bool DrawLiveValueComboRow<T>(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref T value, List<T> options, bool pending)
        where T : struct, IComboable
    {
        BeginSettingsRow(label, pending);
        bool changed = DrawLiveValueCombo(id, ref value, options, pending);
        ConsoleWidgets.EndRow();
        return changed;
    }

    /// <summary>
    /// For ushort settings chosen from registered size lists. The closed combo shows the name of
    /// the first option whose value equals the setting. When none does it shows the raw number, so
    /// a stored 3000 with options 1024, 2048 and 4096 shows "3000".
    /// </summary>
    static bool DrawUShortComboRow<T>(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref ushort value, List<T> options, bool pending)
        where T : IComboable, IUShort
    {
        BeginSettingsRow(label, pending);

        Span<char> comboLabel = stackalloc char[128];
        SpanBuilder labelBuilder = new(comboLabel);
        bool found = false;

        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].GetValue() != value)
            {
                continue;
            }

            labelBuilder.Append(options[i].GetName().AsSpan());
            found = true;
            break;
        }

        if (!found)
        {
            labelBuilder.Append(value);
        }

        bool changed = false;
        if (ConsoleWidgets.BeginComboControl(id, labelBuilder, pending))
        {
            for (int i = 0; i < options.Count; i++)
            {
                var candidate = options[i];
                bool isSelected = candidate.GetValue() == value;
                if (ImGui.Selectable(candidate.GetName(), isSelected))
                {
                    // Only the option's number is stored, not the option itself.
                    value = candidate.GetValue();
                    changed = true;
                }

                if (isSelected) ImGui.SetItemDefaultFocus();
            }

            ConsoleWidgets.EndComboControl();
        }

        ConsoleWidgets.EndRow();
        return changed;
    }

    /// <summary>
    /// Overload with no tooltip.
    /// </summary>
    static bool DrawSliderIntRow(
        ReadOnlySpan<char> label,
        ReadOnlySpan<char> id,
        ref int value,
        int min,
        int max,
        ReadOnlySpan<char> suffix,
        bool pending)
        => DrawSliderIntRow(label, id, ref value, min, max, suffix, pending, ReadOnlySpan<char>.Empty);

    static bool DrawSliderIntRow(
        ReadOnlySpan<char> label,
        ReadOnlySpan<char> id,
        ref int value,
        int min,
        int max,
        ReadOnlySpan<char> suffix,
        bool pending,
        ReadOnlySpan<char> tooltip)
    {
        BeginSettingsRow(label, pending);

        // The left label is the current value plus the suffix, so 75 with "%" gives "75%". The
        // right label is the maximum plus the suffix, "100%". Each label has its own 128-char
        // stack buffer.
        Span<char> minLabel = stackalloc char[128];
        SpanBuilder minBuilder = new(minLabel);
        minBuilder.Append(value);
        minBuilder.Append(suffix);

        Span<char> maxLabel = stackalloc char[128];
        SpanBuilder maxBuilder = new(maxLabel);
        maxBuilder.Append(max);
        maxBuilder.Append(suffix);

        bool changed = ConsoleWidgets.SliderInt(id, ref value, min, max, minBuilder.Written, maxBuilder.Written, pending);
        RowTooltip(tooltip);
        ConsoleWidgets.EndRow();
        return changed;
    }

    static bool DrawFloatRow(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref float value, float min, float max, bool pending)
    {
        BeginSettingsRow(label, pending);

        Span<char> format = stackalloc char[128];
        SpanBuilder builder = new(format);
        // The value is shown with the F3 format, so 1.25 reads "1.250". Dragging is bounded by min
        // and max.
        builder.Append(value, FLOAT_VALUE_FORMAT.AsSpan());
        bool changed = ConsoleWidgets.DragFloat(id, ref value, min, max, builder.Written, pending);
        ConsoleWidgets.EndRow();
        return changed;
    }

    static bool DrawIntRow(ReadOnlySpan<char> label, ReadOnlySpan<char> id, ref int value, int min, int max, bool pending)
    {
        BeginSettingsRow(label, pending);

        Span<char> format = stackalloc char[128];
        SpanBuilder builder = new(format);
        // Shows the plain integer. MaxVolumetricExhausts uses this row with an upper bound of
        // int.MaxValue.
        builder.Append(value);
        bool changed = ConsoleWidgets.DragInt(id, ref value, min, max, builder.Written, pending);
        ConsoleWidgets.EndRow();
        return changed;
    }

    static bool DrawColorRow(ReadOnlySpan<char> label, ReadOnlySpan<char> id, TomlColor color, bool pending)
    {
        BeginSettingsRow(label, pending);

        // Channels are stored on a 0 to 255 scale and edited as 0 to 1 floats. On change they are
        // scaled back and truncated: 128 becomes about 0.502 and returns as 128, while an edited
        // 0.5 becomes 127.
        float3 value = new(color.R / 255f, color.G / 255f, color.B / 255f);
        bool changed = ConsoleWidgets.ColorEdit3(id, ref value, pending);
        if (changed)
        {
            color.R = (int)(value.X * 255f);
            color.G = (int)(value.Y * 255f);
            color.B = (int)(value.Z * 255f);
        }

        ConsoleWidgets.EndRow();
        return changed;
    }

    static void DrawReadoutRow(ReadOnlySpan<char> label, ReadOnlySpan<char> value)
    {
        // Read-only row: always plain, never pending, with no control.
        ConsoleWidgets.BeginRow(label);
        ConsoleWidgets.ValueText(value);
        ConsoleWidgets.EndRow();
    }

    static void AppendKeyBinding(ref SpanBuilder builder, KeyBindingValue value)
    {
        // Accepts a lone GlfwKey or a non-empty array of keys and modifiers. Each modifier is
        // followed by " + ", so [Control, S] renders as the Control name, " + ", then the S name.
        // Other items in an array are written with ToString. A null value, an empty array or any
        // other type reaches the default branch and throws.
        switch (value.NativeValue)
        {
            case GlfwKey key:
                builder.Append(EnumCollections.GlfwKeys.GetName(key).AsSpan());
                return;
            case object[] array when array.Length > 0:
                foreach (var item in array)
                {
                    switch (item)
                    {
                        case GlfwKey itemKey:
                            builder.Append(EnumCollections.GlfwKeys.GetName(itemKey).AsSpan());
                            break;
                        case GlfwModifier modifier:
                            builder.Append(EnumCollections.GlfwModifiers.GetName(modifier).AsSpan());
                            builder.Append(KEY_MODIFIER_SEPARATOR.AsSpan());
                            break;
                        default:
                            builder.Append((item.ToString() ?? string.Empty).AsSpan());
                            break;
                    }
                }
                return;
            default:
                throw new NotImplementedException("Assignment type not implemented");
        }
    }

    static void DrawKeyAssignmentRow(GameSettings settings, KeyValuePair<InputAction, KeyBindingValue> assignment, int index)
    {
        // The row is marked pending when the binding differs from the saved settings.
        bool bindingChanged = !GameSettings.Current.KeyBindings.TryGetValue(assignment.Key, out var savedBinding)
            || !assignment.Value.Equals(savedBinding);

        BeginSettingsRow(EnumCollections.InputActions.GetName(assignment.Key).AsSpan(), bindingChanged);

        // The binding text gets 256 chars of stack space, twice the other row buffers.
        Span<char> buildBinding = stackalloc char[256];
        SpanBuilder builder = new(buildBinding);
        AppendKeyBinding(ref builder, assignment.Value);

        // The id is "SettingsControlsKey" plus the row index. Ids stay distinct even when two
        // bindings show the same text.
        Span<char> buttonId = stackalloc char[128];
        SpanBuilder id = new(buttonId);
        id.Append("SettingsControlsKey".AsSpan());
        id.Append(index);

        // Opens the key-capture popup for this action against the given settings, which is the
        // working copy when called from OnDrawUi.
        if (ConsoleWidgets.Button(builder, id, new float2(ConsoleWidgets.RowControlWidth, ImGui.GetFrameHeight())))
            KeyAssignmentPopup.Create(settings, assignment.Key);

        ConsoleWidgets.EndRow();
    }

    /// Inline editor for one of the on-boot / on-load console command lists.
    /// One row per line plus a trailing empty row that, when filled, adds a
    /// new command at the end. Clearing a row removes it.
    static void DrawCommandLines(ReadOnlySpan<char> idPrefix, List<string> lines, bool pending)
    {
        Span<char> rowIdBuffer = stackalloc char[128];

        // Runs one past the end: rows 0 to Count-1 edit lines, and row Count is the empty entry
        // row. Ids are the prefix plus the row index, so two lines give prefix0, prefix1 and the
        // entry row prefix2.
        for (int rowIndex = 0; rowIndex <= lines.Count; rowIndex++)
        {
            SpanBuilder rowId = new(rowIdBuffer);
            rowId.Append(idPrefix);
            rowId.Append(rowIndex);

            if (rowIndex < lines.Count)
            {
                string line = lines[rowIndex];
                if (ConsoleWidgets.TextLine(rowId, ref line, pending, out bool isTyping))
                {
                    lines[rowIndex] = line;
                    // A line edited to empty is removed at once, and the lines after it move up
                    // one row.
                    if (string.IsNullOrEmpty(line))
                        lines.RemoveAt(rowIndex);
                }
                // Any focused row keeps IsUserTyping true for the frame. OnDrawUi clears it before
                // drawing, so it reflects only this frame's rows.
                IsUserTyping |= isTyping;
            }
            else
            {
                string placeholder = string.Empty;
                // The placeholder starts empty every frame, so only an edit that leaves text
                // appends a command.
                if (ConsoleWidgets.TextLine(rowId, ref placeholder, pending, out bool isTyping) && !string.IsNullOrEmpty(placeholder))
                    lines.Add(placeholder);
                IsUserTyping |= isTyping;
            }
        }
    }

    public static void OnDrawUi(Camera camera)
    {
        if (Show == false)
            return;

        // The working copy comes from the Show setter. Being shown without one means Show was
        // never set to true through the setter.
        if (GameSettings._temporary == null)
            throw new NullReferenceException("cannot display settings as template is null");

        var windowSize = GetWindowSize();
        var center = ImGui.GetMainViewport().GetCenter();
        // Centred on the main viewport every frame with pivot 0.5, 0.5 and ImGuiCond.Always,
        // together with NoMove and NoResize, so the window stays fixed in place.
        ImGui.SetNextWindowPos(center, ImGuiCond.Always, new float2(0.5f, 0.5f));
        bool open = GameSettings.Show;
        if (!ConsoleStyle.BeginWindow(
            "Settings".AsSpan(),
            "SETTINGS".AsSpan(),
            "DORDEREN-CFG".AsSpan(),
            GetTitlebarBuildTag().AsSpan(),
            ref open,
            windowSize,
            ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse,
            ImGuiCond.Always))
        {
            // When the window is not begun, nothing else runs this frame, including the
            // pending-changes check at the end.
            return;
        }

        // The title-bar close button writes _show directly. The working copy therefore survives,
        // and the check at the end of this method can offer to keep or drop it.
        if (!open)
            GameSettings._show = false;

        if (!Popup.AnyOpen)
        {
            // Unless a popup is open, the window claims mouse and keyboard capture for the next
            // frame, so ImGui reports that it wants that input.
            ImGui.SetNextFrameWantCaptureMouse(true);
            ImGui.SetNextFrameWantCaptureKeyboard(true);
        }

        Program.IsWindowOpen = true;
        // Recomputed every frame. Within this method, only DrawCommandLines sets it again.
        IsUserTyping = false;
        // The widget style pushed here is popped just before the content body ends near the bottom
        // of the method. Every tab branch falls through to that pop.
        ConsoleStyle.PushWidgetStyle();

        var splitLayout = ConsoleStyle.CurrentLayout;
        // The body is inset by the content padding on every side, and the size is clamped at 0
        // rather than going negative. With a 900 by 500 body and 8 px padding, the inner area is
        // 884 by 484, starting 8 px in.
        var bodyOrigin = new float2(
            splitLayout.BodyPos.X + ConsoleStyle.ContentPaddingPx,
            splitLayout.BodyPos.Y + ConsoleStyle.ContentPaddingPx);
        var bodySize = new float2(
            MathF.Max(0f, splitLayout.BodySize.X - ConsoleStyle.ContentPaddingPx * 2f),
            MathF.Max(0f, splitLayout.BodySize.Y - ConsoleStyle.ContentPaddingPx * 2f));
        float railInnerWidth = ConsoleWidgets.NavRailWidth(_navRailLabels);
        // The outer width adds one border thickness. It sizes the rail child and offsets the
        // content child that follows it.
        float railOuterWidth = railInnerWidth + ConsoleStyle.WindowBorderThicknessPx;

        ConsoleStyle.BeginBody("SettingsRail", bodyOrigin, new float2(railOuterWidth, bodySize.Y), ImGuiWindowFlags.NoScrollbar);

        int navSelectionIndex = _openTabIndex;
        // NavRail edits a local copy of the index, which is stored only when it reports a change.
        // The tab enum is then read back from _navRailOrder every frame.
        if (ConsoleWidgets.NavRail("SettingsNav", _navRailLabels, ref navSelectionIndex, _navRailPendingFlags, bodySize.Y, out _))
            _openTabIndex = navSelectionIndex;
        _openTab = _navRailOrder[_openTabIndex];

        ConsoleStyle.EndBody();
        // Content starts one padding to the right of the rail. Its width is what the body leaves
        // after the rail, less one more padding.
        var contentBodyOrigin = new float2(
            bodyOrigin.X + railOuterWidth + ConsoleStyle.ContentPaddingPx,
            bodyOrigin.Y);
        float contentBodyWidth = ConsoleStyle.BodyContentWidth(railOuterWidth) - ConsoleStyle.ContentPaddingPx;

        ConsoleStyle.BeginBody("SettingsContent", contentBodyOrigin, new float2(contentBodyWidth, bodySize.Y), ImGuiWindowFlags.None);

        if (_openTab == SettingsTab.Display)
        {
            ConsoleWidgets.RegionHeader("OUTPUT".AsSpan());
            // Display rows are drawn by hand rather than through the row wrappers. Each pending
            // flag compares the copy with Current.
            bool displayModeChanged = _temporary.ScreenDisplayMode != GameSettings.Current.ScreenDisplayMode;
            BeginSettingsRow(LStrings.SettingsDisplayMode.Format().AsSpan(), displayModeChanged);
            DrawEnumCombo("SettingsDisplayModeCombo".AsSpan(), ref _temporary.ScreenDisplayMode, EnumCollections.DisplayModes, displayModeChanged);
            ConsoleWidgets.EndRow();

            // Resolution and refresh rate are edited through wrapper structs built from the copy's
            // ints. They are written back only when the combo reports a change.
            ScreenResolution resolution = _temporary.GetScreenResolution();
            bool resolutionChanged = resolution != GameSettings.Current.GetScreenResolution();
            BeginSettingsRow(LStrings.SettingsDisplayResolution.Format().AsSpan(), resolutionChanged);
            if (DrawLiveValueCombo("SettingsDisplayResolutionCombo".AsSpan(), ref resolution, _supportedResolutions, resolutionChanged))
                _temporary.UpdateScreenSize(resolution);
            ConsoleWidgets.EndRow();

            ScreenRefreshRate refreshRate = _temporary.GetCurrentRefreshRate();
            bool refreshRateChanged = refreshRate != GameSettings.Current.GetCurrentRefreshRate();
            BeginSettingsRow(LStrings.SettingsDisplayRefreshRate.Format().AsSpan(), refreshRateChanged);
            if (DrawLiveValueCombo("SettingsDisplayRefreshRateCombo".AsSpan(), ref refreshRate, _supportedRefreshRates, refreshRateChanged))
                _temporary.UpdateRefreshRate(refreshRate);
            ConsoleWidgets.EndRow();

            bool antiAliasingChanged = _temporary.AntiAliasingMethod != GameSettings.Current.AntiAliasingMethod;
            BeginSettingsRow(LStrings.SettingsDisplayAntiAliasing.Format().AsSpan(), antiAliasingChanged);
            // Offers every method, or only those without multisampling on devices where
            // IsMultisamplingSupported is false.
            DrawEnumCombo(
                "SettingsDisplayAntiAliasingCombo".AsSpan(),
                ref _temporary.AntiAliasingMethod,
                EnumCollections.AntiAliasingMethods,
                GetAvailableAntiAliasingMethods(),
                antiAliasingChanged);
            ConsoleWidgets.EndRow();

            ConsoleWidgets.RegionHeader("CAMERA AND FRAME".AsSpan());
            bool fovChanged = _temporary.FieldOfView != GameSettings.Current.FieldOfView;
            BeginSettingsRow(LStrings.SettingsDisplayFieldOfView.Format().AsSpan(), fovChanged);
            // The field of view range is fixed at 15 to 120 degrees. The left label is the current
            // value and the right the maximum, for example "50°" and "120°".
            Span<char> fovLabel = stackalloc char[128];
            SpanBuilder fovBuilder = new(fovLabel);
            fovBuilder.Append(_temporary.FieldOfView);
            fovBuilder.Append('°');
            Span<char> fovMax = stackalloc char[128];
            SpanBuilder fovMaxBuilder = new(fovMax);
            fovMaxBuilder.Append(120);
            fovMaxBuilder.Append('°');
            ConsoleWidgets.SliderInt("SettingsDisplayFovSlider".AsSpan(), ref _temporary.FieldOfView, 15, 120, fovBuilder.Written, fovMaxBuilder.Written, fovChanged);
            ConsoleWidgets.EndRow();

            bool vsyncChanged = _temporary.Vsync != GameSettings.Current.Vsync;
            BeginSettingsRow(LStrings.SettingsDisplayVsync.Format().AsSpan(), vsyncChanged);
            ConsoleWidgets.Checkbox("SettingsDisplayVsyncCheckbox".AsSpan(), ref _temporary.Vsync, vsyncChanged);
            ConsoleWidgets.EndRow();

            bool fpsLimitChanged = _temporary.FpsLimit != GameSettings.Current.FpsLimit;
            // With vsync on, the frame limit is greyed out and labelled DISPLAY, because
            // ApplyTo(GlfwWindow) sets Time.FrameLimit only when vsync is off. Otherwise 144 reads
            // "144 FPS", and 240 or more reads "Unlimited".
            bool vsyncDrivesFps = _temporary.Vsync;
            ConsoleStyle.PushDisabled(vsyncDrivesFps);
            BeginSettingsRow(LStrings.SettingsDisplayMaxFrameRate.Format().AsSpan(), fpsLimitChanged);
            Span<char> fpsLabel = stackalloc char[128];
            SpanBuilder fpsBuilder = new(fpsLabel);
            if (vsyncDrivesFps)
            {
                fpsBuilder.Append(FPS_DISPLAY_VALUE_TEXT.AsSpan());
            }
            else if (_temporary.FpsLimit >= MAX_FPS)
            {
                fpsBuilder.Append(FPS_UNLIMITED_VALUE_TEXT.AsSpan());
            }
            else
            {
                fpsBuilder.Append(_temporary.FpsLimit);
                fpsBuilder.Append(FPS_SUFFIX.AsSpan());
            }

            ConsoleWidgets.SliderInt(
                "SettingsDisplayMaxFpsSlider".AsSpan(),
                ref _temporary.FpsLimit,
                MIN_FPS,
                MAX_FPS,
                fpsBuilder.Written,
                FPS_UNLIMITED_VALUE_TEXT.AsSpan(),
                fpsLimitChanged);
            ConsoleWidgets.EndRow();
            // PushDisabled and PopDisabled must stay balanced. Each tab below pairs them around
            // exactly the rows they grey out.
            ConsoleStyle.PopDisabled();

            bool alwaysOnTopChanged = _temporary.AlwaysOnTop != GameSettings.Current.AlwaysOnTop;
            BeginSettingsRow(LStrings.SettingsDisplayAlwaysOnTop.Format().AsSpan(), alwaysOnTopChanged);
            ConsoleWidgets.Checkbox("SettingsDisplayAlwaysOnTopCheckbox".AsSpan(), ref _temporary.AlwaysOnTop, alwaysOnTopChanged);
            ConsoleWidgets.EndRow();
        }

        if (_openTab == SettingsTab.Graphics)
        {
            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsGeneral.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsGraphicsStars.Format().AsSpan(), "SettingsGraphicsStars".AsSpan(), ref _temporary.Graphics.Stars, _temporary.Graphics.Stars != GameSettings.Current.Graphics.Stars);

            // Rows that depend on a parent toggle are greyed out while it is off, but they keep
            // their values, and those values still count as pending.
            ConsoleStyle.PushDisabled(!_temporary.Graphics.Stars);
            DrawEnumComboRow(LStrings.SettingsGraphicsMilkyWayQuality.Format().AsSpan(), "SettingsGraphicsMilkyWay".AsSpan(), ref _temporary.Graphics.MilkyWayQuality, EnumCollections.MilkyWayQuality, _temporary.Graphics.MilkyWayQuality != GameSettings.Current.Graphics.MilkyWayQuality);
            ConsoleStyle.PopDisabled();

            DrawEnumComboRow(LStrings.SettingsGraphicsTonemapper.Format().AsSpan(), "SettingsGraphicsTonemapper".AsSpan(), ref _temporary.Graphics.Tonemapper, EnumCollections.Tonemapper, _temporary.Graphics.Tonemapper != GameSettings.Current.Graphics.Tonemapper);
            DrawFloatRow(LStrings.SettingsGraphicsTonemapExposure.Format().AsSpan(), "SettingsGraphicsTonemapExposure".AsSpan(), ref _temporary.Graphics.TonemapExposure, FLOAT_DEFAULT_MIN, FLOAT_DEFAULT_MAX, _temporary.Graphics.TonemapExposure != GameSettings.Current.Graphics.TonemapExposure);
            DrawFloatRow(LStrings.SettingsGraphicsTonemapGamma.Format().AsSpan(), "SettingsGraphicsTonemapGamma".AsSpan(), ref _temporary.Graphics.TonemapGamma, FLOAT_DEFAULT_MIN, FLOAT_DEFAULT_MAX, _temporary.Graphics.TonemapGamma != GameSettings.Current.Graphics.TonemapGamma);
            DrawCheckboxRow(LStrings.SettingsGraphicsUiPixelCulling.Format().AsSpan(), "SettingsGraphicsUiPixelCulling".AsSpan(), ref _temporary.Graphics.UiPixelCulling, _temporary.Graphics.UiPixelCulling != GameSettings.Current.Graphics.UiPixelCulling);

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsShadowsRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsGraphicsShadowsLights.Format().AsSpan(), "SettingsGraphicsLightShadows".AsSpan(), ref _temporary.Graphics.LightSystemShadows, _temporary.Graphics.LightSystemShadows != GameSettings.Current.Graphics.LightSystemShadows);

            ConsoleStyle.PushDisabled(!_temporary.Graphics.LightSystemShadows);
            // Size combos offer only sizes registered through the Register...Setting methods.
            // Changing the light atlas size does not call for a restart on apply.
            DrawUShortComboRow(LStrings.SettingsGraphicsShadowsLightsSize.Format().AsSpan(), "SettingsGraphicsLightShadowMap".AsSpan(), ref _temporary.Graphics.LightSystemShadowMapSize, _supportedLightAtlasShadowMaps, _temporary.Graphics.LightSystemShadowMapSize != GameSettings.Current.Graphics.LightSystemShadowMapSize);
            DrawEnumComboRow(LStrings.SettingsGraphicsShadowsLightsSlots.Format().AsSpan(), "SettingsGraphicsLightShadowSlots".AsSpan(), ref _temporary.Graphics.LightSystemShadowSlots, EnumCollections.ShadowSlots, _temporary.Graphics.LightSystemShadowSlots != GameSettings.Current.Graphics.LightSystemShadowSlots);
            DrawCheckboxRow(LStrings.SettingsGraphicsShadowsHardShadowsOnly.Format().AsSpan(), "SettingsGraphicsHardShadowsOnly".AsSpan(), ref _temporary.Graphics.LightSystemHardShadowsOnly, _temporary.Graphics.LightSystemHardShadowsOnly != GameSettings.Current.Graphics.LightSystemHardShadowsOnly);
            ConsoleStyle.PopDisabled();

            ConsoleWidgets.Rule();
            DrawCheckboxRow(LStrings.SettingsGraphicsShadowsVessels.Format().AsSpan(), "SettingsGraphicsVesselShadows".AsSpan(), ref _temporary.Graphics.VesselCascadeShadows, _temporary.Graphics.VesselCascadeShadows != GameSettings.Current.Graphics.VesselCascadeShadows);
            ConsoleStyle.PushDisabled(!_temporary.Graphics.VesselCascadeShadows);
            DrawCheckboxRow(LStrings.SettingsGraphicsShadowsVesselOnVolumetricExhausts.Format().AsSpan(), "SettingsGraphicsVesselShadowsOnExhausts".AsSpan(), ref _temporary.Graphics.VesselShadowsOnVolumetricExhausts, _temporary.Graphics.VesselShadowsOnVolumetricExhausts != GameSettings.Current.Graphics.VesselShadowsOnVolumetricExhausts);
            ConsoleStyle.PopDisabled();

            ConsoleWidgets.Rule();
            DrawCheckboxRow(LStrings.SettingsGraphicsShadowsTerrain.Format().AsSpan(), "SettingsGraphicsTerrainShadows".AsSpan(), ref _temporary.Graphics.TerrainShadows, _temporary.Graphics.TerrainShadows != GameSettings.Current.Graphics.TerrainShadows);
            ConsoleStyle.PushDisabled(!_temporary.Graphics.TerrainShadows);
            DrawUShortComboRow(LStrings.SettingsGraphicsShadowsTerrainMap.Format().AsSpan(), "SettingsGraphicsTerrainShadowMap".AsSpan(), ref _temporary.Graphics.TerrainShadowMapSize, _supportedTerrainShadowMaps, _temporary.Graphics.TerrainShadowMapSize != GameSettings.Current.Graphics.TerrainShadowMapSize);
            ConsoleStyle.PopDisabled();

            ConsoleWidgets.Rule();
            // Changing the cascaded size, like the terrain size above, makes Apply ask for a
            // restart first.
            DrawUShortComboRow(LStrings.SettingsGraphicsShadowsCascadedShadowMap.Format().AsSpan(), "SettingsGraphicsCascadedShadowMap".AsSpan(), ref _temporary.Graphics.CascadedShadowMapSize, _supportedCascadedShadowMaps, _temporary.Graphics.CascadedShadowMapSize != GameSettings.Current.Graphics.CascadedShadowMapSize);
            DrawEnumComboRow(LStrings.SettingsGraphicsShadowsCascadedShadowFilter.Format().AsSpan(), "SettingsGraphicsCascadedShadowFilter".AsSpan(), ref _temporary.Graphics.CascadedShadowMapFilter, EnumCollections.ShadowMapFilter, LStrings.SettingsGraphicsShadowsFilterTooltips, _temporary.Graphics.CascadedShadowMapFilter != GameSettings.Current.Graphics.CascadedShadowMapFilter);

            ConsoleWidgets.Rule();
            DrawCheckboxRow(LStrings.SettingsGraphicsShadowsSkybox.Format().AsSpan(), "SettingsGraphicsSkyboxShadows".AsSpan(), ref _temporary.Graphics.SkyboxShadows, _temporary.Graphics.SkyboxShadows != GameSettings.Current.Graphics.SkyboxShadows);
            DrawEnumComboRow(LStrings.SettingsGraphicsShadowsClouds.Format().AsSpan(), "SettingsGraphicsCloudShadows".AsSpan(), ref _temporary.Graphics.CloudShadows, EnumCollections.CloudShadows, _temporary.Graphics.CloudShadows != GameSettings.Current.Graphics.CloudShadows);

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsTexturesRegion.Format().AsSpan());
            // Both caps share one registered list. Changing either cap, or the thumbnail size
            // below, makes Apply ask for a restart first.
            DrawUShortComboRow(LStrings.SettingsGraphicsTexturesVessels.Format().AsSpan(), "SettingsGraphicsVesselTextureCap".AsSpan(), ref _temporary.Graphics.VesselTextureCap, _supportedTextureCaps, _temporary.Graphics.VesselTextureCap != GameSettings.Current.Graphics.VesselTextureCap);
            DrawUShortComboRow(LStrings.SettingsGraphicsTexturesTerrains.Format().AsSpan(), "SettingsGraphicsTerrainTextureCap".AsSpan(), ref _temporary.Graphics.TerrainTextureCap, _supportedTextureCaps, _temporary.Graphics.TerrainTextureCap != GameSettings.Current.Graphics.TerrainTextureCap);
            DrawUShortComboRow(LStrings.SettingsGraphicsTexturesPartThumbnails.Format().AsSpan(), "SettingsGraphicsPartThumbnailSize".AsSpan(), ref _temporary.Graphics.PartThumbnailSize, _supportedPartThumbnailSizes, _temporary.Graphics.PartThumbnailSize != GameSettings.Current.Graphics.PartThumbnailSize);

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsTextureStreamingRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsGraphicsTextureStreamingEnabled.Format().AsSpan(), "SettingsGraphicsTextureStreaming".AsSpan(), ref _temporary.Graphics.TextureStreaming, _temporary.Graphics.TextureStreaming != GameSettings.Current.Graphics.TextureStreaming);
            // The budget row appears only while streaming is on in the copy. It reports the live
            // streamer's budget, not a value taken from the copy.
            if (_temporary.Graphics.TextureStreaming)
            {
                DrawReadoutRow(LStrings.SettingsGraphicsTextureStreamingBudget.Format().AsSpan(), GetTextureStreamingBudgetPreview().AsSpan());
            }

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsVesselEffectsRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsGraphicsVesselAmbientLighting.Format().AsSpan(), "SettingsGraphicsReflections".AsSpan(), ref _temporary.Graphics.Reflections, _temporary.Graphics.Reflections != GameSettings.Current.Graphics.Reflections);
            DrawCheckboxRow(LStrings.SettingsGraphicsThinFilmInterference.Format().AsSpan(), "SettingsGraphicsThinFilm".AsSpan(), ref _temporary.Graphics.ThinFilmInterference, _temporary.Graphics.ThinFilmInterference != GameSettings.Current.Graphics.ThinFilmInterference);
            DrawCheckboxRow(LStrings.SettingsGraphicsVesselFrost.Format().AsSpan(), "SettingsGraphicsVesselFrost".AsSpan(), ref _temporary.Graphics.VesselFrost, _temporary.Graphics.VesselFrost != GameSettings.Current.Graphics.VesselFrost);
            DrawCheckboxRow(LStrings.SettingsGraphicsVesselWater.Format().AsSpan(), "SettingsGraphicsVesselWater".AsSpan(), ref _temporary.Graphics.VesselWater, _temporary.Graphics.VesselWater != GameSettings.Current.Graphics.VesselWater);

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsTerrainRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsGraphicsTerrainTessellation.Format().AsSpan(), "SettingsGraphicsTerrainTessellation".AsSpan(), ref _temporary.Graphics.TerrainTessellation, _temporary.Graphics.TerrainTessellation != GameSettings.Current.Graphics.TerrainTessellation);

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsGroundClutterRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsGraphicsGroundClutter.Format().AsSpan(), "SettingsGraphicsGroundClutter".AsSpan(), ref _temporary.Graphics.GroundClutter, _temporary.Graphics.GroundClutter != GameSettings.Current.Graphics.GroundClutter);
            DrawCheckboxRow(LStrings.SettingsGraphicsGroundClutterTerrainBlending.Format().AsSpan(), "SettingsGraphicsGroundClutterBlending".AsSpan(), ref _temporary.Graphics.GroundClutterTerrainBlending, _temporary.Graphics.GroundClutterTerrainBlending != GameSettings.Current.Graphics.GroundClutterTerrainBlending);
            DrawCheckboxRow(LStrings.SettingsGraphicsGroundClutterShadowCasting.Format().AsSpan(), "SettingsGraphicsGroundClutterShadowCasting".AsSpan(), ref _temporary.Graphics.GroundClutterShadowCasting, _temporary.Graphics.GroundClutterShadowCasting != GameSettings.Current.Graphics.GroundClutterShadowCasting);

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsOceanRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsGraphicsOcean.Format().AsSpan(), "SettingsGraphicsOcean".AsSpan(), ref _temporary.Graphics.Ocean, _temporary.Graphics.Ocean != GameSettings.Current.Graphics.Ocean);

            ConsoleStyle.PushDisabled(!_temporary.Graphics.Ocean);
            DrawEnumComboRow(LStrings.SettingsGraphicsOceanSimulationQuality.Format().AsSpan(), "SettingsGraphicsOceanSimQuality".AsSpan(), ref _temporary.Graphics.OceanSimQuality, EnumCollections.OceanSimulationQuality, _temporary.Graphics.OceanSimQuality != GameSettings.Current.Graphics.OceanSimQuality);
            DrawCheckboxRow(LStrings.SettingsGraphicsOceanHeightQueries.Format().AsSpan(), "SettingsGraphicsOceanHeightQueries".AsSpan(), ref _temporary.Graphics.OceanHeightQueries, _temporary.Graphics.OceanHeightQueries != GameSettings.Current.Graphics.OceanHeightQueries);
            ConsoleStyle.PopDisabled();

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsPlanetaryRingsRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsGraphicsPlanetaryRings.Format().AsSpan(), "SettingsGraphicsPlanetaryRings".AsSpan(), ref _temporary.Graphics.PlanetaryRings, _temporary.Graphics.PlanetaryRings != GameSettings.Current.Graphics.PlanetaryRings);
            DrawCheckboxRow(LStrings.SettingsGraphicsPlanetaryRingsVolumetricDust.Format().AsSpan(), "SettingsGraphicsRingDust".AsSpan(), ref _temporary.Graphics.PlanetaryRingsVolumetricDust, _temporary.Graphics.PlanetaryRingsVolumetricDust != GameSettings.Current.Graphics.PlanetaryRingsVolumetricDust);
            DrawCheckboxRow(LStrings.SettingsGraphicsPlanetaryRingsMeshes.Format().AsSpan(), "SettingsGraphicsRingMeshes".AsSpan(), ref _temporary.Graphics.PlanetaryRingMeshes, _temporary.Graphics.PlanetaryRingMeshes != GameSettings.Current.Graphics.PlanetaryRingMeshes);

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsVolumetricsRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsGraphicsVolumetricsAtmosphere.Format().AsSpan(), "SettingsGraphicsAtmosphere".AsSpan(), ref _temporary.Graphics.Atmosphere, _temporary.Graphics.Atmosphere != GameSettings.Current.Graphics.Atmosphere);
            DrawCheckboxRow(LStrings.SettingsGraphicsVolumetricsGodrays.Format().AsSpan(), "SettingsGraphicsGodrays".AsSpan(), ref _temporary.Graphics.Godrays, _temporary.Graphics.Godrays != GameSettings.Current.Graphics.Godrays);
            DrawCheckboxRow(LStrings.SettingsGraphicsVolumetricsClouds.Format().AsSpan(), "SettingsGraphicsClouds".AsSpan(), ref _temporary.Graphics.Clouds, _temporary.Graphics.Clouds != GameSettings.Current.Graphics.Clouds);
            DrawCheckboxRow(LStrings.SettingsGraphicsVolumetricsPlumeTrails.Format().AsSpan(), "SettingsGraphicsPlumeTrails".AsSpan(), ref _temporary.Graphics.PlumeTrails, _temporary.Graphics.PlumeTrails != GameSettings.Current.Graphics.PlumeTrails);

            ConsoleStyle.PushDisabled(!_temporary.Graphics.Clouds);
            DrawEnumComboRow(LStrings.SettingsGraphicsVolumetricsCloudQuality.Format().AsSpan(), "SettingsGraphicsCloudUpscaling".AsSpan(), ref _temporary.Graphics.CloudUpscaling, EnumCollections.CloudQuality, _temporary.Graphics.CloudUpscaling != GameSettings.Current.Graphics.CloudUpscaling);
            ConsoleStyle.PopDisabled();

            DrawEnumComboRow(LStrings.SettingsGraphicsVolumetricsExhaustQuality.Format().AsSpan(), "SettingsGraphicsExhaustUpscaling".AsSpan(), ref _temporary.Graphics.ExhaustUpscaling, EnumCollections.ExhaustQuality, _temporary.Graphics.ExhaustUpscaling != GameSettings.Current.Graphics.ExhaustUpscaling);
            // Bounded by 0 below and int.MaxValue above.
            DrawIntRow(LStrings.SettingsGraphicsVolumetricsMaxExhaustInstances.Format().AsSpan(), "SettingsGraphicsMaxExhausts".AsSpan(), ref _temporary.Graphics.MaxVolumetricExhausts, 0, int.MaxValue, _temporary.Graphics.MaxVolumetricExhausts != GameSettings.Current.Graphics.MaxVolumetricExhausts);

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsBloomsRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsGraphicsBloomsLensFlares.Format().AsSpan(), "SettingsGraphicsLensFlare".AsSpan(), ref _temporary.Graphics.LensFlare, _temporary.Graphics.LensFlare != GameSettings.Current.Graphics.LensFlare);
            // Lens flare intensity is capped at 3 rather than FLOAT_DEFAULT_MAX.
            DrawFloatRow(LStrings.SettingsGraphicsBloomsLensFlareIntensities.Format().AsSpan(), "SettingsGraphicsLensFlareIntensity".AsSpan(), ref _temporary.Graphics.LensFlareIntensity, FLOAT_DEFAULT_MIN, 3f, _temporary.Graphics.LensFlareIntensity != GameSettings.Current.Graphics.LensFlareIntensity);
            DrawCheckboxRow(LStrings.SettingsGraphicsBloomsGlobalBloom.Format().AsSpan(), "SettingsGraphicsGlobalBloom".AsSpan(), ref _temporary.Graphics.GlobalBloom, _temporary.Graphics.GlobalBloom != GameSettings.Current.Graphics.GlobalBloom);
            DrawCheckboxRow(LStrings.SettingsGraphicsBloomsThresholdBloom.Format().AsSpan(), "SettingsGraphicsThresholdBloom".AsSpan(), ref _temporary.Graphics.ThresholdBloom, _temporary.Graphics.ThresholdBloom != GameSettings.Current.Graphics.ThresholdBloom);

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsDistantGlintsRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsGraphicsDistantGlints.Format().AsSpan(), "SettingsGraphicsDistantGlints".AsSpan(), ref _temporary.Graphics.DistantGlints, _temporary.Graphics.DistantGlints != GameSettings.Current.Graphics.DistantGlints);

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsKittensRegion.Format().AsSpan());
            DrawEnumComboRow(LStrings.SettingsGraphicsKittensFurQuality.Format().AsSpan(), "SettingsGraphicsKittenFur".AsSpan(), ref _temporary.Graphics.KittenFurQuality, EnumCollections.KittenFurQuality, _temporary.Graphics.KittenFurQuality != GameSettings.Current.Graphics.KittenFurQuality);

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsParticlesRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsGraphicsParticles.Format().AsSpan(), "SettingsGraphicsParticles".AsSpan(), ref _temporary.Graphics.Particles, _temporary.Graphics.Particles != GameSettings.Current.Graphics.Particles);

            ConsoleStyle.PushDisabled(!_temporary.Graphics.Particles);
            DrawEnumComboRow(LStrings.SettingsGraphicsParticleQuality.Format().AsSpan(), "SettingsGraphicsParticleQuality".AsSpan(), ref _temporary.Graphics.ParticleQuality, EnumCollections.ParticleQuality, _temporary.Graphics.ParticleQuality != GameSettings.Current.Graphics.ParticleQuality);
            DrawCheckboxRow(LStrings.SettingsGraphicsScreenSpaceParticles.Format().AsSpan(), "SettingsGraphicsScreenSpaceParticles".AsSpan(), ref _temporary.Graphics.ScreenSpaceParticles, _temporary.Graphics.ScreenSpaceParticles != GameSettings.Current.Graphics.ScreenSpaceParticles);
            ConsoleStyle.PopDisabled();

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsAmbientOcclusionRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsGraphicsAmbientOcclusion.Format().AsSpan(), "SettingsGraphicsAmbientOcclusion".AsSpan(), ref _temporary.Graphics.AmbientOcclusion, _temporary.Graphics.AmbientOcclusion != GameSettings.Current.Graphics.AmbientOcclusion);
            ConsoleStyle.PushDisabled(!_temporary.Graphics.AmbientOcclusion);
            DrawEnumComboRow(LStrings.SettingsGraphicsAmbientOcclusionQuality.Format().AsSpan(), "SettingsGraphicsAoQuality".AsSpan(), ref _temporary.Graphics.AmbientOcclusionQuality, EnumCollections.AmbientOcclusionQuality, _temporary.Graphics.AmbientOcclusionQuality != GameSettings.Current.Graphics.AmbientOcclusionQuality);
            // Blur passes range from 1 to 8, with no suffix.
            DrawSliderIntRow(LStrings.SettingsGraphicsAmbientOcclusionBlurPasses.Format().AsSpan(), "SettingsGraphicsAoBlurPasses".AsSpan(), ref _temporary.Graphics.AmbientOcclusionBlurPasses, 1, 8, ReadOnlySpan<char>.Empty, _temporary.Graphics.AmbientOcclusionBlurPasses != GameSettings.Current.Graphics.AmbientOcclusionBlurPasses);
            ConsoleStyle.PopDisabled();

            ConsoleWidgets.RegionHeader(LStrings.SettingsGraphicsRaytracingRegion.Format().AsSpan());
            // The cast throws InvalidCastException if the renderer is not a DORDERENDeviceContextEx.
            // The toggle is greyed out when the device lacks ray-tracing pipelines.
            bool raytracingSupported = ((DORDERENDeviceContextEx)Program.GetRenderer()).RaytracingPipelinesSupported;
            ConsoleStyle.PushDisabled(!raytracingSupported);
            DrawCheckboxRow(LStrings.SettingsGraphicsRaytracingIvaRayTracing.Format().AsSpan(), "SettingsGraphicsIvaRaytracing".AsSpan(), ref _temporary.Graphics.IVARayTracing, _temporary.Graphics.IVARayTracing != GameSettings.Current.Graphics.IVARayTracing);
            ConsoleStyle.PopDisabled();

            ConsoleWidgets.Rule();
            // The detail sliders need both device support and the IVA toggle on in the copy. The
            // toggle and its four resolution scales, each 25 to 100 percent, call for a restart on
            // apply; the two bounce counts do not.
            bool rtControlsEditable = raytracingSupported && _temporary.Graphics.IVARayTracing;
            ConsoleStyle.PushDisabled(!rtControlsEditable);
            DrawSliderIntRow(LStrings.SettingsGraphicsRaytracingReflectionBounces.Format().AsSpan(), "SettingsGraphicsRtReflectionBounces".AsSpan(), ref _temporary.Graphics.RaytracedReflectionBounces, 1, 4, ReadOnlySpan<char>.Empty, _temporary.Graphics.RaytracedReflectionBounces != GameSettings.Current.Graphics.RaytracedReflectionBounces);
            DrawSliderIntRow(LStrings.SettingsGraphicsRaytracingOpaqueReflectionResolutionScale.Format().AsSpan(), "SettingsGraphicsRtOpaqueScale".AsSpan(), ref _temporary.Graphics.RaytracedOpaqueReflectionResolutionScale, MIN_RESOLUTION_SCALE, MAX_RESOLUTION_SCALE, PERCENT_SUFFIX.AsSpan(), _temporary.Graphics.RaytracedOpaqueReflectionResolutionScale != GameSettings.Current.Graphics.RaytracedOpaqueReflectionResolutionScale);
            DrawSliderIntRow(LStrings.SettingsGraphicsRaytracingTranslucentReflectionResolutionScale.Format().AsSpan(), "SettingsGraphicsRtTranslucentScale".AsSpan(), ref _temporary.Graphics.RaytracedTranslucentReflectionResolutionScale, MIN_RESOLUTION_SCALE, MAX_RESOLUTION_SCALE, PERCENT_SUFFIX.AsSpan(), _temporary.Graphics.RaytracedTranslucentReflectionResolutionScale != GameSettings.Current.Graphics.RaytracedTranslucentReflectionResolutionScale);

            ConsoleWidgets.Rule();
            DrawSliderIntRow(LStrings.SettingsGraphicsRaytracingIndirectLightingBounces.Format().AsSpan(), "SettingsGraphicsRtIndirectBounces".AsSpan(), ref _temporary.Graphics.RaytracedIndirectLightingBounces, 0, 4, ReadOnlySpan<char>.Empty, _temporary.Graphics.RaytracedIndirectLightingBounces != GameSettings.Current.Graphics.RaytracedIndirectLightingBounces);
            DrawSliderIntRow(LStrings.SettingsGraphicsRaytracingIndirectLightingResolutionScale.Format().AsSpan(), "SettingsGraphicsRtIndirectScale".AsSpan(), ref _temporary.Graphics.RaytracedIndirectResolutionScale, MIN_RESOLUTION_SCALE, MAX_RESOLUTION_SCALE, PERCENT_SUFFIX.AsSpan(), _temporary.Graphics.RaytracedIndirectResolutionScale != GameSettings.Current.Graphics.RaytracedIndirectResolutionScale);

            ConsoleWidgets.Rule();
            DrawSliderIntRow(LStrings.SettingsGraphicsRaytracingShadowResolutionScale.Format().AsSpan(), "SettingsGraphicsRtShadowScale".AsSpan(), ref _temporary.Graphics.RaytracedShadowResolutionScale, MIN_RESOLUTION_SCALE, MAX_RESOLUTION_SCALE, PERCENT_SUFFIX.AsSpan(), _temporary.Graphics.RaytracedShadowResolutionScale != GameSettings.Current.Graphics.RaytracedShadowResolutionScale);
            ConsoleStyle.PopDisabled();
        }

        if (_openTab == SettingsTab.Audio)
        {
            ConsoleWidgets.RegionHeader(LStrings.SettingsAudioGeneral.Format().AsSpan());
            // Volumes are whole percentages from 0 to 100.
            DrawSliderIntRow(LStrings.SettingsAudioMasterVolume.Format().AsSpan(), "SettingsAudioMaster".AsSpan(), ref _temporary.Audio.MasterVolume, MIN_VOLUME, MAX_VOLUME, PERCENT_SUFFIX.AsSpan(), _temporary.Audio.MasterVolume != GameSettings.Current.Audio.MasterVolume);
            DrawSliderIntRow(LStrings.SettingsAudioSfxVolume.Format().AsSpan(), "SettingsAudioSfx".AsSpan(), ref _temporary.Audio.SfxVolume, MIN_VOLUME, MAX_VOLUME, PERCENT_SUFFIX.AsSpan(), _temporary.Audio.SfxVolume != GameSettings.Current.Audio.SfxVolume);
            DrawSliderIntRow(LStrings.SettingsAudioUiVolume.Format().AsSpan(), "SettingsAudioUi".AsSpan(), ref _temporary.Audio.UiVolume, MIN_VOLUME, MAX_VOLUME, PERCENT_SUFFIX.AsSpan(), _temporary.Audio.UiVolume != GameSettings.Current.Audio.UiVolume);
            DrawSliderIntRow(LStrings.SettingsAudioMusicVolume.Format().AsSpan(), "SettingsAudioMusic".AsSpan(), ref _temporary.Audio.MusicVolume, MIN_VOLUME, MAX_VOLUME, PERCENT_SUFFIX.AsSpan(), _temporary.Audio.MusicVolume != GameSettings.Current.Audio.MusicVolume);
        }

        if (_openTab == SettingsTab.Interface)
        {
            ConsoleWidgets.RegionHeader(LStrings.SettingsInterfaceGeneral.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsInterfaceCelestialNames.Format().AsSpan(), "SettingsInterfaceCelestialNames".AsSpan(), ref _temporary.Interface.CelestialNames, _temporary.Interface.CelestialNames != GameSettings.Current.Interface.CelestialNames);
            DrawCheckboxRow(LStrings.SettingsInterfaceLocationNames.Format().AsSpan(), "SettingsInterfaceLocationNames".AsSpan(), ref _temporary.Interface.LocationNames, _temporary.Interface.LocationNames != GameSettings.Current.Interface.LocationNames);
            DrawCheckboxRow(LStrings.SettingsInterfaceAutoHideMenuBar.Format().AsSpan(), "SettingsInterfaceAutoHideMenuBar".AsSpan(), ref _temporary.Interface.AutoHideMenuBar, _temporary.Interface.AutoHideMenuBar != GameSettings.Current.Interface.AutoHideMenuBar);
            DrawCheckboxRow(LStrings.SettingsInterfaceFrameStatistics.Format().AsSpan(), "SettingsInterfaceFrameStatistics".AsSpan(), ref _temporary.Interface.FrameStatistics, _temporary.Interface.FrameStatistics != GameSettings.Current.Interface.FrameStatistics);
            DrawCheckboxRow(LStrings.SettingsInterfaceManualOrbitLineVisibility.Format().AsSpan(), "SettingsInterfaceOrbitLinesAlways".AsSpan(), ref _temporary.Interface.OrbitLinesAlways, _temporary.Interface.OrbitLinesAlways != GameSettings.Current.Interface.OrbitLinesAlways);
            DrawCheckboxRow(LStrings.SettingsInterfaceMapGridToggle.Format().AsSpan(), "SettingsInterfaceMapGridToggle".AsSpan(), ref _temporary.Interface.MapGridToggle, _temporary.Interface.MapGridToggle != GameSettings.Current.Interface.MapGridToggle);
            DrawCheckboxRow(LStrings.SettingsInterfaceCrewPortraitCameras.Format().AsSpan(), "SettingsInterfaceCrewPortraitCameras".AsSpan(), ref _temporary.Interface.CrewPortraitCameras, _temporary.Interface.CrewPortraitCameras != GameSettings.Current.Interface.CrewPortraitCameras);
            // Counts as pending only when the difference is not nearly zero, the same test
            // InterfaceSettings.IsChanged uses.
            DrawFloatRow(LStrings.SettingsInterfaceCameraJumpTime.Format().AsSpan(), "SettingsInterfaceCameraJumpTime".AsSpan(), ref _temporary.Interface.CameraJumpTime, 0f, 5f, !MathEx.IsNearlyZero(_temporary.Interface.CameraJumpTime - GameSettings.Current.Interface.CameraJumpTime));
            DrawColorRow(LStrings.SettingsInterfaceMouseHoverHighlightColor.Format().AsSpan(), "SettingsInterfaceHoverColor".AsSpan(), _temporary.Interface.MouseHoverHighlightColor, _temporary.Interface.MouseHoverHighlightColor != GameSettings.Current.Interface.MouseHoverHighlightColor);

            ConsoleWidgets.RegionHeader(LStrings.SettingsInterfaceGaugesRegion.Format().AsSpan());
            // Sharpness from 0 to 200 percent feeds GetSdfResolution.
            DrawSliderIntRow(LStrings.SettingsInterfaceGaugesSharpness.Format().AsSpan(), "SettingsInterfaceSdfSharpness".AsSpan(), ref _temporary.Interface.SdfSharpness, 0, 200, PERCENT_SUFFIX.AsSpan(), _temporary.Interface.SdfSharpness != GameSettings.Current.Interface.SdfSharpness);
            DrawSliderIntRow(LStrings.SettingsInterfaceGaugeScale.Format().AsSpan(), "SettingsHUDScale".AsSpan(), ref _temporary.Interface.HudScale, MIN_HUD_SCALE, MAX_HUD_SCALE, PERCENT_SUFFIX.AsSpan(), _temporary.Interface.HudScale != GameSettings.Current.Interface.HudScale, HUD_INTERFACE_SCALE_TOOLTIP.AsSpan());

            ConsoleWidgets.RegionHeader(LStrings.SettingsInterfaceFontRegion.Format().AsSpan());
            // The font combo edits a ComboString wrapping the copy's FontName and writes the
            // chosen key back. Its pending flag compares keys with case-sensitive inequality,
            // while the combo's own selection ignores case.
            var fontName = _temporary.GetFontSelection();
            if (DrawLiveValueComboRow(LStrings.SettingsInterfaceFont.Format().AsSpan(), "SettingsInterfaceFontCombo".AsSpan(), ref fontName, FontManager.FontFiles, fontName.GetKey() != GameSettings.Current.Interface.FontName))
                _temporary.UpdateFontSelection(fontName);
            // Interface scale, font density, pixel snap and font name are the four values that
            // make SaveChanges schedule a font rebuild.
            DrawSliderIntRow(LStrings.SettingsInterfaceScale.Format().AsSpan(), "SettingsInterfaceScale".AsSpan(), ref _temporary.Interface.Scale, MIN_INTERFACE_SCALE, MAX_INTERFACE_SCALE, PERCENT_SUFFIX.AsSpan(), _temporary.Interface.Scale != GameSettings.Current.Interface.Scale, INTERFACE_SCALE_TOOLTIP.AsSpan());
            DrawSliderIntRow(LStrings.SettingsInterfaceFontDensity.Format().AsSpan(), "SettingsInterfaceFontDensity".AsSpan(), ref _temporary.Interface.FontDensity, MIN_FONT_DENSITY, MAX_FONT_DENSITY, PERCENT_SUFFIX.AsSpan(), _temporary.Interface.FontDensity != GameSettings.Current.Interface.FontDensity);
            DrawCheckboxRow(LStrings.SettingsInterfaceFontPixelSnap.Format().AsSpan(), "SettingsInterfaceFontPixelSnap".AsSpan(), ref _temporary.Interface.FontPixelSnap, _temporary.Interface.FontPixelSnap != GameSettings.Current.Interface.FontPixelSnap);

            ConsoleWidgets.RegionHeader(LStrings.SettingsInterfaceOrbitLinesRegion.Format().AsSpan());
            DrawColorRow(LStrings.SettingsInterfaceOrbitTrackColor.Format().AsSpan(), "SettingsInterfaceOrbitTrackColor".AsSpan(), _temporary.Interface.OrbitTrackColor, _temporary.Interface.OrbitTrackColor != GameSettings.Current.Interface.OrbitTrackColor);
            DrawColorRow(LStrings.SettingsInterfaceOrbitPatchColor.Format().AsSpan(), "SettingsInterfaceOrbitPatchColor".AsSpan(), _temporary.Interface.OrbitPatchColor, _temporary.Interface.OrbitPatchColor != GameSettings.Current.Interface.OrbitPatchColor);
            DrawColorRow(LStrings.SettingsInterfaceOrbitBurnColor.Format().AsSpan(), "SettingsInterfaceBurnLineColor".AsSpan(), _temporary.Interface.BurnLineColor, _temporary.Interface.BurnLineColor != GameSettings.Current.Interface.BurnLineColor);
            DrawColorRow(LStrings.SettingsInterfaceOrbitInactiveColor.Format().AsSpan(), "SettingsInterfaceOrbitInactiveColor".AsSpan(), _temporary.Interface.OrbitInactiveColor, _temporary.Interface.OrbitInactiveColor != GameSettings.Current.Interface.OrbitInactiveColor);

            ConsoleWidgets.RegionHeader(LStrings.SettingsInterfaceSystemRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsInterfaceSystemConfigPopup.Format().AsSpan(), "SettingsInterfaceConfigOnStart".AsSpan(), ref _temporary.System.ConfigOnStart, _temporary.System.ConfigOnStart != GameSettings.Current.System.ConfigOnStart);
            DrawCheckboxRow(LStrings.SettingsInterfaceSystemWelcomePopup.Format().AsSpan(), "SettingsInterfaceWelcomePopup".AsSpan(), ref _temporary.WelcomePopup, _temporary.WelcomePopup != GameSettings.Current.WelcomePopup);
            DrawCheckboxRow(LStrings.SettingsInterfaceSystemCheckForUpdates.Format().AsSpan(), "SettingsInterfaceCheckForUpdates".AsSpan(), ref _temporary.System.CheckForUpdates, _temporary.System.CheckForUpdates != GameSettings.Current.System.CheckForUpdates);
            DrawCheckboxRow(LStrings.SettingsInterfaceSystemShowChangelogOnUpdated.Format().AsSpan(), "SettingsInterfaceChangelogOnChange".AsSpan(), ref _temporary.System.DisplayChangelogOnChange, _temporary.System.DisplayChangelogOnChange != GameSettings.Current.System.DisplayChangelogOnChange);
        }

        if (_openTab == SettingsTab.Controls)
        {
            ConsoleWidgets.RegionHeader(LStrings.SettingsControlsCameraSensitivityRegion.Format().AsSpan());
            DrawSliderIntRow(LStrings.SettingsControlsMouseLook.Format().AsSpan(), "SettingsControlsLookSensitivity".AsSpan(), ref _temporary.Input.LookSensitivity, MIN_SENSITIVITY, MAX_SENSITIVITY, PERCENT_SUFFIX.AsSpan(), _temporary.Input.LookSensitivity != GameSettings.Current.Input.LookSensitivity);
            DrawSliderIntRow(LStrings.SettingsControlsRoll.Format().AsSpan(), "SettingsControlsRollSensitivity".AsSpan(), ref _temporary.Input.RollSensitivity, MIN_SENSITIVITY, MAX_SENSITIVITY, PERCENT_SUFFIX.AsSpan(), _temporary.Input.RollSensitivity != GameSettings.Current.Input.RollSensitivity);
            DrawCheckboxRow(LStrings.SettingsControlsEditorFreeCamScroll.Format().AsSpan(), "SettingsControlsEditorFreeCamScroll".AsSpan(), ref _temporary.Input.EditorFreeCamScrollMove, _temporary.Input.EditorFreeCamScrollMove != GameSettings.Current.Input.EditorFreeCamScrollMove);

            ConsoleWidgets.RegionHeader(LStrings.SettingsControlsKeyAssignmentsRegion.Format().AsSpan());
            // The running index gives each key button a distinct id. Dictionary order decides the
            // order of the rows.
            int assignmentIndex = 0;
            foreach (var assignment in _temporary.KeyBindings)
                DrawKeyAssignmentRow(_temporary, assignment, assignmentIndex++);
        }

        if (_openTab == SettingsTab.Simulation)
        {
            ConsoleWidgets.RegionHeader(LStrings.SettingsSimulationPerformanceRegion.Format().AsSpan());
            // The slider runs from 1 to this machine's processor count, so 1 to 16 where the count
            // is 16. A change calls for a restart on apply.
            DrawSliderIntRow(LStrings.SettingsSimulationOrbitSolvers.Format().AsSpan(), "SettingsSimOrbitSolvers".AsSpan(), ref _temporary.Simulation.OrbitSolvers, 1, Environment.ProcessorCount, WORKERS_SUFFIX.AsSpan(), _temporary.Simulation.OrbitSolvers != GameSettings.Current.Simulation.OrbitSolvers, ORBIT_SOLVERS_TOOLTIP.AsSpan());
            // Minimum target frame rate ranges from 1 to 10000, and maximum flight computer rate
            // from 0.1 to 1000.
            DrawFloatRow(LStrings.SettingsSimulationMinTargetFramerate.Format().AsSpan(), "SettingsSimMinTargetFrameRate".AsSpan(), ref _temporary.Simulation.MinTargetFrameRate, 1, 10000, _temporary.Simulation.MinTargetFrameRate != GameSettings.Current.Simulation.MinTargetFrameRate);
            DrawFloatRow(LStrings.SettingsSimulationMaxFlightComputerRate.Format().AsSpan(), "SettingsSimMaxFlightComputerRate".AsSpan(), ref _temporary.Simulation.MaxFlightComputerRate, 0.1f, 1000, _temporary.Simulation.MaxFlightComputerRate != GameSettings.Current.Simulation.MaxFlightComputerRate);

            ConsoleWidgets.RegionHeader(LStrings.SettingsSimulationGroundClutterRegion.Format().AsSpan());
            DrawCheckboxRow(LStrings.SettingsSimulationGroundClutterCollisions.Format().AsSpan(), "SettingsSimGroundClutterCollisions".AsSpan(), ref _temporary.Simulation.GroundClutterCollisions, _temporary.Simulation.GroundClutterCollisions != GameSettings.Current.Simulation.GroundClutterCollisions);
        }

        if (_openTab == SettingsTab.Console)
        {
            ConsoleWidgets.RegionHeader(LStrings.SettingsConsoleOnBoot.Format().AsSpan());
            // The pending state covers the whole list, so every line is highlighted once any line
            // differs.
            DrawCommandLines("SettingsConsoleOnBoot".AsSpan(), _temporary.Console.OnBoot, ConsoleSettings.HasChanged(_temporary.Console.OnBoot, GameSettings.Current.Console.OnBoot));

            ConsoleWidgets.RegionHeader(LStrings.SettingsConsoleOnLoad.Format().AsSpan());
            DrawCommandLines("SettingsConsoleOnLoad".AsSpan(), _temporary.Console.OnLoad, ConsoleSettings.HasChanged(_temporary.Console.OnLoad, GameSettings.Current.Console.OnLoad));
        }

        if (_openTab == SettingsTab.Mods)
        {
            ConsoleWidgets.RegionHeader(_settingsTabs.GetName(SettingsTab.Mods).AsSpan());
            // Mods edits the copy's manifest in place. The order shown is the order SaveChanges
            // hands back to ModLibrary.
            var mods = _temporary.Manifest.Mods;
            // One stack buffer serves both the drag id and the checkbox id, each builder starting
            // at its beginning. InvisibleButton uses the drag id before the checkbox builder
            // writes over it.
            Span<char> buildFormat = stackalloc char[128];
            for (int i = 0; i < mods.Count; i++)
            {
                var entry = mods[i];
                ConsoleWidgets.BeginRow(entry.Id.AsSpan());

                // An invisible button over the label column makes the whole
                // label area draggable to reorder the mods.
                var savedCursor = ImGui.GetCursorScreenPos();
                SpanBuilder dragIdBuilder = new(buildFormat);
                dragIdBuilder.Append("##SettingsModsDrag".AsSpan());
                dragIdBuilder.Append(i);
                ImGui.SetCursorScreenPos(ConsoleWidgets.RowMin);
                ImGui.InvisibleButton(
                    dragIdBuilder,
                    new float2(ConsoleWidgets.RowLabelWidth, ImGui.GetFrameHeight()));
                if (ImGuiDorderenEx.IsItemHovered())
                    ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
                // While the button is held and the mouse has left it, the entry moves one slot in
                // the drag direction: up swaps with i-1, down with i+1. No swap happens at either
                // end of the list. After a swap the drag delta is reset, so direction is measured
                // afresh.
                if (ImGui.IsItemActive() && !ImGuiDorderenEx.IsItemHovered())
                {
                    float dy = ImGui.GetMouseDragDelta(ImGuiMouseButton.Left).Y;
                    int target = dy < 0 ? i - 1 : i + 1;
                    if (target >= 0 && target < mods.Count)
                    {
                        (mods[i], mods[target]) = (mods[target], mods[i]);
                        ImGui.ResetMouseDragDelta(ImGuiMouseButton.Left);
                    }
                }
                // The cursor is restored so the checkbox lands in the control column, not after
                // the invisible button.
                ImGui.SetCursorScreenPos(savedCursor);

                SpanBuilder checkboxIdBuilder = new(buildFormat);
                checkboxIdBuilder.Append("SettingsModsEnabled".AsSpan());
                checkboxIdBuilder.Append(i);
                // This checkbox is pending when Enabled differs from the entry's State, not from
                // Current.
                ConsoleWidgets.Checkbox(checkboxIdBuilder, ref entry.Enabled, entry.Enabled != entry.State);

                ConsoleWidgets.EndRow();
            }
        }

        // Closed in reverse order of opening: widget style, content body, then footer and window.
        ConsoleStyle.PopWidgetStyle();
        ConsoleStyle.EndBody();
        DrawFooter();
        ConsoleStyle.EndWindow();

        // Reached after a close this frame by the close button, Cancel or the cancel key. With
        // pending edits, the prompt gets Close as its callback. Without them, the copy is simply
        // left until Show is next set to true.
        if (!GameSettings.Show && HasAnyTabChanged(GameSettings._temporary))
        {
            UnsavedSettingChanges.Create(GameSettings.Close);
        }
    }

    /// <summary>
    /// The footer: reset keybindings, reset settings and discard on the left, cancel and apply on
    /// the right. Discard and Apply wait for a pending change; an apply that needs a restart asks
    /// first. Cancel closes as the close button does, so pending edits bring up the prompt.
    /// </summary>
    static void DrawFooter()
    {
        ConsoleStyle.BeginFooter();
        // One pending check, made before any button is drawn, serves both Discard and Apply.
        bool changed = HasAnyTabChanged(_temporary);

        // Resets only the copy's bindings to defaults. Like the next button, the result stays
        // pending until applied.
        if (ConsoleWidgets.Button(LStrings.SettingsMenuResetKeybindings.Format().AsSpan()))
            _temporary.ResetKeyAssignments();
        ImGui.SameLine();
        if (ConsoleWidgets.Button(LStrings.SettingsMenuResetSettings.Format().AsSpan()))
            _temporary = new GameSettings(Default, ModLibrary.Manifest);
        ImGui.SameLine();
        ConsoleStyle.PushDisabled(!changed);
        // The extra changed test repeats the disabled state, so a click never discards when
        // nothing is pending.
        if (ConsoleWidgets.DangerButton(LStrings.SettingsMenuDiscard.Format().AsSpan()) && changed)
            _temporary = new GameSettings(Current, ModLibrary.Manifest);
        ConsoleStyle.PopDisabled();

        var cancel = LStrings.SettingsMenuCancel.Format();
        var apply = LStrings.SettingsMenuApply.Format();
        // Reserves both button widths plus one item spacing, so the pair sits flush right.
        ConsoleStyle.FooterRightAlign(ConsoleWidgets.ButtonWidth(cancel) + ConsoleWidgets.ButtonWidth(apply) + ImGui.GetStyle().ItemSpacing.X);
        if (ConsoleWidgets.Button(cancel.AsSpan()))
            _show = false;
        ImGui.SameLine();
        ConsoleStyle.PushDisabled(!changed);
        if (ConsoleWidgets.PrimaryButton(apply.AsSpan()) && changed)
        {
            // Compared before SaveChanges makes the edited copy Current.
            if (_temporary.RequiresRestartOnApply())
                RequiresRestartPopup.Create(ApplyChanges);
            else
                ApplyChanges();
        }
        ConsoleStyle.PopDisabled();
        ConsoleStyle.EndFooter();
    }

    /// <summary>
    /// Saves and applies the edits, then takes a fresh copy, so later edits stay pending again.
    /// </summary>
    static void ApplyChanges()
    {
        // The sample count is built into the renderer's targets and pipelines, so another
        // anti-aliasing method rebuilds them; compared before SaveChanges makes the copy Current.
        if (_temporary.AntiAliasingMethod != Current.AntiAliasingMethod)
            Program.ScheduleRendererRebuild();
        SaveChanges();
        // Current is applied only after it has been replaced and saved. The fresh copy that
        // follows clears every pending marker.
        Current.Apply();
        _temporary = new GameSettings(Current, ModLibrary.Manifest);
    }

    /// <summary>
    /// The font is edited through a ComboString keyed by FontName.
    /// </summary>
    private void UpdateFontSelection(ComboString fontName) => Interface.FontName = fontName.GetKey();

    private ComboString GetFontSelection() => new(Interface.FontName);

    private void ResetKeyAssignments()
    {
        // Replaces the whole dictionary with a new default one, so actions missing from the
        // defaults lose their bindings.
        KeyBindings = DORDEREN.Input.GenerateDefault();
    }

    public void Apply()
    {
        // Pushes this instance's values to the camera, the main window, the console toggle and the
        // flight-plan colours, then asks GameAudio to apply its settings. ApplyChanges calls it on
        // Current.
        this.ApplyTo(Program.GetCamera());
        this.ApplyTo(Program.GetWindow());
        ApplyTo(Program.ConsoleWindow);
        ApplyColors();
        GameAudio.ApplySettings();
    }

    public static void ApplyTo(Ellatix.ImGuiApi.Abstractions.ConsoleWindow consoleWindow)
    {
        // The toggle is read from the Input binding for ToggleConsole. A single key sets the key
        // with no modifiers. An array clears the modifiers, ORs in every modifier and keeps the
        // last key found, so [Control, Shift, K] yields Control|Shift with K. Other shapes leave
        // the previous toggle unchanged.
        var key = GetConsoleToggle();
        if (key is GlfwKey glfwKey)
        {
            ConsoleWindowEx.ToggleKey = glfwKey;
            ConsoleWindowEx.ToggleKeyMod = GlfwModifier.None;
        }
        else if (key is object[] glfwChord && glfwChord.Length > 0)
        {
            ConsoleWindowEx.ToggleKeyMod = GlfwModifier.None;
            foreach (var entry in glfwChord)
            {
                if (entry is GlfwKey inner)
                {
                    ConsoleWindowEx.ToggleKey = inner;
                    continue;
                }
                if (entry is GlfwModifier modifier)
                    ConsoleWindowEx.ToggleKeyMod |= modifier;
            }
        }
    }

    public void ApplyTo(Camera? getCamera)
    {
        // Only the field of view is applied to the camera, and a null camera is skipped.
        if (getCamera != null)
        {
            getCamera.SetFieldOfView(this.FieldOfView);
        }
    }

    /// <summary>
    /// Refresh rate and resolution reach the combos through wrapper structs and are written back
    /// field by field.
    /// </summary>
    void UpdateRefreshRate(ScreenRefreshRate refreshRate) => this.ScreenRefreshRate = refreshRate.Value;

    ScreenRefreshRate GetCurrentRefreshRate() => new ScreenRefreshRate(this.ScreenRefreshRate);

    void UpdateScreenSize(ScreenResolution inWidth) => UpdateScreenSize(inWidth.Width, inWidth.Height);

    ScreenResolution GetScreenResolution() => new ScreenResolution(this.ScreenWidth, this.ScreenHeight);

    public static void RegisterTextureCapSetting(ushort size)
    {
        // Texture caps are registered with 32 bits per texel and one layer, the same shape
        // thumbnails use. A size already present is not added twice.
        var tSize = new TextureSize(size, 32, 1);
        if (!_supportedTextureCaps.Contains(tSize))
        {
            _supportedTextureCaps.Add(tSize);
        }
    }

    public static void RegisterShadowMapSetting(ushort size)
    {
        // One size registers three options: cascaded maps as 32-bit float depth with 6 layers,
        // terrain maps as 32-bit float depth with 1 layer, and the light atlas as 16-bit unorm
        // depth with 1 layer.
        AddShadowMapOption(_supportedCascadedShadowMaps, size, VkFormat.D32Sfloat, 6);
        AddShadowMapOption(_supportedTerrainShadowMaps, size, VkFormat.D32Sfloat, 1);
        AddShadowMapOption(_supportedLightAtlasShadowMaps, size, VkFormat.D16Unorm, 1);
    }

    private static void AddShadowMapOption(List<TextureSize> options, ushort size, VkFormat format, int arrayLayers)
    {
        // Bits per texel come from the Vulkan format. An option equal to one already listed is
        // skipped, so list order is the order of first registration.
        var tSize = new TextureSize(size, Utils.GetBitsPerTexel(format), arrayLayers);
        if (!options.Contains(tSize))
        {
            options.Add(tSize);
        }
    }

    public static void RegisterThumbnailSizeSetting(ushort size)
    {
        var tSize = new TextureSize(size, 32, 1);
        if (!_supportedPartThumbnailSizes.Contains(tSize))
        {
            _supportedPartThumbnailSizes.Add(tSize);
        }
    }

    /// <summary>
    /// Each TomlField string is the key used in settings.toml, and TomlDoNotInlineObject makes each
    /// nested section a table of its own. Field names and keys differ in places, so check the key
    /// rather than the field when reading the file.
    /// </summary>
    [TomlField("graphics")]
    [TomlDoNotInlineObject]
    public GraphicsSettings Graphics = new();

    /// <summary>
    /// A zero width or height is filled from the real window the first time ApplyTo(GlfwWindow)
    /// runs.
    /// </summary>
    [TomlField("display.width")]
    public int ScreenWidth = DEFAULT_SCREEN_WIDTH;

    [TomlField("display.height")]
    public int ScreenHeight = DEFAULT_SCREEN_HEIGHT;

    [TomlField("display.posX")]
    public int ScreenPosX = DEFAULT_SCREEN_POSX;

    [TomlField("display.posY")]
    public int ScreenPosY = DEFAULT_SCREEN_POSY;

    [TomlField("display.refresh")]
    public int ScreenRefreshRate = DEFAULT_SCREEN_REFRESH;

    [TomlField("display.fieldOfView")]
    public int FieldOfView = DEFAULT_FIELD_OF_VIEW;

    [TomlField("display.mode")]
    public DisplayMode ScreenDisplayMode = DisplayMode.Fullscreen;

    /// <summary>
    /// On devices where multisampling is unsupported, PlatformOverrides turns a multisample choice
    /// such as this default into Cmaa2 on Current.
    /// </summary>
    [TomlField("display.antialiasing")]
    public AntiAliasing AntiAliasingMethod = AntiAliasing.MultisampleX2;

    [TomlField("console")]
    [TomlDoNotInlineObject]
    public ConsoleSettings Console = new();

    [TomlField("input")]
    [TomlDoNotInlineObject]
    public InputSettings Input = new();

    /// <summary>
    /// The on-disk form, keyed by action name and holding only non-default bindings.
    /// SerializeBindings rebuilds it on every Save, and OnLoaded reads it into KeyBindings.
    /// </summary>
    [TomlField("keyBindings")]
    [TomlDoNotInlineObject]
    public Dictionary<string, KeyBindingValue> TomlKeyBindings = [];

    /// <summary>
    /// The live map. It starts from the defaults, and OnLoaded overlays the entries read from the
    /// file.
    /// </summary>
    [TomlNonSerialized]
    public Dictionary<InputAction, KeyBindingValue> KeyBindings = DORDEREN.Input.GenerateDefault();

    [TomlField("gaugeContextOverrides")]
    [TomlDoNotInlineObject]
    public Dictionary<string, List<GaugeVisibilityFlag>> GaugeContextOverrides = [];

    [TomlField("display.vsync")]
    public bool Vsync = true;

    /// <summary>
    /// Defaults to MAX_FPS, which the display tab shows as Unlimited.
    /// </summary>
    [TomlField("display.fpslimit")]
    public int FpsLimit = MAX_FPS;

    [TomlField("interface")]
    [TomlDoNotInlineObject]
    public InterfaceSettings Interface = new();

    [TomlField("audio")]
    [TomlDoNotInlineObject]
    public AudioSettings Audio = new();

    [TomlField("interface.welcomePopup")]
    public bool WelcomePopup = true;

    [TomlField("simulation")]
    [TomlDoNotInlineObject]
    public SimulationSettings Simulation = new();

    [TomlField("system")]
    [TomlDoNotInlineObject]
    public SystemSettings System = new();

    [TomlField("display.alwaysOnTop")]
    public bool AlwaysOnTop = false;

    /// <summary>
    /// Used by Default and available to the TOML reader. It leaves every field at its declared
    /// default and touches no renderer state.
    /// </summary>
    public GameSettings()
    {
    }

    private GameSettings(GameSettings parent, ModManifest manifest)
    {
        // Deep copy used as the working copy. Nested sections, console lists, the binding
        // dictionary and each gauge-override list are new instances, so edits to the copy do not
        // reach parent. The manifest comes from the argument, not from parent.Manifest.
        Manifest = new ModManifest(manifest);

        ScreenWidth = parent.ScreenWidth;
        ScreenHeight = parent.ScreenHeight;
        ScreenPosX = parent.ScreenPosX;
        ScreenPosY = parent.ScreenPosY;
        ScreenRefreshRate = parent.ScreenRefreshRate;
        ScreenDisplayMode = parent.ScreenDisplayMode;
        FieldOfView = parent.FieldOfView;
        // GraphicsSettings' copy constructor reads the renderer's device features, so a copy can
        // only be made once the renderer exists.
        Graphics = new GraphicsSettings(parent.Graphics);
        AntiAliasingMethod = parent.AntiAliasingMethod;

        Input = new InputSettings(parent.Input);
        WelcomePopup = parent.WelcomePopup;
        System = new SystemSettings(parent.System);

        Vsync = parent.Vsync;
        FpsLimit = parent.FpsLimit;
        Interface = new InterfaceSettings(parent.Interface);
        Simulation = new SimulationSettings(parent.Simulation);
        Audio = new AudioSettings(parent.Audio);

        AlwaysOnTop = parent.AlwaysOnTop;

        // Spread into new lists, so adding, editing or removing a command line in the copy leaves
        // parent's lists alone.
        Console = new ConsoleSettings
        {
            OnLoad = [.. parent.Console.OnLoad],
            OnBoot = [.. parent.Console.OnBoot],
        };

        // A new dictionary, so SetKeyBinding and ResetKeyAssignments on the copy leave parent's
        // map unchanged. TomlKeyBindings is not copied, since Save rebuilds it.
        KeyBindings = new Dictionary<InputAction, KeyBindingValue>(parent.KeyBindings);

        GaugeContextOverrides = parent.GaugeContextOverrides.ToDictionary(
            entry => entry.Key,
            entry => new List<GaugeVisibilityFlag>(entry.Value));
    }

    private bool RequiresRestartOnApply()
    {
        // Compares this copy with Current. A restart is needed for a change to mods, terrain or
        // cascaded shadow size, either texture cap, thumbnail size, texture streaming, IVA ray
        // tracing or any of its four resolution scales, or the orbit solver count.
        if (Manifest.IsChanged())
            return true;

        if (Current.Graphics.TerrainShadowMapSize != Graphics.TerrainShadowMapSize)
            return true;

        if (Current.Graphics.CascadedShadowMapSize != Graphics.CascadedShadowMapSize)
            return true;

        if (Current.Graphics.VesselTextureCap != Graphics.VesselTextureCap)
            return true;

        if (Current.Graphics.TerrainTextureCap != Graphics.TerrainTextureCap)
            return true;

        if (Current.Graphics.PartThumbnailSize != Graphics.PartThumbnailSize)
            return true;

        if (Current.Graphics.TextureStreaming != Graphics.TextureStreaming)
            return true;

        if (Current.Graphics.IVARayTracing != Graphics.IVARayTracing)
            return true;

        if (Current.Graphics.RaytracedOpaqueReflectionResolutionScale != Graphics.RaytracedOpaqueReflectionResolutionScale)
            return true;

        if (Current.Graphics.RaytracedTranslucentReflectionResolutionScale != Graphics.RaytracedTranslucentReflectionResolutionScale)
            return true;

        if (Current.Graphics.RaytracedIndirectResolutionScale != Graphics.RaytracedIndirectResolutionScale)
            return true;

        if (Current.Graphics.RaytracedShadowResolutionScale != Graphics.RaytracedShadowResolutionScale)
            return true;

        if (Current.Simulation.OrbitSolvers != Simulation.OrbitSolvers)
            return true;

        return false;
    }

    private bool IsChanged()
    {
        // Whole-settings comparison with Current, covering window position and refresh as well as
        // every section's own IsChanged, the console list and the bindings.
        if (Manifest.IsChanged())  return true;
        if (Current.ScreenWidth != ScreenWidth) return true;
        if (Current.ScreenHeight != ScreenHeight) return true;
        if (Current.ScreenPosX != ScreenPosX) return true;
        if (Current.ScreenPosY != ScreenPosY) return true;
        if (Current.ScreenRefreshRate != ScreenRefreshRate) return true;
        if (Current.ScreenDisplayMode != ScreenDisplayMode) return true;
        if (Current.FieldOfView != FieldOfView) return true;
        if (Current.AntiAliasingMethod != AntiAliasingMethod) return true;
        if (Current.Vsync != Vsync) return true;
        if (Current.FpsLimit != FpsLimit) return true;
        if (Graphics.IsChanged()) return true;
        if (Interface.IsChanged()) return true;
        if (System.IsChanged()) return true;
        if (Simulation.IsChanged()) return true;
        if (Input.IsChanged()) return true;
        if (Audio.IsChanged()) return true;
        if (ConsoleSettings.HasChanged(Current.Console.OnBoot, Console.OnBoot)) return true;
        foreach (var assignment in KeyBindings)
        {
            if (!Current.KeyBindings.TryGetValue(assignment.Key, out var savedBinding) || !assignment.Value.Equals(savedBinding))
                return true;
        }

        return false;
    }

    public static void OnApplicationStart()
    {
        // Registers mappers for the display mode and anti-aliasing collections.
        EnumCollections.DisplayModes.RegisterMapper();
        EnumCollections.AntiAliasingMethods.RegisterMapper();
    }

    public static bool IsMultisamplingSupported()
    {
        // Multisampling is reported unsupported on the two device series checked here, and allowed
        // everywhere else.
        return !Program.GetRenderer().DeviceSeries.IsAmd5000Series
            && !Program.GetRenderer().DeviceSeries.IsAmd6000Series;
    }

    /// <summary>
    /// A method counts as multisample when it maps to more than one sample, which means
    /// MultisampleX2 to X8. Disabled, Cmaa2 and any unlisted value map to Count1.
    /// </summary>
    static bool IsMultisampleMethod(AntiAliasing method) => ToSampleCount(method) != VkSampleCountFlags.Count1;

    public static void PlatformOverrides()
    {
        // Changes Current in memory only; nothing is saved here. A multisample choice on an
        // unsupported device becomes Cmaa2.
        if (!IsMultisamplingSupported() && IsMultisampleMethod(Current.AntiAliasingMethod))
            Current.AntiAliasingMethod = AntiAliasing.Cmaa2;
    }

    public static void PopulateSupportedResolutions(GlfwWindow window)
    {
        var monitor = window.Monitor;
        // A windowed GLFW window has no monitor, so the primary monitor's modes are used then.
        if (monitor.IsNull()) monitor = Glfw.PrimaryMonitor;
        var vidModes = monitor.VideoModes;

        // Both lists are static and only grow. Each call adds resolutions and refresh rates not
        // yet seen among the monitor's modes.
        foreach (var vidMode in vidModes)
        {
            var resolution = new ScreenResolution(vidMode.Width, vidMode.Height);

            if (!_supportedResolutions.Contains(resolution))
            {
                _supportedResolutions.Add(resolution);
            }

            var refresh = new ScreenRefreshRate(vidMode.RefreshRate);

            if (!_supportedRefreshRates.Contains(refresh))
            {
                _supportedRefreshRates.Add(refresh);
            }
        }
        // Resolutions sort widest first, with ties going taller first, for example 2560x1440,
        // 1920x1200, 1920x1080. Refresh rates sort lowest first.
        _supportedResolutions.Sort((a, b) =>
        {
            if (a.Width == b.Width)
            {
                return b.Height.CompareTo(a.Height);
            }

            return b.Width.CompareTo(a.Width);
        });

        _supportedRefreshRates.Sort((a, b) => a.Value.CompareTo(b.Value));
    }

    /// <summary>
    /// Placed under Constants.DocumentsFolderPath, which Save creates if it is missing.
    /// </summary>
    private static string SettingsFilePath => Path.Combine(Constants.DocumentsFolderPath, FILE_NAME);

    public static void LoadFromFile()
    {
        // With no file, the defaults become Current and are written out at once.
        if (!File.Exists(SettingsFilePath))
        {
            Ellatix.Logging.DefaultCategory.Log.Warning($"settings file not found, creating default settings at {SettingsFilePath}");
            Current = Default;
            Current.Save();
        }
        else
        {
            try
            {
                var tomlString = File.ReadAllText(SettingsFilePath);
                var toml = new TomlParser().Parse(tomlString);
                // Unknown enum names in the file are ignored instead of failing the whole parse.
                var options = new TomlSerializerOptions
                {
                    IgnoreInvalidEnumValues = true
                };

                Current = TomletMain.To<GameSettings>(toml, options);
                Current.OnLoaded();
                // Saving straight after loading rewrites the file in the current shape, with
                // clamped scales and only non-default bindings.
                Current.Save();
            }
            catch (Exception e)
            {
                // Any read, parse or mapping error falls back to defaults, and the Save below
                // writes them over the file that failed. Only the exception message is logged, at
                // debug level.
                Ellatix.Logging.DefaultCategory.Log.Error($"error failed to load settings file, using default settings");
                Ellatix.Logging.DefaultCategory.Log.Debug(e.Message);
                Current = Default;
                Current.Save();
            }
        }

        // Logged on every path, including both fallbacks.
        Ellatix.Logging.DefaultCategory.Log.Info($"loaded settings from {SettingsFilePath}");
    }

    private void OnLoaded()
    {
        // Names match InputAction members ignoring case. Each match overrides the default binding
        // for that action, and unknown names are logged and dropped.
        foreach ((string tomlName, KeyBindingValue binding) in TomlKeyBindings)
        {
            if (Enum.TryParse<InputAction>(tomlName, ignoreCase: true, out var action))
            {
                KeyBindings[action] = binding;
            }
            else
            {
                Ellatix.Logging.DefaultCategory.Log.Error($"unknown key binding action '{tomlName}' in settings file, ignoring");
            }
        }

        // Out-of-range scales from a hand-edited file are clamped: a Scale of 30 becomes 50, and a
        // HudScale of 400 becomes 200.
        Interface.Scale = Math.Clamp(Interface.Scale, MIN_INTERFACE_SCALE, MAX_INTERFACE_SCALE);
        Interface.HudScale = Math.Clamp(Interface.HudScale, MIN_HUD_SCALE, MAX_HUD_SCALE);
    }

    public void Save()
    {
        if (!Directory.Exists(Constants.DocumentsFolderPath))
            Directory.CreateDirectory(Constants.DocumentsFolderPath);

        // A stored version that differs from the running one triggers
        // VersionHistory.OpenOnFirstLoad before LastVersion is overwritten. It therefore fires on
        // the first save after a version change, including the one LoadFromFile makes.
        if (this.System.LastVersion != VersionInfo.Current.VersionString)
            VersionHistory.OpenOnFirstLoad();

        this.System.LastVersion = VersionInfo.Current.VersionString;

        // Bindings are converted just before writing, so the file reflects KeyBindings as of this
        // call.
        SerializeBindings();

        File.WriteAllText(SettingsFilePath, TomletMain.TomlStringFrom(this));
    }

    /// <summary>
    /// Only bindings that differ from DORDEREN.Input.DefaultBindings are written, keyed by the action's
    /// TOML name. An action with no entry in DefaultBindings is always written. If the player
    /// rebound a single action, the keyBindings table holds one entry.
    /// </summary>
    void SerializeBindings()
    {
        // Cleared first, so bindings returned to their default since the last save disappear from
        // the file.
        TomlKeyBindings.Clear();
        foreach (var assignment in KeyBindings)
        {
            if (DORDEREN.Input.DefaultBindings.TryGetValue(assignment.Key, out var defaultBinding) &&
                defaultBinding.Equals(assignment.Value))
                continue;

            string tomlName = DORDEREN.Input.TomlNames[assignment.Key];
            TomlKeyBindings[tomlName] = assignment.Value;
        }
    }

    public void ApplyTo(GlfwWindow inWindow)
    {
        // The primary monitor is used for every mode, whichever monitor the window is on.
        var primaryMonitor = Glfw.PrimaryMonitor;
        var position = new int2(ScreenPosX, ScreenPosY);
        var vidMode = primaryMonitor.VideoMode;
        primaryMonitor.GetMonitorWorkArea(out var workAreaPos, out var workAreaSize);

        switch (ScreenDisplayMode)
        {
            case DisplayMode.Windowed:
                // The stored size is capped by the room left in the work area after the position.
                // A 1920x1040 work area, position (0,32) and a stored 1920x1080 give 1920x1008.
                var size = int2.Min(workAreaSize - position, new int2(ScreenWidth, ScreenHeight));
                inWindow.SetAttribute(GlfwWindowAttribute.Decorated, 1);
                inWindow.SetWindowed(position, size);
                break;
            case DisplayMode.Borderless:
                inWindow.SetAttribute(GlfwWindowAttribute.Decorated, 0);
                // Borderless starts at the origin. It covers the whole video mode when
                // always-on-top, otherwise only the work area.
                if (this.AlwaysOnTop)
                    inWindow.SetWindowed(int2.Zero, new int2(vidMode.Width, vidMode.Height));
                else
                    inWindow.SetWindowed(int2.Zero, new int2(workAreaSize.X, workAreaSize.Y));
                break;
            case DisplayMode.Fullscreen:
            {
                // A refresh of 0 is replaced by the monitor's current rate and kept on this
                // instance.
                if (this.ScreenRefreshRate == 0)
                    this.ScreenRefreshRate = vidMode.RefreshRate;

                inWindow.SetFullscreen(primaryMonitor, new int2(vidMode.Width, vidMode.Height), GetRefreshRate());
                break;
            }
            default:
                throw new NotImplementedException($"unknown display mode '{ScreenDisplayMode}'");
        }

        // Exclusive fullscreen is requested only for the Fullscreen mode and released otherwise.
        WindowsFullScreenExclusive.Request(ScreenDisplayMode == DisplayMode.Fullscreen);

        // The frame limit is set only with vsync off. With vsync on, Time.FrameLimit keeps
        // whatever value it already had.
        if (!Vsync)
            Time.FrameLimit = FpsLimit;

        // GetRefreshRate reads Current's refresh rate.
        Glfw.WindowHint(GlfwWindowHint.RefreshRate, GetRefreshRate());
        inWindow.SetAttribute(GlfwWindowAttribute.AutoIconify, 0);
        inWindow.SetAttribute(GlfwWindowAttribute.Floating, AlwaysOnTop ? 1 : 0);

        // An unset size is taken from the window after the mode change and saved at once.
        if (ScreenWidth == 0 || ScreenHeight == 0)
        {
            ScreenWidth = inWindow.Width;
            ScreenHeight = inWindow.Height;
            Save();
        }
    }

    private static int GetRefreshRate() => GameSettings.Current.ScreenRefreshRate;

    public void UpdateScreenSize(int inWidth, int inHeight)
    {
        this.ScreenWidth = inWidth;
        this.ScreenHeight = inHeight;
    }

    public static void ToggleFullscreen(GlfwWindow window)
    {
        // Leaving fullscreen restores Current's stored size at the origin. Entering it uses the
        // primary monitor's video mode and Current's refresh rate.
        if (window.IsFullscreen)
        {
            window.SetWindowed(new int2(0, 0), new int2(GameSettings.Current.ScreenWidth, GameSettings.Current.ScreenHeight));
        }
        else
        {
            var primaryMonitor = Glfw.PrimaryMonitor;
            var vidMode = primaryMonitor.VideoMode;
            window.SetFullscreen(primaryMonitor, new(vidMode.Width, vidMode.Height), GetRefreshRate());
        }
    }

    /// <summary>
    /// Only the three multisample methods map above one sample. Every other value, Disabled and
    /// Cmaa2 included, renders with one sample.
    /// </summary>
    static VkSampleCountFlags ToSampleCount(AntiAliasing method) => method switch
    {
        AntiAliasing.MultisampleX2 => VkSampleCountFlags.Count2,
        AntiAliasing.MultisampleX4 => VkSampleCountFlags.Count4,
        AntiAliasing.MultisampleX8 => VkSampleCountFlags.Count8,
        _ => VkSampleCountFlags.Count1,
    };

    public static VkSampleCountFlags GetSampleCount()
    {
        // The override takes precedence over the anti-aliasing choice.
        return SampleCountOverride ?? ToSampleCount(Current.AntiAliasingMethod);
    }

    static AntiAliasing[] BuildNonMultisampleOptions()
    {
        // Runs from a static initializer, so _antiAliasingOptions must be declared before
        // _nonMultisampleOptions. With the current enum, the result is Disabled and Cmaa2.
        var list = new List<AntiAliasing>(_antiAliasingOptions.Length);
        foreach (var option in _antiAliasingOptions)
        {
            if (!IsMultisampleMethod(option))
                list.Add(option);
        }
        return list.ToArray();
    }

    public static ReadOnlySpan<AntiAliasing> GetAvailableAntiAliasingMethods()
        => IsMultisamplingSupported()
            ? _antiAliasingOptions
            : _nonMultisampleOptions;

    /// <summary>
    /// Any sample-count override turns this off, even when Cmaa2 is selected.
    /// </summary>
    public static bool IsCmaa2Enabled()
    {
        if (SampleCountOverride.HasValue)
            return false;

        return Current.AntiAliasingMethod == AntiAliasing.Cmaa2;
    }

    /// <summary>
    /// Vulkan FIFO presentation waits for vertical blank; Immediate does not, so turning vsync off
    /// allows tearing.
    /// </summary>
    public static VkPresentModeKHR GetPresentMode() => Current.Vsync ? VkPresentModeKHR.Fifo : VkPresentModeKHR.Immediate;

    public static int GetTerrainShadowMapSize() => Current.Graphics.TerrainShadowMapSize;
    public static bool GetLightSystemShadows() => Current.Graphics.LightSystemShadows;
    public static ushort GetLightSystemShadowMapSize() => Current.Graphics.LightSystemShadowMapSize;
    /// <summary>
    /// Returns the enum's value: 4, 9, 16 or 25.
    /// </summary>
    public static int GetLightSystemShadowSlots() => (int)Current.Graphics.LightSystemShadowSlots;
    public static bool GetLightSystemHardShadowsOnly() => Current.Graphics.LightSystemHardShadowsOnly;

    public static int GetCascadedShadowMapSize() => Current.Graphics.CascadedShadowMapSize;

    public static CascadedShadowSystem.Filter GetCascadedShadowMapFilter() => Current.Graphics.CascadedShadowMapFilter;

    public static bool ShowCelestialNames() => Current.Interface.CelestialNames;

    public static bool ShowLocationNames() => Current.Interface.LocationNames;

    public static bool ShowOrbitLinesAlways() => Current.Interface.OrbitLinesAlways;

    public static bool ShowMapGrid() => Current.Interface.MapGridToggle;

    public static bool ShowCrewPortraitCameras() => Current.Interface.CrewPortraitCameras;

    public static bool DoAutoHideMenuBar() => Current.Interface.AutoHideMenuBar;

    /// <summary>
    /// Stored as a percentage, so 150 gives 1.5.
    /// </summary>
    public static float GetLookSensitivity() => Current.Input.LookSensitivity / 100f;

    public static float GetRollSensitivity() => Current.Input.RollSensitivity / 100f;

    public static bool ShowStars() => Current.Graphics.Stars;

    public static bool ShowReflections() => Current.Graphics.Reflections;

    public static bool ShowAmbientOcclusion() => Current.Graphics.AmbientOcclusion;

    public static bool ShowThinFilmInterference() => Current.Graphics.ThinFilmInterference;

    public static bool ShowAtmosphere() => Current.Graphics.Atmosphere;

    /// <summary>
    /// Several getters combine toggles. Clouds, godrays, aurora and ocean need the atmosphere on.
    /// Plume trails need clouds shown, ring dust and ring meshes need rings on, and ocean height
    /// queries need the ocean shown.
    /// </summary>
    public static bool ShowClouds() => Current.Graphics is { Atmosphere: true, Clouds: true };

    public static bool ShowPlumeTrails() => ShowClouds() && Current.Graphics.PlumeTrails;

    public static bool ShowGodrays() => Current.Graphics is { Atmosphere: true, Godrays: true };
    public static bool ShowAurora() => Current.Graphics is { Atmosphere: true, Aurora: true };
    /// <summary>The aurora emission's size as a fraction of the viewport's.</summary>
    public static float GetAuroraResolutionScale() => Current.Graphics.AuroraResolutionScale / 100f;

    public static bool ShowSkyboxShadows() => Current.Graphics.SkyboxShadows;

    public static bool ShowDistantGlints() => Current.Graphics.DistantGlints;

    public static bool ShowTerrainShadows() => Current.Graphics.TerrainShadows;

    public static bool ShowTerrainTessellation() => Current.Graphics.TerrainTessellation;

    public static bool GenerateGroundClutter() => Current.Graphics.GroundClutter;

    public static bool GetGroundClutterTerrainBlending() => Current.Graphics.GroundClutterTerrainBlending;

    public static bool GetGroundClutterShadowCasting() => Current.Graphics.GroundClutterShadowCasting;

    public static bool GetGroundClutterCollisions() => Current.Simulation.GroundClutterCollisions;

    public static bool ShowOcean() => Current.Graphics is { Atmosphere: true, Ocean: true };

    public static bool ShowRings() => Current.Graphics is { PlanetaryRings: true };

    public static bool ShowRingsVolumetricDust() => Current.Graphics is { PlanetaryRings: true, PlanetaryRingsVolumetricDust: true };

    public static bool ShowRingMeshes() => Current.Graphics is { PlanetaryRings: true, PlanetaryRingMeshes: true };

    public static bool DoOceanHeightQueries() => ShowOcean() && Current.Graphics.OceanHeightQueries;

    public static bool ShowVesselInCascadeShadows() => Current.Graphics.VesselCascadeShadows;

    public static bool HotShaders() => Current.Graphics.HotShaders;

    public static bool UiPixelCulling() => Current.Graphics.UiPixelCulling;

    /// Records a captured key, together with its held modifiers, as the
    /// binding for the given action.
    public void SetKeyBinding(InputAction action, RenderCore.Input.GlfwKeyEvent keyEvent)
    {
        var key = keyEvent.Key;
        var mods = keyEvent.Mods;

        // With any modifier held, the held ones are listed in a fixed order: Shift, Control, Alt,
        // Super, CapsLock, NumLock. Control+Shift+S is stored as S with [Shift, Control]. With
        // none held, the list is null.
        if (mods > GlfwModifier.None)
        {
            List<GlfwModifier> modifierList = new(6);

            if (EnumEx.IsSet((int)mods, (int)GlfwModifier.Shift))
                modifierList.Add(GlfwModifier.Shift);
            if (EnumEx.IsSet((int)mods, (int)GlfwModifier.Control))
                modifierList.Add(GlfwModifier.Control);
            if (EnumEx.IsSet((int)mods, (int)GlfwModifier.Alt))
                modifierList.Add(GlfwModifier.Alt);
            if (EnumEx.IsSet((int)mods, (int)GlfwModifier.Super))
                modifierList.Add(GlfwModifier.Super);
            if (EnumEx.IsSet((int)mods, (int)GlfwModifier.CapsLock))
                modifierList.Add(GlfwModifier.CapsLock);
            if (EnumEx.IsSet((int)mods, (int)GlfwModifier.NumLock))
                modifierList.Add(GlfwModifier.NumLock);

            KeyBindings[action] = new KeyBindingValue(key, modifierList);
        }
        else
        {
            KeyBindings[action] = new KeyBindingValue(key, (List<GlfwModifier>)null);
        }
    }

    public static bool ShowWelcomePopup() => Current.WelcomePopup;

    public static bool ShowSystemSelection() => Current.System.ConfigOnStart;

    /// <summary>
    /// Returns the raw binding object, a key or an array, as ApplyTo(ConsoleWindow) expects.
    /// </summary>
    public static object? GetConsoleToggle() => DORDEREN.Input.Get(InputAction.ToggleConsole);

    public static string GetFontName() => Current.Interface.FontName;

    /// <summary>
    /// A 20 px base times the interface scale, rounded and at least 1: 150% gives 30, and 50% gives
    /// 10.
    /// </summary>
    public static float GetFontSize() => MathF.Max(1f, MathF.Round(DEFAULT_FONT_SIZE * GetInterfaceScale()));

    public static bool GetFontPixelSnap() => Current.Interface.FontPixelSnap;

    public static int GetFontDensity() => Current.Interface.FontDensity;

    public static float GetInterfaceScale() => Current.Interface.Scale / 100f;

    public static float GetGaugeScale() => Current.Interface.HudScale / 100f;

    public static string GetLastSystemId() => Current.System.LastSystemId;

    public static int GetMaxTextureSize(TextureCategory category) => GetMaxTextureSize(category, 0);

    /// <summary>
    /// Vessel and terrain categories return their caps, terrain heights always return 0, and every
    /// other category returns defaultSize, which the one-argument overload sets to 0.
    /// </summary>
    public static int GetMaxTextureSize(TextureCategory category, ushort defaultSize) => category switch
    {
        TextureCategory.Vessel => Current.Graphics.VesselTextureCap,
        TextureCategory.Terrain => Current.Graphics.TerrainTextureCap,
        TextureCategory.TerrainHeight => 0,
        _ => defaultSize
    };

    public static List<TextureSize> GetSupportedCascadedShadowMaps() => _supportedCascadedShadowMaps;

    public static List<TextureSize> GetSupportedTerrainShadowMaps() => _supportedTerrainShadowMaps;

    public static List<TextureSize> GetSupportedLightAtlasShadowMaps() => _supportedLightAtlasShadowMaps;

    public static List<TextureSize> GetSupportedTextureCaps() => _supportedTextureCaps;

    public static List<TextureSize> GetSupportedPartThumbnailSizes() => _supportedPartThumbnailSizes;

    public static bool ShowFrameStatistics() => Current.Interface.FrameStatistics;

    public static bool OnKeyAll(RenderCore.Input.GlfwKeyEvent keyEvent)
    {
        if (_lastFrame > 0 && DORDEREN.Input.MatchReleased(keyEvent, InputAction.Cancel)) // so that pressing the key that have shown this window as first frame, wouldn't close immediately.
        {
            _show = false;
            return true;
        }

        // Counts key events since the window was last shown or hidden, because the Show setter
        // resets it. While a command line has focus, every key event is reported as handled.
        _lastFrame++;
        if (IsUserTyping)
            return true;

        return false;
    }

    public static int GetSdfResolution()
    {
        var sdfBaseLevel = Current.Interface.SdfSharpness / 100f;

        // Sharpness maps linearly to resolution, 64 per 100 points. 100 gives 192, 200 gives 128,
        // and 0 gives 256.
        float levelScaleForMaxTexSize = (sdfBaseLevel - 1f) * 64f;

        return (int)(192 - levelScaleForMaxTexSize);
    }

    public void ApplyColors() => Interface.ApplyColors();

    public static int GetOrbitSolverCount() => Current.Simulation.OrbitSolvers;

    public static int GetMilkyWayQuality() => (int)Current.Graphics.MilkyWayQuality;

    /// <summary>
    /// Design size of the settings window at 100% interface scale; GetWindowSize scales it and caps
    /// it.
    /// </summary>
    static readonly float2 _defaultSize = new(900, 560);

    /// <summary>
    /// Tab being drawn, read back from _openTabIndex every frame.
    /// </summary>
    private static SettingsTab _openTab = SettingsTab.Display;

    /// <summary>
    /// Read by OnKeyAll. It is cleared at the start of each OnDrawUi and set by command-line rows.
    /// </summary>
    public static bool IsUserTyping = false;

    /// <summary>
    /// Names shown on the nav rail and as the Mods header.
    /// </summary>
    static StringEnumCollection<SettingsTab> _settingsTabs = new StringEnumCollection<SettingsTab>(true);

    /// Cached nav-rail tab order.
    static readonly SettingsTab[] _navRailOrder = new[]
    {
        SettingsTab.Display,
        SettingsTab.Graphics,
        SettingsTab.Audio,
        SettingsTab.Interface,
        SettingsTab.Controls,
        SettingsTab.Simulation,
        SettingsTab.Console,
        SettingsTab.Mods,
    };

    /// <summary>
    /// Static fields initialize in declaration order, and these two depend on _navRailOrder and
    /// _settingsTabs above them.
    /// </summary>
    static readonly string[] _navRailLabels = BuildNavRailLabels();
    static readonly bool[] _navRailPendingFlags = new bool[_navRailOrder.Length];

    /// <summary>
    /// Filled by PopulateSupportedResolutions and read by the display combos.
    /// </summary>
    static List<ScreenResolution> _supportedResolutions = new();
    static List<ScreenRefreshRate> _supportedRefreshRates = new();

    /// <summary>
    /// Filled by the Register...Setting methods. The matching Get...() accessors hand out these
    /// same list objects.
    /// </summary>
    static List<TextureSize> _supportedCascadedShadowMaps = new();
    static List<TextureSize> _supportedTerrainShadowMaps = new();
    static List<TextureSize> _supportedLightAtlasShadowMaps = new();
    static List<TextureSize> _supportedTextureCaps = new();
    static List<TextureSize> _supportedPartThumbnailSizes = new();

    static List<VulkanApiVersion> _supportedApiVersions = new();

    public enum AmbientOcclusionQuality
    {
        Low,
        Medium,
        High
    }

    public enum DisplayMode
    {
        Windowed,
        Borderless,
        Fullscreen,
    }

    public enum AntiAliasing
    {
        Disabled,
        Cmaa2,
        MultisampleX2,
        MultisampleX4,
        MultisampleX8
    }

    /// <summary>
    /// Enum.GetValues order, as declared above, is the order in which the anti-aliasing combo lists
    /// methods.
    /// </summary>
    static readonly AntiAliasing[] _antiAliasingOptions = Enum.GetValues<AntiAliasing>();

    static readonly AntiAliasing[] _nonMultisampleOptions = BuildNonMultisampleOptions();

    /// <summary>
    /// Starts as a fresh default instance when the class is first used, which needs no renderer.
    /// LoadFromFile and SaveChanges replace it.
    /// </summary>
    public static GameSettings Current { get; private set; } = Default;

    /// <summary>
    /// The window's working copy; it stays null until Show first turns true.
    /// </summary>
    static GameSettings? _temporary;

    static int _lastFrame;

    public enum VulkanApiVersion
    {
        Vulkan_1_2,
        Vulkan_1_3
    }

    /// <summary>
    /// Builds a new instance on every read, so no two callers share defaults.
    /// </summary>
    private static GameSettings Default { get => new GameSettings(); }

    public enum GameType
    {
        Sandbox = 0,
        Testing = 9,
    }

    public enum MilkyWayQuality
    {
        Off = 0,
        Low = 2,
        Medium = 4,
        High = 6,
        Ultra = 8
    }

    public enum ParticleQuality
    {
        /// <summary>
        /// Values run opposite to the names: Low has the largest value and High the smallest.
        /// </summary>
        Low = 4,
        Medium = 2,
        High = 1
    }

    public enum ShadowSlots
    {
        /// <summary>
        /// Each value is a square count: 2x2, 3x3, 4x4 and 5x5.
        /// </summary>
        VeryLow = 4,
        Low = 3 * 3,
        Medium = 4 * 4,
        High = 5 * 5
    }

    /// <summary>
    /// As with ParticleQuality, the lower qualities carry the larger values.
    /// </summary>
    public enum CloudQuality { Low = 16, Medium = 12, High = 9, Ultra = 6, Extreme = 4 }
    public enum ExhaustQuality { Low = 16, Medium = 8, High = 4 }
    public enum CloudShadows { Off, Low, Medium, High }

    public enum Tonemapper
    {
        Uncharted,
        Agx,
        AcesFitted,
        Aces,
        Filmic,
        RomBinDaHouse,
        ReinhardSimple,
        ReinhardLuma,
        GranTurismo,
        Linear,
        Hable
    }

    public enum OceanSimulationQuality { Low = 64, Medium = 128, High = 256 }
    public enum KittenFurQuality { VeryLow = 4, Low = 8, Medium = 16, High = 32 }
    /// <summary>Dents kept per part, up to FxDeformation.MaxDentsCeiling.</summary>
    public enum VesselDeformationQuality { Low = 4, Medium = 6, High = 10 }

    /// <summary>
    /// Numeric values do not follow the rail; the display order comes from _navRailOrder.
    /// </summary>
    private enum SettingsTab
    {
        Controls = 0,
        Simulation = 1,
        Console = 2,
        Mods = 3,
        Display = 4,
        Graphics = 5,
        Audio = 6,
        Interface = 7,
    }

    public class InputSettings
    {
        [TomlField("lookSensitivity")]
        public int LookSensitivity = DEFAULT_SENSITIVITY;

        [TomlField("rollSensitivity")]
        public int RollSensitivity = DEFAULT_SENSITIVITY;

        [TomlField("editorFreeCamScrollMove")]
        public bool EditorFreeCamScrollMove = false;

        public InputSettings()
        {
        }

        public InputSettings(InputSettings parentInput)
        {
            LookSensitivity = parentInput.LookSensitivity;
            RollSensitivity = parentInput.RollSensitivity;
            EditorFreeCamScrollMove = parentInput.EditorFreeCamScrollMove;
        }

        public bool IsChanged()
        {
            // Compares with Current's input section field by field.
            if (GameSettings.Current.Input.LookSensitivity != LookSensitivity) return true;
            if (GameSettings.Current.Input.RollSensitivity != RollSensitivity) return true;
            if (GameSettings.Current.Input.EditorFreeCamScrollMove != EditorFreeCamScrollMove) return true;
            return false;
        }
    }

    public class GraphicsSettings
    {
        /// <summary>
        /// Never drawn in the window, but copied, compared and saved like the other fields.
        /// </summary>
        [TomlField("HotShaders")]
        public bool HotShaders;

        /// <summary>
        /// Exposure, gamma and lens flare intensity count as changed only beyond this difference,
        /// so 1.25 against 1.25005 is unchanged.
        /// </summary>
        const float TOLERANCE = 0.0001f;

        [TomlField("stars")]
        public bool Stars = true;

        [TomlField("reflections")]
        public bool Reflections = true;

        [TomlField("ambientOcclusion")]
        public bool AmbientOcclusion = true;

        [TomlField("ambientOcclusionQuality")]
        public AmbientOcclusionQuality AmbientOcclusionQuality = AmbientOcclusionQuality.High;

        [TomlField("ambientOcclusionBlurPasses")]
        public int AmbientOcclusionBlurPasses = 4;

        [TomlField("thinFilmInterference")]
        public bool ThinFilmInterference = true;

        [TomlField("IVARayTracing")]
        public bool IVARayTracing = false;

        [TomlField("lightSystemShadows")]
        public bool LightSystemShadows = true;

        /// <summary>
        /// Some keys differ from their field names: LightAtlasShadowMapSize here,
        /// celestialTextureCap for TerrainTextureCap, and raytracedResolutionScale for the shadow
        /// scale.
        /// </summary>
        [TomlField("LightAtlasShadowMapSize")]
        public ushort LightSystemShadowMapSize = 4096;

        [TomlField("lightSystemShadowSlots")]
        public ShadowSlots LightSystemShadowSlots = ShadowSlots.High;

        [TomlField("lightSystemHardShadowsOnly")]
        public bool LightSystemHardShadowsOnly = false;

        [TomlField("vesselCascadeShadows")]
        public bool VesselCascadeShadows = true;

        [TomlField("vesselShadowsOnVolumetricExhausts")]
        public bool VesselShadowsOnVolumetricExhausts = true;

        [TomlField("terrainShadows")]
        public bool TerrainShadows = true;

        [TomlField("terrainShadowMapSize")]
        public ushort TerrainShadowMapSize = 8192;

        [TomlField("cascadedShadowMapSize")]
        public ushort CascadedShadowMapSize = 4096;

        [TomlField("cascadedShadowMapFilter")]
        public CascadedShadowSystem.Filter CascadedShadowMapFilter = CascadedShadowSystem.Filter.Pcss;

        [TomlField("skyboxShadows")]
        public bool SkyboxShadows = true;

        [TomlField("cloudShadows")]
        public CloudShadows CloudShadows = CloudShadows.High;

        [TomlField("terrainTessellation")]
        public bool TerrainTessellation = true;

        [TomlField("groundClutter")]
        public bool GroundClutter = true;

        [TomlField("groundClutterShadowCasting")]
        public bool GroundClutterShadowCasting = true;

        [TomlField("groundClutterTerrainBlending")]
        public bool GroundClutterTerrainBlending = true;

        [TomlField("celestialTextureCap")]
        public ushort TerrainTextureCap = 0;

        [TomlField("vesselTextureCap")]
        public ushort VesselTextureCap = 0;

        [TomlField("textureStreaming")]
        public bool TextureStreaming = true;

        [TomlField("textureStreamingBudgetMb")]
        public ushort TextureStreamingBudget = 0;

        [TomlField("partThumbnailSize")]
        public ushort PartThumbnailSize = 256;

        [TomlField("ocean")]
        public bool Ocean = true;

        [TomlField("planetaryRings")]
        public bool PlanetaryRings = true;

        [TomlField("planetaryRingsVolumetricDust")]
        public bool PlanetaryRingsVolumetricDust = true;

        [TomlField("planetaryRingMeshes")]
        public bool PlanetaryRingMeshes = true;

        [TomlField("atmosphere")]
        public bool Atmosphere = true;

        [TomlField("clouds")]
        public bool Clouds = true;

        [TomlField("plumeTrails")]
        public bool PlumeTrails = true;

        [TomlField("cloudUpscale")]
        public CloudQuality CloudUpscaling = CloudQuality.High;

        [TomlField("milkyWayQuality")]
        public MilkyWayQuality MilkyWayQuality = MilkyWayQuality.High;

        [TomlField("oceanSimQuality")]
        public OceanSimulationQuality OceanSimQuality = OceanSimulationQuality.High;

        [TomlField("oceanHeightQueries")]
        public bool OceanHeightQueries = true;

        [TomlField("exhaustUpscale")]
        public ExhaustQuality ExhaustUpscaling = ExhaustQuality.High;

        [TomlField("maxVolumetricExhausts")]
        public int MaxVolumetricExhausts = 2048;

        [TomlField("terrainGodrays")]
        public bool Godrays = true;

        [TomlField("aurora")]
        public bool Aurora = true;

        [TomlField("auroraResolutionScale")]
        public int AuroraResolutionScale = 50;

        [TomlField("lensFlare")]
        public bool LensFlare = true;

        [TomlField("flareIntensity")]
        public float LensFlareIntensity = 1f;

        [TomlField("globalBloom")]
        public bool GlobalBloom = true;

        [TomlField("thresholdBloom")]
        public bool ThresholdBloom = true;

        [TomlField("showDistantGlints")]
        public bool DistantGlints = true;

        [TomlField("tonemapper")]
        public Tonemapper Tonemapper = Tonemapper.Hable;

        [TomlField("tonemapExposure")]
        public float TonemapExposure = 1.25f;

        [TomlField("tonemapGamma")]
        public float TonemapGamma = 2.2f;

        [TomlField("kittenFurQuality")]
        public KittenFurQuality KittenFurQuality = KittenFurQuality.High;

        [TomlField("particles")]
        public bool Particles = true;

        [TomlField("particleCountQuality")]
        public ParticleQuality ParticleQuality = ParticleQuality.High;

        [TomlField("screenSpaceParticles")]
        public bool ScreenSpaceParticles = false;

        [TomlField("raytracedReflectionBounces")]
        public int RaytracedReflectionBounces = 4;

        [TomlField("raytracedIndirectLightingBounces")]
        public int RaytracedIndirectLightingBounces = 4;

        [TomlField("raytracedIndirectLightingSamples")]
        public int RaytracedIndirectLightingSamples = 1;

        [TomlField("raytracedOpaqueReflectionResolutionScale")]
        public int RaytracedOpaqueReflectionResolutionScale = 100;

        [TomlField("raytracedResolutionScale")]
        public int RaytracedShadowResolutionScale = 100;

        [TomlField("raytracedTranslucentReflectionResolutionScale")]
        public int RaytracedTranslucentReflectionResolutionScale = 50;

        [TomlField("raytracedIndirectResolutionScale")]
        public int RaytracedIndirectResolutionScale = 50;

        [TomlField("vesselFrost")]
        public bool VesselFrost = false;

        [TomlField("vesselWater")]
        public bool VesselWater = true;

        /// <summary>Whether hard contacts and plume pressure dent vessel hulls.</summary>
        [TomlField("vesselDeformation")]
        public bool VesselDeformation = true;

        /// <summary>How many dents each part keeps (the quality's value).</summary>
        [TomlField("vesselDeformationQuality")]
        public VesselDeformationQuality VesselDeformationQuality = VesselDeformationQuality.High;

        [TomlField("uiPixelCulling")]
        public bool UiPixelCulling = true;

        public GraphicsSettings()
        {
        }

        public GraphicsSettings(GraphicsSettings source)
        {
            // Every field is copied by hand. A new field must be added here and to IsChanged;
            // otherwise the working copy starts it at its default and saves that value, or never
            // shows it as pending.
            Stars = source.Stars;
            Reflections = source.Reflections;
            AmbientOcclusion = source.AmbientOcclusion;
            this.AmbientOcclusionQuality = source.AmbientOcclusionQuality;
            AmbientOcclusionBlurPasses = source.AmbientOcclusionBlurPasses;
            ThinFilmInterference = source.ThinFilmInterference;
            IVARayTracing = source.IVARayTracing;
            LightSystemShadows = source.LightSystemShadows;
            LightSystemShadowMapSize = source.LightSystemShadowMapSize;
            LightSystemShadowSlots = source.LightSystemShadowSlots;
            LightSystemHardShadowsOnly = source.LightSystemHardShadowsOnly;
            VesselCascadeShadows = source.VesselCascadeShadows;
            VesselTextureCap = source.VesselTextureCap;
            TerrainShadows = source.TerrainShadows;
            // The copy keeps terrain tessellation on only when the physical device reports
            // tessellation shader support, so a stored true becomes false on other devices. The
            // renderer must be a DORDERENDeviceContextEx; the cast throws otherwise.
            TerrainTessellation = source.TerrainTessellation
                && (bool)VkInstanceExtensions.GetFeatures(((DORDERENDeviceContextEx)Program.GetRenderer()).PhysicalDevice).TessellationShader;
            GroundClutter = source.GroundClutter;
            GroundClutterTerrainBlending = source.GroundClutterTerrainBlending;
            GroundClutterShadowCasting = source.GroundClutterShadowCasting;
            TerrainShadowMapSize = source.TerrainShadowMapSize;
            TerrainTextureCap = source.TerrainTextureCap;
            Godrays = source.Godrays;
            Aurora = source.Aurora;
            AuroraResolutionScale = source.AuroraResolutionScale;
            CascadedShadowMapSize = source.CascadedShadowMapSize;
            CascadedShadowMapFilter = source.CascadedShadowMapFilter;
            Clouds = source.Clouds;
            PlumeTrails = source.PlumeTrails;
            CloudUpscaling = source.CloudUpscaling;
            this.MilkyWayQuality = source.MilkyWayQuality;
            this.CloudShadows = source.CloudShadows;
            SkyboxShadows = source.SkyboxShadows;
            Atmosphere = source.Atmosphere;
            ExhaustUpscaling = source.ExhaustUpscaling;
            MaxVolumetricExhausts = source.MaxVolumetricExhausts;
            Ocean = source.Ocean;
            OceanSimQuality = source.OceanSimQuality;
            OceanHeightQueries = source.OceanHeightQueries;
            PlanetaryRings = source.PlanetaryRings;
            PlanetaryRingsVolumetricDust = source.PlanetaryRingsVolumetricDust;
            PlanetaryRingMeshes = source.PlanetaryRingMeshes;
            LensFlare = source.LensFlare;
            LensFlareIntensity = source.LensFlareIntensity;
            GlobalBloom = source.GlobalBloom;
            ThresholdBloom = source.ThresholdBloom;
            DistantGlints = source.DistantGlints;
            VesselShadowsOnVolumetricExhausts = source.VesselShadowsOnVolumetricExhausts;
            this.Tonemapper = source.Tonemapper;
            TonemapExposure = source.TonemapExposure;
            TonemapGamma = source.TonemapGamma;
            HotShaders = source.HotShaders;
            UiPixelCulling = source.UiPixelCulling;
            this.KittenFurQuality = source.KittenFurQuality;
            Particles = source.Particles;
            this.ParticleQuality = source.ParticleQuality;
            ScreenSpaceParticles = source.ScreenSpaceParticles;
            PartThumbnailSize = source.PartThumbnailSize;
            TextureStreaming = source.TextureStreaming;
            TextureStreamingBudget = source.TextureStreamingBudget;
            RaytracedReflectionBounces = source.RaytracedReflectionBounces;
            RaytracedIndirectLightingBounces = source.RaytracedIndirectLightingBounces;
            RaytracedIndirectLightingSamples = source.RaytracedIndirectLightingSamples;
            RaytracedShadowResolutionScale = source.RaytracedShadowResolutionScale;
            RaytracedIndirectResolutionScale = source.RaytracedIndirectResolutionScale;
            RaytracedOpaqueReflectionResolutionScale = source.RaytracedOpaqueReflectionResolutionScale;
            RaytracedTranslucentReflectionResolutionScale = source.RaytracedTranslucentReflectionResolutionScale;
            VesselFrost = source.VesselFrost;
            VesselWater = source.VesselWater;
            VesselDeformation = source.VesselDeformation;
            VesselDeformationQuality = source.VesselDeformationQuality;
        }

        public bool IsChanged()
        {
            // Compares against Current's graphics section. Floats use TOLERANCE, and everything
            // else uses exact inequality.
            var current = GameSettings.Current.Graphics;
            if (current.Stars != Stars) return true;
            if (current.Reflections != Reflections) return true;
            if (current.AmbientOcclusion != AmbientOcclusion) return true;
            if (current.AmbientOcclusionQuality != this.AmbientOcclusionQuality) return true;
            if (current.AmbientOcclusionBlurPasses != AmbientOcclusionBlurPasses) return true;
            if (current.ThinFilmInterference != ThinFilmInterference) return true;
            if (current.IVARayTracing != IVARayTracing) return true;
            if (current.LightSystemShadows != LightSystemShadows) return true;
            if (current.LightSystemShadowMapSize != LightSystemShadowMapSize) return true;
            if (current.LightSystemShadowSlots != LightSystemShadowSlots) return true;
            if (current.LightSystemHardShadowsOnly != LightSystemHardShadowsOnly) return true;
            if (current.VesselCascadeShadows != VesselCascadeShadows) return true;
            if (current.VesselTextureCap != VesselTextureCap) return true;
            if (current.VesselShadowsOnVolumetricExhausts != VesselShadowsOnVolumetricExhausts) return true;
            if (current.TerrainShadows != TerrainShadows) return true;
            if (current.TerrainShadowMapSize != TerrainShadowMapSize) return true;
            if (current.TerrainTextureCap != TerrainTextureCap) return true;
            if (current.TerrainTessellation != TerrainTessellation) return true;
            if (current.GroundClutter != GroundClutter) return true;
            if (current.GroundClutterTerrainBlending != GroundClutterTerrainBlending) return true;
            if (current.GroundClutterShadowCasting != GroundClutterShadowCasting) return true;
            if (current.CascadedShadowMapSize != CascadedShadowMapSize) return true;
            if (current.CascadedShadowMapFilter != CascadedShadowMapFilter) return true;
            if (current.Godrays != Godrays) return true;
            if (current.Aurora != Aurora) return true;
            if (current.AuroraResolutionScale != AuroraResolutionScale) return true;
            if (current.Atmosphere != Atmosphere) return true;
            if (current.Clouds != Clouds) return true;
            if (current.PlumeTrails != PlumeTrails) return true;
            if (current.CloudUpscaling != CloudUpscaling) return true;
            if (current.MilkyWayQuality != this.MilkyWayQuality) return true;
            if (current.CloudShadows != this.CloudShadows) return true;
            if (current.SkyboxShadows != SkyboxShadows) return true;
            if (current.ExhaustUpscaling != ExhaustUpscaling) return true;
            if (current.MaxVolumetricExhausts != MaxVolumetricExhausts) return true;
            if (current.Ocean != Ocean) return true;
            if (current.OceanSimQuality != OceanSimQuality) return true;
            if (current.OceanHeightQueries != OceanHeightQueries) return true;
            if (current.PlanetaryRings != PlanetaryRings) return true;
            if (current.PlanetaryRingsVolumetricDust != PlanetaryRingsVolumetricDust) return true;
            if (current.PlanetaryRingMeshes != PlanetaryRingMeshes) return true;
            if (current.Tonemapper != this.Tonemapper) return true;
            if (Math.Abs(current.TonemapExposure - TonemapExposure) > TOLERANCE) return true;
            if (Math.Abs(current.TonemapGamma - TonemapGamma) > TOLERANCE) return true;
            if (current.LensFlare != LensFlare) return true;
            if (Math.Abs(current.LensFlareIntensity - LensFlareIntensity) > TOLERANCE) return true;
            if (current.GlobalBloom != GlobalBloom) return true;
            if (current.ThresholdBloom != ThresholdBloom) return true;
            if (current.DistantGlints != DistantGlints) return true;
            if (current.KittenFurQuality != this.KittenFurQuality) return true;
            if (current.Particles != Particles) return true;
            if (current.ParticleQuality != this.ParticleQuality) return true;
            if (current.ScreenSpaceParticles != ScreenSpaceParticles) return true;
            if (current.PartThumbnailSize != PartThumbnailSize) return true;
            if (current.TextureStreaming != TextureStreaming) return true;
            if (current.TextureStreamingBudget != TextureStreamingBudget) return true;
            if (current.RaytracedReflectionBounces != RaytracedReflectionBounces) return true;
            if (current.RaytracedIndirectLightingBounces != RaytracedIndirectLightingBounces) return true;
            if (current.RaytracedIndirectLightingSamples != RaytracedIndirectLightingSamples) return true;
            if (current.RaytracedShadowResolutionScale != RaytracedShadowResolutionScale) return true;
            if (current.RaytracedOpaqueReflectionResolutionScale != RaytracedOpaqueReflectionResolutionScale) return true;
            if (current.RaytracedTranslucentReflectionResolutionScale != RaytracedTranslucentReflectionResolutionScale) return true;
            if (current.RaytracedIndirectResolutionScale != RaytracedIndirectResolutionScale) return true;
            if (current.VesselFrost != VesselFrost) return true;
            if (current.VesselWater != VesselWater) return true;
            if (current.VesselDeformation != VesselDeformation) return true;
            if (current.VesselDeformationQuality != VesselDeformationQuality) return true;
            if (current.HotShaders != HotShaders) return true;
            if (current.UiPixelCulling != UiPixelCulling) return true;
            return false;
        }
    }

    public class SystemSettings
    {
        [TomlField("selectSystemOnStart")]
        public bool ConfigOnStart = true;

        [TomlField("displayChangelogOnChange")]
        public bool DisplayChangelogOnChange = true;

        [TomlField("checkForUpdates")]
        public bool CheckForUpdates = true;

        [TomlField("updateServer")]
        public string UpdateServer = "http://127.0.0.1:8082";

        [TomlField("lastSystemId")]
        public string LastSystemId = string.Empty;

        [TomlField("lastVersion")]
        public string LastVersion = string.Empty;

        [TomlField("gameSettingsVersion")]
        public int GameSettingsVersion = 0;

        [TomlField("startVehicle")]
        public string StartVehicle = "Rocket";

        [TomlField("startParent")]
        public string StartParent = "Earth";

        [TomlField("startSituation")]
        public string StartSituation = "RocketStartingSituation";

        [TomlField("startGameType")]
        public GameType StartGameType = GameType.Testing;

        public SystemSettings()
        {
        }

        public SystemSettings(SystemSettings source)
        {
            ConfigOnStart = source.ConfigOnStart;
            LastSystemId = source.LastSystemId;
            LastVersion = source.LastVersion;
            CheckForUpdates = source.CheckForUpdates;
            UpdateServer = source.UpdateServer;
            DisplayChangelogOnChange = source.DisplayChangelogOnChange;
            GameSettingsVersion = source.GameSettingsVersion;
            StartVehicle = source.StartVehicle;
            StartParent = source.StartParent;
            StartSituation = source.StartSituation;
            StartGameType = source.StartGameType;
        }

        public bool IsChanged()
        {
            var current = GameSettings.Current.System;
            // LastSystemId, LastVersion and UpdateServer are not compared, so Save updating
            // LastVersion never shows as a pending change.
            return current.ConfigOnStart != ConfigOnStart
                || current.CheckForUpdates != CheckForUpdates
                || current.DisplayChangelogOnChange != DisplayChangelogOnChange
                || current.GameSettingsVersion != GameSettingsVersion
                || current.StartVehicle != StartVehicle
                || current.StartParent != StartParent
                || current.StartSituation != StartSituation
                || current.StartGameType != StartGameType;
        }
    }

    public class InterfaceSettings
    {
        [TomlField("celestialNames")]
        public bool CelestialNames = true;

        [TomlField("locationNames")]
        public bool LocationNames = true;

        [TomlField("autoHideMenuBar")]
        public bool AutoHideMenuBar = false;

        [TomlField("frameStatistics")]
        public bool FrameStatistics = false;

        [TomlField("orbitLinesAlways")]
        public bool OrbitLinesAlways = false;

        [TomlField("mapGridToggle")]
        public bool MapGridToggle = true;

        [TomlField("crewPortraitCameras")]
        public bool CrewPortraitCameras = true;

        [TomlField("font")]
        public string FontName = DEFAULT_FONT_NAME;

        [TomlField("interfaceScale")]
        public int Scale = DEFAULT_INTERFACE_SCALE;

        [TomlField("hudScale")]
        public int HudScale = DEFAULT_HUD_SCALE;

        [TomlField("fontDensity")]
        public int FontDensity = DEFAULT_FONT_DENSITY;

        [TomlField("fontPixelSnap")]
        public bool FontPixelSnap = false;

        [TomlField("cameraJumpTime")]
        public float CameraJumpTime = DEFAULT_CAMERA_JUMP_TIME;

        /// <summary>
        /// Colours are built here from 0 to 1 components, while DrawColorRow reads R, G and B on a
        /// 0 to 255 scale.
        /// </summary>
        [TomlField("mouseHoverHighlightColor")]
        public TomlColor MouseHoverHighlightColor = new TomlColor(1f, 0.647f, 0f);

        [TomlField("sdfSharpness")]
        public int SdfSharpness = DEFAULT_SDF_SHARPNESS;

        [TomlField("orbitTrackColor")]
        public TomlColor OrbitTrackColor = new TomlColor(0f, 1f, 0f);

        [TomlField("orbitPatchColor")]
        public TomlColor OrbitPatchColor = new TomlColor(0.016f, 0.514f, 0.8f);

        [TomlField("burnLineColor")]
        public TomlColor BurnLineColor = new TomlColor(1f, 0.8f, 0.2f);

        [TomlField("orbitInactiveColor")]
        public TomlColor OrbitInactiveColor = new TomlColor(0.33f, 0.33f, 0.33f);

        public InterfaceSettings()
        {
        }

        public InterfaceSettings(InterfaceSettings source)
        {
            CelestialNames = source.CelestialNames;
            LocationNames = source.LocationNames;
            AutoHideMenuBar = source.AutoHideMenuBar;
            FrameStatistics = source.FrameStatistics;
            OrbitLinesAlways = source.OrbitLinesAlways;
            MapGridToggle = source.MapGridToggle;
            CrewPortraitCameras = source.CrewPortraitCameras;
            CameraJumpTime = source.CameraJumpTime;
            // Each colour is rebuilt channel by channel into a new TomlColor instead of being
            // assigned.
            MouseHoverHighlightColor = new TomlColor { R = source.MouseHoverHighlightColor.R, G = source.MouseHoverHighlightColor.G, B = source.MouseHoverHighlightColor.B };
            Scale = source.Scale;
            HudScale = source.HudScale;
            FontName = source.FontName;
            FontPixelSnap = source.FontPixelSnap;
            FontDensity = source.FontDensity;
            SdfSharpness = source.SdfSharpness;
            OrbitTrackColor = new TomlColor { R = source.OrbitTrackColor.R, G = source.OrbitTrackColor.G, B = source.OrbitTrackColor.B };
            OrbitPatchColor = new TomlColor { R = source.OrbitPatchColor.R, G = source.OrbitPatchColor.G, B = source.OrbitPatchColor.B };
            BurnLineColor = new TomlColor { R = source.BurnLineColor.R, G = source.BurnLineColor.G, B = source.BurnLineColor.B };
            OrbitInactiveColor = new TomlColor { R = source.OrbitInactiveColor.R, G = source.OrbitInactiveColor.G, B = source.OrbitInactiveColor.B };
        }

        public void ApplyColors()
        {
            // Pushes the orbit colours to static FlightPlan and BurnPlan presets. The inactive
            // colour serves both inactive and pending plans, and the danger colour is always red.
            FlightPlan.InactiveColor = new Ellatix.Numerics.Color.Preset(OrbitInactiveColor.ToFloat4());
            FlightPlan.FirstPatchColor = new Ellatix.Numerics.Color.Preset(OrbitTrackColor.ToFloat4());
            FlightPlan.LaterPatchColor = new Ellatix.Numerics.Color.Preset(OrbitPatchColor.ToFloat4());
            FlightPlan.PendingColor = new Ellatix.Numerics.Color.Preset(OrbitInactiveColor.ToFloat4());
            FlightPlan.DangerColor = new Ellatix.Numerics.Color.Preset(Ellatix.Numerics.Color.Red);
            BurnPlan.BurnPatchColor = new Ellatix.Numerics.Color.Preset(BurnLineColor.ToFloat4());
        }

        public bool RequireFontRegeneration()
        {
            var current = GameSettings.Current.Interface;
            // Only scale, pixel snap, density and font name force a font rebuild; HudScale and
            // SdfSharpness do not.
            return Scale != current.Scale
                || FontPixelSnap != current.FontPixelSnap
                || FontDensity != current.FontDensity
                || FontName != current.FontName;
        }

        public bool IsChanged()
        {
            var current = GameSettings.Current.Interface;
            if (current.CelestialNames != CelestialNames) return true;
            if (current.LocationNames != LocationNames) return true;
            if (current.AutoHideMenuBar != AutoHideMenuBar) return true;
            if (current.FrameStatistics != FrameStatistics) return true;
            if (current.OrbitLinesAlways != OrbitLinesAlways) return true;
            if (current.MapGridToggle != MapGridToggle) return true;
            if (current.CrewPortraitCameras != CrewPortraitCameras) return true;
            // Camera jump time uses a nearly-zero test, and the other fields exact comparison.
            if (!MathEx.IsNearlyZero(current.CameraJumpTime - CameraJumpTime)) return true;
            if (current.MouseHoverHighlightColor != MouseHoverHighlightColor) return true;
            if (current.Scale != Scale) return true;
            if (current.HudScale != HudScale) return true;
            if (current.FontPixelSnap != FontPixelSnap) return true;
            if (current.FontDensity != FontDensity) return true;
            if (current.FontName != FontName) return true;
            if (current.SdfSharpness != SdfSharpness) return true;
            if (current.OrbitTrackColor != OrbitTrackColor) return true;
            if (current.OrbitPatchColor != OrbitPatchColor) return true;
            if (current.OrbitInactiveColor != OrbitInactiveColor) return true;
            if (current.BurnLineColor != BurnLineColor) return true;
            return false;
        }
    }

    public class AudioSettings
    {
        [TomlField("masterVolume")]
        public int MasterVolume = DEFAULT_VOLUME;

        [TomlField("sfxVolume")]
        public int SfxVolume = DEFAULT_VOLUME;

        [TomlField("uiVolume")]
        public int UiVolume = DEFAULT_VOLUME;

        [TomlField("musicVolume")]
        public int MusicVolume = DEFAULT_VOLUME;

        public AudioSettings()
        {
        }

        public AudioSettings(AudioSettings source)
        {
            MasterVolume = source.MasterVolume;
            SfxVolume = source.SfxVolume;
            UiVolume = source.UiVolume;
            MusicVolume = source.MusicVolume;
        }

        public bool IsChanged()
        {
            // Compares with Current's audio section field by field.
            if (GameSettings.Current.Audio.MasterVolume != MasterVolume) return true;
            if (GameSettings.Current.Audio.SfxVolume != SfxVolume) return true;
            if (GameSettings.Current.Audio.UiVolume != UiVolume) return true;
            if (GameSettings.Current.Audio.MusicVolume != MusicVolume) return true;
            return false;
        }
    }

    public class SimulationSettings
    {
        /// <summary>
        /// Half the processor count rounded down, and at least 1: 12 gives 6, and 1 gives 1.
        /// </summary>
        static int GetDefaultOrbitSolvers() => int.Max(Environment.ProcessorCount / 2, 1);

        [TomlField("orbitSolvers")]
        public int OrbitSolvers = GetDefaultOrbitSolvers();

        [TomlField("minTargetFrameRate")]
        public float MinTargetFrameRate = 30f;

        [TomlField("maxFlightComputerRate")]
        public float MaxFlightComputerRate = 10f;

        [TomlField("groundClutterCollisions")]
        public bool GroundClutterCollisions = false;

        public SimulationSettings()
        {
        }

        public SimulationSettings(SimulationSettings source)
        {
            OrbitSolvers = source.OrbitSolvers;
            MinTargetFrameRate = source.MinTargetFrameRate;
            MaxFlightComputerRate = source.MaxFlightComputerRate;
            GroundClutterCollisions = source.GroundClutterCollisions;
        }

        public bool IsChanged()
        {
            // Compares with Current's simulation section, the float rates included, by exact
            // inequality.
            if (GameSettings.Current.Simulation.OrbitSolvers != OrbitSolvers) return true;
            if (GameSettings.Current.Simulation.MinTargetFrameRate != MinTargetFrameRate) return true;
            if (GameSettings.Current.Simulation.MaxFlightComputerRate != MaxFlightComputerRate) return true;
            if (GameSettings.Current.Simulation.GroundClutterCollisions != GroundClutterCollisions) return true;
            return false;
        }
    }
}
