/*
 * Holds the default key binding for every input action and the tests that decide whether a GLFW
 * key event triggers an action. OnApplicationStart rejects any action listed twice in the
 * defaults, sorts them, builds DefaultBindings and registers the TOML mapper for KeyBindingValue;
 * GenerateDefault can build a new copy at any time. At runtime Get reads the binding from the
 * current settings, and Matches and Contains inspect its native value, which is either a single
 * GlfwKey or an object array of a key plus modifiers. Matches requires exactly the bound
 * modifiers, with Caps Lock and Num Lock ignored unless bound. Contains passes the masks to
 * EnumEx.IsSet instead of testing for equality. The string helpers render a binding for display.
 */
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.GlfwApi;
using RenderCore.Input;
using System.Collections.Generic;
using static DORDEREN.Input;
using System.Linq;
using System;
using Tomlet.Attributes;
using System.Text;
using Tomlet;

namespace DORDEREN;

public static class Input
{
    /// <summary>
    /// Stays null until OnApplicationStart assigns it, and the attribute keeps Tomlet from
    /// serializing it.
    /// </summary>
    [TomlNonSerialized] public static Dictionary<InputAction, KeyBindingValue> DefaultBindings = null!;
    /// <summary>
    /// Built once from every InputActions value by lower-casing only the first letter, so ToggleUi
    /// becomes "toggleUi".
    /// </summary>
    public static Dictionary<InputAction, string> TomlNames = EnumCollections.InputActions.Values.ToDictionary(x => x, x =>
    {
        // camel case
        var name = x.ToString();
        return $"{char.ToLowerInvariant(name[0])}{name[1..]}";
    });

    /// <summary>
    /// The fallback Get returns when the current settings have no entry for an action.
    /// </summary>
    private static readonly KeyBindingValue UnknownKey = new KeyBindingValue(GlfwKey.Unknown);
    /// <summary>
    /// Lock keys report a toggled state rather than a held key, so Matches strips these bits from
    /// input unless the binding itself names them.
    /// </summary>
    private const GlfwModifier LOCK_MASK = GlfwModifier.CapsLock | GlfwModifier.NumLock;

