using InputAction = DORDEREN.InputAction;
using Ellatix.GlfwApi;
using Xunit;
using static DORDEREN.InputAction;

namespace Tests.Input;

/// <summary>
/// The default key bindings, without starting the game: each action the code handles has a key,
/// and no two actions that can fire in one context share a key with the same modifiers.
/// </summary>
public class DefaultBindingsTests
{
    // Program.OnGlobalAction's actions, the console's and the camera's: they fire in every context.
    private static readonly InputAction[] Global =
    [
        Cancel, ToggleUi, ToggleEditor, ToggleMap, CameraMode, CameraReferenceFrame, OpenGameSettings, ToggleFps,
        VesselNext, VesselPrevious, CelestialNext, CelestialPrevious, ToggleThreadProfiler, ToggleUniverseManifest,
        Screenshot, ToggleKittenRoster, ToggleCrewAssignment, ToggleStagingWindow, ToggleLights,
        HUDSelectLayout1, HUDSelectLayout2, HUDSelectLayout3, HUDSelectLayout4, HUDSelectLayout5,
        HUDSelectLayout6, HUDSelectLayout7, HUDSelectLayout8, HUDSelectLayout9, HUDSelectLayout10,
        NextHUDLayout, PreviousHUDLayout, DefaultHUDLayout, SimSpeedIncrease, SimSpeedDecrease, SimSpeedDefault,
        ToggleResources, ToggleGroundTracking, ToggleTargetTracking, ToggleTransferPlan, ToggleConsole,
        FieldOfViewIncrease, FieldOfViewDecrease,
    ];

    // Vehicle.OnKey (and IVAController's seat key): it takes keys before the global actions.
    private static readonly InputAction[] Vehicle =
    [
        Forward, Backward, Left, Right, RollLeft, RollRight, TranslateForward, TranslateBackward, TranslateUp,
        TranslateDown, TranslateLeft, TranslateRight, MainEngineStartup, MainEngineShutdown, MainEngineThrottleUp,
        MainEngineThrottleDown, CameraUp, ToggleStabilization, ToggleManualThrustMode, ToggleRCS, IVASwitchToNextSeat,
    ];

    // FlyController, the free camera, which the editor uses.
    private static readonly InputAction[] FreeCamera =
    [
        TranslateForward, TranslateBackward, TranslateLeft, TranslateRight, TranslateUp, TranslateDown, CameraUp,
        CameraDown, Sprint, EditorFreeCamUp, EditorFreeCamDown, EditorFreeCamFast, EditorFreeCamSlow,
    ];

    public static TheoryData<string, InputAction[]> Contexts => new()
    {
        { "flight", [.. Global, .. Vehicle] },
        // The controlled vehicle takes its keys before MapController.
        { "map", [.. Global, .. Vehicle, MapUp, MapDown, MapLeft, MapRight, MapForward, MapBackward, MapCenter, MapControlVehicleToggle, Sprint] },
        // KittenEva takes its keys before the vehicle's (Space moves the kitten up, as it stages a vehicle).
        { "EVA", [.. Global, Forward, Backward, Left, Right, Sprint, CameraUp, CameraDown, Grab, Board] },
        { "editor", [.. Global, .. FreeCamera, EditorPlaceMode, EditorTranslateMode, EditorRotateMode, EditorScaleMode,
            EditorDelete, EditorDuplicate, EditorPartPitchDown, EditorPartPitchUp, EditorYawPartLeft, EditorYawPartRight,
            EditorRollPartLeft, EditorRollPartRight, EditorResetPartRotation, EditorPrevSymmetryMode, EditorNextSymmetryMode,
            EditorToggleSnapping, EditorToggleSymmetryInheritance, EditorToggleFreeCamera, EditorCameraFocus,
            ToggleSaveMenu, ToggleEditorPartWindow, ToggleCrewAssignment] },
    };

    [Theory]
    [MemberData(nameof(Contexts))]
    public void EveryHandledActionHasADefaultKeyOfItsOwnInItsContext(string context, InputAction[] actions)
    {
        var defaults = DORDEREN.Input.GenerateDefault();
        var owners = new Dictionary<(GlfwKey, GlfwModifier), InputAction>();
        foreach (var action in actions.Distinct())
        {
            Assert.True(defaults.TryGetValue(action, out var binding), $"{action} has no default key");
            var modifiers = (binding.Modifiers ?? []).Aggregate(GlfwModifier.None, (all, m) => all | m);
            Assert.NotEqual(GlfwKey.Unknown, binding.PrimaryKey);
            Assert.False(owners.TryGetValue((binding.PrimaryKey, modifiers), out var other),
                $"{action} and {other} share {modifiers}+{binding.PrimaryKey} in {context}");
            owners[(binding.PrimaryKey, modifiers)] = action;
        }
    }
}
