/*
 * Asks the player to confirm quitting in a console-styled modal with a centered question and a row
 * of buttons. Confirm asks Program.Instance to exit and deactivates the popup.
 */
using Ellatix.ImGuiApi;

namespace DORDEREN;

public class ExitPopup : Popup
{
    /// <summary>
    /// The constructor is private, so instances come only from Create.
    /// </summary>
    private ExitPopup()
    {
    }

    public static ExitPopup Create()
    {
        return new ExitPopup();
    }

    protected override void OnDrawUi()
    {
        if (!BeginConsoleModal(WindowId.AsSpan(), "EXIT".AsSpan(), DEFAULT_SIZE_UV))
        {
            return;
        }

        ConsoleStyle.BeginBody();
        ConsoleStyle.PushWidgetStyle();
        CenteredWrappedText("Are you sure you want to exit the game?".AsSpan());
        EndConsoleBody();
        DrawConsoleButtonRow(this, ButtonMatrix);
        EndConsoleModal();
    }

    /// <summary>
    /// Static and shared by all instances; the callback acts on the popup passed to it, not on a
    /// captured instance.
    /// </summary>
    private static readonly PopupButton<Popup> PopupButtonConfirm = CreateButton<Popup>("CONFIRM", static popup =>
    {
        Program.Instance.RequestExit();
        popup.Active = false;
    }, PopupButtonKind.Danger);

    private static readonly PopupButton<Popup>[] ButtonMatrix =
    [
        PopupButtonConfirm, PopupButtonCancel
    ];
}