    /// <summary>
    /// The same key may appear under different actions for different contexts, such as W, Tab or F;
    /// only a repeated action is rejected at startup.
    /// </summary>
    private static readonly List<Assignment> DefaultAssignments =
    [
        // System
        new KeyAssignment(InputAction.Cancel, GlfwKey.Escape),

        // Overlay
        new KeyAssignment(InputAction.ToggleUi, GlfwKey.F1),

        // Time
        new KeyAssignment(InputAction.SimSpeedIncrease, GlfwKey.Period),
        new KeyAssignment(InputAction.SimSpeedDecrease, GlfwKey.Comma),
        new KeyAssignment(InputAction.SimSpeedDefault, GlfwKey.Slash),

        // UI
        new KeyAssignment(InputAction.ToggleConsole, GlfwKey.GraveAccent, GlfwModifier.Shift),
        new KeyAssignment(InputAction.OpenGameSettings, GlfwKey.F10),
        new KeyAssignment(InputAction.Screenshot, GlfwKey.F2),
        new KeyAssignment(InputAction.ToggleFps, GlfwKey.F3),
        new KeyAssignment(InputAction.ToggleUniverseManifest, GlfwKey.F4),
        new KeyAssignment(InputAction.ToggleThreadProfiler, GlfwKey.F8),
        new KeyAssignment(InputAction.ToggleEditor, GlfwKey.E, GlfwModifier.Control),
        new KeyAssignment(InputAction.ToggleKittenRoster, GlfwKey.K),
        new KeyAssignment(InputAction.ToggleCrewAssignment, GlfwKey.K, GlfwModifier.Shift),
        new KeyAssignment(InputAction.ToggleTransferPlan, GlfwKey.P),
        new KeyAssignment(InputAction.ToggleGroundTracking, GlfwKey.G),
        new KeyAssignment(InputAction.ToggleTargetTracking, GlfwKey.G, GlfwModifier.Shift),
        new KeyAssignment(InputAction.ToggleResources, GlfwKey.R, GlfwModifier.Shift),
        new KeyAssignment(InputAction.ToggleStagingWindow, GlfwKey.U),

        // Camera and targets
        new KeyAssignment(InputAction.CameraMode, GlfwKey.C),
        new KeyAssignment(InputAction.CameraReferenceFrame, GlfwKey.V),
        new KeyAssignment(InputAction.ToggleMap, GlfwKey.M),
        new KeyAssignment(InputAction.MapControlVehicleToggle, GlfwKey.Tab),
        new KeyAssignment(InputAction.IVASwitchToNextSeat, GlfwKey.Tab, GlfwModifier.Shift),
        new KeyAssignment(InputAction.VesselNext, GlfwKey.RightBracket),
        new KeyAssignment(InputAction.VesselPrevious, GlfwKey.LeftBracket),
        new KeyAssignment(InputAction.CelestialNext, GlfwKey.RightBracket, GlfwModifier.Shift),
        new KeyAssignment(InputAction.CelestialPrevious, GlfwKey.LeftBracket, GlfwModifier.Shift),
        // Camera.OnKey: any modifiers
        new KeyAssignment(InputAction.FieldOfViewIncrease, GlfwKey.Equal),
        new KeyAssignment(InputAction.FieldOfViewDecrease, GlfwKey.Minus),

        // Map view (MapController): the keypad pans, 9 and 3 raise and lower, 5 centres on the
        // vehicle; the vehicle takes its own keys first, so none of these is one of them
        new KeyAssignment(InputAction.MapUp, GlfwKey.Kp8),
        new KeyAssignment(InputAction.MapDown, GlfwKey.Kp2),
        new KeyAssignment(InputAction.MapLeft, GlfwKey.Kp4),
        new KeyAssignment(InputAction.MapRight, GlfwKey.Kp6),
        new KeyAssignment(InputAction.MapForward, GlfwKey.Kp9),
        new KeyAssignment(InputAction.MapBackward, GlfwKey.Kp3),
        new KeyAssignment(InputAction.MapCenter, GlfwKey.Kp5),
        // Fast in the map and the free camera, running on EVA
        new KeyAssignment(InputAction.Sprint, GlfwKey.LeftAlt),

        // Vehicle: attitude (pitch, yaw, roll) and the main engine
        new KeyAssignment(InputAction.ToggleLights, GlfwKey.L),
        new KeyAssignment(InputAction.Forward, GlfwKey.W),
        new KeyAssignment(InputAction.Backward, GlfwKey.S),
        new KeyAssignment(InputAction.Left, GlfwKey.A),
        new KeyAssignment(InputAction.Right, GlfwKey.D),
        new KeyAssignment(InputAction.RollLeft, GlfwKey.Q),
        new KeyAssignment(InputAction.RollRight, GlfwKey.E),
        new KeyAssignment(InputAction.MainEngineThrottleUp, GlfwKey.LeftShift),
        new KeyAssignment(InputAction.MainEngineThrottleDown, GlfwKey.LeftControl),
        new KeyAssignment(InputAction.MainEngineStartup, GlfwKey.Z),
        new KeyAssignment(InputAction.MainEngineShutdown, GlfwKey.X),
        // The controlled vehicle stages on the release of CameraUp (Vehicle.ProcessInput).
        new KeyAssignment(InputAction.CameraUp, GlfwKey.Space),
        new KeyAssignment(InputAction.ToggleStabilization, GlfwKey.T),
        new KeyAssignment(InputAction.ToggleRCS, GlfwKey.R),
        new KeyAssignment(InputAction.ToggleManualThrustMode, GlfwKey.CapsLock),
        // Translation by the reaction control thrusters (and the free camera's moves)
        new KeyAssignment(InputAction.TranslateForward, GlfwKey.H),
        new KeyAssignment(InputAction.TranslateBackward, GlfwKey.N),
        new KeyAssignment(InputAction.TranslateUp, GlfwKey.Up),
        new KeyAssignment(InputAction.TranslateDown, GlfwKey.Down),
        new KeyAssignment(InputAction.TranslateLeft, GlfwKey.Left),
        new KeyAssignment(InputAction.TranslateRight, GlfwKey.Right),

        // EVA (KittenEva takes these before the vehicle's keys): Space up, left Ctrl down
        new KeyAssignment(InputAction.CameraDown, GlfwKey.LeftControl),
        new KeyAssignment(InputAction.Grab, GlfwKey.F),
        new KeyAssignment(InputAction.Board, GlfwKey.B),

        // Vehicle editor (VehicleEditor.OnKey takes these first; no vehicle is controlled there).
        // With a part held W/S, A/D and Q/E turn it by 90°, or by 5° with Shift.
        new KeyAssignment(InputAction.EditorPlaceMode, GlfwKey.Alpha1),
        new KeyAssignment(InputAction.EditorTranslateMode, GlfwKey.Alpha2),
        new KeyAssignment(InputAction.EditorRotateMode, GlfwKey.Alpha3),
        new KeyAssignment(InputAction.EditorScaleMode, GlfwKey.Alpha4),
        new KeyAssignment(InputAction.EditorDelete, GlfwKey.Delete),
        new KeyAssignment(InputAction.EditorDuplicate, GlfwKey.D, GlfwModifier.Control),
        new KeyAssignment(InputAction.EditorPartPitchDown, GlfwKey.W),
        new KeyAssignment(InputAction.EditorPartPitchUp, GlfwKey.S),
        new KeyAssignment(InputAction.EditorYawPartLeft, GlfwKey.A),
        new KeyAssignment(InputAction.EditorYawPartRight, GlfwKey.D),
        new KeyAssignment(InputAction.EditorRollPartLeft, GlfwKey.Q),
        new KeyAssignment(InputAction.EditorRollPartRight, GlfwKey.E),
        new KeyAssignment(InputAction.EditorResetPartRotation, GlfwKey.R),
        new KeyAssignment(InputAction.EditorNextSymmetryMode, GlfwKey.X),
        new KeyAssignment(InputAction.EditorPrevSymmetryMode, GlfwKey.X, GlfwModifier.Shift),
        new KeyAssignment(InputAction.EditorToggleSymmetryInheritance, GlfwKey.X, GlfwModifier.Alt),
        new KeyAssignment(InputAction.EditorToggleSnapping, GlfwKey.Y),
        new KeyAssignment(InputAction.ToggleSaveMenu, GlfwKey.S, GlfwModifier.Control),
        new KeyAssignment(InputAction.ToggleEditorPartWindow, GlfwKey.Tab),
        new KeyAssignment(InputAction.EditorCameraFocus, GlfwKey.Home),
        new KeyAssignment(InputAction.EditorToggleFreeCamera, GlfwKey.F),
        new KeyAssignment(InputAction.EditorFreeCamUp, GlfwKey.PageUp),
        new KeyAssignment(InputAction.EditorFreeCamDown, GlfwKey.PageDown),
        new KeyAssignment(InputAction.EditorFreeCamFast, GlfwKey.LeftShift),
        new KeyAssignment(InputAction.EditorFreeCamSlow, GlfwKey.Z),

        // HUD layouts: Shift+Control with the digit keys 1 to 0, ] next, [ previous, \ default
        new KeyAssignment(InputAction.HUDSelectLayout1, GlfwKey.Alpha1, GlfwModifier.Shift, GlfwModifier.Control),
        new KeyAssignment(InputAction.HUDSelectLayout2, GlfwKey.Alpha2, GlfwModifier.Shift, GlfwModifier.Control),
        new KeyAssignment(InputAction.HUDSelectLayout3, GlfwKey.Alpha3, GlfwModifier.Shift, GlfwModifier.Control),
        new KeyAssignment(InputAction.HUDSelectLayout4, GlfwKey.Alpha4, GlfwModifier.Shift, GlfwModifier.Control),
        new KeyAssignment(InputAction.HUDSelectLayout5, GlfwKey.Alpha5, GlfwModifier.Shift, GlfwModifier.Control),
        new KeyAssignment(InputAction.HUDSelectLayout6, GlfwKey.Alpha6, GlfwModifier.Shift, GlfwModifier.Control),
        new KeyAssignment(InputAction.HUDSelectLayout7, GlfwKey.Alpha7, GlfwModifier.Shift, GlfwModifier.Control),
        new KeyAssignment(InputAction.HUDSelectLayout8, GlfwKey.Alpha8, GlfwModifier.Shift, GlfwModifier.Control),
        new KeyAssignment(InputAction.HUDSelectLayout9, GlfwKey.Alpha9, GlfwModifier.Shift, GlfwModifier.Control),
        new KeyAssignment(InputAction.HUDSelectLayout10, GlfwKey.Alpha0, GlfwModifier.Shift, GlfwModifier.Control),
        new KeyAssignment(InputAction.NextHUDLayout, GlfwKey.RightBracket, GlfwModifier.Shift, GlfwModifier.Control),
        new KeyAssignment(InputAction.PreviousHUDLayout, GlfwKey.LeftBracket, GlfwModifier.Shift, GlfwModifier.Control),
        new KeyAssignment(InputAction.DefaultHUDLayout, GlfwKey.Backslash, GlfwModifier.Shift, GlfwModifier.Control),
    ];

