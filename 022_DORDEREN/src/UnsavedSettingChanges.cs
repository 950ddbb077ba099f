/*
 * Modal asking whether to discard unsaved setting changes. Discard runs the action given to Create
 * and closes the popup; Cancel uses the shared cancel button.
 */
using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

using ImGui = Ellatix.ImGuiApi.ImGui;

namespace DORDEREN;

public class UnsavedSettingChanges : SuccessActionPopup
{
    /// <summary>
    /// Relative size passed to BeginConsoleModal.
    /// </summary>
    private static readonly float2 SIZE_UV = new(0.32f, 0.213333f);
    
    private static readonly PopupButton<Popup> PopupButtonDiscard = CreateButton<Popup>(
        "Discard", popup =>
        {
            // The success action runs only for SuccessActionPopup instances, but the popup is
            // deactivated in every case.
            if(popup is SuccessActionPopup success)
                success.OnSuccess();
            popup.Active = false; 
        }
        ,PopupButtonKind.Danger); 
    
    /// <summary>
    /// Buttons are drawn in this order: Discard, then Cancel.
    /// </summary>
    private static readonly PopupButton<Popup>[] ButtonMatrix =
            [PopupButtonDiscard, PopupButtonCancel];

    private UnsavedSettingChanges(Action onSuccess) : base(onSuccess) { }

    public static UnsavedSettingChanges Create(Action action) =>
        new(action);

    protected override void OnDrawUi()
    {
        if (
            !BeginConsoleModal(
                WindowId,
                "UNSAVED SETTING CHANGES",
                SIZE_UV,
                true
            )
        ) {
            // If the modal does not begin, the body, button row and EndConsoleModal are all
            // skipped.
            return;
        }

        ConsoleStyle.BeginBody();
        ConsoleStyle.PushWidgetStyle();

        CenteredWrappedText("You have unsaved changes which will not be applied, do you want to discard these?");

        EndConsoleBody();
        DrawConsoleButtonRow<Popup>(this, ButtonMatrix);
        EndConsoleModal();
    }
}
