/*
 * A modal that waits for a key and stores it as the binding for one input action. While open, it
 * shows which modifiers are held, based on the most recent key event. The first key release sets
 * the binding through GameSettings.SetKeyBinding and closes the popup, while the Cancel button
 * closes it without changes. Instances are built only through Create.
 */
using System;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using RenderCore.Input;

namespace DORDEREN;

public class KeyAssignmentPopup : Popup, IKeyListener
{
    /// <summary>
    /// Passed to BeginConsoleModal as the modal's size.
    /// </summary>
    private static readonly float2 SIZE_UV = new(0.391111f, 0.213333f);

    private static readonly PopupButton<KeyAssignmentPopup>[] ButtonMatrix =
    [
        CreateButton<KeyAssignmentPopup>("CANCEL", popup => popup.Active = false, PopupButtonKind.Neutral),
    ];

    private readonly string           _title;
    private readonly InputAction      _action;
    private readonly GameSettings     _settings;

    /// <summary>
    /// Updated on every key event, presses included, so the readouts follow modifiers as they go
    /// down.
    /// </summary>
    private GlfwModifier _currentMods;

    private KeyAssignmentPopup(GameSettings settings, InputAction action)
    {
        _title    = EnumCollections.InputActions.GetName(action).ToUpperInvariant();
        _action   = action;
        _settings = settings;
    }

    public static KeyAssignmentPopup Create(GameSettings settings, InputAction action) => new(settings, action);

    private void DrawModifierReadout(GlfwModifier modifier, string label)
    {
        // Each modifier readout is drawn only while its bit is set in the last event's modifiers.
        if (EnumEx.IsSet((int)_currentMods, (int)modifier))
        {
            ConsoleWidgets.Readout(label.AsSpan(), "HELD".AsSpan());
        }
    }

    protected override void OnDrawUi()
    {
        // When the modal is not begun, nothing else is drawn and EndConsoleModal is skipped.
        if (!BeginConsoleModal(WindowId.AsSpan(), _title.AsSpan(), SIZE_UV))
            return;

        ConsoleStyle.BeginBody();
        ConsoleStyle.PushWidgetStyle();

        ConsoleWidgets.Readout("INPUT".AsSpan(), "PRESS A KEY TO ASSIGN".AsSpan());

        DrawModifierReadout(GlfwModifier.Shift, "SHIFT");
        DrawModifierReadout(GlfwModifier.Control, "CONTROL");
        DrawModifierReadout(GlfwModifier.Alt, "ALT");
        DrawModifierReadout(GlfwModifier.Super, "SUPER");
        DrawModifierReadout(GlfwModifier.CapsLock, "CAPS LOCK");
        DrawModifierReadout(GlfwModifier.NumLock, "NUM LOCK");

        EndConsoleBody();

        DrawConsoleButtonRow(this, ButtonMatrix);

        EndConsoleModal();
    }

    public bool OnKey(GlfwKeyEvent keyEvent)
    {
        _currentMods = keyEvent.Mods;

        // Presses and repeats are consumed without assigning, so a combination builds up while
        // keys are held; releasing a modifier on its own binds that modifier's key.
        if (keyEvent.Action != GlfwKeyAction.Release)
        {
            return true;
        }

        // The whole release event is passed on, and SetKeyBinding decides what gets stored from
        // its key and modifiers.
        _settings.SetKeyBinding(_action, keyEvent);
        Active = false;
        return true;
    }
}