    /// <summary>
    /// Pairs an action with a way to build its binding; GenerateDefault calls MakeBinding once per
    /// entry.
    /// </summary>
    private abstract class Assignment(InputAction action)
    {
        public readonly InputAction Action = action;

        public abstract KeyBindingValue MakeBinding();
    }

    private class KeyAssignment : Assignment
    {
        public readonly GlfwKey Key;
        /// <summary>
        /// Defaults to an empty array so the key-only constructor leaves Modifiers non-null and
        /// MakeBinding picks the key-only form.
        /// </summary>
        public readonly GlfwModifier[] Modifiers = [];

        public KeyAssignment(InputAction action, GlfwKey key) : base(action)
        {
            Key = key;
        }

        /// <summary>
        /// The span of modifiers is copied to an array because a span cannot be stored in a field.
        /// </summary>
        public KeyAssignment(InputAction action, GlfwKey key, params ReadOnlySpan<GlfwModifier> modifiers) : base(action)
        {
            Key = key;
            Modifiers = modifiers.ToArray();
        }

        public override KeyBindingValue MakeBinding()
        {
            // A binding with modifiers uses the key-plus-modifiers constructor; otherwise only the
            // key is passed.
            if (Modifiers.Length != 0)
            {
                return new KeyBindingValue(Key, Modifiers);
            }
            else
            {
                return new KeyBindingValue(Key);
            }
        }
    }

    public static void OnApplicationStart()
    {
        // Groups the defaults by action and collects every action that appears more than once.
        var duplicates = DefaultAssignments.GroupBy(x => x.Action)
                              .Where(g => g.Count() > 1)
                              .Select(g => g.Key)
                              .ToList();

        if (duplicates.Count > 0)
        {
            // Stops startup and names each repeated action in one message, for example "Duplicate
            // key assignments found: Forward".
            throw new Exception($"Duplicate key assignments found: {string.Join(", ", duplicates)}");
        }

        // Sorts the list in place by enum value, so GenerateDefault inserts actions in enum order;
        // a second call re-checks and re-sorts the same list.
        DefaultAssignments.Sort((a, b) => a.Action.CompareTo(b.Action));
        // Must run before anything reads DefaultBindings, which is null until this point.
        DefaultBindings = GenerateDefault();

        // After this, Tomlet reads and writes KeyBindingValue through its Serialize and
        // Deserialize methods.
        TomletMain.RegisterMapper<KeyBindingValue>(KeyBindingValue.Serialize, KeyBindingValue.Deserialize);
    }

    public static Dictionary<InputAction, KeyBindingValue> GenerateDefault()
    {
        // Each call returns a new dictionary sized to the defaults, so callers can change it
        // without affecting DefaultBindings.
        var result = new Dictionary<InputAction, KeyBindingValue>(DefaultAssignments.Count);
        foreach (var it in DefaultAssignments)
            result[it.Action] = it.MakeBinding();
        return result;
    }

    /// <summary>
    /// Requires GameSettings.Current to be set. The native value comes back as object, and callers
    /// branch on its runtime type.
    /// </summary>
    public static object Get(InputAction action) => GameSettings.Current.KeyBindings.GetValueOrDefault(action, UnknownKey).NativeValue;

    public static bool Matches(GlfwKey inputKey, GlfwModifier inputModifiers, InputAction action)
    {
        var raw = Get(action);

        if (raw is GlfwKey)
        {
            // A single-key binding matches only when no modifier other than a lock is held. With W
            // bound, W with Caps Lock on matches, but Shift+W does not.
            return inputKey == (GlfwKey)raw && (inputModifiers & ~LOCK_MASK) == 0;
        }

        // Any native value other than a non-empty object array counts as no binding.
        if (raw is not object[] arr || arr.Length == 0) return false;

        GlfwKey? key = null;
        var required = GlfwModifier.None;

        // Modifier tokens are OR'd into required. Repeating the same key is allowed, but a second,
        // different key or a token of any other type makes the binding never match.
        foreach (var token in arr)
        {
            switch (token)
            {
                case GlfwKey k:
                  if (key is not null && key != k) return false;
                    key = k;
                    break;

                case GlfwModifier m:
                    required |= m;
                    break;

                default:
                    return false;
            }
        }

        // An array holding only modifiers binds no key and never matches.
        if (key is null) return false;

        // Lock bits not named by the binding are masked off the input, and named ones must be
        // present. For Shift+GraveAccent, an input of Shift|CapsLock leaves Shift and matches,
        // while Shift|Control stays Shift|Control and fails.
        var ignored = LOCK_MASK & ~required;
        var effective = inputModifiers & ~ignored;
        return inputKey == key && effective == required;
    }

    public static bool Contains(GlfwKey inputKey, GlfwModifier inputModifiers, InputAction action)
    {
        var raw = Get(action);

        // For a single-key binding, Contains ignores every held modifier and compares only the
        // key.
        if (raw is GlfwKey)
            return inputKey == (GlfwKey)raw;

        if (raw is not object[] arr || arr.Length == 0) return false;

        GlfwKey? key = null;
        var required = GlfwModifier.None;

        foreach (var token in arr)
        {
            switch (token)
            {
                case GlfwKey k:
                  if (key is not null && key != k) return false;
                    key = k;
                    break;

                case GlfwModifier m:
                    required |= m;
                    break;

                default:
                    return false;
            }
        }

        // Parsing is the same as in Matches, but the modifiers are checked through EnumEx.IsSet
        // instead of exact equality, and lock bits are not masked off first.
        return key is not null && inputKey == key && EnumEx.IsSet((int)inputModifiers, (int)required);
    }

    /// <summary>
    /// The parameter named mods is the action to test, not a modifier set.
    /// </summary>
    public static bool Matches(GlfwKeyEvent keyEvent, InputAction mods) =>
        Matches(keyEvent.Key, keyEvent.Mods, mods);

    public static bool Contains(GlfwKeyEvent keyEvent, InputAction mods) =>
        Contains(keyEvent.Key, keyEvent.Mods, mods);

    /// <summary>
    /// A single key renders as its name alone; any other form goes through AppendString, and an
    /// unrecognised value yields an empty string.
    /// </summary>
    public static string GetAssignmentString(InputAction action)
    {
        var raw = Get(action);

        if (raw is GlfwKey key)
        {
            return EnumCollections.GlfwKeys.GetName(key);
        }

        var build = new StringBuilder();
        AppendString(build, action);
        return build.ToString();
    }

    public static void AppendString(StringBuilder sb, InputAction action)
    {
        var raw = Get(action);

        // For a single key, only its name is appended, with no separator.
        if (raw is GlfwKey primaryKey)
        {
            sb.Append(EnumCollections.GlfwKeys.GetName(primaryKey));
            return;
        }

        if (raw is not object[] arr || arr.Length == 0)
        {
            return;
        }

        foreach (var token in arr)
        {
            switch (token)
            {
                case GlfwKey k:
                    sb.Append(EnumCollections.GlfwKeys.GetName(k));
                    break;

                case GlfwModifier m:
                    // Tokens render in array order, each modifier followed by " + ", so a stored
                    // [Shift, GraveAccent] reads as the Shift name, " + ", then the key name.
                    sb.Append(EnumCollections.GlfwModifiers.GetName(m)).Append(" + ");
                    break;

                // Unknown tokens are skipped here, whereas Matches and Contains reject the whole
                // binding for them.
                default:
                    // Ignore
                    break;
            }
        }
    }

    /// <summary>
    /// Only logs the joystick's name and the event; no binding or action is handled.
    /// </summary>
    public static void JoystickEvent(int index, GlfwJoystickEvent inEvent)
    {
        var name = Glfw.GetJoystickName(index);
        DefaultCategory.Log.Info($"joystick '{name}' {inEvent}");
    }

    public static bool MatchPressed(GlfwKeyEvent glfwEvent, InputAction inputAction)
    {
        // Only a press counts, so repeat and release events for the same key return false.
        return glfwEvent.Action == GlfwKeyAction.Press && Matches(glfwEvent, inputAction);
    }

    public static bool MatchReleased(GlfwKeyEvent glfwEvent, InputAction inputAction)
    {
        // The counterpart to MatchPressed for key-up handling; presses and repeats return false.
        return glfwEvent.Action == GlfwKeyAction.Release && Matches(glfwEvent, inputAction);
    }
}
